/*
 * Appends audit entries to monthly CSV files, each row numbered and hash-chained to the row
 * before. Each write runs under an in-process lock and then a named mutex derived from the folder
 * path. Under both, it reads the last row on disk for the next sequence number and PreviousHash,
 * fills in the machine and user fields, seals the row and appends it. Only after a successful
 * append does it raise AuditEntryWritten and send an event through the dispatcher. Failures at any
 * of these steps are logged and not rethrown.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Formatters;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Audit;

/// <summary>
/// Writes the hash-chained audit trail: one CSV row per entry in
/// <c>&lt;AuditFolder&gt;/audit_yyyy-MM.csv</c> (UTC month), numbered in sequence, each row chained to
/// the previous one by <c>PreviousHash</c> and sealed by <c>EntryHash</c> (HMAC-SHA256 under the
/// machine key, plain SHA-256 without one). Shared across processes through a named mutex; never
/// throws into its caller.
/// </summary>
public sealed class AuditLogService : IAuditLogService
{
    /// <summary>
    /// If the cross-process lock is not obtained within LockTimeout, the entry is dropped and an
    /// error is logged.
    /// </summary>
    private const string Component = nameof(AuditLogService);
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

    // The GUI is the process that has WPF loaded; worked out once, at the process's first entry.
    private static readonly Lazy<InterfaceType> ProcessInterface = new(() =>
        AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework")
            ? InterfaceType.GUI
            : InterfaceType.CLI);

    private readonly ILogger _logger;
    private readonly string _auditFolder;
    private readonly IEventDispatcher? _eventDispatcher;
    private readonly MachineSecretStore _secretStore;
    /// <summary>
    /// _sync keeps threads of this process from entering the mutex wait together. _processMutex is
    /// created on the first write and reused after that.
    /// </summary>
    private readonly object _sync = new();
    private Mutex? _processMutex;

    /// <inheritdoc />
    public event Action<AuditEntry>? AuditEntryWritten;

    /// <summary>
    /// The event dispatcher may be null, in which case entries are only written to the file.
    /// </summary>
    public AuditLogService(ILogger logger, string auditFolder, IEventDispatcher? eventDispatcher, MachineSecretStore secretStore)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _auditFolder = auditFolder ?? throw new ArgumentNullException(nameof(auditFolder));
        _eventDispatcher = eventDispatcher;
        _secretStore = secretStore ?? throw new ArgumentNullException(nameof(secretStore));
    }

    /// <inheritdoc />
    public void LogAudit(
        AuditAction action,
        string target,
        bool success,
        string details = "",
        long durationMs = 0,
        int? folderCount = null,
        int? fileCount = null,
        long? dataSize = null,
        int? registryKeyCount = null,
        int? registryValueCount = null,
        string? errorMessage = null,
        AuditDetailedInfo? detailedInfo = null)
    {
        // A null target or null details become empty strings, and the detailed path lists are
        // folded into Details before the write.
        LogAudit(new AuditEntry
        {
            Action = action,
            Target = target ?? string.Empty,
            Success = success,
            Details = AppendDetailedInfo(details ?? string.Empty, detailedInfo),
            DurationMs = durationMs,
            FolderCount = folderCount,
            FileCount = fileCount,
            DataSize = dataSize,
            RegistryKeyCount = registryKeyCount,
            RegistryValueCount = registryValueCount,
            ErrorMessage = errorMessage
        });
    }

    /// <summary>
    /// Writes the entry; the service sets its time, sequence, hashes and the user, machine, OS,
    /// version and interface fields.
    /// </summary>
    public void LogAudit(AuditEntry entry)
    {
        try
        {
            // False means the lock timed out. The entry was not written, so no event is raised and
            // nothing is dispatched.
            if (!Append(entry))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the write ends up here, including one caused by a null entry.
            _logger.LogError(Component, $"Audit entry {entry?.Action} could not be written: {ex.Message}");
            return;
        }

        try
        {
            // Handlers run synchronously on the caller's thread after both locks are released. A
            // failing handler is logged and does not stop the dispatch.
            AuditEntryWritten?.Invoke(entry);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(Component, "AuditEntryWritten handler failed: " + ex.Message);
        }

        Dispatch(entry);
    }

    private bool Append(AuditEntry entry)
    {
        lock (_sync)
        {
            // The mutex name is derived from the folder, so every process writing the same folder
            // waits on the same mutex.
            _processMutex ??= SharedMutex.CreateForAuthenticatedUsers("APS_Audit_" + FolderHash(_auditFolder));
            bool lockTaken;
            try
            {
                lockTaken = _processMutex.WaitOne(LockTimeout);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner exited while holding it. The wait
                // still grants ownership, so the write goes ahead.
                lockTaken = true;
            }

            if (!lockTaken)
            {
                _logger.LogError(Component, $"Audit log lock timed out; entry {entry.Action} not written.");
                return false;
            }

            try
            {
                Directory.CreateDirectory(_auditFolder);
                // The last sequence number and hash are read from disk inside the lock, so two
                // processes cannot take the same number, and the chain follows whatever was
                // appended last.
                var (lastSequence, lastHash) = ReadLastEntry();
                Fill(entry, lastSequence + 1, lastHash);

                // Read per entry, so a key provisioned while the process runs seals the next entry.
                byte[]? key = AuditHashCalculator.TryReadKey(_secretStore, _logger);
                // The row is built while EntryHash is still empty. ComputeEntryHash skips that
                // column, and the result is then stored in both the entry and the row.
                string[] row = ToRow(entry);
                entry.EntryHash = AuditHashCalculator.ComputeEntryHash(row, key);
                row[AuditHashCalculator.EntryHashColumn] = entry.EntryHash;

                // The file name comes from the entry's UTC month. A new month starts a new file,
                // while the sequence continues from the newest existing file.
                string path = Path.Combine(_auditFolder,
                    "audit_" + entry.TimestampUtc.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".csv");
                // The header passed here is the same Columns row that AuditIntegrityService
                // compares against.
                FileAclHelper.CreateSharedWritable(path, CsvHelper.BuildRow(AuditHashCalculator.Columns) + Environment.NewLine);
                File.AppendAllText(path, CsvHelper.BuildRow(row) + Environment.NewLine);
                return true;
            }
            finally
            {
                // Released in finally, so a failed append does not leave other processes waiting
                // on the mutex.
                _processMutex.ReleaseMutex();
            }
        }
    }

    /// <summary>Sequence number and hash of the last row of the newest audit file; (0, null) when none.</summary>
    private (long Sequence, string? Hash) ReadLastEntry()
    {
        // Names sort by their yyyy-MM part in descending ordinal order, so the newest month is
        // tried first. A file without data rows is skipped in favour of the next older one.
        foreach (string file in Directory.GetFiles(_auditFolder, "audit_*.csv").OrderByDescending(f => f, StringComparer.Ordinal))
        {
            string[] lines = File.ReadAllLines(file);
            string? last = lines.Skip(1).LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
            if (last is null)
            {
                continue;
            }

            string[] header = CsvHelper.ParseLine(lines[0]);
            string[] fields = CsvHelper.ParseLine(last);
            // Fields are looked up by header name rather than position, and a missing column
            // yields an empty string.
            string Field(string name)
            {
                int col = Array.FindIndex(header, h => h.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
                return col >= 0 && col < fields.Length ? fields[col] : string.Empty;
            }

            // If the number cannot be parsed, the sequence becomes 0, so the next entry is
            // numbered #1.
            long.TryParse(Field("SequenceNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long sequence);
            return (sequence, Field("EntryHash"));
        }

        // With no file and no data rows, the first entry gets #1 and no PreviousHash.
        return (0, null);
    }

    /// <summary>
    /// Overwrites whatever the caller put in these fields.
    /// </summary>
    private static void Fill(AuditEntry entry, long sequence, string? previousHash)
    {
        entry.TimestampUtc = DateTime.UtcNow;
        entry.SequenceNumber = sequence;
        // An empty hash from the last row is stored as null and written as an empty field.
        entry.PreviousHash = string.IsNullOrEmpty(previousHash) ? null : previousHash;
        entry.UserId = Environment.UserName;
        entry.UserSid = string.Empty;
        entry.AuthMethod = AuthenticationMethod.Local;
        if (OperatingSystem.IsWindows())
        {
            entry.UserSid = WindowsIdentity.GetCurrent().User?.Value ?? string.Empty;
            // A user domain that differs from the machine name marks a domain account, recorded as
            // Windows authentication. Otherwise the entry is marked Local, as it is on every
            // non-Windows system.
            if (!string.Equals(Environment.UserDomainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                entry.AuthMethod = AuthenticationMethod.Windows;
            }
        }

        entry.MachineName = Environment.MachineName;
        entry.OsVersion = Environment.OSVersion.VersionString;
        entry.ApplicationVersion = SiemMessageFormatter.ProductVersion;
        entry.Interface = ProcessInterface.Value;

        // The trail is read one line per row, so no field may hold a line break.
        entry.Target = SingleLine(entry.Target);
        entry.Details = SingleLine(entry.Details);
        entry.ErrorMessage = entry.ErrorMessage is null ? null : SingleLine(entry.ErrorMessage);
        entry.OperationId = entry.OperationId is null ? null : SingleLine(entry.OperationId);
    }

    /// <summary>
    /// The order must match AuditHashCalculator.Columns, because both the writer and the verifier
    /// index by it. The verifier hashes the stored strings, so a format change here does not
    /// invalidate rows that are already written.
    /// </summary>
    private static string[] ToRow(AuditEntry e) => new[]
    {
        e.TimestampUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        e.SequenceNumber.ToString(CultureInfo.InvariantCulture),
        e.UserId,
        e.UserSid,
        e.AuthMethod.ToString(),
        e.MachineName,
        e.OsVersion,
        e.ApplicationVersion ?? string.Empty,
        e.Interface.ToString(),
        e.Action.ToString(),
        e.Target,
        e.Success.ToString(),
        e.Details,
        e.DurationMs.ToString(CultureInfo.InvariantCulture),
        Number(e.FolderCount),
        Number(e.FileCount),
        Number(e.RegistryKeyCount),
        Number(e.RegistryValueCount),
        Number(e.DataSize),
        e.ErrorMessage ?? string.Empty,
        e.EntryHash,
        e.PreviousHash ?? string.Empty,
        e.OperationId ?? string.Empty
    };

    /// <summary>
    /// A null count is written as an empty field, and numbers use the invariant culture.
    /// </summary>
    private static string Number<T>(T? value) where T : struct, IFormattable =>
        value?.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// "\r\n" is replaced first so that it becomes one space rather than two; for example, "a\r\nb"
    /// becomes "a b".
    /// </summary>
    private static string SingleLine(string value) =>
        value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Each non-empty list is appended with its label. For example, "Export done" with FilePaths
    /// [x, y] becomes "Export done | Files: x; y", and empty lists add nothing.
    /// </summary>
    private static string AppendDetailedInfo(string details, AuditDetailedInfo? info)
    {
        if (info is null)
        {
            return details;
        }

        var sb = new StringBuilder(details);
        void Add(string label, List<string> items)
        {
            if (items.Count > 0)
            {
                sb.Append(" | ").Append(label).Append(": ").Append(string.Join("; ", items));
            }
        }

        Add("Folders", info.FolderPaths);
        Add("Files", info.FilePaths);
        Add("RegistryKeys", info.RegistryKeys);
        Add("RegistryValues", info.RegistryValues);
        return sb.ToString();
    }

    private static string FolderHash(string folder)
    {
        // Same folder, same mutex in every process (as NdjsonEventQueueStore names its queue mutex).
        string normalised = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar).ToLowerInvariant();
        // Hex of the first 10 bytes of SHA-256, giving 20 characters. Normalising first makes
        // "C:\Audit\" and "c:\audit" produce the same mutex name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalised)), 0, 10);
    }

    private void Dispatch(AuditEntry entry)
    {
        // With no dispatcher or no active sinks, no event object is built at all.
        if (_eventDispatcher is null || !_eventDispatcher.HasActiveSinks)
        {
            return;
        }

        try
        {
            // An entry whose OperationId does not parse as a GUID gets a new random one, so such
            // events cannot be matched to each other by OperationId.
            _eventDispatcher.Dispatch(new ProfileSafeEvent
            {
                TimestampUtc = entry.TimestampUtc,
                Severity = EventSeverityMapper.GetSeverity(entry),
                Source = entry.Interface.ToString(),
                OperationId = Guid.TryParse(entry.OperationId, out Guid operationId) ? operationId : Guid.NewGuid(),
                Category = "Audit",
                Action = entry.Action.ToString(),
                PayloadType = "AuditEntry",
                Payload = new AuditEventPayload
                {
                    Target = entry.Target,
                    Success = entry.Success,
                    Details = entry.Details,
                    ErrorMessage = entry.ErrorMessage
                }
            });
        }
        catch (Exception ex)
        {
            // A dispatch failure is only logged, because the entry is already on disk by this
            // point.
            _logger.LogWarning(Component, $"Audit event {entry.Action} could not be dispatched: {ex.Message}");
        }
    }
}
