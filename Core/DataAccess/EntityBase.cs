using System;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess
{
    public interface IEntityWithID
    {
        string ID { get; set; }
    }

    public interface IVersioned
    {
        int Version { get; set; }
    }

    public interface IEntity
    {
        DateTime CreatedUtc { get; set; }
        string CreatedBy { get; set; }
        DateTime ModifiedUtc { get; set; }
        string ModifiedBy { get; set; }
    }

    public interface ILifecycled
    {
        string Status { get; set; }
    }

    public interface IDiscriminated
    {
        string Type { get; set; }
    }

    /// <summary>The Log_AuditEvent row; its Report is the comment shown in the audit trail.</summary>
    public class LogAuditEvent
    {
        public string Report { get; set; }
    }

    /// <summary>
    /// The shared columns of an updateable table (Datamodel.Table.CreateSharedColumns), for the
    /// tables that Entity Framework maps.
    /// </summary>
    public abstract class SharedColumns : IEntity, IVersioned
    {
        public int SortIndex { get; set; }
        public DateTime CreatedDate { get; set; } = Now.Date;
        public DateTime CreatedUtc { get; set; } = Now.Utc;
        public string CreatedBy { get; set; }
        public int Version { get; set; }
        public DateTime ModifiedDate { get; set; } = Now.Date;
        public DateTime ModifiedUtc { get; set; } = Now.Utc;
        public string ModifiedBy { get; set; }
    }

    /// <summary>Shared columns of an Associated table: a numeric identity ID.</summary>
    public abstract class AssociatedRecord : SharedColumns
    {
        public long ID { get; set; }
    }

    /// <summary>Shared columns of a PrimaryEntity table.</summary>
    public abstract class PrimaryEntity : SharedColumns, IEntityWithID, ILifecycled, IDiscriminated
    {
        public string ID { get; set; }
        public string Status { get; set; } = "Initial";
        public string Name { get; set; }
        public string DepartmentID { get; set; }
        public string Type { get; set; } = "Other";
        public string ExternalURI { get; set; }
        public string ExternalID { get; set; }
        public string ExternalSystem { get; set; }
    }
}
