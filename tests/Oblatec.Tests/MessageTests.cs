/*
 * Tests the message routes end to end. MessageServer starts the server with mail and SMS settings
 * aimed at local SMTP and gateway processes whose folder is named by OBLATEC_STUBS. Received polls
 * the folders those processes write to until a file holding a given marker appears. Tests put a
 * new GUID into a subject or text as that marker, so files written for other tests do not match.
 * The multipart and MIME mail routes are checked from their JSON replies alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Oblatec.Tests
{
    /// <summary>The server with mail and SMS pointed at the stand-ins (stubs/) that .ci/run starts.</summary>
    public class MessageServer : Server
    {
        /// <summary>
        /// Throws with a hint when the variable is missing, so the run fails at once instead of
        /// timing out in Received.
        /// </summary>
        public static string Stubs => Environment.GetEnvironmentVariable("OBLATEC_STUBS")
            ?? throw new InvalidOperationException("OBLATEC_STUBS is not set: start stubs/smtp_server.py and stubs/sms_gateway.py (see .ci/run)");

        /// <summary>
        /// Passes setting overrides to Server: local SMTP on port 2525 without TLS, and the SMS
        /// gateway on port 8025.
        /// </summary>
        public MessageServer() : base(("Oblatec:Mail:Server", "127.0.0.1"), ("Oblatec:Mail:Port", "2525"),
            ("Oblatec:Mail:SecureSocketOption", "None"), ("Oblatec:Sms:GatewayURL", "http://127.0.0.1:8025"))
        {
            // Reads Stubs only for its check, so building the fixture fails as soon as the
            // variable is missing.
            _ = Stubs;
        }

        /// <summary>Waits for the stand-in's file (in mail/ or sms/) whose text contains the marker.</summary>
        public static async Task<string> Received(string kind, string marker)
        {
            // Tries up to 50 times, 100 ms apart, which is about five seconds, before giving up.
            for (var i = 0; i < 50; i++)
            {
                var folder = Path.Combine(Stubs, kind);
                // The folder is looked up on every try, because it may not exist until the first
                // message arrives.
                var hit = Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault(f => File.ReadAllText(f).Contains(marker)) : null;
                if (hit != null) return hit;
                await Task.Delay(100);
            }
            // XunitException reports the timeout as a test failure naming both the marker and the
            // folder.
            throw new Xunit.Sdk.XunitException($"nothing with {marker} arrived in {kind}");
        }
    }

    public class MessageTests : IClassFixture<MessageServer>
    {
        private readonly MessageServer _server;

        public MessageTests(MessageServer server)
        {
            _server = server;
        }

        private async Task<HttpClient> AdminWithUser(string id, string name, string phone)
        {
            var admin = await _server.SignIn();
            // The e-mail address is the ID in lowercase at the lab domain, which the mail test
            // then checks as the recipient.
            await Server.Ok(admin.PostAsync("/api/users", Server.Body(new { id, email = id.ToLower() + "@lab.example", name, phone, departmentID = "D1", isActive = true })));
            return admin;
        }

        [Fact]
        public async Task EmailToUserByIdArrivesInTheTemplateAndUnknownIdIsRefused()
        {
            var admin = await AdminWithUser("MAILU1", "Mia Muster", null);
            var subject = "Results " + Guid.NewGuid().ToString("N");
            // to holds the ID in lowercase and still resolves to user MAILU1, whose name and
            // address fill the recipient.
            await Server.Ok(admin.PostAsync("/api/messages/email", Server.Body(new { to = "mailu1", subject, text = "Plate P1 is done." })));

            var mail = MimeMessage.Load(await MessageServer.Received("mail", subject));
            Assert.Equal("mailu1@lab.example", mail.To.Mailboxes.Single().Address);
            Assert.Equal("Mia Muster", mail.To.Mailboxes.Single().Name);
            Assert.Equal(subject, mail.Subject);
            // The text is wrapped in an HTML template that uses the subject as title, greets the
            // user by name and puts the text in a div.
            Assert.Contains($"<title>{subject}</title>", mail.HtmlBody);
            Assert.Contains("Dear Mia Muster,", mail.HtmlBody);
            Assert.Contains("<div>Plate P1 is done.</div>", mail.HtmlBody);

            // An address that is no user's is written to as it is; an unknown ID is refused.
            var other = "Other " + Guid.NewGuid().ToString("N");
            await Server.Ok(admin.PostAsync("/api/messages/email", Server.Body(new { to = "guest@else.example", subject = other, text = "x" })));
            // With no user behind the address, the greeting uses the address itself.
            Assert.Contains("Dear guest@else.example,", MimeMessage.Load(await MessageServer.Received("mail", other)).HtmlBody);
            var error = await Server.Fails(admin.PostAsync("/api/messages/email", Server.Body(new { to = "NOBODY", subject = "s", text = "t" })), 400);
            Assert.Equal("Unknown user: NOBODY", (string)error["message"]);
        }

        [Fact]
        public async Task SmsReachesTheGatewayFormEncodedAndNeedsAPlusPhone()
        {
            var admin = await AdminWithUser("SMSU1", "Sam", "+49 151 0000 1234");
            await AdminWithUser("SMSU2", "Sue", "0151 1234");
            var marker = Guid.NewGuid().ToString("N");
            // The ampersand checks that the text reaches the gateway form-encoded and comes back
            // unchanged.
            var text = "Sample S1 & S2 ready " + marker;
            await Server.Ok(admin.PostAsync("/api/messages/sms", Server.Body(new { to = "SMSU1", text })));

            // The gateway process stores each request as JSON, holding its path and its form
            // fields.
            var post = JObject.Parse(File.ReadAllText(await MessageServer.Received("sms", marker)));
            Assert.Equal("/2010-04-01/Accounts/TWILIO_ACCOUNT_SID/SMS/Messages.json", (string)post["path"]);
            Assert.Equal("+49 151 0000 1234", (string)post["form"]["To"]);
            Assert.Equal(text, (string)post["form"]["Body"]);
            Assert.Equal("+15555550100", (string)post["form"]["From"]);

            // Unknown, a phone without '+', no phone (the admin, found by e-mail and named by ID).
            foreach (var (to, shown) in new[] { ("NOBODY", "NOBODY"), ("SMSU2", "SMSU2"), (Server.AdminEmail, "ADMIN") })
            {
                var error = await Server.Fails(admin.PostAsync("/api/messages/sms", Server.Body(new { to, text = "t" })), 400);
                Assert.Equal("Missing or invalid phone number for user: " + shown, (string)error["message"]);
            }
        }

        [Fact]
        public async Task MultipartMailGivesItsFilesAndNeedsMailData()
        {
            var admin = await _server.SignIn();
            // Builds the form with a fixed attachment and inline file. mailData is left out when
            // null, to test the missing case.
            MultipartFormDataContent Form(string mailData)
            {
                var form = new MultipartFormDataContent();
                if (mailData != null) form.Add(new StringContent(mailData), "mailData");
                form.Add(new ByteArrayContent(new byte[] { 1, 2, 3, 250 }), "attachment", "data.bin");
                form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("img")), "inline", "logo.png");
                return form;
            }

            // auth must match the token the server expects. The reply echoes the parsed mail, with
            // each file as a pair of item1 name and item2 base64 content.
            var mail = await Server.Ok(admin.PostAsync("/api/email", Form("{auth:'MAIL_AUTH_TOKEN', from:'a@b.example', subject:'Hi', body:'<p>x</p>'}")));
            Assert.Equal("a@b.example", (string)mail["from"]);
            Assert.Equal("Hi", (string)mail["subject"]);
            Assert.Equal("data.bin", (string)mail["attachments"].Single()["item1"]);
            // The byte 250 checks that binary content survives the base64 round trip.
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, Convert.FromBase64String((string)mail["attachments"].Single()["item2"]));
            Assert.Equal("logo.png", (string)mail["inlines"].Single()["item1"]);

            // INPUT_MISSING and NOT_AUTHORIZED are aliases of ErrorCode.MissingInput and NotAuthorized.
            var missing = await Server.Fails(admin.PostAsync("/api/email", Form(null)), 400);
            Assert.Equal(("MissingInput", "Missing mailData"), ((string)missing["code"], (string)missing["message"]));
            // mailData without subject and body is also MissingInput, while a wrong auth value
            // gives NotAuthorized with 403.
            Assert.Equal("MissingInput", (string)(await Server.Fails(admin.PostAsync("/api/email", Form("{auth:'MAIL_AUTH_TOKEN', from:'a'}")), 400))["code"]);
            Assert.Equal("NotAuthorized", (string)(await Server.Fails(admin.PostAsync("/api/email", Form("{auth:'x', from:'a', subject:'s', body:'b'}")), 403))["code"]);
        }

        [Fact]
        public async Task MimeMailHasItsInlineImageReferencedByFileName()
        {
            var admin = await _server.SignIn();
            var builder = new BodyBuilder();
            var image = builder.LinkedResources.Add("chart.png", new byte[] { 137, 80, 78, 71 }, new ContentType("image", "png"));
            // The HTML refers to the image by this Content-ID, and the route rewrites the cid
            // reference to the file name, as the body check below shows.
            image.ContentId = "chart1@lab.example";
            builder.HtmlBody = "<p>See <img src=\"cid:chart1@lab.example\"></p>";
            builder.Attachments.Add("raw.csv", Encoding.UTF8.GetBytes("a,b\n1,2"), new ContentType("text", "csv"));
            var message = new MimeMessage(new[] { new MailboxAddress("Lab", "lab@lab.example") }, new[] { new MailboxAddress("In", "in@lab.example") }, "Chart", builder.ToMessageBody());
            var raw = new MemoryStream();
            message.WriteTo(raw);

            var mail = await Server.Ok(admin.PostAsync("/api/email/mime", new ByteArrayContent(raw.ToArray())));
            Assert.Equal("lab@lab.example", (string)mail["from"]);
            Assert.Equal("in@lab.example", (string)mail["to"]);
            Assert.Equal("<p>See <img src='chart.png'></p>", (string)mail["body"]);
            // Each inline entry names the file and its content type together, as in chart.png,
            // image/png.
            Assert.Contains(mail["inlines"], i => (string)i["item1"] == "chart.png, image/png"
                && Convert.FromBase64String((string)i["item2"]).SequenceEqual(new byte[] { 137, 80, 78, 71 }));
            Assert.Equal("raw.csv", (string)mail["attachments"].Single()["item1"]);

            // A message of attachments alone has an empty body.
            var attachmentsOnly = new BodyBuilder();
            attachmentsOnly.Attachments.Add("only.csv", Encoding.UTF8.GetBytes("x"));
            raw = new MemoryStream();
            new MimeMessage(message.From, message.To, "Only", attachmentsOnly.ToMessageBody()).WriteTo(raw);
            var only = await Server.Ok(admin.PostAsync("/api/email/mime", new ByteArrayContent(raw.ToArray())));
            // A message of attachments alone comes back with an empty string as body, not null.
            Assert.Equal(("", "only.csv"), ((string)only["body"], (string)only["attachments"].Single()["item1"]));
        }
    }
}
