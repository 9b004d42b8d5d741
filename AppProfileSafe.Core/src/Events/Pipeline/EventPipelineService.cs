/*
 * Queues events for every enabled sink and later delivers them with per-sink retry bookkeeping.
 * Dispatch serializes the event once and stores one QueueEntry that holds a Pending
 * SinkDeliveryState for each enabled sink. FlushQueue or FlushQueueAsync then loads up to
 * FlushBatchSize due entries, redacts a copy for each sink and sends it. Each sink state then
 * moves to Delivered, Skipped, FailedPermanent or a later NextAttemptUtc. The sink states are
 * rolled into the entry's OverallState, which only critical sinks decide, and the entry is written
 * back to the store. The sync and async flush loops mirror each other except for the cancellation
 * check and the async send, so they must be changed together.
 */
using AppProfileSafe.Core.Redaction;
using AppProfileSafe.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AppProfileSafe.Core.Events.Pipeline;

public class EventPipelineService : IEventDispatcher
{
    private readonly IEventQueueStore _queue;
    /// <summary>
    /// Enumerated on every Dispatch and searched by SinkId on every flush, so IsEnabled is read
    /// live each time rather than cached.
    /// </summary>
    private readonly IEnumerable<IEventSink> _sinks;
    private readonly IRedactionEngine _redaction;
    private readonly EventPipelineConfig _config;
    private readonly ILogger _logger;

    public EventPipelineService(
        IEventQueueStore queue,
        IEnumerable<IEventSink> sinks,
        IRedactionEngine redaction,
        EventPipelineConfig config,
        ILogger logger)
    {
        _queue = queue;
        _sinks = sinks;
        _redaction = redaction;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// True when at least one sink reports IsEnabled right now; Dispatch applies the same test and
    /// queues nothing when it fails.
    /// </summary>
    public bool HasActiveSinks => _sinks.Any(s => s.IsEnabled);

    public void Dispatch(ProfileSafeEvent evt)
    {
        // The enabled set is captured now: a sink enabled later never gets a state for this event,
        // and a sink disabled before the flush is marked Skipped there.
        var enabledSinks = _sinks.Where(s => s.IsEnabled).ToList();
        if (enabledSinks.Count == 0)
            return;

        // The stored payload is the unredacted event; redaction happens only at send time.
        var entry = new QueueEntry
        {
            EventId = evt.EventId,
            CreatedUtc = evt.TimestampUtc,
            PayloadJson = JsonSerializer.Serialize(evt),
            Sinks = enabledSinks.Select(s => new SinkDeliveryState
            {
                SinkId = s.SinkId,
                IsCritical = s.IsCritical
            }).ToList()
        };

        _queue.Enqueue(entry);
    }

    /// <summary>Walk the due queue entries, deliver to pending sinks and update their delivery states.</summary>
    public void FlushQueue()
    {
        // GetDue receives the current time and FlushBatchSize (100 by default) as its limit; which
        // entries count as due is decided by the queue store.
        var due = _queue.GetDue(DateTime.UtcNow, _config.FlushBatchSize);

        foreach (var entry in due)
        {
            // Null comes only from an empty payload or a JSON null literal, and such an entry is
            // logged and not updated; malformed JSON makes Deserialize throw, which propagates out
            // of this method.
            var evt = string.IsNullOrEmpty(entry.PayloadJson)
                ? null
                : JsonSerializer.Deserialize<ProfileSafeEvent>(entry.PayloadJson);

            if (evt == null)
            {
                _logger.LogWarning(nameof(EventPipelineService),
                    $"Event {entry.EventId}: payload could not be deserialized, entry skipped");
                continue;
            }

            var changed = false;

            // Only Pending states whose NextAttemptUtc is unset or already passed are tried;
            // Delivered, Skipped and FailedPermanent are final, and a state still in backoff waits
            // for a later flush.
            foreach (var sinkState in entry.Sinks.Where(s =>
                         s.Status == SinkDeliveryStatus.Pending &&
                         (s.NextAttemptUtc == null || s.NextAttemptUtc <= DateTime.UtcNow)))
            {
                // Matched by the SinkId saved at dispatch; an id that no current sink has gives
                // null and the state is skipped.
                var sink = _sinks.FirstOrDefault(s => s.SinkId == sinkState.SinkId);

                // Sink was disabled between dispatch and flush
                if (sink == null || !sink.IsEnabled)
                {
                    MarkSkipped(sinkState);
                    changed = true;
                    continue;
                }

                // Closes a state that has already reached the limit without sending again;
                // normally MarkFailed closes it right after the attempt that reaches MaxRetries.
                if (sinkState.AttemptCount >= _config.MaxRetries)
                {
                    MarkFailedPermanent(sinkState);
                    changed = true;
                    continue;
                }

                // Redaction is keyed by sink id, so each sink gets its own redacted copy while the
                // stored payload stays whole.
                var redactedEvt = _redaction.Apply(evt, sink.SinkId);
                var result = sink.TrySend(redactedEvt, _config.SendTimeoutSeconds);

                // AttemptCount records every dispatch of this sink's copy, success or failure;
                // MaxRetries therefore bounds total dispatches rather than retries-after-failure.
                sinkState.AttemptCount++;
                sinkState.LastAttemptUtc = DateTime.UtcNow;

                if (result.Success)
                {
                    MarkDelivered(sinkState);
                }
                else
                {
                    // Without an HTTP status the error text decides the class, and an unrecognised
                    // message counts as transient and is retried.
                    var failureClass = FailureClassifier.Classify(result.HttpStatus, result.Error);
                    MarkFailed(sinkState, result.Error, result.HttpStatus, failureClass);
                }

                changed = true;
            }

            // The store is written only when some sink state moved, so an entry whose sinks are
            // all still in backoff is not rewritten.
            if (changed)
            {
                entry.OverallState = ComputeOverallState(entry.Sinks);
                _queue.Update(entry);

                if (entry.OverallState == DeliveryState.DeadLettered)
                    _logger.LogWarning(nameof(EventPipelineService), $"Event {entry.EventId} dead-lettered");
            }
        }
    }

    /// <summary>Dispatch then flush one batch, observing cancellation between queue entries.</summary>
    public async Task DispatchAndFlushAsync(ProfileSafeEvent evt, CancellationToken cancellationToken = default)
    {
        Dispatch(evt);
        await FlushQueueAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Awaitable counterpart of <see cref="FlushQueue"/> for async hosts; observes the
    /// cancellation token between queue entries so a graceful stop cannot hang.
    /// </summary>
    public async Task FlushQueueAsync(CancellationToken cancellationToken = default)
    {
        var due = _queue.GetDue(DateTime.UtcNow, _config.FlushBatchSize);

        foreach (var entry in due)
        {
            // Checked only before each entry, so entries already processed have been saved when
            // the cancellation exception is thrown; the token also reaches each TrySendAsync.
            cancellationToken.ThrowIfCancellationRequested();

            var evt = string.IsNullOrEmpty(entry.PayloadJson)
                ? null
                : JsonSerializer.Deserialize<ProfileSafeEvent>(entry.PayloadJson);

            if (evt == null)
            {
                _logger.LogWarning(nameof(EventPipelineService),
                    $"Event {entry.EventId}: payload could not be deserialized, entry skipped");
                continue;
            }

            var changed = false;

            foreach (var sinkState in entry.Sinks.Where(s =>
                         s.Status == SinkDeliveryStatus.Pending &&
                         (s.NextAttemptUtc == null || s.NextAttemptUtc <= DateTime.UtcNow)))
            {
                var sink = _sinks.FirstOrDefault(s => s.SinkId == sinkState.SinkId);

                // Sink was disabled between dispatch and flush
                if (sink == null || !sink.IsEnabled)
                {
                    MarkSkipped(sinkState);
                    changed = true;
                    continue;
                }

                if (sinkState.AttemptCount >= _config.MaxRetries)
                {
                    MarkFailedPermanent(sinkState);
                    changed = true;
                    continue;
                }

                var redactedEvt = _redaction.Apply(evt, sink.SinkId);
                // A sink that returns a failed result on cancellation, as the webhook sink does,
                // is counted as an attempt and classified like any other failure; "Operation
                // cancelled" matches no keyword, so it is treated as transient and backed off.
                var result = await sink.TrySendAsync(redactedEvt, _config.SendTimeoutSeconds, cancellationToken)
                    .ConfigureAwait(false);

                // See FlushQueue: counts every dispatch, not retries-after-failure.
                sinkState.AttemptCount++;
                sinkState.LastAttemptUtc = DateTime.UtcNow;

                if (result.Success)
                {
                    MarkDelivered(sinkState);
                }
                else
                {
                    var failureClass = FailureClassifier.Classify(result.HttpStatus, result.Error);
                    MarkFailed(sinkState, result.Error, result.HttpStatus, failureClass);
                }

                changed = true;
            }

            if (changed)
            {
                entry.OverallState = ComputeOverallState(entry.Sinks);
                _queue.Update(entry);

                if (entry.OverallState == DeliveryState.DeadLettered)
                    _logger.LogWarning(nameof(EventPipelineService), $"Event {entry.EventId} dead-lettered");
            }
        }
    }

    private static void MarkDelivered(SinkDeliveryState sink)
    {
        sink.Status = SinkDeliveryStatus.Delivered;
        sink.NextAttemptUtc = null;
    }

    private void MarkFailed(SinkDeliveryState sink, string? error, int? httpStatus, FailureClass failureClass)
    {
        // The stored error is cut to 500 characters; the HTTP status is kept as given, including
        // null.
        sink.LastError = Truncate(error, 500);
        sink.LastHttpStatus = httpStatus;

        // Example with MaxRetries 10: the tenth failed send raises AttemptCount to 10 and the
        // state is closed here; after a first transient failure, AttemptCount 1 with the default
        // backoff schedules a retry about 7.5 to 12.5 seconds out.
        if (failureClass == FailureClass.Permanent || sink.AttemptCount >= _config.MaxRetries)
        {
            MarkFailedPermanent(sink);
            return;
        }

        sink.NextAttemptUtc = FailureClassifier.ComputeNextAttemptUtc(sink.AttemptCount, _config.Backoff);
    }

    private static void MarkFailedPermanent(SinkDeliveryState sink)
    {
        sink.Status = SinkDeliveryStatus.FailedPermanent;
        sink.NextAttemptUtc = null;
    }

    private static void MarkSkipped(SinkDeliveryState sink)
    {
        sink.Status = SinkDeliveryStatus.Skipped;
        sink.NextAttemptUtc = null;
    }

    /// <summary>
    /// Only sinks flagged critical take part; the state of non-critical sinks never changes the
    /// result.
    /// </summary>
    private static DeliveryState ComputeOverallState(List<SinkDeliveryState> sinks)
    {
        var critical = sinks.Where(s => s.IsCritical).ToList();
        // All on an empty list is true, so an entry with no critical sinks becomes Delivered at
        // its first saved change even while non-critical sinks are still Pending.
        var allCriticalDone = critical.All(s =>
            s.Status == SinkDeliveryStatus.Delivered || s.Status == SinkDeliveryStatus.Skipped);
        // Example: one critical sink FailedPermanent and another Delivered, none Pending, gives
        // DeadLettered, because this check runs before the PartiallyDelivered one.
        var anyCriticalDead = critical.Any(s => s.Status == SinkDeliveryStatus.FailedPermanent);
        var anyCriticalPending = critical.Any(s => s.Status == SinkDeliveryStatus.Pending);

        // Delivered only once every critical sink is settled (delivered or skipped)
        if (allCriticalDone) return DeliveryState.Delivered;
        // No critical sink left to retry and at least one failed permanently
        if (anyCriticalDead && !anyCriticalPending) return DeliveryState.DeadLettered;
        // Reached only while some critical sink is still Pending: the entry is PartiallyDelivered
        // if another critical sink was delivered, otherwise Pending.
        if (critical.Any(s => s.Status == SinkDeliveryStatus.Delivered)) return DeliveryState.PartiallyDelivered;

        return DeliveryState.Pending;
    }

    /// <summary>
    /// Null passes through unchanged; a longer string keeps its first max characters.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s != null && s.Length > max ? s[..max] : s;
}
