using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.MigrationsHelper;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.DataAccess.Queries.Definitions;
using Oblatec.Core.DataAccess.SqlBuilders;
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
        private readonly SqlBuilderSqlServer _builder;

        public SqlServerTests()
        {
            _model = DatabaseMigrator.BuildModel(_settings);
            _builder = new SqlBuilderSqlServer(new DataLayerTests.Admin(), _model);
        }

        /// <summary>The statements of a script, each without its leading comment lines.</summary>
        private static string[] Statements(string script) => script.Split("SQL_STATEMENT_SEPARATOR")
            .Select(s => Regex.Replace(s, @"^(\s*--[^\n]*\n)*\s*", "").TrimEnd()).Where(s => s.Length > 0).ToArray();

        [Fact]
        public void PagedJsonFilteredQueryUsesJsonValueAndOffsetFetch()
        {
            var query = new QueryFromJSON(_model, "Sample", JObject.Parse("{filters: [{field: 'Attributes.color', value: 'red'}], fetch: 10, offset: 20}"), new DatasetQueryScope());
            var (sql, parameters) = _builder.GenerateResult(query);
            Assert.Matches(@"WHERE JSON_VALUE\(ent\.Attributes, '\$\.color'\)\s+= @Attributes\d", sql);
            Assert.Contains("red", parameters);
            Assert.Matches(@"ORDER BY 1\s+OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY\s*$", sql);
            Assert.DoesNotContain("LIMIT", sql);
            Assert.DoesNotContain("json_extract", sql);

            var (count, _) = _builder.GenerateCount(query);
            Assert.StartsWith("WITH acl AS (", count);
            Assert.Contains("SELECT COUNT(ent.", count);
            Assert.Contains("JSON_VALUE(ent.Attributes, '$.color')", count);
            Assert.DoesNotContain("OFFSET", count);
        }

        [Fact]
        public void DeleteOnAuditedTableCopiesTheRowIntoItsAuditTableFirst()
        {
            var table = _model.FindTable("Sample");
            Assert.True(table.DoAudit && table.IsUpdateable);
            var (sql, parameters) = _builder.GenerateDelete("S000001", "Sample");
            var statements = Statements(sql);
            Assert.Equal(2, statements.Length);
            var copied = string.Join(", ", table.Columns.Select(c => c.Name).Where(n => !n.StartsWith("Modified")));
            Assert.Equal($"INSERT INTO Audit.PnS_Sample (AuditOp, {copied}, ModifiedBy, ModifiedUtc, ModifiedDate) " +
                         $"SELECT 'D', {copied}, @DeletedBy, SYSUTCDATETIME(), CAST(SYSUTCDATETIME() AS DATE) FROM dbo.PnS_Sample WHERE ID = @DeleteID", statements[0]);
            Assert.Equal("DELETE FROM PnS_Sample WHERE id = @DeleteID", statements[1]);
            Assert.Equal(new object[] { "@DeletedBy", "ADMIN", "@DeleteID", "S000001" }, parameters);

            // A table without Modified columns (not updateable) copies the row without them.
            var raw = _model.Tables.First(t => t.DoAudit && !t.IsUpdateable);
            var rawDelete = Statements(_builder.GenerateDelete(7L, raw.Name).sql)[0];
            Assert.StartsWith($"INSERT INTO Audit.{raw.FullName} (AuditOp, {string.Join(", ", raw.Columns.Select(c => c.Name))}) SELECT 'D', ", rawDelete);
            Assert.DoesNotContain("@DeletedBy", rawDelete);
        }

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

            // The EF context on SQL Server knows the audit triggers of the tables it writes, so it saves without OUTPUT.
            using (var db = new DataAccessManager(_settings, _model, new DataLayerTests.Admin()).CreateEFContext())
            {
                Assert.True(db.Database.IsSqlServer());
                foreach (var entity in db.Model.GetEntityTypes().Where(e => _model.Tables.Any(t => t.FullName == e.GetTableName() && t.DoAudit)))
                {
                    Assert.False(entity.IsSqlOutputClauseUsed(), entity.GetTableName());
                    Assert.All(entity.GetDeclaredTriggers(), trigger => Assert.Single(statements, s => s.StartsWith($"CREATE TRIGGER {trigger.GetDatabaseName()} ON {entity.GetTableName()}")));
                }
            }
        }
    }
}
