/*
 * Builds row-level security SQL fragments for a single query and user. There are two outputs:
 * SELECT statements that each produce access rows (Scope, UserID, DepartmentID, ProjectID,
 * AccessType) under the alias acl, and predicates that match an entity row ent against such a row.
 * The constructor registers the user and department parameters and runs Generate. Generate first
 * derives base rules from the view's read and write scope lists and the user's roles, then lets
 * AddCustomRules extend, clear or replace them per table category or entity. Callers read the
 * results through the getters; when GetRefJoin is not null, the conditions use the alias ref and
 * need that join.
 */
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.DataAccess.Queries;
using Oblatec.Core.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Core.DataAccess.SqlBuilders
{
    /// <summary>
    /// All rules are computed in the constructor, so each instance serves one query and one user,
    /// and the getters only hand back finished results.
    /// </summary>
    public class RlsBuilder
    {
        private readonly QueryDefinition _query;
        private readonly Datamodel _model;
        private readonly Datamodel.View _view;
        private readonly CurrentUser _currentUser;

        /// <summary>
        /// SELECT fragments, each yielding rows with the five columns Scope, UserID, DepartmentID,
        /// ProjectID and AccessType.
        /// </summary>
        private readonly List<string> _acl = new List<string>();
        /// <summary>
        /// Predicates over the aliases acl and ent, or ref after rewriting; each one tests a
        /// specific acl.Scope value.
        /// </summary>
        private readonly List<string> _conditions = new List<string>();
        /// <summary>
        /// Stays null unless conditions were rewritten to the ref alias, in which case it holds the
        /// join that defines ref.
        /// </summary>
        private string _refJoin;

        /// <summary>
        /// Matched against the view's Name, not FullName, at the end of AddCustomRules, giving
        /// admins an extra writable Admin scope.
        /// </summary>
        private List<string> _adminWritable = new List<string> { "Project", "User", "Department", "Template" };

        public RlsBuilder(QueryDefinition query, List<object> parameters, Datamodel model, CurrentUser currentUser)
        {
            _query = query;
            _view = query.View;
            _model = model;
            _currentUser = currentUser;

            parameters.Add(new QueryDefinition.FieldParameter { Name = "@RlsUserID", DbType = System.Data.DbType.AnsiStringFixedLength });
            parameters.Add(currentUser.ID);
            parameters.Add(new QueryDefinition.FieldParameter { Name = "@RlsDeptID", DbType = System.Data.DbType.AnsiStringFixedLength });
            parameters.Add(currentUser.DepartmentID);

            Generate();
        }

        private void Generate()
        {
            // Base rules come from the queried view itself; AddCustomRules runs afterwards and may
            // clear them, so this order must be kept.
            var (acl, conditions) = GenerateACLAndConditions(_view);

            _acl.AddRange(acl);
            _conditions.AddRange(conditions);

            AddCustomRules();
        }

        /// <summary>
        /// Returns the internal list itself, so caller changes persist in this builder.
        /// </summary>
        public List<string> GetACL()
        {
            return _acl;
        }

        public List<string> GetConditions()
        {
            return _conditions;
        }

        public string GetRefJoin()
        {
            return _refJoin;
        }

        /// <summary>
        /// Reads only its argument plus the query, user and model fields, and returns new lists, so
        /// it can be called again for a referenced table. Scopes are comma-separated and trimmed,
        /// e.g. "User, Department" gives User and Department. Only tables have a write scope; a
        /// plain view gets none.
        /// </summary>
        private (List<string>, List<string>) GenerateACLAndConditions(Datamodel.View view)
        {
            var table = view as Datamodel.Table;
            var readAccess = String.IsNullOrEmpty(view.ReadAccessScope) ? new List<string>() : view.ReadAccessScope.Split(',').Select(x => x.Trim()).ToList();
            var writeAccess = table == null || String.IsNullOrEmpty(table.WriteAccessScope) ? new List<string>() : table.WriteAccessScope.Split(',').Select(x => x.Trim()).ToList();
            var acl = new List<string>();
            var conditions = new List<string>();

            // The default project predicate goes through a per-entity link table named FullName
            // plus "_Project". A view with a projectid column, or a table with Single association,
            // compares the column directly instead.
            string projectJoin = $"EXISTS(SELECT * FROM {view.FullName}_Project p WHERE p.EntityID = ent.ID AND p.ProjectID = acl.ProjectID)";
            if ((table == null && view.Columns.Any(c => c.NameLC == "projectid")) || (table != null && string.Equals(table.ProjectAssocation, "Single", StringComparison.InvariantCultureIgnoreCase)))
            {
                projectJoin = "ent.ProjectID = acl.ProjectID";
            }

            // Checked before any admin handling, so a None scope blocks admins as well.
            if (readAccess.Contains("None"))
            {
                throw new UserMessageException(ErrorCode.NOT_AUTHORIZED, $"View {view.Name} is inaccessible", "");
            }
            // With no read scope, non-admins are refused unless the table is in the ResultEntity
            // or Associated category, whose rules AddCustomRules takes from another table.
            if (!readAccess.Any() && !_currentUser.IsAdmin)
            {
                // All users have read access by mandadory rule
                if (table == null || (table.TableCategory != "ResultEntity" && table.TableCategory != "Associated"))
                {
                    throw new UserMessageException(ErrorCode.NOT_AUTHORIZED, $"View {view.Name} is inaccessible: requires admin rights", "");
                }
            }
            if (_query.IncludeRedacted)
            {
                // Redacted rows are matched by a separate None scope whose access type is None.
                acl.Add($"SELECT 'None' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'None' AS AccessType");
                conditions.Add($"acl.Scope = 'None'");
            }
            if (_currentUser.IsAdmin)
            {
                // Admins always get an Admin row; it is writable only when the write scope lists
                // Admin.
                string accessType = writeAccess.Contains("Admin") ? "Write" : "Read";
                acl.Add($"SELECT 'Admin' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, '{accessType}' AS AccessType");
                conditions.Add($"acl.Scope = 'Admin'");
            }
            AddDataManagerACLAndConditions(readAccess, writeAccess, acl, conditions, projectJoin);

            // User
            if (readAccess.Contains("User") || table != null)
            {
                acl.Add($"SELECT 'User' AS Scope, @RlsUserID AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");
                // Tables always get the User scope. Each AdditionalOwner column adds a predicate
                // comparing that column to the user directly, besides the standard UserID match.
                foreach (var column in view.Columns.Where(c => c.AdditionalOwner))
                {
                    conditions.Add($"acl.Scope = 'User' AND ent.{column.Name} = @RlsUserID");
                }
                conditions.Add($"acl.Scope = 'User' AND ent.UserID = acl.UserID");
            }

            // All
            if (readAccess.Contains("All") || _model.DataAccess == "R" || _model.DataAccess == "W")
            {
                // A model-wide DataAccess of W makes All writable on tables, R only readable;
                // non-table views always get Read.
                string accessType = table != null && (writeAccess.Contains("All") || _model.DataAccess == "W") ? "Write" : "Read";
               
                acl.Add($"SELECT 'All' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, '{accessType}' AS AccessType");
                conditions.Add($"acl.Scope = 'All'");
            }

            // Department
            if (readAccess.Contains("Department") || (readAccess.Contains("All") && view.Columns.Any(c => c.NameLC == "departmentid")))
            {
                // The first row covers the user's own department, the second the departments
                // granted in RLS_DeptAccessMatrix. The matrix access type is used only when
                // Department is a write scope; with an empty write scope both rows are Read.
                string accessType = writeAccess.Contains("Department") ? "Write" : "Read";
                acl.Add($"SELECT 'Department' AS Scope, NULL AS UserID, @RlsDeptID AS DepartmentID, NULL AS ProjectID, '{accessType}' AS AccessType");

                accessType = accessType == "Read" ? "'Read' AS AccessType" : "dac.AccessType";
                acl.Add($"SELECT 'Department' AS Scope, NULL AS UserID, dac.DepartmentID, NULL AS ProjectID, {accessType} FROM RLS_DeptAccessMatrix dac WHERE dac.UserID = @RlsUserID");
                conditions.Add($"acl.Scope = 'Department' AND ent.DepartmentID = acl.DepartmentID");
            }

            // Project
            if (readAccess.Contains("Project") || (table != null && !String.IsNullOrEmpty(table.ProjectAssocation)))
            {
                // Projects are granted through the matrix both to the user and to the user's
                // department; the matrix access type applies only when Project is a write scope.
                string accessType = writeAccess.Contains("Project") ? "pac.AccessType" : "'Read' AS AccessType";
                acl.Add($"SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, {accessType} FROM RLS_ProjectAccessMatrix pac WHERE pac.UserID = @RlsUserID");
                acl.Add($"SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, {accessType} FROM RLS_ProjectAccessMatrix pac WHERE pac.DepartmentID = @RlsDeptID");
                conditions.Add($"acl.Scope = 'Project' AND {projectJoin}");
            }

            return (acl, conditions);
        }

        /// <summary>
        /// Adds DataManager rows only for data managers. The conditions are chosen per scope: the
        /// unrestricted one for All or DataManager scopes, and the department and project ones when
        /// those scopes appear in either list.
        /// </summary>
        private void AddDataManagerACLAndConditions(List<string>readAccess, List<string>writeAccess, List<string> acl, List<string> conditions, string projectJoin)
        {
            // Datamanager
            if (_currentUser.IsDataManager)
            {
                acl.Add($"SELECT 'DataManager' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");                
                // The first row has NULL department and project, so it satisfies only the plain
                // scope condition. SQL equality with NULL is never true, so only these matrix rows
                // can pass the department and project predicates.
                acl.Add($"SELECT 'DataManager' AS Scope, NULL AS UserID, dac.DepartmentID, dac.ProjectID, 'Write' AS AccessType FROM RLS_RoleAccessMatrix dac WHERE dac.Role = '{UserRole.DATA_MANAGER}' AND dac.UserID = @RlsUserID");

                if (readAccess.Contains("All") || readAccess.Contains("DataManager") || writeAccess.Contains("DataManager"))
                {
                    conditions.Add($"acl.Scope = 'DataManager'");
                }
                if (readAccess.Contains("Department")  || writeAccess.Contains("Department"))
                {
                   conditions.Add($"acl.Scope = 'DataManager' AND acl.DepartmentID = ent.DepartmentID");
                }
                if (readAccess.Contains("Project") || writeAccess.Contains("Project"))
                {
                    conditions.Add($"acl.Scope = 'DataManager' AND {projectJoin}");
                }
            }
        }

        private void AddCustomRules()
        {
            var table = _view as Datamodel.Table;
            // Associated tables drop their base rules and inherit those of the table named by the
            // first master-ID column that has a foreign key.
            if (table != null && table.TableCategory == "Associated")
            {
                // Table-Associated
                _acl.Clear();
                _conditions.Clear();

                var masterRef = table.Columns.FirstOrDefault(c => c.IsMasterID && !String.IsNullOrEmpty(c.ForeignKeyTo));
                if (masterRef != null)
                {
                    var refTable = _model.FindTable(masterRef.ForeignKeyTo);
                    var (acl, conditions) = GenerateACLAndConditions(refTable);
                    _acl.AddRange(acl);
                    // The plain text replace rewrites every ent. occurrence, including inside the
                    // project subquery, so all predicates test the master row via ref.
                    _conditions.AddRange(conditions.Select(j => j.Replace("ent.", "ref.")).ToList()); // reference-based conditions (join must be added later)
                    _refJoin = $"LEFT JOIN {refTable.FullName} ref ON ref.ID = ent.{masterRef.Name}";
                }
                else
                {
                    // Without a master reference, every user gets read access.
                    _acl.Add($"SELECT 'All' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                    _conditions.Add($"acl.Scope = 'All'");
                }
            }

            // Custom rules per entity
            if (_view.FullName == "Core_Template")
            {
                // These template rules are appended to the base ones; visibility depends on each
                // template's AccessScope column, and the Department and Project variants also
                // accept DataManager rows.
                _acl.Add($"SELECT 'User' AS Scope, @RlsUserID AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");
                _conditions.Add($"acl.Scope = 'User' AND ent.UserID = acl.UserID");
              
                _acl.Add($"SELECT 'All' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                _conditions.Add($"ent.AccessScope = 'All' AND (acl.Scope = 'All' OR acl.Scope = '{UserRole.DATA_MANAGER}')");

                _acl.Add($"SELECT 'Department' AS Scope, NULL AS UserID, @RlsDeptID AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                _acl.Add($"SELECT 'Department' AS Scope, NULL AS UserID, dac.DepartmentID, NULL AS ProjectID, 'Read' AS AccessType FROM RLS_DeptAccessMatrix dac WHERE dac.UserID = @RlsUserID");
                _conditions.Add($"ent.AccessScope = 'Department' AND (acl.Scope = 'Department' OR acl.Scope = 'DataManager') AND (ent.DepartmentID = acl.DepartmentID OR EXISTS(SELECT * FROM Core_Template_Department td WHERE td.TemplateID = ent.ID AND td.DepartmentID = acl.DepartmentID))");

                _acl.Add($"SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, 'Read' AS AccessType FROM RLS_ProjectAccessMatrix pac WHERE pac.UserID = @RlsUserID");
                _conditions.Add($"ent.AccessScope = 'Project' AND (acl.Scope = 'Project' OR acl.Scope = 'DataManager') AND EXISTS(SELECT * FROM Core_Template_Project p WHERE p.EntityID = ent.ID AND p.ProjectID = acl.ProjectID)");
            }
            else if (_view.FullName == "MD_Project")
            {
                // Rows with matrix access Admin are writable and all other granted projects are
                // readable; the condition matches the project row itself through ent.ID.
                _acl.Add($"SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, 'Write' FROM RLS_ProjectAccessMatrix pac WHERE pac.UserID = @RlsUserID AND pac.AccessType = 'Admin'");
                _acl.Add($"SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, 'Read' FROM RLS_ProjectAccessMatrix pac WHERE pac.UserID = @RlsUserID");
                _acl.Add($"SELECT 'Project' AS Scope, NULL AS UserID, NULL AS DepartmentID, pac.ProjectID AS ProjectID, 'Read' FROM RLS_ProjectAccessMatrix pac WHERE pac.DepartmentID = @RlsDeptID");
                _conditions.Add($"acl.Scope = 'Project' AND ent.ID = acl.ProjectID");
            }
            else if (_view.FullName == "MD_Department" && !_currentUser.IsAdmin)
            {
                // Admins do not access all departments otherwise they can edit templates and other departments
                _conditions.Clear(); // remove any admin/datamanager
                // Only the conditions are cleared, and the ACL rows stay; DataManager rows match
                // only for the department they name.
                _conditions.Add($"acl.Scope = 'All'");
                _conditions.Add($"acl.Scope = 'DataManager' AND ent.ID = acl.DepartmentID");
            }
            else if (_view.FullName == "WFM_Step")
            {
                // Steps inherit the rules of the Experiment table and are evaluated on their
                // experiment through ExperimentID.
                var (acl, conditions) = GenerateACLAndConditions(_model.FindTable("Experiment"));
                _acl.AddRange(acl);
                _conditions.AddRange(conditions.Select(j => j.Replace("ent.", "ref.")).ToList()); // reference-based conditions (join must be added later)
                _refJoin = "LEFT JOIN WFM_Experiment ref ON ref.ID = ent.ExperimentID";
            }
            else if (_view.FullName == "Core_Note")
            {
                // Appends a constant Note scope whose condition matches without any entity test,
                // so every user can read notes.
                _acl.Add($"SELECT 'Note' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                _conditions.Add($"acl.Scope = 'Note'");
            }
            else if (_view.FullName == "Core_File")
            {
                // Both lists are replaced, so files become readable by every user regardless of
                // other scopes.
                _acl.Clear();
                _conditions.Clear();
                _acl.Add($"SELECT 'File' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Read' AS AccessType");
                _conditions.Add($"acl.Scope = 'File'");
            }
            else if (table != null && table.TableCategory == "ResultEntity")
            {
                // ResultEntities informally share conditions with their ResultSets
                var (acl, conditions) = GenerateACLAndConditions(_model.FindTable("ResultSet"));
                _acl.AddRange(acl);
                // The ResultEntity's own ACL rows are kept and the ResultSet rows are appended,
                // but its conditions are fully replaced. The inner JOIN here excludes entities
                // with no matching result set.
                _conditions.Clear();
                _conditions.AddRange(conditions.Select(j => j.Replace("ent.", "ref.")).ToList());
                _refJoin = "JOIN Assay_ResultSet ref ON ref.ID = ent.ResultSetID";
            }
            else if (_view.FullName == "WFM_Request")
            {
                // RIS view requests must be associated with the entry user's Department!
                _conditions.Add($"acl.Scope = 'Department' AND ref.DepartmentID = @RlsDeptID");
                // ref is the recipient user here, and the added condition compares that user's
                // department with the caller's.
                _refJoin = "LEFT JOIN MD_User ref ON ref.ID = ent.RecipientID";
            }

            // Runs after every entity branch, including those that cleared the lists, so admins
            // keep write access on the listed views.
            if (_currentUser.IsAdmin && _adminWritable.Contains(_view.Name))
            {
                _acl.Add($"SELECT 'Admin' AS Scope, NULL AS UserID, NULL AS DepartmentID, NULL AS ProjectID, 'Write' AS AccessType");
                _conditions.Add($"acl.Scope = 'Admin'");
            }
        }
    }
}
