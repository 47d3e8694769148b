using Newtonsoft.Json.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Services;
using Oblatec.Core.Utils;

namespace Oblatec.Modules.DataUpload.Pipe {
    /// <summary>
    /// Blocks finished Approval states that come without a signature, checks signature codes, and
    /// stores each signature as an ApprovalSignature record.
    /// </summary>
    public class ApprovalPipe: EntityPipe {
        private readonly Authenticator _authenticator;
        private const string FIELD_SIGNATURE = "signature";
        private const string FIELD_CODE = "code";

        public ApprovalPipe(ServiceSaveEntities saveService) : base(saveService) {
            _authenticator = new Authenticator(saveService.OblatecSettings, saveService.CurrentUserAccessor, saveService.OblatecUserManager);
        }

        public override void CheckInsertPermissions(Table table, JObject json) {
            // Inserting Approval records with a status of Completed, Reviewed or Rejected without an Approval Signature is not permitted
            if (table.Name == "Approval" && json != null && !json.ContainsKey(FIELD_SIGNATURE)) {
                var status = json.ValueIC<string>("status");
                // Status is compared case-sensitively, so "completed" in lower case slips past
                // this check.
                if (status == "Completed" || status == "Reviewed" || status == "Rejected") {
                    throw new UserMessageException(ErrorCode.NotAcceptable, "A signature must be provided when saving Approval in state Completed, Reviewed or Rejected: " + json);
                }
            }
        }

        public override void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json) {
            // Updating Approval records is a little more complicated.  You can update a "Pending" Approval to be "Rejected".
            // That comes in over the normal update channel.
            if (table.Name == "Approval" && json != null && json.ContainsKey("status")) {
                var curStatus = dbEntity.Value<string>("status");
                var newStatus = json.ValueIC<string>("status");
                // Only a change away from Pending goes through the insert rule; updates to
                // Approvals in any other state are not checked here.
                if (curStatus == "Pending" && curStatus != newStatus) {
                    CheckInsertPermissions(table, json);
                }
            }
        }

        /// <summary>
        /// If the table the Entity is being inserted into is Core_ApprovalSignature and the field being inserted
        /// is the signature code, then validate the code.  If it is not valid, throw a UserMessageException. Otherwise, just no-op.
        /// <para/>
        /// If it's the signature field on an Approval record, write the code into the database.
        /// </summary>
        public override bool HandleField(DynamicEntity entity, Column column, string fieldName, JToken value) {
            // If we're writing an ApprovalSignature record *and* the field we're writing is the code itself
            if (entity.Table.Name == "ApprovalSignature" && fieldName == FIELD_CODE) {
                // Make sure the code is correct!
                if (!_authenticator.ValidateCode(value.ToString()))
                    throw new UserMessageException(ErrorCode.InvalidCredentials, "The provided code was not valid.");
                // Returning true keeps the raw code from being written as a column once it has
                // been checked.
                return true;
            }
            if (entity.Table.Name == "Approval" && fieldName == FIELD_SIGNATURE) {
                // The code has to be inside the signature object, and the ApprovalSignature insert
                // then checks it through the branch above.
                var sig = value.ToObject<JObject>();
                if (!sig.ContainsKey(FIELD_CODE)) {
                    throw new UserMessageException(ErrorCode.NotAcceptable, "A code must be provided in the signature: " + sig);
                }
                // Insert a record in Core_ApprovalSignature
                var sigEntity = new DynamicEntity(_saveService.Model.FindTable("ApprovalSignature")) {
                    {"ApprovalID", entity.ID},
                    {"UtcApproved", Now.Utc}
                };
                var insert = _saveService.GenerateInsert(sigEntity, sig);
                _saveService.AddInsertEntity(insert);
                return true;
            }
            return false;
        }
    }

}
