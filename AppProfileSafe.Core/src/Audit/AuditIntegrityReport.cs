using System.Collections.Generic;

namespace AppProfileSafe.Core.Audit
{
    /// <summary>
    /// Result of verifying the audit trail's hash chain and sequence.
    /// </summary>
    public sealed class AuditIntegrityReport
    {
        public bool IsValid { get; set; }

        public int TotalEntries { get; set; }

        /// <summary>One readable line per break in the chain or sequence.</summary>
        public List<string> Violations { get; set; } = new();

        public string Message { get; set; } = string.Empty;
    }
}
