/*
 * Hands out database access for the configured DBMS: CreateAdapter builds a SQLite or SQL Server
 * adapter bound to the datamodel and the current user, and CreateEFContext builds an Entity
 * Framework context on the same connection string. Settings are read anew on each call.
 */
using Microsoft.EntityFrameworkCore;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Managers
{
    /// <summary>Chooses the adapter and the EF provider by Database.DBMS.</summary>
    public class DataAccessManager : IDataAccessManager
    {
        private readonly OblatecSettings _settings;
        private readonly Datamodel _model;
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public DataAccessManager(OblatecSettings settings, Datamodel model, ICurrentUserAccessor currentUserAccessor)
        {
            _settings = settings;
            _model = model;
            _currentUserAccessor = currentUserAccessor;
        }

        private string ConnectionString => _settings.Database.ConnectionString;

        public IDatabaseAdapter CreateAdapter()
        {
            // The names must match exactly, in upper case; any other value, null included, reaches
            // default and throws.
            switch (_settings.Database.DBMS)
            {
                case "SQLITE": return new DatabaseAdapterSqlite(ConnectionString, _model, _currentUserAccessor);
                case "SQLSERVER": return new DatabaseAdapterSqlServer(ConnectionString, _model, _currentUserAccessor);
                default: throw new UserMessageException("Unknown Database.DBMS: " + _settings.Database.DBMS);
            }
        }

        public OblatecDBContext CreateEFContext()
        {
            var options = new DbContextOptionsBuilder<OblatecDBContext>();
            // Any value other than SQLSERVER, an unknown one included, gets the SQLite provider
            // here; only CreateAdapter refuses it.
            if (_settings.Database.DBMS == "SQLSERVER")
                options.UseSqlServer(ConnectionString);
            else
                options.UseSqlite(ConnectionString);
            return new OblatecDBContext(options.Options, _currentUserAccessor);
        }
    }
}
