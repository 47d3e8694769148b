/*
 * Returns the WFM group's view definitions, all readable at Department level. The StepProduct view
 * embeds the instance URIBase from the settings.
 */
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Queries
{
    /// <summary>
    /// Has no state; its only member builds the WFM view text from the settings.
    /// </summary>
    public class DBViewsWFM
    {
        /// <summary>
        /// StepSampleInput covers sample inputs only, while StepInput resolves inputs of any class
        /// through Core_V_Entity. RequestPayload follows a Core_XRef of type 'Payload' from a
        /// request to a collection, then to that collection's items. StepProduct unions plates,
        /// samples, animals, animal groups and result sets. Columns a table lacks are padded with
        /// NULL or CAST(0 AS INT) so every branch lines up by position. StepSampleTransfer pairs
        /// each input sample with the output sample whose OriginID is the step and whose SortIndex
        /// equals the input's SortIndex.
        /// </summary>
        public static string DDL(OblatecSettings settings) => @"
GROUP: WFM
    VIEW: StepSampleInput
    Read: Department
SELECT si.StepID AS StepID, si.Position AS InputPosition, si.Type AS InputType,
       'Sample' AS EClass,
       smp.*,
       step.Type AS StepType, step.Status AS StepStatus, step.DateStarted
FROM WFM_StepInput AS si
JOIN WFM_Step AS step ON step.ID = si.StepID
JOIN PnS_Sample AS smp ON smp.ID = si.EntityID
WHERE si.EntityClass = 'Sample'

    VIEW: StepInput
    Read: Department
SELECT si.StepID, step.DepartmentID, e.ID, e.EClass, e.Name, e.Type, e.Status, e.Description, si.SortIndex
FROM WFM_StepInput AS si
JOIN WFM_Step AS step ON step.ID = si.StepID
JOIN Core_V_Entity AS e ON e.ID = si.EntityID AND e.EClass = si.EntityClass

    VIEW: RequestPayload
    Read: Department
SELECT rq.ID AS RequestID, entity.*
FROM WFM_Request AS rq
JOIN Core_XRef AS xr ON xr.FromID = rq.ID AND xr.Type = 'Payload'
JOIN Core_Collection AS col ON col.ID = xr.ToID
JOIN Core_CollItem AS item ON item.CollectionID = col.ID
JOIN Core_V_Entity AS entity ON entity.EClass = item.EntityClass AND entity.ID = item.EntityID

    VIEW: StepProduct
    Read: Department
SELECT
  '" + settings.Instance.URIBase + @":' + ID AS URI, ID, 'Plate' AS EClass,
  CreatedDate, CreatedBy, ModifiedDate, ModifiedBy,
  Name, ExternalURI, ExternalID, Type, Status, Description,
  DepartmentID, UserID, OriginID, Barcode, Format, CAST(0 AS INT) AS OriginPosition,
  NULL AS ParentID, Version
FROM PnS_Plate
UNION
SELECT
  '" + settings.Instance.URIBase + @":' + ID AS URI, ID, 'Sample' AS EClass,
  CreatedDate, CreatedBy, ModifiedDate, ModifiedBy,
  Name, ExternalURI, ExternalID, Type, Status, Description,
  DepartmentID, UserID, OriginID, Barcode, Format, OriginPosition,
  ParentID, Version
FROM PnS_Sample
UNION
SELECT
  '" + settings.Instance.URIBase + @":' + ID AS URI, ID, 'Animal' AS EClass,
  CreatedDate, CreatedBy, ModifiedDate, ModifiedBy,
  Name, ExternalURI, ExternalID, Type, Status, Description,
  DepartmentID, UserID, OriginID, Barcode, NULL AS Format, CAST(0 AS INT) AS OriginPosition,
  NULL AS ParentID, Version
FROM PnS_Animal
UNION
SELECT
  '" + settings.Instance.URIBase + @":' + ID AS URI, ID, 'AnimalGroup' AS EClass,
  CreatedDate, CreatedBy, ModifiedDate, ModifiedBy,
  Name, ExternalURI, ExternalID, Type, Status, Description,
  DepartmentID, UserID, OriginID, NULL AS Barcode, NULL AS Format, CAST(0 AS INT) AS OriginPosition,
  NULL AS ParentID, Version
FROM PnS_AnimalGroup
UNION
SELECT
  '" + settings.Instance.URIBase + @":' + ID AS URI, ID, 'ResultSet' AS EClass,
  CreatedDate, CreatedBy, ModifiedDate, ModifiedBy,
  Name, ExternalURI, ExternalID, Type, Status, Description,
  DepartmentID, UserID, OriginID, NULL AS Barcode, NULL AS Format, CAST(0 AS INT) AS OriginPosition,
  NULL AS ParentID, Version
FROM Assay_ResultSet

    VIEW: StepSampleTransfer
    Read: Department
SELECT si.SortIndex, step.DepartmentID, step.ID AS StepID,
si.Quantity,
inSmp.ID AS InputID, inSmp.Name AS InputName, inSmp.Type AS InputType,
outSmp.ID AS OutputID, outSmp.Name AS OutputName, outSmp.Type AS OutputType
FROM WFM_Step AS step
JOIN WFM_StepInput AS si ON si.StepID = step.ID
JOIN PnS_Sample AS inSmp ON inSmp.ID = si.EntityID
JOIN PnS_Sample AS outSmp ON outSmp.OriginID = step.ID AND outSmp.SortIndex = si.SortIndex
";
    }
}
