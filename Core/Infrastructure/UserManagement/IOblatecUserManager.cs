using System.Collections.Generic;
using Oblatec.Core.DataAccess;

namespace Oblatec.Core.Infrastructure.UserManagement
{
    /// <summary>
    /// A cached user directory: look users up by ID, email, alias or phone, create and update them.
    /// </summary>
    public interface IOblatecUserManager
    {
        User Find(string userIDOrEmailOrPhoneOrAlias);
        User Create(User user);
        User Update(User updatedUser);
        User BootstrapAdmin(string email);
        void Refresh(string userId);
        void Refresh(IEnumerable<string> userIds);
    }
}
