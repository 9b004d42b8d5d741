using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Preflight;

/// <summary>
/// Results of one preflight run (export or import), in the order the checks ran. Counts and the
/// overall result are derived from the checks.
/// </summary>
public sealed class PreflightReport
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>"Export" or "Import".</summary>
    public string Mode { get; set; } = string.Empty;
    public List<string> Applications { get; set; } = new();
    public string ManifestPath { get; set; } = string.Empty;
    public string? MappingFilePath { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public long TotalDurationMs { get; set; }
    public List<PreflightCheckResult> Checks { get; set; } = new();

    public int PassedCount => Checks.Count(c => c.Severity == PreflightSeverity.Pass);
    public int WarningCount => Checks.Count(c => c.Severity == PreflightSeverity.Warning);
    public int ErrorCount => Checks.Count(c => c.Severity == PreflightSeverity.Error);
    public bool HasErrors => ErrorCount > 0;
    public bool HasWarnings => WarningCount > 0;

    /// <summary>"Failed" with any error, "PassedWithWarnings" with warnings only, else "Passed".</summary>
    public string Result => HasErrors ? "Failed" : HasWarnings ? "PassedWithWarnings" : "Passed";

    /// <summary>Console text: a header, one line per check, and the counts.</summary>
    public string ToSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"Preflight ({Mode}): {Result}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Applications: {(Applications.Count > 0 ? string.Join(", ", Applications) : "(none)")}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"  Manifest:     {ManifestPath}");
        if (!string.IsNullOrWhiteSpace(MappingFilePath))
            sb.AppendLine(CultureInfo.InvariantCulture, $"  Mapping file: {MappingFilePath}");

        foreach (var check in Checks)
        {
            string label = check.Severity switch
            {
                PreflightSeverity.Pass => "PASS",
                PreflightSeverity.Warning => "WARN",
                _ => "FAIL"
            };
            string message = string.IsNullOrWhiteSpace(check.Message) ? string.Empty : " - " + check.Message;
            sb.AppendLine(CultureInfo.InvariantCulture, $"  [{label}] {check.CheckId}: {check.Description}{message}");
        }

        sb.Append(CultureInfo.InvariantCulture,
            $"  {PassedCount} passed, {WarningCount} warning(s), {ErrorCount} error(s) in {TotalDurationMs} ms");
        return sb.ToString();
    }

    /// <summary>Writes the report as indented JSON (enums by name), creating the folder.</summary>
    public void SaveJson(string path)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        AtomicFileWriter.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
