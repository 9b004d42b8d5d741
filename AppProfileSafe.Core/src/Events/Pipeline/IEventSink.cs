/*
 * Defines the contract each delivery target implements: an id, enabled and critical flags, and a
 * send bounded by a timeout in seconds whose outcome comes back as a SinkSendResult with success,
 * error text and optional HTTP status.
 */
using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Events.Pipeline;

public interface IEventSink
{
    string SinkId { get; }
    bool IsEnabled { get; }
    bool IsCritical { get; }
    SinkSendResult TrySend(ProfileSafeEvent evt, int timeoutSeconds);

    /// <summary>
    /// Async-friendly wrapper. Default wraps TrySend for synchronous sinks.
    /// </summary>
    Task<SinkSendResult> TrySendAsync(ProfileSafeEvent evt, int timeoutSeconds, CancellationToken cancellationToken = default)
        => Task.FromResult(TrySend(evt, timeoutSeconds));
}

public class SinkSendResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int? HttpStatus { get; set; }
}
