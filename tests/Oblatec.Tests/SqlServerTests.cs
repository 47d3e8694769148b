/*
 * Checks, as text only, the SQL that the SQL Server code generator writes for the model built from
 * these settings: the full creation script, and the column changes an upgraded description needs.
 * Each script is first cut into statements at its separator marker, so every assert looks at one
 * whole statement.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Oblatec.Core.DataAccess.MigrationsHelper;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.Infrastructure;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// The SQL Server dialect with DBMS SQLSERVER: the SQL it writes, checked as text (no server runs here).
    /// </summary>
    public class SqlServerTests
    {
        /// <summary>
        /// The nested initializer fills in the Database object the settings already hold rather
        /// than replacing it.
        /// </summary>
        private readonly OblatecSettings _settings = new OblatecSettings { Database = { DBMS = "SQLSERVER", ConnectionString = "Server=nowhere;Database=oblatec" } };
        private readonly Datamodel _model;

        public SqlServerTests()
        {
            // xUnit makes a new instance for each test, so the model is rebuilt for every test.
            _model = DatabaseMigrator.BuildModel(_settings);
        }

        /// <summary>The statements of a script, each without its leading comment lines.</summary>
        private static string[] Statements(string script) => script.Split("SQL_STATEMENT_SEPARATOR")
            .Select(s => Regex.Replace(s, @"^(\s*--[^\n]*\n)*\s*", "").TrimEnd()).Where(s => s.Length > 0).ToArray();

        [Fact]
        public void InitializeDatabaseCreatesEveryTableAndViewOfTheModelInItsOwnStatements()
        {
            // A chunk such as "-- note\n  CREATE TABLE X(...)  " comes out of Statements as
            // "CREATE TABLE X(...)", which is why the patterns below can anchor with ^ and
            // StartsWith.
            var statements = Statements(new DatamodelCodegenSqlServer(_settings).InitializeDatabase(_model));
            // CREATE VIEW and CREATE TRIGGER must each start a batch on SQL Server.
            Assert.All(statements.Where(s => s.Contains("CREATE VIEW") || s.Contains("CREATE TRIGGER")),
                s => Assert.Matches(@"^CREATE (VIEW|TRIGGER) \w+ (AS|ON)", s));
            foreach (var table in _model.Tables)
            {
                // Requiring "(" right after the name keeps one table from matching another whose
                // name it begins, and Single fails both when the statement is missing and when it
                // is repeated.
                Assert.Single(statements, s => Regex.IsMatch(s, $@"^CREATE TABLE {table.FullName}\(\s"));
                if (table.DoAudit)
                {
                    // An audited table needs a copy under the Audit schema plus one insert and one
                    // update trigger, each present exactly once.
                    Assert.Single(statements, s => s.Contains($"CREATE TABLE Audit.{table.FullName}("));
                    Assert.Single(statements, s => s.StartsWith($"CREATE TRIGGER {table.FullName}_Insert ON {table.FullName} FOR INSERT AS"));
                    Assert.Single(statements, s => s.StartsWith($"CREATE TRIGGER {table.FullName}_Update ON {table.FullName} FOR UPDATE AS"));
                }
                // The pattern stops after MinDigits, so only the seeded row's ID, prefix, start
                // value 1 and digit count are checked, not its Type.
                if (table.IDIsGeneratedSequence)
                    Assert.Single(statements, s => s.Contains($"INSERT INTO Core_Sequence (ID, Prefix, NextValue, MinDigits, Type) VALUES ('{table.SequenceID}', '{table.IDPrefix}', 1, {table.IDMinDigits},"));
            }
            // Without this, an empty view list would let the loop below pass without checking
            // anything.
            Assert.NotEmpty(_model.Views);
            foreach (var view in _model.Views)
                Assert.Single(statements, s => Regex.IsMatch(s, $@"^CREATE VIEW {view.FullName} AS\s+\S"));
        }

        [Fact]
        public void UpgradedColumnsFillOnlyTheirNullsAndKeepADefaultEach()
        {
            // Three nullable columns become NOT NULL (two with a Default, Text with only an
            // UpgradeDefault), Prefix widens from 30 to 50, and Format goes from VARCHAR to CHAR;
            // each Replace needs its exact text, newlines included, or it changes nothing.
            var upgraded = DatabaseMigrator.BuildModel(_settings, DataLayerTests.ShippedDescription()
                .Replace("    SubjectClass VARCHAR(100)\n    SubjectID VARCHAR(30)\n    Text HTML\n", "    SubjectClass VARCHAR(100) NOTNULL Default:''\n    SubjectID VARCHAR(30) NOTNULL Default:''\n    Text HTML NOTNULL UpgradeDefault:''\n")
                .Replace("    Prefix VARCHAR(30) NOTNULL Default:''\n", "    Prefix VARCHAR(50) NOTNULL Default:''\n")
                .Replace("    Format VARCHAR(30)\n    PlateID FK:Plate\n", "    Format CHAR(30)\n    PlateID FK:Plate\n"));
            // Compared without an adapter, as by default, tables count as holding rows.
            var differences = new DatamodelDifferences(upgraded, _model);
            // The change to CHAR is refused with this message because, with no adapter, the table
            // counts as holding rows.
            Assert.Contains("Cannot change from VARCHAR to CHAR, because table is not empty: column: Format in table: PnS_Sample", differences.Errors);
            var statements = Statements(new DatamodelCodegenSqlServer(_settings).GenerateAlterColumns(differences.DifferentColumns));
            // Text has only an UpgradeDefault, so its existing nulls get '' by an UPDATE limited
            // to null rows before the column is made NOT NULL.
            Assert.Contains("UPDATE Core_Note SET Text = '' WHERE Text IS NULL", statements);
            Assert.Contains(statements, s => s.StartsWith("ALTER TABLE Core_Note ALTER COLUMN Text ") && s.EndsWith(" NOT NULL"));
            // The default that table creation bound to Prefix is found by its column; each re-added default has a name of its own.
            Assert.Contains(statements, s => s.Contains("OBJECT_ID('Core_Sequence') AND COL_NAME(parent_object_id, parent_column_id) = 'Prefix'") && s.Contains("DROP CONSTRAINT"));
            // In "ALTER TABLE t ADD CONSTRAINT name ..." the constraint name is the sixth
            // space-separated word, index 5.
            var defaults = statements.Where(s => s.Contains(" ADD CONSTRAINT ")).Select(s => s.Split(' ')[5]).ToList();
            // Three distinct names among the added constraints show that no name is reused across
            // the defaulted columns.
            Assert.Equal(3, defaults.Distinct().Count());
        }
    }
}
