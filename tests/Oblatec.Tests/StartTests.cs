/*
 * Checks over HTTP who may read the datamodel and what each caller sees. IClassFixture shares one
 * Server, and so one database, across both tests, which may run in either order; each test
 * therefore signs the admin in itself, and SignIn ignores the register answer when the account
 * already exists.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblatec.Tests
{
    public class StartTests : IClassFixture<Server>
    {
        private readonly Server _server;

        public StartTests(Server server)
        {
            _server = server;
        }

        [Fact]
        public async Task AdminSignsInAndReadsTheDatamodel()
        {
            var admin = await _server.SignIn();
            var model = await Server.Ok(admin.GetAsync("/api/datamodel"));
            var sample = model["tables"].Single(t => (string)t["name"] == "Sample");
            Assert.Contains(sample["columns"], c => (string)c["name"] == "Barcode" && (string)c["form"]["editor"] == "text");
            Assert.Contains(model["tables"], t => (string)t["name"] == "Sequence");
        }

        [Fact]
        public async Task SignInWithoutUserRowIsRefusedAndPlainUserSeesNonAdminModel()
        {
            // The stranger gets a token from the sign-in routes but has no user row, so the API
            // refuses it just as it refuses the client without a token.
            var stranger = await _server.SignIn("stranger@lab.example");
            await Server.Fails(stranger.GetAsync("/api/datamodel"), 401);
            await Server.Fails(_server.CreateClient().GetAsync("/api/datamodel"), 401);

            var admin = await _server.SignIn();
            var user = await _server.Invite(admin, "U1", "u1@lab.example", "D1");
            var model = await Server.Ok(user.GetAsync("/api/datamodel"));
            var names = model["tables"].Select(t => (string)t["name"]).ToList();
            Assert.Contains("Sample", names);
            Assert.DoesNotContain("Sequence", names);
        }
    }
}
