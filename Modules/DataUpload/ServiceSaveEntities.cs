/*
 * Saves a batch of posted JSON entities in one database transaction and returns them. Each posted
 * object becomes an insert or an update, depending on whether its uppercased ID is already stored
 * for its table. Alias IDs starting with '#' and '?name' lookups resolve to real IDs before any
 * row is written. Pipes, the special field handler and the post-processor get this instance in the
 * constructor and join in at fixed points of Save. The per-call lists, alias maps and the EF
 * context live in fields, so one instance runs one Save at a time.
 */
using Newtonsoft.Json.Linq;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.DataAccess.Model;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using static Oblatec.Core.Infrastructure.OblatecSettings;
using Oblatec.Core.Infrastructure.UserManagement;
using Oblatec.Core.Settings;
using Oblatec.Modules.DataUpload.Pipe;
using Oblatec.Modules.DataUpload.Save;
using Oblatec.Modules.Files;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Modules.DataUpload
{
    public class ServiceSaveEntities
    {
        /// <summary>
        /// Per-call switches: SyncMode skips every permission check and the version check on
        /// updates, while IgnoreTablePermissionCheck skips table-level checks but still demands
        /// write access on updated rows.
        /// </summary>
        public class Options
        {
            public bool IgnoreTablePermissionCheck { get; set; }
            public bool SyncMode { get; set; }
        }
        public CurrentUser CurrentUser { get; }
        public ICurrentUserAccessor CurrentUserAccessor { get; }
        public IDatabaseAdapter Adapter { get; private set; }
        public Datamodel Model { get; }
        public List<IEntityPipe> Pipes { get; }
        public IOblatecUserManager OblatecUserManager { get; }
        public OblatecSettings OblatecSettings { get; }
        // Auto-create id counter (starting from 0). Each generated entity gets an id like "#AutoCreateID7"
        private int _idCounter;
        /// <summary>
        /// Source of the database adapter and, for file inserts, the EF context; both are created
        /// fresh in each Save.
        /// </summary>
        private readonly IDataAccessManager _dam;
        private readonly InstanceSettings _settings;
        private readonly SpecialFieldHandler _specialFieldHandler;
        private readonly EntityValidator _entityValidator;
        private readonly PostProcessor _postProcessor;
        /// <summary>
        /// Created lazily by AddFile and disposed in Save's finally block, so it is null outside
        /// file inserts.
        /// </summary>
        private OblatecDBContext _db;
        private FileManager _fileManager;
        /// <summary>
        /// Result list in input order; it holds the same objects as the insert and update lists, so
        /// later changes to those objects show in the result.
        /// </summary>
        private List<DynamicEntity> _entities;
        private List<DynamicEntity> _entitiesToUpdate;
        private List<DynamicEntity> _entitiesToInsert;
        /// <summary>
        /// Maps each alias (a '#' ID or lookup alias) to the ID it resolves to, compared
        /// case-insensitively.
        /// </summary>
        private Dictionary<string, string> _idAliases;
        /// <summary>
        /// Maps a lookup alias to an entity whose fields become the equality filters of the lookup
        /// query.
        /// </summary>
        private Dictionary<string, DynamicEntity> _lookups;
        private Options _options;
        /// <summary>
        /// Posted property names that SetFieldValues drops unless the table has a regular,
        /// non-shared column of that name.
        /// </summary>
        public static List<string> IgnoreFields { get; } = new List<string>
        {
            "accessType", "id", "rank", "version", "eClass"
            , "createdDate", "createdUtc", "createdBy"
            , "modifiedDate", "modifiedBy", "modifiedUtc"
            , "usedIn"
        };
        public ServiceSaveEntities(IDataAccessManager dam, Datamodel model,
            ICurrentUserAccessor currentUserAccessor, SettingsRepository settings,
            IOblatecUserManager oblatecUserManager = null)
        {
            CurrentUser = currentUserAccessor.CurrentUser;
            CurrentUserAccessor = currentUserAccessor;
            Model = model;
            OblatecUserManager = oblatecUserManager;
            OblatecSettings = settings.GetOblatecSettings();
            // Every pipe is asked, in this order, for insert and update permission checks after
            // the table-level checks pass.
            Pipes = new List<IEntityPipe>
                { new FilePipe(this), new ApprovalPipe(this), new AuditEventPipe(this)
                , new WFMPipe(this), new ResultsPipe(this), new PnSPipe(this), new ProjectPipe(this) };
            _dam = dam;
            _settings = settings.GetInstanceSettings();
            _specialFieldHandler = new SpecialFieldHandler(this);
            _entityValidator = new EntityValidator();
            _postProcessor = new PostProcessor(this);
        }
        public List<DynamicEntity> Save(object[] entities, Options options = null)
        {
            // The anonymous property name gives the wrapper an "entities" key, which is what the
            // JObject overload requires.
            var jObject = JObject.FromObject(new {entities});
            return Save(jObject, options);
        }
        public List<DynamicEntity> Save(JObject json, Options options = null)
        {
            // Options are held in a field because the permission and version checks deep in the
            // call tree read them.
            _options = options;
            if (_options == null)
            {
                _options = new Options();
            }
            var entities = json.GetValue("entities", StringComparison.OrdinalIgnoreCase);
            if (entities == null)
                throw new UserMessageException(ErrorCode.invalid_request, "entities-array must be set", "");
            // Lookups are optional; when absent, only the '?name' lookups built from field values
            // are resolved.
            var entitiesArray = entities.Value<JArray>();
            var lookupArray = json.GetValue("lookups", StringComparison.OrdinalIgnoreCase)?.Value<JArray>();
            _entities = new List<DynamicEntity>();
            _entitiesToInsert = new List<DynamicEntity>();
            _entitiesToUpdate = new List<DynamicEntity>();
            _idAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _lookups = new Dictionary<string, DynamicEntity>(StringComparer.OrdinalIgnoreCase);
            // this.Adapter must be set before generating entities
            using (var adapter = Adapter = _dam.CreateAdapter())
            {
                try
                {
                    // Order matters: entities are generated first, so '?name' field lookups exist
                    // before QueryLookups runs. Lookups are resolved before insert aliases, so an
                    // entity alias that clashes with a lookup alias is caught as a duplicate.
                    // Aliases must be in the map before TranslateAliases rewrites reference
                    // values.
                    Adapter.BeginTransaction();
                    _entities.AddRange(GenerateEntities(entitiesArray));
                    QueryLookups(lookupArray);
                    // Only inserts get IDs generated; updates already carry stored IDs but can
                    // still reference new inserts through TranslateAliases below.
                    ReplaceIDAliases(_entitiesToInsert);

                    _postProcessor.AllPostReplaceIDAliases(_idAliases, _entitiesToInsert, _entitiesToUpdate);

                    TranslateAliases(_entitiesToInsert);
                    TranslateAliases(_entitiesToUpdate);

                    _postProcessor.AllPostTranslateAliases(_entitiesToInsert, _entitiesToUpdate);

                    _entityValidator.ValidateRequireAuditEventFields(_entitiesToInsert, _entitiesToUpdate);

                    Adapter.InsertEntities(_entitiesToInsert);
                    Adapter.UpdateEntities(_entitiesToUpdate, true);

                    // Runs before commit so the idAlias values land on the returned objects
                    // whether or not later steps run.
                    SetAliases(_entitiesToInsert, _entitiesToUpdate);
                    Adapter.CommitTransaction();
                    // Runs only if AddFile created an EF context during this call; it comes after
                    // the adapter commit.
                    _db?.SaveChanges();

                    // Post-commit work happens outside the try's rollback path in effect, since
                    // the transaction is already committed when it runs.
                    _postProcessor.AllPostCommit(_entitiesToInsert, _entitiesToUpdate, OblatecUserManager);
                }
                catch
                {
                    // Any failure undoes all inserts and updates of the batch, then the original
                    // exception propagates to the caller.
                    Adapter.RollbackTransaction();
                    throw;
                }
                finally
                {
                    // The context and file manager are cleared every time so the next Save on this
                    // instance starts without them.
                    _db?.Dispose();
                    _db = null;
                    _fileManager = null;
                }
            }
            return _entities;
        }

        private List<DynamicEntity> GenerateEntities(JArray json)
        {
            var entities = new List<DynamicEntity>();
            var entitiesJson = new Dictionary<DynamicEntity, JObject>();
            var entitiesIds = new List<DynamicEntity>();
            foreach (JObject entityJson in json)
            {
                string id = entityJson.GetValue("id", StringComparison.OrdinalIgnoreCase)?.Value<string>();
                string idAlias = entityJson.GetValue("idAlias", StringComparison.OrdinalIgnoreCase)?.Value<string>();
                // An idAlias becomes a '#' ID with leading '#' trimmed first, so "##abc" and "abc"
                // both become "#abc".
                if (id == null && idAlias != null)
                    id = "#" + idAlias.TrimStart('#');
                string eClass = entityJson.GetValue("eClass", StringComparison.OrdinalIgnoreCase)?.Value<string>();
                if (string.IsNullOrEmpty(eClass))
                {
                    throw new UserMessageException(ErrorCode.invalid_request,
                        "eClass must be set in entity: " + entityJson, "");
                }

                // Each posted object must name an entity table; all checks here run before any
                // database query.
                var table = Model.FindTable(eClass);
                if (!table.IsEntity)
                {
                    throw new UserMessageException("Cannot insert into: " + table.FullName, "");
                }

                var entity = new DynamicEntity(table) { ID = id };
                entities.Add(entity);
                entitiesJson.Add(entity, entityJson);
                // Real IDs are uppercased and collected for the database lookup; '#' aliases and
                // '!' sequence markers always become inserts.
                if (!string.IsNullOrEmpty(entity.ID) && entity.ID[0] != '#' && entity.ID[0] != '!')
                {
                    entity.ID = entity.ID.ToUpperInvariant();
                    entitiesIds.Add(entity);
                }
            }

            // only find entities in DB that are in the json file and have an object id
            var dbEntities = LoadDBEntities(entitiesIds);
            // Runs once after the loop so the database is queried per table rather than per
            // entity.
            InsertOrUpdateEntities(entitiesJson, dbEntities);
            return entities;
        }

        /// <summary>
        /// Public so collaborators holding this instance can queue extra inserts; they are written
        /// with the batch, and appear in the result only when addToReturn is set.
        /// </summary>
        public void AddInsertEntity(DynamicEntity entity, bool addToReturn = false)
        {
            _entitiesToInsert.Add(entity);
            if (addToReturn)
                _entities.Add(entity);
        }

        /// <summary>
        /// Without addToReturn the entity is just queued. With it, a posted entity of the same ID
        /// and eClass gets the new fields merged into it and is queued once; otherwise the entity
        /// is both returned and queued.
        /// </summary>
        public void AddUpdateEntity(DynamicEntity entity, bool addToReturn = false)
        {
            if (!addToReturn)
            {
                _entitiesToUpdate.Add(entity);
                return;
            }
            // addToReturn -> Update the entity in the list of results
            var existing = _entities.FirstOrDefault(e => 
                e.ID == entity.ID && e.Value<string>("eClass") == entity.Value<string>("eClass"));
            if (existing == null)
            {
                // Cannot find the entity to update in the returned entities:
                // still save the update, and add the update to the returned entities.
                _entities.Add(entity);
                _entitiesToUpdate.Add(entity);
                return;
            }
            // overwrite only the update fields
            foreach (var key in entity.Keys)
            {
                existing[key] = entity[key];
            }
            if (!_entitiesToUpdate.Any(e => e.ID == existing.ID && e.Value<string>("eClass") == existing.Value<string>("eClass")))
                _entitiesToUpdate.Add(existing);
        }

        private void InsertOrUpdateEntities(Dictionary<DynamicEntity, JObject> entitiesJson, List<DynamicEntity> dbEntities)
        {
            foreach (var pair in entitiesJson)
            {
                var entity = pair.Key;
                var json = pair.Value;
                // A match needs the same ID and the same EClass column value, so equal IDs in
                // different tables stay apart.
                var dbEntity = dbEntities.FirstOrDefault(e =>
                    e.ID.Equals(entity.ID) && e.Value("EClass").Equals(entity.Table.Name));
                if (dbEntity != null)
                {
                    var updateEntity = GenerateUpdate(entity, dbEntity, json);
                    // A null update means no field changed; the entity still appears in the result
                    // but no update is written.
                    if (updateEntity != null)
                    {
                        _entitiesToUpdate.Add(updateEntity);
                    }
                    continue;
                }
                // Any ID not found in the database, including a real-looking one, is inserted with
                // that ID.
                _entitiesToInsert.Add(GenerateInsert(entity, json));
            }
        }

        private List<DynamicEntity> LoadDBEntities(List<DynamicEntity> entitiesWithID)
        {
            var result = new List<DynamicEntity>();
            // One query per table, filtering by an ID list, keeps the number of queries equal to
            // the number of distinct tables.
            foreach (var group in entitiesWithID.GroupBy(e => e.Table.Name))
            {
                var table = group.First().Table;
                // load all entities of the current table, current user have access to
                var query = new QueryDefinition
                {
                    View = table,
                    IncludeRedacted = true,
                    FilterExpression = new QueryDefinition.Filter(
                        new QueryDefinition.Field("ID"), "in", group.Select(e => e.ID).ToList()),
                    IncludeAccessTypeColumn = true,
                    IncludeEClassColumn = true
                };
                // The added accessType column is what CheckUpdatePermissions reads, and the EClass
                // column is what InsertOrUpdateEntities matches on.
                result.AddRange(Adapter.ExecuteQueryDefinition(query).Rows);
            }
            return result;
        }

        /// <summary>
        /// Public so other code can build inserts through the same permission checks and defaults;
        /// json may be null, and then only defaults are applied.
        /// </summary>
        public DynamicEntity GenerateInsert(DynamicEntity entity, JObject json = null)
        {
            entity.State = DynamicEntity.EntityState.NEW;
            CheckInsertPermissions(entity.Table, json);

            // Empty or '!' IDs get a '#' alias so ReplaceIDAliases will generate a real ID. With
            // the counter at 3, "!LOT" becomes "#AutoCreateID3!LOT" and draws from sequence LOT,
            // while an empty ID becomes "#AutoCreateID3" and draws from the table's own sequence.
            if (string.IsNullOrEmpty(entity.ID) || entity.ID[0] == '!')
            {
                if (entity.Table.FindColumn("ID").IsStringType)
                {
                    string idOrAlias = entity.ID;
                    entity.ID = $"#AutoCreateID{_idCounter++}";
                    if (!string.IsNullOrEmpty(idOrAlias))
                    {
                        entity.ID += idOrAlias; // idOrAlias char is usually '!'
                    }
                }
            }
            entity.Add("eClass", entity.Table.Name);
            // Add defaults: CreatedBy, CreatedUTC, CreatedDate,
            entity.Add("CreatedBy", CurrentUser.ID);
            entity.Add("CreatedUtc", Now.Utc);
            entity.Add("CreatedDate", Now.Date);
            // Updateable tables start at version 0, with modified fields equal to the created
            // ones, so a later update can be checked against the version.
            if (entity.Table.IsUpdateable)
            {
                entity.Add("Version", 0);
                entity.Add("ModifiedBy", entity.Value("CreatedBy"));
                entity.Add("ModifiedUtc", entity.Value("CreatedUtc"));
                entity.Add("ModifiedDate", entity.Value("CreatedDate"));
            }

            if (json != null)
            {
                SetFieldValues(json, entity);
            }

            // Defaults below are applied after posted fields and post-processing. The Name default
            // is the ID, which may still be an alias at this point; TranslateAliases later swaps
            // such '#' values for the generated ID.
            _postProcessor.SinglePostGenerated(entity);

            FieldHelper.SetNotNullDefaultColumns(entity);
            FieldHelper.SetDefault(entity, "Name", entity.ID);
            FieldHelper.SetDefault(entity, "UserID", CurrentUser.ID);
            FieldHelper.SetDefault(entity, "DepartmentID", CurrentUser.DepartmentID);
            // The table's first listed status is used as the starting status.
            FieldHelper.SetDefault(entity, "Status", entity.Table.Status[0]);
            FieldHelper.SetDefault(entity, "Type", "Other");
            FieldHelper.SetNullValueTypes(entity);
            AddFile(entity);
            _entityValidator.ValidateFields(entity);
            return entity;
        }

        private DynamicEntity GenerateUpdate(DynamicEntity entity, DynamicEntity dbEntity, JObject json)
        {
            entity.State = DynamicEntity.EntityState.UPDATED;
            CheckUpdatePermissions(entity.Table, dbEntity, json);
            entity["eClass"] = entity.Table.Name;

            // In sync mode or on non-updateable tables, no version is required.
            if (entity.Table.IsUpdateable && !_options.SyncMode)
            {
                // no other property than files|barcode|locationID

                if (json.Count != 3 || (json.GetValue("barcode", StringComparison.OrdinalIgnoreCase) == null
                                        && json.GetValue("locationID", StringComparison.OrdinalIgnoreCase)== null
                                        && json.GetValue("files", StringComparison.OrdinalIgnoreCase) == null))
                {
                    // require 'Version' if it's a SharedEntity and if it's NOT a file
                    var jsonVersion = json.GetValue("version", StringComparison.OrdinalIgnoreCase);
                    if (jsonVersion == null)
                    {
                        throw new UserMessageException(
                            ErrorCode.invalid_request,
                            "The version must be provided to update this entity.",
                            "Get the version through /api/query/entity/" + entity.Table.Name + "/" + entity.ID
                        );
                    }
                    int version = jsonVersion.Value<int>();
                    int dbVersion = dbEntity.Value<int>("version");
                    if (version != dbVersion)
                    {
                        throw new UserMessageException(
                            ErrorCode.concurrent_modification,
                            string.Format("The database entity version and updated entity version does not match: {0} != {1}",
                                dbVersion, version),
                            "This is probably due to updates performed to the entity in the database after retrieval of the posted entity. " +
                            "Get the latest version through /api/query/entity/" + entity.Table.Name + "/" + entity.ID);
                    }
                    // The stored version is sent with the update after it has been shown to match
                    // the posted one.
                    entity["Version"] = dbVersion;
                }
            }
            // Passing dbEntity lets SetFieldValues drop values equal to the stored ones, so only
            // real changes are kept.
            SetFieldValues(json, entity, dbEntity);

            _postProcessor.SinglePostGenerated(entity);

            _entityValidator.ValidateFields(entity);
            // A version alone does not count as a change, so an update carrying nothing but ID,
            // eClass and Version is dropped.
            if (entity.Keys.Count == 2 || (entity.Keys.Count == 3 && entity.HasField("Version")))
            {
                // only set ID and eClass
                return null;
            }
            // Modified fields are stamped only when there is a real change to write.
            if (entity.Table.IsUpdateable)
            {
                entity.Add("ModifiedBy", CurrentUser.ID);
                entity.Add("ModifiedUtc", Now.Utc);
                entity.Add("ModifiedDate", Now.Date);
            }
            return entity;
        }

        private void SetFieldValues(JObject json, DynamicEntity entity, DynamicEntity dbEntity = null)
        {
            foreach (var property in json)
            {
                string name = property.Key;
                JToken value = property.Value;
                // those fields are set from the table if table is not null and not shared
                if (name.Equals("ID", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("eClass", StringComparison.OrdinalIgnoreCase))
                        continue;
                var column = entity.Table.FindColumn(name);
                // skip ignored fields that are not regular columns, e.g. createdDate, createdUtc, createdBy, accessType, modifiedBy, modifiedDate, modifiedUtc etc.
                if ((column == null || column.IsShared) && IgnoreFields.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A name already on the entity, for example through a special-field handler or a
                // default added before, is rejected rather than overwritten.
                if (entity.HasField(name))
                {
                    throw new UserMessageException(
                        ErrorCode.concurrent_modification,
                        "Duplicate field: " + name + " in entity: " + json,
                        "");
                }
                // The special-field handler gets first say, even for names that match no column.
                if (_specialFieldHandler.HandleField(entity, column, name, value))
                {
                    continue;
                }
                // Names that are neither columns nor special fields are silently dropped.
                if (column == null)
                {
                    continue;
                }
                // A '?' value on a foreign-key column asks to look up the referenced row by Name.
                // With column LocationID, value "?Freezer A" and counter 5, the field becomes
                // "#LocationID5" and a lookup for Name "Freezer A" is queued; QueryLookups
                // resolves it and TranslateAliases swaps it in.
                if (!string.IsNullOrEmpty(column?.ForeignKeyTo) && !string.IsNullOrEmpty(value.Value<string>()) && value.Value<string>().StartsWith("?"))
                {
                    var id = "#" + column.Name + _idCounter++;
                    _lookups.Add(id, new DynamicEntity(Model.FindTable(column.ForeignKeyTo))
                    {
                        {"Name", value.Value<string>().Substring(1)}
                    });
                    entity.Add(name, id);
                    continue;
                }
                // Convert strings into correct value types
                // NB: Enforces "NULL" for references if value is null.
                object val = FieldHelper.GetFieldValue(column, value);
                var oldValue = dbEntity?.Value(name);

                // On updates a value matching the stored one, by string form, equality or both
                // null, is skipped so unchanged fields are not written.
                if (entity.State == DynamicEntity.EntityState.UPDATED && ((oldValue != null && val != null && oldValue.ToString().Equals(val.ToString()))
                    || (val == null && oldValue == null)
                    || (val != null && val.Equals(oldValue))))
                {
                    continue;
                }
                // On inserts oldValue is null, so a null value is not added here.
                if (val != oldValue)
                {
                    entity.Add(name, val);
                }
            }
        }

        private void QueryLookups(JArray json)
        {
            if (json != null)
            {
                foreach (JObject lookup in json)
                {
                    var alias = lookup.GetValue("alias", StringComparison.OrdinalIgnoreCase);
                    var eClass = lookup.GetValue("eClass", StringComparison.OrdinalIgnoreCase);
                    // Each explicit lookup needs a '#' alias and an eClass; every other property
                    // of the lookup becomes a filter field.
                    if (alias?.Value<string>()?[0] != '#' || eClass == null)
                    {
                        throw new UserMessageException(ErrorCode.invalid_request,
                            "alias and eClass must be set, and alias must start with a '#' in lookup: " + lookup, "");
                    }
                    var entity = new DynamicEntity(Model.FindTable(eClass.Value<string>()));
                    foreach (var property in lookup)
                    {
                        if (!property.Key.Equals("alias", StringComparison.OrdinalIgnoreCase) &&
                            !property.Key.Equals("eClass", StringComparison.OrdinalIgnoreCase))
                        {
                            entity[property.Key] = property.Value;
                        }
                    }
                    // Dictionary.Add rejects a repeated alias, including one already used by a '?'
                    // field lookup.
                    _lookups.Add(alias.Value<string>(), entity);
                }
            }
            // Both explicit and field-generated lookups are resolved here, each with a query that
            // ANDs all its fields as equality filters.
            foreach (var lookup in _lookups)
            {
                var query = new QueryDefinition
                {
                    View = lookup.Value.Table
                };
                query.Columns.Add(new QueryDefinition.Field("ID"));
                foreach (var field in lookup.Value)
                {
                    query.AddFilter(new QueryDefinition.Filter(
                        new QueryDefinition.Field(field.Key), "eq", field.Value.ToString()), "AND");
                }
                var queryResult = Adapter.ExecuteQueryDefinition(query);
                // A lookup must match exactly one row; none or several stops the whole batch.
                if (queryResult.Total == 0)
                {
                    throw new UserMessageException(ErrorCode.concurrent_modification, 
                        "could not find matching entity for lookup: " + lookup, "");
                }
                if (queryResult.Total > 1)
                {
                    throw new UserMessageException(ErrorCode.concurrent_modification,
                        "more than one entity matches lookup: " + lookup, "");
                }
                _idAliases.Add(lookup.Key, queryResult.Rows[0].ID);
            }
        }

        private void ReplaceIDAliases(List<DynamicEntity> entities)
        {
            // aliases starts with '#'
            var aliases = entities.Where(e => e.ID?[0] == '#');
            // Must run first: the custom step strips the '!' part from IDs, and the lazy query
            // would then let those entities into this pass as well.
            ReplaceEClassSequences(aliases);
            // Entities following '#CODE' id alias
            ReplaceCustomSequences(aliases);
        }

        private void ReplaceCustomSequences(IEnumerable<DynamicEntity> aliases)
        {
            var aliasesWithCustomSequenceID = aliases.Where(e => e.ID.Contains('!'));
            // The sequence name is the text after the first '!'. "#S1!LOT" and
            // "#AutoCreateID3!LOT" both count toward LOT, so one CreateIDs call asks for two IDs
            // of that sequence.
            var grouped = aliasesWithCustomSequenceID.GroupBy(c => c.ID.Split('!')[1]).Select(group => new CreatedIDs
            {
                SequenceID = group.Key,
                Count = group.Count()
            });
            var createSequenceIds = Adapter.CreateIDs(grouped.ToList());
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var alias in aliasesWithCustomSequenceID)
            {
                var split = alias.ID.Split('!');
                // these aliases starts with '#'
                string sequenceId = split[1];
                string idAlias = split[0];
                // The entity keeps only the '#' part as its alias ID; the sequence suffix is no
                // longer needed once the sequence is known.
                alias.ID = idAlias;
                SetIDAlias(createSequenceIds, counts, alias, sequenceId, idAlias);
            }
        }

        private void ReplaceEClassSequences(IEnumerable<DynamicEntity> aliases)
        {
            var aliasesWithEClassSequenceID = aliases.Where(e => !e.ID.Contains('!'));
            // Aliases without '!' draw from a sequence named after the table plus "ID", one
            // request per table.
            var grouped = aliasesWithEClassSequenceID.GroupBy(ks => ks.Table).Select(group => new CreatedIDs
            {
                SequenceID = group.Key.Name + "ID",
                Count = group.Count()
            });
            var createSequenceIds = Adapter.CreateIDs(grouped.ToList());
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var alias in aliasesWithEClassSequenceID)
            {
                // these aliases starts with '#'
                var idAlias = alias.ID;
                var sequenceId = alias.Table.Name + "ID";
                SetIDAlias(createSequenceIds, counts, alias, sequenceId, idAlias);
            }
        }

        private void SetIDAlias(List<CreatedIDs> createdIDs, Dictionary<string, int> counts, DynamicEntity entity,
            string sequenceID, string alias)
        {
            // A repeated alias, whether from two entities or an entity and a lookup, stops the
            // batch.
            if (_idAliases.ContainsKey(alias))
            {
                throw new UserMessageException(ErrorCode.concurrent_modification,
                    "The alias: " + alias + " has been used twice, e.g. in entity: " + entity, "");
            }
            // No ID generated for this alias yet: it maps to itself
            _idAliases[alias] = alias;

            // When the adapter returned no matching sequence, the alias stays mapped to itself.
            var seq = createdIDs.FirstOrDefault(c =>
                c.SequenceID.Equals(sequenceID, StringComparison.OrdinalIgnoreCase));
            if (seq != null)
            {
                // Successive aliases of one sequence take positions 0, 1, 2, and so on. Three
                // Sample aliases get seq.Get(0), seq.Get(1) and seq.Get(2) from the SampleID
                // sequence.
                int count = 0;
                if (counts.ContainsKey(sequenceID))
                {
                    count = counts[sequenceID] + 1;
                }
                counts[sequenceID] = count;
                _idAliases[alias] = seq.Get(count);
            }
        }

        private void TranslateAliases(List<DynamicEntity> entities)
        {
            // Only string, non-JSON columns whose value starts with '#' are rewritten, so
            // references to new inserts, lookups and generated IDs resolve in both inserts and
            // updates.
            foreach (var entity in entities
                .Where(e => e.Table.Columns.Any(c => ShouldReplaceAliasValue(e, c))))
            {
                foreach (var column in entity.Table.Columns
                    .Where(c => ShouldReplaceAliasValue(entity, c)))
                {
                    var value = entity.Value<string>(column.Name);
                    // A reference may carry a sequence suffix, as in "#AutoCreateID3!LOT"; only
                    // the part before '!' is looked up.
                    if (value.Contains('!'))
                        // remove sequence '!CODE'
                        value = value.Split('!')[0];
                    // Unknown '#' values are left unchanged.
                    if (_idAliases.ContainsKey(value))
                    {
                        entity[column.Name] = _idAliases[value];
                    }
                }
            }
        }

        private void SetAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            var entities = new List<DynamicEntity>(entitiesToInsert);
            entities.AddRange(entitiesToUpdate);
            // The map is reversed so each saved entity can report the alias it was posted under.
            // Two lookups may resolve to the same ID; the first alias is kept.
            var reversed = _idAliases.GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.First().Key);
            // Only entities whose ID equals a resolved value in the alias map get an idAlias
            // field; aliases that mapped to themselves match their own unresolved ID.
            foreach (var entity in entities.Where(e => !string.IsNullOrEmpty(e.ID) && reversed.ContainsKey(e.ID)))
            {
                if (reversed.ContainsKey(entity.ID))
                {
                    entity["idAlias"] = reversed[entity.ID];
                }
            }
        }

        private bool ShouldReplaceAliasValue(DynamicEntity entity, Column column)
        {
            // JSON columns are excluded because their text can start with '#' without being a
            // reference.
            return column.IsStringType && column.Type != "JSON" && entity.HasField(column.Name)
                   && entity.Value<string>(column.Name)?[0] == '#';
        }

        private void AddFile(DynamicEntity file)
        {
            // Only file rows go to file storage; every other insert passes through unchanged.
            if (file.Table.FullName != "Core_File")
            {
                return;
            }
            // One EF context and one file manager serve all files of a Save call; they are cleared
            // in Save's finally block.
            if (_db == null)
            {
                _db = _dam.CreateEFContext();
            }
            if (_fileManager == null)
            {
                _fileManager = new FileManager(
                    _db,
                    OblatecSettings.FileStorage, 
                    _dam);
            }
            var f = new File
            {
                MediaType = file.Value<string>("mediaType"),
                SubjectClass = file.Value<string>("subjectClass"),
                SubjectID = file.Value<string>("subjectID"),
                Content = file.Value<byte[]>("content"),
                ResultSetID = file.Value<string>("ResultSetID"),
                Position = file.Value<string>("Position"),
                Type = file.Value<string>("Type"),
                Name = file.Value<string>("Name"),
                SymlinkID = file.Value<string>("SymlinkID")
            };
            // Storage runs synchronously inside the open transaction; a failure here rolls the
            // batch back through Save's catch.
            _fileManager.AddToStorageAsync(f, null).GetAwaiter().GetResult();
            // The storage results are copied back onto the entity, and the raw content is removed
            // so only those reference fields remain on it.
            file["externalID"] = f.ExternalID;
            file["ExternalSystem"] = f.ExternalSystem;
            file["ExternalURI"] = f.ExternalURI;
            file["size"] = f.Size;
            file["mediaType"] = f.MediaType;
            file.Remove("content");
        }

        private void CheckInsertPermissions(Table table, JObject json)
        {
            // Either option skips every insert check, including the user-table block and the pipe
            // checks.
            if (_options.SyncMode || _options.IgnoreTablePermissionCheck)
            {
                return;
            }
            // Ensure that no new user can be created through this API
            if (table.FullName == "MD_User")
                throw new UserMessageException(ErrorCode.concurrent_modification, 
                    "This entity cannot be inserted through /api/entity: " + table.Name, "");
            // Scopes other than Admin, DataManager and None add no table-level restriction and go
            // on to the pipe checks.
            switch (table.WriteAccessScope)
            {
                case "Admin":
                    if (CurrentUser.IsAdmin)
                    {
                    }
                    else
                    {
                        throw new UserMessageException(ErrorCode.authorization_failed,
                            "Only Admins can insert this entity: " + table.Name, "");
                    }
                    break;
                case "DataManager":
                    // This branch passes only when the user has the data-manager role.
                    if (CurrentUser.Roles.Any(r => r.Role.Equals(UserRole.DATA_MANAGER)))
                    {
                    }
                    else
                    {
                        throw new UserMessageException(ErrorCode.authorization_failed,
                            "Only Admins or DataManagers can insert this entity: " + table.Name, "");
                    }
                    break;
                case "None":
                    throw new UserMessageException(ErrorCode.authorization_failed,
                        "No one can insert this entity: " + table.Name, "");
            }
            // Pipes can veto an insert even after the table-level checks pass.
            foreach (var pipe in Pipes)
            {
                pipe.CheckInsertPermissions(table, json);
            }
        }

        private void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json)
        {
            // Sync mode skips every update check, including the row write-access check.
            if (_options.SyncMode)
            {
                return;
            }
            // The accessType value comes from the row loaded in LoadDBEntities, and the
            // write-access check runs even when IgnoreTablePermissionCheck is set.
            if (!dbEntity.Value<string>("accessType").Equals("Write", StringComparison.OrdinalIgnoreCase))
            {
                throw new UserMessageException(ErrorCode.authorization_failed,
                     "The currently logged on user does not have permissions to edit this entity.", json.ToString());
            }
            if (_options.IgnoreTablePermissionCheck)
            {
                return;
            }
            // Templates are blocked only on regulated instances; locations are blocked on every
            // instance.
            if (_settings.Regulated && table.Name == "Template")
            {
                throw new UserMessageException(
                    ErrorCode.authorization_failed,
                    "Templates cannot be edited through the API on regulated instances.", 
                    "Use the /api/sync API for performing updates of templates.");
            }
            if (table.Name == "Location")
            {
                throw new UserMessageException(ErrorCode.concurrent_modification,
                    "Locations must be updated through this API: PUT /api/storage/locations", "");
            }
            // Pipes get the stored row as well as the posted JSON so they can compare old and new
            // values.
            foreach (var pipe in Pipes)
            {
                pipe.CheckUpdatePermissions(table, dbEntity, json);
            }
        }
    }
}
