/*
 * Contract for a demo setup step whose single method receives the data access manager, datamodel,
 * current-user accessor and settings repository.
 */
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Settings;

namespace Oblatec.Demo.DemoManager
{
    internal interface IDemoSetup
    {
        void InitializeDatabase(IDataAccessManager dam, Datamodel model, ICurrentUserAccessor currentUserAccessor, SettingsRepository settings);
    }
}
