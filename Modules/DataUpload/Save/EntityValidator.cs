/*
 * Validates and fills in field values of dynamic entities before they are saved, and runs
 * post-processing hooks around the save. EntityValidator checks one entity at a time against its
 * table's columns and throws a UserMessageException for the first category of problem it finds. It
 * also checks a whole batch for required audit events. FieldHelper converts incoming JSON tokens
 * to column values and fills absent or null fields with defaults. PostProcessor replaces
 * "!"-prefixed names and barcodes with IDs taken from a sequence, then forwards each save stage to
 * the save service's pipes in order.
 */
using System.Collections.Generic;
using System.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Modules.DataUpload.Save
{
    /// <summary>
    /// Instances keep per-table column lists keyed by table FullName, built on the first entity of
    /// each table and reused for every later one.
    /// </summary>
    public class EntityValidator
    {
        private readonly Dictionary<string, List<Column>> _cachedTableNotNullColumns = new Dictionary<string, List<Column>>();

        /// <summary>
        /// Checks run in this order and each one throws on failure. An entity with both an unknown
        /// field and a null violation therefore reports only the unknown field.
        /// </summary>
        public void ValidateFields(DynamicEntity entity)
        {
            ValidateNotRecognizedFields(entity);
            ValidateNotNullFields(entity);
            ValidateFieldSizes(entity);
            ValidateDisplayID(entity);
        }

        private void ValidateDisplayID(DynamicEntity entity)
        {
            if (entity.HasField("DisplayID"))
            {
                var displayID = entity.Value<string>("DisplayID");
                // A null DisplayID is allowed: the column is nullable, and null clears it on update.
                foreach (char ch in displayID ?? string.Empty)
                {
                    int code = ch;
                    // Only codes 33 to 126 pass. For example, "AB 1" fails on the space (32), and
                    // any non-ASCII letter fails because its code is 127 or more.
                    if (code <= 32 || code >= 127)
                    {
                        throw new UserMessageException(
                            ErrorCode.ValidationError,
                            string.Format("Not a valid character '{0}' in DisplayID in entity: ", ch) + entity,
                            "Only ASCII character from 33 to 126 are allowed as DisplayID, i.e. no spaces, etc.");
                    }
                }
            }
        }

        private void ValidateNotRecognizedFields(DynamicEntity entity)
        {
            // Each entity's own keys are checked, since entities of one table may carry different
            // fields. eClass is excluded because it names the entity type rather than a column.
            var fieldNames = entity.Keys.Where(k => k != "eClass").ToList();

            var unrecognizedFields = new List<string>();

            foreach (string fieldName in fieldNames)
            {
                // An unknown field holding null is tolerated, so a payload may carry empty extra
                // keys without failing.
                if (!entity.Table.HasColumn(fieldName) && entity.Value(fieldName) != null)
                {
                    unrecognizedFields.Add(fieldName);
                }
            }

            if (unrecognizedFields.Count > 0)
            {
                throw new UserMessageException(
                    ErrorCode.ValidationError,
                    "Field(s) not recognized: " + string.Join(",", unrecognizedFields) + " in entity: " + entity,
                    "");
            }
        }

        private void ValidateNotNullFields(DynamicEntity entity)
        {
            List<Column> cols;
            if (!_cachedTableNotNullColumns.TryGetValue(entity.Table.FullName, out cols))
            {
                // The result is the table's NOT NULL columns, minus the service's IgnoreFields
                // matched case-insensitively. Those fields are left out of the check.
                cols = entity.Table.Columns.Where(c => !ServiceSaveEntities.IgnoreFields.Contains(c.Name, System.StringComparer.InvariantCultureIgnoreCase)).Where(c => !c.AllowNull).ToList();
                _cachedTableNotNullColumns.Add(entity.Table.FullName, cols);
            }

            var nullFields = new List<string>();
            // On update, only fields the entity actually carries are checked, because absent
            // fields keep their stored values. Entities in any other state are not checked here.
            if (entity.State == DynamicEntity.EntityState.Update)
            {
                foreach (Column col in cols)
                {
                    // Make sure the field exists and its value is not null
                    if (entity.HasField(col.Name) && entity.Value(col.Name) == null)
                    {
                        nullFields.Add(col.Name);
                    }
                }
            }
            else if (entity.State == DynamicEntity.EntityState.Insert)
            {
                foreach (Column col in cols)
                {
                    // Make sure no feld exists with a null value belonging to a column with AllowNull = false
                    // Ignore fields with default values
                    if (string.IsNullOrEmpty(col.DefaultValue) && (!entity.HasField(col.Name) || entity[col.Name]==null))
                    {
                        nullFields.Add(col.Name);
                    }
                }
            }

            if (nullFields.Count > 0)
            {
                throw new UserMessageException(
                    ErrorCode.ValidationError,
                    "NULL not allowed in the following field(s): " + string.Join(", ", nullFields) + " in entity: " + entity,
                    "");
            }
        }

        public void ValidateRequireAuditEventFields(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            // Only updated entities are examined. An entity needs an audit event as soon as it
            // carries any field whose column has RequireAuditEvent set, whatever that field's
            // value.
            var candidates = entitiesToUpdate.Where(e => e.Table.Columns.Any(c => c.RequireAuditEvent && e.HasField(c.Name)));
            if (!candidates.Any())
            {
                return;
            }

            var auditEvents = entitiesToInsert.Where(e => e.Table.FullName == "Log_AuditEvent");
            // A matching event is an inserted Log_AuditEvent in the same batch whose SubjectID
            // equals the entity's ID and whose SubjectClass equals its eClass. Events for other
            // entities do not count.
            var candidatesMissingAuditEvent = candidates.Where(e => !auditEvents.Any(ae => ae.Value<string>("SubjectID") == e.ID && ae.Value<string>("SubjectClass") == e.Value<string>("eClass")));
            if (candidatesMissingAuditEvent.Any())
            {
                throw new UserMessageException(
                    ErrorCode.ValidationError,
                    "Cannot update the following entities, as one of the updated fields are missing an AuditEvent: " + string.Join(", ", candidatesMissingAuditEvent),
                    "Add an AuditEvent through the auditEvents array, e.g.: { eClass: 'Experiment', id: 'SomeID', auditEvents: [{ report: 'Changed...' }] }");
            }
        }

        private readonly Dictionary<string, Dictionary<string, int>> _cachedTableStringColumnsWithSize = new Dictionary<string, Dictionary<string, int>>(); 

        private void ValidateFieldSizes(DynamicEntity entity)
        {
            Dictionary<string, int> columns;
            if (!_cachedTableStringColumnsWithSize.TryGetValue(entity.Table.FullName, out columns))
            {
                // Only string columns with a numeric Size are kept, mapped to that size parsed as
                // int. For example, Size "50" becomes 50. Columns with size MAX or an empty size
                // are never length-checked.
                columns = entity.Table.Columns.Where(c => c.IsStringType && !string.IsNullOrEmpty(c.Size) && !c.Size.Equals("MAX", System.StringComparison.OrdinalIgnoreCase)).ToDictionary(c => c.Name, c => int.Parse(c.Size));
                _cachedTableStringColumnsWithSize.Add(entity.Table.FullName, columns);
            }

            var invalidSizeFields = new List<string>();
            foreach (var pair in columns)
            {
                var fieldName = pair.Key;
                var fieldSize = pair.Value;
                if (entity.HasField(fieldName))
                {
                    var value = entity.Value<string>(fieldName);
                    // Null and empty values are skipped. So is any value starting with '#',
                    // whatever its length. Otherwise a 51-character value in a column of size 50
                    // fails.
                    if (!string.IsNullOrEmpty(value) && value[0] != '#' && value.Length > fieldSize)
                    {
                        invalidSizeFields.Add(fieldName);
                    }
                }
            }
            if (invalidSizeFields.Count > 0)
            {
                throw new UserMessageException(
                    ErrorCode.ValidationError,
                    "The size of the values of the following field(s) are too large: " + string.Join(", ", invalidSizeFields) + " in entity: " + entity,
                    "");
            }
        }
    }
}
