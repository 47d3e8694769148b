using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Core.DataAccess.Model
{
    /// <summary>
    /// Compares an expected schema with an existing one; the whole comparison runs in the
    /// constructor, so the result lists are filled once and never refreshed.
    /// </summary>
    public class DatamodelDifferences
    {
        private readonly string _databaseType;

        private readonly IDatabaseAdapter _adapter;

        private readonly Datamodel _expected;

        private readonly Datamodel _actual;



        /// <summary>
        /// Errors are not part of this check; a caller must inspect Errors separately, since a
        /// column can be listed there while the schemas still count as compatible.
        /// </summary>
        public bool AreCompatible
        {
            get
            {
                return this.MissingColumns.Count == 0 && this.MissingTables.Count == 0 && this.MissingSequences.Count == 0 && this.DifferentColumns.Count == 0;
            }
        }

        public List<Datamodel.Table> MissingTables { get; set; } = new List<Datamodel.Table>();

        public List<Datamodel.Column> MissingColumns { get; set; } = new List<Datamodel.Column>();

        /// <summary>
        /// Holds expected tables whose generated-sequence flag differs from the existing table, not
        /// tables lacking a sequence altogether.
        /// </summary>
        public List<Datamodel.Table> MissingSequences { get; set; } = new List<Datamodel.Table>();

        public List<string> Errors { get; } = new List<string>();

        public List<Tuple<Datamodel.Column, Datamodel.Column>> DifferentColumns { get; set; } = new List<Tuple<Datamodel.Column, Datamodel.Column>>();

        public DatamodelDifferences(Datamodel expected, Datamodel actual, string databaseType = "SQLSERVER", IDatabaseAdapter adapter = null)
        {
            this._expected = expected;
            this._actual = actual;
            this._databaseType = databaseType;
            this._adapter = adapter;
            this.Compare();
        }

        private void Compare()
        {
            foreach (Datamodel.Table item in this._expected.Tables)
            {
                Datamodel.Table expectedTable;
                try
                {
                    // FindTable may either return null or throw UserMessageException; both
                    // outcomes are treated as a missing table.
                    expectedTable = this._actual.FindTable(item.Name);
                    if (expectedTable == null)
                    {
                        this.MissingTables.Add(item);
                        continue;
                    }

                    if (item.IDIsGeneratedSequence != expectedTable.IDIsGeneratedSequence)
                    {
                        this.MissingSequences.Add(item);
                    }
                }
                catch (UserMessageException)
                {
                    this.MissingTables.Add(item);
                    continue;
                }

                // Reached only when the table exists in both models; missing tables skip the
                // column comparison entirely.
                this.CompareColumns(item, expectedTable);
            }
        }

        private void CompareColumns(Datamodel.Table expectedTable, Datamodel.Table actualTable)
        {
            foreach (Datamodel.Column expectedColumn in expectedTable.Columns)
            {
                Datamodel.Column actualColumn = actualTable.FindColumn(expectedColumn.Name);
                if (actualColumn == null)
                {
                    // A new NOT NULL column with no default can only be added when existing rows
                    // need no value, so the row count decides whether this is an error.
                    if (!expectedColumn.AllowNull && string.IsNullOrEmpty(expectedColumn.UpgradeDefaultValue) && string.IsNullOrEmpty(expectedColumn.DefaultValue))
                    {
                        bool tableIsEmpty = false;
                        // Without an adapter the table is assumed non-empty, so the error is
                        // always reported.
                        if (this._adapter != null)
                        {
                            int num = 0;
                            int num1 = (int)this._adapter.ExecuteScalar(string.Concat("SELECT COUNT(*) FROM ", expectedColumn.Table.FullName), new object[0]);
                            // True only when the table has zero rows, e.g. count 0 gives 0 >= 0.
                            tableIsEmpty = num >= num1;
                        }
                        if (!tableIsEmpty)
                        {
                            this.Errors.Add(string.Concat(new string[] { "New NOT NULL columns must set a Default or UpgradeDefault value in the datamodel for column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                        }
                    }
                    // The column is still listed as missing even when an error was recorded above.
                    this.MissingColumns.Add(expectedColumn);
                }
                else
                {
                    string sqlType = null;
                    string str = null;
                    string str1 = expectedColumn.Size;
                    string size = actualColumn.Size;
                    string databaseType = this._databaseType;
                    if (databaseType == "SQLSERVER")
                    {
                        sqlType = expectedColumn.SqlServerType;
                        str = actualColumn.SqlServerType;
                        if (sqlType == "DECIMAL")
                        {
                            // Decimal sizes are ignored, so precision changes neither raise the
                            // shrink error nor count as a difference.
                            str1 = null;
                        }
                        // Flags a shrink: MAX to a numbered size, or e.g. existing 200 to expected
                        // 100. Numbered sizes are parsed with int.Parse, so any other non-numeric
                        // size throws.
                        if (!string.IsNullOrEmpty(size) && !string.IsNullOrEmpty(str1) && (size == "MAX" && str1 != "MAX" || str1 != "MAX" && int.Parse(size) > int.Parse(str1)))
                        {
                            this.Errors.Add(string.Concat("Cannot make size smaller of existing column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName));
                        }
                    }
                    else if (databaseType == "SQLITE")
                    {
                        sqlType = expectedColumn.SqliteType;
                        str = actualColumn.SqliteType;
                        // SQLite sizes are never compared.
                        str1 = null;
                    }

                    // A size difference counts only when the expected size is known; a null
                    // expected size means "keep whatever exists".
                    if (size != str1 && str1 != null || actualColumn.AllowNull != expectedColumn.AllowNull || actualColumn.IsPrimaryKey != expectedColumn.IsPrimaryKey || str != sqlType)
                    {
                        this.DifferentColumns.Add(new Tuple<Datamodel.Column, Datamodel.Column>(actualColumn, expectedColumn));
                    }
                    if (!expectedColumn.AllowNull && actualColumn.AllowNull && string.IsNullOrEmpty(expectedColumn.UpgradeDefaultValue) && string.IsNullOrEmpty(expectedColumn.DefaultValue))
                    {
                        this.Errors.Add(string.Concat(new string[] { "Columns changed to NOT NULL must set a Default or UpgradeDefault value in the datamodel for column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                    }
                    if (str != sqlType)
                    {
                        // Only switches between CHAR-family types are tolerated; any other type
                        // change is an error.
                        if (str.EndsWith("CHAR") && sqlType.EndsWith("CHAR"))
                        {
                            if (str.EndsWith("VARCHAR"))
                            {
                                // VARCHAR to CHAR pads existing values, so it is refused once the
                                // table has rows. Without an adapter the table is assumed
                                // non-empty, as for new NOT NULL columns.
                                if (sqlType == "CHAR" || sqlType == "NCHAR")
                                {
                                    int num2 = 0;
                                    int num3 = this._adapter == null ? 1 : (int)this._adapter.ExecuteScalar(string.Concat("SELECT COUNT(*) FROM ", expectedColumn.Table.FullName), new object[0]);
                                    if (num2 < num3)
                                    {
                                        this.Errors.Add(string.Concat(new string[] { "Cannot change from VARCHAR to CHAR, because table is not empty: column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                                    }
                                }
                            }
                        }
                        else
                        {
                            this.Errors.Add(string.Concat(new string[] { "Cannot change type of existing column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                        }
                    }
                }
            }
        }
    }
}
