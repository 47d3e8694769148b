/*
 * Tests storage locations, project access grants and user management through the server's HTTP
 * routes. One Server is shared by every test in the class through IClassFixture. Because of that
 * sharing, each test creates its own samples, projects and users under distinct names. Queries are
 * filtered to those rows rather than counting whole tables.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>StorageManager, ProjectManager and OblatecUserManager through their routes.</summary>
    public class ManagerTests : IClassFixture<Server>
    {
        private readonly Server _server;

        /// <summary>
        /// xUnit passes the single fixture instance it builds for this class.
        /// </summary>
        public ManagerTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// Wraps one entity in the entities array the route expects and returns the first element
        /// of the reply, which carries the new id.
        /// </summary>
        private static async Task<JToken> Save(HttpClient client, object entity) =>
            (await Server.Ok(client.PostAsync("/api/entity", Server.Body(new { entities = new[] { entity } }))))[0];

        private static async Task<JArray> Rows(HttpClient client, string url) =>
            (JArray)(await Server.Ok(client.GetAsync(url)))["rows"];

        [Fact]
        public async Task AdminStoresSamplesInAFreezerInsideARoom()
        {
            var admin = await _server.SignIn();
            // The storage route saves an item given without eClass as a location, as the later
            // check-in into a sibling location shows.
            var room = (await Server.Ok(admin.PutAsync("/api/storage/locations", Server.Body(new[] { new { name = "Room 1" } }))))[0];
            var roomID = (string)room["id"];
            var freezer = (await Server.Ok(admin.PutAsync("/api/storage/locations",
                Server.Body(new[] { new { eClass = "Location", name = "F1", title = "Freezer", locationID = roomID, capacity = 10 } }))))[0];
            var freezerID = (string)freezer["id"];

            var s1 = (string)(await Save(admin, new { eClass = "Sample", name = "S-1" }))["id"];
            var s2 = (string)(await Save(admin, new { eClass = "Sample", name = "S-2" }))["id"];
            var checkedIn = await Server.Ok(admin.PostAsync($"/api/storage/locations/{freezerID}/checkin",
                Server.Body(new[] { new { eClass = "Sample", id = s1 }, new { eClass = "Sample", id = s2 } })));
            // Capacity 10 less the two checked-in samples leaves 8 available.
            Assert.Equal(8, (int)checkedIn["available"]);

            var locations = await Server.Ok(admin.GetAsync("/api/storage/locations?$orderby=Name"));
            var listed = locations["rows"].Single(l => (string)l["id"] == freezerID);
            Assert.Equal("Room 1 > Freezer", (string)listed["displayName"]);
            Assert.Equal(8, (int)listed["available"]);

            var checkedOut = await Server.Ok(admin.PostAsync("/api/storage/checkout", Server.Body(new[] { new { eClass = "Sample", id = s1 } })));
            // Checking out one sample frees one place, so 10 - 1 = 9.
            Assert.Equal(9, (int)checkedOut[0]["available"]);
            var one = await Server.Ok(admin.GetAsync($"/api/storage/locations/{freezerID}"));
            Assert.Equal(9, (int)one["available"]);
            Assert.Equal("Room 1 > Freezer", (string)one["displayName"]);

            var transactions = await Server.Ok(admin.GetAsync($"/api/query/StorageTransaction?$filter=LocationID eq '{freezerID}'"));
            // The check-in and the check-out each recorded one transaction for the freezer.
            // Sorting makes the comparison independent of insert order.
            Assert.Equal(new[] { "CheckIn", "CheckOut" }, transactions["rows"].Select(t => (string)t["type"]).OrderBy(t => t));
            var checkIn = (string)transactions["rows"].Single(t => (string)t["type"] == "CheckIn")["id"];
            // The check-in transaction holds one StorageTcnItem for each of the two samples.
            Assert.Equal(2, (await Rows(admin, $"/api/query/StorageTcnItem?$filter=TransactionID eq '{checkIn}'")).Count);

            var parents = await Server.Ok(admin.GetAsync($"/api/storage/locations/{freezerID}/parents"));
            // Parents lists the location itself first, then its ancestors up to the room.
            Assert.Equal(new[] { freezerID, roomID }, parents.Select(p => (string)p["id"]));
        }

        [Fact]
        public async Task LocationsAreUpdatedByPutAndCheckInKeepsCapacityAndRecordsMoves()
        {
            var admin = await _server.SignIn();
            // The storage route refuses items that are not locations.
            await Server.Fails(admin.PutAsync("/api/storage/locations", Server.Body(new[] { new { eClass = "Sample", name = "X" } })), 400);
            var put = await Server.Ok(admin.PutAsync("/api/storage/locations", Server.Body(new[] { new { name = "Shelf" }, new { name = "Box" } })));
            string shelf = (string)put[0]["id"], box = (string)put[1]["id"];
            // Changing the Location through the generic entity route is refused with 409, while
            // the storage route on the next line accepts the same change.
            await Server.Fails(admin.PostAsync("/api/entity", Server.Body(new { entities = new[] { new { eClass = "Location", id = box, version = 0, capacity = 1 } } })), 409);
            // Version 0 is the box's version from the PUT that created it. Capacity 1 sets up the
            // overflow below.
            await Server.Ok(admin.PutAsync("/api/storage/locations", Server.Body(new[] { new { id = box, version = 0, capacity = 1 } })));

            var s1 = (string)(await Save(admin, new { eClass = "Sample", name = "M-1" }))["id"];
            var s2 = (string)(await Save(admin, new { eClass = "Sample", name = "M-2" }))["id"];
            var both = Server.Body(new[] { new { eClass = "Sample", id = s1 }, new { eClass = "Sample", id = s2 } });
            // Two samples into a box of capacity 1 are refused together, so s1 can later be
            // checked in alone.
            var full = await Server.Fails(admin.PostAsync($"/api/storage/locations/{box}/checkin", both), 400);
            Assert.Equal("Not enough capacity in location.", (string)full["message"]);

            await Server.Ok(admin.PostAsync($"/api/storage/locations/{shelf}/checkin", Server.Body(new[] { new { eClass = "Sample", id = s1 } })));
            // s1 moves from the shelf into the box and fills its single place. The sample's
            // LocationID follows the move.
            var moved = await Server.Ok(admin.PostAsync($"/api/storage/locations/{box}/checkin", Server.Body(new[] { new { eClass = "Sample", id = s1 } })));
            Assert.Equal(0, (int)moved["available"]);
            var sample = await Server.Ok(admin.GetAsync($"/api/query/entity/Sample/{s1}"));
            Assert.Equal(box, (string)sample["locationID"]);
            var plate = (string)(await Save(admin, new { eClass = "Plate", name = "M-P" }))["id"];
            var withPlate = await Server.Ok(admin.PostAsync($"/api/storage/locations/{box}/checkin", Server.Body(new[] { new { eClass = "Plate", id = plate } })));
            // A Plate checked into the full box is accepted and available stays 0, so here the
            // plate does not count against capacity.
            Assert.Equal(0, (int)withPlate["available"]);
            var shelfTransactions = await Rows(admin, $"/api/query/StorageTransaction?$filter=LocationID eq '{shelf}'&$orderby=ID");
            // The move left a CheckOut on the shelf after its CheckIn, shown here in ID order.
            Assert.Equal(new[] { "CheckIn", "CheckOut" }, shelfTransactions.Select(t => (string)t["type"]));
        }

        [Fact]
        public async Task ProjectReadFollowsTheAdminsGrantsAndRevokes()
        {
            var admin = await _server.SignIn();
            // The invited user belongs to department D2, which the department grant below targets.
            var user = await _server.Invite(admin, "P2", "p2@lab.example", "D2");
            var projectID = (string)(await Save(admin, new { eClass = "Project", name = "Alpha" }))["id"];
            var url = $"/api/query/Project?$filter=ID eq '{projectID}'";
            // Before any grant, the user's query filtered to the project returns nothing.
            Assert.Empty(await Rows(user, url));

            // The lowercase userID p2 still matches user P2.
            await Server.Ok(admin.PostAsync($"/api/projects/{projectID}/access", Server.Body(new { accessType = "read", userID = "p2" })));
            Assert.Single(await Rows(user, url));
            // A read grant lets the user see the project but not list its access entries.
            await Server.Fails(user.GetAsync($"/api/projects/{projectID}/access"), 403);
            // A user without a department gets no other user's grant.
            var p3 = await Server.Ok(admin.PostAsync("/api/users", Server.Body(new { id = "P3", email = "p3@lab.example", name = "P3", isActive = true })));
            // P3 is created without a department and gets no project ID from the existing grant to
            // P2.
            Assert.Empty(p3["projectIDs"]);

            // accessType and departmentID match regardless of case, and they read back as Write
            // and D2.
            await Server.Ok(admin.PostAsync($"/api/projects/{projectID}/access", Server.Body(new { accessType = "wRITE", departmentID = "d2" })));
            var acl = (await Server.Ok(admin.GetAsync($"/api/projects/{projectID}/access"))).OrderBy(a => (string)a["accessType"]).ToList();
            Assert.Equal(new[] { "Read", "Write" }, acl.Select(a => (string)a["accessType"]));
            Assert.Equal("p2@lab.example", (string)acl[0]["user"]["email"]);
            Assert.Equal("D2", (string)acl[1]["department"]["id"]);
            var users = await Server.Ok(user.GetAsync($"/api/projects/{projectID}/users"));
            // Only P2 is listed, even though it holds a grant both directly and through D2.
            Assert.Equal(new[] { "P2" }, users.Select(u => (string)u["id"]));

            await Server.Ok(admin.DeleteAsync($"/api/projects/{projectID}/access/P2"));
            // Revoking the user grant leaves the department grant, so the project stays visible.
            // Revoking D2 as well hides it.
            Assert.Single(await Rows(user, url));
            await Server.Ok(admin.DeleteAsync($"/api/projects/{projectID}/access/D2"));
            Assert.Empty(await Rows(user, url));
            Assert.Empty((await Server.Ok(admin.GetAsync("/api/users/P2")))["projectIDs"]);
            // A second revoke of the same grant finds nothing and returns 404.
            await Server.Fails(admin.DeleteAsync($"/api/projects/{projectID}/access/D2"), 404);

            // Only the admin may delete the project. Afterwards even the admin's filtered query is
            // empty.
            await Server.Fails(user.DeleteAsync($"/api/projects/{projectID}"), 403);
            await Server.Ok(admin.DeleteAsync($"/api/projects/{projectID}"));
            Assert.Empty(await Rows(admin, url));
        }

        [Fact]
        public async Task GrantsNeedOneTargetAndAKnownAccessType()
        {
            var admin = await _server.SignIn();
            var projectID = (string)(await Save(admin, new { eClass = "Project", name = "Beta" }))["id"];
            // Setting both userID and departmentID on one grant is refused.
            var both = await Server.Fails(admin.PostAsync($"/api/projects/{projectID}/access",
                Server.Body(new { accessType = "Read", userID = "ADMIN", departmentID = "D1" })), 400);
            Assert.Equal("Only userID OR departmentID can be set", (string)both["message"]);
            var owner = await Server.Fails(admin.PostAsync($"/api/projects/{projectID}/access",
                Server.Body(new { accessType = "Owner", departmentID = "D1" })), 400);
            Assert.Equal("accessType 'Owner' invalid", (string)owner["message"]);
            // A blank accessType is refused as well, and none of the three attempts left an entry
            // behind.
            await Server.Fails(admin.PostAsync($"/api/projects/{projectID}/access", Server.Body(new { accessType = " ", departmentID = "D1" })), 400);
            Assert.Empty(await Server.Ok(admin.GetAsync($"/api/projects/{projectID}/access")));
        }

        [Fact]
        public async Task AdminInvitesAndUsersUpdateThemselvesWithinTheirRights()
        {
            var admin = await _server.SignIn();
            var user = await _server.Invite(admin, "U7", "u7@lab.example", "D7");
            // A user can be fetched by e-mail address as well as by ID.
            var found = await Server.Ok(admin.GetAsync("/api/users/u7@lab.example"));
            Assert.Equal("U7", (string)found["id"]);
            Assert.Equal("D7", (string)found["departmentID"]);

            // The user asks for isAdmin on its own record. The name change is kept, but isAdmin
            // stays false.
            var updated = await Server.Ok(user.PutAsync("/api/users/u7", Server.Body(new { name = "Seven", isAdmin = true, isActive = true })));
            Assert.Equal("Seven", (string)updated["name"]);
            Assert.False((bool)updated["isAdmin"]);
            Assert.False((bool)(await Server.Ok(user.GetAsync("/api/users/U7")))["isAdmin"]);
            // Taking an e-mail address that another user already holds is refused with code
            // E00008.
            var clash = await Server.Fails(user.PutAsync("/api/users/U7", Server.Body(new { email = Server.AdminEmail })), 409);
            Assert.Equal("E00008", (string)clash["code"]);

            // departmentID d8 is stored as D8, and a Department row D8 exists afterwards, as the
            // query below confirms.
            var moved = await Server.Ok(admin.PutAsync("/api/users/U7", Server.Body(new { name = "Seven", departmentID = "d8", isActive = true })));
            Assert.Equal("D8", (string)moved["departmentID"]);
            Assert.Single(await Rows(admin, "/api/query/Department?$filter=ID eq 'D8'"));
            // The admin cannot clear its own admin or active flag; both stay true.
            var self = await Server.Ok(admin.PutAsync("/api/users/ADMIN", Server.Body(new { name = "Admin", isAdmin = false, isActive = false })));
            Assert.True((bool)self["isAdmin"] && (bool)self["isActive"]);

            // This address differs from U7's only in case and is refused with E00007, so e-mail
            // uniqueness ignores case.
            var taken = await Server.Fails(admin.PostAsync("/api/users", Server.Body(new { id = "U8", email = "U7@lab.example", name = "U8", isActive = true })), 409);
            Assert.Equal("E00007", (string)taken["code"]);
            // Only an admin may create users.
            await Server.Fails(user.PostAsync("/api/users", Server.Body(new { id = "U9", email = "u9@lab.example", name = "U9" })), 403);
        }
    }
}
