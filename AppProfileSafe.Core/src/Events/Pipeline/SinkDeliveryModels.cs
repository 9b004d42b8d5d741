/*
 * Holds the per-event delivery record the queue store serialises one per line: the payload, an
 * overall DeliveryState, resolution notes and one SinkDeliveryState per sink, whose status and
 * retry time decide whether GetDue returns the entry.
 */
namespace AppProfileSafe.Core.Events.Pipeline;

public enum SinkDeliveryStatus
{
    Pending,
    Delivered,
    /// <summary>
    /// Nothing in the pipeline sets or reads FailedRetryable; a retryable failure stays Pending
    /// with a NextAttemptUtc.
    /// </summary>
    FailedRetryable,
    /// <summary>
    /// RequeueDeadLettered called without a sink id resets only sinks in this state back to
    /// Pending.
    /// </summary>
    FailedPermanent,
    Skipped
}

public enum DeliveryState
{
    Pending,
    PartiallyDelivered,
    Delivered,
    DeadLettered
}

public class SinkDeliveryState
{
    public string? SinkId { get; set; }
    public SinkDeliveryStatus Status { get; set; } = SinkDeliveryStatus.Pending;
    public int AttemptCount { get; set; }
    /// <summary>
    /// Null means due at once: GetDue picks a Pending sink when this is null or not later than now.
    /// </summary>
    public DateTime? NextAttemptUtc { get; set; }
    public DateTime? LastAttemptUtc { get; set; }
    public string? LastError { get; set; }
    public int? LastHttpStatus { get; set; }
    public bool IsCritical { get; set; } = true;
}

public class QueueEntry
{
    public Guid EventId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? PayloadJson { get; set; }
    public List<SinkDeliveryState> Sinks { get; set; } = new();
    public DeliveryState OverallState { get; set; } = DeliveryState.Pending;
    public bool IsResolved { get; set; }
    public DateTime? ResolvedUtc { get; set; }
    public string? ResolvedComment { get; set; }
}
