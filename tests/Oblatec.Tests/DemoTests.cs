/*
 * Tests the demo seeding and reset routes through a running Server. AssayDM seeds request inboxes,
 * methods and their fields, and the reset routes empty named groups or tables. Counts come from
 * /api/query views. Audit tables, which no route reads, are counted straight from the server's
 * SQLite file. Each test starts its own Server, so rows seeded in one test are not seen by the
 * other.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblatec.Tests
{
    public class DemoTests
    {
        /// <summary>
        /// Rows are ordered by ID, so comparisons by position, such as the inbox list below, do not
        /// depend on the database's default order.
        /// </summary>
        private static async Task<JArray> Rows(HttpClient client, string view) =>
            (JArray)(await Server.Ok(client.GetAsync($"/api/query/{view}?$orderby=ID")))["rows"];

        /// <summary>
        /// Counts come in the fixed order RequestInbox, Method, Field, matching expected arrays
        /// such as { 3, 2, 9 }.
        /// </summary>
        private static async Task<int[]> Counts(HttpClient client) => new[]
        {
            (await Rows(client, "RequestInbox")).Count, (await Rows(client, "Method")).Count, (await Rows(client, "Field")).Count
        };

        /// <summary>Rows in a table no route reads (the audit tables), straight from the server's SQLite file.</summary>
        private static long Count(Server server, string table)
        {
            // Pooling=False lets the connection release the file when disposed instead of staying
            // in a pool.
            using var connection = new SqliteConnection($"Data Source={Path.Combine(server.Folder, "oblatec.db")};Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // The table name is pasted into the SQL text, so callers pass only fixed names.
            command.CommandText = $"SELECT COUNT(*) FROM {table}";
            return (long)command.ExecuteScalar();
        }

        private static async Task<string> NewMethod(HttpClient admin, string name) =>
            (string)(await Server.Ok(admin.PostAsync("/api/entity", Server.Body(new { entities = new[] { new { eClass = "Method", name } } }))))[0]["id"];

        [Fact]
        public async Task AssayDemoSeedsInboxesAndMethodsWithTheirFieldsOnce()
        {
            using var server = new Server();
            var admin = await server.SignIn();
            await Server.Ok(admin.PostAsync("/api/demo/AssayDM", null));

            var inboxes = await Rows(admin, "RequestInbox");
            // One inbox is seeded per department D123, D234 and D345, each named after its
            // department.
            Assert.Equal(new[] { "D123_Assay:D123", "D234_Assay:D234", "D345_Assay:D345" }, inboxes.Select(i => $"{i["name"]}:{i["departmentID"]}"));
            var methods = (await Rows(admin, "Method")).ToDictionary(m => (string)m["name"], m => (string)m["id"]);
            Assert.Equal(new[] { "ActivityAssayHZY", "SolubilityAssay" }, methods.Keys.OrderBy(k => k));
            Assert.NotEqual(methods["ActivityAssayHZY"], methods["SolubilityAssay"]);
            // The demo document holds nine fields (four and five), each under the method before it.
            var fields = await Rows(admin, "Field");
            // Every seeded field hangs on a Method through subjectClass and subjectID.
            Assert.All(fields, f => Assert.Equal("Method", (string)f["subjectClass"]));
            string FieldsOf(string method) => string.Join(",", fields.Where(f => (string)f["subjectID"] == methods[method]).Select(f => (string)f["name"]));
            Assert.Equal("pH,BatchNo,MaxActivity,HalfLife_S", FieldsOf("ActivityAssayHZY"));
            Assert.Equal("pH,EtOH_Conc,BatchNo,Solubility,Precipitate", FieldsOf("SolubilityAssay"));
            // Each SolubilityAssay field name matches its own labelRegex.
            Assert.All(fields.Where(f => (string)f["subjectID"] == methods["SolubilityAssay"]), f => Assert.Matches((string)f["labelRegex"], (string)f["name"]));
            Assert.Equal(9, fields.Count);

            // Seeding again is refused by the unique names, in one piece; an unknown demo is not found.
            var again = await admin.PostAsync("/api/demo/AssayDM", null);
            // The second seed fails on a UNIQUE constraint. The counts below stay 3, 2, 9, so
            // nothing from the failed run was kept.
            Assert.False(again.IsSuccessStatusCode);
            Assert.Contains("UNIQUE", await again.Content.ReadAsStringAsync());
            Assert.Equal(new[] { 3, 2, 9 }, await Counts(admin));
            await Server.Fails(admin.PostAsync("/api/demo/NoSuchDemo", null), 404);
        }

        [Fact]
        public async Task ResetEmptiesTheGroupsTablesAndAuditButKeepsSequences()
        {
            using var server = new Server();
            var admin = await server.SignIn();
            await Server.Ok(admin.PostAsync("/api/demo/AssayDM", null));
            // Two audit rows exist, one per seeded method, so the group reset below can be seen to
            // clear audit tables too.
            Assert.Equal(2, Count(server, "_Audit_WFM_Method"));

            // Names that are no table (a table is named in full) change nothing.
            await Server.Ok(admin.PostAsync("/api/demo/reset/tables", Server.Body(new[] { "WFM_NoSuchTable", "Method" })));
            // Both a bare Method and an unknown full name are ignored, so the counts stay 3, 2, 9.
            Assert.Equal(new[] { 3, 2, 9 }, await Counts(admin));

            // The group is named in lowercase yet the WFM tables are emptied, so group names match
            // regardless of case.
            await Server.Ok(admin.PostAsync("/api/demo/reset/groups", Server.Body(new[] { "wfm" })));
            Assert.Equal(new[] { 0, 0, 0 }, await Counts(admin));
            // The audit tables of the three WFM tables are emptied along with the tables
            // themselves.
            Assert.Equal(new long[] { 0, 0, 0 }, new[] { "RequestInbox", "Method", "Field" }.Select(t => Count(server, "_Audit_WFM_" + t)));
            // The seed used M0001 and M0002, and the sequence kept its value through the reset, so
            // the next method gets M0003.
            Assert.Equal("M0003", await NewMethod(admin, "AfterGroupReset"));

            // Core_Sequence stays even when named itself.
            await Server.Ok(admin.PostAsync("/api/demo/reset/tables", Server.Body(new[] { "wfm_method", "Core_Sequence" })));
            Assert.Empty(await Rows(admin, "Method"));
            Assert.Equal("M0004", await NewMethod(admin, "AfterTableReset"));
        }
    }
}
