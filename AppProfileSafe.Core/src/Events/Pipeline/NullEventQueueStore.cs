/*
 * Implements the queue store contract as a no-op: writes and requeue, resolve and purge calls are
 * discarded, and lookups return empty lists, empty summaries or null.
 */
namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>Accepts writes silently and returns empty results.</summary>
internal sealed class NullEventQueueStore : IEventQueueStore
{
    public void Enqueue(QueueEntry entry) { }
    public List<QueueEntry> GetDue(DateTime nowUtc, int maxItems = 100) => new();
    public List<QueueEntry> GetPending() => new();
    public QueueEntry? GetEntry(Guid eventId) => null;
    public List<SinkDeliveryState> GetSinkStatus(Guid eventId) => new();
    public void Update(QueueEntry entry) { }
    public QueueSummary GetActiveSummary() => new();
    public QueueSummary GetDeadLetterSummary() => new();
    public List<QueueEntry> GetDeadLettered(DeadLetterFilter? filter = null) => new();
    public void RequeueDeadLettered(Guid eventId, string? sinkId = null) { }
    public void ResolveDeadLetter(Guid eventId, string? comment = null) { }
    public void PurgeDeadLettered(DateTime olderThan) { }
    /// <summary>
    /// Returns an empty JSON object rather than null, unlike the Ndjson store, which returns null
    /// for an unknown id.
    /// </summary>
    public string? ExportDeadLetter(Guid eventId) => "{}";
}
