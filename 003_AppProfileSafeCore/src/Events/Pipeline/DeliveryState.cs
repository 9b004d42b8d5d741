namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>
/// System-derived aggregated state of an event node across all sinks.
/// </summary>
public enum DeliveryState
{
    /// <summary>All enabled sinks have not been attempted yet.</summary>
    Pending,
    /// <summary>One or more sinks delivered, others are pending.</summary>
    PartiallyDelivered,
    /// <summary>All enabled sinks delivered successfully.</summary>
    Delivered,
    /// <summary>At least one sink failed permanently — dead letter.</summary>
    DeadLettered
}
