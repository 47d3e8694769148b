/*
 * Returns fixed DDL text for the AppFACS ApprovalDocs view: one row per approval document, with
 * the approval's department, ID, experiment and file.
 */
using Oblatec.Core.Infrastructure;

namespace Oblatec.Core.DataAccess.Queries
{
	public class DBViewsClientBavarian
	{
		public static string DDL(OblatecSettings settings) {
			return @"
GROUP: AppFACS
    VIEW: ApprovalDocs
    Read: Department,Project
SELECT app.DepartmentID, app.ID AS ApprovalID, app.ExperimentID, doc.FileID
FROM WFM_Approval AS app
JOIN WFM_ApprovalDoc AS doc ON doc.ApprovalID = app.ID
";
		}
	}

}
