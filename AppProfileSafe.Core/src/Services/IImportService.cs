using System.Threading;
using System.Threading.Tasks;

namespace AppProfileSafe.Core.Services
{
    /// <summary>
    /// Interface for import service operations.
    /// </summary>
    public interface IImportService
    {
        /// <summary>
        /// Imports selected applications from a manifest file.
        /// </summary>
        /// <param name="options">The import options containing manifest file path, mapping file path, and application names.</param>
        void ImportApplications(ImportOptions options);
        /// <summary>
        /// Async counterpart of ImportApplications taking the same options; cancellation defaults
        /// to none when no token is passed.
        /// </summary>
        Task ImportApplicationsAsync(ImportOptions options, CancellationToken cancellationToken = default);
        /// <summary>
        /// Checks if mappings are loaded.
        /// </summary>
        /// <returns>True if mappings are loaded, false otherwise.</returns>
        bool AreMappingsLoaded();
    }
}
