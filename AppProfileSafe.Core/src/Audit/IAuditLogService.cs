using System;

namespace AppProfileSafe.Core.Audit
{
    /// <summary>
    /// Centralized audit log service for cross-module audit logging.
    /// Provides a single entry point for all modules to write audit entries.
    /// </summary>
    public interface IAuditLogService
    {
        /// <summary>
        /// Logs an audit entry with all parameters.
        /// </summary>
        /// <param name="action">The audit action type.</param>
        /// <param name="target">The target path or identifier.</param>
        /// <param name="success">Whether the action succeeded.</param>
        /// <param name="details">Optional detailed information.</param>
        /// <param name="durationMs">Optional duration in milliseconds.</param>
        /// <param name="folderCount">Optional count of folders.</param>
        /// <param name="fileCount">Optional count of files.</param>
        /// <param name="dataSize">Optional data size in bytes.</param>
        /// <param name="registryKeyCount">Optional count of registry keys.</param>
        /// <param name="registryValueCount">Optional count of registry values.</param>
        /// <param name="errorMessage">Optional error message.</param>
        /// <param name="detailedInfo">Optional detailed statistics.</param>
        void LogAudit(
            AuditAction action,
            string target,
            bool success,
            string details = "",
            long durationMs = 0,
            int? folderCount = null,
            int? fileCount = null,
            long? dataSize = null,
            int? registryKeyCount = null,
            int? registryValueCount = null,
            string? errorMessage = null,
            AuditDetailedInfo? detailedInfo = null);

        /// <summary>
        /// Logs an audit entry using an existing AuditEntry object.
        /// </summary>
        /// <param name="entry">The audit entry to log.</param>
        void LogAudit(AuditEntry entry);

        /// <summary>
        /// Fires after a new audit entry has been written (e.g. for event pipeline forwarding).
        /// </summary>
        event Action<AuditEntry>? AuditEntryWritten;
    }

    /// <summary>
    /// Represents the interface through which an operation was performed.
    /// </summary>
    public enum InterfaceType
    {
        /// <summary>
        /// Graphical User Interface.
        /// </summary>
        GUI,

        /// <summary>
        /// Command Line Interface.
        /// </summary>
        CLI,

        /// <summary>
        /// Interface not recorded or not recognised.
        /// </summary>
        Unknown
    }
}
