using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.Core.EventLog
{
    /// <summary>
    /// A no-op implementation of IWindowsEventLogService for safe degradation.
    /// </summary>
    public sealed class NullWindowsEventLogService : IWindowsEventLogService
    {
        /// <summary>
        /// Does nothing - Windows Event Log is disabled or not supported.
        /// </summary>
        public void WriteEvent(AuditEntry entry, string? operationId = null)
        {
            // No-op
        }

        /// <summary>
        /// Does nothing - Windows Event Log is disabled or not supported.
        /// </summary>
        public void Write(string action, string severity, string eventId, string sourceName = "AppProfileSafe", string logName = "Application")
        {
            // No-op
        }
    }
}
