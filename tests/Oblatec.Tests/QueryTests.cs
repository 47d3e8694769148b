/*
 * Tests the read side of the server over HTTP: OData and JSON queries on the Sample view, the
 * /odata endpoint, fetching one entity, search, suggest, delete and per-row access. One
 * QueryServer is shared by all tests in QueryTests. Its Lazy<Task> runs the seed once, so each
 * test first awaits Seeded(); until then U1, U2 and IDs are null or empty. QueryServer.Save posts
 * samples and stores each returned id under its name in IDs, which the tests read back. Some tests
 * add rows to the shared fixture (Pepper and cumin, Doomed-1, Delta-1), so most assertions filter
 * by name prefix or ID rather than count the whole table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// A server on its own URIBase, where U1 (department D1) has saved Alpha-1, Alpha-2 and Beta-1
    /// and U2 (department D2) has saved Gamma-1, all through POST /api/entity.
    /// </summary>
    public class QueryServer : Server
    {
        public const string URIBase = "https://lims.lab.example";
        /// <summary>
        /// Holds the seed as a Task, so every caller of Seeded awaits the same run. If the seed
        /// fails, the faulted Task stays cached and each later await rethrows the error.
        /// </summary>
        private readonly Lazy<Task> _seed;
        public HttpClient U1 { get; private set; }
        public HttpClient U2 { get; private set; }
        /// <summary>
        /// Keyed by sample name. Saving another entity under a name already present replaces its
        /// id.
        /// </summary>
        public Dictionary<string, string> IDs { get; } = new Dictionary<string, string>();

        public QueryServer() : base(("Oblatec:Instance:URIBase", URIBase))
        {
            // The seed is only wrapped here. It first runs when Seeded is called.
            _seed = new Lazy<Task>(Seed);
        }

        public Task Seeded() => _seed.Value;

        /// <summary>
        /// The admin client signs in first because both invitations go through it. The two users
        /// must exist before their samples are saved, and each user's samples go in one batch.
        /// </summary>
        private async Task Seed()
        {
            var admin = await SignIn();
            U1 = await Invite(admin, "U1", "u1@lab.example", "D1");
            U2 = await Invite(admin, "U2", "u2@lab.example", "D2");
            await Save(U1, ("Alpha-1", "BC-A1"), ("Alpha-2", "BC-A2"), ("Beta-1", "BC-B1"));
            await Save(U2, ("Gamma-1", "BC-G1"));
        }

        public async Task Save(HttpClient user, params (string Name, string Barcode)[] samples)
        {
            // All samples go in one POST, each sent as eClass Sample with a name and a barcode.
            // The answer is walked as a list of saved entities.
            var saved = await Ok(user.PostAsync("/api/entity", Body(new
            {
                entities = samples.Select(s => new { eClass = "Sample", name = s.Name, barcode = s.Barcode })
            })));
            // A null name would become a null dictionary key, which Dictionary rejects with
            // ArgumentNullException.
            foreach (var sample in saved) IDs[(string)sample["name"]] = (string)sample["id"];
        }
    }

    /// <summary>
    /// xUnit creates one QueryServer for the whole class, so rows saved in one test are visible to
    /// the others.
    /// </summary>
    public class QueryTests : IClassFixture<QueryServer>
    {
        private readonly QueryServer _server;

        public QueryTests(QueryServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Returns one string per row, taken from the given key ("name" unless "id", "uri" or
        /// "value" is passed). A row without that key gives null.
        /// </summary>
        private static string[] Names(JToken rows, string key = "name") => rows.Select(r => (string)r[key]).ToArray();

        [Fact]
        public async Task ODataQueryFiltersPagesAndCountsTheStoredRows()
        {
            await _server.Seeded();
            var u1 = _server.U1;
            var one = await Server.Ok(u1.GetAsync("/api/query/Sample?$filter=Name eq 'Alpha-1'"));
            var row = Assert.Single(one["rows"]);
            // U1 saved Alpha-1, so the row comes back with Write access.
            Assert.Equal(("BC-A1", "Sample", "Write"), ((string)row["barcode"], (string)row["eClass"], (string)row["accessType"]));

            // Worked example: contains Alpha matches Alpha-1 and Alpha-2. Ordered by Name, $skip=1
            // drops Alpha-1 and $top=1 keeps Alpha-2. total still counts both matches, before
            // paging.
            var page = await Server.Ok(u1.GetAsync("/api/query/Sample?$filter=contains(Name,'Alpha')&$orderby=Name&$top=1&$skip=1"));
            Assert.Equal(new[] { "Alpha-2" }, Names(page["rows"]));
            Assert.Equal(2, (int)page["total"]);

            // A BIT column filtered with an OData boolean (SQLite stores 0/1).
            var controls = await Server.Ok(u1.GetAsync("/api/query/Sample?$filter=IsControl eq false and startswith(Name,'Al')&$select=Name"));
            // $select=Name is still read under the camel-case key "name". There is no $orderby, so
            // the names are sorted before comparing.
            Assert.Equal(new[] { "Alpha-1", "Alpha-2" }, Names(controls["rows"]).OrderBy(n => n));

            var error = await Server.Fails(u1.GetAsync("/api/query/Sample?$filter=Nope eq 'x'"), 400);
            // An unknown column gives 400, and the exact message text, spacing included, is pinned
            // here.
            Assert.Contains("'ent.Nope. ' was not found in the view 'Sample'", (string)error["message"]);

            // Quoted text is one value: " and " in it splits no clause and 'null' is text; ne null keeps the rows with a value.
            await _server.Save(u1, ("Pepper and cumin", "null"));
            var quoted = await Server.Ok(u1.GetAsync("/api/query/Sample?$filter=Barcode eq 'null' and Name eq 'Pepper and cumin'"));
            Assert.Equal(new[] { "Pepper and cumin" }, Names(quoted["rows"]));
            // Alpha-1 and Alpha-2 both have barcodes, so total is 2. startswith keeps the new
            // Pepper row out of the count.
            Assert.Equal(2, (int)(await Server.Ok(u1.GetAsync("/api/query/Sample?$filter=Barcode ne null and startswith(Name,'Al')")))["total"]);
            // A $top that is not a number gives 400, and the message repeats the value that was
            // sent.
            Assert.Equal("$top must be a whole number: ten", (string)(await Server.Fails(u1.GetAsync("/api/query/Sample?$top=ten"), 400))["message"]);
        }

        [Fact]
        public async Task ODataEndpointAnswersWithContextFromTheInstanceURIBase()
        {
            await _server.Seeded();
            // Unlike /api/query, the answer holds its rows under "value", and $select keeps the
            // property names exactly as ID and Name.
            var payload = await Server.Ok(_server.U1.GetAsync("/odata/Sample?$filter=Name eq 'Alpha-1'&$select=ID,Name"));
            // The context URL is built from the configured URIBase, not from the host the test
            // client calls.
            Assert.Equal(QueryServer.URIBase + "/odata/$metadata#Sample", (string)payload["@odata.context"]);
            var row = (JObject)Assert.Single(payload["value"]);
            Assert.Equal(new[] { "ID", "Name" }, row.Properties().Select(p => p.Name));
            Assert.Equal(_server.IDs["Alpha-1"], (string)row["ID"]);
        }

        [Fact]
        public async Task JsonQueryFiltersAndSorts()
        {
            await _server.Seeded();
            var result = await Server.Ok(_server.U1.PostAsync("/api/query/Sample", Server.Body(new
            {
                filters = new[] { new { field = "Name", op = "contains", value = "Alpha" } },
                sortings = new[] { new { field = "Name", direction = "desc" } },
                select = new[] { "Name" }
            })));
            // desc reverses the name order, so Alpha-2 comes first.
            Assert.Equal(new[] { "Alpha-2", "Alpha-1" }, Names(result["rows"]));
            // id and version come back even though select lists only Name.
            Assert.Equal(new[] { _server.IDs["Alpha-2"], _server.IDs["Alpha-1"] }, Names(result["rows"], "id"));
            Assert.All(result["rows"], r => Assert.NotNull(r["version"]));

            // A values list holding null stays one condition beside the next filter.
            var none = await Server.Ok(_server.U1.PostAsync("/api/query/Sample", Server.Body(new
            {
                filters = new object[] { new { field = "Name", values = new[] { "Alpha-1", null } }, new { field = "Barcode", value = "BC-A2" } }
            })));
            // Alpha-1 is in the values list but has barcode BC-A1. Alpha-2 has BC-A2 but is not in
            // the list. So no rows can come back only if the whole list condition is ANDed with
            // the barcode filter.
            Assert.Empty(none["rows"]);

            // An IN list and ten more filters on the same field give each parameter its own name.
            var many = await Server.Ok(_server.U1.PostAsync("/api/query/Sample", Server.Body(new
            {
                filters = new object[] { new { field = "Name", values = new[] { "Alpha-1", "Alpha-2" } } }.Concat(Enumerable.Repeat(new { field = "Name", op = "startswith", value = "Al" }, 10))
            })));
            // Every Alpha name starts with Al, so the ten repeated filters leave exactly the two
            // rows of the IN list.
            Assert.Equal(new[] { "Alpha-1", "Alpha-2" }, Names(many["rows"]).OrderBy(n => n));
        }

        [Fact]
        public async Task FetchedSampleCarriesItsAuditTrail()
        {
            await _server.Seeded();
            // Beta-1 is used because no other test in this class changes it.
            var id = _server.IDs["Beta-1"];
            // One save updates the description at version 0 and adds an audit event to the same
            // entity.
            await Server.Ok(_server.U1.PostAsync("/api/entity", Server.Body(new
            {
                entities = new[] { new { eClass = "Sample", id, version = 0, description = "re-labelled",
                    auditEvents = new[] { new { type = "Comment", report = "Label was smudged" } } } }
            })));

            var sample = await Server.Ok(_server.U1.GetAsync($"/api/query/entity/Sample/{id}"));
            // One update moves the version from 0 to 1, and U1, as owner, may still write.
            Assert.Equal(("re-labelled", 1, true), ((string)sample["description"], (int)sample["version"], (bool)sample["canWrite"]));
            var audit = Assert.Single(sample["auditEvents"]);
            // The audit event is stamped with the version the sample has after the update, 1.
            Assert.Equal(("Label was smudged", 1), ((string)audit["report"], (int)audit["subjectVersion"]));
            // Each related list is present and empty, not missing.
            foreach (var list in new[] { "files", "xRefs", "usedIn", "children" }) Assert.Empty(sample[list]);

            // An ID that does not exist gives 404.
            await Server.Fails(_server.U1.GetAsync("/api/query/entity/Sample/S999999"), 404);
        }

        [Fact]
        public async Task SearchFindsByNamePartAndByAttributeValue()
        {
            await _server.Seeded();
            // lpha matches inside the names, not only at their start.
            var byName = await Server.Ok(_server.U1.GetAsync("/api/search?q=lpha"));
            Assert.Equal(new[] { "Alpha-1", "Alpha-2" }, Names(byName["rows"]).OrderBy(n => n));
            // Each search row's uri is URIBase, a colon and the entity id.
            Assert.Contains($"{QueryServer.URIBase}:{_server.IDs["Alpha-1"]}", Names(byName["rows"], "uri"));

            // The barcode is in Core_V_EntityAttribute only, not in the name.
            var byBarcode = await Server.Ok(_server.U1.GetAsync("/api/search?q=BC-B1"));
            Assert.Equal(new[] { "Beta-1" }, Names(byBarcode["rows"]));
            // Indexing [0] is safe here because the line above proved there is exactly one row.
            Assert.Equal("Sample", (string)byBarcode["rows"][0]["eClass"]);
        }

        [Fact]
        public async Task SuggestListsDistinctValuesOfAField()
        {
            await _server.Seeded();
            var names = await Server.Ok(_server.U1.GetAsync("/api/suggest/Sample/Name?q=Al"));
            // The order is not sorted in the test, so the suggest order itself is asserted.
            Assert.Equal(new[] { "Alpha-1", "Alpha-2" }, Names(names["rows"], "value"));
            // A foreign key suggests the referenced row's name too.
            var departments = await Server.Ok(_server.U1.GetAsync("/api/suggest/Sample/DepartmentID"));
            // D2, the department of U2's Gamma-1, is missing from U1's list.
            Assert.Equal(new[] { "D1" }, Names(departments["rows"], "value"));
        }

        [Fact]
        public async Task DeleteRemovesTheRowAndLogsAnAuditDeleteEvent()
        {
            await _server.Seeded();
            // A fresh sample is deleted, so the seeded rows the other tests use stay in place.
            await _server.Save(_server.U1, ("Doomed-1", "BC-D1"));
            var id = _server.IDs["Doomed-1"];

            await Server.Ok(_server.U1.DeleteAsync($"/api/entity/Sample/{id}"));
            // After the delete, the row is gone both from the list query and from the fetch by ID.
            Assert.Empty((await Server.Ok(_server.U1.GetAsync($"/api/query/Sample?$filter=ID eq '{id}'")))["rows"]);
            await Server.Fails(_server.U1.GetAsync($"/api/query/entity/Sample/{id}"), 404);

            // Audit_V_AuditEntity reads the _Audit_PnS_Sample rows.
            var audit = await Server.Ok(_server.U1.GetAsync($"/api/query/AuditEntity?$filter=ID eq '{id}'&$orderby=AuditID"));
            // Ordered by AuditID, the trail reads the insert and then the delete, both by U1.
            Assert.Equal(new[] { "I:U1", "D:U1" }, audit["rows"].Select(r => $"{r["operation"]}:{r["userID"]}"));
            Assert.All(audit["rows"], r => Assert.Equal("Sample", (string)r["record"]));
        }

        [Fact]
        public async Task OtherDepartmentReadsNoHiddenRowsAndCannotDeleteThem()
        {
            await _server.Seeded();
            var u2 = _server.U2;
            var alpha = _server.IDs["Alpha-1"];

            var listed = await Server.Ok(u2.GetAsync("/api/query/Sample?$filter=startswith(Name,'Alpha') and Barcode eq 'BC-A1'"));
            // A row matches the filter but belongs to U1's department, so U2 gets a total of 0.
            Assert.Equal(0, (int)listed["total"]);
            var all = await Server.Ok(u2.GetAsync("/api/query/Sample?$select=Name&$top=10"));
            // Without a filter, U2 sees only its own Gamma-1.
            Assert.Equal(new[] { "Gamma-1" }, Names(all["rows"]));
            Assert.Equal(1, (int)all["total"]);

            // Fetching by ID gives the redacted row: ID and always-visible columns, no content, no trail.
            var fetched = await Server.Ok(u2.GetAsync($"/api/query/entity/Sample/{alpha}"));
            // The fetch still answers, with accessType None instead of an error.
            Assert.Equal((alpha, "None"), ((string)fetched["id"], (string)fetched["accessType"]));
            // barcode is present as an explicit JSON null, not missing.
            Assert.Equal(JTokenType.Null, fetched["barcode"].Type);
            // auditEvents is missing altogether, so the JToken indexer yields null.
            Assert.Null(fetched["auditEvents"]);

            var refused = await Server.Fails(u2.DeleteAsync($"/api/entity/Sample/{alpha}"), 403);
            Assert.Equal("NotAuthorized", (string)refused["code"]);
            // The refused delete left the row in place, as U1 can still see it.
            Assert.Single((await Server.Ok(_server.U1.GetAsync($"/api/query/Sample?$filter=ID eq '{alpha}'")))["rows"]);
        }

        [Fact]
        public async Task AccessTypeIsDecidedPerRow()
        {
            await _server.Seeded();
            var admin = await _server.SignIn();
            // The admin's sample is also added to IDs, which is how its ID is found below.
            await _server.Save(admin, ("Delta-1", "BC-D1"));
            var alpha = _server.IDs["Alpha-1"];
            var delta = _server.IDs["Delta-1"];

            // The admin owns Delta-1 (Write) and reads U1's Alpha-1 through the admin rule (Read).
            var rows = (await Server.Ok(admin.GetAsync($"/api/query/Sample?$filter=ID in ('{alpha}', '{delta}')")))["rows"];
            // One query returns both rows, and the access type is read from each row separately.
            Assert.Equal("Write", (string)rows.Single(r => (string)r["id"] == delta)["accessType"]);
            Assert.Equal("Read", (string)rows.Single(r => (string)r["id"] == alpha)["accessType"]);
            // Suggestions list a value shared by a Read and a Write row once.
            var statuses = await Server.Ok(admin.GetAsync("/api/suggest/Sample/Status"));
            // Alpha-1 (Read) and Delta-1 (Write) both hold Initial, and the value is listed once.
            Assert.Equal(new[] { "Initial" }, Names(statuses["rows"], "value"));

            // So a batch updating both is refused for Alpha-1 and stores nothing.
            await Server.Fails(admin.PostAsync("/api/entity", Server.Body(new
            {
                entities = new[] { new { eClass = "Sample", id = delta, version = 0, name = "Delta-2" }, new { eClass = "Sample", id = alpha, version = 0, name = "Alpha-9" } }
            })), 403);
            // The 403 above left Delta-1 under its old name, so no part of the batch was stored.
            Assert.Single((await Server.Ok(admin.GetAsync("/api/query/Sample?$filter=Name eq 'Delta-1'")))["rows"]);
        }
    }
}
