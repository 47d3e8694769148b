/*
 * Empties the model's tables, chosen either by group or by full table name, by running one
 * truncation command through a single adapter. Both public methods filter the model's table list
 * without regard to case and pass the matches to ResetTables. ResetTables builds the command with
 * a database-specific generator picked from the configured DBMS setting.
 */
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.Infrastructure;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Demo.DemoManager
{
    public class ServiceResetDatabase
    {
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly OblatecSettings _settings;
        private readonly Datamodel _model;

        public ServiceResetDatabase(IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor, OblatecSettings settings, Datamodel model)
        {
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
            _settings = settings;
            _model = model;
        }

        public void ResetGroups(List<string> groups)
        {
            // A table is kept when its Group matches any given group, ignoring case, so an empty
            // list selects nothing.
            ResetTables(_model.Tables.Where(t => groups.Any(g => t.Group.Equals(g, System.StringComparison.InvariantCultureIgnoreCase))));
        }

        public void ResetFullTables(List<string> tables)
        {
            ResetTables(_model.Tables.Where(t => tables.Any(ft => t.FullName.Equals(ft, System.StringComparison.InvariantCultureIgnoreCase))));
        }

        private void ResetTables(IEnumerable<Datamodel.Table> tables)
        {
            IDatamodelCodegenDatabase database = null;
            // Only the exact values SQLITE and SQLSERVER are matched when choosing the generator.
            switch (_settings.Database.DBMS)
            {
                case "SQLITE":
                    database = new DatamodelCodegenSqlite(_settings);
                    break;
                case "SQLSERVER":
                    database = new DatamodelCodegenSqlServer(_settings);
                    break;
            }
            using (var adapter = _dam.CreateAdapter())
            {
                // Core_Sequence is removed from the selection by a case-sensitive compare, so it
                // is never truncated here.
                var cmdTruncTables = database.TruncateTables(tables.Where(t=>t.FullName != "Core_Sequence"));
                if (!string.IsNullOrEmpty(cmdTruncTables))
                    adapter.ExecuteNonQuery(cmdTruncTables);
            }
        }
    }
}
