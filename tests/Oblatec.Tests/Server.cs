using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>
    /// The program as a user starts it, on its own SQLite file and file folder. Settings are the
    /// shipped appsettings.json, with the paths (and any given setting) pointed at a fresh folder.
    /// </summary>
    public class Server : WebApplicationFactory<Program>
    {
        public const string AdminEmail = "admin@lab.example";
        public const string Password = "Passw0rd!";
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "oblatec-test-" + Guid.NewGuid().ToString("N"));
        private readonly (string Key, string Value)[] _settings;

        public Server() : this(Array.Empty<(string, string)>())
        {
        }

        protected Server(params (string Key, string Value)[] settings)
        {
            _settings = settings;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("Oblatec:Database:ConnectionString", $"Data Source={Path.Combine(Folder, "oblatec.db")}");
            builder.UseSetting("Oblatec:FileStorage:Path", Path.Combine(Folder, "files"));
            builder.UseSetting("Oblatec:Security:BootstrapAdminEmail", AdminEmail);
            foreach (var (key, value) in _settings) builder.UseSetting(key, value);
        }

        /// <summary>Registers (if needed) and logs in through the sign-in routes; the client carries the bearer token.</summary>
        public async Task<HttpClient> SignIn(string email = AdminEmail)
        {
            var client = CreateClient();
            var credentials = new { email, password = Password };
            await client.PostAsync("/register", Body(credentials));
            var login = await client.PostAsync("/login", Body(credentials));
            Assert.True(login.IsSuccessStatusCode, await login.Content.ReadAsStringAsync());
            var token = (string)JObject.Parse(await login.Content.ReadAsStringAsync())["accessToken"];
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        /// <summary>The admin invites a user (POST /api/users), who then signs in.</summary>
        public async Task<HttpClient> Invite(HttpClient admin, string id, string email, string departmentID)
        {
            await Ok(admin.PostAsync("/api/users", Body(new { id, email, name = id, departmentID, isActive = true })));
            return await SignIn(email);
        }

        public static StringContent Body(object value) =>
            new StringContent(value as string ?? JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

        /// <summary>Awaits the call, asserts success and returns the parsed JSON answer (null when empty).</summary>
        public static async Task<JToken> Ok(Task<HttpResponseMessage> call)
        {
            var response = await call;
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        /// <summary>Awaits the call and asserts the status; returns the parsed error answer.</summary>
        public static async Task<JObject> Fails(Task<HttpResponseMessage> call, int status)
        {
            var response = await call;
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(status == (int)response.StatusCode, $"expected {status}, got {(int)response.StatusCode}: {text}");
            return text.Length == 0 ? null : JObject.Parse(text);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
