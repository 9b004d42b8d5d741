using System.Threading;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Callback interface for reporting detailed progress during import/export operations.
/// </summary>
public interface IProgressCallback
{
    /// <summary>
    /// Cancellation token — must be checked inside import/export loops to allow user abort.
    /// </summary>
    CancellationToken CancellationToken => CancellationToken.None;

    /// <summary>Reports detailed progress for a specific item.</summary>
    /// <param name="app">App name.</param>
    /// <param name="type">Item type (File/Folder/Registry).</param>
    /// <param name="source">Source path.</param>
    /// <param name="destination">Destination path.</param>
    /// <param name="result">Result message.</param>
    void ReportDetailedProgress(string app, string type, string source, string destination, string result);

    /// <summary>Reports a value change. By default forwards to <see cref="ReportDetailedProgress"/> with an empty source.</summary>
    void ReportDetailedProgressEx(
        string app,
        string type,
        string destination,
        string? oldValue,
        string? newValue,
        string result) =>
        ReportDetailedProgress(app, type, "", destination, result);

    /// <summary>Reports progress percentage.</summary>
    /// <param name="current">Current value.</param>
    /// <param name="maximum">Maximum value.</param>
    void SetProgress(int current, int maximum) { }

    /// <summary>Adds an activity message.</summary>
    /// <param name="message">Message text.</param>
    /// <param name="result">Result status.</param>
    void AddActivity(string message, string result) { }
}
