using System;
using System.Linq;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Settings;

namespace Oblatec.Demo.DemoManager
{
    /// <summary>
    /// Finds the demo setups the program holds by name, the class name without "DemoSetup":
    /// DemoSetupAssayDM is "AssayDM".
    /// </summary>
    public static class DemoSetups
    {
        /// <summary>False when no setup has that name.</summary>
        public static bool Run(string name, IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor, SettingsRepository settings)
        {
            var type = typeof(IDemoSetup).Assembly.GetTypes().FirstOrDefault(t =>
                typeof(IDemoSetup).IsAssignableFrom(t) && !t.IsAbstract && t.Name.Equals("DemoSetup" + name, StringComparison.OrdinalIgnoreCase));
            if (type == null) return false;
            ((IDemoSetup)Activator.CreateInstance(type)).InitializeDatabase(dam, model, currentUserAccessor, settings);
            return true;
        }
    }
}
