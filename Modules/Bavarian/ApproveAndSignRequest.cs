using System.Collections.Generic;

namespace Oblatec.Modules.Bavarian
{
    /// <summary>
    /// Request to approve a result set and its files, signed with an authenticator code.
    /// </summary>
    public class ApproveAndSignRequest
    {
        /// <summary>
        /// The authenticator code (for singing the approval).
        /// </summary>
        public string AuthenticatorCode { get; set; }

        /// <summary>
        /// The result set ID.
        /// </summary>
        public string ResultSetID { get; set; }

        /// <summary>
        /// The approval notes.
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Files to approve.
        /// </summary>
        public List<string> FileIDs { get; set; }

        /// <summary>
        /// The names of missing PDFs.
        /// </summary>
        public List<string> MissingPdfsIDs { get; set; }

        /// <summary>
        /// Type of signature
        /// </summary>
        public string SignatureType { get; set; }
    }
}
