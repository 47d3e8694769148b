/*
 * Checks that the current user may write to the project that an inserted or updated row points at.
 * Both permission hooks go through CheckAccess, which acts only when the JSON gives a projectID
 * and the table has a projectid column keyed to Project. Answers from CanWrite are cached per
 * trimmed project ID for the life of this pipe. Access is granted by a "W" data-access setting or
 * admin rights, then by the adapter's ownership check, then by a Write entry in the access matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Oblatec.Core.DataAccess.Model.Datamodel;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Utils;
using Newtonsoft.Json.Linq;

namespace Oblatec.Modules.DataUpload.Pipe
{
    public class ProjectPipe : EntityPipe
    {
        public ProjectPipe(ServiceSaveEntities saveService) : base(saveService)
        {
        }

        /// <summary>
        /// Case-insensitive, so project IDs differing only in case share one cached answer.
        /// </summary>
        private readonly Dictionary<string, bool> _projectsCanWrite = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public override void CheckInsertPermissions(Table table, JObject json)
        {
            CheckAccess(table, json);
        }

        public override void CheckUpdatePermissions(Table table, DynamicEntity dbEntity, JObject json)
        {
            CheckAccess(table, json, dbEntity);
        }

        private void CheckAccess(Table table, JObject json, DynamicEntity dbEntity = null)
        {
            if (json == null)
                return;
            var projectID = json.ValueIC<string>("projectID");
            if (string.IsNullOrEmpty(projectID))
                return;
            var column = table.Columns.FirstOrDefault(c => c.NameLC == "projectid");
            if (column == null || column.ForeignKeyTo != "Project")
                return;
            //if updating and projectID is not being set to something else, do not have to check
            if (dbEntity != null && dbEntity.Value<string>("projectID") == projectID)
                return;
            projectID = projectID.Trim();
            bool canWrite;
            if (!_projectsCanWrite.TryGetValue(projectID, out canWrite))
            {
                canWrite = CanWrite(projectID);
                _projectsCanWrite.Add(projectID, canWrite);
            }
            if (!canWrite)
            {
                // A cached false makes every later row for the same project fail without querying
                // again.
                throw new UserMessageException(ErrorCode.AccessDenied);
            }
        }

        private bool CanWrite(string projectID)
        {
            if (_saveService.OblatecSettings.Security.DataAccess == "W" || _saveService.CurrentUser.IsAdmin)
                return true;
            //try to find if project is own project
            var belongs = _saveService.Adapter.CanWrite(projectID, "Project");
            //if not, lookup to see if at least has write access on project
            if (!belongs)
            {
                // Counts Write entries for this project granted either to the user directly or to
                // the user's department.
                int count = _saveService.Adapter.ExecuteScalar(@"
                            SELECT COUNT(*) 
                            FROM RLS_ProjectAccessMatrix pac 
                            WHERE pac.AccessType = @AccessType 
                                    AND pac.ProjectID = @ProjectID
                                    AND (pac.UserID = @RlsUserID OR pac.DepartmentID = @RlsDeptID)",
                    "@AccessType", "Write",
                    "@ProjectID", projectID,
                    "@RlsUserID", _saveService.CurrentUser.ID,
                    "@RlsDeptID", _saveService.CurrentUser.DepartmentID);
                return count > 0;
            }
            return belongs;
        }
    }
}
