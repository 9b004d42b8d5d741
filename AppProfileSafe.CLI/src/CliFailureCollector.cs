using System;
using System.Collections.Generic;
using System.Threading;
using AppProfileSafe.Core.Services;

namespace AppProfileSafe.CLI;

/// <summary>
/// Progress callback that hands every call on to the inner callback and collects the items whose
/// result denotes a failure, for the exit code and the failure listing.
/// </summary>
public sealed class CliFailureCollector : IProgressCallback
{
    // Skips that are a choice or carry no failure: items deselected in the preview, reparse
    // points, entries without a recorded hash.
    private static readonly HashSet<string> NonFailureSkips = new(StringComparer.OrdinalIgnoreCase)
    {
        "Skipped", "Skipped (reparse point)", "Skipped (parent key deselected)", "skipped (no hash)"
    };

    private readonly CliMode _mode;
    private readonly IProgressCallback _inner;
    private readonly List<CliFailedItem> _failures = new();

    /// <summary>Creates a collector for a run in <paramref name="mode"/>.</summary>
    public CliFailureCollector(CliMode mode, IProgressCallback inner)
    {
        _mode = mode;
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>Number of failed items.</summary>
    public int FailureCount => _failures.Count;

    /// <summary>The failed items, in the order reported.</summary>
    public IReadOnlyList<CliFailedItem> Failures => _failures;

    /// <inheritdoc />
    public CancellationToken CancellationToken => _inner.CancellationToken;

    /// <inheritdoc />
    public void ReportDetailedProgress(string app, string type, string source, string destination, string result)
    {
        Collect(app, type, source, destination, result);
        _inner.ReportDetailedProgress(app, type, source, destination, result);
    }

    /// <inheritdoc />
    public void ReportDetailedProgressEx(string app, string type, string destination, string? oldValue, string? newValue, string result)
    {
        Collect(app, type, string.Empty, destination, result);
        _inner.ReportDetailedProgressEx(app, type, destination, oldValue, newValue, result);
    }

    /// <inheritdoc />
    public void SetProgress(int current, int maximum) => _inner.SetProgress(current, maximum);

    /// <inheritdoc />
    public void AddActivity(string message, string result) => _inner.AddActivity(message, result);

    /// <summary>
    /// Failures are "Failed (…)", "error (…)" and the "skipped (…)" results of items that could
    /// not be handled (not found, copy/access/creation error, integrity mismatch or unreadable).
    /// </summary>
    internal static bool IsFailure(string? result)
    {
        if (string.IsNullOrWhiteSpace(result))
        {
            return false;
        }

        string text = result.Trim();
        if (text.StartsWith("Failed", StringComparison.OrdinalIgnoreCase) || text.StartsWith("error", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return text.StartsWith("skipped", StringComparison.OrdinalIgnoreCase) && !NonFailureSkips.Contains(text);
    }

    private void Collect(string app, string type, string source, string destination, string result)
    {
        if (IsFailure(result))
        {
            _failures.Add(new CliFailedItem(_mode, app, type, source ?? string.Empty, destination ?? string.Empty, result));
        }
    }
}
