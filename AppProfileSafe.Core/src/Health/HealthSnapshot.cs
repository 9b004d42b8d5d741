/*
 * Data shapes for a health report: per-check results, an overall status and event delivery
 * counters, which HealthService fills in and serializes to JSON.
 */
using System;
using System.Collections.Generic;
using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Health;

public class HealthSnapshot
{
    public string SchemaVersion { get; set; } = "1.0.0";
    /// <summary>
    /// Set when the object is created, and HealthService uses it in the report file name.
    /// </summary>
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;
    public EventContext? Context { get; set; }

    /// Overall: "Healthy" | "Degraded" | "Unhealthy"
    public string? OverallStatus { get; set; }

    public List<HealthCheckResult> Checks { get; set; } = [];
    public HealthMetrics? Metrics { get; set; }
}

public class HealthCheckResult
{
    public string? Name { get; set; }
    public string? Status { get; set; }
    public string? Detail { get; set; }
    /// <summary>
    /// HealthService's fallback result for a throwing check leaves this at 0.
    /// </summary>
    public long LatencyMs { get; set; }
}

public class HealthMetrics
{
    /// <summary>
    /// Counts are summed from queue summaries into int.
    /// </summary>
    public int EventsDispatched { get; set; }
    public int EventsDelivered { get; set; }
    public int EventsFailed { get; set; }
    public int EventsDeadLettered { get; set; }
    public int RetriesTotal { get; set; }
    public DateTime? LastSuccessfulDeliveryUtc { get; set; }
    public DateTime? LastFailedDeliveryUtc { get; set; }
}
