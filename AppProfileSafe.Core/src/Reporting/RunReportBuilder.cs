using System.Diagnostics;
using AppProfileSafe.Core.Services;

namespace AppProfileSafe.Core.Reporting;

/// <summary>
/// Progress callback that records every reported item for the run report and hands every call on
/// to the inner callback.
/// </summary>
public sealed class RunReportBuilder : IProgressCallback
{
    private readonly IProgressCallback? _inner;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly RunReport _report;

    /// <summary>
    /// Starts a run report.
    /// </summary>
    /// <param name="mode">Operation name.</param>
    /// <param name="apps">Requested applications; null or empty when all were requested.</param>
    /// <param name="manifestFilePath">Manifest file of the backup.</param>
    /// <param name="triggeredBy">Who started the run, e.g. "CLI".</param>
    /// <param name="progressCallback">Callback every call is handed on to; may be null.</param>
    public RunReportBuilder(
        string mode,
        IEnumerable<string>? apps,
        string manifestFilePath,
        string triggeredBy,
        IProgressCallback? progressCallback)
    {
        _inner = progressCallback;
        _report = new RunReport
        {
            Mode = mode,
            TriggeredBy = triggeredBy,
            MachineName = Environment.MachineName,
            Applications = apps?.ToList() ?? new List<string>(),
            ManifestFilePath = manifestFilePath,
            StartedUtc = DateTime.UtcNow
        };
    }

    /// <inheritdoc />
    public CancellationToken CancellationToken => _inner?.CancellationToken ?? CancellationToken.None;

    /// <inheritdoc />
    public void ReportDetailedProgress(string app, string type, string source, string destination, string result)
    {
        Record(app, type, source, destination, result);
        _inner?.ReportDetailedProgress(app, type, source, destination, result);
    }

    /// <summary>
    /// Records the item without its old and new values (registry data stays out of the report)
    /// and hands the call on.
    /// </summary>
    public void ReportDetailedProgressEx(string app, string type, string destination, string? oldValue, string? newValue, string result)
    {
        Record(app, type, string.Empty, destination, result);
        _inner?.ReportDetailedProgressEx(app, type, destination, oldValue, newValue, result);
    }

    /// <inheritdoc />
    public void SetProgress(int current, int maximum) => _inner?.SetProgress(current, maximum);

    /// <inheritdoc />
    public void AddActivity(string message, string result) => _inner?.AddActivity(message, result);

    /// <summary>Adds an error line to the report.</summary>
    public void AddError(string message) => _report.Errors.Add(message);

    /// <summary>Sets the mapping file used by the run.</summary>
    public void SetMappingFile(string? mappingFilePath) => _report.MappingFilePath = mappingFilePath;

    /// <summary>Completes the report with the run's outcome.</summary>
    public RunReport Build(int exitCode, bool success)
    {
        _report.FinishedUtc = DateTime.UtcNow;
        _report.DurationMs = _stopwatch.ElapsedMilliseconds;
        _report.ExitCode = exitCode;
        _report.Success = success;
        return _report;
    }

    private void Record(string app, string type, string source, string destination, string result)
    {
        _report.Items.Add(new RunReportItem
        {
            App = app,
            Type = type,
            Source = source,
            Destination = destination,
            Result = result
        });
    }
}
