/*
 * Tests POST /api/entity and /api/sync against a Server fixture and checks what a save stores:
 * aliases resolved within one batch, inline images turned into files, version checks, signed
 * approvals, IDs derived for wells and result values, automatic experiment names, audit events and
 * project access. Save and Refused post entities through Server.Ok or Server.Fails with a status.
 * Rows runs an escaped OData filter and returns its rows. Saved picks an entry of the answer by
 * its alias. One test builds ServiceSaveEntities by hand from the fixture's services to call one
 * instance twice. RegulatedServer sets the Regulated flag, and RegulatedSaveTests checks that
 * templates then change only through /api/sync.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Settings;
using Oblatec.Modules.DataUpload;
using Oblatec.Modules.DataUpload.Save;
using OtpNet;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// All tests in SaveTests share one Server, so each test creates its own rows and invites users
    /// under its own name.
    /// </summary>
    public class SaveTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public SaveTests(Server server)
        {
            _server = server;
        }

        /// <summary>
        /// The entities are wrapped as the "entities" property of one request body.
        /// </summary>
        private static Task<JToken> Save(HttpClient client, params object[] entities) =>
            Server.Ok(client.PostAsync("/api/entity", Server.Body(new { entities })));

        private static Task<JObject> Refused(HttpClient client, int status, params object[] entities) =>
            Server.Fails(client.PostAsync("/api/entity", Server.Body(new { entities })), status);

        /// <summary>
        /// The filter is escaped, so its spaces and quotes reach the server unchanged. The rows are
        /// cast to JArray.
        /// </summary>
        private static async Task<JArray> Rows(HttpClient client, string view, string filter) =>
            (JArray)(await Server.Ok(client.GetAsync($"/api/query/{view}?$filter={Uri.EscapeDataString(filter)}")))["rows"];

        /// <summary>
        /// The answer echoes each alias with a leading "#". Single throws when no entry, or more
        /// than one, carries it.
        /// </summary>
        private static JToken Saved(JToken answer, string alias) =>
            answer.Single(e => (string)e["idAlias"] == "#" + alias);

        [Fact]
        public async Task BatchWithAliasesNoteAndFileSavesInOneCall()
        {
            var admin = await _server.SignIn();
            var content = Encoding.UTF8.GetBytes("plate reader output");
            var png = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 };
            // One batch holds a project, a sample pointing at #prj with a nested note, a Note and
            // a File that both name #s1 as subject. So aliases resolve between entries of the same
            // call.
            var answer = await Save(admin,
                new { eClass = "Project", idAlias = "prj", name = "Batch project" },
                new { eClass = "Sample", idAlias = "s1", name = "Serum A", projectID = "#prj", notes = new[] { new { text = "thawed once" } } },
                new { eClass = "Note", subjectClass = "Sample", subjectID = "#s1", text = $"<p>gel</p><img src=\"data:image/png;base64,{Convert.ToBase64String(png)}\">" },
                new { eClass = "File", subjectClass = "Sample", subjectID = "#s1", name = "out.txt", mediaType = "text/plain", content = Convert.ToBase64String(content) });
            var sampleID = (string)Saved(answer, "s1")["id"];
            // A sample ID is S followed by six digits.
            Assert.Matches("^S\\d{6}$", sampleID);
            // The #prj reference was replaced by the project's stored ID.
            Assert.Equal((string)Saved(answer, "prj")["id"], (string)Saved(answer, "s1")["projectID"]);
            // The File has no alias, so it is found by its name.
            var fileID = (string)answer.Single(e => (string)e["name"] == "out.txt")["id"];

            // The inline image became a File of the note, linked from the note's text.
            var notes = await Rows(admin, "Note", $"subjectID eq '{sampleID}'");
            // Ordinal order puts "<" before "t", so the gel note is texts[0] and "thawed once" is
            // texts[1].
            var texts = notes.Select(n => (string)n["text"]).OrderBy(t => t, StringComparer.Ordinal).ToList();
            Assert.Equal("thawed once", texts[1]);
            // The data URI was replaced by a /api/file link to a file whose ID is F followed by
            // six digits.
            var link = Regex.Match(texts[0], "^<p>gel</p><img src=\"/api/file/(F\\d{6})\">$");
            Assert.True(link.Success);
            Assert.Equal(png, await admin.GetByteArrayAsync($"/api/file/{link.Groups[1].Value}"));
            var files = await Rows(admin, "File", $"subjectID eq '{sampleID}'");
            // The inline image's file belongs to the note, so the sample itself has only the
            // explicit File.
            Assert.Equal(fileID, (string)files.Single()["id"]);
            var download = await admin.GetAsync($"/api/file/{fileID}");
            Assert.Equal(content, await download.Content.ReadAsByteArrayAsync());
            // The download keeps the media type stored with the file.
            Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
            // Eleven inline images each link to their own file; list fields sent as null are skipped.
            var images = Enumerable.Range(0, 11).Select(i => png.Append((byte)i).ToArray()).ToList();
            // Each of the eleven images is png with one extra byte i, so all differ. The second
            // entity sends every list field as null.
            var many = await Save(admin, new { eClass = "Note", subjectClass = "Sample", subjectID = sampleID, text = string.Concat(images.Select(b => $"<img src=\"data:image/png;base64,{Convert.ToBase64String(b)}\">")) },
                new { eClass = "Sample", name = "No lists", notes = (string)null, xrefs = (string)null, files = (string)null, auditevents = (string)null });
            // m.Value is the matched relative path /api/file/F…, which the client requests as it
            // stands.
            var links = Regex.Matches((string)many[0]["text"], "/api/file/(F\\d{6})").Select(m => admin.GetByteArrayAsync(m.Value));
            // Task.WhenAll keeps the order of the tasks, so the downloads line up with images.
            Assert.Equal(images, await Task.WhenAll(links));
            // '?' values and a lookup alias find the project by name, also twice in one batch.
            var projectID = (string)Saved(answer, "prj")["id"];
            // A projectID starting with "?" is looked up by project name. Both entries resolve to
            // the same project.
            var lookedUp = await Save(admin, new { eClass = "Sample", idAlias = "q1", projectID = "?Batch project" }, new { eClass = "Sample", idAlias = "q2", projectID = "?Batch project" });
            Assert.Equal(new[] { projectID, projectID }, new[] { Saved(lookedUp, "q1"), Saved(lookedUp, "q2") }.Select(s => (string)s["projectID"]));
            // The lookups list defines the alias #p as a Project found by name, and entities then
            // use that alias.
            var looked = await Server.Ok(admin.PostAsync("/api/entity", Server.Body(new
            {
                entities = new[] { new { eClass = "Sample", projectID = "#p" } },
                lookups = new[] { new { alias = "#p", eClass = "Project", name = "Batch project" } }
            })));
            Assert.Equal(projectID, (string)looked[0]["projectID"]);

            // The file is read through its subject: a user of another department cannot read it.
            var other = await _server.Invite(admin, "UFILE", "ufile@lab.example", "D9");
            // The user in department D9 gets 404 rather than 403, so the file is hidden, not just
            // refused.
            await Server.Fails(other.GetAsync($"/api/file/{fileID}"), 404);
        }

        [Fact]
        public async Task StaleVersionRefusesTheWholeBatchAndSyncSkipsTheCheck()
        {
            var admin = await _server.SignIn();
            // A newly created sample starts at version 0.
            var id = (string)(await Save(admin, new { eClass = "Sample", name = "Versioned" }))[0]["id"];
            // This update is sent with version 0, which matches, and it moves the stored version
            // to 1.
            await Save(admin, new { eClass = "Sample", id, version = 0, name = "Versioned 2" });

            // The new sample is valid, but the second entity still claims version 0 while the
            // stored version is 1. The whole batch gets 409.
            var stale = await Refused(admin, 409, new { eClass = "Sample", name = "Never stored" }, new { eClass = "Sample", id, version = 0, name = "Stale" });
            Assert.Contains("version", (string)stale["message"]);
            // The valid entity of the refused batch was not stored either.
            Assert.Empty(await Rows(admin, "Sample", "name eq 'Never stored'"));
            Assert.Equal("Versioned 2", (string)(await Server.Ok(admin.GetAsync($"/api/query/entity/Sample/{id}")))["name"]);

            // An entity without eClass gives 400.
            var noClass = await Refused(admin, 400, new { name = "No class" });
            Assert.Contains("eClass must be set", (string)noClass["message"]);

            // Sync takes the update without a version.
            await Server.Ok(admin.PostAsync("/api/sync", Server.Body(new { entities = new[] { new { eClass = "Sample", id, name = "Synced" } } })));
            // Sync skips the version check but still raises the version, from 1 to 2.
            var synced = await Server.Ok(admin.GetAsync($"/api/query/entity/Sample/{id}"));
            Assert.Equal("Synced", (string)synced["name"]);
            Assert.Equal(2, (int)synced["version"]);

            // A DisplayID is cleared with null.
            var shown = (string)(await Save(admin, new { eClass = "Sample", name = "Shown", displayID = "SHOWN-1" }))[0]["id"];
            // An explicit null clears displayID, which sets it apart from leaving the field out.
            await Save(admin, new { eClass = "Sample", id = shown, version = 0, displayID = (string)null });
            Assert.Null((string)(await Server.Ok(admin.GetAsync($"/api/query/entity/Sample/{shown}")))["displayID"]);
        }

        [Fact]
        public async Task ApprovalNeedsASignatureWithTheUsersAuthenticatorCode()
        {
            var admin = await _server.SignIn();
            var user = await _server.Invite(admin, "UAPP", "uapp@lab.example", "D1");
            // Posting to /manage/2fa gives the shared key, which OtpNet's Base32Encoding turns
            // into the TOTP secret.
            var key = (string)(await Server.Ok(user.PostAsync("/manage/2fa", Server.Body(new { }))))["sharedKey"];
            var totp = new Totp(Base32Encoding.ToBytes(key));

            // A Completed approval without a signature gives 406.
            var unsigned = await Refused(user, 406, new { eClass = "Approval", status = "Completed" });
            Assert.Contains("signature must be provided", (string)unsigned["message"]);
            // A code computed for ten minutes ago is refused with 403 and this exact message.
            var wrong = await Refused(user, 403, new { eClass = "Approval", status = "Completed", signature = new { code = totp.ComputeTotp(DateTime.UtcNow.AddMinutes(-10)) } });
            Assert.Equal("The provided code was not valid.", (string)wrong["message"]);
            // Neither refused approval was stored.
            Assert.Empty(await Rows(user, "Approval", "status eq 'Completed'"));

            // A signature with the current code and a role lets the approval save.
            var approval = (await Save(user, new { eClass = "Approval", status = "Completed", signature = new { code = totp.ComputeTotp(), role = "Reviewer" } }))[0];
            // The signature is stored as its own ApprovalSignature row, holding the signer's user
            // ID and role.
            var signature = (await Rows(user, "ApprovalSignature", $"approvalID eq '{approval["id"]}'")).Single();
            Assert.Equal("UAPP", (string)signature["userID"]);
            Assert.Equal("Reviewer", (string)signature["role"]);

            // A Pending approval cannot be moved to Completed without a signature either.
            var pending = (await Save(user, new { eClass = "Approval", status = "Pending" }))[0];
            // Moving an existing Pending approval to Completed also needs a signature and gives
            // 406.
            await Refused(user, 406, new { eClass = "Approval", id = (string)pending["id"], version = 0, status = "Completed" });
        }

        [Fact]
        public async Task PlateWellsGetWellIDsAndChildSamplesTakeTheirParentsDetails()
        {
            var admin = await _server.SignIn();
            // The parent sets the details the child should take over: content, control flags,
            // description, tags and attributes.
            var parentID = (string)(await Save(admin, new
            {
                eClass = "Sample", name = "Stock", content = "IgG", controlType = "Positive", isControl = true, description = "stock solution",
                tags = new[] { "stock" }, attributes = new { conc = "1 mg/ml", lot = "L1" }
            }))[0]["id"];

            // One batch saves a plate, two wells placed on it by alias and a child of the stored
            // parent that carries its own tag and a lot attribute.
            var answer = await Save(admin,
                new { eClass = "Plate", idAlias = "plate", name = "Plate 1" },
                new { eClass = "Sample", idAlias = "w1", format = "Well", plateID = "#plate", posRow = 1, posCol = 3, content = "blank" },
                new { eClass = "Sample", idAlias = "w2", format = "Well", plateID = "#plate", posRow = 2, posCol = 12 },
                new { eClass = "Sample", idAlias = "child", parentID, tags = new[] { "aliquot" }, attributes = new { lot = "L2" } });
            var plateID = (string)Saved(answer, "plate")["id"];
            // The well ID base is S followed by the plate ID without its first character.
            var well = "S" + plateID.Substring(1);
            // Worked example: row 1, column 3 gives A03. Row 2, column 12 gives B12.
            Assert.Equal(well + "A03", (string)Saved(answer, "w1")["id"]);
            Assert.Equal(well + "B12", (string)Saved(answer, "w2")["id"]);
            var wells = await Rows(admin, "Sample", $"plateID eq '{plateID}'");
            Assert.Equal(new[] { well + "A03", well + "B12" }, wells.Select(w => (string)w["id"]).OrderBy(i => i));
            var plate = await Server.Ok(admin.GetAsync($"/api/query/entity/Plate/{plateID}"));
            // Fetching the plate lists its wells under sampleInfo.Wells, in the order shown.
            Assert.Equal(new[] { well + "A03", well + "B12" }, plate["sampleInfo"]["Wells"].Select(w => (string)w["SampleID"]));
            // A well added later to the stored plate takes its ID the same way.
            Assert.Equal(well + "B05", (string)(await Save(admin, new { eClass = "Sample", format = "Well", plateID, posRow = 2, posCol = 5 }))[0]["id"]);

            // The child sent no name, content or control flag, so these come from the parent.
            var child = await Server.Ok(admin.GetAsync($"/api/query/entity/Sample/{Saved(answer, "child")["id"]}"));
            Assert.Equal("Stock", (string)child["name"]);
            Assert.Equal("IgG", (string)child["content"]);
            Assert.True((bool)child["isControl"]);
            // The child holds its own tag and the parent's.
            Assert.Equal(new[] { "aliquot", "stock" }, child["tags"].Select(t => (string)t));
            // For lot, the child's L2 overrides the parent's L1. conc is taken from the parent.
            Assert.Equal("L2", (string)child["attributes"]["lot"]);
            Assert.Equal("1 mg/ml", (string)child["attributes"]["conc"]);
        }

        [Fact]
        public async Task ExperimentsGetAutomaticNamesAndStepInputsBecomeRows()
        {
            var admin = await _server.SignIn();
            var sampleID = (string)(await Save(admin, new { eClass = "Sample", name = "Input" }))[0]["id"];
            // e1 has no name and gets an automatic one. e3 is named. The step's input list mixes a
            // stored sample and the alias #new.
            var answer = await Save(admin,
                new { eClass = "Experiment", idAlias = "e1" },
                new { eClass = "Experiment", idAlias = "e3", name = "Named" },
                new { eClass = "Sample", idAlias = "new" },
                new { eClass = "Step", idAlias = "step", experimentID = "#e1", input = new object[] { new { id = sampleID, eClass = "Sample" }, new { id = "#new", eClass = "Sample", type = "Diluent" } } });
            // The prefix ends in the last two digits of the current year, padded to two places,
            // and a dash.
            var prefix = $"EXP-ADMIN-{DateTime.Today.Year % 100:00}-";
            Assert.Equal(prefix + "001", (string)Saved(answer, "e1")["name"]);
            Assert.Equal("Named", (string)Saved(answer, "e3")["name"]);
            // The next automatic name continues at 002.
            Assert.Equal(prefix + "002", (string)(await Save(admin, new { eClass = "Experiment" }))[0]["name"]);
            // Every automatic name skips a number already taken, not only the first.
            await Save(admin, new { eClass = "Experiment", name = prefix + "005" });
            var two = await Save(admin, new { eClass = "Experiment", idAlias = "x1" }, new { eClass = "Experiment", idAlias = "x2" });
            // The explicit name holding 005 is skipped, so the two new experiments get 004 and
            // 006.
            Assert.Equal(new[] { prefix + "004", prefix + "006" }, new[] { Saved(two, "x1"), Saved(two, "x2") }.Select(e => (string)e["name"]));
            // A date given as a spreadsheet day number.
            Assert.Equal(new DateTime(2023, 3, 15), (DateTime)(await Save(admin, new { eClass = "Step", dateStarted = 45000 }))[0]["dateStarted"]);

            // The StepInput view shows the input entities in their sort order.
            var inputs = await Rows(admin, "StepInput", $"stepID eq '{Saved(answer, "step")["id"]}'");
            // sortIndex follows the order of the step's input list: the stored sample is 1 and the
            // new sample is 2.
            Assert.Equal(new[] { (sampleID, 1), ((string)Saved(answer, "new")["id"], 2) },
                inputs.Select(i => ((string)i["id"], (int)i["sortIndex"])).OrderBy(i => i.Item2));
            // A fetched input lists the step it is used in.
            var usedIn = (await Server.Ok(admin.GetAsync($"/api/query/entity/Sample/{sampleID}")))["usedIn"];
            // The input's usedIn list holds exactly the one step.
            Assert.Equal((string)Saved(answer, "step")["id"], (string)Assert.Single(usedIn)["id"]);
        }

        [Fact]
        public async Task ResultValuesGetResultIDsFromTheirResultSetAndGroup()
        {
            var admin = await _server.SignIn();
            var answer = await Save(admin,
                new { eClass = "ResultSet", idAlias = "rs" },
                new { eClass = "ResultValue", idAlias = "v1", resultSetID = "#rs", valueFloat = 1.5 },
                new { eClass = "ResultValue", idAlias = "v2", resultSetID = "#rs", valueText = "high" });
            var rsID = (string)Saved(answer, "rs")["id"];
            // The value ID base is R followed by the result set ID without its first two
            // characters.
            var baseID = "R" + rsID.Substring(2);
            // The first upload opens group 1, and values are numbered 1 and 2 in batch order.
            Assert.Equal(baseID + "-1-1", (string)Saved(answer, "v1")["id"]);
            Assert.Equal(baseID + "-1-2", (string)Saved(answer, "v2")["id"]);

            // A later upload to the same result set opens the next group.
            var later = await Save(admin, new { eClass = "ResultValue", resultSetID = rsID, valueDecimal = 7 });
            // The answer holds more than the value, so the value is picked by eClass. It opens
            // group 2 as value 1.
            Assert.Equal(baseID + "-2-1", (string)later.Single(e => (string)e["eClass"] == "ResultValue")["id"]);
            var values = await Rows(admin, "ResultValue", $"resultSetID eq '{rsID}'");
            // valueText is filled from the number when none is given: 1.5 becomes "1.5" and 7
            // becomes "7".
            Assert.Equal(new[] { "1.5", "7", "high" }, values.Select(v => (string)v["valueText"]).OrderBy(v => v));
            // An update that empties valueText fills it from the new number.
            await Save(admin, new { eClass = "ResultValue", id = baseID + "-1-2", version = 0, valueText = "", valueDecimal = 3 });
            // The emptied valueText is refilled from the new valueDecimal, giving "3".
            Assert.Equal("3", (string)(await Rows(admin, "ResultValue", $"id eq '{baseID}-1-2'")).Single()["valueText"]);
        }

        [Fact]
        public async Task AuditEventsAreStoredWithTheirSubjectsVersion()
        {
            var admin = await _server.SignIn();
            // The answer lists the audit event before its subject.
            var created = await Save(admin, new { eClass = "Experiment", name = "Audited", auditevents = new[] { new { type = "Create", report = "created" } } });
            // The audit event comes first in the answer, so the Experiment is picked by eClass,
            // not by position.
            var id = (string)created.Single(e => (string)e["eClass"] == "Experiment")["id"];
            await Save(admin, new { eClass = "Experiment", id, version = 0, name = "Audited 2", auditevents = new[] { new { type = "Edit", report = "renamed" } } });

            var events = await Rows(admin, "AuditEvent", $"subjectID eq '{id}'");
            // The create event is stored with subjectVersion 0 and the rename with 1, the version
            // after each save.
            Assert.Equal(new[] { ("created", 0), ("renamed", 1) },
                events.Select(e => ((string)e["report"], (int)e["subjectVersion"])).OrderBy(e => e.Item2));
        }

        [Fact]
        public async Task SavingIntoAProjectNeedsWriteAccessToIt()
        {
            var admin = await _server.SignIn();
            var user = await _server.Invite(admin, "UPRJ", "uprj@lab.example", "D2");
            var projectID = (string)(await Save(admin, new { eClass = "Project", name = "Restricted" }))[0]["id"];

            // A user in another department cannot save into the admin's project, and the save is
            // refused as NotAuthorized.
            var refused = await Refused(user, 403, new { eClass = "Sample", name = "Intruder", projectID });
            Assert.Equal("NotAuthorized", (string)refused["code"]);
            // The admin grants UPRJ Write access on the project, after which the same kind of save
            // succeeds.
            await Server.Ok(admin.PostAsync($"/api/projects/{projectID}/access", Server.Body(new { accessType = "Write", userID = "UPRJ" })));
            Assert.Equal(projectID, (string)(await Save(user, new { eClass = "Sample", name = "Member", projectID }))[0]["projectID"]);
        }

        [Fact]
        public async Task OneSaveServiceSavesTwiceAndItsValidatorChecksEachEntity()
        {
            await _server.SignIn();
            var settings = _server.Services.GetRequiredService<OblatecSettings>();
            var model = _server.Services.GetRequiredService<Datamodel>();
            // The same Admin instance goes to both DataAccessManager and ServiceSaveEntities.
            var admin = new DataLayerTests.Admin();
            // A second Save on the same service, after one that stored a file.
            var save = new ServiceSaveEntities(new DataAccessManager(settings, model, admin), model, admin, new SettingsRepository(settings));
            save.Save(new object[] { new { eClass = "File", name = "first.txt", content = "Zmlyc3Q=" } });
            // The second call on the same instance still stores its entity and returns it with its
            // name.
            Assert.Equal("second", save.Save(new object[] { new { eClass = "Sample", name = "second" } })[0].Value<string>("name"));

            var validator = new EntityValidator();
            var sample = model.FindTable("Sample");
            validator.ValidateFields(new DynamicEntity(sample) { ["Name"] = "a" });
            // The same entity with a Colour field added is refused with UserMessageException.
            Assert.Throws<UserMessageException>(() => validator.ValidateFields(new DynamicEntity(sample) { ["Name"] = "b", ["Colour"] = "red" }));
        }
    }

    public class RegulatedServer : Server
    {
        /// <summary>
        /// Sets the Regulated flag in the configuration handed to the base Server.
        /// </summary>
        public RegulatedServer() : base(("Oblatec:Instance:Regulated", "true"))
        {
        }
    }

    public class RegulatedSaveTests : IClassFixture<RegulatedServer>
    {
        private readonly RegulatedServer _server;

        public RegulatedSaveTests(RegulatedServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task TemplatesAreUpdatedOnlyThroughSync()
        {
            var admin = await _server.SignIn();
            // Creating a Template through /api/entity is allowed.
            var id = (string)(await Server.Ok(admin.PostAsync("/api/entity", Server.Body(new { entities = new[] { new { eClass = "Template", name = "Assay" } } }))))[0]["id"];
            var update = Server.Body(new { entities = new[] { new { eClass = "Template", id, version = 0, name = "Assay v2" } } });
            // An update of the same template through /api/entity gives 403. The details point to
            // /api/sync.
            var refused = await Server.Fails(admin.PostAsync("/api/entity", update), 403);
            Assert.Contains("/api/sync", (string)refused["details"]);
            Assert.Equal("NotAuthorized", (string)refused["code"]);
            // The same update body sent to /api/sync is stored.
            await Server.Ok(admin.PostAsync("/api/sync", update));
            Assert.Equal("Assay v2", (string)(await Server.Ok(admin.GetAsync($"/api/query/entity/Template/{id}")))["name"]);
        }
    }
}
