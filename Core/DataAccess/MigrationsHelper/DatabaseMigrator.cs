using System;
using System.IO;
using System.Linq;
using System.Text;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Model.CodeGen;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.MigrationsHelper
{
    /// <summary>
    /// Builds the datamodel at start and brings the database in line with it: created from scratch
    /// when it has no tables, otherwise upgraded from the differences.
    /// </summary>
    public static class DatabaseMigrator
    {
        public const string DATAMODEL_RESOURCE = "Oblatec.Core.DataAccess.Model.datamodel.txt";

        /// <summary>
        /// Parses the table description (the shipped one unless given), then the view fragments
        /// with the tables as lookup model; the entity index and audit trail are built from the
        /// parsed tables, and views that select from other views come after them.
        /// </summary>
        public static Datamodel BuildModel(OblatecSettings settings, string tableDescription = null)
        {
            if (tableDescription == null)
            {
                using (var reader = new StreamReader(typeof(DatabaseMigrator).Assembly.GetManifestResourceStream(DATAMODEL_RESOURCE)))
                {
                    tableDescription = reader.ReadToEnd();
                }
            }
            var model = DatamodelParser.Parse(tableDescription);
            model.DataAccess = settings.Security.DataAccess;
            var fragments = new[]
            {
                DBViewsCore.EntityIndex(model, settings), DBViewsCore.EntityAttribute(settings),
                DBViewsCore.AuditTrailQuery, DBViewsCore.AuditTrail(model, settings),
                DBViewsWFM.DDL(settings), DBViewsPnS.DDL, DBViewsApproval.DDL, DBViewsApps.DDL,
                DBViewsClientBavarian.DDL(settings), DBViewsAssayDM.DDL
            };
            foreach (var fragment in fragments)
            {
                model.Views.AddRange(DatamodelParser.Parse(fragment, model).Views);
            }
            return model;
        }

        /// <summary>
        /// Refuses an upgrade the differences report errors for. Afterwards the model takes the
        /// database's column names and the views' columns, which queries on views need.
        /// </summary>
        public static void CreateOrUpgrade(Datamodel model, OblatecSettings settings, IDatabaseAdapter adapter)
        {
            var dbms = settings.Database.DBMS;
            DatamodelCodegenBase codegen = dbms == "SQLSERVER" ? new DatamodelCodegenSqlServer(settings) : new DatamodelCodegenSqlite(settings);
            var actual = adapter.LoadDatabaseTables();
            var script = new StringBuilder();
            if (actual.Tables.Count == 0)
            {
                script.AppendLine(codegen.InitializeDatabase(model));
            }
            else
            {
                var differences = new DatamodelDifferences(model, actual, dbms, adapter);
                if (differences.Errors.Any())
                {
                    throw new UserMessageException(string.Join(Environment.NewLine, differences.Errors));
                }
                // Views are dropped first: rebuilding a changed table must not meet views on it.
                foreach (var view in model.Views)
                {
                    script.AppendLine($"DROP VIEW IF EXISTS {view.FullName}\nSQL_STATEMENT_SEPARATOR");
                }
                // Audit triggers list every column; SQLite only creates them when missing, so they
                // are dropped to be created anew with the added columns.
                foreach (var table in model.Tables.Where(t => t.DoAudit))
                {
                    script.AppendLine($"DROP TRIGGER IF EXISTS {table.FullName}_Insert\nSQL_STATEMENT_SEPARATOR");
                    script.AppendLine($"DROP TRIGGER IF EXISTS {table.FullName}_Update\nSQL_STATEMENT_SEPARATOR");
                }
                script.AppendLine(codegen.GenerateTables(differences.MissingTables));
                script.AppendLine(codegen.GenerateMissingColumns(differences));
                script.AppendLine(codegen.GenerateAlterColumns(differences.DifferentColumns));
                script.AppendLine(codegen.GenerateAuditTables(model.Tables));
                script.AppendLine(codegen.GenerateAuditTriggers(model.Tables));
                script.AppendLine(codegen.UpsertSequences(model.Tables));
                script.AppendLine(codegen.GenerateViews(model.Views));
            }
            script.AppendLine(codegen.GenerateIndices(model.Tables));
            adapter.ExecuteMultiStatementSql(script.ToString());

            model.UpdateTableColumns(adapter.LoadDatabaseTables().Tables);
            model.UpdateViewColumns(adapter.LoadDatabaseViews());
        }
    }
}
