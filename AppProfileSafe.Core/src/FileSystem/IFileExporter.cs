using System.Collections.Generic;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.FileSystem
{
    /// <summary>
    /// Interface for file system export operations.
    /// </summary>
    public interface IFileExporter
    {
        /// <summary>
        /// Exports files from a source folder to a destination folder.
        /// </summary>
        /// <param name="definition">The application definition with file sources.</param>
        /// <param name="filesDestRoot">The destination root folder for copied files.</param>
        /// <param name="failedCount">Output parameter for the number of failed operations.</param>
        /// <returns>A list of successfully exported file and folder entries with relative paths.</returns>
        List<FileOrFolderEntry> ExportFiles(AppDefinition definition, string filesDestRoot, out int failedCount, IProgressCallback progressCallback);
    }
}
