/*
 * Adjusts plate and sample entities at two points of an upload save. Once ID aliases are resolved,
 * each new well-format sample whose ID is still an alias is mapped to an ID built from its plate
 * ID and its well position. Once aliases are translated, each inserted plate gets a JSON summary
 * of its wells. Each sample that names a parent then takes over missing details, tags and
 * attributes from that parent, which is looked for first in the batch and then in the database.
 * The aliases map and the entity lists passed in are the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core;
using Oblatec.Core.DataAccess.Adapters;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Utils;
using Oblatec.Modules.DataUpload.Save;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class PnSPipe : EntityPipe
    {
        public PnSPipe(ServiceSaveEntities saveService) : base(saveService)
        {
        }

        public override void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases)
        {
            foreach (var e in entitiesToInsert)
            {
                if (e.Table.FullName != "PnS_Sample")
                    continue;
                // A leading '#' marks a batch-local alias ID; samples that already have a real ID
                // keep it.
                if (e.ID[0] != '#')
                    continue;
                var format = e.Value<string>("format");
                if (string.IsNullOrEmpty(format) || !format.Equals("Well", StringComparison.InvariantCultureIgnoreCase))
                    continue;
                var plateID = e.Value<string>("plateID");
                if (string.IsNullOrEmpty(plateID))
                    continue;
                // A plate alias is resolved through the map; a plate that already exists keeps its ID.
                plateID = aliases.GetValueOrDefault(plateID, plateID);
                // The first character of the plate ID is replaced by "S" and the formatted well
                // position is appended; for plate ID "P123" the result is "S123" followed by
                // Well.Format(posRow, posCol). Writing to the map redirects the sample's alias to
                // this ID.
                aliases[e.ID] = "S" + plateID.Substring(1) + Well.Format(e.Value<int>("posRow"), e.Value<int>("posCol"));
            }
        }

        public override void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            foreach (var e in entitiesToInsert)
            {
                PopulatePlateSampleInfo(e, entitiesToInsert);
            }
            TransferParentSampleInfo(entitiesToInsert, _saveService.Adapter);
        }

        private void PopulatePlateSampleInfo(DynamicEntity entity, List<DynamicEntity> entitiesToInsert)
        {
            if (entity.Table.FullName != "PnS_Plate")
                return;
            // This runs after alias translation, so samples and plate are matched on real IDs.
            // Ordering by row and then column makes the list follow the plate layout.
            var tempWells = entitiesToInsert.Where(e => e.Table.FullName == "PnS_Sample" && e.Value<string>("PlateID") == entity.ID).OrderBy(s => s.Value<int>("PosRow")).ThenBy(s => s.Value<int>("PosCol"));
            List<object> list = new List<object>();
            foreach (var well in tempWells)
            {
                list.Add(new
                {
                    SampleID = well.ID,
                    SampleName = well.Value<string>("Name"),
                    Type = well.Value<string>("Type"),
                    Content = well.Value<string>("Content"),
                    ControlType = well.Value<string>("ControlType"),
                    Description = well.Value<string>("Description")
                });
            }
            // Stored as a JSON string of the form {"Wells":[...]}; a plate with no samples in the
            // batch gets an empty Wells array.
            entity["SampleInfo"] = JsonConvert.SerializeObject(new
            {
                Wells = list
            });
        }

        private void TransferParentSampleInfo(List<DynamicEntity> entitiesToInsert, IDatabaseAdapter adapter)
        {
            // Populate child sample information from parent sample
            var samplesWithParentID = entitiesToInsert.Where(e => e.Table.FullName == "PnS_Sample" && e.HasField("ParentID") && !string.IsNullOrEmpty(e.Value<string>("parentID")));
            // The set collapses repeated parent IDs so each is queried only once.
            var missingParentIDs = new HashSet<string>();
            var knownParents = new List<DynamicEntity>();
            foreach (var child in samplesWithParentID)
            {
                var parentID = child.Value<string>("ParentID");
                // Try and pull from data to be inserted
                var parent = entitiesToInsert.FirstOrDefault(e => e.Table.FullName == "PnS_Sample" && e.ID.Equals(parentID));
                // A parent shared by several children is added to knownParents only once.
                if (parent != null && !knownParents.Any(p => p.ID == parentID))
                {
                    knownParents.Add(parent);
                }
                else if (parent == null)
                {
                    missingParentIDs.Add(parentID);
                }
            }
            // Query missing parentIDs from server
            if (missingParentIDs.Any())
            {
                // All parents absent from the batch are fetched in a single "in" query against the
                // Sample table, and the rows are added to the batch parents.
                knownParents.AddRange(adapter.ExecuteQueryDefinition(new QueryDefinition
                {
                    View = _saveService.Model.FindTable("Sample"),
                    FilterExpression = new QueryDefinition.Filter(new QueryDefinition.Field("ID"), "in", missingParentIDs.ToList())
                }).Rows);
            }
            // Populate
            foreach (var child in samplesWithParentID)
            {
                var parent = knownParents.FirstOrDefault(p => p.ID.Equals(child.Value<string>("ParentID")));
                if (parent == null)
                {
                    // A parent that is neither in the batch nor in the database stops the whole
                    // save.
                    throw new UserMessageException(ErrorCode.NotFound, "ParentID could not be found on sample: " + child);
                }

                //nullable entities
                FieldHelper.SetDefault(child, "AnimalID", parent.Value("AnimalID"));
                FieldHelper.SetDefault(child, "BatchID", parent.Value("BatchID"));
                FieldHelper.SetDefault(child, "CompoundID", parent.Value("CompoundID"));
                FieldHelper.SetDefault(child, "PlasmidID", parent.Value("PlasmidID"));
                FieldHelper.SetDefault(child, "ControlType", parent.Value("ControlType"));
                FieldHelper.SetDefault(child, "Description", parent.Value("Description"));
                FieldHelper.SetDefault(child, "Content", parent.Value("Content"));
                FieldHelper.SetDefault(child, "DonorID", parent.Value("DonorID"));
                FieldHelper.SetDefault(child, "AnimalID", parent.Value("AnimalID"));
                // IsControl is assigned straight from the parent, whatever the child held.
                child["IsControl"] = parent["IsControl"];
                //field values
                if (string.IsNullOrEmpty(child.Value<string>("Name")) || child.Value<string>("Name").Equals(child.ID))
                {
                    // The child takes the parent's name only if its own name is empty or equal to
                    // its ID, and the parent's name is not just its ID (compared ignoring case).
                    if (!parent.Value<string>("Name").Equals(parent.ID, StringComparison.InvariantCultureIgnoreCase))
                        child["Name"] = parent["Name"];
                }
                //Tags
                var cTags = child.Value<JArray>("Tags");
                var pTags = parent.Value<JArray>("Tags");
                // A child without tags takes the parent's array. When both have tags, the child's
                // come first, then the parent's, stored as a serialized JSON string. A parent
                // without tags leaves the child unchanged.
                if (cTags == null)
                {
                    child["Tags"] = pTags;
                }
                else if (pTags != null)
                {
                    var itemList = new List<dynamic>(cTags.Values());
                    itemList.AddRange(pTags.Values());
                    child["Tags"] = JsonConvert.SerializeObject(itemList);
                }
                //Attributes
                var cAttributes = child.Value<JObject>("Attributes");
                var pAttributes = parent.Value<JObject>("Attributes");
                // A child without attributes takes the parent's object. Otherwise only parent keys
                // the child lacks are added, so the child's values win.
                if (cAttributes == null)
                {
                    child["Attributes"] = pAttributes;
                }
                else if (pAttributes != null)
                {
                    //Construct new Joc including child Attributes and parents Attributes
                    foreach (var parAttr in pAttributes)
                    {
                        if (cAttributes[parAttr.Key] == null)
                        {
                            cAttributes[parAttr.Key] = parAttr.Value;
                        }
                    }
                }
            }
        }
    }
}
