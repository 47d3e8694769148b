/*
 * Holds the Assay group's view definitions as one DDL text. ResultIndex flattens twelve result
 * tables into one shape: subject, result set, result class, status, type and display text.
 * ResultContext and ResultContextWithImage join Assay_V_ResultIndex with Core_V_Entity, the result
 * set, its originating WFM step and that step's method, and the second view also attaches image
 * data. InVivoResults lists animal result values with their animal, group and group dose. Every
 * view filters out Canceled and Failed rows at some level, and every view returns ProjectID as
 * NULL.
 */
namespace Oblatec.Core.DataAccess.Queries
{
	/// <summary>
	/// In ResultIndex, each UNION branch must keep the same twelve columns in the same order,
	/// because SQL takes the output column names from the first branch; this is why the last branch
	/// can leave SampleID and 'Sample' unaliased. ResultText falls back to '-' where a table has no
	/// text, and the mass-spec quantity is cast to VARCHAR to fit the text column. Only the
	/// ResultImage branch fills ImageSubjectID. Every branch drops Canceled and Failed rows, and
	/// the PlateLayer and SequenceAnnotation branches also drop rows without a ResultSetID. UNION,
	/// unlike UNION ALL, also removes exact duplicate rows.
	/// </summary>
	public class DBViewsAssayDM
	{
		/// <summary>
		/// ResultContext matches index rows to entities on both SubjectID and SubjectClass, so
		/// equal IDs in different entity classes do not mix. The inner joins drop any result whose
		/// result set is missing or whose OriginID matches no WFM_Step. A step without a method
		/// still appears, with NULL method columns. ResultContextWithImage keeps only index rows
		/// with a NULL ImageSubjectID. In InVivoResults, a Canceled or Failed animal gives NULL
		/// animal columns and a NULL DepartmentID but keeps the row. A missing or inactive group
		/// removes the row, and a group with several doses yields one row per dose.
		/// </summary>
		public const string DDL = @"
GROUP: Assay
    VIEW: ResultIndex
    Read: Department,Project
    SELECT PlateID AS SubjectID, 'Plate' AS SubjectClass, ResultSetID,
  ID AS ResultID, 'PlateLayer' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM PnS_PlateLayer
WHERE Status <> 'Canceled' AND Status <> 'Failed' AND ResultSetID IS NOT NULL

UNION

SELECT BioSequenceID AS SubjectID, 'BioSequence' AS SubjectClass, ResultSetID,
  ID AS ResultID, 'SequenceAnnotation' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Bio_SequenceAnnotation
WHERE Status <> 'Canceled' AND Status <> 'Failed' AND ResultSetID IS NOT NULL

UNION

SELECT AnimalID AS SubjectID, 'Animal' AS SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultAnimalValue' AS ResultClass,
  CreatedDate, Status, Type, ValueText AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultAnimalValue
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultDataSeries' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultDataSeries
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultCurveFit' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultCurveFit
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT BioSequenceID AS SubjectID, 'BioSequence' AS SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultAbSeqAnalysis' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultAbSeqAnalysis
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID AS ResultID, 'File' AS ResultClass,
  CreatedDate, Status, Type,
  Name AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Core_File
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultImage' AS ResultClass,
  CreatedDate, Status, Type,
  Description AS ResultText, SubjectID AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultImage
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT ProtSeqID AS SubjectID, 'BioSequence' AS SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultSignalPep' AS ResultClass,
  CreatedDate, Status, Type,
  PeptideSeq AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultSignalPep
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SampleID AS SubjectID, 'Sample' AS SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultSqn' AS ResultClass,
  CreatedDate, Status, Type, '-' AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultSqn
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SubjectID, SubjectClass, ResultSetID,
  ID AS ResultID, 'ResultValue' AS ResultClass,
  CreatedDate, Status, Type, ValueText AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM Assay_ResultValue
WHERE Status <> 'Canceled' AND Status <> 'Failed'

UNION

SELECT SampleID, 'Sample', ResultSetID,
  ID AS ResultID, 'ResultMSQuantity' AS ResultClass,
  CreatedDate, Status, Type, CAST(Quantity AS VARCHAR) AS ResultText, NULL AS ImageSubjectID, DepartmentID, NULL AS ProjectID
FROM AppMS_ResultMSQuantity
WHERE Status <> 'Canceled' AND Status <> 'Failed'

    VIEW: ResultContext
    Read: Department,Project
SELECT e.UserID, e.DepartmentID,
  e.ID AS SubjectID, e.EClass AS SubjectClass, e.Name AS SubjectName,
  e.Type AS SubjectType, e.Status AS SubjectStatus, e.Description AS SubjectDescription,
  r.ResultID, r.Type AS ResultType, r.Status AS ResultStatus, r.ResultClass, r.ResultText, r.ResultSetID,
  rs.ID AS RSID, rs.Name AS RSName, rs.Type AS RSType, rs.Status AS RSStatus, rs.Description AS RSDescription,
  st.ID AS STID, st.Name AS STName, st.Type AS STType, st.Status AS STStatus, st.Description AS STDescription,
  m.ID AS MethodID, m.Name AS MethodName, m.Type AS MethodType, m.Description AS MethodDescription, NULL AS ProjectID
FROM Core_V_Entity AS e
JOIN Assay_V_ResultIndex AS r ON r.SubjectID = e.ID AND r.SubjectClass = e.EClass
JOIN Assay_ResultSet AS rs ON rs.ID = r.ResultSetID
JOIN WFM_Step AS st ON st.ID = rs.OriginID
LEFT JOIN WFM_Method AS m ON m.ID = st.MethodID


    VIEW: ResultContextWithImage
    Read: Department,Project
SELECT e.UserID, e.DepartmentID,
  e.ID AS SubjectID, e.EClass AS SubjectClass, e.Name AS SubjectName,
  e.Type AS SubjectType, e.Status AS SubjectStatus, e.Description AS SubjectDescription,
  r.ResultID, r.Type AS ResultType, r.Status AS ResultStatus, r.ResultClass, r.ResultText, r.ResultSetID,
  rs.ID AS RSID, rs.Name AS RSName, rs.Type AS RSType, rs.Status AS RSStatus, rs.Description AS RSDescription,
  st.ID AS STID, st.Name AS STName, st.Type AS STType, st.Status AS STStatus, st.Description AS STDescription,
  m.ID AS MethodID, m.Name AS MethodName, m.Type AS MethodType, m.Description AS MethodDescription,
  img.ImageData, NULL AS ProjectID
FROM Core_V_Entity AS e
JOIN Assay_V_ResultIndex AS r ON r.SubjectID = e.ID AND r.SubjectClass = e.EClass
JOIN Assay_ResultSet AS rs ON rs.ID = r.ResultSetID
JOIN WFM_Step AS st ON st.ID = rs.OriginID
LEFT JOIN WFM_Method AS m ON m.ID = st.MethodID
LEFT JOIN Assay_ResultImage AS img ON img.ResultID = r.ResultID
WHERE r.ImageSubjectID IS NULL

    VIEW: InVivoResults
    Read: Department,Project
SELECT r.ID AS ResultID, r.ResultSetID,
  r.AnimalID, a.Name AS AnimalName, a.Type AS AnimalType,
  r.GroupID, ag.Name AS GroupName,
  dose.Dose, dose.Unit AS DoseUnit, smpDose.ID AS DoseSampleID, smpDose.Content AS DoseContent,
  r.Type, r.Date, r.DateTime, r.Day, r.Hour,
  r.Unit, r.ValueDecimal, r.ValueText,
  a.DepartmentID, a.OriginID, NULL AS ProjectID
FROM Assay_ResultAnimalValue AS r
LEFT JOIN PnS_Animal AS a ON a.ID = r.AnimalID AND a.Status NOT IN ('Canceled', 'Failed')
JOIN PnS_AnimalGroup AS ag ON ag.ID = r.GroupID AND ag.Status NOT IN ('Canceled', 'Failed')
LEFT JOIN PnS_AnimalGroupDose AS dose ON dose.GroupID = ag.ID
LEFT JOIN PnS_Sample AS smpDose ON smpDose.ID = dose.SampleID
WHERE r.Status NOT IN ('Canceled', 'Failed')
";
	}
}
