using System.Linq;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess
{
    /// <summary>
    /// Entity Framework context on the tables the datamodel creates: users, departments, access
    /// matrices and files, plus the AspNet* tables for sign-in.
    /// </summary>
    public class OblatecDBContext : IdentityDbContext<IdentityUser>
    {
        private readonly ICurrentUserAccessor _currentUserAccessor;

        public OblatecDBContext(DbContextOptions<OblatecDBContext> options, ICurrentUserAccessor currentUserAccessor) : base(options)
        {
            _currentUserAccessor = currentUserAccessor;
        }

        public new DbSet<User> Users { get; set; }
        public DbSet<Department> Departments { get; set; }
        public DbSet<DeptAccessMatrix> DeptAccessMatrix { get; set; }
        public DbSet<RoleAccessMatrix> RoleAccessMatrix { get; set; }
        public DbSet<ProjectAccessMatrix> ProjectAccessMatrix { get; set; }
        public DbSet<File> Files { get; set; }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            ToAuditedTable(builder.Entity<User>(), "MD_User").HasKey(u => u.ID);
            ToAuditedTable(builder.Entity<Department>(), "MD_Department").HasKey(d => d.ID);
            ToAuditedTable(builder.Entity<DeptAccessMatrix>(), "RLS_DeptAccessMatrix");
            ToAuditedTable(builder.Entity<RoleAccessMatrix>(), "RLS_RoleAccessMatrix");
            ToAuditedTable(builder.Entity<ProjectAccessMatrix>(), "RLS_ProjectAccessMatrix");
            ToAuditedTable(builder.Entity<File>(), "Core_File").HasKey(f => f.ID);
        }

        /// <summary>
        /// These tables carry the datamodel's audit triggers; declared, SQL Server saves without an
        /// OUTPUT clause, which it refuses on tables with triggers.
        /// </summary>
        private static EntityTypeBuilder<T> ToAuditedTable<T>(EntityTypeBuilder<T> entity, string table) where T : class =>
            entity.ToTable(table, t =>
            {
                t.HasTrigger(table + "_Insert");
                t.HasTrigger(table + "_Update");
            });

        /// <summary>
        /// Stamps the shared columns the way the save service does: who and when, a default name,
        /// and a raised version on update.
        /// </summary>
        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            var by = _currentUserAccessor?.CurrentUser?.ID ?? "[N/A]";
            foreach (var entry in ChangeTracker.Entries<SharedColumns>().Where(e => e.State == EntityState.Added || e.State == EntityState.Modified))
            {
                var row = entry.Entity;
                if (entry.State == EntityState.Added)
                {
                    row.CreatedBy ??= by;
                    if (row is PrimaryEntity p) p.Name ??= p.ID;
                }
                else
                {
                    row.Version++;
                }
                row.ModifiedBy = entry.State == EntityState.Added ? row.CreatedBy : by;
                row.ModifiedUtc = Now.Utc;
                row.ModifiedDate = Now.Date;
            }
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }
    }
}
