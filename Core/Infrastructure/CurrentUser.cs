using System;
using System.Collections.Generic;
using System.Linq;
using Oblatec.Core.DataAccess;

namespace Oblatec.Core.Infrastructure
{
    /// <summary>
    /// Gives the signed-in user of the current request to the data layer; null when there is none.
    /// </summary>
    public interface ICurrentUserAccessor
    {
        CurrentUser CurrentUser { get; }
    }

    /// <summary>
    /// A snapshot of the signed-in user that feeds the RLS parameters (@RlsUserID, @RlsDeptID) and
    /// the admin and data-manager shortcuts.
    /// </summary>
    public class CurrentUser
    {
        public string ID { get; set; }
        public string DepartmentID { get; set; }
        public bool IsAdmin { get; set; }
        public List<RoleAccessMatrix> Roles { get; set; } = new List<RoleAccessMatrix>();
        public bool IsDataManager => Roles.Any(r => r.Role == UserRole.DATA_MANAGER);
        /// <summary>The user's authenticator (TOTP) key as ASP.NET Core Identity keeps it, read when first asked for.</summary>
        public Lazy<string> AuthenticatorKey { get; set; }
    }

    public static class UserRole
    {
        /// <summary>Must equal the 'DataManager' scope literal that RlsBuilder writes into SQL.</summary>
        public const string DATA_MANAGER = "DataManager";
    }
}
