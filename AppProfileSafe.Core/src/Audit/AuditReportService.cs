using System.Globalization;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Audit;

/// <summary>Reads the monthly audit files (audit_*.csv), parses them, and produces reports and summaries.</summary>
public sealed class AuditReportService
{
    private readonly ILogger _logger;
    private readonly string _auditFolder;

    public AuditReportService(ILogger logger, string auditLogPath)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _auditFolder = auditLogPath ?? throw new ArgumentNullException(nameof(auditLogPath));
    }

    /// <summary>Gets the folder where audit files are stored.</summary>
    public string AuditFolder => _auditFolder;

    /// <summary>Gets all available audit files.</summary>
    public List<string> GetAvailableLogFiles()
    {
        if (!Directory.Exists(_auditFolder))
            return [];

        // Full paths sort descending with the default string comparer, so newest-first holds only while the part after
        // "audit_" sorts the same way as creation order.
        return Directory.GetFiles(_auditFolder, "audit_*.csv")
            .OrderByDescending(f => f)
            .ToList();
    }

    /// <summary>Reads all audit entries from all audit files.</summary>
    public List<AuditEntry> ReadAllEntries()
    {
        // Files that fail to read are logged and skipped, so one damaged file never hides the
        // entries of the others.
        var entries = new List<AuditEntry>();
        var logFiles = GetAvailableLogFiles();

        foreach (string logFile in logFiles)
        {
            try
            {
                entries.AddRange(ReadEntriesFromFile(logFile));
            }
            catch (Exception ex)
            {
                _logger.LogError("AuditReportService", $"Failed to read audit file {logFile}: {ex.Message}");
            }
        }

        // Entries are merged from every file and then ordered by sequence number, not by timestamp
        // or by file.
        return entries.OrderBy(e => e.SequenceNumber).ToList();
    }

    /// <summary>Reads entries from a specific audit file (CSV).</summary>
    public List<AuditEntry> ReadEntriesFromFile(string filePath)
    {
        var entries = new List<AuditEntry>();

        if (!File.Exists(filePath))
            return entries;

        // Read all lines, parse the header to get column positions
        var allLines = AuditIntegrityService.ReadAllLinesShared(filePath);
        // A header with no data rows, or an empty file, gives an empty list instead of an error.
        if (allLines.Length < 2)
            return entries;

        // Parse header row
        var header = CsvHelper.ParseLine(allLines[0]);
        // Header lookup ignores case and surrounding spaces, so a reordered or recased header
        // still maps. If a name repeats, the later column wins.
        var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < header.Length; i++)
        {
            colMap[header[i].Trim()] = i;
        }

        // Process data rows, one record per line
        for (int i = 1; i < allLines.Length; i++)
        {
            // Blank lines are skipped without a warning. A row that throws is logged with its
            // index i, where the header counts as row 0.
            if (string.IsNullOrWhiteSpace(allLines[i]))
                continue;

            try
            {
                // A row is read from a single line, so a quoted field that spans lines is split
                // into broken records.
                var entry = ParseCsvRecord(allLines[i], colMap);
                if (entry != null)
                    entries.Add(entry);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("AuditReportService", $"Failed to parse record {i} in {filePath}: {ex.Message}");
            }
        }

        return entries;
    }

    /// <summary>Queries entries with filters.</summary>
    public List<AuditEntry> Query(
        DateTime? startDate = null,
        DateTime? endDate = null,
        string? userId = null,
        AuditAction? action = null,
        bool? success = null)
    {
        var entries = ReadAllEntries();

        // Both date bounds are inclusive and are compared against UTC timestamps, so callers
        // should pass UTC values.
        if (startDate.HasValue)
            entries = entries.Where(e => e.TimestampUtc >= startDate.Value).ToList();

        if (endDate.HasValue)
            entries = entries.Where(e => e.TimestampUtc <= endDate.Value).ToList();

        // The user filter is a case-insensitive substring match. For example "ann" matches both
        // "ann" and "joanne".
        if (!string.IsNullOrWhiteSpace(userId))
            entries = entries.Where(e => e.UserId.Contains(userId, StringComparison.OrdinalIgnoreCase)).ToList();

        if (action.HasValue)
            entries = entries.Where(e => e.Action == action.Value).ToList();

        if (success.HasValue)
            entries = entries.Where(e => e.Success == success.Value).ToList();

        return entries;
    }

    /// <summary>Gets a summary of audit log statistics.</summary>
    public AuditSummary GetSummary(DateTime? startDate = null, DateTime? endDate = null)
    {
        // Export and import counts take only the completion actions, so a run that writes a
        // Started and a Completed entry counts once.
        var entries = Query(startDate, endDate);

        return new AuditSummary
        {
            TotalEntries = entries.Count,
            SuccessCount = entries.Count(e => e.Success),
            FailureCount = entries.Count(e => !e.Success),
            ExportCount = entries.Count(e => e.Action == AuditAction.ExportCompleted || e.Action == AuditAction.ExportCompletedWithErrors),
            ImportCount = entries.Count(e => e.Action == AuditAction.ImportCompleted || e.Action == AuditAction.ImportCompletedWithErrors),
            UniqueUsers = entries.Select(e => e.UserId).Distinct().Count(),
            DateRange = entries.Any()
                ? FormattableString.Invariant($"{entries.Min(e => e.TimestampUtc):yyyy-MM-dd} to {entries.Max(e => e.TimestampUtc):yyyy-MM-dd}")
                : "No data"
        };
    }

    /// <summary>Parses a CSV record into an AuditEntry.</summary>
    private AuditEntry? ParseCsvRecord(string record, Dictionary<string, int> colMap)
    {
        // Returns null, never throws, for a blank or unparsable record, and the caller drops it.
        if (string.IsNullOrWhiteSpace(record)) return null;

        var fields = CsvHelper.ParseLine(record);

        // Helper to safely get a field by column name, with default if column doesn't exist
        string Field(string name)
        {
            // A missing column, or a short row, yields an empty string. Required fields then fail
            // to parse and the row is dropped.
            if (!colMap.TryGetValue(name, out int col) || col >= fields.Length)
                return "";
            return fields[col];
        }

        try
        {
            // TimestampUtc, SequenceNumber, Action and Success are strict, and any failure among
            // them rejects the whole row. Unknown enums fall back to Unknown, a bad duration
            // becomes 0, and a bad count becomes null.
            return new AuditEntry
            {
                TimestampUtc = DateTime.Parse(Field("TimestampUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
                SequenceNumber = long.Parse(Field("SequenceNumber"), CultureInfo.InvariantCulture),
                UserId = Field("UserId"),
                UserSid = Field("UserSid"),
                AuthMethod = Enum.TryParse<AuthenticationMethod>(Field("AuthMethod"), out var auth) ? auth : AuthenticationMethod.Unknown,
                MachineName = Field("MachineName"),
                OsVersion = Field("OsVersion"),
                ApplicationVersion = Field("ApplicationVersion"),
                Interface = Enum.TryParse<InterfaceType>(Field("Interface"), out var iface) ? iface : InterfaceType.Unknown,
                Action = Enum.Parse<AuditAction>(Field("Action")),
                Target = Field("Apps"),
                Success = bool.Parse(Field("Success")),
                Details = Field("Details"),
                DurationMs = long.TryParse(Field("DurationMs"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var duration) ? duration : 0,
                FolderCount = int.TryParse(Field("FolderCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var folderCount) ? folderCount : null,
                FileCount = int.TryParse(Field("FileCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var fileCount) ? fileCount : null,
                DataSize = long.TryParse(Field("DataSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dataSize) ? dataSize : null,
                RegistryKeyCount = int.TryParse(Field("RegistryKeyCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var regKey) ? regKey : null,
                RegistryValueCount = int.TryParse(Field("RegistryValueCount"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var regVal) ? regVal : null,
                ErrorMessage = string.IsNullOrWhiteSpace(Field("ErrorMessage")) ? null : Field("ErrorMessage"),
                EntryHash = Field("EntryHash"),
                PreviousHash = string.IsNullOrWhiteSpace(Field("PreviousHash")) ? null : Field("PreviousHash"),
                OperationId = string.IsNullOrWhiteSpace(Field("OperationId")) ? null : Field("OperationId")
            };
        }
        catch (Exception ex)
        {
            // The message does not name the file or row. The outer loop's own warning is never
            // reached for parse errors, because they are caught here.
            _logger.LogWarning("AuditReportService", $"Failed to parse audit entry: {ex.Message}");
            return null;
        }
    }
}

/// <summary>Summary statistics for audit logs.</summary>
public sealed class AuditSummary
{
    /// <summary>Total number of audit entries.</summary>
    public int TotalEntries { get; set; }

    /// <summary>Number of successful operations.</summary>
    public int SuccessCount { get; set; }

    /// <summary>Number of failed operations.</summary>
    public int FailureCount { get; set; }

    /// <summary>Number of export operations.</summary>
    public int ExportCount { get; set; }

    /// <summary>Number of import operations.</summary>
    public int ImportCount { get; set; }

    /// <summary>Number of unique users.</summary>
    public int UniqueUsers { get; set; }

    /// <summary>Date range of entries.</summary>
    public string DateRange { get; set; } = string.Empty;
}
