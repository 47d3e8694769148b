using Oblatec.Core.DataAccess.Adapters;

namespace Oblatec.Core.DataAccess.Managers
{
    /// <summary>
    /// Creates an open adapter and an EF context on the configured database, bound to the datamodel
    /// and the current user; the caller disposes both.
    /// </summary>
    public interface IDataAccessManager
    {
        IDatabaseAdapter CreateAdapter();
        OblatecDBContext CreateEFContext();
    }
}
