/*
 * Two plain request classes holding only string properties. Both carry an experiment ID and notes,
 * with no validation or behavior.
 */
namespace Oblatec.Modules.Bavarian
{
    public class ExperimentStatusChangeRequest
    {
        public string ExperimentID { get; set; }
        public string TargetStatus { get; set; }
        public string Notes { get; set; }
    }

    public class DilutionModifiedRequest
    {
        public string ExperimentID { get; set; }
        public string Notes { get; set; }
        public string SampleID { get; set; }
        /// <summary>
        /// Held as text rather than a number.
        /// </summary>
        public string NewExpectedTiter { get; set; }
    }
}
