/*
 * Resolves the signed-in user of the current HTTP request into a CurrentUser. It looks the user up
 * in the user directory by the email claim, falling back to the identity name. The result is
 * stored in HttpContext.Items under the CurrentUser type, so later reads in the same request skip
 * the lookup. The authenticator key is fetched from ASP.NET Core Identity only when it is first
 * read.
 */
using System;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.Infrastructure.UserManagement;

namespace Oblatec.Core.Infrastructure
{
    /// <summary>
    /// The user signed in to the current request: the e-mail of the sign-in maps to the MD_User
    /// row, whose access matrices give the roles. Null outside a request, without a sign-in, or
    /// when no MD_User row has that e-mail. Built once per request.
    /// </summary>
    public class HttpCurrentUserAccessor : ICurrentUserAccessor
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public HttpCurrentUserAccessor(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public CurrentUser CurrentUser
        {
            get
            {
                var context = _httpContextAccessor.HttpContext;
                // An unauthenticated request returns null before the per-request cache is
                // consulted.
                if (context?.User.Identity?.IsAuthenticated != true)
                    return null;
                if (context.Items.TryGetValue(typeof(CurrentUser), out var cached))
                    return (CurrentUser)cached;

                var email = context.User.FindFirstValue(ClaimTypes.Email) ?? context.User.Identity.Name;
                var user = context.RequestServices.GetRequiredService<IOblatecUserManager>().Find(email);
                CurrentUser currentUser = null;
                // An inactive user is treated like an unknown one and yields null.
                if (user != null && user.IsActive)
                {
                    currentUser = new CurrentUser
                    {
                        ID = user.ID,
                        DepartmentID = user.DepartmentID,
                        IsAdmin = user.IsAdmin,
                        Roles = user.RoleAccessMatrix.ToList(),
                        AuthenticatorKey = new Lazy<string>(() =>
                        {
                            // The lambda captures this request's context and services, and the
                            // asynchronous Identity calls are waited on synchronously.
                            var userManager = context.RequestServices.GetRequiredService<UserManager<IdentityUser>>();
                            var identityUser = userManager.GetUserAsync(context.User).GetAwaiter().GetResult();
                            return identityUser == null ? null : userManager.GetAuthenticatorKeyAsync(identityUser).GetAwaiter().GetResult();
                        })
                    };
                }
                // Null is cached too, so a missing or inactive user is looked up only once per
                // request.
                context.Items[typeof(CurrentUser)] = currentUser;
                return currentUser;
            }
        }
    }
}
