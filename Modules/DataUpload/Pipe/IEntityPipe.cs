/*
 * Declares the hooks an entity upload can call: permission checks for updates and inserts,
 * per-field handling, and callbacks over the insert and update lists or one generated entity.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public interface IEntityPipe
    {
        void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json);

        void CheckInsertPermissions(Table table, JObject json);

        /// <summary>
        /// The bool return lets an implementation report whether it dealt with the field itself.
        /// </summary>
        bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value);

        void PostTranslateAlias(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate);

        void PostReplaceIDAliases(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, Dictionary<string, string> aliases);

        void PostGenerate(DynamicEntity entity);
    }
}
