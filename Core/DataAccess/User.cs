using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Oblatec.Core.DataAccess
{
    /// <summary>MD_User.</summary>
    public class User : PrimaryEntity
    {
        public const string TYPE_CUSTOMER = "Customer";
        public const string BOOTSTRAP_USER_ID = "ADMIN";

        public string Email { get; set; }
        public string Alias { get; set; }
        public string Phone { get; set; }
        public string CustomerID { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsActive { get; set; }

        [NotMapped] public List<RoleAccessMatrix> RoleAccessMatrix { get; set; } = new List<RoleAccessMatrix>();
        [NotMapped] public List<DeptAccessMatrix> DeptAccessMatrix { get; set; } = new List<DeptAccessMatrix>();
        [NotMapped] public List<ProjectAccessMatrix> ProjectAccessMatrix { get; set; } = new List<ProjectAccessMatrix>();
        /// <summary>The user's own department and those granted through DeptAccessMatrix.</summary>
        [NotMapped] public List<string> DepartmentIDs { get; private set; } = new List<string>();
        /// <summary>Projects granted to the user directly or through a department.</summary>
        [NotMapped] public List<string> ProjectIDs { get; private set; } = new List<string>();

        /// <summary>Derives the department and project lists from the loaded access matrices.</summary>
        public void RefreshProperties()
        {
            DepartmentIDs = new[] { DepartmentID }.Concat(DeptAccessMatrix.Select(d => d.DepartmentID))
                .Where(d => !string.IsNullOrEmpty(d)).Distinct().ToList();
            ProjectIDs = ProjectAccessMatrix.Select(p => p.ProjectID).Distinct().ToList();
        }
    }

    /// <summary>MD_Department.</summary>
    public class Department : PrimaryEntity
    {
    }

    /// <summary>RLS_DeptAccessMatrix: extra departments a user may access.</summary>
    public class DeptAccessMatrix : AssociatedRecord
    {
        public string UserID { get; set; }
        public string DepartmentID { get; set; }
        public string AccessType { get; set; }
    }

    /// <summary>RLS_RoleAccessMatrix: roles such as DataManager, optionally per department or project.</summary>
    public class RoleAccessMatrix : AssociatedRecord
    {
        public string UserID { get; set; }
        public string Role { get; set; }
        public string DepartmentID { get; set; }
        public string ProjectID { get; set; }
    }

    /// <summary>RLS_ProjectAccessMatrix: Read, Write or Admin access to a project for a user or a department.</summary>
    public class ProjectAccessMatrix : AssociatedRecord
    {
        public string ProjectID { get; set; }
        public string UserID { get; set; }
        public string DepartmentID { get; set; }
        public string AccessType { get; set; }
    }

    /// <summary>Core_File, with its content while it is handed to the storage provider.</summary>
    public class File : PrimaryEntity
    {
        public string SubjectClass { get; set; }
        public string SubjectID { get; set; }
        public string MediaType { get; set; }
        public long? Size { get; set; }
        public string Position { get; set; }
        public string ResultSetID { get; set; }
        public string SymlinkID { get; set; }
        [NotMapped] public byte[] Content { get; set; }
    }
}
