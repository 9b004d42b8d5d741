namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>
/// Delivery status of a single sink for a specific event.
/// </summary>
public enum SinkDeliveryStatus
{
    /// <summary>Sink has not been attempted yet.</summary>
    Pending,
    /// <summary>Sink delivered the event successfully.</summary>
    Delivered,
    /// <summary>Sink failed with a permanent error — dead letter for this sink.</summary>
    FailedPermanent,
    /// <summary>Sink was temporarily disabled during delivery.</summary>
    Skipped
}
