using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>
/// Facade for the local disk-backed delivery queue.
/// </summary>
public interface IEventDispatcher
{
    /// <summary>True when at least one sink is configured and enabled. Used to skip full event allocation when there is nothing to deliver to.</summary>
    bool HasActiveSinks { get; }

    /// <summary>
    /// Enqueue the event for delivery to the configured sinks.
    /// </summary>
    void Dispatch(ProfileSafeEvent evt);

    /// <summary>
    /// Retry due entries from the disk queue.
    /// </summary>
    void FlushQueue();

    /// <summary>
    /// Enqueue the event, then immediately attempt delivery.
    /// </summary>
    Task DispatchAndFlushAsync(ProfileSafeEvent evt, CancellationToken cancellationToken = default)
    {
        // The default body runs synchronously and ignores the token; the returned task is already
        // complete, so delivery has finished (or failed) before the caller awaits.
        Dispatch(evt);
        FlushQueue();
        return Task.CompletedTask;
    }

    Task FlushQueueAsync(CancellationToken cancellationToken = default)
    {
        FlushQueue();
        return Task.CompletedTask;
    }

    /// <summary>Flush and await pending (best-effort) delivery.</summary>
    Task<bool> AwaitPendingAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // This default never waits or honours the timeout and always reports true, whatever the
        // flush achieved.
        FlushQueue();
        return Task.FromResult(true);
    }
}
