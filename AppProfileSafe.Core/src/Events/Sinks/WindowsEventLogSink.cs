/*
 * Writes each event to the Windows Event Log through IWindowsEventLogService, with the enabled and
 * critical flags fixed when the sink is built. Only the action, a mapped severity and the event id
 * are passed on, and the send timeout is not used. Any exception is returned as a failure with its
 * message, so the pipeline classifies it by that text.
 */
using AppProfileSafe.Core.EventLog;
using AppProfileSafe.Core.Events.Pipeline;
using System;

namespace AppProfileSafe.Core.Events.Sinks;

/// <summary>
/// Windows Event Log sink adapter.
/// </summary>
public class WindowsEventLogSink : IEventSink
{
    private readonly IWindowsEventLogService _eventLog;
    private readonly bool _enabled;
    private readonly bool _critical;
    private readonly string _sourceName;
    private readonly string _logName;

    public string SinkId => "eventlog";

    public bool IsEnabled => _enabled;

    public bool IsCritical => _critical;

    /// <summary>
    /// Critical defaults to false, so unless set, a failed log write never keeps an entry from
    /// being Delivered.
    /// </summary>
    public WindowsEventLogSink(
        IWindowsEventLogService eventLog,
        bool enabled,
        bool critical = false,
        string sourceName = "AppProfileSafe",
        string logName = "Application")
    {
        _eventLog = eventLog;
        _enabled = enabled;
        _critical = critical;
        _sourceName = sourceName;
        _logName = logName;
    }

    public SinkSendResult TrySend(ProfileSafeEvent evt, int timeoutSeconds)
    {
        try
        {
            _eventLog.Write(
                action: evt.Action ?? "Unknown",
                severity: MapSeverity(evt.Severity),
                eventId: evt.EventId.ToString(),
                sourceName: _sourceName,
                logName: _logName);

            return new SinkSendResult { Success = true };
        }
        catch (Exception ex)
        {
            return new SinkSendResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Critical has no level of its own here and is written as Error; any level other than Warning,
    /// Error or Critical becomes Information.
    /// </summary>
    private static string MapSeverity(Audit.EventSeverity severity) => severity switch
    {
        Audit.EventSeverity.Warning => "Warning",
        Audit.EventSeverity.Error or Audit.EventSeverity.Critical => "Error",
        _ => "Information"
    };
}
