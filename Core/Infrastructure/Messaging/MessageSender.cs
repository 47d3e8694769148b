/*
 * Sends email and SMS to users named by ID, email, alias or phone, resolving each name through the
 * user manager. On the email path, an unknown input that contains @ is used as a raw address. The
 * message then goes to a static sender, which wraps the text in an HTML template loaded from an
 * embedded resource and sends it over SMTP using the stored mail settings. The SMS path posts a
 * form-encoded request to the gateway URL taken from settings, authenticated with account
 * credentials.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Oblatec.Core.DataAccess;
using Oblatec.Core.Infrastructure.UserManagement;
using Oblatec.Core.Settings;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Oblatec.Core.Infrastructure.Messaging
{
    public class MessageSender : IEmailSender, ISmsSender
    {
        /// <summary>
        /// Holds the HTML template once it has been loaded; the field is static, so all instances
        /// share it, and it is loaded again whenever it is still empty.
        /// </summary>
        private static string EMAIL_TEMPLATE = "";
        private readonly IOblatecUserManager _users;
        private readonly SettingsRepository _settings;

        public MessageSender(IOblatecUserManager users, SettingsRepository settings) {
            _users = users;
            _settings = settings;
        }

        public async Task SendEmailAsync(string userIDOrEmail, string subject, string messageText)
        {
            string email, toName;

            User user = _users.Find(userIDOrEmail);
            if (user != null)
            {
                email = user.Email;
                toName = user.Name;
            }
            else {
                // With no matching user, any input containing @ serves as both the address and the
                // display name.
                if (userIDOrEmail.Contains("@")) {
                    email = toName = userIDOrEmail;
                } else {
                    throw new UserMessageException("Unknown user: "+userIDOrEmail);
                }
            }

            await SendEmailAsync(toName, email, subject, messageText, _settings.GetMailSettings());
        }

        public async Task SendSmsAsync(string userIDOrEmailOrPhone, string message)
        {
            var user = _users.Find(userIDOrEmailOrPhone);

            // SMS needs a known user whose phone starts with +; the error names the user's ID, or
            // the raw input when no user was found.
            if (user == null || string.IsNullOrWhiteSpace(user.Phone) || user.Phone[0] != '+')
            {
                throw new UserMessageException("Missing or invalid phone number for user: " + (user?.ID ?? userIDOrEmailOrPhone));
            }

            string accountSid = "TWILIO_ACCOUNT_SID";
            string authToken = "TWILIO_AUTH_TOKEN";
            string serviceUrl = $"{_settings.GetOblatecSettings().Sms.GatewayURL}/2010-04-01/Accounts/{accountSid}/SMS/Messages.json";

            var request = WebRequest.Create(serviceUrl);
            request.Method = "POST";
            request.Credentials = new NetworkCredential(accountSid, authToken);
            request.ContentType = "application/x-www-form-urlencoded";

            // The sender number is already URL-encoded (%2B is +), while the recipient and the
            // body are encoded here.
            string postData = $"From=%2B15555550100&To={WebUtility.UrlEncode(user.Phone)}&Body={WebUtility.UrlEncode(message)}";
            byte[] data = Encoding.UTF8.GetBytes(postData);
            using (var stream = await request.GetRequestStreamAsync())
                stream.Write(data, 0, data.Length);
            // The response is awaited and disposed at once; WebRequest throws on an error status,
            // so a failure surfaces as an exception and the body is never read.
            using (await request.GetResponseAsync()) { }
        }

        public static async Task SendEmailAsync(string toName, string toEmail, string subject, string content, OblatecSettings.MailSettings settings)
        {
            // Null settings mean the mail is not sent, and no error is raised.
            if (settings == null)
                return;

            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("Oblatec", settings.Username));
            message.To.Add(new MailboxAddress(toName, toEmail));
            message.Subject = subject;

            if (string.IsNullOrEmpty(EMAIL_TEMPLATE))
            {
                var templateStream = Assembly.GetAssembly(typeof(MessageSender)).GetManifestResourceStream("Oblatec.Core.Infrastructure.Messaging.emailTemplate.html");
                using (var reader = new StreamReader(templateStream))
                {
                    EMAIL_TEMPLATE = await reader.ReadToEndAsync();
                }
            }

            // The placeholders {subject}, {fullname} and {text} are replaced in that order, and
            // the values are inserted as given.
            message.Body = new TextPart("html")
            {
                Text = EMAIL_TEMPLATE.Replace("{subject}", subject).Replace("{fullname}", toName).Replace("{text}", content)
            };

            using (var client = new SmtpClient())
            {
                client.LocalDomain = settings.Server;
                await client.ConnectAsync(settings.Server, settings.Port.Value, settings.SecureSocketOption).ConfigureAwait(false);
                // XOAUTH2 is removed so that AuthenticateAsync uses a username-and-password
                // mechanism.
                client.AuthenticationMechanisms.Remove("XOAUTH2");
                await client.AuthenticateAsync(settings.Username, settings.Password).ConfigureAwait(false);
                await client.SendAsync(message).ConfigureAwait(false);
                await client.DisconnectAsync(true).ConfigureAwait(false);
            }
        }
    }
}
