namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>
/// Durable queue storage for event pipeline with per-sink delivery ledger.
/// </summary>
public interface IEventQueueStore
{
    /// <summary>Enqueues a queue entry.</summary>
    void Enqueue(QueueEntry entry);

    /// <summary>Returns entries whose retry time has arrived for delivery.</summary>
    List<QueueEntry> GetDue(DateTime nowUtc, int maxItems = 100);

    /// <summary>Returns all pending queue entries (including those not yet due).</summary>
    List<QueueEntry> GetPending();

    /// <summary>Returns a specific queue entry by event ID.</summary>
    QueueEntry? GetEntry(Guid eventId);

    /// <summary>Returns the per-sink delivery states for a specific event.</summary>
    List<SinkDeliveryState> GetSinkStatus(Guid eventId);

    /// <summary>Updates an existing queue entry (derives top-level DeliveryState from sinks).</summary>
    void Update(QueueEntry entry);

    /// <summary>Returns an aggregated summary of the active queue (non-dead-lettered entries).</summary>
    QueueSummary GetActiveSummary();

    /// <summary>Returns an aggregated summary of the dead-letter queue.</summary>
    QueueSummary GetDeadLetterSummary();

    /// <summary>
    /// Returns dead-lettered queue entries matching the provided filter.
    /// A null filter returns all dead-lettered entries. More than one
    /// property can be combined in the same filter instance (AND logic).
    /// </summary>
    List<QueueEntry> GetDeadLettered(DeadLetterFilter? filter = null);

    /// <summary>
    /// Requeues a dead-lettered entry (or a single sink within it when the entry is
    /// multicast). All failed sinks of the matching entry are reset to Pending with
    /// AttemptCount=0, LastError=null, and ResolvedComment=null. The top-level
    /// DeliveryState is reset to Pending regardless of the sink set so that no stale
    /// DeadLettered state survives the requeue. The entry is moved from the dead-letter
    /// file back into the active queue file. No-op if the entry does not
    /// exist in the dead-letter queue.
    /// </summary>
    void RequeueDeadLettered(Guid eventId, string? sinkId = null);

    /// <summary>
    /// Marks a dead-lettered entry as resolved without requeueing it. ResolvedUtc is
    /// set to <c>DateTime.UtcNow</c>; the entry remains in the dead-letter file but
    /// is no longer listed by <see cref="GetDeadLettered"/>. The optional comment is
    /// appended to the <c>ResolvedComment</c> field for audit purposes. No-op if the
    /// entry does not exist in the dead-letter queue.
    /// </summary>
    void ResolveDeadLetter(Guid eventId, string? comment = null);

    /// <summary>
    /// Permanently deletes dead-lettered entries older than <paramref name="olderThan"/>.
    /// Comparison is done against <see cref="QueueEntry.CreatedUtc"/>; entries with a
    /// CreatedUtc strictly before the threshold are deleted. Entries that are
    /// unresolved or whose CreatedUtc lies on or after the threshold are kept.
    /// Destructive — there is no recovery.
    /// </summary>
    void PurgeDeadLettered(DateTime olderThan);

    /// <summary>
    /// Returns the full JSON envelope of a dead-lettered entry for forensic export.
    /// </summary>
    string ExportDeadLetter(Guid eventId);
}
