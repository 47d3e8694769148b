/*
 * Defines the PnS group's three Department-readable views as a single constant. BatchContentView
 * adds the batch's department and the compound name to each batch content row.
 * StorageTransactionItem joins transaction items to their transaction, location and entity.
 * StorageItem lists samples and plates together with their storage location and position.
 */
namespace Oblatec.Core.DataAccess.Queries
{
    public class DBViewsPnS
    {
        /// <summary>
        /// The LEFT JOIN to Bio_Compound keeps batch content rows that have no compound;
        /// CompoundName is NULL for them. StorageTransactionItem resolves subjects through
        /// Core_V_Entity on both class and ID. Its DepartmentID is taken from the location, not
        /// from the transaction or the subject.
        /// </summary>
        public const string DDL = @"
GROUP: PnS
    VIEW: BatchContentView
    Read: Department
SELECT batch.DepartmentID, bc.*, cpd.name AS CompoundName
FROM PnS_BatchContent AS bc
JOIN PnS_Batch AS batch ON batch.ID = bc.BatchID
LEFT JOIN Bio_Compound AS cpd ON cpd.id = bc.CompoundID

VIEW: StorageTransactionItem
    Read: Department
SELECT location.ID AS LocationID, location.Name AS LocationName,
  tcn.ID AS TransactionID, tcn.UserID AS UserID, tcn.Type AS TransactionType,
  item.SubjectID, item.SubjectClass, ent.Status AS SubjectStatus, ent.Type AS SubjectType,
  ent.Description AS SubjectDescription,
  location.DepartmentID, tcn.CreatedDate AS Date
FROM PnS_StorageTcnItem AS item
JOIN PnS_StorageTransaction AS tcn ON tcn.ID = item.TransactionID
JOIN PnS_Location AS location ON location.ID = tcn.LocationID
JOIN Core_V_Entity AS ent ON ent.EClass = item.SubjectClass AND ent.ID = item.SubjectID

VIEW: StorageItem
    Read: Department
SELECT ID, 'Sample' AS EClass, Name, UserID, Type, Status, Description, LocationID, Position, DepartmentID
FROM PnS_Sample
UNION
SELECT ID, 'Plate' AS EClass, Name, UserID, Type, Status, Description, LocationID, Position, DepartmentID
FROM PnS_Plate

";
    }
}
