/*
 * Verifies the audit CSV trail that AuditLogService writes. It reads every audit file from the
 * folder, orders the files by their first sequence number, and walks the rows in turn. For each
 * row it recomputes the entry hash, then checks that the sequence number and PreviousHash link to
 * the row before, or else continue from a file that a LogArchived entry records as moved away. All
 * problems go into one violation list: a wrong header, an unreadable row, a hash mismatch, or a
 * break in the chain.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Audit;

/// <summary>
/// Verifies the audit trail written by <see cref="AuditLogService"/>: recomputes every entry hash
/// with the stored machine key (never creating one), and checks the sequence and the
/// <c>PreviousHash</c> chain across all <c>audit_*.csv</c> files.
/// </summary>
public sealed class AuditIntegrityService
{
    /// <summary>The details AuditRetentionService writes with its LogArchived entry.</summary>
    private static readonly Regex ArchiveMark = new(@"Last sequence: (\d+), Last hash: ([0-9a-fA-F]+)\.\.\.", RegexOptions.CultureInvariant);

    /// <summary>
    /// Column positions come from the shared Columns array, so they follow the writer's order; each
    /// of these names must stay in that array.
    /// </summary>
    private static readonly int SequenceColumn = Array.IndexOf(AuditHashCalculator.Columns, "SequenceNumber");
    private static readonly int ActionColumn = Array.IndexOf(AuditHashCalculator.Columns, "Action");
    private static readonly int DetailsColumn = Array.IndexOf(AuditHashCalculator.Columns, "Details");
    private static readonly int PreviousHashColumn = Array.IndexOf(AuditHashCalculator.Columns, "PreviousHash");

    /// <summary>
    /// The secret store is only read from here, never written.
    /// </summary>
    private readonly ILogger _logger;
    private readonly string _auditFolder;
    private readonly MachineSecretStore _secretStore;

    public AuditIntegrityService(ILogger logger, string auditFolder, MachineSecretStore secretStore)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _auditFolder = auditFolder ?? throw new ArgumentNullException(nameof(auditFolder));
        _secretStore = secretStore ?? throw new ArgumentNullException(nameof(secretStore));
    }

    /// <summary>Checks the whole trail; every break is listed as one readable violation.</summary>
    public AuditIntegrityReport VerifyIntegrity()
    {
        var report = new AuditIntegrityReport();
        // When no key can be read, hashes are recomputed as plain SHA-256, so every row that was
        // sealed with HMAC then reports a mismatch.
        byte[]? key = AuditHashCalculator.TryReadKey(_secretStore, _logger);
        // Header and unparseable-row problems are added to the list during reading, before any
        // chain check, and those rows are left out of the walk.
        List<Row> rows = ReadRows(report.Violations);
        report.TotalEntries = rows.Count;

        // A trail may continue from an archived file: the LogArchived entry names the last
        // sequence number and the start of the last hash of the file it moved away.
        var archiveMarks = rows
            .Where(r => r.Values[ActionColumn] == nameof(AuditAction.LogArchived))
            .Select(r => ArchiveMark.Match(r.Values[DetailsColumn]))
            .Where(m => m.Success)
            .Select(m => (Sequence: m.Groups[1].Value, HashPrefix: m.Groups[2].Value))
            .ToList();

        // The starting state is sequence 0 with an empty hash, so the first row links only as #1
        // with an empty PreviousHash, which is what the writer stores for a null PreviousHash.
        long lastSequence = 0;
        string lastHash = string.Empty;
        foreach (Row row in rows)
        {
            // Used as the prefix of every violation for this row, so each message points to the
            // file and the 1-based line.
            string where = $"Entry #{row.Sequence} ({row.File}, line {row.Line})";
            string storedHash = row.Values[AuditHashCalculator.EntryHashColumn];
            if (!string.Equals(storedHash, AuditHashCalculator.ComputeEntryHash(row.Values, key), StringComparison.OrdinalIgnoreCase))
            {
                report.Violations.Add(key is null
                    ? $"{where}: EntryHash does not match the entry (altered, or sealed with an audit key this process cannot read)."
                    : $"{where}: EntryHash does not match the entry (altered, or not sealed with the audit key).");
            }

            string previousHash = row.Values[PreviousHashColumn];
            // Both conditions must hold. For example, row #5 links only if the previous row was #4
            // and its stored EntryHash equals this row's PreviousHash, ignoring case.
            bool linked = row.Sequence == lastSequence + 1 && string.Equals(previousHash, lastHash, StringComparison.OrdinalIgnoreCase);
            string expectedArchived = (row.Sequence - 1).ToString(CultureInfo.InvariantCulture);
            // An archive continuation matches anywhere in the trail, not only at the preceding
            // row. A row #121 whose PreviousHash starts with the prefix from "Last sequence: 120,
            // Last hash: ab12..." passes even though the row read before it has a different
            // number. An empty PreviousHash never counts as a continuation.
            bool continuesArchive = previousHash.Length > 0 && archiveMarks.Any(a =>
                a.Sequence == expectedArchived && previousHash.StartsWith(a.HashPrefix, StringComparison.OrdinalIgnoreCase));
            if (!linked && !continuesArchive)
            {
                // When both the sequence and the hash are off, only the sequence break is
                // reported.
                report.Violations.Add(row.Sequence != lastSequence + 1
                    ? $"{where}: sequence number follows #{lastSequence} (expected #{lastSequence + 1}); entries are missing or out of order."
                    : $"{where}: PreviousHash does not match the EntryHash of entry #{lastSequence}.");
            }

            // The stored hash is carried forward even when it failed to verify. An altered row
            // therefore gives one hash violation, and the next row still links to it.
            lastSequence = row.Sequence;
            lastHash = storedHash;
        }

        report.IsValid = report.Violations.Count == 0;
        // Violations[0] is read only on the invalid branch, where at least one entry exists.
        report.Message = report.IsValid
            ? $"Audit trail intact: {rows.Count} entries verified ({(key is null ? "SHA-256, no audit key" : "HMAC-SHA256")})."
            : $"{report.Violations.Count} violation(s) in {rows.Count} entries. First: {report.Violations[0]}";
        return report;
    }

    /// <summary>All rows of all audit files: files in the order of their first sequence number, rows in file order.</summary>
    private List<Row> ReadRows(List<string> violations)
    {
        // A missing folder yields no rows and no violations, so the report is valid with 0
        // entries.
        if (!Directory.Exists(_auditFolder))
        {
            return new List<Row>();
        }

        // The header is compared as an exact string against the header row rebuilt from Columns.
        string header = CsvHelper.BuildRow(AuditHashCalculator.Columns);
        var files = new List<List<Row>>();
        foreach (string path in Directory.GetFiles(_auditFolder, "audit_*.csv"))
        {
            string name = Path.GetFileName(path);
            string[] lines = ReadAllLinesShared(path);
            // An empty file has no header to check and adds no rows.
            if (lines.Length > 0 && lines[0] != header)
            {
                violations.Add($"{name}: header differs from the audit format.");
            }

            var rows = new List<Row>();
            // Index 0 is the header. Reported line numbers are i + 1, which makes them 1-based
            // file lines.
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    continue;
                }

                string[] fields = CsvHelper.ParseLine(lines[i]);
                // NumberStyles.None accepts digits only, so a sign, spaces or separators make the
                // row unreadable.
                if (fields.Length != AuditHashCalculator.Columns.Length ||
                    !long.TryParse(fields[SequenceColumn], NumberStyles.None, CultureInfo.InvariantCulture, out long sequence))
                {
                    violations.Add($"{name}, line {i + 1}: unreadable audit row.");
                    continue;
                }

                rows.Add(new Row(name, i + 1, sequence, fields));
            }

            // Files without any readable row are dropped, because they have no first sequence to
            // sort by.
            if (rows.Count > 0)
            {
                files.Add(rows);
            }
        }

        // Files are ordered by the sequence number of their first row, not by name: a file
        // starting at #1 comes before one starting at #57, and rows keep their order within each
        // file.
        return files.OrderBy(f => f[0].Sequence).SelectMany(f => f).ToList();
    }

    /// <summary>
    /// FileShare.ReadWrite lets the file be opened while a writer holds it open for appending.
    /// </summary>
    internal static string[] ReadAllLinesShared(string path)
    {
        // Another process may be appending; read without blocking it.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            lines.Add(line);
        }

        return lines.ToArray();
    }

    /// <summary>
    /// One parsed row: its file name, its 1-based line, its sequence number, and all field values
    /// in Columns order.
    /// </summary>
    private sealed record Row(string File, int Line, long Sequence, string[] Values);
}
