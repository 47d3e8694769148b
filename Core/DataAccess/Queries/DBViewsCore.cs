/*
 * Builds the SQL text behind the Core and Audit database views. Fixed views are plain string
 * constants. Some are DROP/CREATE scripts split by a SQL_STATEMENT_SEPARATOR marker line; others
 * are blocks headed by GROUP, VIEW and Read lines followed by a SELECT. EntityIndex and AuditTrail
 * generate their SELECTs from the Datamodel: one branch per qualifying table, joined with UNION.
 * AddColumn gives every branch the same column list by using a fallback column or a NULL literal
 * when a table lacks a column. The instance URIBase from the settings is pasted into the SQL as a
 * string literal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatec.Core.DataAccess.Model;
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Queries
{
    /// <summary>
    /// Holds view definitions only; it has no state, and every member is a constant or a static
    /// method that returns text.
    /// </summary>
    public class DBViewsCore
    {
        /// <summary>
        /// A two-statement script: the DROP must run before the CREATE, and the separator marker
        /// splits the statements. The view exposes the ID, UserID, DepartmentID, Name and
        /// Description columns of PnS_Sample unchanged.
        /// </summary>
        public const string TestRlsDepartment = @"
DROP VIEW IF EXISTS Test_D_TestRlsSamples
SQL_STATEMENT_SEPARATOR

CREATE VIEW Test_D_TestRlsSamples AS
SELECT ID, UserID, DepartmentID, Name, Description
FROM PnS_Sample

SQL_STATEMENT_SEPARATOR
";
        /// <summary>
        /// Matches collection items to Core_V_Entity on both EClass and ID, because an entity is
        /// identified by the pair and not by ID alone. CollectionID and SortIndex are passed
        /// through so callers can filter by collection and keep item order.
        /// </summary>
        public const string CollectionContent = @"
DROP VIEW IF EXISTS Core_D_CollectionContent
SQL_STATEMENT_SEPARATOR

CREATE VIEW Core_D_CollectionContent AS
SELECT i.CollectionID, i.SortIndex, e.ID, e.Name, e.EClass, e.Type, e.Status, e.UserID, e.DepartmentID
FROM Core_CollItem AS i
JOIN Core_V_Entity AS e ON e.EClass = i.EntityClass AND e.ID = i.EntityID

SQL_STATEMENT_SEPARATOR
";
        /// <summary>
        /// The header declares the Core group's Entity view with Read access All. One SELECT is
        /// then added for each table flagged IsInEntityIndex. If no table is flagged, the result is
        /// only the header and a blank line. For a URIBase of "x" and a table named Sample, a
        /// branch starts "SELECT 'x:' + ID AS URI, ID, 'Sample' AS EClass, CreatedDate, CreatedBy,
        /// ".
        /// </summary>
        public static string EntityIndex(Datamodel model, OblatecSettings settings)
        {
            var sb = new StringBuilder();

            sb.AppendLine(@"
GROUP: Core
    VIEW: Entity
    Read: All
");
            var selects = new List<string>();
            foreach (var t in model.Tables.Where(x => x.IsInEntityIndex))
            {
                // ID, CreatedDate, CreatedBy and UserID are written unconditionally, so every
                // indexed table must have these columns. Column order must stay the same in every
                // branch because UNION matches columns by position.
                var select = new StringBuilder($"SELECT '{settings.Instance.URIBase}:' + ID AS URI, ID, '{t.Name}' AS EClass, CreatedDate, CreatedBy, ");
                // Tables without ModifiedDate or ModifiedBy report their creation values instead,
                // so these columns are never NULL merely because a table was never modified.
                select.Append(AddColumn(t, "ModifiedDate", "CreatedDate"));
                select.Append(AddColumn(t, "ModifiedBy", "CreatedBy"));
                // Each fragment from AddColumn ends in ", ", which is why UserID is appended last
                // without a trailing comma.
                select.Append(AddColumn(t, "Name"));
                select.Append(AddColumn(t, "ExternalURI"));
                select.Append(AddColumn(t, "ExternalID"));
                select.Append(AddColumn(t, "Type"));
                select.Append(AddColumn(t, "Status"));
                select.Append(AddColumn(t, "Description"));
                select.Append(AddColumn(t, "DepartmentID"));
                // The FROM clause uses the table's FullName, while the EClass literal uses its
                // Name.
                select.Append($"UserID FROM {t.FullName}");

                selects.Add(select.ToString());
            }

            // UNION rather than UNION ALL removes duplicate rows across branches.
            sb.AppendLine(string.Join(" UNION ", selects));
            return sb.ToString();
        }

        /// <summary>
        /// Returns one select-list fragment ending in ", ". It tries columnName first, then
        /// fallBackColumnName, and otherwise emits a NULL literal. For example, AddColumn(t,
        /// "ModifiedUtc", "CreatedUtc", "Utc", "e") on a table that has only CreatedUtc returns
        /// "e.CreatedUtc AS Utc, ". On a table with neither column it returns "NULL AS Utc, ",
        /// which carries no prefix.
        /// </summary>
        private static string AddColumn(Datamodel.Table table, string columnName,
            string fallBackColumnName = null, string alias = null, string prefix = null)
        {
            // A null prefix leaves the column unqualified; otherwise the prefix becomes a table
            // alias followed by a dot.
            prefix = prefix == null ? "" : prefix + ".";
            // The alias defaults to the primary column name even when the fallback column is
            // chosen, so output column names stay identical across UNION branches.
            if (alias == null) alias = columnName;

            // Column names are compared with string equality, which is case-sensitive.
            if (table.Columns.Any(x => x.Name == columnName))
            {
                return prefix + columnName + " AS " + alias + ", ";
            }
            else if (fallBackColumnName != null && table.Columns.Any(x => x.Name == fallBackColumnName))
            {
                return prefix + fallBackColumnName + " AS " + alias + ", ";
            }
            else
            {
                return "NULL AS " + alias + ", ";
            }
        }

        /// <summary>
        /// Builds the Core EntityAttribute view as name/value pairs. Every branch yields URI, ID,
        /// EntityClass, Name and Value, with the attribute name written as a literal. Barcodes come
        /// straight from each table. A cell clone's name is attached to the sample, to the sample's
        /// origin step, to that step's experiment, and to every step that takes the sample as
        /// input, so one clone name produces several rows.
        /// </summary>
        public static string EntityAttribute(OblatecSettings settings)
        {
            return
$@"
GROUP: Core
    VIEW: EntityAttribute
    Read: All
-- Barcode to Sample
SELECT '{settings.Instance.URIBase}:' + smp.ID AS URI, smp.ID, 'Sample' AS EntityClass,
  'Barcode' AS Name, smp.Barcode AS Value
FROM PnS_Sample AS smp

-- Barcode to Plate
UNION 
SELECT '{settings.Instance.URIBase}:' + plate.ID AS URI, plate.ID, 'Plate' AS EntityClass,
  'Barcode' AS Name, plate.Barcode AS Value
FROM PnS_Plate AS plate

-- Barcode to Animal
UNION 
SELECT '{settings.Instance.URIBase}:' + e.ID AS URI, e.ID, 'Animal' AS EntityClass,
  'Barcode' AS Name, e.Barcode AS Value
FROM PnS_Animal AS e

-- Barcode to Instrument
UNION 
SELECT '{settings.Instance.URIBase}:' + e.ID AS URI, e.ID, 'Instrument' AS EntityClass,
  'Barcode' AS Name, e.Barcode AS Value
FROM PnS_Instrument AS e

-- Barcode to Instrument
UNION 
SELECT '{settings.Instance.URIBase}:' + e.ID AS URI, e.ID, 'StorageLocation' AS EntityClass,
  'Barcode' AS Name, e.Barcode AS Value
FROM PnS_Location AS e

-- CellCloneID to Sample
UNION 
SELECT '{settings.Instance.URIBase}:' + smp.ID AS URI, smp.ID, 'Sample' AS EntityClass,
  'CellCloneID' AS Name, smp.CellCloneID AS Value
FROM PnS_Sample AS smp

-- CellClone Name to Sample
UNION 
SELECT '{settings.Instance.URIBase}:' + smp.ID AS URI, smp.ID, 'Sample' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID

-- CellClone Name to Sample Origin Experiment
UNION 
SELECT '{settings.Instance.URIBase}:' + step.ExperimentID AS URI, step.ExperimentID AS ID, 'Experiment' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID
JOIN WFM_Step AS step ON step.ID = smp.OriginID

-- CellClone Name to Sample Origin Step
UNION 
SELECT '{settings.Instance.URIBase}:' + smp.OriginID AS URI, smp.OriginID AS ID, 'Step' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID

-- CellClone Name to Sample Use Step
UNION 
SELECT '{settings.Instance.URIBase}:' + si.StepID AS URI, si.StepID AS ID, 'Step' AS EntityClass,
  'CellCloneName' AS Name, cc.Name AS Value
FROM PnS_Sample AS smp
JOIN WFM_StepInput AS si ON si.EntityID = smp.ID AND si.EntityClass = 'Sample'
JOIN Bio_CellClone AS cc ON cc.ID = smp.CellCloneID

-- StudyNo to Experiment
UNION 
SELECT '{settings.Instance.URIBase}:' + e.ID AS URI, e.ID AS ID, 'Experiment' AS EntityClass,
  'StudyNo' AS Name, e.StudyNo AS Value
FROM WFM_Experiment AS e
-- CellClone =>
--    Experiment
--    Step
--    Plate
--    Plasmid
--    Compound
--    Sample
--    (XRef)
--    (Attribute Value)

-- Compound =>
--    Experiment
--    Step
--    Plate
--    Plasmid
--    Sample
--    Primer
--    (XRef)
--    (Attribute Value)
--    AbChains
";
        }

        /// <summary>
        /// Experiment audit view. Every branch maps audit rows to the shape ID, ExperimentID,
        /// Record, AuditID, Operation, Utc, UserID, Status, Version, Type, Comment. Rows in the
        /// Audit schema are joined to current dbo rows to find the owning experiment; branches that
        /// cannot resolve an ExperimentID are dropped by the IS NOT NULL conditions. Log_AuditEvent
        /// is LEFT JOINed on class, ID and version, so rows without a matching event keep a NULL
        /// Comment. Files are found three ways: attached to the experiment, attached to a result
        /// set, or through ResultSetID. Approval signatures have a NULL ID. Audit events also
        /// appear as their own rows, with Operation 'I'.
        /// </summary>
        public const string AuditTrailQuery = @"

GROUP: Audit
    VIEW: AuditExperiment
    Read: Admin,DataManager,All
SELECT
    e.ID,
    e.ID AS ExperimentID,
    'Experiment' AS Record,
    e.AuditID, e.AuditOp AS Operation, e.ModifiedUtc AS Utc, e.ModifiedBy AS UserID, e.Status, e.Version, e.Type,
    ae.Report AS Comment
FROM Audit.WFM_Experiment e
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Experiment' AND ae.SubjectID = e.ID AND ae.SubjectVersion = e.Version
/* FILES */
UNION
SELECT
    f.ID,
    e.ID AS ExperimentID,
    'File' AS Record,
    f.AuditID, f.AuditOp AS Operation, f.ModifiedUtc AS Utc, f.ModifiedBy AS UserID, f.Status, f.Version, f.Type,
    ae.Report AS Comment
FROM dbo.WFM_Experiment e
JOIN Audit.Core_File f ON f.SubjectClass = 'Experiment' AND f.SubjectID = e.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'File' AND ae.SubjectID = f.ID AND ae.SubjectVersion = f.Version
UNION
SELECT
    f.ID,
    s.ExperimentID,
    'File' AS Record,
    f.AuditID, f.AuditOp AS Operation, f.ModifiedUtc AS Utc, f.ModifiedBy AS UserID, f.Status, f.Version, f.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Core_File f ON f.SubjectClass = 'ResultSet' AND f.SubjectID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'File' AND ae.SubjectID = f.ID AND ae.SubjectVersion = f.Version
UNION
SELECT
    f.ID,
    s.ExperimentID,
    'File' AS Record,
    f.AuditID, f.AuditOp AS Operation, f.ModifiedUtc AS Utc, f.ModifiedBy AS UserID, f.Status, f.Version, f.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Core_File f ON f.ResultSetID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'File' AND ae.SubjectID = f.ID AND ae.SubjectVersion = f.Version
/* NOTES */
UNION
SELECT
    n.ID,
    e.ID AS ExperimentID,
    'Note' AS Record,
    n.AuditID, n.AuditOp AS Operation, n.ModifiedUtc AS Utc, n.ModifiedBy AS UserID, n.Status, n.Version, n.Type,
    ae.Report AS Comment
FROM dbo.WFM_Experiment e
JOIN Audit.Core_Note n ON n.SubjectClass = 'Experiment' AND n.SubjectID = e.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Note' AND ae.SubjectID = n.ID AND ae.SubjectVersion = n.Version
UNION
SELECT
    n.ID,
    s.ExperimentID,
    'Note' AS Record,
    n.AuditID, n.AuditOp AS Operation, n.ModifiedUtc AS Utc, n.ModifiedBy AS UserID, n.Status, n.Version, n.Type,
    ae.Report AS Comment
FROM dbo.WFM_Step s
JOIN Audit.Core_Note n ON n.SubjectClass = 'Step' AND n.SubjectID = s.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Note' AND ae.SubjectID = n.ID AND ae.SubjectVersion = n.Version
WHERE s.ExperimentID IS NOT NULL
UNION
SELECT
    n.ID,
    s.ExperimentID,
    'Note' AS Record,
    n.AuditID, n.AuditOp AS Operation, n.ModifiedUtc AS Utc, n.ModifiedBy AS UserID, n.Status, n.Version, n.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Core_Note n ON n.SubjectClass = 'ResultSet' AND n.SubjectID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Note' AND ae.SubjectID = n.ID AND ae.SubjectVersion = n.Version
/* STEPS */
UNION
SELECT
    s.ID,
    s.ExperimentID,
    'Step' AS Record,
    s.AuditID, s.AuditOp AS Operation, s.ModifiedUtc AS Utc, s.ModifiedBy AS UserID, s.Status, s.Version, s.Type,
    ae.Report AS Comment
FROM Audit.WFM_Step s 
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Step' AND ae.SubjectID = s.ID AND ae.SubjectVersion = s.Version
WHERE s.ExperimentID IS NOT NULL
/* SAMPLES */
UNION
SELECT
    sa.ID,
    s.ExperimentID,
    'Sample' AS Record,
    sa.AuditID, sa.AuditOp AS Operation, sa.ModifiedUtc AS Utc, sa.ModifiedBy AS UserID, sa.Status, sa.Version, sa.Type,
    ae.Report AS Comment
FROM Audit.PnS_Sample sa
JOIN dbo.WFM_Step s ON s.ID = sa.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Sample' AND ae.SubjectID = sa.ID AND ae.SubjectVersion = sa.Version
/* PLATES */
UNION
SELECT
    p.ID,
    s.ExperimentID,
    'Plate' AS Record,
    p.AuditID, p.AuditOp AS Operation, p.ModifiedUtc AS Utc, p.ModifiedBy AS UserID, p.Status, p.Version, p.Type,
    ae.Report AS Comment
FROM Audit.PnS_Plate p
JOIN dbo.WFM_Step s ON s.ID = p.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Plate' AND ae.SubjectID = p.ID AND ae.SubjectVersion = p.Version
/* APPROVALS */
UNION
SELECT
    ap.ID,
    ap.ExperimentID,
    'Approval' AS Record,
    ap.AuditID, ap.AuditOp AS Operation, ap.ModifiedUtc AS Utc, ap.ModifiedBy AS UserID, ap.Status, ap.Version, ap.Type,
    ae.Report AS Comment
FROM Audit.WFM_Approval ap
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Approval' AND ae.SubjectID = ap.ID AND ae.SubjectVersion = ap.Version
UNION
SELECT
    NULL AS ID,
    ap.ExperimentID,
    'Approval' AS Record,
    aps.AuditID, aps.AuditOp AS Operation, aps.ModifiedUtc AS Utc, aps.ModifiedBy AS UserID, NULL AS Status, aps.Version, '' AS Type,
    ae.Report AS Comment
FROM Audit.WFM_ApprovalSignature aps
JOIN dbo.WFM_Approval ap ON aps.ApprovalID = ap.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ApprovalSignature' AND ae.SubjectID = aps.ID AND ae.SubjectVersion = aps.Version
/* ResultSets */
UNION
SELECT
    rs.ID,
    s.ExperimentID,
    'ResultSet' AS Record,
    rs.AuditID, rs.AuditOp AS Operation, rs.ModifiedUtc AS Utc, rs.ModifiedBy AS UserID, rs.Status, rs.Version, rs.Type,
    ae.Report AS Comment
FROM dbo.WFM_Step s
JOIN Audit.Assay_ResultSet rs ON rs.OriginID = s.ID
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ResultSet' AND ae.SubjectID = rs.ID AND ae.SubjectVersion = rs.Version
WHERE s.ExperimentID IS NOT NULL
/* RESULT_VALUES */
UNION
SELECT
    rv.ID,
    s.ExperimentID,
    'ResultValue' AS Record,
    rv.AuditID, rv.AuditOp AS Operation, rv.ModifiedUtc AS Utc, rv.ModifiedBy AS UserID, rv.Status, rv.Version, rs.Type,
    ae.Report AS Comment
FROM dbo.Assay_ResultSet rs
JOIN Audit.Assay_ResultValue rv ON rv.ResultSetID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
LEFT JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ResultValue' AND ae.SubjectID = rv.ID AND ae.SubjectVersion = rv.Version
/* EVENTS */
UNION
SELECT
    ae.ID,
    s.ExperimentID,
    'AuditEvent' AS Record,
    NULL AS AuditID, 'I' AS Operation, ae.CreatedUtc AS Utc, ae.CreatedBy AS UserID, NULL AS Status, NULL AS Version, ae.Type,
    NULL AS Comment
FROM dbo.Assay_ResultSet rs
JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'ResultSet' AND ae.SubjectID = rs.ID
JOIN dbo.WFM_Step s ON s.ID = rs.OriginID AND s.ExperimentID IS NOT NULL
UNION
SELECT
    ae.ID,
    e.ID AS ExperimentID,
    'AuditEvent' AS Record,
    NULL AS AuditID, 'I' AS Operation, ae.CreatedUtc AS Utc, ae.CreatedBy AS UserID, NULL AS Status, NULL AS Version, ae.Type,
    NULL AS Comment
FROM dbo.WFM_Experiment e
JOIN dbo.Log_AuditEvent ae ON ae.SubjectClass = 'Experiment' AND ae.SubjectID = e.ID
";
        /// <summary>
        /// Builds the Audit group's AuditEntity view with one SELECT per table flagged DoAudit,
        /// each reading that table's copy in the Audit schema under alias e. Its columns are
        /// AuditID, Operation, ID, Utc, UserID, Status, Version, Type, Record and Comment, in that
        /// order.
        /// </summary>
        internal static string AuditTrail(Datamodel model, OblatecSettings settings)
        {
            var sb = new StringBuilder();

            sb.AppendLine(@"
GROUP: Audit
    VIEW: AuditEntity
    Read: Admin,DataManager,All
");
            var selects = new List<string>();
            foreach (var t in model.Tables.Where(x => x.DoAudit))
            {
                var select = new StringBuilder($"SELECT e.AuditID, e.AuditOp AS Operation, ");
                // Either lookup yields null when the table lacks that column. The two results
                // decide whether a real ID is selected and whether audit events can be joined.
                var cID = t.Columns.FirstOrDefault(x => x.Name == nameof(IEntityWithID.ID));
                var cVersion = t.Columns.FirstOrDefault(x => x.Name == nameof(IVersioned.Version));

                // Only a string-typed ID column is selected as ID. Tables without one get NULL AS
                // ID, which keeps the column count equal across branches.
                var tByIDVersioned = cID != null && cID.ClrType == "string";

                select.Append(tByIDVersioned ? $"e.{nameof(IEntityWithID.ID)}," : "NULL AS ID,");
                // Utc and UserID prefer the Modified columns and fall back to the Created ones.
                // Both are qualified with the e alias because the audit-event join brings in
                // columns with the same names.
                select.Append(AddColumn(t, nameof(IEntity.ModifiedUtc), nameof(IEntity.CreatedUtc), "Utc", "e"));
                select.Append(AddColumn(t, nameof(IEntity.ModifiedBy), nameof(IEntity.CreatedBy), "UserID", "e"));

                select.Append(AddColumn(t, nameof(ILifecycled.Status), prefix: "e"));
                select.Append(AddColumn(t, nameof(IVersioned.Version), prefix: "e"));
                select.Append(AddColumn(t, nameof(IDiscriminated.Type), prefix: "e"));

                select.Append($"'{t.Name}' AS Record,");
                // The comment comes from Log_AuditEvent.Report only when the join below is
                // emitted. Otherwise a NULL literal fills the slot, because ae would not exist in
                // the query.
                select.Append((tByIDVersioned && cVersion != null) ? $"ae.{nameof(LogAuditEvent.Report)} AS Comment " : "NULL AS Comment ");

                // AppendLine ends the FROM clause with a line break, so the optional JOIN starts
                // on its own line.
                select.AppendLine($"FROM Audit.{t.FullName} e");

                // The join needs both a string ID and a Version column, because events are matched
                // on SubjectClass, SubjectID and SubjectVersion.
                if (tByIDVersioned && cVersion != null)
                {
                    select.AppendLine($"LEFT JOIN dbo.Log_AuditEvent ae ON " +
                        $"ae.SubjectClass = '{t.Name}' AND ae.SubjectID = e.ID AND ae.SubjectVersion = e.Version");
                }

                selects.Add(select.ToString());
            }

            // Branches are joined with UNION, so identical audit rows from the same table collapse
            // into one.
            sb.AppendLine(string.Join(" UNION ", selects));
            return sb.ToString();
        }
    }
}
