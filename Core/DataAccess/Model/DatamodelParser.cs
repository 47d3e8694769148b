/*
 * Turns a text datamodel description into a Datamodel. DatamodelTokenizer splits the text into
 * lines of tokens, and Parse walks them with a context that the header lines GROUP:, TABLE: and
 * VIEW: set, sending each following line to a column, table-option or view handler. ValidateModel
 * then collects every rule violation and throws them together, and only after that does
 * PostProcessModel prefix unresolved foreign keys, complete form orders and add
 * project-association columns and tables. The optional lookup model supplies extra tables that
 * foreign keys may point to, and the app prefix is stamped on tables and used to resolve foreign
 * keys. Has and Value at the end read flags and "Name:value" properties from a token line.
 */
using Oblatec.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oblatec.Core.DataAccess.Model
{
    public class DatamodelParser
    {
        private enum CurrentContext
        {
            None,
            Group,
            Table,
            View
        }

        /// <summary>
        /// Each call builds a fresh parser, so no state carries over between parses.
        /// </summary>
        public static Datamodel Parse(string modelDescription, Datamodel lookupModel = null, string appPrefix = null)
        {
            return new DatamodelParser(modelDescription, lookupModel, appPrefix).Parse();
        }

        private Datamodel _model;

        private string _modelDescription;

        private Datamodel _lookupModel;

        private string _appPrefix;

        private Regex _regexpSchemaAndTable = new Regex("^(\\w+)\\.(\\w+)$");

        private DatamodelParser(string modelDescription, Datamodel lookupModel = null, string appPrefix = null)
        {
            this._model = new Datamodel();
            this._lookupModel = lookupModel;
            this._appPrefix = appPrefix;
            this._modelDescription = modelDescription;
        }

        private Datamodel Parse()
        {
            DatamodelTokenizer tokenizer = new DatamodelTokenizer(this._modelDescription);
            string group = null;
            Datamodel.Table currentTable = null;
            Datamodel.View currentView = null;
            // The context decides how a line without a header keyword is read. It starts as None,
            // so lines before the first TABLE: or VIEW: are ignored.
            DatamodelParser.CurrentContext context = DatamodelParser.CurrentContext.None;
            foreach (List<DatamodelTokenizer.Token> tokenLine in tokenizer.TokenLines)
            {
                // A line can be empty here when its only token was a "//" comment start that the
                // tokenizer removed.
                if (tokenLine.Count < 1)
                {
                    continue;
                }
                if (tokenLine[0].Text == "GROUP:")
                {
                    // The group name is the second token. It applies to each following table and
                    // view until the next GROUP: line, and lines directly under a group header are
                    // ignored.
                    context = DatamodelParser.CurrentContext.Group;
                    currentTable = null;
                    group = tokenLine[1].Text;
                }
                else if (tokenLine[0].Text == "TABLE:")
                {
                    context = DatamodelParser.CurrentContext.Table;
                    currentTable = this.InitializeTable(tokenLine, group);
                    this._model.Tables.Add(currentTable);
                }
                else if (tokenLine[0].Text == "VIEW:")
                {
                    context = DatamodelParser.CurrentContext.View;
                    currentView = this.InitializeView(tokenLine, group);
                    this._model.Views.Add(currentView);
                }
                else if (context != DatamodelParser.CurrentContext.Table)
                {
                    if (context != DatamodelParser.CurrentContext.View)
                    {
                        continue;
                    }
                    if (!tokenLine[0].Text.EndsWith(":"))
                    {
                        currentView.SqlView = string.Concat(currentView.SqlView, string.Join(" ", from l in tokenLine
                                                                                                  select l.Text), "\n");
                    }
                    else
                    {
                        this.AddViewOptions(currentView, tokenLine);
                    }
                }
                else if (!tokenLine[0].Text.EndsWith(":"))
                {
                    this.AddColumn(currentTable, tokenLine);
                }
                else
                {
                    this.AddTableOptions(currentTable, tokenLine);
                }
            }
            // Validation runs before post-processing, so the generated _Project tables and
            // ProjectID columns are never validated.
            this.ValidateModel();
            this.PostProcessModel();
            return this._model;
        }

        private void PostProcessModel()
        {
            // The known tables are this model's tables plus the lookup model's tables, the same
            // set that ValidateTable checks against.
            List<Datamodel.Table> tables = new List<Datamodel.Table>(this._model.Tables);
            if (this._lookupModel != null)
            {
                tables.AddRange(this._lookupModel.Tables);
            }
            List<Datamodel.Table> projectTables = new List<Datamodel.Table>();
            foreach (Datamodel.Table table in this._model.Tables)
            {
                // A foreign key that matches no known table name, ignoring case, gets the app
                // prefix. With prefix "Crm", FK "Customer" becomes "Crm_Customer", which is the
                // second form ValidateTable already accepted.
                foreach (Datamodel.Column foreignKeyColumn in 
                    from c in table.Columns
                    where c.ForeignKeyTo != null && !(from x in tables select x.Name).Any<string>((string t) => {
                        return t.Equals(c.ForeignKeyTo, StringComparison.OrdinalIgnoreCase);
                    })
                    select c)
                {
                    foreignKeyColumn.ForeignKeyTo = string.Concat(this._appPrefix, "_", foreignKeyColumn.ForeignKeyTo);
                }
                // Form order is completed only when a FormOrder: option was given. Unlisted
                // columns are then appended in column order, so shared and later columns still
                // appear.
                if (table.FormOrder.Any<string>())
                {
                    foreach (Datamodel.Column column in 
                        from c in table.Columns
                        where !table.FormOrder.Contains<string>(c.Name)
                        select c)
                    {
                        table.FormOrder.Add(column.Name);
                    }
                }
                if (string.IsNullOrWhiteSpace(table.Label))
                {
                    table.Label = table.Name;
                }

                string tableCategory = table.TableCategory;
                // These categories always end up with empty access scopes, overriding any Read: or
                // Write: option.
                if (tableCategory == "ResultEntity" || tableCategory == "Associated" || tableCategory == "Raw")
                {
                    table.ReadAccessScope = string.Empty;
                    table.WriteAccessScope = string.Empty;
                }
                string projectAssocation = table.ProjectAssocation;
                // Multi creates a separate link table named after the table plus "_Project". It is
                // collected in projectTables and added after the loop, because adding to
                // _model.Tables while it is being enumerated would throw.
                if (string.Equals(projectAssocation, "Multi", StringComparison.InvariantCultureIgnoreCase))
                {
                    Datamodel.Table projectTable = new Datamodel.Table(string.Concat(table.Name, "_Project"))
                    {
                        Group = table.Group,
                        TableCategory = "Associated",
                        ReadAccessScope = "None",
                        WriteAccessScope = "None",
                        IsUpdateable = true,
                        DoAudit = true,
                        ClassInheritsFrom = "AssociatedRecord",
                        IsRaw = false
                    };
                    projectTable.CreateSharedColumns();
                    // With the argument order used in AddColumn, ProjectID here is NOT NULL, not a
                    // primary key, and a foreign key to Project. The FK is not prefixed, because
                    // the rewriting above has already run.
                    projectTable.Columns.Add(new Datamodel.Column(projectTable, "ProjectID", "VARCHAR(30)", false, false, false, "Project", false));
                    // EntityID is marked as the master ID and points back to the owning table,
                    // which gives the associated link table its one master column.
                    Datamodel.Column entityIDColumn = new Datamodel.Column(projectTable, "EntityID", "VARCHAR(30)", false, false, false, table.Name, false)
                    {
                        IsMasterID = true
                    };
                    projectTable.Columns.Add(entityIDColumn);
                    projectTables.Add(projectTable);
                }
                else if (string.Equals(projectAssocation, "Single", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Single adds a nullable ProjectID directly to the table. It is added after
                    // this table's FK rewriting, so its "Project" target stays unprefixed.
                    table.Columns.Add(new Datamodel.Column(table, "ProjectID", "VARCHAR(30)", true, false, false, "Project", false));
                }
            }
            this._model.Tables.AddRange(projectTables);
        }

        private void AddTableOptions(Datamodel.Table table, List<DatamodelTokenizer.Token> line)
        {
            switch (line[0].Text)
            {
                case "Read:":
                {
                    // Tokens are joined with no separator, so "Read: Admin, Staff" becomes
                    // "Admin,Staff".
                    table.ReadAccessScope = string.Join("", from l in line.Skip<DatamodelTokenizer.Token>(1)
                                                            select l.Text);
                    return;
                }
                case "Write:":
                {
                    table.WriteAccessScope = string.Join("", from l in line.Skip<DatamodelTokenizer.Token>(1)
                                                             select l.Text);
                    return;
                }
                case "Description:":
                {
                    // Only the second token is taken, so a description with spaces must be wrapped
                    // in brackets, which the tokenizer keeps as one token.
                    table.Description = line[1].Text;
                    return;
                }
                case "Label:":
                {
                    table.Label = line[1].Text;
                    return;
                }
                case "FormOrder:":
                {
                    // Commas are stripped from each token, so "FormOrder: Name, Email" gives
                    // ["Name", "Email"].
                    table.FormOrder = line.Skip(1).Select(l => l.Text.Replace(",", "")).ToList();
                    return;
                }
                case "ID:":
                {
                    // The third token, if it is numeric, sets the minimum digit count, as in "ID:
                    // CUS 5". A non-numeric third token is ignored.
                    table.IDPrefix = line[1].Text;
                    int minDigits = 0;
                    if (line.Count > 2 && int.TryParse(line[2].Text, out minDigits))
                    {
                        table.IDMinDigits = minDigits;
                    }
                    break;
                }
                case "Status:":
                {
                    // Only the second token is split on commas and trimmed, so "Status:
                    // Open,Closed" gives ["Open", "Closed"].
                    table.Status = (from s in line[1].Text.Split(",", StringSplitOptions.None)
                                    select s.Trim()).ToArray<string>();
                    return;
                }
                default:
                {
                    // Any option name not listed above stops the whole parse.
                    throw new Exception(string.Concat("Unrecognized in datamodel: ", line[0]));
                }
            }
        }

        private Datamodel.Table InitializeTable(List<DatamodelTokenizer.Token> line, string currentGroup)
        {
            Datamodel.Table table = new Datamodel.Table(line[1].Text)
            {
                Group = currentGroup
            };
            // The group, one separator character and the table name together must fit in 64
            // characters. currentGroup must be non-null, so a TABLE: line needs an earlier GROUP:
            // line.
            if (currentGroup.Length + 1 + table.Name.Length > 64)
            {
                throw new Exception(string.Concat("Table name too long: ", table.Name));
            }
            // Flags may appear anywhere on the line and match case-insensitively. Either NoUpdates
            // or NoAudit makes the table not updateable.
            table.IsUpdateable = (line.Has("NoUpdates") ? false : !line.Has("NoAudit"));
            table.IsRaw = line.Has("Raw");
            // The category must be the third token, as in "TABLE: Customer PrimaryEntity".
            if (line.Count < 3)
            {
                throw new Exception(string.Concat("Table has no category: ", table.Name));
            }
            table.TableCategory = line[2].Text;
            table.DoAudit = !line.Has("NoAudit");
            table.IsInEntityIndex = line.Has("EntityIndex");
            table.AllowDuplicateNames = line.Has("AllowDuplicateNames");
            if (!string.IsNullOrEmpty(this._appPrefix))
            {
                table.AppPrefix = this._appPrefix;
            }
            string projectAssociation = line.Value("Project");
            if (projectAssociation != null)
            {
                table.ProjectAssocation = projectAssociation;
            }
            string tableCategory = table.TableCategory;
            // The category also picks the base class. Any category other than these five throws.
            if (tableCategory == "PrimaryEntity" || tableCategory == "BasicEntity" || tableCategory == "ResultEntity")
            {
                table.ClassInheritsFrom = table.TableCategory;
            }
            else if (tableCategory == "Associated")
            {
                table.ClassInheritsFrom = "AssociatedRecord";
            }
            else if (tableCategory == "Raw")
            {
                table.ClassInheritsFrom = "IDataRow";
            }
            else
            {
                throw new Exception(string.Concat("Invalid table category: ", table.TableCategory));
            }
            // Shared columns exist before any column line is read, so a column line with the same
            // name only updates that column's options.
            table.CreateSharedColumns();
            return table;
        }

        private Datamodel.View InitializeView(List<DatamodelTokenizer.Token> line, string currentGroup)
        {
            Datamodel.View view = new Datamodel.View()
            {
                Name = line[1].Text,
                Group = currentGroup
            };
            if (currentGroup.Length + 1 + view.Name.Length > 64)
            {
                throw new Exception(string.Concat("View name too long: ", view.Name));
            }
            return view;
        }

        private void AddViewOptions(Datamodel.View view, List<DatamodelTokenizer.Token> line)
        {
            if (line[0].Text != "Read:")
            {
                throw new Exception(string.Concat("Unrecognized in datamodel: ", line[0]));
            }
            else
            {
                view.ReadAccessScope = string.Join("", from l in line.Skip<DatamodelTokenizer.Token>(1)
                                                       select l.Text);
                return;
            }
        }

        private void AddColumn(Datamodel.Table currentTable, List<DatamodelTokenizer.Token> line)
        {
            // The tokenizer would split "NOT NULL" into two tokens, so only the single token
            // NOTNULL marks a column as required.
            if (line.Any((DatamodelTokenizer.Token t) => t.Text == "NOT"))
            {
                throw new Exception("NOT NULL must be replaced by NOTNULL");
            }
            string columnName = line[0].Text;
            // Matching ignores case. An existing column keeps its type and keys, and the options
            // below are rewritten.
            Datamodel.Column column = currentTable.Columns.SingleOrDefault((Datamodel.Column x) => x.NameLC == columnName.ToLowerInvariant());
            if (column == null)
            {
                string columnType = null;
                string foreignKeyTo = line.Value("FK");
                // Foreign-key and MasterID columns always get VARCHAR(30), so a line such as
                // "CustomerID FK:Customer" needs no type token.
                if (!string.IsNullOrEmpty(foreignKeyTo) || line.Has("MasterID"))
                {
                    columnType = "VARCHAR(30)";
                }
                else
                {
                    // Otherwise the second token must be the type, so "Name NOTNULL" is refused.
                    if (line.Count < 2 || line[1].Text == "NOTNULL")
                    {
                        throw new UserMessageException(ErrorCode.INPUT_MISSING, string.Concat("Missing data type: ", string.Join<DatamodelTokenizer.Token>(" ", line)), "");
                    }
                    columnType = line[1].Text;
                }
                // The column allows nulls unless a token is exactly "NOTNULL". The PK flag is
                // matched case-insensitively through Has.
                column = new Datamodel.Column(currentTable, columnName, columnType, !line.Any((DatamodelTokenizer.Token t) => t.Text == "NOTNULL"), false, line.Has("PK"), foreignKeyTo, false);
                currentTable.Columns.Add(column);
            }
            // Every column line sets all these options again, and an option missing from the line
            // becomes null or false. A bracketed value such as "Label:[Full name]" reaches Value
            // as "Label:Full name".
            column.AdditionalOwner = line.Has("Owner");
            column.Form.Label = line.Value("Label");
            column.Description = line.Value("Description");
            column.Form.Options = line.Value("Form");
            column.Form.DocLink = line.Value("DocLink");
            column.IsMasterID = line.Any((DatamodelTokenizer.Token t) => t.Text == "MasterID");
            column.IsAlwaysVisible = line.Has("AlwVis");
            column.DefaultValue = line.Value("Default");
            column.RequireAuditEvent = line.Has("RequireAuditEvent");
            column.UpgradeDefaultValue = line.Value("UpgradeDefault");
        }

        private void ValidateModel()
        {
            // All tables are checked before throwing, so one exception reports every error, one
            // per line.
            List<string> errors = new List<string>();
            foreach (Datamodel.Table table in this._model.Tables)
            {
                this.ValidateTable(table, errors);
            }
            if (errors.Any<string>())
            {
                throw new Exception(string.Join<string>('\n', errors));
            }
        }

        private void ValidateTable(Datamodel.Table table, List<string> errors)
        {
            // The known-table set is rebuilt for each table, as in PostProcessModel, so foreign
            // keys may point into the lookup model.
            List<Datamodel.Table> tables = new List<Datamodel.Table>(this._model.Tables);
            if (this._lookupModel != null)
            {
                tables.AddRange(this._lookupModel.Tables);
            }
            foreach (Datamodel.Column column in 
                from x in table.Columns
                where !string.IsNullOrWhiteSpace(x.ForeignKeyTo)
                select x)
            {
                // A target is accepted under its plain name or with the app prefix, ignoring case,
                // because PostProcessModel later adds the prefix to foreign keys that match no
                // table name.
                if (tables.Any<Datamodel.Table>((Datamodel.Table x) => {
                    if (x.Name.Equals(column.ForeignKeyTo, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    return x.Name.Equals(this._appPrefix + "_" + column.ForeignKeyTo, StringComparison.OrdinalIgnoreCase);
                }))
                {
                    continue;
                }
                errors.Add(string.Concat(new string[] { "Column ", column.Name, " in table ", table.Name, " is foreign key to non-existing table ", column.ForeignKeyTo }));
            }
            foreach (Datamodel.Column ownerColumn in 
                from x in table.Columns
                where x.AdditionalOwner
                select x)
            {
                // Owner columns must be foreign keys to User, ignoring case.
                if (string.Equals(ownerColumn.ForeignKeyTo, "User", StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }
                errors.Add(string.Concat(new string[] { "FK must be User when Owner is set on column ", ownerColumn.Name, " in table ", table.Name }));
            }
            // An empty Project value is allowed. Any other value must be Multi or Single, ignoring
            // case.
            if (!string.IsNullOrEmpty(table.ProjectAssocation) && !table.ProjectAssocation.Equals("Multi", StringComparison.InvariantCultureIgnoreCase) && !table.ProjectAssocation.Equals("Single", StringComparison.InvariantCultureIgnoreCase))
            {
                errors.Add(string.Concat(new string[] { "Invalid value for Project:", table.ProjectAssocation, ". Must be Project:Multi or Project:Single." }));
            }
            List<string> columnNames = new List<string>();
            foreach (Datamodel.Column column in table.Columns)
            {
                // This check compares exact names, including case.
                if (columnNames.Contains(column.Name))
                {
                    errors.Add(string.Concat(new string[] { "Duplicate column ", column.Name, " in table ", table.Name }));
                }
                columnNames.Add(column.Name);
            }
            // Primary entities need both an ID: option and a Description: option.
            if (table.TableCategory == "PrimaryEntity")
            {
                if (string.IsNullOrWhiteSpace(table.IDPrefix))
                {
                    errors.Add("Missing ID spec for table " + table.Name);
                }
                if (string.IsNullOrWhiteSpace(table.Description))
                {
                    errors.Add("Missing description for table " + table.Name);
                }
            }
            // Associated tables must have exactly one MasterID column. Zero or several both fail.
            if (table.TableCategory == "Associated" && (
                from c in table.Columns
                where c.IsMasterID
                select c).Count<Datamodel.Column>() != 1)
            {
                errors.Add("Invalid MasterID tag(s) for table " + table.Name);
            }
        }
    }

    internal static class DatamodelParserExtensionMethods
    {
        /// <summary>
        /// Matches a whole token, ignoring case, anywhere on the line, so "pk" counts as PK.
        /// </summary>
        public static bool Has(this List<DatamodelTokenizer.Token> line, string tag)
        {
            return line.Any<DatamodelTokenizer.Token>((DatamodelTokenizer.Token t) => t.Text.Equals(tag, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns the text after "property:" from the token that starts with it, ignoring case, so
        /// "Default:0" gives "0". It returns null when no token matches, and SingleOrDefault throws
        /// when two tokens match.
        /// </summary>
        public static string Value(this List<DatamodelTokenizer.Token> line, string property)
        {
            if (!property.EndsWith(":", StringComparison.InvariantCultureIgnoreCase))
            {
                property = string.Concat(property, ":");
            }
            return line.SingleOrDefault<DatamodelTokenizer.Token>((DatamodelTokenizer.Token t) => t.Text.StartsWith(property, StringComparison.InvariantCultureIgnoreCase))?.Text.Substring(property.Length);
        }
    }
}
