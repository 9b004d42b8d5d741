/*
 * Holds the fields of one audit row. AuditLogService fills most of them itself and writes them in
 * the column order of AuditHashCalculator.Columns.
 */
using System;

namespace AppProfileSafe.Core.Audit
{
    /// <summary>
    /// One row of the hash-chained audit trail (<c>audit_yyyy-MM.csv</c>).
    /// </summary>
    public sealed class AuditEntry
    {
        /// <summary>
        /// Set to DateTime.UtcNow at write time and stored with seven fractional digits. Its month
        /// also picks the file the row goes to.
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public long SequenceNumber { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string UserSid { get; set; } = string.Empty;
        public AuthenticationMethod AuthMethod { get; set; }
        public string MachineName { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string? ApplicationVersion { get; set; }
        public InterfaceType Interface { get; set; }
        public AuditAction Action { get; set; }

        /// <summary>Target path or application names; stored in the CSV column <c>Apps</c>.</summary>
        public string Target { get; set; } = string.Empty;
        public bool Success { get; set; }
        public string Details { get; set; } = string.Empty;
        public long DurationMs { get; set; }
        public int? FolderCount { get; set; }
        public int? FileCount { get; set; }
        public int? RegistryKeyCount { get; set; }
        public int? RegistryValueCount { get; set; }
        public long? DataSize { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// Lower-case hex hash over every other column of the row, set by the writer after the row
        /// is built.
        /// </summary>
        public string EntryHash { get; set; } = string.Empty;
        /// <summary>
        /// EntryHash of the preceding row. It is null for the first entry and written as an empty
        /// field.
        /// </summary>
        public string? PreviousHash { get; set; }
        public string? OperationId { get; set; }
    }
}
