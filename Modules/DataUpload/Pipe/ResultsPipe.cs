/*
 * Prepares result entities during an upload save. PostGenerate fills an empty ValueText of a
 * ResultValue from its numeric value. PostReplaceIDAliases maps each result entity's alias to an
 * ID of the form R<result set>-<group>-<n>, with n counted per result set. The group is 1 for a
 * result set inserted in the same batch, and the stored LatestGroup plus one for an existing
 * result set, which is saved back through an update. The two dictionaries hold these counters and
 * are rebuilt on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class ResultsPipe : EntityPipe
    {
        public ResultsPipe(ServiceSaveEntities saveService) : base(saveService)
        {
        }

        /// <summary>
        /// Next running number per result set alias, starting at 1.
        /// </summary>
        private Dictionary<string, int> _resultEntityNextValue;
        /// <summary>
        /// Group number per result set alias, fixed when that result set is first seen in the
        /// batch.
        /// </summary>
        private Dictionary<string, int> _resultEntityGroup;

        public override void PostGenerate(DynamicEntity entity)
        {
            //copy value into valueText
            if (entity.Table.Name != "ResultValue" || !string.IsNullOrEmpty(entity.Value<string>("ValueText")))
                return;
            // When both numeric fields are present, the float is assigned last and wins.
            if (entity.HasField("ValueDecimal"))
                entity["ValueText"] = entity.Value("ValueDecimal").ToString();
            if (entity.HasField("ValueFloat"))
                entity["ValueText"] = entity.Value("ValueFloat").ToString();
        }

        public override void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases)
        {
            //prepare for manual resultIDs
            _resultEntityNextValue = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            _resultEntityGroup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in entitiesToInsert)
            {
                ReplaceIDInResultEntity(aliases, e, entitiesToInsert, entitiesToUpdate);
            }
        }

        private void ReplaceIDInResultEntity(Dictionary<string, string> aliases, DynamicEntity entity, List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            //create ResultIDs on the fly
            //this replaces the recursive thing done server side for the legacy client
            if (entity.Table.TableCategory != "ResultEntity")
                return;
            var rsIDAlias = entity.Value<string>("resultSetID");
            string baseResultSetID;
            // Only the first entity of a result set sets up its counters; later ones reuse them.
            if (!_resultEntityNextValue.ContainsKey(rsIDAlias))
            {
                _resultEntityNextValue[rsIDAlias] = 1;
                //do we have it in data to insert?
                var newRS = entitiesToInsert.Any(e => e.Table.FullName == "Assay_ResultSet" && e.ID == rsIDAlias);
                // A result set inserted in this batch starts at group 1; an existing one gets its
                // LatestGroup plus one. Either way the group is saved as the result set's LatestGroup.
                if (newRS)
                {
                    _resultEntityGroup[rsIDAlias] = 1;
                    entitiesToInsert.First(e => e.Table.FullName == "Assay_ResultSet" && e.ID == rsIDAlias)["LatestGroup"] = 1;
                }
                else
                {
                    var rsTable = _saveService.Model.FindTable("ResultSet");
                    // Rows[0] requires the result set to exist; redacted rows are included so that
                    // they still match.
                    var rs = _saveService.Adapter.ExecuteQueryDefinition(new QueryDefinition
                    {
                        View = rsTable,
                        FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "eq", rsIDAlias),
                        IncludeRedacted = true
                    }).Rows[0];
                    var latestGroup = rs.Value<int>("LatestGroup") + 1;
                    // If the batch already updates this result set, latestGroup is set on that
                    // entity instead of adding a second update.
                    var updateRS = entitiesToUpdate.FirstOrDefault(e => e.ID == rs.ID && e.Table.FullName == "Assay_ResultSet");
                    if (updateRS == null)
                    {
                        _saveService.AddUpdateEntity(new DynamicEntity(rsTable)
                        {
                            {"id", rs.ID},
                            {"latestGroup", latestGroup},
                            {"eClass", "ResultSet"}
                        }, true);
                    }
                    else
                    {
                        updateRS["latestGroup"] = latestGroup;
                    }

                    _resultEntityGroup[rsIDAlias] = latestGroup;
                }
            }
            // An alias result set is resolved through the map, so its own alias must already be in
            // it.
            baseResultSetID = rsIDAlias[0] == '#' ? aliases[rsIDAlias] : rsIDAlias;
            //result ID is Result-RS-Group-Val
            aliases[entity.ID] = $"R{baseResultSetID.Substring(2)}-{_resultEntityGroup[rsIDAlias]}-{_resultEntityNextValue[rsIDAlias]}";
            _resultEntityNextValue[rsIDAlias]++;
        }
    }
}
