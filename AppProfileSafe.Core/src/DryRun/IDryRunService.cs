using AppProfileSafe.Core.Services;

namespace AppProfileSafe.Core.DryRun;

/// <summary>
/// Interface for the dry-run / diff service.
/// </summary>
public interface IDryRunService
{
    /// <summary>
    /// Analyzes what an import would do without writing anything to the system.
    /// </summary>
    /// <param name="manifestFilePath">Path to the backup manifest file.</param>
    /// <param name="appNames">Applications to analyze. If null or empty, analyzes all entries in the manifest.</param>
    /// <param name="progressCallback">Optional progress callback.</param>
    /// <returns>A complete diff report.</returns>
    DiffReport Analyze(
        string manifestFilePath,
        IEnumerable<string>? appNames = null,
        IProgressCallback? progressCallback = null);
}
