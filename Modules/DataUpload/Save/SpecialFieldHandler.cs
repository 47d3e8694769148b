using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Utils;
using Oblatec.Modules.DataUpload.Pipe;

namespace Oblatec.Modules.DataUpload.Save
{
    /// <summary>
    /// Routes uploaded JSON fields that need extra records or checks instead of a plain column
    /// write; a true result from HandleField tells the caller the field is already dealt with.
    /// </summary>
    public class SpecialFieldHandler
    {
        private readonly ServiceSaveEntities _saveService;

        /// <summary>
        /// Create a new SpecialFieldHandler, which handles special field types.
        /// </summary>
        public SpecialFieldHandler(ServiceSaveEntities saveService)
        {
            _saveService = saveService;
        }

        public bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value)
        {
            // Lower-casing first means the case labels and every pipe see the field name in lower
            // case, whatever casing the upload used.
            fieldName = fieldName.ToLowerInvariant();
            switch (fieldName)
            {
                case "notes":
                    // When the table has its own notes column, false hands the value back to be
                    // stored as an ordinary column.
                    if (entity.Table.HasColumn("notes"))
                        return false;
                    ProcessNotes(entity, value);
                    return true;

                case "parents":
                    // Only Plate and ResultSet have parent link tables; for any other table the
                    // field falls through as unhandled.
                    if (entity.Table.Name != "Plate" && entity.Table.Name != "ResultSet")
                        return false;
                    ProcessParentElement(entity, value);
                    return true;

                // Children are accepted and dropped here, so no column write or child insert
                // happens for them.
                case "children":
                    return true;

                case "xrefs":
                    ProcessXRefs(entity, value);
                    return true;

                default:
                    var res = false;
                    // Every pipe is called even after one returns true, since the OR puts res last
                    // and never short-circuits the call.
                    foreach (var p in _saveService.Pipes)
                        res = p.HandleField(entity, column, fieldName, value) || res;
                    // The associated record lookup only runs when no pipe claimed the field.
                    return res || ProcessAssociatedRecord(fieldName, entity, value);
            }
        }

        /// <summary>Each note has a special insertion handling: we must create a Notes entity for the
        /// note, attached to the parent entity via the SubjectClass/SubjectID.</summary>
        private void ProcessNotes(DynamicEntity entity, JToken value)
        {
            var noteTable = _saveService.Model.FindTable("Note");

            // A missing or non-array value gives no notes.
            foreach (var e in value as JArray ?? new JArray())
            {
                var note = (JObject) e;
                // Notes carrying accessType are skipped and never inserted.
                if (note.GetValue("accessType", StringComparison.InvariantCultureIgnoreCase) != null) 
                    continue;

                _saveService.AddInsertEntity(_saveService.GenerateInsert(new DynamicEntity(noteTable) {
                    {"SubjectClass", entity.Table.Name},
                    {"SubjectID", entity.ID}
                }, note), true);
            }
        }

        private bool ProcessXRefs(DynamicEntity entity, JToken value)
        {
            foreach (JObject obj in value as JArray ?? new JArray())
            {
                var dbe = new DynamicEntity(_saveService.Model.FindTable("XRef"));

                // Only blank fromClass and fromID are filled from the current entity, so an
                // explicit value in the upload wins.
                if (string.IsNullOrEmpty(obj.ValueIC<string>("fromClass")))
                    dbe["fromClass"] = entity.Table.Name;
                if (string.IsNullOrEmpty(obj.ValueIC<string>("fromID")))
                    dbe["fromID"] = entity.ID;

                var insert = _saveService.GenerateInsert(dbe, obj);
                _saveService.AddInsertEntity(insert);
            }
            return true;
        }

        /// <summary>
        /// Process the value of a property that matches the name of another record. For example, 
        /// a "contact" property refers to the Contact table. In that table there would be a reference
        /// to the master table that the value matches. Create a new record for that 'child' table
        /// with whichever ID it has, containing the reference to the master ID.
        /// </summary>
        /// <returns>True if the property was processed.</returns>
        private bool ProcessAssociatedRecord(string fieldName, DynamicEntity entity, JToken value)
        {
            // The last character of the field name is dropped before matching, so "contacts" finds
            // Contact; an empty field name would throw here.
            var childTable = _saveService.Model.Tables
                .FirstOrDefault(t => t.Name.Equals(fieldName.Substring(0, fieldName.Length - 1), StringComparison.InvariantCultureIgnoreCase));
            if (childTable == null)
                return false;

            foreach (JObject c in value as JArray)
            {
                // Single throws unless the child table has exactly one master ID column.
                var masterFK = childTable.Columns.Single(c1 => c1.IsMasterID);
                var cdbe = new DynamicEntity(childTable) {{masterFK.Name, entity.ID}};
                var insert = _saveService.GenerateInsert(cdbe, c);
                _saveService.AddInsertEntity(insert);
            }

            return true;
        }

        /// <summary>Process a JSON parent list (array of ParentInfo).</summary>
        /// <param name="token">the JSON array of parents for the Plate or ResultSet</param>
        private void ProcessParentElement(DynamicEntity entity, JToken token)
        {
            var values = token as JArray;
            if (values == null)
                return;

            // SortIndex keeps the upload order, for example three parents get 0, 1 and 2.
            var i = 0;
            var table = entity.Table.Name == "Plate" ? _saveService.Model.FindTable("PlateParent") : _saveService.Model.FindTable("ResultSetParent");
            foreach (var value in values)
            {
                var parent = value.Value<string>();

                _saveService.AddInsertEntity(_saveService.GenerateInsert(new DynamicEntity(table) {
                    {"ChildID", entity.ID},
                    {"ParentID", parent},
                    {"SortIndex", i++},
                    {"Type", "Parent"}
                }));
            }
        }
    }
}
