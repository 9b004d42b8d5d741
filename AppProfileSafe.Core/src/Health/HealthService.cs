/*
 * Runs every registered health check and adds event-queue counters to build one snapshot. It
 * writes that snapshot as an indented JSON file into the report folder and returns it. A check
 * that throws does not stop the run; it is recorded as a Fail result that carries the exception
 * message. The overall status comes only from the check results, and the metrics come only from
 * the active and dead-letter queue summaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Pipeline;

namespace AppProfileSafe.Core.Health;

public class HealthService
{
    private readonly IEnumerable<IHealthCheck> _checks;
    private readonly IEventQueueStore _queue;
    private readonly string _reportFolder;

    public HealthService(
        IEnumerable<IHealthCheck> checks,
        IEventQueueStore queue,
        string reportFolder)
    {
        _checks = checks;
        _queue = queue;
        _reportFolder = reportFolder;
    }

    public HealthSnapshot RunAll()
    {
        // ToList runs each check once, in enumeration order; the list feeds both Checks and
        // ComputeOverall, so a lazy query would run the checks twice.
        var results = _checks.Select(c =>
        {
            try { return c.Execute(); }
            catch (Exception ex)
            {
                return new HealthCheckResult
                {
                    Name = c.Name,
                    Status = "Fail",
                    Detail = $"Check failed: {ex.Message}"
                };
            }
        }).ToList();

        var active = _queue.GetActiveSummary();
        var dead = _queue.GetDeadLetterSummary();

        // EventsDispatched adds pending, partially delivered, dead-lettered and active delivered
        // counts, e.g. 3 + 1 + 2 + 5 = 11. RetriesTotal and both timestamps stay unset and
        // serialize as 0 and null.
        var snapshot = new HealthSnapshot
        {
            Context = new EventContext(),
            Checks = results,
            OverallStatus = ComputeOverall(results),
            Metrics = new HealthMetrics
            {
                EventsDispatched = active.TotalPending + active.TotalPartiallyDelivered + dead.TotalDeadLettered +
                                   active.PerSink.Values.Sum(s => s.Delivered),
                EventsDelivered = active.PerSink.Values.Sum(s => s.Delivered) + dead.PerSink.Values.Sum(s => s.Delivered),
                EventsFailed = active.PerSink.Values.Sum(s => s.FailedPermanent) + dead.PerSink.Values.Sum(s => s.FailedPermanent),
                EventsDeadLettered = dead.TotalDeadLettered
            }
        };

        Directory.CreateDirectory(_reportFolder);
        // The name has one-second resolution, so a second run within the same second overwrites
        // the earlier report.
        var fileName = FormattableString.Invariant($"health_{snapshot.GeneratedUtc:yyyyMMdd_HHmmss}.json");
        var path = Path.Combine(_reportFolder, fileName);
        var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);

        return snapshot;
    }

    private static string ComputeOverall(List<HealthCheckResult> checks)
    {
        // Fail outranks Warn, compared case-sensitively; any other status, or an empty check list,
        // yields Healthy.
        if (checks.Any(c => c.Status == "Fail")) return "Unhealthy";
        if (checks.Any(c => c.Status == "Warn")) return "Degraded";
        return "Healthy";
    }
}
