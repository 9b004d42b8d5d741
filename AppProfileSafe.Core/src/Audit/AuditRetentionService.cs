using System.Globalization;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Audit;

/// <summary>Manages retention and archival of audit logs.</summary>
public sealed class AuditRetentionService
{
    private readonly ILogger _logger;
    private readonly string _auditFolder;
    private readonly AuditLogService? _auditLogService;

    public AuditRetentionService(ILogger logger, string auditLogPath, AuditLogService? auditLogService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _auditFolder = auditLogPath ?? throw new ArgumentNullException(nameof(auditLogPath));
        _auditLogService = auditLogService;
    }

    /// <summary>Applies retention policy to old audit logs.</summary>
    public RetentionResult ApplyRetentionPolicy(RetentionPolicy policy)
    {
        var result = new RetentionResult();

        try
        {
            // Files are ordered oldest-first by write time, not by name, and age is judged by
            // write time alone.
            var logFiles = Directory.GetFiles(_auditFolder, "audit_*.csv")
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.LastWriteTimeUtc)
                .ToList();

            // A missing audit folder throws here and ends in the catch, which returns a message
            // with empty lists.
            if (logFiles.Count == 0)
            {
                result.Message = "No audit log files found";
                return result;
            }

            _logger.LogInfo("AuditRetentionService", $"Processing {logFiles.Count} audit log files with retention policy: {policy.RetentionDays} days");

            // Example: with RetentionDays 365, a file last written 366 days ago is expired. A
            // negative value puts the cutoff in the future, so every file expires.
            var cutoffDate = DateTime.UtcNow.AddDays(-policy.RetentionDays);

            foreach (var fileInfo in logFiles)
            {
                if (fileInfo.LastWriteTimeUtc >= cutoffDate)
                    continue; // Not old enough to apply retention

                // File is past retention period
                if (policy.ArchiveBeforeDelete && !string.IsNullOrEmpty(policy.ArchivePath))
                {
                    ArchiveFile(fileInfo, policy.ArchivePath, result);
                }
                else if (policy.DeleteOldLogs)
                {
                    DeleteFile(fileInfo, result);
                }
                else
                {
                    // Expired files that are neither archived nor deleted are only reported and
                    // stay where they are.
                    result.ExpiredFiles.Add(fileInfo.Name);
                }
            }

            result.Message = $"Processed {logFiles.Count} files: {result.ArchivedFiles.Count} archived, {result.DeletedFiles.Count} deleted, {result.ExpiredFiles.Count} expired (not deleted)";
            _logger.LogInfo("AuditRetentionService", result.Message);
            return result;
        }
        catch (Exception ex)
        {
            result.Message = $"Retention policy error: {ex.Message}";
            _logger.LogError("AuditRetentionService", result.Message);
            return result;
        }
    }

    private void ArchiveFile(FileInfo fileInfo, string archivePath, RetentionResult result)
    {
        try
        {
            // Each file is handled on its own. A failure records an error and the loop continues
            // with the next file.
            Directory.CreateDirectory(archivePath);
            var destPath = Path.Combine(archivePath, fileInfo.Name);

            // If file already exists in archive, add timestamp
            if (File.Exists(destPath))
            {
                string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                string nameWithoutExt = Path.GetFileNameWithoutExtension(fileInfo.Name);
                string ext = Path.GetExtension(fileInfo.Name);
                destPath = Path.Combine(archivePath, $"{nameWithoutExt}_{timestamp}{ext}");
            }
            // Extract last entry hash before archiving (for chain verification)
            var lastEntryHash = ExtractLastEntryHash(fileInfo.FullName);
            var lastSequence = ExtractLastSequence(fileInfo.FullName);

            File.Move(fileInfo.FullName, destPath);
            result.ArchivedFiles.Add(fileInfo.Name);

            // Log archival event with the last hash for chain verification
            if (_auditLogService != null && !string.IsNullOrEmpty(lastEntryHash))
            {
                _auditLogService.LogAudit(
                    AuditAction.LogArchived,
                    fileInfo.Name,
                    success: true,
                    details: $"Archived to: {Path.GetFileName(destPath)}. " +
                             $"Last sequence: {lastSequence}, Last hash: {lastEntryHash.Substring(0, 16)}...");
            }

            _logger.LogInfo("AuditRetentionService", $"Archived: {fileInfo.Name} -> {destPath}");
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Failed to archive {fileInfo.Name}: {ex.Message}");
            _logger.LogError("AuditRetentionService", $"Archive failed for {fileInfo.Name}: {ex.Message}");
        }
    }

    /// <summary>Extracts the hash of the last entry in an audit log file.</summary>
    private string? ExtractLastEntryHash(string logFile)
    {
        try
        {
            var allLines = File.ReadAllLines(logFile);
            // The last line is read as the final record, so a trailing blank line gives an empty
            // or missing hash.
            if (allLines.Length < 2)
                return null;

            // Parse header to find EntryHash column
            var header = CsvHelper.ParseLine(allLines[0]);
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length; i++)
            {
                colMap[header[i].Trim()] = i;
            }

            if (!colMap.TryGetValue("EntryHash", out int hashCol))
                return null;

            // Parse the last data row to get its hash (skip header at index 0)
            var lastRow = CsvHelper.ParseLine(allLines[allLines.Length - 1]);
            if (hashCol < lastRow.Length)
                return lastRow[hashCol];
        }
        catch (Exception ex)
        {
            _logger.LogWarning("AuditRetentionService", $"Failed to extract last hash from '{logFile}': {ex.Message}");
        }

        return null;
    }

    /// <summary>Extracts the sequence number of the last entry in an audit log file.</summary>
    private long ExtractLastSequence(string logFile)
    {
        try
        {
            var allLines = File.ReadAllLines(logFile);
            // Returns 0 on any problem, and 0 reads the same as a real sequence of 0.
            if (allLines.Length < 2)
                return 0;

            // Parse header to find SequenceNumber column
            var header = CsvHelper.ParseLine(allLines[0]);
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length; i++)
            {
                colMap[header[i].Trim()] = i;
            }

            if (!colMap.TryGetValue("SequenceNumber", out int seqCol))
                return 0;

            var lastRow = CsvHelper.ParseLine(allLines[allLines.Length - 1]);
            if (seqCol < lastRow.Length && long.TryParse(lastRow[seqCol], NumberStyles.Integer, CultureInfo.InvariantCulture, out long seq))
                return seq;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("AuditRetentionService", $"Failed to extract last sequence from '{logFile}': {ex.Message}");
        }

        return 0;
    }

    private void DeleteFile(FileInfo fileInfo, RetentionResult result)
    {
        try
        {
            // Also try to delete associated DiffCSV files referenced in the audit log
            DeleteAssociatedDiffCsvFiles(fileInfo);
            File.Delete(fileInfo.FullName);
            result.DeletedFiles.Add(fileInfo.Name);
            _logger.LogInfo("AuditRetentionService", $"Deleted expired log: {fileInfo.Name}");
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Failed to delete {fileInfo.Name}: {ex.Message}");
            _logger.LogError("AuditRetentionService", $"Delete failed for {fileInfo.Name}: {ex.Message}");
        }
    }

    private void DeleteAssociatedDiffCsvFiles(FileInfo auditLogFile)
    {
        try
        {
            var allLines = File.ReadAllLines(auditLogFile.FullName);
            string auditDir = auditLogFile.DirectoryName ?? _auditFolder;

            // Scan each data row for DiffCSV references
            for (int i = 1; i < allLines.Length; i++)
            {
                string line = allLines[i];
                // Each whole raw line is searched, not just the Details column. The name ends at " | ",
                // then at a comma, then at the end of the line. For example "DiffCSV=d1.csv | x"
                // gives "d1.csv".
                int diffIdx = line.IndexOf("DiffCSV=", StringComparison.Ordinal);
                if (diffIdx < 0) continue;
                int pathStart = diffIdx + "DiffCSV=".Length;
                int pathEnd = line.IndexOf(" | ", pathStart, StringComparison.Ordinal);
                if (pathEnd < 0) pathEnd = line.IndexOf(",", pathStart, StringComparison.Ordinal);
                if (pathEnd < 0) pathEnd = line.Length;
                string diffCsvFileName = line.Substring(pathStart, pathEnd - pathStart).Trim();
                if (string.IsNullOrWhiteSpace(diffCsvFileName))
                    continue;

                // The name is resolved against the log's own folder; a rooted or ".."-relative
                // name that leaves it is refused by SafeCombine and nothing is deleted.
                try
                {
                    string diffCsvFilePath = PathGuard.SafeCombine(auditDir, diffCsvFileName);
                    if (File.Exists(diffCsvFilePath))
                    {
                        File.Delete(diffCsvFilePath);
                        _logger.LogInfo("AuditRetentionService", $"Deleted associated import diff CSV: {diffCsvFileName}");
                    }
                }
                catch { /* Best-effort deletion */ }
            }
        }
        catch
        {
            // If we can't even read the file, skip diff CSV cleanup
        }
    }

    /// <summary>Gets storage information about audit logs.</summary>
    public StorageInfo GetStorageInfo()
    {
        var info = new StorageInfo();

        try
        {
            if (!Directory.Exists(_auditFolder))
                return info;

            var logFiles = Directory.GetFiles(_auditFolder, "audit_*.csv")
                .Select(f => new FileInfo(f))
                .ToList();

            info.TotalFiles = logFiles.Count;
            // Only files matching audit_*.csv are counted, so diff files and archives are not
            // included in the totals.
            info.TotalSizeBytes = logFiles.Sum(f => f.Length);

            // With no files, the name fields stay empty and the dates stay at DateTime.MinValue.
            if (logFiles.Any())
            {
                info.OldestFile = logFiles.OrderBy(f => f.LastWriteTimeUtc).First().Name;
                info.OldestFileDate = logFiles.OrderBy(f => f.LastWriteTimeUtc).First().LastWriteTimeUtc;
                info.NewestFile = logFiles.OrderByDescending(f => f.LastWriteTimeUtc).First().Name;
                info.NewestFileDate = logFiles.OrderByDescending(f => f.LastWriteTimeUtc).First().LastWriteTimeUtc;
            }

            return info;
        }
        catch (Exception ex)
        {
            _logger.LogError("AuditRetentionService", $"Failed to get storage info: {ex.Message}");
            return info;
        }
    }
}

/// <summary>Retention policy configuration.</summary>
public sealed class RetentionPolicy
{
    /// <summary>Number of days to retain audit logs.</summary>
    public int RetentionDays { get; set; } = 365;

    /// <summary>Whether old logs should be archived before deletion.</summary>
    public bool ArchiveBeforeDelete { get; set; } = true;

    /// <summary>Whether expired logs should be deleted.</summary>
    public bool DeleteOldLogs { get; set; }

    /// <summary>Archive location for old logs.</summary>
    public string? ArchivePath { get; set; }
}

/// <summary>Result of applying retention policy.</summary>
public sealed class RetentionResult
{
    /// <summary>Result message.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Files that were archived.</summary>
    public List<string> ArchivedFiles { get; set; } = new();

    /// <summary>Files that were deleted.</summary>
    public List<string> DeletedFiles { get; set; } = new();

    /// <summary>Files past retention that were not deleted.</summary>
    public List<string> ExpiredFiles { get; set; } = new();

    /// <summary>Any errors that occurred.</summary>
    public List<string> Errors { get; set; } = new();
}

/// <summary>Storage statistics for audit logs.</summary>
public sealed class StorageInfo
{
    /// <summary>Total number of audit log files.</summary>
    public int TotalFiles { get; set; }

    /// <summary>Total size in bytes.</summary>
    public long TotalSizeBytes { get; set; }

    /// <summary>Total size formatted for display.</summary>
    public string TotalSizeFormatted => FormatBytes(TotalSizeBytes);

    /// <summary>Oldest file name.</summary>
    public string OldestFile { get; set; } = string.Empty;

    /// <summary>Date of oldest file.</summary>
    public DateTime OldestFileDate { get; set; }

    /// <summary>Newest file name.</summary>
    public string NewestFile { get; set; } = string.Empty;

    /// <summary>Date of newest file.</summary>
    public DateTime NewestFileDate { get; set; }

    private string FormatBytes(long bytes)
    {
        // Uses binary units with two decimals. For example, 1536 bytes gives "1.50 KB". The result
        // is formatted in the current culture.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F2} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F2} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}
