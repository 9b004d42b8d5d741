using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>
/// Filter for querying dead-lettered queue entries.
/// </summary>
public class DeadLetterFilter
{
    public string? SinkId { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int? HttpStatus { get; set; }
    public bool IncludeResolved { get; set; }
    public string? ErrorContains { get; set; }
}

/// <summary>
/// Aggregate counts for dashboard display.
/// </summary>
public class QueueSummary
{
    public int TotalPending { get; set; }
    public int TotalPartiallyDelivered { get; set; }
    public int TotalDeadLettered { get; set; }
    public DateTime? OldestPendingUtc { get; set; }
    public Dictionary<string, SinkSummary> PerSink { get; set; } = new();
}

public class SinkSummary
{
    public int Pending { get; set; }
    public int Delivered { get; set; }
    public int FailedPermanent { get; set; }
    public int Skipped { get; set; }
}

public class NdjsonEventQueueStore : IEventQueueStore, IDisposable
{
    private readonly object _lock = new();
    private readonly string _queuePath;
    private readonly string _deadLetterPath;
    private readonly string _folder;
    // Cross-process mutex over the queue files. A local `lock` only serialises threads inside
    // one process, while several processes may enqueue/flush this same queue folder.
    private readonly Mutex _processMutex;
    // Bounded so a wedged writer can't park every delivery loop forever.
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
    private static readonly JsonSerializerOptions IndentedOpts = new() { WriteIndented = true };

    public Action<string>? OnWarning { get; set; }

    public NdjsonEventQueueStore(string eventPipelineFolder)
    {
        _folder = eventPipelineFolder;
        Directory.CreateDirectory(eventPipelineFolder);
        _queuePath = Path.Combine(eventPipelineFolder, "queue.jsonl");
        _deadLetterPath = Path.Combine(eventPipelineFolder, "deadletter.jsonl");
        // Named mutex shared across processes. SHA-256 of the normalised folder path
        // (truncated to 10 bytes / 20 hex) -> the SAME queue folder yields the SAME
        // mutex name in every process; distinct roots diverge.
        string normalised = Path.GetFullPath(eventPipelineFolder)
            .TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        // Hashing lowercased, trimmed full paths means "C:\Q\" and "c:\q" map to one mutex; 10
        // bytes give a 20-hex-character suffix.
        byte[] sha256 = SHA256.HashData(Encoding.UTF8.GetBytes(normalised));
        string queueHash = Convert.ToHexString(sha256, 0, 10);
        _processMutex = SharedMutex.CreateForAuthenticatedUsers("APS_Queue_" + queueHash);
    }

    public void Enqueue(QueueEntry entry) => WithLock(() =>
    {
        var json = JsonSerializer.Serialize(entry);
        // Creating the file with shared access first keeps a later append from another process
        // from failing on permissions.
        EnsureSharedQueueFile(_queuePath);
        File.AppendAllText(_queuePath, json + Environment.NewLine);
    });

    private static void EnsureSharedQueueFile(string path)
    {
        // Create the queue file with shared read/write access so other processes can
        // append to it regardless of which process performs the first enqueue.
        if (File.Exists(path)) return;
        FileAclHelper.CreateSharedWritable(path, string.Empty, failClosed: true);
    }

    /// <summary>
    /// Only entries with at least one Pending sink whose NextAttemptUtc is unset or already past
    /// are returned, in file order, capped at maxItems.
    /// </summary>
    public List<QueueEntry> GetDue(DateTime nowUtc, int maxItems = 100) =>
        WithLock(() => LoadAll(_queuePath)
            .Where(e => e.OverallState is DeliveryState.Pending or DeliveryState.PartiallyDelivered)
            .Where(e => e.Sinks.Any(s => s.Status == SinkDeliveryStatus.Pending && (s.NextAttemptUtc == null || s.NextAttemptUtc <= nowUtc)))
            .Take(maxItems).ToList());

    /// <summary>
    /// Uses the default cap of 100, so more pending entries than that are not all returned.
    /// </summary>
    public List<QueueEntry> GetPending() => GetDue(DateTime.UtcNow);

    public QueueEntry? GetEntry(Guid eventId) => WithLock(() =>
        LoadAll(_queuePath).FirstOrDefault(e => e.EventId == eventId)
        ?? LoadAll(_deadLetterPath).FirstOrDefault(e => e.EventId == eventId));

    /// <summary>
    /// Get per-sink delivery status for a single entry.
    /// </summary>
    public List<SinkDeliveryState> GetSinkStatus(Guid eventId) => WithLock(() =>
    {
        // The active queue is checked before the dead-letter file, so an id present in both
        // resolves to the queued copy.
        var entry = LoadAll(_queuePath).FirstOrDefault(e => e.EventId == eventId)
                    ?? LoadAll(_deadLetterPath).FirstOrDefault(e => e.EventId == eventId);
        return entry?.Sinks ?? new List<SinkDeliveryState>();
    });

    public void Update(QueueEntry entry) => WithLock(() =>
    {
        var all = LoadAll(_queuePath);
        var idx = all.FindIndex(e => e.EventId == entry.EventId);
        // An id not found in the queue is ignored, but the file is still rewritten, which also
        // drops any corrupt lines LoadAll moved aside.
        if (idx >= 0)
        {
            if (entry.OverallState == DeliveryState.Delivered)
                all.RemoveAt(idx);
            else if (entry.OverallState == DeliveryState.DeadLettered)
            {
                // The dead-letter append happens before the queue rewrite; if the rewrite throws,
                // the entry exists in both files.
                var json = JsonSerializer.Serialize(entry);
                File.AppendAllText(_deadLetterPath, json + Environment.NewLine);
                all.RemoveAt(idx);
            }
            else
                all[idx] = entry;
        }
        WriteAllAtomic(_queuePath, all);
    });

    /// <summary>
    /// Aggregate counts for active queue entries.
    /// </summary>
    public QueueSummary GetActiveSummary() => WithLock(() => BuildSummary(LoadAll(_queuePath)));

    /// <summary>
    /// Aggregate counts for dead-lettered entries.
    /// </summary>
    public QueueSummary GetDeadLetterSummary() => WithLock(() => BuildSummary(LoadAll(_deadLetterPath)));

    private static QueueSummary BuildSummary(List<QueueEntry> entries)
    {
        var summary = new QueueSummary
        {
            TotalPending = entries.Count(e => e.OverallState == DeliveryState.Pending),
            TotalPartiallyDelivered = entries.Count(e => e.OverallState == DeliveryState.PartiallyDelivered),
            TotalDeadLettered = entries.Count(e => e.OverallState == DeliveryState.DeadLettered),
            OldestPendingUtc = entries.Where(e => e.OverallState is DeliveryState.Pending or DeliveryState.PartiallyDelivered)
                .OrderBy(e => e.CreatedUtc).FirstOrDefault()?.CreatedUtc
        };

        // Null or empty sink ids are counted nowhere in PerSink but their entries still count in
        // the totals.
        var sinkIds = entries.SelectMany(e => e.Sinks).Select(s => s.SinkId).Distinct();
        foreach (var sinkId in sinkIds)
        {
            if (string.IsNullOrEmpty(sinkId)) continue;
            var sinkStates = entries.SelectMany(e => e.Sinks).Where(s => s.SinkId == sinkId).ToList();
            summary.PerSink[sinkId] = new SinkSummary
            {
                Pending = sinkStates.Count(s => s.Status == SinkDeliveryStatus.Pending),
                Delivered = sinkStates.Count(s => s.Status == SinkDeliveryStatus.Delivered),
                FailedPermanent = sinkStates.Count(s => s.Status == SinkDeliveryStatus.FailedPermanent),
                Skipped = sinkStates.Count(s => s.Status == SinkDeliveryStatus.Skipped)
            };
        }
        return summary;
    }

    /// <summary>
    /// Query dead-lettered entries with optional filters.
    /// </summary>
    public List<QueueEntry> GetDeadLettered(DeadLetterFilter? filter = null) => WithLock(() =>
    {
        var all = LoadAll(_deadLetterPath);
        // With no filter, resolved entries are included; a non-null filter hides them unless
        // IncludeResolved is set.
        if (filter == null) return all;

        if (!filter.IncludeResolved)
            all = all.Where(e => !e.IsResolved).ToList();

        if (!string.IsNullOrEmpty(filter.SinkId))
            all = all.Where(e => e.Sinks.Any(s => s.SinkId == filter.SinkId)).ToList();

        if (filter.From.HasValue)
            all = all.Where(e => e.CreatedUtc >= filter.From.Value).ToList();

        if (filter.To.HasValue)
            all = all.Where(e => e.CreatedUtc <= filter.To.Value).ToList();

        if (filter.HttpStatus.HasValue)
            all = all.Where(e => e.Sinks.Any(s => s.LastHttpStatus == filter.HttpStatus.Value)).ToList();

        var errorContains = filter.ErrorContains;
        if (!string.IsNullOrEmpty(errorContains))
            all = all.Where(e => e.Sinks.Any(s =>
                s.LastError != null && s.LastError.Contains(errorContains, StringComparison.OrdinalIgnoreCase))).ToList();

        return all;
    });

    /// <summary>
    /// Re-queue dead-lettered entries back into the pending queue.
    /// </summary>
    public void RequeueDeadLettered(Guid eventId, string? sinkId = null) => WithLock(() =>
    {
        var deadLetters = LoadAll(_deadLetterPath);
        var entry = deadLetters.FirstOrDefault(e => e.EventId == eventId);
        if (entry == null) return;

        // Given a sinkId, that sink is reset whatever its status; without one, only
        // FailedPermanent sinks are reset and Delivered or Skipped sinks stay as they were.
        foreach (var sink in sinkId != null
            ? entry.Sinks.Where(s => s.SinkId == sinkId)
            : entry.Sinks.Where(s => s.Status == SinkDeliveryStatus.FailedPermanent))
        {
            sink.Status = SinkDeliveryStatus.Pending;
            sink.AttemptCount = 0;
            sink.LastError = null;
            sink.LastHttpStatus = null;
            sink.LastAttemptUtc = null;
            sink.NextAttemptUtc = null;
        }

        entry.OverallState = DeliveryState.Pending;
        entry.IsResolved = false;
        entry.ResolvedUtc = null;
        entry.ResolvedComment = null;

        // The entry is appended to the queue before the dead-letter file is rewritten, so a failed
        // append leaves it dead-lettered instead of losing it from both files.
        var json = JsonSerializer.Serialize(entry);
        File.AppendAllText(_queuePath, json + Environment.NewLine);

        deadLetters.Remove(entry);
        WriteAllAtomic(_deadLetterPath, deadLetters);
    });

    /// <summary>
    /// Mark a dead-lettered entry as manually resolved/investigated.
    /// </summary>
    public void ResolveDeadLetter(Guid eventId, string? comment = null) => WithLock(() =>
    {
        var all = LoadAll(_deadLetterPath);
        var entry = all.FirstOrDefault(e => e.EventId == eventId);
        if (entry == null) return;

        entry.IsResolved = true;
        entry.ResolvedUtc = DateTime.UtcNow;
        entry.ResolvedComment = comment;
        WriteAllAtomic(_deadLetterPath, all);
    });

    /// <summary>
    /// Purge dead-lettered entries older than the specified date.
    /// </summary>
    public void PurgeDeadLettered(DateTime olderThan) => WithLock(() =>
    {
        // Entries created at or after olderThan are kept; only strictly older ones are dropped,
        // resolved or not.
        var all = LoadAll(_deadLetterPath).Where(e => e.CreatedUtc >= olderThan).ToList();
        WriteAllAtomic(_deadLetterPath, all);
    });

    /// <summary>
    /// Export a dead-lettered entry to indented JSON.
    /// </summary>
    public string? ExportDeadLetter(Guid eventId) => WithLock(() =>
    {
        var entry = LoadAll(_deadLetterPath).FirstOrDefault(e => e.EventId == eventId);
        if (entry == null) return null;
        // Indented for human reading; ExportedUtc reflects export time, not the entry's history.
        return JsonSerializer.Serialize(new
        {
            ExportedUtc = DateTime.UtcNow,
            entry.EventId,
            entry.CreatedUtc,
            entry.OverallState,
            entry.IsResolved,
            entry.ResolvedUtc,
            entry.ResolvedComment,
            Sinks = entry.Sinks.Select(s => new { s.SinkId, s.Status, s.IsCritical, s.AttemptCount, s.LastAttemptUtc, s.NextAttemptUtc, s.LastError, s.LastHttpStatus }),
            entry.PayloadJson
        }, IndentedOpts);
    });

    private List<QueueEntry> LoadAll(string path)
    {
        if (!File.Exists(path)) return new List<QueueEntry>();
        var lines = File.ReadAllLines(path);
        var result = new List<QueueEntry>(lines.Length);
        var corrupt = new List<string>();
        foreach (var line in lines)
        {
            // Blank lines, such as the trailing newline WriteAllAtomic adds, are skipped without
            // being treated as corrupt.
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var entry = JsonSerializer.Deserialize<QueueEntry>(line);
                if (entry != null) result.Add(entry);
            }
            catch (Exception ex)
            {
                // Corrupt lines are left out of the result, so the next rewrite of this file
                // removes them from it; the .corrupt copy is the only record.
                corrupt.Add(line);
                OnWarning?.Invoke($"Corrupt queue line skipped: {ex.Message} | Line: {Truncate(line, 200)}");
            }
        }
        // Preserve unparseable lines so they can be inspected/repaired (best-effort; never fatal).
        if (corrupt.Count > 0)
        {
            var corruptPath = path + ".corrupt";
            try
            {
                File.AppendAllLines(corruptPath, corrupt);
                OnWarning?.Invoke($"{corrupt.Count} corrupt line(s) moved to {corruptPath}");
            }
            catch { /* best-effort */ }
        }
        return result;
    }

    private static void WriteAllAtomic(string path, List<QueueEntry> entries)
    {
        var lines = entries.Select(e => JsonSerializer.Serialize(e));
        // A trailing newline keeps later AppendAllText calls on their own line.
        var content = string.Join(Environment.NewLine, lines) + Environment.NewLine;

        if (FileAclHelper.WriteAllTextShared(path, content, failClosed: true))
            return;

        // Fallback: stage via a uniquely named temp file + atomic move. If the
        // staging/move fails, clean up the temp file and rethrow to the caller.
        var tempPath = path + ".tmp." + Guid.NewGuid().ToString("N")[..8];
        try
        {
            File.WriteAllText(tempPath, content);
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* best-effort */ }
            throw;
        }
    }

    private static string? Truncate(string? s, int max) => s?.Length > max ? s[..max] + "..." : s;

    private void WithLock(Action action) => WithLock(() => { action(); return (object?)null; });

    private T WithLock<T>(Func<T> func)
    {
        // The in-process lock is taken before the mutex so threads of one process queue here
        // instead of all waiting on the mutex.
        lock (_lock) // Fast in-process exclusion
        {
            var lockTaken = AcquireProcessMutex();
            try
            {
                return func();
            }
            finally
            {
                // ApplicationException from releasing a mutex not owned by this thread is
                // swallowed so it can't mask the original exception.
                if (lockTaken) { try { _processMutex.ReleaseMutex(); } catch (ApplicationException) { } }
            }
        }
    }

    /// <summary>
    /// Take exclusive (cross-process) ownership of the queue mutex, bounded by
    /// <see cref="LockTimeout"/>. Throws <see cref="TimeoutException"/> on timeout
    /// instead of touching the shared queue files without cross-process exclusion.
    /// </summary>
    private bool AcquireProcessMutex()
    {
        try
        {
            if (_processMutex.WaitOne(LockTimeout))
                return true;
        }
        catch (AbandonedMutexException)
        {
            // The previous holder crashed/was killed mid-operation; take ownership and surface it.
            OnWarning?.Invoke("Event queue lock was abandoned by a crashed writer — ownership taken over.");
            // Data written by the crashed holder may be half-finished; LoadAll's corrupt-line
            // handling covers partial lines.
            return true;
        }

        throw new TimeoutException(
            $"The event-pipeline queue lock was not granted within {LockTimeout.TotalSeconds:0}s. " +
            $"The operation was skipped instead of writing the shared queue without cross-process exclusion, which could drop queued audit events.");
    }

    public void Dispose()
    {
        _processMutex?.Dispose();
        GC.SuppressFinalize(this);
    }
}
