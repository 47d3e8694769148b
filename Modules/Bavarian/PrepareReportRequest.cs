using System.Collections.Generic;

namespace Oblatec.Modules.Bavarian
{
    /// <summary>
    /// Request to prepare a report for a result set, using HTML built on the client.
    /// </summary>
    public class PrepareReportRequest
    {
        /// <summary>
        /// The relevant experiment.
        /// </summary>
        public string ExperimentID { get; set; }

        /// <summary>
        /// The relevant result set.
        /// </summary>
        public string ResultSetID { get; set; }

        /// <summary>
        /// Notes about the result set.
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Files associated with the result set.
        /// </summary>
        public List<string> FileIDs { get; set; }

        /// <summary>
        /// The client generated HTML report.
        /// </summary>
        public string HtmlReport { get; set; }
    }
}
