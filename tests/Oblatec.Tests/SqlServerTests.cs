using System;
using System.Collections.Generic;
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
        private readonly OblatecSettings _settings = new OblatecSettings { Database = { DBMS = "SQLSERVER", ConnectionString = "Server=nowhere;Database=oblatec" } };
        private readonly Datamodel _model;

        public SqlServerTests()
        {
            _model = DatabaseMigrator.BuildModel(_settings);
        }

        /// <summary>The statements of a script, each without its leading comment lines.</summary>
        private static string[] Statements(string script) => script.Split("SQL_STATEMENT_SEPARATOR")
            .Select(s => Regex.Replace(s, @"^(\s*--[^\n]*\n)*\s*", "").TrimEnd()).Where(s => s.Length > 0).ToArray();

        [Fact]
        public void InitializeDatabaseCreatesEveryTableAndViewOfTheModelInItsOwnStatements()
        {
            var statements = Statements(new DatamodelCodegenSqlServer(_settings).InitializeDatabase(_model));
            // CREATE VIEW and CREATE TRIGGER must each start a batch on SQL Server.
            Assert.All(statements.Where(s => s.Contains("CREATE VIEW") || s.Contains("CREATE TRIGGER")),
                s => Assert.Matches(@"^CREATE (VIEW|TRIGGER) \w+ (AS|ON)", s));
            foreach (var table in _model.Tables)
            {
                Assert.Single(statements, s => Regex.IsMatch(s, $@"^CREATE TABLE {table.FullName}\(\s"));
                if (table.DoAudit)
                {
                    Assert.Single(statements, s => s.Contains($"CREATE TABLE Audit.{table.FullName}("));
                    Assert.Single(statements, s => s.StartsWith($"CREATE TRIGGER {table.FullName}_Insert ON {table.FullName} FOR INSERT AS"));
                    Assert.Single(statements, s => s.StartsWith($"CREATE TRIGGER {table.FullName}_Update ON {table.FullName} FOR UPDATE AS"));
                }
                if (table.IDIsGeneratedSequence)
                    Assert.Single(statements, s => s.Contains($"INSERT INTO Core_Sequence (ID, Prefix, NextValue, MinDigits, Type) VALUES ('{table.SequenceID}', '{table.IDPrefix}', 1, {table.IDMinDigits},"));
            }
            Assert.NotEmpty(_model.Views);
            foreach (var view in _model.Views)
                Assert.Single(statements, s => Regex.IsMatch(s, $@"^CREATE VIEW {view.FullName} AS\s+\S"));
        }

        [Fact]
        public void MakingAColumnNotNullFillsOnlyItsNulls()
        {
            var upgraded = DatabaseMigrator.BuildModel(_settings, DataLayerTests.ShippedDescription().Replace("    Text HTML\n", "    Text HTML NOTNULL UpgradeDefault:''\n"));
            var altered = Tuple.Create(_model.FindTable("Note").FindColumn("Text"), upgraded.FindTable("Note").FindColumn("Text"));
            var statements = Statements(new DatamodelCodegenSqlServer(_settings).GenerateAlterColumns(new List<Tuple<Datamodel.Column, Datamodel.Column>> { altered }));
            Assert.Contains("UPDATE Core_Note SET Text = '' WHERE Text IS NULL", statements);
            Assert.Contains(statements, s => s.StartsWith("ALTER TABLE Core_Note ALTER COLUMN Text ") && s.EndsWith(" NOT NULL"));
        }
    }
}
