/*
 * Compares an expected datamodel with an actual one as soon as it is constructed. It sorts what
 * differs into public lists of missing tables, missing columns, sequence mismatches and changed
 * columns, and adds error messages for changes that existing data cannot take. Compare walks the
 * expected tables and passes each table found in the actual model to CompareColumns. The optional
 * adapter is used only to count rows; without it, every table is treated as holding data. Only
 * expected items are walked, so tables or columns that exist only in the actual model are never
 * reported.
 */
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Core.DataAccess.Model
{
    public class DatamodelDifferences
    {
        private readonly string _databaseType;

        private readonly IDatabaseAdapter _adapter;

        private readonly Datamodel _expected;

        private readonly Datamodel _actual;



        /// <summary>
        /// Errors is not checked here, but each message added to Errors comes with an entry in
        /// MissingColumns or DifferentColumns, so this is false whenever Errors is non-empty.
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
        /// Holds expected tables whose IDIsGeneratedSequence flag differs from the actual table's
        /// flag, in either direction.
        /// </summary>
        public List<Datamodel.Table> MissingSequences { get; set; } = new List<Datamodel.Table>();

        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Each pair holds the actual column first and the expected column second.
        /// </summary>
        public List<Tuple<Datamodel.Column, Datamodel.Column>> DifferentColumns { get; set; } = new List<Tuple<Datamodel.Column, Datamodel.Column>>();

        /// <summary>
        /// The comparison runs inside the constructor, so every list is complete once the object
        /// exists.
        /// </summary>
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
            foreach (Datamodel.Table expectedTable in this._expected.Tables)
            {
                Datamodel.Table actualTable;
                try
                {
                    // A UserMessageException from the lookup is handled below in the same way as a
                    // null result: the table counts as missing and its columns are skipped.
                    actualTable = this._actual.FindTable(expectedTable.Name);
                    if (actualTable == null)
                    {
                        this.MissingTables.Add(expectedTable);
                        continue;
                    }

                    // A sequence mismatch does not stop the column comparison for this table.
                    if (expectedTable.IDIsGeneratedSequence != actualTable.IDIsGeneratedSequence)
                    {
                        this.MissingSequences.Add(expectedTable);
                    }
                }
                catch (UserMessageException)
                {
                    this.MissingTables.Add(expectedTable);
                    continue;
                }

                this.CompareColumns(expectedTable, actualTable);
            }
        }

        private void CompareColumns(Datamodel.Table expectedTable, Datamodel.Table actualTable)
        {
            foreach (Datamodel.Column expectedColumn in expectedTable.Columns)
            {
                Datamodel.Column actualColumn = actualTable.FindColumn(expectedColumn.Name);
                if (actualColumn == null)
                {
                    // A missing column is a problem only when it is NOT NULL and has neither
                    // default, because existing rows would have no value for it. The column goes
                    // into MissingColumns either way.
                    if (!expectedColumn.AllowNull && string.IsNullOrEmpty(expectedColumn.UpgradeDefaultValue) && string.IsNullOrEmpty(expectedColumn.DefaultValue))
                    {
                        bool tableIsEmpty = false;
                        if (this._adapter != null)
                        {
                            // The new column is accepted only when the count shows the table has
                            // no rows. Without an adapter, tableIsEmpty stays false and the error
                            // is always added.
                            int rowCount = (int)this._adapter.ExecuteScalar(string.Concat("SELECT COUNT(*) FROM ", expectedColumn.Table.FullName));
                            tableIsEmpty = 0 >= rowCount;
                        }
                        if (!tableIsEmpty)
                        {
                            this.Errors.Add(string.Concat(new string[] { "New NOT NULL columns must set a Default or UpgradeDefault value in the datamodel for column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                        }
                    }
                    this.MissingColumns.Add(expectedColumn);
                }
                else
                {
                    // Both types stay null when the database type is neither SQLSERVER nor SQLITE,
                    // and then types always compare as equal.
                    string expectedType = null;
                    string actualType = null;
                    string expectedSize = expectedColumn.Size;
                    string actualSize = actualColumn.Size;
                    string databaseType = this._databaseType;
                    if (databaseType == "SQLSERVER")
                    {
                        expectedType = expectedColumn.SqlServerType;
                        actualType = actualColumn.SqlServerType;
                        if (expectedType == "DECIMAL")
                        {
                            // Dropping the expected size for DECIMAL skips the shrink check below
                            // and keeps size out of the difference test, so only the type name and
                            // flags count.
                            expectedSize = null;
                        }
                        // A shrink is refused when the actual size grows beyond the expected size.
                        // Actual "200" with expected "100" fails on 200 > 100, and actual "MAX"
                        // with expected "100" fails on the first clause, so int.Parse never sees
                        // "MAX". An expected "MAX" never fails, and an empty size on either side
                        // skips the check.
                        if (!string.IsNullOrEmpty(actualSize) && !string.IsNullOrEmpty(expectedSize) && (actualSize == "MAX" && expectedSize != "MAX" || expectedSize != "MAX" && int.Parse(actualSize) > int.Parse(expectedSize)))
                        {
                            this.Errors.Add(string.Concat("Cannot make size smaller of existing column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName));
                        }
                    }
                    else if (databaseType == "SQLITE")
                    {
                        expectedType = expectedColumn.SqliteType;
                        actualType = actualColumn.SqliteType;
                        // SQLite sizes are ignored, so size is never a difference there.
                        expectedSize = null;
                    }

                    // && binds tighter than ||, so a size change counts only when an expected size
                    // is set. A nullability, primary-key or type change always counts.
                    if (actualSize != expectedSize && expectedSize != null || actualColumn.AllowNull != expectedColumn.AllowNull || actualColumn.IsPrimaryKey != expectedColumn.IsPrimaryKey || actualType != expectedType)
                    {
                        this.DifferentColumns.Add(new Tuple<Datamodel.Column, Datamodel.Column>(actualColumn, expectedColumn));
                    }
                    // Unlike a new column, a nullable column changed to NOT NULL without defaults
                    // is refused whatever the row count.
                    if (!expectedColumn.AllowNull && actualColumn.AllowNull && string.IsNullOrEmpty(expectedColumn.UpgradeDefaultValue) && string.IsNullOrEmpty(expectedColumn.DefaultValue))
                    {
                        this.Errors.Add(string.Concat(new string[] { "Columns changed to NOT NULL must set a Default or UpgradeDefault value in the datamodel for column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                    }
                    if (actualType != expectedType)
                    {
                        // Changes between types ending in CHAR, such as CHAR to VARCHAR or VARCHAR
                        // to NVARCHAR, raise no error. Only VARCHAR to CHAR or NCHAR is checked
                        // further.
                        if (actualType.EndsWith("CHAR") && expectedType.EndsWith("CHAR"))
                        {
                            if (actualType.EndsWith("VARCHAR"))
                            {
                                // VARCHAR to CHAR pads existing values, so it is refused once the
                                // table has rows. Without an adapter the table is assumed
                                // non-empty, as for new NOT NULL columns.
                                if (expectedType == "CHAR" || expectedType == "NCHAR")
                                {
                                    int rowCount = this._adapter == null ? 1 : (int)this._adapter.ExecuteScalar(string.Concat("SELECT COUNT(*) FROM ", expectedColumn.Table.FullName));
                                    if (0 < rowCount)
                                    {
                                        this.Errors.Add(string.Concat(new string[] { "Cannot change from VARCHAR to CHAR, because table is not empty: column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Any other type change is refused, for example INT to VARCHAR.
                            this.Errors.Add(string.Concat(new string[] { "Cannot change type of existing column: ", expectedColumn.Name, " in table: ", expectedColumn.Table.FullName }));
                        }
                    }
                }
            }
        }
    }
}
