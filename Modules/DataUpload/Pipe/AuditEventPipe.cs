using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.DataUpload.Pipe {
    /// <summary>
    /// Turns auditevents arrays into AuditEvent inserts and later stamps each one with the version
    /// its subject will have.
    /// </summary>
    public class AuditEventPipe : EntityPipe {
        public AuditEventPipe(ServiceSaveEntities saveService) : base(saveService) {
        }

        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value) {
            if (fieldName == "auditevents") {
                // Special case: AuditEvent arrays.  These are persisted with a DynamicEntity but aren't pushed into out-list.
                // Instead we just added to the Audit Table.  It won't be directly recorded, but indirectly when the Subject
                // is updated or inserted.
                var auditTable = _saveService.Model.FindTable("AuditEvent");
                foreach (JObject ae in value as JArray ?? new JArray()) {
                    var accessType = ae.GetValue("accessType", System.StringComparison.InvariantCultureIgnoreCase);
                    var created = ae.GetValue("createdUtc", System.StringComparison.InvariantCultureIgnoreCase);
                    // Don't process the access status to Audit Event records.
                    if (accessType != null || created != null) continue;
                    _saveService.AddInsertEntity(_saveService.GenerateInsert(new DynamicEntity(auditTable) {
                        {"SubjectClass", entity.Table.Name},
                        {"SubjectID", entity.ID}
                    }, ae), true);
                }
                return true;
            }
            return false;
        }

        public override void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate) {
            foreach (var e in entitiesToInsert.Where(e => e.Table.Name == "AuditEvent")) {
                var subjectTable = _saveService.Model.FindTable(e.Value<string>("SubjectClass"));
                // FindTable must resolve SubjectClass here; a null table would throw on this line.
                if (!subjectTable.IsUpdateable) continue; // Not interested if the subject isn't version-able
                var subjectID = e.Value<string>("SubjectID");
                // Start by finding the subject in the Inserts
                var subject = entitiesToInsert.FirstOrDefault(e1 => e1.ID == subjectID && e1.Table == subjectTable);
                if (subject == null) {
                    subject = entitiesToUpdate.FirstOrDefault(e1 => e1.ID == subjectID && e1.Table == subjectTable);
                }
                if (subject != null) {
                    var version = subject.Value<int>("version");
                    // An update raises the version, so a subject stored at version 3 gets an event
                    // recorded at version 4, while an insert keeps its own version.
                    if (subject.State == DynamicEntity.EntityState.Update) {
                        version++;
                    }
                    e["SubjectVersion"] = version;
                }
            }
        }
    }
}
