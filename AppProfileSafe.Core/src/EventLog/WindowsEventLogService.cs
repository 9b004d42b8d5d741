/*
 * Writes audit entries to the Windows Application event log under a fixed source name, and quietly
 * does nothing when the service is disabled or the source cannot be registered. The constructor
 * calls EnsureEventSource once, and only when enabled. That call sets _sourceRegistered, which
 * both write methods check before doing any work. WriteEvent gets a severity from
 * EventSeverityMapper, maps it to an entry type, maps the action to a numeric event id and builds
 * a multi-line message, while Write takes plain strings from its caller. Any exception raised
 * while writing is logged as a warning through the injected logger and is never rethrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Shared.Logging;

namespace AppProfileSafe.Core.EventLog
{
    /// <summary>
    /// Windows Event Log adapter for central audit events.
    /// Degrades safely if event source registration fails (e.g., no admin rights).
    /// </summary>
    public sealed class WindowsEventLogService : IWindowsEventLogService
    {
        private const string EventSourceName = "AppProfileSafe";
        private const string EventLogName = "Application";

        private readonly ILogger _logger;
        private readonly bool _enabled;
        /// <summary>
        /// Assigned only inside EnsureEventSource; when the service is created disabled it keeps
        /// its default of false, so every write returns early.
        /// </summary>
        private bool _sourceRegistered;

        public WindowsEventLogService(ILogger logger, bool enabled)
        {
            // The logger is checked first because the catch blocks in every method report failures
            // through it.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _enabled = enabled;

            if (_enabled)
            {
                EnsureEventSource();
            }
        }

        public void WriteEvent(AuditEntry entry, string? operationId = null)
        {
            // Returns without logging, so a disabled or unregistered service costs nothing per
            // call.
            if (!_enabled || !_sourceRegistered)
            {
                return; // Silent degradation
            }

            try
            {
                // The severity computed here is used twice: to pick the entry type and as the
                // Severity line of the message text.
                EventSeverity severity = EventSeverityMapper.GetSeverity(entry);
                EventLogEntryType entryType = MapToEventLogEntryType(severity);
                int eventId = MapToEventId(entry.Action);
                string message = FormatEventMessage(entry, operationId, severity);

                // Writes under the constant source with the mapped numeric id, so entries can be
                // filtered by id ranges, such as 2000 to 2999 for imports.
                System.Diagnostics.EventLog.WriteEntry(EventSourceName, message, entryType, eventId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WindowsEventLogService", $"Failed to write Windows Event Log: {ex.Message}");
                // Best-effort, do not throw
            }
        }

        public void Write(string action, string severity, string eventId, string sourceName = "AppProfileSafe", string logName = "Application")
        {
            if (!_enabled || !_sourceRegistered)
            {
                return; // Silent degradation
            }

            try
            {
                // The match is exact and case-sensitive: "Error" gives Error, but "error" or any
                // unknown string falls through to Information.
                var entryType = severity switch
                {
                    "Error" => EventLogEntryType.Error,
                    "Warning" => EventLogEntryType.Warning,
                    _ => EventLogEntryType.Information
                };

                // The eventId argument only appears in this text, because the WriteEntry overload
                // used below carries no numeric event id.
                string message = $"AppProfileSafe Event\nAction: {action}\nSeverity: {severity}\nEventId: {eventId}";
                System.Diagnostics.EventLog.WriteEntry(sourceName, message, entryType);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("WindowsEventLogService", $"Failed to write Windows Event Log: {ex.Message}");
                // Best-effort, do not throw
            }
        }

        /// <summary>
        /// Ensures the Event Source is registered in the Application log.
        /// Requires admin rights on first run.
        /// </summary>
        private void EnsureEventSource()
        {
            try
            {
                // If the source already exists, nothing is created and the source still counts as
                // registered; CreateEventSource runs only for a missing source.
                if (!System.Diagnostics.EventLog.SourceExists(EventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(EventSourceName, EventLogName);
                    _logger.LogInfo("WindowsEventLogService", $"Event source '{EventSourceName}' registered in '{EventLogName}'.");
                }
                _sourceRegistered = true;
            }
            catch (Exception ex)
            {
                // Marking the source as unregistered turns all later writes into silent no-ops for
                // the life of this instance, because registration is attempted only from the
                // constructor.
                _logger.LogWarning("WindowsEventLogService", $"Cannot register event source (admin rights required for first run): {ex.Message}");
                _sourceRegistered = false;
            }
        }

        /// <summary>
        /// Maps EventSeverity to EventLogEntryType.
        /// </summary>
        private static EventLogEntryType MapToEventLogEntryType(EventSeverity severity)
        {
            // The Windows log has no type above Error, so Critical and Error look the same there
            // and only the Severity line in the message tells them apart; unknown values become
            // Information.
            return severity switch
            {
                EventSeverity.Info => EventLogEntryType.Information,
                EventSeverity.Warning => EventLogEntryType.Warning,
                EventSeverity.Error => EventLogEntryType.Error,
                EventSeverity.Critical => EventLogEntryType.Error, // Critical maps to Error in Windows Event Log
                _ => EventLogEntryType.Information
            };
        }

        /// <summary>
        /// Maps AuditAction to a stable EventId.
        /// </summary>
        private static int MapToEventId(AuditAction action)
        {
            // Each category gets its own thousand-wide range, and the numbers are fixed per action
            // rather than in listing order, for example ExportCompletedWithErrors maps to 1003 and
            // ExportFailed to 1002; any action not listed maps to 9999.
            return action switch
            {
                // Export events: 1000-1999
                AuditAction.ExportStarted => 1000,
                AuditAction.ExportCompleted => 1001,
                AuditAction.ExportCompletedWithErrors => 1003,
                AuditAction.ExportFailed => 1002,

                // Import events: 2000-2999
                AuditAction.ImportStarted => 2000,
                AuditAction.ImportCompleted => 2001,
                AuditAction.ImportCompletedWithErrors => 2003,
                AuditAction.ImportFailed => 2002,

                // Mapping and Settings: 3000-3999
                AuditAction.MappingConfigurationChanged => 3000,
                AuditAction.SettingsChanged => 3001,

                // Validation events: 4000-4999
                AuditAction.AppSchemaValidationFailed => 4000,

                // Security events: 5000-5999
                AuditAction.UnauthorizedAccess => 5000,
                AuditAction.IntegrityCheckFailed => 5001,

                // PII events: 6000-6999
                AuditAction.PersonalDataExported => 6000,
                AuditAction.PersonalDataImported => 6001,

                // Log Management: 7000-7999
                AuditAction.LogRotation => 7000,
                AuditAction.LogArchived => 7001,

                // Fallback for unknown actions
                _ => 9999
            };
        }

        /// <summary>
        /// Formats a clean, human-readable message for the Event Log.
        /// </summary>
        private static string FormatEventMessage(AuditEntry entry, string? operationId, EventSeverity severity)
        {
            // 512 is only a starting capacity; the builder grows if an error message or target is
            // long.
            var sb = new StringBuilder(512);
            sb.AppendLine("AppProfileSafe Audit Event");
            // The invariant culture keeps numbers and dates in the same format whatever the
            // machine locale is.
            sb.AppendLine(CultureInfo.InvariantCulture, $"Action: {entry.Action}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Severity: {severity}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Result: {(entry.Success ? "Success" : "Failure")}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"User: {entry.UserId}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Machine: {entry.MachineName}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Target: {entry.Target}");
            // The "O" round-trip format gives an ISO 8601 timestamp that keeps fractional seconds.
            sb.AppendLine(CultureInfo.InvariantCulture, $"Timestamp (UTC): {entry.TimestampUtc:O}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Duration: {entry.DurationMs} ms");

            if (!string.IsNullOrEmpty(operationId))
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"OperationId: {operationId}");
            }

            // Count lines are written only when a value is present: a null count omits the line,
            // while a count of 0 still prints, for example as "Folders: 0".
            if (entry.FolderCount.HasValue)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"Folders: {entry.FolderCount.Value}");
            }

            if (entry.FileCount.HasValue)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"Files: {entry.FileCount.Value}");
            }

            if (entry.RegistryKeyCount.HasValue)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"Registry Keys: {entry.RegistryKeyCount.Value}");
            }

            if (entry.RegistryValueCount.HasValue)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"Registry Values: {entry.RegistryValueCount.Value}");
            }

            // The Error line is left out for both null and empty messages, so a successful entry
            // shows no error line.
            if (!string.IsNullOrEmpty(entry.ErrorMessage))
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"Error: {entry.ErrorMessage}");
            }

            sb.AppendLine(CultureInfo.InvariantCulture, $"Version: {entry.ApplicationVersion}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"Interface: {entry.Interface}");
            sb.AppendLine(CultureInfo.InvariantCulture, $"EntryHash: {entry.EntryHash}");

            return sb.ToString();
        }
    }
}
