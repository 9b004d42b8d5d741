using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.Core.EventLog;

/// <summary>
/// Interface for Windows Event Log integration.
/// </summary>
public interface IWindowsEventLogService
{
    /// <summary>
    /// Writes an audit entry to the Windows Event Log.
    /// </summary>
    /// <param name="entry">The audit entry to log.</param>
    /// <param name="operationId">Optional operation ID for correlation.</param>
    void WriteEvent(AuditEntry entry, string? operationId = null);

    /// <summary>
    /// Writes a simple message to the Windows Event Log.
    /// </summary>
    /// <param name="action">The action name.</param>
    /// <param name="severity">The severity level.</param>
    /// <param name="eventId">The event ID.</param>
    /// <param name="sourceName">Optional source name (defaults to "AppProfileSafe").</param>
    /// <param name="logName">Optional log name (defaults to "Application").</param>
    void Write(string action, string severity, string eventId, string sourceName = "AppProfileSafe", string logName = "Application");
}
