namespace Oblatec.Modules.Bavarian
{
    /// <summary>
    /// Request to sign an existing approval, identified by ApprovalID.
    /// </summary>
    public class ApprovalSignRequest
    {
        /// <summary>
        /// The approval to sign
        /// </summary>
        public string ApprovalID { get; set; }

        /// <summary>
        /// Signature type
        /// </summary>
        public string SignatureType { get; set; }

        /// <summary>
        /// The authenticator code (for singing the approval).
        /// </summary>
        public string AuthenticatorCode { get; set; }

        /// <summary>
        /// The approval notes.
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// The statement of what you are approving
        /// </summary>
        public string Statement { get; set; }
    }
}
