namespace AppProfileSafe.Core.Audit;

/// <summary>Maps audit actions to event severity levels.</summary>
public static class EventSeverityMapper
{
    /// <summary>Determines the severity of an audit entry.</summary>
    public static EventSeverity GetSeverity(AuditEntry entry)
    {
        // Critical: High-severity events
        if (entry.Action == AuditAction.IntegrityCheckFailed)
            return EventSeverity.Critical;

        if (entry.Action == AuditAction.UnauthorizedAccess)
            return EventSeverity.Critical;

        // Error: Operation-level failures
        if (entry.Action == AuditAction.ExportFailed || entry.Action == AuditAction.ImportFailed)
            return EventSeverity.Error;

        // CompletedWithErrors is a Warning even when Success is false, because it is checked
        // before the failed-Completed fallback.
        if (entry.Action == AuditAction.ImportCompletedWithErrors || entry.Action == AuditAction.ExportCompletedWithErrors)
            return EventSeverity.Warning;

        // Fallback: If action is *Completed but success is false, treat as Error
        if (!entry.Success && (entry.Action == AuditAction.ExportCompleted || entry.Action == AuditAction.ImportCompleted))
            return EventSeverity.Error;

        // Warning: Failures and partial successes
        if (entry.Action == AuditAction.AppSchemaValidationFailed)
            return EventSeverity.Warning;

        // A success that still carries an error message counts as a partial success and becomes a
        // Warning.
        if (entry.Success && !string.IsNullOrEmpty(entry.ErrorMessage))
            return EventSeverity.Warning;

        // Info: Normal successful operations
        return EventSeverity.Info;
    }

    /// <summary>Converts severity to CEF severity number (0-10).</summary>
    public static int ToCefSeverity(EventSeverity severity)
    {
        // Unknown enum values fall back to the Info mapping here and in the two methods below.
        return severity switch
        {
            EventSeverity.Info => 3,
            EventSeverity.Warning => 5,
            EventSeverity.Error => 7,
            EventSeverity.Critical => 9,
            _ => 3
        };
    }

    /// <summary>Converts severity to syslog severity string.</summary>
    public static string ToSyslogSeverity(EventSeverity severity)
    {
        return severity switch
        {
            EventSeverity.Info => "Informational",
            EventSeverity.Warning => "Warning",
            EventSeverity.Error => "Error",
            EventSeverity.Critical => "Critical",
            _ => "Informational"
        };
    }

    /// <summary>Converts severity to Windows Event Log type.</summary>
    public static string ToWindowsEventLogType(EventSeverity severity)
    {
        // The Windows event log type has no critical level, so Critical maps to Error.
        return severity switch
        {
            EventSeverity.Info => "Information",
            EventSeverity.Warning => "Warning",
            EventSeverity.Error => "Error",
            EventSeverity.Critical => "Error",
            _ => "Information"
        };
    }
}
