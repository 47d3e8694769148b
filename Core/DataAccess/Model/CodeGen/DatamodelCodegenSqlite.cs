/*
 * Builds SQLite script text from Datamodel tables, columns, views, sequences and seed entities;
 * nothing here executes SQL, every method returns a string. InitializeDatabase chains the
 * generators in dependency order: identity tables, model tables, audit tables, audit triggers,
 * sequence rows, views, then seed data. Schema upgrades go through GenerateMissingColumns and
 * GenerateAlterColumns, which rebuild a table by renaming it to a tmp_ copy, recreating it through
 * GenerateTables and copying rows back, since SQLite's ALTER TABLE cannot redefine an existing
 * column. Several methods mutate the model they are given: AlterColumn swaps Column.DefaultValue,
 * GenerateViews clears SqlView and InsertSeedData removes a key from each seed entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.MigrationsHelper;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using Table = Oblatec.Core.DataAccess.Model.Datamodel.Table;

namespace Oblatec.Core.DataAccess.Model.CodeGen
{
    public class DatamodelCodegenSqlite : DatamodelCodegenBase
    {
        private readonly OblatecSettings _oblatecSettings;

        public DatamodelCodegenSqlite(OblatecSettings oblatecSettings)
        {
            _oblatecSettings = oblatecSettings;
        }

        /// <summary>
        /// SQLite has no TRUNCATE, so each table gets a DELETE FROM, and audited tables also get
        /// one for their _Audit_ twin, clearing the audit history along with the data.
        /// </summary>
        private string TruncateStatements(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();
            foreach (Table table in tables)
            {
                sb.AppendLine($"DELETE FROM {table.FullName};");
                if (table.DoAudit)
                    sb.AppendLine($"DELETE FROM _Audit_{table.FullName};");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Fixed script for the ASP.NET Identity tables; IF NOT EXISTS makes rerunning it harmless,
        /// and the claim, login and user-role rows are removed by ON DELETE CASCADE when their user
        /// or role is deleted.
        /// </summary>
        public override string GenerateUserTables()
        {
            return @"--
-- AspNet tables
--
CREATE TABLE IF NOT EXISTS AspNetRoles(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	ConcurrencyStamp nvarchar NULL,
	Name nvarchar(256) NULL,
	NormalizedName nvarchar(256) NULL
);

CREATE TABLE IF NOT EXISTS AspNetUsers(
	Id nvarchar(450) NOT NULL PRIMARY KEY,
	AccessFailedCount int NOT NULL,
	ConcurrencyStamp nvarchar NULL,
	Email nvarchar(256) NULL,
	EmailConfirmed bit NOT NULL,
	LockoutEnabled bit NOT NULL,
	LockoutEnd datetimeoffset(7) NULL,
	NormalizedEmail nvarchar(256) NULL,
	NormalizedUserName nvarchar(256) NULL,
	PasswordHash nvarchar NULL,
	PhoneNumber nvarchar NULL,
	PhoneNumberConfirmed bit NOT NULL,
	SecurityStamp nvarchar NULL,
	TwoFactorEnabled bit NOT NULL,
	UserName nvarchar(256) NULL
);

CREATE TABLE IF NOT EXISTS AspNetUserTokens(
	UserId nvarchar(450) NOT NULL,
	LoginProvider nvarchar(450) NOT NULL,
	Name nvarchar(450) NOT NULL,
	Value nvarchar NULL,
    PRIMARY KEY (UserId, LoginProvider, Name)
);

CREATE TABLE IF NOT EXISTS AspNetRoleClaims(
	Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	ClaimType nvarchar NULL,
	ClaimValue nvarchar NULL,
	RoleId nvarchar(450) NOT NULL,
    FOREIGN KEY (RoleId) REFERENCES AspNetRoles (Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS AspNetUserClaims(
	Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	ClaimType nvarchar NULL,
	ClaimValue nvarchar NULL,
	UserId nvarchar(450) NOT NULL,
    FOREIGN KEY (UserId) REFERENCES AspNetUsers (Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS AspNetUserLogins(
	LoginProvider nvarchar(450) NOT NULL,
	ProviderKey nvarchar(450) NOT NULL,
	ProviderDisplayName nvarchar NULL,
	UserId nvarchar(450) NOT NULL,
    PRIMARY KEY (UserId, LoginProvider, ProviderKey),
    FOREIGN KEY (UserId) REFERENCES AspNetUsers (Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS AspNetUserRoles(
	UserId nvarchar(450) NOT NULL,
	RoleId nvarchar(450) NOT NULL,
    PRIMARY KEY (UserId, RoleId),
    FOREIGN KEY (RoleId) REFERENCES AspNetRoles (Id) ON DELETE CASCADE,
    FOREIGN KEY (UserId) REFERENCES AspNetUsers (Id) ON DELETE CASCADE
);
";
        }

        /// <summary>
        /// Emits one CREATE TABLE per table from the current Column values, so AlterColumn changes
        /// the emitted DEFAULT simply by changing column.DefaultValue before calling this.
        /// </summary>
        public override string GenerateTables(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();
            foreach (Table table in tables)
            {
                sb.AppendLine("CREATE TABLE IF NOT EXISTS " + table.FullName + "(");
                // Example: a non-null primary key Id of type INTEGER with no default becomes "  Id
                // INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT " (trailing space), while a TEXT key
                // gets no AUTOINCREMENT, which SQLite accepts only on an INTEGER PRIMARY KEY.
                IEnumerable<string> columnLines = table.Columns.Select(column => string.Format(
                    "  {0} {1}{2}{3}{4}",  column.Name, column.SqliteType, column.AllowNull ? "" : " NOT NULL",
                                         column.IsPrimaryKey ? " PRIMARY KEY" + (column.SqliteType == "INTEGER" ? " AUTOINCREMENT" : "") : "",
                                         column.DefaultValue != null ? " DEFAULT " + column.DefaultValue :" "));
                // Joining rather than appending per column keeps the comma off the last column
                // line.
                sb.AppendLine(string.Join(",\r\n", columnLines));
                sb.AppendLine(");\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Audit tables copy only column names and types, with no NOT NULL or key constraints, so
        /// any row state can be recorded; AuditOp holds the one-letter operation code written by
        /// the triggers.
        /// </summary>
        public override string GenerateAuditTables(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();
            foreach (Table table in tables.Where(t => t.DoAudit))
            {
                sb.AppendLine("CREATE TABLE IF NOT EXISTS _Audit_" + table.FullName + "(");
                sb.AppendLine("  AuditID INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,");
                sb.AppendLine("  AuditOp CHAR(1) NOT NULL,");
                IEnumerable<string> columnLines = table.Columns.Select(column => "  " + column.Name + " " + column.SqliteType);
                sb.AppendLine(string.Join(",\r\n", columnLines));
                sb.AppendLine(");\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Two AFTER triggers per audited table copy the new row into its audit table, 'I' for
        /// inserts and 'U' for updates; column and value lists come from the same Columns sequence,
        /// so their order always matches.
        /// </summary>
        public override string GenerateAuditTriggers(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();
            foreach (Table table in tables.Where(t => t.DoAudit))
            {
                sb.AppendLine("CREATE TRIGGER IF NOT EXISTS " + table.FullName + "_Insert AFTER INSERT ON " + table.FullName + " BEGIN");
                sb.AppendLine("INSERT INTO _Audit_" + table.FullName + " (AuditOP, " + string.Join(", ", table.Columns.Select(c => c.Name)) +")");
                sb.AppendLine("VALUES ('I', " + string.Join(", ", table.Columns.Select(c => "new." + c.Name)) + ");");
                sb.AppendLine("END;");
                sb.AppendLine("CREATE TRIGGER IF NOT EXISTS " + table.FullName + "_Update AFTER UPDATE ON " + table.FullName + " BEGIN");
                sb.AppendLine("INSERT INTO _Audit_" + table.FullName + " (AuditOP, " + string.Join(", ", table.Columns.Select(c => c.Name)) + ")");
                sb.AppendLine("VALUES ('U', " + string.Join(", ", table.Columns.Select(c => "new." + c.Name)) + ");");
                sb.AppendLine("END;");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only tables that have a Name column, do not allow duplicate names and are not in the
        /// ResultEntity category get a unique index on Name; it is dropped and recreated each run,
        /// so creation fails if existing rows already repeat a Name.
        /// </summary>
        public override string GenerateIndices(IEnumerable<Table> tables)
        {
            var sb = new StringBuilder();
            foreach (Table table in tables.Where(x => !x.AllowDuplicateNames && x.Columns.ContainsName("Name") && x.TableCategory != "ResultEntity"))
            {
                sb.AppendLine("DROP INDEX IF EXISTS UQ_Name_" + table.FullName);
                // Statements here are divided by the SQL_STATEMENT_SEPARATOR marker line instead
                // of semicolons.
                sb.AppendLine("SQL_STATEMENT_SEPARATOR\r\n");
                sb.AppendLine("CREATE UNIQUE INDEX IF NOT EXISTS UQ_Name_" + table.FullName + " ON " + table.FullName + " ( Name )");
                sb.AppendLine("SQL_STATEMENT_SEPARATOR\r\n");
            }
            return sb.ToString();
        }

        public override string GenerateViews(List<Datamodel.View> views)
        {
            var sb = new StringBuilder();

            foreach (var view in views)
            {
                // The stored view SQL is adapted by plain substring substitution over the whole
                // text: "Audit." becomes the _Audit_ table prefix, "dbo." is dropped, "+" becomes
                // SQLite's "||" concatenation and json_value becomes json_extract.
                var viewLines = view.SqlView.Replace("Audit.", "_Audit_").Replace("dbo.", "").Replace("+", "||").Replace("json_value", "json_extract").Split('\n');
                // SQLite has no CREATE OR REPLACE VIEW, so each view is dropped and created again.
                sb.AppL("DROP VIEW IF EXISTS " + view.FullName + ";");
                sb.AppL("CREATE VIEW " + view.FullName + " AS");
                foreach (var line in viewLines)
                {
                    sb.AppL(line);
                }
                sb.AppL(";");
                // Clearing SqlView means a view list can be generated only once; a second pass
                // would call Replace on null.
                view.SqlView = null;
            }

            return sb.ToString();
        }


        /// <summary>
        /// Generates the missing columns.
        /// We need to use the default value temporarily because the db doesn't allow us to add a non null column with an empty value
        /// </summary>
        /// <param name="differences">The differences.</param>
        /// <returns></returns>
        public override string GenerateMissingColumns(DatamodelDifferences differences)
        {
            var sb = new StringBuilder();

            foreach (Column missingColumn in differences.MissingColumns)
            {
                // Each missing column gets its own BEGIN/COMMIT block grouping the base-table and
                // audit-table changes.
                sb.AppendLine("BEGIN TRANSACTION;");

                // The statement is left unterminated here; one of the three branches below
                // supplies the DEFAULT clause or the bare semicolon.
                sb.Append("ALTER TABLE " + missingColumn.Table.FullName + " ADD COLUMN " + missingColumn.Name + " " + missingColumn.SqliteType + " " + missingColumn.AllowNullString + " ");
                // A required column without a default cannot be added to a table with rows, so it
                // is added with DEFAULT UpgradeDefaultValue, or '' if none, e.g. "ADD COLUMN Qty
                // INTEGER ... DEFAULT 0;", then AlterColumn rebuilds the table from the model so
                // that temporary default does not remain.
                if (string.IsNullOrEmpty(missingColumn.DefaultValue) && !missingColumn.AllowNull)
                {
                    //generate default to bypass not null restriction then disallow nulls again
                    // (without an UpgradeDefault the table is empty, so any literal will do)
                    sb.AppendLine("DEFAULT " + (string.IsNullOrEmpty(missingColumn.UpgradeDefaultValue) ? "''" : missingColumn.UpgradeDefaultValue) + ";");
                    AlterColumn(sb, missingColumn);
                }
                else if (!string.IsNullOrEmpty(missingColumn.DefaultValue))
                {
                    sb.AppendLine("DEFAULT " + missingColumn.DefaultValue + ";");
                }
                else
                {
                    sb.AppendLine(";");
                }

                // The audit copy is added with type only, nullable, matching the shape
                // GenerateAuditTables produces.
                if (missingColumn.Table.DoAudit)
                    sb.AppendLine("ALTER TABLE _Audit_" + missingColumn.Table.FullName + " ADD COLUMN " + missingColumn.Name + " " + missingColumn.SqliteType + ";");

                sb.AppendLine("COMMIT;");
            }

            return sb.ToString();
        }

        public override string GenerateAlterColumns(List<Tuple<Column, Column>> differentColumns)
        {
            var sb = new StringBuilder();

            // Item1 is the column as found in the database and Item2 the column from the model;
            // only the model column drives the rebuilt schema.
            foreach ((Column dbcolumn, Column column) in differentColumns)
            {
                sb.AppendLine("BEGIN TRANSACTION;");
                AlterColumn(sb, column, dbcolumn);

                if (column.Table.DoAudit)
                {
                    // Audit rows are copied back with their AuditID values, so every current model
                    // column must already exist in the old audit table for this INSERT to succeed.
                    string columns = string.Join(", ", column.Table.Columns.Select(x => x.Name));
                    //Rename Audit table
                    sb.AppendLine("ALTER TABLE _Audit_" + column.Table.FullName + " RENAME TO tmp__Audit_" + column.Table.FullName + ";");
                    sb.AppendLine(GenerateAuditTables(new[] { column.Table }));
                    sb.AppendLine("INSERT INTO _Audit_" + column.Table.FullName + "(AuditID, AuditOP, " + columns + ")" + "SELECT AuditID, AuditOP, " + columns + " FROM tmp__Audit_" + column.Table.FullName + ";");
                    sb.AppendLine("DROP TABLE tmp__Audit_" + column.Table.FullName + ";");
                }
                sb.AppendLine("COMMIT;");
            }
            return sb.ToString();
        }

        private void AlterColumn(StringBuilder sql, Column column, Column previousColumn = null)
        {
            // The original default is remembered because DefaultValue is changed on the shared
            // model Column for the rebuild and cleared again below.
            string originalDefaultValue = column.DefaultValue;
            // When only an upgrade default exists it is made the default, so the first recreated
            // table declares it and the NULL backfill below uses it.
            if (!string.IsNullOrEmpty(column.UpgradeDefaultValue) && string.IsNullOrEmpty(originalDefaultValue))
            {
                column.DefaultValue = column.UpgradeDefaultValue;
            }

            // Renaming first frees the table name so GenerateTables can recreate it under that
            // name with the model's column definitions.
            sql.AppendLine("ALTER TABLE " + column.Table.FullName + " RENAME TO tmp_" + column.Table.FullName + ";");
            sql.AppendLine(GenerateTables(new[] { column.Table }));
            // A column going from nullable to NOT NULL has its NULLs filled in the copy before the
            // row copy, e.g. "UPDATE tmp_Orders SET Qty = 0 WHERE Qty IS NULL;", otherwise the
            // INSERT would violate the new constraint.
            if (previousColumn != null && !column.AllowNull && previousColumn.AllowNull)
            {
                sql.AppendLine($@"UPDATE tmp_" + column.Table.FullName + $" SET { column.Name} = {column.DefaultValue} WHERE {column.Name} IS NULL;");
            }

            // The column list comes from the model, so every model column must exist in the tmp_
            // copy; in GenerateMissingColumns the ADD COLUMN has already put it there.
            string columns = string.Join(", ", column.Table.Columns.Select(x => x.Name));
            sql.AppendLine("INSERT INTO " + column.Table.FullName + "(" + columns + ")" + "SELECT " + columns + " FROM tmp_" + column.Table.FullName + ";");
            sql.AppendLine("DROP TABLE tmp_" + column.Table.FullName + ";");

            if (!string.IsNullOrEmpty(column.UpgradeDefaultValue) && string.IsNullOrEmpty(originalDefaultValue))
            {
                // setting default = null after we've successfully added the table
                column.DefaultValue = null;
                // A second rebuild with DefaultValue cleared leaves the final schema without the
                // temporary default while keeping the rows just copied.
                sql.AppendLine("ALTER TABLE " + column.Table.FullName + " RENAME TO tmp_" + column.Table.FullName + ";");
                sql.AppendLine(GenerateTables(new[] { column.Table }));

                sql.AppendLine("INSERT INTO " + column.Table.FullName + "(" + columns + ")" + "SELECT " + columns + " FROM tmp_" + column.Table.FullName + ";");
                sql.AppendLine("DROP TABLE tmp_" + column.Table.FullName + ";");
            }
        }

        /// <summary>
        /// One sequence row is upserted for each table whose IDs come from a generated sequence,
        /// carrying its sequence ID, prefix and minimum digits.
        /// </summary>
        public override string UpsertSequences(IEnumerable<Table> tables)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Table table in tables.Where(x => x.IDIsGeneratedSequence))
            {
                sb.AppendLine(UpsertSequence(new Sequence { ID = table.SequenceID, Prefix = table.IDPrefix, MinDigits = table.IDMinDigits }));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The COALESCE subquery reads any existing NextValue, so replacing the row refreshes
        /// Prefix and MinDigits but keeps the counter, e.g. 57 stays 57, while a new sequence
        /// starts at 1.
        /// </summary>
        public override string UpsertSequence(Sequence sequence)
        {
            return $@"INSERT OR REPLACE INTO Core_Sequence (ID, NextValue, Prefix, MinDigits) 
                      VALUES ('{sequence.ID}', COALESCE((SELECT NextValue FROM Core_Sequence WHERE ID = '{sequence.ID}'), 1), '{sequence.Prefix}', {sequence.MinDigits});";
        }

        public override string TruncateTables(IEnumerable<Table> tables)
        {
            return TruncateStatements(tables);
        }

        /// <summary>
        /// Audit tables precede their triggers and views come after the tables they select from;
        /// since GenerateViews clears SqlView and InsertSeedData strips table names, this can run
        /// only once per model instance.
        /// </summary>
        public override string InitializeDatabase(Datamodel model)
        {
            var sb = new StringBuilder();
            sb.AppendLine(GenerateUserTables());
            sb.AppendLine(GenerateTables(model.Tables));
            sb.AppendLine(GenerateAuditTables(model.Tables));
            sb.AppendLine(GenerateAuditTriggers(model.Tables));
            sb.AppendLine(UpsertSequences(model.Tables));
            sb.AppendLine(GenerateViews(model.Views));
            sb.AppendLine(InsertSeedData());
            return sb.ToString();
        }

        public override string InsertSeedData()
        {
            var sb = new StringBuilder();
            foreach (DynamicEntity seed in SeedData)
            {

                // Each seed carries its target table under "fullTableName"; removing that key
                // leaves only column keys, so seed.Keys becomes the column list, and a second run
                // over the same seeds would find no table name.
                string tableName = seed.Value<string>("fullTableName");
                seed.Remove("fullTableName");
                // Values are inserted verbatim, so they must already be SQL literals: keys ID and
                // Code holding 'X1' and 7 give "INSERT OR REPLACE INTO T (ID, Code) VALUES ('X1',
                // 7);".
                string statement = "INSERT OR REPLACE INTO " + tableName +
                                 " (" + string.Join(", ", seed.Keys) + ") " +
                                 "VALUES (" + string.Join(", ", seed.Keys.Select(k => seed[k])) + ");";
                sb.Append(statement);
            }
            return sb.ToString();
        }
    }
}
