/*
 * Runs the audit log integrity check at startup for the GUI or the CLI and turns its report into a
 * pass or fail result. A verifier is built from the configured audit folder; a valid report is
 * logged and returns true. An invalid report is logged as a warning, optionally echoed through
 * notify, and forwarded as a Critical "Security" event through the dispatcher; it then returns
 * false. An exception during verification is logged and also returns true, so only integrity
 * violations can make Run fail.
 */
using System;
using System.Linq;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Pipeline;

namespace AppProfileSafe.Core.Audit;

/// <summary>
/// Wiederverwendbarer Startup-Integritätscheck für GUI und CLI.
/// Prüft HMAC-Signaturen UND Hash-Chain-Konsistenz.
/// </summary>
public static class StartupAuditIntegrityCheck
{
    /// <summary>
    /// Caps how many violations are placed in the dispatched event's Details. This is separate from
    /// warningViolationDetails, which only shapes the log message. For example, 25 violations give
    /// an event that reports the count 25 but lists only the first 10.
    /// </summary>
    private const int DispatchedViolationCount = 10;

    /// <summary>
    /// Führt Startup-Integritätscheck aus und dispatcht bei Fehler ein SIEM-Sicherheitsereignis.
    /// </summary>
    /// <param name="logger">Logger für Fehlerausgaben.</param>
    /// <param name="config">Konfigurationsvariante für Audit-Ordner.</param>
    /// <param name="dispatcher">Event-Dispatcher für SIEM-Forwarding.</param>
    /// <param name="component">Komponentenname für Logged-Meldungen.</param>
    /// <param name="eventSource">SIEM-Event-Source (z.B. "AppProfileSafe-GUI" oder "AppProfileSafe-CLI").</param>
    /// <param name="warningViolationDetails">Anzahl der Violation-Details in der Warning-Message (0 für keine Details).</param>
    /// <param name="notify">Optionaler Callback für Konsolenausgabe (z.B. für CLI).</param>
    /// <returns>True wenn Check erfolgreich, False bei Integritätsverlust.</returns>
    public static bool Run(
        ILogger logger,
        IConfigService config,
        IEventDispatcher? dispatcher,
        string component,
        string eventSource,
        int warningViolationDetails = 0,
        Action<string>? notify = null)
    {
        try
        {
            // A new verifier is created on every call. Any exception from creating it or from
            // verifying lands in the catch below.
            var integrityReport = AuditVerifierFactory
                .Create(logger, config.AuditFolder)
                .VerifyIntegrity();

            if (integrityReport.IsValid)
            {
                logger.LogInfo(component, $"Audit log integrity check passed: {integrityReport.TotalEntries} entries verified.");
                return true;
            }

            string warningMessage = $"Audit log integrity check FAILED: {integrityReport.Violations.Count} violation(s) detected.";
            // Zero or a negative value logs only the count. For example, a value of 2 with 5
            // violations appends the first two, joined by "; ".
            if (warningViolationDetails > 0)
            {
                warningMessage += " Details: " + string.Join("; ", integrityReport.Violations.Take(warningViolationDetails));
            }

            logger.LogWarning(component, warningMessage);
            // notify receives the same text with a "WARNING: " prefix. A null callback skips this.
            notify?.Invoke("WARNING: " + warningMessage);

            // SIEM-Sicherheitsereignis dispatchen
            DispatchIntegrityFailureEvent(logger, dispatcher, component, eventSource, integrityReport, notify);

            // The false result stands whether or not the event was dispatched.
            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(component, "Audit integrity check could not be performed: " + ex.Message);
            return true; // Nicht-blockierend bei Fehler im Check selbst
        }
    }

    private static void DispatchIntegrityFailureEvent(
        ILogger logger,
        IEventDispatcher? dispatcher,
        string component,
        string eventSource,
        AuditIntegrityReport integrityReport,
        Action<string>? notify)
    {
        // Exceptions are caught here so a dispatch failure never reaches Run's catch, which would
        // turn the failed check into a true result.
        try
        {
            // Without a dispatcher, only this warning is written, and Run still returns false.
            if (dispatcher is null)
            {
                logger.LogWarning(component, "EventPipeline not available — integrity failure event not dispatched.");
                return;
            }

            string violationDetails = string.Join("; ", integrityReport.Violations.Take(DispatchedViolationCount));
            // EventId and OperationId are both fresh GUIDs, so this event is not correlated with
            // any other operation.
            var securityEvent = new ProfileSafeEvent
            {
                EventId = Guid.NewGuid(),
                TimestampUtc = DateTime.UtcNow,
                Severity = EventSeverity.Critical,
                Source = eventSource,
                OperationId = Guid.NewGuid(),
                Category = "Security",
                Action = AuditAction.IntegrityCheckFailed.ToString(),
                PayloadType = "AuditEntry",
                Context = new EventContext
                {
                    MachineName = Environment.MachineName,
                    UserName = Environment.UserName,
                    Domain = Environment.UserDomainName
                },
                Payload = new AuditEventPayload
                {
                    Target = "AuditLog",
                    Success = false,
                    Details = $"Integrity check failed at startup: {integrityReport.Violations.Count} violation(s). {violationDetails}",
                    ErrorMessage = $"{integrityReport.Violations.Count} violations detected in audit log files"
                }
            };

            dispatcher.Dispatch(securityEvent);
            dispatcher.FlushQueue();

            logger.LogInfo(component, "Security event dispatched for audit integrity check failure.");
            notify?.Invoke("Security event dispatched for audit integrity check failure.");
        }
        catch (Exception ex)
        {
            logger.LogWarning(component, "Failed to dispatch integrity failure event: " + ex.Message);
        }
    }
}
