using System.Collections.Generic;

namespace AppProfileSafe.Core.Services
{
    /// <summary>
    /// Interface for export service operations.
    /// </summary>
    public interface IExportService
    {
        /// <summary>
        /// Exports selected applications including registry and file system data.
        /// </summary>
        /// <param name="appNames">The names of applications to export.</param>
        /// <param name="manifestFilePath">The path to the manifest file.</param>
        /// <returns>True if the export was successful, false otherwise.</returns>
        bool ExportApplications(IEnumerable<string> appNames, string manifestFilePath, IProgressCallback progressCallback);
        /// <summary>
        /// Names of registry exports that failed in the last export run; export can still return a
        /// result while this list is non-empty.
        /// </summary>
        List<string> FailedRegistryExports { get; }
        /// <summary>
        /// Async counterpart of ExportApplications; the token allows the caller to cancel a long
        /// export.
        /// </summary>
        Task<bool> ExportApplicationsAsync(IEnumerable<string> appNames, string manifestFilePath, IProgressCallback progressCallback, CancellationToken cancellationToken = default);
    }
}
