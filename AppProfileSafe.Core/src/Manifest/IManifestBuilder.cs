using System.Collections.Generic;
using AppProfileSafe.Core.Models;

namespace AppProfileSafe.Core.Manifest
{
    /// <summary>
    /// Interface for manifest building operations.
    /// </summary>
    public interface IManifestBuilder
    {
        /// <summary>
        /// Creates a backup manifest from export results.
        /// </summary>
        /// <param name="results">The list of application backup results.</param>
          /// <param name="backupRootDir">The backup root directory.</param>
          /// <param name="dataFolderName">The name of the data folder containing the backup.</param>
          /// <returns>The path to the created manifest file.</returns>
          string CreateManifest(IEnumerable<AppBackupResult> results, string backupRootDir, string dataFolderName);
    }
}
