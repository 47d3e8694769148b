/*
 * Turns the in-memory data model into SQL Server T-SQL script text: table creation, indexes, added
 * and altered columns, audit tables and triggers, sequence rows, views, the identity tables and
 * seed rows. Each method only builds and returns a string and sends nothing to a database, with
 * batches divided by lines that hold the marker SQL_STATEMENT_SEPARATOR. InitializeDatabase chains
 * several generators in a fixed order for a new database, while GenerateMissingColumns and
 * GenerateAlterColumns work from detected model differences for upgrades. Index, audit-table,
 * sequence and seed steps are wrapped in existence checks so a rerun skips or updates what is
 * already there, and triggers and views are dropped and recreated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatec.Core.Infrastructure;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    /// <summary>
    /// SQL Server flavour of the model code generator: every override returns script text, and
    /// values from the model such as defaults, sizes and seed values are pasted into the SQL
    /// exactly as held, so they must already be valid T-SQL fragments.
    /// </summary>
    public class DatamodelCodegenSqlServer : DatamodelCodegenBase
    {
        /// <summary>
        /// Settings handed in at construction; the methods shown read no member of it.
        /// </summary>
        private readonly OblatecSettings _oblatecSettings;

        public DatamodelCodegenSqlServer(OblatecSettings oblatecSettings)
        {
            _oblatecSettings = oblatecSettings;
        }

        /// <summary>
        /// Emits one CREATE TABLE per table, each followed by the separator marker, with no
        /// existence check, so the result is for a database that lacks these tables. Example: a
        /// column Title with type NVARCHAR, Size 200 and an AllowNullString of NOT NULL becomes the
        /// line "Title NVARCHAR(200) NOT NULL,".
        /// </summary>
        public override string GenerateTables(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();
            foreach (var tableSpec in tables)
            {
                sb.AppL("CREATE TABLE {0}(", tableSpec.FullName);
                foreach (var column in tableSpec.Columns)
                {
                    sb.Append(column.Name);
                    sb.Append(" " + column.SqlServerType);
                    // Size is wrapped in brackets only when set, so types like INT or BIT leave it
                    // empty and get no bracket.
                    if (!string.IsNullOrEmpty(column.Size))
                    {
                        sb.Append("(" + column.Size + ")");
                    }

                    sb.Append(" " + column.AllowNullString);
                    if (column.IsPrimaryKey)
                    {
                        sb.Append(" PRIMARY KEY");
                        // Only integer primary keys get IDENTITY(1,1), starting at 1 and stepping
                        // by 1; a key of any other type, such as a string ID, gets no
                        // server-generated value and must be supplied on insert.
                        if (column.SqlServerType == "BIGINT" || column.SqlServerType == "INT")
                        {
                            sb.Append(" IDENTITY(1,1)");
                        }
                    }

                    // The default is appended verbatim, so a text default must carry its own
                    // quotes, for example 'New', while a numeric one is written as 0.
                    if (column.DefaultValue != null)
                    {
                        sb.Append(" DEFAULT " + column.DefaultValue);
                    }

                    // Every column line ends with a comma, the last one included, and the closing
                    // bracket follows on its own line.
                    sb.AppendLine(",");
                }

                sb.AppendLine(")");
                // The marker closes the CREATE TABLE batch so the next table starts a new
                // statement.
                sb.AppendLine("SQL_STATEMENT_SEPARATOR\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds index statements in three model-driven passes, then a few fixed indexes on named
        /// tables. Each statement checks sys.indexes by index name and table before creating, so
        /// rerunning the script leaves existing indexes alone.
        /// </summary>
        public override string GenerateIndices(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();

            // Unique Name indexes go only to tables that have a Name column, do not allow
            // duplicate names and are not of category ResultEntity. For a table with FullName
            // CRM_Customer the index is UQ_Name__CRM_Customer on dbo.CRM_Customer.
            foreach (var table in tables.Where(x => !x.AllowDuplicateNames && x.Columns.ContainsName("Name") && x.TableCategory != "ResultEntity"))
            {
                //create unique indcies for Name column
                sb.AppendLine("IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = 'UQ_Name__" + table.FullName + "' AND object_id = OBJECT_ID('dbo." + table.FullName + "'))\r\n" +
                              "BEGIN\r\n" +
                              "    CREATE UNIQUE INDEX UQ_Name__" + table.FullName + " ON dbo." + table.FullName + " ( Name )\r\n" +
                              "END");
            }

            // Every column with a ForeignKeyTo target gets a plain index named FK__ plus table and
            // column, for example FK__CRM_Order__CustomerID; the outer filter just skips tables
            // with no such column.
            foreach (var table in tables.Where(x => x.Columns.Any(c => !string.IsNullOrEmpty(c.ForeignKeyTo))))
            {
                foreach (var column in table.Columns.Where(c => !string.IsNullOrEmpty(c.ForeignKeyTo)))
                {
                    //create foreign key column indexes
                    sb.AppendLine("IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = 'FK__" + table.FullName + "__" + column.Name + "' AND object_id = OBJECT_ID('dbo." + table.FullName + "'))\r\n" +
                                  "BEGIN\r\n" +
                                  "    CREATE INDEX FK__" + table.FullName + "__" + column.Name + " ON dbo." + table.FullName + " ( " + column.Name + " )\r\n" +
                                  "END");
                }
            }

            // Columns flagged CreateIndex get an index with prefix CI__; a column that is also a
            // foreign key therefore gets two indexes under different names.
            foreach (var table in tables.Where(x => x.Columns.Any(c => c.CreateIndex)))
            {
                foreach (var column in table.Columns.Where(c => c.CreateIndex))
                {
                    sb.AppendLine("IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = 'CI__" + table.FullName + "__" + column.Name + "' AND object_id = OBJECT_ID('dbo." + table.FullName + "'))\r\n" +
                                  "BEGIN\r\n" +
                                  "    CREATE INDEX CI__" + table.FullName + "__" + column.Name + " ON dbo." + table.FullName + " ( " + column.Name + " )\r\n" +
                                  "END");
                }
            }

            //WFM_StepInput
            sb.AppendLine("IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = 'StepID_EntityID' AND object_id = OBJECT_ID('dbo.WFM_StepInput'))\r\n" +
                          "BEGIN\r\n" +
                          "    CREATE NONCLUSTERED INDEX StepID_EntityID ON dbo.WFM_StepInput (StepID) INCLUDE (EntityID);\r\n" +
                          "END");
            // These fixed indexes are emitted whatever tables the model holds, naming tables
            // directly rather than through the model.
            sb.AppendLine("IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = 'StepIDEntityClass_SortIndexEntityID' AND object_id = OBJECT_ID('dbo.WFM_StepInput'))\r\n" +
                          "BEGIN\r\n" +
                          "    CREATE NONCLUSTERED INDEX StepIDEntityClass_SortIndexEntityID ON WFM_StepInput (StepID,EntityClass) INCLUDE (SortIndex,EntityID);\r\n" +
                          "END\r\n");

            //Core_File
            sb.AppendLine("IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = 'SubjectIDSubjectClass' AND object_id = OBJECT_ID('dbo.Core_File'))\r\n" +
                          "BEGIN\r\n" +
                          "    CREATE NONCLUSTERED INDEX SubjectIDSubjectClass ON Core_File (SubjectID,SubjectClass);\r\n" +
                          "END\r\n");
            sb.AppendLine("IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = 'EntityIDEntityClass' AND object_id = OBJECT_ID('dbo.WFM_StepInput'))\r\n" +
                          "BEGIN\r\n" +
                          "    CREATE NONCLUSTERED INDEX EntityIDEntityClass ON WFM_StepInput (EntityID,EntityClass);\r\n" +
                          "END\r\n");


            return sb.ToString();
        }

        /// <summary>
        /// For each missing column emits an ALTER TABLE ADD with type, size and nullability, then
        /// picks a default clause, and for audited tables mirrors the new column into the Audit
        /// copy. Every column's statements end with the separator marker.
        /// </summary>
        public override string GenerateMissingColumns(DatamodelDifferences differences)
        {
            var sb = new StringBuilder();

            foreach (var column in differences.MissingColumns)
            {
                // AppendLine puts the type on the next line; the column name, type, size and
                // nullability still form one statement because no marker comes between them.
                sb.AppendLine("ALTER TABLE " + column.Table.FullName + " ADD " + column.Name);
                // A null type is written as an empty string rather than failing here.
                sb.Append(column.SqlServerType ?? "");
                if (!string.IsNullOrEmpty(column.Size))
                {
                    sb.Append("(" + column.Size + ")");
                }

                sb.AppendLine(" " + column.AllowNullString);

                // Adding a NOT NULL column to a table that already has rows needs a value for
                // those rows; with no schema default, the upgrade default is attached to the ADD
                // to fill them. It is used only when the column is NOT NULL, has no regular
                // default and has an upgrade default.
                if (string.IsNullOrEmpty(column.DefaultValue) &&
                    !string.IsNullOrEmpty(column.UpgradeDefaultValue) &&
                    !column.AllowNull)
                {
                    sb.AppendLine("DEFAULT " + column.UpgradeDefaultValue);
                    sb.AppendLine("SQL_STATEMENT_SEPARATOR");
                    // After the ADD batch, the column is restated with the same type, size and
                    // nullability in a second ALTER COLUMN statement.
                    sb.AppendLine("ALTER TABLE " + column.Table.FullName + " ALTER COLUMN " + column.Name);
                    sb.Append(column.SqlServerType ?? "");
                    if (!string.IsNullOrEmpty(column.Size))
                    {
                        sb.Append("(" + column.Size + ")");
                    }

                    sb.AppendLine(" " + column.AllowNullString);
                }
                else if (!string.IsNullOrEmpty(column.DefaultValue))
                {
                    // A regular default is attached to the ADD and so stays on the column for
                    // later inserts.
                    sb.AppendLine("DEFAULT " + column.DefaultValue);
                }

                sb.AppendLine("SQL_STATEMENT_SEPARATOR");

                // The audit copy gets only name, type and size, with no nullability or default,
                // and only when the Audit table already exists; otherwise the IF skips it.
                if (column.Table.DoAudit)
                {
                    sb.AppL("IF EXISTS ( SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Audit' AND TABLE_NAME = '{0}' )", column.Table.FullName);
                    sb.AppL("BEGIN");
                    sb.AppendLine("ALTER TABLE Audit." + column.Table.FullName + " ADD " + column.Name + " ");
                    sb.Append(column.SqlServerType ?? "");
                    if (!string.IsNullOrEmpty(column.Size))
                    {
                        sb.Append("(" + column.Size + ")");
                    }

                    sb.AppendLine();
                    sb.AppL("END");
                    sb.AppL("SQL_STATEMENT_SEPARATOR\n");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each pair holds the old column first and the new column second; the new column decides
        /// the target table, type, size, nullability and default. Per pair the script drops any
        /// bound default, fills nulls if nullability tightens, alters the column, re-adds a default
        /// and mirrors the change to the audit table.
        /// </summary>
        public override string GenerateAlterColumns(List<Tuple<Column, Column>> differentColumns)
        {
            var sb = new StringBuilder();

            foreach (var columnPair in differentColumns)
            {
                var oldColumn = columnPair.Item1;
                var newColumn = columnPair.Item2;

                //there is a schema default, which we need to remove before we can alter the column.

                string defaultConstraintName = "DF_" + newColumn.Table.Group + "_" + newColumn.Table.Name + "_" + newColumn.Name;

                // ALTER COLUMN fails while a default constraint is bound to the column, so the
                // constraint is dropped first and re-added after. It is found by its column,
                // since table creation leaves its name to the server.
                sb.AppendLine("DECLARE @df sysname = (SELECT name FROM sys.default_constraints WHERE parent_object_id = OBJECT_ID('" + newColumn.Table.FullName + "') AND COL_NAME(parent_object_id, parent_column_id) = '" + newColumn.Name + "')");
                // The lookup leaves @df NULL when no default is bound, so the drop is skipped and
                // the script runs on columns without a default.
                sb.AppendLine("IF @df IS NOT NULL");
                sb.AppendLine("BEGIN");
                // DROP CONSTRAINT needs a literal name, so the statement is built as a string
                // around the found name and run through EXEC.
                sb.AppendLine("EXEC('ALTER TABLE " + newColumn.Table.FullName + " DROP CONSTRAINT [' + @df + ']')");
                sb.AppendLine("END");
                sb.AppendLine("SQL_STATEMENT_SEPARATOR");

                // Only a change from nullable to NOT NULL needs the fill step; existing NULLs
                // would make the ALTER COLUMN fail.
                if (!newColumn.AllowNull && oldColumn.AllowNull)
                {
                    //need to update null entries with some sort of value
                    string updateValue = string.IsNullOrEmpty(newColumn.UpgradeDefaultValue) ? newColumn.DefaultValue : newColumn.UpgradeDefaultValue;
                    // The fill value prefers UpgradeDefaultValue and falls back to DefaultValue.
                    // Example: UpgradeDefaultValue empty and DefaultValue 0 gives "UPDATE
                    // CRM_Order SET Status = 0 WHERE Status IS NULL".
                    sb.AppendLine("UPDATE " + newColumn.Table.FullName + " SET " + newColumn.Name + " = " + updateValue + " WHERE " + newColumn.Name + " IS NULL");
                    sb.AppendLine("SQL_STATEMENT_SEPARATOR");
                }

                // Type, size and nullability all come from the new column, so the ALTER restates
                // the whole column definition.
                sb.Append("ALTER TABLE " + newColumn.Table.FullName + " ALTER COLUMN " + newColumn.Name + " " + newColumn.SqlServerType);

                if (!string.IsNullOrEmpty(newColumn.Size))
                {
                    sb.Append("(" + newColumn.Size + ")");
                }

                sb.AppendLine(" " + newColumn.AllowNullString);

                // The name comes from table group, table name and column, so Group CRM, table
                // Order and column Status give DF_CRM_Order_Status. With no default on the new
                // column, the dropped one stays dropped.
                if (!string.IsNullOrEmpty(newColumn.DefaultValue))
                {
                    //re-add the default
                    sb.AppendLine("SQL_STATEMENT_SEPARATOR");
                    // The default is re-added under a name of its own column, so defaults of two
                    // columns of one table do not collide.
                    sb.AppendLine("ALTER TABLE " + newColumn.Table.FullName + " ADD CONSTRAINT " + defaultConstraintName + " DEFAULT " + newColumn.DefaultValue + " FOR " + newColumn.Name);
                }

                sb.AppendLine("SQL_STATEMENT_SEPARATOR");

                // The audit mirror alters type and size only, inside a check that the Audit table
                // exists, matching how GenerateAuditTables and GenerateMissingColumns define audit
                // columns.
                if (newColumn.Table.DoAudit)
                {
                    sb.AppL("IF EXISTS ( SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Audit' AND TABLE_NAME = '{0}' )", newColumn.Table.FullName);
                    sb.AppL("BEGIN");
                    sb.Append("ALTER TABLE Audit." + newColumn.Table.FullName + " ALTER COLUMN " + newColumn.Name + " " + newColumn.SqlServerType);
                    if (!string.IsNullOrEmpty(newColumn.Size))
                    {
                        sb.Append("(" + newColumn.Size + ")");
                    }

                    sb.AppendLine();
                    sb.AppendLine("END");
                    sb.AppendLine("SQL_STATEMENT_SEPARATOR");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Creates the Audit schema when absent, then one audit table per audited table, each
        /// guarded by an existence check so existing audit tables are left as they are.
        /// </summary>
        public override string GenerateAuditTables(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();

            sb.AppL("IF NOT EXISTS ( SELECT schema_name FROM information_schema.schemata WHERE schema_name = 'Audit' )");
            sb.AppL("BEGIN");
            // CREATE SCHEMA must be the only statement in its batch, so it is run through
            // sp_executesql inside the IF.
            sb.AppL("  EXEC sp_executesql N'CREATE SCHEMA Audit'");
            sb.AppL("END\n");

            // Only tables with DoAudit get an audit table; the same filter is used by the trigger
            // generator and by the column upgrade methods.
            foreach (var table in tables.Where(t => t.DoAudit))
            {
                //if table already exists, we don't want to create one
                sb.AppL("IF NOT EXISTS ( SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Audit' AND TABLE_NAME = '{0}' )", table.FullName);
                sb.AppL("BEGIN");

                sb.AppL("CREATE TABLE Audit.{0}(", table.FullName);
                // Every audit row gets its own identity key and a one-letter operation code,
                // followed by copies of the source columns.
                sb.AppL("  AuditID BIGINT NOT NULL PRIMARY KEY IDENTITY(1, 1),");
                sb.AppL("  AuditOp CHAR(1) NOT NULL,");

                foreach (var column in table.Columns)
                {
                    // Source columns are copied with name, type and size only, no nullability, key
                    // or default; for example Title NVARCHAR with Size 200 gives "  Title
                    // NVARCHAR(200),".
                    sb.AppL("  {0} {1}{2},", column.Name, column.SqlServerType, !string.IsNullOrEmpty(column.Size) ? "(" + column.Size + ")" : "");
                }

                sb.AppL(")");
                sb.AppL("END");

                sb.AppL("SQL_STATEMENT_SEPARATOR\n");
            }

            return sb.ToString();
        }

        public override string GenerateAuditTriggers(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();

            foreach (var table in tables.Where(t => t.DoAudit))
            {
                // The drop runs in its own batch because CREATE TRIGGER must be the first
                // statement of a batch.
                sb.AppL("DROP TRIGGER IF EXISTS " + table.FullName + "_Insert");
                sb.AppL("SQL_STATEMENT_SEPARATOR");
                sb.AppL("CREATE TRIGGER " + table.FullName + "_Insert ON " + table.FullName + " FOR INSERT AS");
                // The column list is fixed when the trigger is created, so a column added later is
                // not copied until the triggers are generated again.
                sb.AppL("INSERT INTO Audit." + table.FullName + " (AuditOP, " + string.Join(", ", table.Columns.Select(c => c.Name)) + ")");
                sb.AppL("SELECT 'I', " + string.Join(", ", table.Columns.Select(c => c.Name)));
                sb.AppL("FROM INSERTED");
                sb.AppL("SQL_STATEMENT_SEPARATOR\r\n");

                sb.AppL("DROP TRIGGER IF EXISTS " + table.FullName + "_Update");
                sb.AppL("SQL_STATEMENT_SEPARATOR");
                sb.AppL("CREATE TRIGGER " + table.FullName + "_Update ON " + table.FullName + " FOR UPDATE AS");
                sb.AppL("INSERT INTO Audit." + table.FullName + " (AuditOP, " + string.Join(", ", table.Columns.Select(c => c.Name)) + ")");
                // An update records the new row values from INSERTED, not the values before the
                // change.
                sb.AppL("SELECT 'U', " + string.Join(", ", table.Columns.Select(c => c.Name)));
                sb.AppL("FROM INSERTED");
                sb.AppL("SQL_STATEMENT_SEPARATOR\n");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a Sequence from the ID settings of each table whose ID comes from a generated
        /// sequence and appends that sequence's upsert script.
        /// </summary>
        public override string UpsertSequences(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();

            foreach (var table in tables.Where(x => x.IDIsGeneratedSequence))
            {
                sb.AppL(UpsertSequence(new Sequence()
                {
                    ID = table.SequenceID,
                    Prefix = table.IDPrefix,
                    MinDigits = table.IDMinDigits
                }));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Updates an existing Core_Sequence row or inserts a new one. The update changes prefix,
        /// minimum digits and type but not NextValue, so an existing counter keeps counting; a new
        /// row starts NextValue at 1. Example: ID ORD, prefix O- and MinDigits 5 insert ('ORD',
        /// 'O-', 1, 5, type).
        /// </summary>
        public override string UpsertSequence(Sequence sequence)
        {
            return String.Format("IF EXISTS (SELECT * FROM Core_Sequence WHERE ID = '{0}')\r\n" +
                                 "BEGIN\r\n" +
                                 "   UPDATE Core_Sequence SET prefix = '{1}', minDigits = {2}, type = '{3}' WHERE ID = '{4}'\r\n" +
                                 "END \r\n" +
                                 "ELSE\r\n" +
                                 "BEGIN\r\n" +
                                 "   INSERT INTO Core_Sequence (ID, Prefix, NextValue, MinDigits, Type) VALUES ('{5}', '{6}', 1, {7}, '{8}') \r\n" +
                                 "END\r\n" +
                                 "SQL_STATEMENT_SEPARATOR\r\n",
                sequence.ID, sequence.Prefix, sequence.MinDigits, sequence.Type, sequence.ID, sequence.ID, sequence.Prefix, sequence.MinDigits, sequence.Type);
        }

        /// <summary>
        /// Empties each listed table in the dbo schema, and its Audit copy when audited, keeping
        /// the table definitions.
        /// </summary>
        public override string TruncateTables(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();

            foreach (var table in tables)
            {
                // No separator marker is written between these statements, so they form a single
                // batch.
                sb.AppL("TRUNCATE TABLE dbo.{0}", table.FullName);

                if (table.DoAudit)
                {
                    sb.AppL("TRUNCATE TABLE Audit.{0}", table.FullName);
                }
            }

            return sb.ToString();
        }
        /// <summary>
        /// Drops and recreates each view from its SQL text, each statement in its own batch because
        /// CREATE VIEW must be the first statement of a batch.
        /// </summary>
        public override string GenerateViews(List<View> views)
        {
            var sb = new StringBuilder();

            foreach (var view in views)
            {
                sb.AppL("DROP VIEW IF EXISTS " + view.FullName);
                sb.AppL("SQL_STATEMENT_SEPARATOR");
                sb.AppL("CREATE VIEW " + view.FullName + " AS " + view.SqlView);
                sb.AppL("SQL_STATEMENT_SEPARATOR");
                // The view's SQL text is cleared once emitted, so afterwards it lives only in the
                // returned script; a second call on the same views would emit CREATE VIEW with an
                // empty body.
                view.SqlView = null;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds the full script for a new database in a fixed order: identity tables, model
        /// tables, audit tables, audit triggers, sequences, views, then seed data, each section
        /// introduced by a SQL comment header. Index creation is not part of this script.
        /// </summary>
        public override string InitializeDatabase(Datamodel model)
        {
            var sb = new StringBuilder();

            sb.AppendLine("-- #############################");
            sb.AppendLine("-- CREATE ASP.NET USER MANAGEMENT TABLES");
            sb.AppendLine(GenerateUserTables());

            sb.AppendLine("-- #############################");
            sb.AppendLine("-- CREATE TABLES");
            sb.AppendLine(GenerateTables(model.Tables));

            sb.AppendLine("-- #############################");
            sb.AppendLine("-- CREATE AUDIT TABLES");
            // The audit tables come before the triggers, since the triggers insert into them.
            sb.AppendLine(GenerateAuditTables(model.Tables));

            sb.AppendLine("-- #############################");
            sb.AppendLine("-- CREATE AUDIT TRIGGERS");
            sb.AppendLine(GenerateAuditTriggers(model.Tables));

            sb.AppendLine("-- #############################");
            sb.AppendLine("-- CREATE SEQUENCES");
            // Sequence rows are inserted into Core_Sequence, so that table must be among the ones
            // created above.
            sb.AppendLine(UpsertSequences(model.Tables));

            sb.AppendLine("-- #############################");
            sb.AppendLine("-- CREATE VIEWS");
            sb.AppendLine(GenerateViews(model.Views));

            sb.AppendLine("-- #############################");
            sb.AppendLine("-- SEED DATA");
            // Seed data comes last so that its tables and views exist when the upserts run.
            sb.AppendLine(InsertSeedData());

            return sb.ToString();
        }

        /// <summary>
        /// Fixed script for the ASP.NET Identity tables and the OpenIddict tables, with their
        /// foreign keys. Plain CREATE TABLE with no existence checks is used, so it is for a
        /// database that has none of these tables.
        /// </summary>
        public override string GenerateUserTables()
        {
            return @"
CREATE TABLE AspNetRoleClaims(
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ClaimType nvarchar(max) NULL,
	ClaimValue nvarchar(max) NULL,
	RoleId nvarchar(450) NOT NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetRoles(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	ConcurrencyStamp nvarchar(max) NULL,
	Name nvarchar(256) NULL,
	NormalizedName nvarchar(256) NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserClaims(
	Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	ClaimType nvarchar(max) NULL,
	ClaimValue nvarchar(max) NULL,
	UserId nvarchar(450) NOT NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserLogins(
	LoginProvider nvarchar(450) NOT NULL,
	ProviderKey nvarchar(450) NOT NULL,
	ProviderDisplayName nvarchar(max) NULL,
	UserId nvarchar(450) NOT NULL,
 CONSTRAINT PK_AspNetUserLogins PRIMARY KEY CLUSTERED 
(
	LoginProvider ASC,
	ProviderKey ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserRoles(
	UserId nvarchar(450) NOT NULL,
	RoleId nvarchar(450) NOT NULL,
 CONSTRAINT PK_AspNetUserRoles PRIMARY KEY CLUSTERED 
(
	UserId ASC,
	RoleId ASC
)
)

SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUsers(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	AccessFailedCount int NOT NULL,
	ConcurrencyStamp nvarchar(max) NULL,
	Email nvarchar(256) NULL,
	EmailConfirmed bit NOT NULL,
	LockoutEnabled bit NOT NULL,
	LockoutEnd datetimeoffset(7) NULL,
	NormalizedEmail nvarchar(256) NULL,
	NormalizedUserName nvarchar(256) NULL,
	PasswordHash nvarchar(max) NULL,
	PhoneNumber nvarchar(max) NULL,
	PhoneNumberConfirmed bit NOT NULL,
	SecurityStamp nvarchar(max) NULL,
	TwoFactorEnabled bit NOT NULL,
	UserName nvarchar(256) NULL
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE AspNetUserTokens(
	UserId nvarchar(450) NOT NULL,
	LoginProvider nvarchar(450) NOT NULL,
	Name nvarchar(450) NOT NULL,
	Value nvarchar(max) NULL,
 CONSTRAINT PK_AspNetUserTokens PRIMARY KEY CLUSTERED 
(
	UserId ASC,
	LoginProvider ASC,
	Name ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetRoleClaims  WITH CHECK ADD  CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId FOREIGN KEY(RoleId)
REFERENCES AspNetRoles (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetRoleClaims CHECK CONSTRAINT FK_AspNetRoleClaims_AspNetRoles_RoleId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserClaims  WITH CHECK ADD  CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserClaims CHECK CONSTRAINT FK_AspNetUserClaims_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserLogins  WITH CHECK ADD  CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserLogins CHECK CONSTRAINT FK_AspNetUserLogins_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles  WITH CHECK ADD  CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId FOREIGN KEY(RoleId)
REFERENCES AspNetRoles (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles CHECK CONSTRAINT FK_AspNetUserRoles_AspNetRoles_RoleId
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles  WITH CHECK ADD  CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId FOREIGN KEY(UserId)
REFERENCES AspNetUsers (Id)
ON DELETE CASCADE
SQL_STATEMENT_SEPARATOR

ALTER TABLE AspNetUserRoles CHECK CONSTRAINT FK_AspNetUserRoles_AspNetUsers_UserId
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictApplications(
	Id nvarchar(450) NOT NULL,
	ClientId nvarchar(450) NULL,
	ClientSecret nvarchar(max) NULL,
	DisplayName nvarchar(max) NULL,
	LogoutRedirectUri nvarchar(max) NULL,
	RedirectUri nvarchar(max) NULL,
	Type nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictApplications PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictAuthorizations(
	Id nvarchar(450) NOT NULL,
	ApplicationId nvarchar(450) NULL,
	Scope nvarchar(max) NULL,
	Subject nvarchar(max) NULL,
    Status nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictAuthorizations PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictAuthorizations  WITH CHECK ADD  CONSTRAINT FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId FOREIGN KEY(ApplicationId)
REFERENCES OpenIddictApplications (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictAuthorizations CHECK CONSTRAINT FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictScopes(
	Id nvarchar(450) NOT NULL,
	Description nvarchar(max) NULL,
 CONSTRAINT PK_OpenIddictScopes PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

CREATE TABLE OpenIddictTokens(
	Id nvarchar(450) NOT NULL,
	ApplicationId nvarchar(450) NULL,
	AuthorizationId nvarchar(450) NULL,
	Subject nvarchar(max) NULL,
	Type nvarchar(max) NULL,
    Status nvarchar(max) NULL,
    Hash nvarchar(max) NULL,
    Ciphertext nvarchar(max) NULL,
    Start datetimeoffset(7) NULL,
    [End] datetimeoffset(7) NULL,
 CONSTRAINT PK_OpenIddictTokens PRIMARY KEY CLUSTERED 
(
	Id ASC
)
)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens  WITH CHECK ADD  CONSTRAINT FK_OpenIddictTokens_OpenIddictApplications_ApplicationId FOREIGN KEY(ApplicationId)
REFERENCES OpenIddictApplications (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens CHECK CONSTRAINT FK_OpenIddictTokens_OpenIddictApplications_ApplicationId
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens  WITH CHECK ADD  CONSTRAINT FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId FOREIGN KEY(AuthorizationId)
REFERENCES OpenIddictAuthorizations (Id)
SQL_STATEMENT_SEPARATOR

ALTER TABLE OpenIddictTokens CHECK CONSTRAINT FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId
SQL_STATEMENT_SEPARATOR
";
        }

        /// <summary>
        /// For each seed record emits an upsert into the table it names: insert when no row
        /// matches, otherwise update every seeded field. Values are pasted in verbatim, so text
        /// values must already carry quotes.
        /// </summary>
        public override string InsertSeedData()
        {
            var sb = new StringBuilder();

            foreach (var seed in SeedData)
            {
                string fullTableName = seed.Value<string>("fullTableName");
                // The table name is taken out of the seed itself, so afterwards the record no
                // longer holds it and Keys lists only real columns.
                seed.Remove("fullTableName"); //not a real field
                // By default the existing row is found by ID; the seed's ID value is pasted in as
                // is.
                string whereClause = "ID = " + seed.ID;

                if (seed.HasField("name")) //tables likely to be seeded and referenced by FKs
                {
                    // A seed with a name field is matched by Name instead; with name 'Admin' the
                    // clause becomes Name = 'Admin'.
                    whereClause = "Name = " + seed.Value<string>("name");
                }

                // Column names and values come from the same Keys sequence, so each value lines up
                // with its column.
                var insertStat = "INSERT INTO " + fullTableName + " (" + string.Join(", ", seed.Keys) + ") VALUES (" + string.Join(", ", seed.Keys.Select(k => seed[k])) + ")";

                // The update sets every seeded field, the matching ID or Name included, so a rerun
                // brings existing rows back to the seeded values.
                var updateStat = "UPDATE " + fullTableName + " SET " + string.Join(", ", seed.Keys.Select(k => k + " = " + seed[k])) + " WHERE " + whereClause;


                // The guard makes the script rerunnable: the first run inserts, later runs update
                // the same row.
                sb.Append("IF NOT EXISTS (SELECT * FROM " + fullTableName + " WHERE " + whereClause + @")
                            BEGIN
                               " + insertStat + @"
                            END
                            ELSE                            
                            BEGIN
                                " + updateStat + @"
                            END                             
                            SQL_STATEMENT_SEPARATOR");
            }

            return sb.ToString();
        }
    }
}
