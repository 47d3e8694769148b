using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.Settings
{
    /// <summary>
    /// Serves the configured settings; the one source of the data-access mode.
    /// </summary>
    public class SettingsRepository
    {
        private readonly OblatecSettings _settings;

        public SettingsRepository(OblatecSettings settings)
        {
            _settings = settings;
        }

        public OblatecSettings GetOblatecSettings() => _settings;

        public OblatecSettings.InstanceSettings GetInstanceSettings() => _settings.Instance;

        /// <summary>"DP", "R" or "W".</summary>
        public string GetDataAccess() => _settings.Security.DataAccess;

        /// <summary>Null when no mail server is configured, and then no mail is sent.</summary>
        public OblatecSettings.MailSettings GetMailSettings() => _settings.Mail;
    }
}
