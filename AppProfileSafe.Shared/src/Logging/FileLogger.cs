using System;
using System.IO;
using System.Text;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Shared.Logging;

/// <summary>
/// Writes log entries in CSV format. Thread-safe and handles size-based rotation.
/// Output goes to <c>app.csv</c> in the log folder configured by <see cref="IConfigService"/>.
/// </summary>
public sealed class FileLogger : ILogger
{
    private readonly object _lockObj = new();
    private readonly IConfigService _configService;
    /// <summary>
    /// This flag is static, so once a failure is reported, later failures from any instance stay
    /// silent for the rest of the process.
    /// </summary>
    private static bool _loggingFailureReported;

    public FileLogger(IConfigService configService)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
    }

    public void LogDebug(string component, string message) => Write(LogLevel.Debug, component, message);
    public void LogInfo(string component, string message) => Write(LogLevel.Info, component, message);
    public void LogWarning(string component, string message) => Write(LogLevel.Warn, component, message);
    public void LogError(string component, string message) => Write(LogLevel.Error, component, message);

    private void Write(LogLevel level, string component, string message)
    {
        // Write is the logger's single entry point and is intentionally FAIL-SAFE:
        // any failure while building, locking, rotating, or persisting a log entry is
        // caught and swallowed so that an unwritable log file (locked, ACL/disk full,
        // broken rotation rename, ...) can never crash the host or its worker thread.
        try
        {
            // Configuration is read on every write, so changes to the folder or limits take effect
            // on the next entry.
            WriteCore(level, component, message);
        }
        catch (Exception ex)
        {
            ReportLoggingFailureOnce(ex);
            // Fail safe: never propagate a logging failure.
        }
    }

    /// <summary>
    /// Surfaces the first logging write failure as a one-line diagnostic on the
    /// standard error stream, so an administrator can see that the CSV log
    /// could not be written. Intentionally one-shot to avoid flooding the console
    /// when persistent. Any failure while reporting is itself swallowed.
    /// </summary>
    private static void ReportLoggingFailureOnce(Exception ex)
    {
        if (_loggingFailureReported)
        {
            return;
        }

        // The flag is set before writing the diagnostic, so a throwing Console.Error cannot cause
        // repeated attempts.
        _loggingFailureReported = true;

        try
        {
            Console.Error.WriteLine(
                "Warning: the log file could not be written (" + ex.Message +
                "). The application continues; logging is disabled for this run.");
        }
        catch
        {
            // Even the diagnostic must not throw.
        }
    }

    private void WriteCore(LogLevel level, string component, string message)
    {
        // Never let a null component/message leak into the CSV.
        component ??= string.Empty;
        message ??= string.Empty;

        string logFolder = _configService.LogFolder;
        string logFilePath = Path.Combine(logFolder, "app.csv");

        long maxBytes = _configService.MaxLogSizeBytes;
        int maxFiles = _configService.MaxLogFiles;

        // Clamp to sane minimums so misconfigured limits (0/negative) cannot break logging.
        if (maxFiles < 1)
        {
            // With maxFiles clamped to 1, rotation keeps only app.1.csv.
            maxFiles = 1;
        }

        if (maxBytes < 1)
        {
            // With maxBytes of 1, every write to a non-empty file rotates first, so each file ends
            // up holding a header and one row.
            maxBytes = 1;
        }

        // The folder is created on each write so a deleted log folder is recreated instead of
        // failing every entry.
        Directory.CreateDirectory(logFolder);

        string csvLine = string.Join(",",
            EscapeCsvField(DateTime.UtcNow.ToString("o")),
            EscapeCsvField(level.ToString()),
            EscapeCsvField(component),
            EscapeCsvField(message)) + Environment.NewLine;

        // Encode ONCE; decide over the final byte length (header + row) so the
        // header is included in the size check.
        byte[] rowBytes = Utf8NoBom.GetBytes(csvLine);
        string header = "Timestamp,LogLevel,Component,Message" + Environment.NewLine;

        lock (_lockObj)
        {
            // The file state is read inside the lock so two threads do not both write a header;
            // other processes are not coordinated.
            bool writeHeader = !File.Exists(logFilePath) || new FileInfo(logFilePath).Length == 0;
            byte[] headerBytes = Array.Empty<byte>();

            if (writeHeader)
            {
                headerBytes = Utf8NoBom.GetBytes(header);
            }

            // Size of the active file before this append (0 if it does not exist yet).
            long currentSize = File.Exists(logFilePath) ? new FileInfo(logFilePath).Length : 0;
            // Example: a 990-byte file with a 1000-byte cap and a 20-byte row projects to 1010
            // bytes, so it rotates first.
            long projectedSize = currentSize + headerBytes.Length + rowBytes.Length;

            // Rotate BEFORE appending when the current file is non-empty and the
            // incoming content would push it past the cap. After rotation the active
            // file is recreated with a fresh header.
            if (currentSize > 0 && projectedSize > maxBytes)
            {
                Rotate(logFolder, maxFiles);

                // New active file: starts with a header.
                writeHeader = true;
                // The header bytes are recomputed because the first check may have skipped them
                // for a non-empty file.
                headerBytes = Utf8NoBom.GetBytes(header);
            }

            if (!File.Exists(logFilePath))
            {
                // The file is created through the ACL helper before the append stream opens it, so
                // the FileStream does not create it with default permissions.
                FileAclHelper.CreateSharedWritable(logFilePath);
            }

            // FileShare.Read lets readers view the log while it is written, but blocks other
            // writers until the stream closes.
            using var stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);

            if (writeHeader)
            {
                stream.Write(headerBytes, 0, headerBytes.Length);
            }

            stream.Write(rowBytes, 0, rowBytes.Length);
        }
    }

    private static void Rotate(string logFolder, int maxFiles)
    {
        // Delete the oldest to make room, then shift the rest down by one.
        string oldest = Path.Combine(logFolder, $"app.{maxFiles}.csv");
        if (File.Exists(oldest))
        {
            // The oldest archive is deleted first so the shift below never needs to overwrite it.
            File.Delete(oldest);
        }

        // The loop runs from highest to lowest so each archive moves into a slot that is already
        // free, e.g. app.2 to app.3 before app.1 to app.2.
        for (int i = maxFiles - 1; i >= 1; i--)
        {
            string src = Path.Combine(logFolder, $"app.{i}.csv");
            string dst = Path.Combine(logFolder, $"app.{i + 1}.csv");
            if (File.Exists(src))
            {
                File.Move(src, dst, overwrite: true);
            }
        }

        string current = Path.Combine(logFolder, "app.csv");
        if (File.Exists(current))
        {
            string first = Path.Combine(logFolder, "app.1.csv");
            // This runs last, after app.1.csv has been deleted (maxFiles 1) or moved to app.2.csv,
            // so the overwrite only guards against a file recreated in between.
            File.Move(current, first, overwrite: true);
        }
    }

    // UTF-8 without a BOM: concatenating rotated .n.csv archives must not embed a
    // mid-file BOM that a line reader would treat as a data row.
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private static string EscapeCsvField(string? field)
    {
        // Treat a null field as empty.
        if (field is null)
        {
            return string.Empty;
        }

        // CR and LF trigger quoting so a multi-line message stays one CSV record.
        bool needsQuote = field.Contains(',') || field.Contains('"') || field.Contains('\r') || field.Contains('\n');
        if (field.Contains('"'))
        {
            // Embedded quotes are doubled per the CSV convention: a"b becomes "a""b".
            field = field.Replace("\"", "\"\"");
        }

        return needsQuote ? $"\"{field}\"" : field;
    }
}
