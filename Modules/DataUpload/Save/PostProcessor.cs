/*
 * Runs post-processing steps around a save, driven by the ServiceSaveEntities it is constructed
 * with. Each public hook forwards its entities to every pipe of that service in list order.
 * AllPostTranslateAliases first fills "!"-prefixed names and barcodes from database sequences, so
 * pipes see the generated values. AllPostCommit refreshes cached user data after updates.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure.UserManagement;

namespace Oblatec.Modules.DataUpload.Save
{
    public class PostProcessor
    {
        private readonly ServiceSaveEntities _saveService;

        public PostProcessor(ServiceSaveEntities saveService)
        {
            _saveService = saveService;
        }

        public void SinglePostGenerated(DynamicEntity entity)
        {
            foreach (var pipe in _saveService.Pipes)
            {
                pipe.PostGenerate(entity);
            }
        }
        public void AllPostCommit(List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate, IOblatecUserManager oblatecUserManager)
        {
            if (oblatecUserManager != null)
            {
                // Only updated entities whose eClass is "User" are refreshed. Inserted users are
                // not refreshed, and nothing happens when no user manager is given.
                var userEntitiesToRefresh = entitiesToUpdate.Where(e => e.Value<string>("eClass") == "User");
                foreach (var e in userEntitiesToRefresh)
                {
                    oblatecUserManager.Refresh(e.ID);
                }
            }
        }
        public void AllPostTranslateAliases(List<DynamicEntity> entitiesToInsert,
            List<DynamicEntity> entitiesToUpdate)
        {
            // Generation runs for inserts only and before the pipes.
            foreach (var entity in entitiesToInsert)
            {
                SetAutoName(entity, _saveService.Adapter);
                SetAutoBarcode(entity, _saveService.Adapter);
            }
            foreach (var pipe in _saveService.Pipes)
            {
                pipe.PostTranslateAlias(entitiesToInsert, entitiesToUpdate);
            }
        }
        public void AllPostReplaceIDAliases(Dictionary<string, string> aliases,
            List<DynamicEntity> entitiesToInsert, List<DynamicEntity> entitiesToUpdate)
        {
            foreach (var pipe in _saveService.Pipes)
            {
                pipe.PostReplaceIDAliases(entitiesToInsert, entitiesToUpdate, aliases);
            }
        }
        private void SetAutoName(DynamicEntity entity, IDatabaseAdapter adapter)
        {
            var name = entity.Value<string>("name");
            if (string.IsNullOrEmpty(name) || name[0] != '!')
            {
                return;
            }
            // For example, "!SEQ1" names the sequence "SEQ1".
            var sequenceID = name.Substring(1);
            // The name is replaced by one newly created ID only when a sequence row with that ID
            // exists. Otherwise the "!" text is kept unchanged.
            if (adapter.ExecuteScalar("SELECT COUNT(*) FROM Core_Sequence WHERE ID = @id", "@id", sequenceID) == 1)
            {
                var createdIDs = adapter.CreateIDs(new List<CreatedIDs>()
                    {new CreatedIDs(){Count = 1, SequenceID = sequenceID}});
                entity["name"] = createdIDs[0].Get(0);
            }
        }
        private void SetAutoBarcode(DynamicEntity entity, IDatabaseAdapter adapter)
        {
            var barcode = entity.Value<string>("barcode");
            if (string.IsNullOrEmpty(barcode) || barcode[0] != '!')
            {
                return;
            }
            var sequenceID = barcode.Substring(1);
            // The same rule as for names: a barcode is replaced only when exactly one sequence row
            // matches, and is otherwise left with its "!" prefix.
            if (adapter.ExecuteScalar("SELECT COUNT(*) FROM Core_Sequence WHERE ID = @id", "@id", sequenceID) == 1)
            {
                var createdIDs = adapter.CreateIDs(new List<CreatedIDs>()
                    {new CreatedIDs(){Count = 1, SequenceID = sequenceID}});
                entity["barcode"] = createdIDs[0].Get(0);
            }
        }
    }
}
