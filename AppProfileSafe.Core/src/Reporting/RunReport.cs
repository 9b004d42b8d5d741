using System.Text.Json;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Reporting;

/// <summary>
/// Result of one CLI run (export, import, simulation, verification), saved as JSON.
/// Built by <see cref="RunReportBuilder"/>.
/// </summary>
public sealed class RunReport
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Operation name, e.g. "Export", "Import", "Simulation", "Verify".</summary>
    public string Mode { get; set; } = string.Empty;

    /// <summary>Who started the run, e.g. "CLI".</summary>
    public string TriggeredBy { get; set; } = string.Empty;

    /// <summary>Computer the run happened on.</summary>
    public string MachineName { get; set; } = string.Empty;

    /// <summary>Requested applications; empty when all were requested.</summary>
    public List<string> Applications { get; set; } = new();

    /// <summary>Manifest file of the backup.</summary>
    public string ManifestFilePath { get; set; } = string.Empty;

    /// <summary>Mapping file used by an import, if any.</summary>
    public string? MappingFilePath { get; set; }

    /// <summary>UTC start of the run.</summary>
    public DateTime StartedUtc { get; set; }

    /// <summary>UTC end of the run.</summary>
    public DateTime FinishedUtc { get; set; }

    /// <summary>Run duration in milliseconds.</summary>
    public long DurationMs { get; set; }

    /// <summary>Process exit code of the run.</summary>
    public int ExitCode { get; set; }

    /// <summary>True when the run succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Error lines recorded during the run.</summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>Every item reported during the run, in order.</summary>
    public List<RunReportItem> Items { get; set; } = new();

    /// <summary>Writes the report as indented JSON to <paramref name="path"/>.</summary>
    public void SaveJson(string path)
    {
        AtomicFileWriter.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}

/// <summary>One item reported during a run.</summary>
public sealed class RunReportItem
{
    /// <summary>Application (manifest entry) name.</summary>
    public string App { get; set; } = string.Empty;

    /// <summary>Item type, e.g. File, Folder, Key, Value.</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>Source path.</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>Destination path.</summary>
    public string Destination { get; set; } = string.Empty;

    /// <summary>Result text, e.g. "copied", "Created", "Failed (error)".</summary>
    public string Result { get; set; } = string.Empty;
}
