/*
 * Defines the AppFACS FACSResults view: one row per population count of a FACS tube, with
 * population details, the result set's DepartmentID, and prUl read from the count's JSON
 * attributes with json_value.
 */
namespace Oblatec.Core.DataAccess.Queries
{
	public class DBViewsApps
	{
		public const string DDL = @"
GROUP: AppFACS
    VIEW: FACSResults
    Read: Department
    SELECT rs.DepartmentID, tu.ResultSetID, tu.SampleID, tu.Name AS TubeName, cou.Count, cou.PctParent, pop.id AS PopulationID, pop.Name, pop.Lineage, json_value(cou.attributes, '$.prUl') AS prUl
    FROM AppFACS_ResultFACSTube AS tu
    JOIN AppFACS_ResultFACSCount AS cou ON cou.TubeID = tu.ID
    JOIN AppFACS_ResultFACSPopulation AS pop ON pop.ID = cou.PopulationID
    JOIN Assay_ResultSet AS rs ON rs.ID = tu.ResultSetID
";
	}
}
