using MailKit.Security;

namespace Oblatec.Core.Infrastructure
{
    /// <summary>
    /// Typed server configuration, bound from the "Oblatec" section of appsettings.json.
    /// </summary>
    public class OblatecSettings
    {
        public DatabaseSettings Database { get; set; } = new DatabaseSettings();
        public FileStorageSettings FileStorage { get; set; } = new FileStorageSettings();
        public SecuritySettings Security { get; set; } = new SecuritySettings();
        public InstanceSettings Instance { get; set; } = new InstanceSettings();
        public MailSettings Mail { get; set; }
        public SmsSettings Sms { get; set; } = new SmsSettings();

        public class DatabaseSettings
        {
            /// <summary>"SQLITE" or "SQLSERVER".</summary>
            public string DBMS { get; set; } = "SQLITE";
            public string ConnectionString { get; set; }
        }

        public class FileStorageSettings
        {
            /// <summary>The folder that file content is written to.</summary>
            public string Path { get; set; } = "data/files";
        }

        public class SecuritySettings
        {
            /// <summary>"DP" (department and project rules), "R" (all may read) or "W" (all may write).</summary>
            public string DataAccess { get; set; } = "DP";
            /// <summary>Email of the admin created on a database without users.</summary>
            public string BootstrapAdminEmail { get; set; }
        }

        public class InstanceSettings
        {
            public string URIBase { get; set; }
            public bool Regulated { get; set; }
        }

        public class MailSettings
        {
            public string Server { get; set; }
            public int? Port { get; set; }
            public SecureSocketOptions SecureSocketOption { get; set; } = SecureSocketOptions.Auto;
            public string Username { get; set; }
            public string Password { get; set; }
        }

        public class SmsSettings
        {
            /// <summary>Base address of the SMS gateway's HTTP API.</summary>
            public string GatewayURL { get; set; } = "https://api.twilio.com";
        }
    }
}
