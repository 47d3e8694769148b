/*
 * Looks up, creates and updates users, keeping every user it finds in a single in-memory list
 * under a fixed cache key. Find checks that list first. On a miss it scans the users table, loads
 * the user's role, department and project access rows, and adds the user to the list. Create and
 * Update write through a new database context. Update then evicts the cached entry with Refresh,
 * and both methods return the stored record through Find. Departments named on a user are created
 * on demand, using the department ID as the name.
 */
using Microsoft.Extensions.Caching.Memory;
using Oblatec.Core.DataAccess;
using Oblatec.Core.DataAccess.Managers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatec.Core.Infrastructure.UserManagement
{
    public class OblatecUserManager : IOblatecUserManager
    {
        private static string CACHE_KEY = "CACHE_KEY";
        private readonly IMemoryCache _cache;
        private readonly IDataAccessManager _dam;
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public OblatecUserManager(IMemoryCache memoryCache, IDataAccessManager dam, ICurrentUserAccessor currentUserAccessor)
        {
            _cache = memoryCache;
            _dam = dam;
            _currentUserAccessor = currentUserAccessor;
        }

        /// <summary>
        /// Creates and caches an empty list on first use; later calls return that same list object,
        /// so every lock in this class guards one shared list.
        /// </summary>
        private List<User> GetCachedList() {
            if (!_cache.TryGetValue(CACHE_KEY, out List<User> cachedList)) {
                cachedList = new List<User>();
                _cache.Set(CACHE_KEY, cachedList);
            }
            return cachedList;
        }

        /// <summary>
        /// Returns a detached user object contains
        ///     3 types of roles: direct, department, and project   
        ///     can provide both list of project IDs and Departments
        /// </summary>
        public User Find(string userIDOrEmailOrPhoneOrAlias) {
            // Blank or null input returns null at once, so callers can pass optional fields such
            // as a missing alias without a match.
            if (string.IsNullOrWhiteSpace(userIDOrEmailOrPhoneOrAlias))
                return null;

            // ID and email are compared from the user's side; alias and phone are compared from
            // the query's side, so a user whose alias or phone is null simply does not match.
            string query = userIDOrEmailOrPhoneOrAlias;
            var cachedList = GetCachedList();
            User cachedUser;
            // The cached list is shared by all requests, so it is read and changed under its lock.
            lock (cachedList)
                cachedUser = cachedList.FirstOrDefault(u => 
                                                    u.ID.Equals(query, StringComparison.InvariantCultureIgnoreCase)
                                                    || u.Email.Equals(query, StringComparison.InvariantCultureIgnoreCase)
                                                    || query.Equals(u.Alias, StringComparison.InvariantCultureIgnoreCase)
                                                    || query.Equals(u.Phone, StringComparison.InvariantCultureIgnoreCase));
            // If not hit in cache, query DB
            if (cachedUser == null)
            {
                using (var db = _dam.CreateEFContext())
                {
                    // AsEnumerable loads the users into memory so that the case-insensitive
                    // comparisons run in C# instead of being translated to SQL.
                    cachedUser = db.Users.AsEnumerable().FirstOrDefault(u =>
                                                    u.ID.Equals(query, StringComparison.InvariantCultureIgnoreCase)
                                                    || u.Email.Equals(query, StringComparison.InvariantCultureIgnoreCase)
                                                    || query.Equals(u.Alias, StringComparison.InvariantCultureIgnoreCase)
                                                    || query.Equals(u.Phone, StringComparison.InvariantCultureIgnoreCase));
                    // If exists, cache it
                    if (cachedUser != null)
                    {
                        // Access rows are attached before the user is cached, so the cached user
                        // carries them until Refresh evicts it.
                        RefreshProperties(cachedUser, db);
                        lock (cachedList)
                            cachedList.Add(cachedUser);
                    }
                }
            }
            return cachedUser;
        }

        // Users are added when administrator invite new emails
        public User Create(User user)
        {
            // Each of ID, email and alias is checked against all four lookup fields, so an ID
            // equal to another user's alias or phone is rejected too.
            if (Find(user.ID) != null || (Find(user.Email) != null) || (Find(user.Alias) != null)) {
                throw new UserMessageException(ErrorCode.E00007, "ID, email or alias already in use.");
            }

            using (var db = _dam.CreateEFContext())
            {
                // A customer ID forces the customer type with no department and no admin rights,
                // whatever values were passed in.
                if (!string.IsNullOrEmpty(user.CustomerID))
                {
                    user.Type = User.TYPE_CUSTOMER;
                    user.DepartmentID = null;
                    user.IsAdmin = false;
                }
                // IDs and department IDs are stored upper-case and aliases and emails lower-case;
                // Update looks up the row by the upper-cased ID.
                user.ID = user.ID.ToUpperInvariant();
                user.Alias = user.Alias?.ToLowerInvariant();
                user.DepartmentID = user.DepartmentID?.ToUpperInvariant();
                user.Email = user.Email.ToLowerInvariant();
                user.Status = "Completed";
                db.Users.Add(user);

                CreateDepartmentIfNotExists(db, user.DepartmentID);

                db.SaveChanges();
            }

            // Reads the user back through Find, which misses the cache for a new user and loads
            // the access rows from the database.
            return Find(user.ID);
        }

        public User Update(User updatedUser)
        {
            var oldUser = Find(updatedUser.ID);
            var oldUserWithEmail = Find(updatedUser.Email);

            // An email held by a different user is refused; matching the user's own record is
            // allowed. Aliases are checked the same way below.
            if (!string.IsNullOrEmpty(updatedUser.Email) && oldUserWithEmail != null && oldUser.ID != oldUserWithEmail.ID) {
                throw new UserMessageException(ErrorCode.E00008, "The email is already used by an existing user.");
            }

            var oldUserWithAlias = Find(updatedUser.Alias);

            if (!string.IsNullOrEmpty(updatedUser.Alias) && oldUserWithAlias != null && oldUser.ID != oldUserWithAlias.ID) {
                throw new UserMessageException(ErrorCode.E00014, "The alias is already used by an existing user.");
            }

            var currentUser = _currentUserAccessor.CurrentUser;

            using (var db = _dam.CreateEFContext())
            {
                var user = db.Users.First(x => x.ID == updatedUser.ID.ToUpperInvariant());

                user.Name = updatedUser.Name;
                user.Phone = updatedUser.Phone;

                if (!string.IsNullOrEmpty(updatedUser.Email))
                    user.Email = updatedUser.Email.ToLowerInvariant();

                if (!string.IsNullOrEmpty(updatedUser.Alias))
                    user.Alias = updatedUser.Alias.ToLowerInvariant();

                // The customer ID changes only for a user who already has one, and an empty value
                // leaves it unchanged.
                if (!string.IsNullOrEmpty(user.CustomerID) && !string.IsNullOrEmpty(updatedUser.CustomerID)) {
                    user.CustomerID = updatedUser.CustomerID;
                }
                // Only admin can update the isAdmin and isActive values
                // admin can not deactivate or lift the admin status of himself
                if (currentUser.IsAdmin) {
                    bool isAdmin = updatedUser.IsAdmin;
                    bool isActive = updatedUser.IsActive;
                    // An admin who edits their own record always stays active and admin, whatever
                    // values were sent.
                    if (user.ID == currentUser.ID) {
                        isActive = isAdmin = true;
                    }

                    user.IsAdmin = isAdmin;
                    user.IsActive = isActive;

                    // Only admin can change department of a user
                    if (!string.IsNullOrEmpty(updatedUser.DepartmentID) && user.DepartmentID != updatedUser.DepartmentID.ToUpperInvariant()) {

                        // Remove access to the old department
                        var oldDepartmentAccess = db.DeptAccessMatrix.Where(x => x.UserID == user.ID && x.DepartmentID == user.DepartmentID);
                        // RemoveRange evaluates the query here, while user.DepartmentID still
                        // holds the old department, so the old department's rows are the ones
                        // deleted.
                        db.RemoveRange(oldDepartmentAccess);
                        db.SaveChanges();

                        user.DepartmentID = updatedUser.DepartmentID.ToUpperInvariant();

                        CreateDepartmentIfNotExists(db, user.DepartmentID);
                    }
                }

                db.Users.Update(user);
                db.SaveChanges();
                // Evicts the cached copy so that Find below reloads the user and its access rows.
                Refresh(updatedUser.ID);
            }

            return Find(updatedUser.ID);
        }

        private void CreateDepartmentIfNotExists(OblatecDBContext db, string departmentID)
        {
            if (string.IsNullOrEmpty(departmentID))
                return;

            // A missing department is added to the context; it is saved by the caller's next
            // SaveChanges.
            var department = db.Departments.FirstOrDefault(x => x.ID == departmentID);
            if (department == null)
                db.Departments.Add(new Department {ID = departmentID, Name = departmentID, Status = "Completed"});
        }

        public User BootstrapAdmin(string email) {
            using (var db = _dam.CreateEFContext()) {
                // Bootstrapping runs only while the users table is empty; any existing user blocks
                // it.
                if (db.Users.Any()) {
                    throw new UserMessageException("Bootstrapping has been done.");
                }
            }

            string userID = User.BOOTSTRAP_USER_ID;
            if (string.IsNullOrEmpty(email))
                email = "support@labvendor.example";

            // Goes through Create, so the usual normalising and uniqueness checks apply to the
            // bootstrap admin as well.
            return Create(new User {
                ID = userID,
                Type = "User",
                Email = email,
                Name = userID,
                IsActive = true,
                IsAdmin = true
            });
        }

        public void Refresh(string userId) {
            Refresh(new List<string> { userId });
        }
        /// <summary>
        /// An ID that is not cached finds null, and List.Remove(null) returns false, so unknown IDs
        /// are ignored.
        /// </summary>
        public void Refresh(IEnumerable<string> userIds) {
            var cached = GetCachedList();
            lock (cached) {
                foreach (var userId in userIds) {
                    var cachedUser = cached.FirstOrDefault(u => u.ID.Equals(userId, StringComparison.InvariantCultureIgnoreCase));
                    cached.Remove(cachedUser);
                }
            }
        }
        private void RefreshProperties(User user, OblatecDBContext db) {
            // Find all access matrix of the specified user
            user.RoleAccessMatrix = db.RoleAccessMatrix.Where(r => r.UserID == user.ID).ToList();
            user.DeptAccessMatrix = db.DeptAccessMatrix.Where(r => r.UserID == user.ID).ToList();
            // Project access covers the user's own rows, rows for the user's department, and rows
            // for any department in the user's department access; the whole table is loaded into
            // memory to test this.
            user.ProjectAccessMatrix = db.ProjectAccessMatrix.AsEnumerable().Where(r => r.UserID == user.ID || (r.DepartmentID != null && r.DepartmentID == user.DepartmentID) || user.DeptAccessMatrix.Any(d => d.DepartmentID == r.DepartmentID)).ToList();

            user.RefreshProperties();
        }
    }
}
