/*
 * Handles workflow entities during an upload save. A Step's "input" array is turned into StepInput
 * inserts instead of being handled as an ordinary field. An Experiment inserted without a name
 * gets the "!auto" placeholder in PostGenerate. After alias translation that placeholder is
 * replaced by EXP-<user ID>-<two-digit year>-<three-digit sequence>. Existing names with that
 * prefix are queried once per pipe and cached together with a counter, so several experiments in
 * one batch get consecutive free numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using Oblatec.Core;
using Oblatec.Core.Utils;
using Newtonsoft.Json.Linq;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class WFMPipe : EntityPipe
    {
        public WFMPipe(ServiceSaveEntities saveService) : base(saveService)
        {
        }

        /// <summary>
        /// Cached experiment rows whose name starts with the prefix, loaded on the first auto-named
        /// experiment.
        /// </summary>
        private List<DynamicEntity> existingExperiments;
        /// <summary>
        /// Next sequence number to try; it keeps counting across experiments in the same batch.
        /// </summary>
        private int nextExperimentSeqNo;

        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value)
        {
            //check if input on a step
            if (fieldName == "input" && entity.Table.Name == "Step")
            {
                // Returns true only for a Step's input; every other field gets false.
                ProcessStepInput(entity, value);
                return true;
            }
            return false;
        }

        public override void PostGenerate(DynamicEntity entity)
        {
            if (entity.State == DynamicEntity.EntityState.Insert && entity.Table.Name == "Experiment")
            {
                if (!entity.HasField("name") || string.IsNullOrEmpty(entity.Value<string>("name")))
                {
                    entity["name"] = "!auto";
                }
            }
        }

        public override void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            foreach (var entity in entitiesToInsert)
            {
                SetAutoExperimentName(entity);
            }
        }

        private void SetAutoExperimentName(DynamicEntity entity)
        {
            if (entity.Table.Name != "Experiment")
                return;
            // The check ignores case and surrounding spaces, so a name of " !AUTO " also counts as
            // the placeholder.
            if (entity.Value<string>("name").ToLowerInvariant().Trim() != "!auto")
                return;

            var today = DateTime.Today;
            // The year is reduced modulo 100 and padded to two digits, so a year ending in 5 gives
            // "05".
            var prefix = $"EXP-{_saveService.CurrentUser.ID}-{today.Year % 100:00}-";

            if (this.existingExperiments == null)
            {
                var expTable = _saveService.Model.FindTable("Experiment");
                var queryDef = new QueryDefinition
                {
                    View = expTable,
                    FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("name"), "startswith", prefix),
                    Columns = new List<QueryDefinition.Field> { new QueryDefinition.Field("name") }
                };
                var expQueryRes = this._saveService.Adapter.ExecuteQueryDefinition(queryDef);

                this.existingExperiments = expQueryRes.Rows;
                // Starts after the number of matches, so with 4 existing names "005" is tried
                // first.
                this.nextExperimentSeqNo = this.existingExperiments.Count + 1;
            }

            // Skips numbers already taken, as the existing names need not be consecutive.
            while (this.existingExperiments.Any(e => e.Value<string>("Name") == prefix + this.nextExperimentSeqNo.ToString("000")))
            {
                this.nextExperimentSeqNo++;
            }

            entity["Name"] = prefix + this.nextExperimentSeqNo.ToString("000");
            // Names assigned here are not added to the cache; the counter alone keeps them from
            // repeating.
            this.nextExperimentSeqNo++;
        }

        private void ProcessStepInput(DynamicEntity entity, JToken value)
        {
            //if array, must be   [{id: xx, eClass: yy}, ..]

            // need to add to StepInput with stepID, entityId. EntityClass, and sortIndex
            //if array, each entity in array must have id, eClass and type(for filling annotation values) properties
            if (!(value is JArray jArray))
                return;
            //Add StepInputs for entityClass
            var countByType = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            var countByStep = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            var stepInputTable = _saveService.Model.FindTable("StepInput");
            foreach (var v in jArray)
            {
                // A non-object item makes the cast throw.
                var jo = (JObject)v;
                var eClassToken = jo.GetValue("eClass", StringComparison.InvariantCultureIgnoreCase);
                if (eClassToken == null)
                    throw new UserMessageException(ErrorCode.InvalidInput, "eClass must be given in input-array of Step: " + entity + " and input: " + jArray);
                var eClass = eClassToken.Value<string>();
                string type = null;
                var typeToken = jo.GetValue("type", StringComparison.InvariantCultureIgnoreCase);
                if (typeToken != null)
                    type = typeToken.Value<string>();
                var idToken = jo.GetValue("id", StringComparison.InvariantCultureIgnoreCase);
                if (idToken == null)
                    throw new UserMessageException(ErrorCode.InvalidInput, "ID must be given in input-array of Step: " + entity.ID + " and input: " + jArray);
                // Sort index counts from 1 per entity class, so inputs of classes A, A and B get
                // 1, 2 and 1.
                var sortIndex = 1;
                if (countByType.ContainsKey(eClass))
                {
                    sortIndex = countByType[eClass];
                    sortIndex++;
                }
                // The counter is stored before any explicit sortIndex is applied, so explicit
                // values do not shift the counted ones.
                countByType[eClass] = sortIndex;
                var sortIndexToken = jo.GetValue("sortIndex", StringComparison.InvariantCultureIgnoreCase);
                if (sortIndexToken != null)
                {
                    sortIndex = sortIndexToken.Value<int>();
                }
                int position;
                var positionToken = jo.GetValue("position", StringComparison.InvariantCultureIgnoreCase);
                if (positionToken != null)
                {
                    position = positionToken.Value<int>();
                }
                else
                {
                    // Position is zero-based across all of this step's inputs; an explicit
                    // position neither uses nor advances the counter.
                    if (!countByStep.ContainsKey(entity.ID))
                    {
                        countByStep[entity.ID] = 0;
                    }
                    position = countByStep[entity.ID];
                    countByStep[entity.ID] = position + 1;
                }
                // Each array item becomes its own StepInput row linking the step to the entity,
                // with class, sort index, position and type.
                _saveService.AddInsertEntity(_saveService.GenerateInsert(new DynamicEntity(stepInputTable)
                { { "StepID", entity.ID }, { "EntityID", idToken.Value<string>() }, { "EntityClass", eClass }, { "SortIndex", sortIndex }, { "Position", position }, { "Type", type } }), false);
            }
        }
    }
}
