using System.Collections.Generic;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;

namespace AppProfileSafe.Core.FileSystem
{
    /// <summary>
    /// Interface for file system import operations.
    /// </summary>
    public interface IFileImporter
    {
        /// <summary>
        /// Restores files and folders from backup to their target locations.
        /// </summary>
        /// <param name="entryName">The application entry name.</param>
        /// <param name="items">The list of file and folder items to restore.</param>
        /// <param name="backupBaseDir">The base backup directory for this scenario.</param>
        /// <param name="progressCallback">Optional callback that receives progress events.</param>
        /// <param name="isSimulation">When true, no actual changes are made to the filesystem. Steps and callbacks are still produced.</param>
        void RestoreFiles(
            string entryName,
            IEnumerable<FileOrFolderEntry> items,
            string backupBaseDir,
            IProgressCallback? progressCallback,
            bool isSimulation);

        /// <summary>
        /// Restores files and folders from backup to their target locations, optionally recording changes into a collector.
        /// </summary>
        /// <param name="entryName">The application entry name.</param>
        /// <param name="items">The list of file and folder items to restore.</param>
        /// <param name="backupBaseDir">The base backup directory for this scenario.</param>
        /// <param name="progressCallback">Optional callback that receives progress events.</param>
        /// <param name="isSimulation">When true, no actual changes are made to the filesystem. Steps and callbacks are still produced.</param>
        /// <param name="changeCollector">Optional collector; when non-null and isSimulation is false, every non-identical restore is recorded.</param>
        void RestoreFiles(
            string entryName,
            IEnumerable<FileOrFolderEntry> items,
            string backupBaseDir,
            IProgressCallback? progressCallback,
            bool isSimulation,
            IImportChangeCollector? changeCollector);

        /// <summary>
        /// Restores files and folders from backup to their target locations, optionally recording changes and applying a processing filter.
        /// </summary>
        void RestoreFiles(
            string entryName,
            IEnumerable<FileOrFolderEntry> items,
            string backupBaseDir,
            IProgressCallback? progressCallback,
            bool isSimulation,
            IImportChangeCollector? changeCollector,
            HashSet<(string App, string Type, string Path)>? dryRunFilter);
    }
}
