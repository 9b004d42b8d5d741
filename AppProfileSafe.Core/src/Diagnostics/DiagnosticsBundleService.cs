/*
 * Collects configuration files, a fresh health check, queue state, dead-lettered events, the
 * newest log and report files and host details into one timestamped zip archive under a
 * caller-chosen folder. CreateBundle opens the archive once and passes it to the small Add
 * helpers. Each helper writes one or more entries and quietly skips a source path that is unset or
 * absent. JSON entries all use the shared indented options. The archive is disposed, and so
 * finalized, only as CreateBundle exits, so the returned path names a complete file once the call
 * has returned.
 */
using System.IO.Compression;
using System.Text.Json;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Health;
using AppProfileSafe.Shared.Configuration;

namespace AppProfileSafe.Core.Diagnostics;

public class DiagnosticsBundleService
{
    /// <summary>
    /// Shared by every JSON entry, so the health, queue, dead-letter and environment files are
    /// indented the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly IConfigService _config;
    private readonly IEventPipelinePaths _pipelinePaths;
    private readonly HealthService _health;
    private readonly IEventQueueStore _queue;

    public DiagnosticsBundleService(
        IConfigService config,
        IEventPipelinePaths pipelinePaths,
        HealthService health,
        IEventQueueStore queue)
    {
        _config = config;
        _pipelinePaths = pipelinePaths;
        _health = health;
        _queue = queue;
    }

    /// <summary>
    /// Returns the full path of the new zip. The file name carries the UTC time to the second, so
    /// it is unique only per second.
    /// </summary>
    public string CreateBundle(string outputPath)
    {
        // Creates the folder and any missing parents, and does nothing if it already exists.
        Directory.CreateDirectory(outputPath);
        // The invariant culture keeps the digits and calendar of the stamp the same on every
        // machine.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var zipPath = Path.Combine(outputPath, $"diagnostics_{timestamp}.zip");

        // Entries are written one after another. Disposal at method exit writes the archive's
        // central directory.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        // Config files
        AddFile(zip, _config.SiemConfigPath, "config/siem.xml");
        AddFile(zip, _config.WebhookConfigPath, "config/webhook.xml");
        AddFile(zip, _config.RedactionConfigPath, "config/redaction.xml");
        AddFile(zip, _config.EventPipelineConfigPath, "config/eventpipeline.xml");
        AddFolder(zip, _config.SchemaFolder, "config/schemas/");

        // Health snapshot (current at time of bundling)
        var snapshot = _health.RunAll();
        // The health checks run at bundling time, so creating a bundle triggers every check that
        // RunAll performs.
        AddString(zip, JsonSerializer.Serialize(snapshot, JsonOpts), "health/health-current.json");

        // Queue summary
        var queueSummary = _queue.GetActiveSummary();
        AddString(zip, JsonSerializer.Serialize(queueSummary, JsonOpts), "pipeline/queue-summary.json");

        // Dead letters (up to 100)
        var deadLetters = _queue.GetDeadLettered(new DeadLetterFilter());
        // Take keeps the first 100 items in the order GetDeadLettered returns them, with a filter
        // this code leaves at its defaults.
        AddString(zip, JsonSerializer.Serialize(deadLetters.Take(100), JsonOpts), "pipeline/deadletter-recent.json");

        // Recent logs (3 most recent files)
        AddRecentFiles(zip, _config.LogFolder, "logs/", 3);

        // Recent audit reports (last 5)
        AddRecentFiles(zip, _config.ReportFolder, "reports/", 5);

        // Environment info
        var envInfo = CollectEnvironmentInfo();
        AddString(zip, JsonSerializer.Serialize(envInfo, JsonOpts), "environment.json");

        return zipPath;
    }

    /// <summary>
    /// DiskFreeBytes is measured on the root of the drive that holds the common application data
    /// folder. The null-forgiving operator assumes GetPathRoot returns a root.
    /// </summary>
    private static EnvironmentInfo CollectEnvironmentInfo()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return new EnvironmentInfo
        {
            MachineName = Environment.MachineName,
            UserName = Environment.UserName,
            Domain = Environment.UserDomainName,
            OsVersion = Environment.OSVersion.ToString(),
            Is64Bit = Environment.Is64BitOperatingSystem,
            DotNetVersion = Environment.Version.ToString(),
            AppVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
            TimestampUtc = DateTime.UtcNow,
            DiskFreeBytes = new DriveInfo(Path.GetPathRoot(appDataPath)!).AvailableFreeSpace
        };
    }

    /// <summary>
    /// Fixed entry names keep the bundle layout the same whichever path the config points to.
    /// </summary>
    private static void AddFile(ZipArchive zip, string? sourcePath, string entryName)
    {
        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath)) return;
        zip.CreateEntryFromFile(sourcePath, entryName);
    }

    /// <summary>
    /// The writer must be disposed before the next entry is created, because a create-mode archive
    /// allows only one open entry stream. Disposing it also flushes the text as UTF-8.
    /// </summary>
    private static void AddString(ZipArchive zip, string content, string entryName)
    {
        var entry = zip.CreateEntry(entryName);
        using var writer = new StreamWriter(entry.Open());
        writer.Write(content);
    }

    /// <summary>
    /// Takes only top-level files, newest last-write time first. For example, with five logs and a
    /// count of 3, the three most recently written are kept.
    /// </summary>
    private static void AddRecentFiles(ZipArchive zip, string? folder, string prefix, int count)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        var files = Directory.GetFiles(folder)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Take(count);
        foreach (var f in files)
            zip.CreateEntryFromFile(f, prefix + Path.GetFileName(f));
    }

    /// <summary>
    /// Copies every top-level file, without subfolders, under the given entry prefix.
    /// </summary>
    private static void AddFolder(ZipArchive zip, string? folder, string prefix)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        foreach (var f in Directory.GetFiles(folder))
            zip.CreateEntryFromFile(f, prefix + Path.GetFileName(f));
    }
}

/// <summary>
/// Serialized as environment.json. AppVersion may be null when there is no entry assembly or it has
/// no version.
/// </summary>
public class EnvironmentInfo
{
    public string MachineName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public bool Is64Bit { get; set; }
    public string DotNetVersion { get; set; } = string.Empty;
    public string? AppVersion { get; set; }
    public DateTime TimestampUtc { get; set; }
    public long DiskFreeBytes { get; set; }
}
