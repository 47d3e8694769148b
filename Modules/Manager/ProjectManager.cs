/*
 * Manages a project's records and access-control entries. It can delete a project, list who may
 * access it, and grant or revoke access for a user or a department. Every public method creates
 * its own adapter, and most also open an EF context. The adapter runs the permission check before
 * any query or change, while the context reads and writes ProjectAccessMatrix rows. Grant, revoke
 * and the user-list path trim and upper-case IDs before matching them, and after a grant or revoke
 * is saved, the affected user IDs go to the user manager's Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Adapters;
using Oblatec.Core.DataAccess.Managers;
using Oblatec.Core.Infrastructure;
using Oblatec.Core.Infrastructure.UserManagement;
using Oblatec.Core.Settings;

namespace Oblatec.Modules.Manager
{
    /// <summary>
    /// Holds no state beyond the four injected services, and each call disposes the adapter and
    /// context it opened.
    /// </summary>
    public class ProjectManager
    {
        private readonly IOblatecUserManager _users;
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;
        private readonly SettingsRepository _settingsRepository;

        public ProjectManager(IOblatecUserManager users, IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor, SettingsRepository settingsRepository)
        {
            _users = users;
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
            _settingsRepository = settingsRepository;
        }

        /// <summary>
        /// Both checks pass the projectID exactly as the caller gave it, before any trimming or
        /// upper-casing, and throw NotAuthorized when the adapter denies access.
        /// </summary>
        private void CheckReadPermission(string projectID, IDatabaseAdapter adapter)
        {
            if (!adapter.CanRead(projectID, "Project"))
            {
                throw new UserMessageException(ErrorCode.NotAuthorized, "Cannot update project without access type 'Write'");
            }
        }

        private void CheckWritePermission(string projectID, IDatabaseAdapter adapter)
        {
            if (!adapter.CanWrite(projectID, "Project"))
            {
                throw new UserMessageException(ErrorCode.NotAuthorized, "Cannot update project without access type 'Write'");
            }
        }

        /// <summary>
        /// Needs write access, and the delete runs through the adapter without an EF context.
        /// </summary>
        public void Delete(string projectId)
        {
            using (var adapter = _dam.CreateAdapter())
            {
                CheckWritePermission(projectId, adapter);
                adapter.DeleteEntity(projectId, "Project");
            }
        }

        public IEnumerable<object> GetAccessControlList(string projectId)
        {
            using (var db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    // Listing the access entries needs write access, not just read access.
                    CheckWritePermission(projectId, adapter);

                    // Each entry holds its access type, the user or department ID it names, and
                    // the matching User and Department rows, or null where nothing matches.
                    // projectId is compared as given here, without the normalising used elsewhere.
                    var access = (from p in db.ProjectAccessMatrix
                                  where p.ProjectID.Equals(projectId)
                                  select new
                                  {
                                      accessType = p.AccessType,
                                      userID = p.UserID,
                                      departmentID = p.DepartmentID,
                                      user = db.Users.FirstOrDefault(u => u.ID == p.UserID),
                                      department = db.Departments.FirstOrDefault(d => d.ID == p.DepartmentID)
                                  });

                    // Runs the query while the context is still open, before the using blocks
                    // dispose it.
                    return access.ToList();
                }
            }
        }

        public IEnumerable<object> GetUserList(string projectId)
        {
            using (var db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    CheckReadPermission(projectId, adapter);
                    // For any data access setting other than "DP", every active user is returned
                    // and the access matrix is not read.
                    if (_settingsRepository.GetDataAccess() != "DP")
                        return db.Users.Where(u => u.IsActive).ToList();

                    projectId = projectId.Trim().ToUpperInvariant();
                    var users = new List<User>();

                    var access = db.ProjectAccessMatrix
                        .Where(p => p.ProjectID.Equals(projectId))
                        .Select(p => new {userID = p.UserID, departmentID = p.DepartmentID})
                        .ToList();
                    // Users are gathered in two passes: those named directly in an entry, then
                    // those whose department is named. AsEnumerable loads all users so the match
                    // against the in-memory access list runs client-side.
                    users.AddRange(db.Users.AsEnumerable().Where(u => access.Any(a => a.userID == u.ID)));
                    // The null test stops users without a department from matching user entries,
                    // whose DepartmentID is null.
                    users.AddRange(db.Users.AsEnumerable().Where(u => u.DepartmentID != null && access.Any(a => a.departmentID == u.DepartmentID)));

                    // Distinct collapses a user picked up by both passes, and inactive users are
                    // then dropped.
                    return users.Where(u => u.IsActive).Distinct().ToList();
                }
            }
        }

        public void AddAccess(string projectId, string accessType, string userID, string departmentID)
        {
            using (var db = _dam.CreateEFContext())
            {
                using (var adapter = _dam.CreateAdapter())
                {
                    CheckWritePermission(projectId, adapter);

                    // Together with the next check, this requires a non-blank accessType and
                    // exactly one of userID or departmentID.
                    if (string.IsNullOrWhiteSpace(accessType) || (string.IsNullOrEmpty(userID) && string.IsNullOrEmpty(departmentID)))
                    {
                        throw new UserMessageException(ErrorCode.MissingInput, "userID or departmentID or accessType missing from input");
                    }

                    if (!string.IsNullOrEmpty(userID) && !string.IsNullOrEmpty(departmentID))
                    {
                        throw new UserMessageException(ErrorCode.BadRequest, "Only userID OR departmentID can be set");
                    }

                    projectId = projectId.Trim().ToUpperInvariant();
                    accessType = accessType.Trim();
                    // Normalises case, so ' wRiTe ' becomes 'Write' before it is checked against
                    // the three allowed values.
                    accessType = accessType.ToUpperInvariant()[0] + accessType.Substring(1).ToLowerInvariant();
                    if (accessType!= "Read" && accessType!="Write" && accessType!="Admin")
                    {
                        throw new UserMessageException(ErrorCode.BadRequest, "accessType '" + accessType + "' invalid", "Must be 'Read', 'Write' or 'Admin'");
                    }

                    var users = new List<string>();

                    ProjectAccessMatrix pam = null;
                    // pam finds any existing entry for this user or department, so a repeated
                    // grant updates its access type rather than adding a duplicate row.
                    if (!string.IsNullOrEmpty(userID))
                    {
                        userID = userID.Trim().ToUpperInvariant();
                        pam = db.ProjectAccessMatrix.FirstOrDefault(p => p.ProjectID == projectId && p.UserID == userID);
                        users.Add(userID);
                    }

                    if (!string.IsNullOrEmpty(departmentID))
                    {
                        departmentID = departmentID.Trim().ToUpperInvariant();
                        pam = db.ProjectAccessMatrix.FirstOrDefault(p => p.DepartmentID == departmentID && p.ProjectID == projectId);
                        // For a department grant, the refresh list holds its members plus users
                        // linked to it through DeptAccessMatrix, and a user may appear in both.
                        users.AddRange(db.Users.Where(u => u.DepartmentID == departmentID).Select(u => u.ID));
                        users.AddRange(db.DeptAccessMatrix.Where(d => d.DepartmentID == departmentID).Select(u => u.UserID));
                    }

                    if (pam == null)
                    {
                        // The field that was not supplied, UserID or DepartmentID, is stored
                        // exactly as it was passed in.
                        pam = new ProjectAccessMatrix()
                        {
                            ProjectID = projectId,
                            UserID = userID,
                            DepartmentID = departmentID
                        };
                        db.ProjectAccessMatrix.Add(pam);
                    }

                    pam.AccessType = accessType;

                    db.SaveChanges();
                    // Refresh runs only after SaveChanges returns, so a failed save throws before
                    // any user is refreshed.
                    _users.Refresh(users);
                }
            }
        }

        public void RemoveAccess(string userOrDeptId, string projectId)
        {
            using (var adapter = _dam.CreateAdapter())
            {
                using (var db = _dam.CreateEFContext())
                {
                    CheckWritePermission(projectId, adapter);
                    projectId = projectId.Trim().ToUpperInvariant();
                    userOrDeptId = userOrDeptId.Trim().ToUpperInvariant();
                    // One ID can match either a user entry or a department entry, and
                    // FirstOrDefault takes the first match.
                    var pam = db.ProjectAccessMatrix.FirstOrDefault(p => p.ProjectID == projectId && (p.UserID == userOrDeptId || p.DepartmentID == userOrDeptId));
                    if (pam == null) throw new UserMessageException(ErrorCode.NotFound, "No access exists");
                    // The row is deleted through the adapter, not this context, so pam's fields
                    // can still be read below to build the refresh list.
                    adapter.DeleteAssociatedRecord(pam.ID, "ProjectAccessMatrix");
                    // As when granting, the affected users are refreshed so that they lose the
                    // revoked rights.
                    var users = new List<string> { pam.UserID };
                    // For a user entry, pam.DepartmentID is null, so both queries return nothing
                    // and only pam.UserID is refreshed.
                    users.AddRange(db.Users.Where(u => pam.DepartmentID != null && u.DepartmentID == pam.DepartmentID).Select(u => u.ID));
                    users.AddRange(db.DeptAccessMatrix.Where(d => pam.DepartmentID != null && d.DepartmentID == pam.DepartmentID).Select(u => u.UserID));
                    _users.Refresh(users);
                }
            }
        }
    }
}
