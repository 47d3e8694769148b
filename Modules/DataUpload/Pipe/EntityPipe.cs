using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.DataUpload.Pipe {
    /// <summary>
    /// Abstract class that is passed to the Save service and inserted into the save process at various points.  This allows for extensibility in the save processing pathway.
    /// </summary>
    public abstract class EntityPipe: IEntityPipe {
        /// <summary>
        /// Pipes share the save service so they can look up tables and queue extra inserts.
        /// </summary>
        protected readonly ServiceSaveEntities _saveService;

        public EntityPipe(ServiceSaveEntities saveService) {
            _saveService = saveService;
        }

        /// <summary>
        /// Pass in all the Entities before they're saved and get a chance to check their permissions.
        /// </summary>
        public virtual void CheckInsertPermissions(Table table, JObject json) {}
        /// <summary>
        /// Pass in old and newly-created entities right before saving to check their permissions.
        /// </summary>
        public virtual void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json) {}
        /// <summary>
        /// Pass handled fields to pipes to allow customized handling.  Return true if handled.
        /// </summary>
        public virtual bool HandleField(DynamicEntity entity,  Column column, string fieldName, JToken value) { return false; }
        /// <summary>
        /// Post-replace the ID aliases for every entity after it's been generated.
        /// </summary>
        /// <param name="aliases">The aliases dictionary.</param>
        /// <param name="entitiesToInsert">The entities to insert.</param>
        /// <param name="entitiesToUpdate">The entities to update.</param>
        public virtual void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases) {}

        /// <summary>
        /// Post-process entities after they're generated but before they're persistent.
        /// Used for anything that populates entities after they're created, but are
        /// transient (real URL, for example).  Not relevant for things that generate new
        /// entities based on visible information.
        /// </summary>
        public virtual void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate) { }

        /// <summary>
        /// Post-generate entities after they're generated, but before the save.  Used for things like automatic denormalization
        /// that need independent states applied to generated fields, particularly after alias translation.
        /// </summary>
        /// <param name="entity">The generated entity.</param>
        public virtual void PostGenerate(DynamicEntity entity) { }
    }
}
