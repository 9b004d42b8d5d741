/*
 * Copies the folders and files listed in an app definition into a destination root and returns one
 * entry per exported item. Each entry records the item's definition path, its path under the root,
 * its security descriptor in SDDL form and an integrity hash of the copy. ExportFiles handles
 * folder paths first and hands each one to CopyDirectoryRecursiveWithSddl, which descends
 * depth-first; it then copies single files into a subfolder named from a hash of their parent
 * path. Every copy goes through a temporary '.aps_tmp' file that AtomicFileWriter.SafeMove puts
 * into place. Missing sources, copy errors and unreadable folders are not thrown: they are counted
 * in one shared failure counter, logged and reported to the optional progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.FileSystem;

/// <summary>
/// Default implementation of file and folder export. Copies selected files and folders 
/// to a secure destination using hash-based obfuscation for folders and preserving filenames.
/// </summary>
public sealed class FileExporter : IFileExporter
{
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileExporter"/> class.
    /// </summary>
    /// <param name="logger">Logger instance for tracking copy progress and failures.</param>
    public FileExporter(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Exports the files and folders defined in the definition to the destination root.
    /// </summary>
    /// <param name="definition">The app profile definition containing the paths to export.</param>
    /// <param name="filesDestRoot">The target root directory for the exported files.</param>
    /// <param name="failedCount">Output parameter containing the number of items that failed to copy.</param>
    /// <param name="progressCallback">Optional callback to report progress per item.</param>
    /// <returns>A list of exported files and folders containing metadata and SDDLs.</returns>
    public List<FileOrFolderEntry> ExportFiles(AppDefinition definition, string filesDestRoot, out int failedCount, IProgressCallback? progressCallback)
    {
        ArgumentNullException.ThrowIfNull(definition);

        if (string.IsNullOrWhiteSpace(filesDestRoot))
        {
            throw new ArgumentException("Files destination root is required.", nameof(filesDestRoot));
        }

        // The out counter starts at zero. It is incremented for every missing source, failed copy
        // and failed enumeration, in both loops and at every recursion depth.
        failedCount = 0;
        // The root is created up front so that it exists even when every item is skipped.
        Directory.CreateDirectory(filesDestRoot);

        var exportedEntries = new List<FileOrFolderEntry>();

        // Copy folders (recursively)
        foreach (var rawFolder in (definition.FolderPaths ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            // Null path lists count as empty, and blank entries are dropped without counting as
            // failures. The trimmed raw text is kept for OriginPath and for naming, while the
            // expanded form is used only to touch the disk.
            var folderRaw = rawFolder.Trim();
            // Undefined variables stay as literal %NAME% text, so such a path normally fails the
            // existence check below and is counted as not found.
            var sourceDir = Environment.ExpandEnvironmentVariables(folderRaw);

            if (!Directory.Exists(sourceDir))
            {
                failedCount++;
                _logger.LogWarning(nameof(FileExporter), $"Folder '{folderRaw}' not found, skipping.");
                
                if (progressCallback != null)
                {
                    progressCallback.ReportDetailedProgress(definition.EntryName, "Folder", folderRaw, string.Empty, "skipped (not found)");
                }
                continue;
            }

            // The subfolder name is computed from the trimmed, unexpanded definition text, not the
            // expanded path, so it depends on how the path is written in the definition. This same
            // name becomes the SafePath prefix of every entry from this folder.
            var safeDirName = HashUtil.GetFolderHash(folderRaw);
            var destDir = Path.Combine(filesDestRoot, safeDirName);

            // failedCount is passed by ref so that failures at every depth add to the same total.
            var folderContents = CopyDirectoryRecursiveWithSddl(
                definition.EntryName,
                sourceDir,
                destDir,
                folderRaw,
                safeDirName,
                ref failedCount,
                progressCallback);

            exportedEntries.AddRange(folderContents);
        }

        // Copy files (no folder-name enforcement)
        foreach (var rawFile in (definition.FilePaths ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            var originRaw = rawFile.Trim();
            var originExpanded = Environment.ExpandEnvironmentVariables(originRaw);

            if (!File.Exists(originExpanded))
            {
                failedCount++;
                _logger.LogWarning(nameof(FileExporter), $"File '{originRaw}' not found, skipping.");
                
                if (progressCallback != null)
                {
                    progressCallback.ReportDetailedProgress(definition.EntryName, "File", originRaw, string.Empty, "skipped (not found)");
                }
                continue;
            }

            // Files are grouped by the parent part of their raw path; for example,
            // '%APPDATA%\App\config.json' gives '%APPDATA%\App'. Files sharing that text land in
            // one hashed subfolder and keep their own names.
            var parentFolder = GetParentFolderString(originRaw);
            var safeDirName = HashUtil.GetFolderHash(parentFolder);
            var destDir = Path.Combine(filesDestRoot, safeDirName);
            // This branch has no recursive helper to create the target folder, so it is created
            // here for each file.
            Directory.CreateDirectory(destDir);

            var fileName = Path.GetFileName(originExpanded);
            var destFile = Path.Combine(destDir, fileName);

            try
            {
                // Copying to a sibling temp file first means a failed copy leaves any existing
                // destFile untouched. Only a complete copy is handed to SafeMove for the final
                // name.
                var tempPath = destFile + ".aps_tmp";
                try
                {
                    File.Copy(originExpanded, tempPath, overwrite: true);
                    AtomicFileWriter.SafeMove(tempPath, destFile);
                }
                finally
                {
                    // This runs on both success and failure and removes a temp file left behind by
                    // a failed copy or move. Its own errors are swallowed so they cannot replace
                    // the copy error handled below.
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup failure errors
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed copy produces no entry, only a count, a warning and a progress report.
                failedCount++;
                _logger.LogWarning(nameof(FileExporter), $"Failed to copy file. Source='{originExpanded}', Dest='{destFile}', OriginDefinition='{originRaw}', Error='{ex.Message}'.");
                if (progressCallback != null)
                {
                    progressCallback.ReportDetailedProgress(definition.EntryName, "File", originRaw, string.Empty, "skipped (copy error)");
                }
                continue;
            }

            // Capture SDDL for this file
            var sddl = TryGetFileSddl(originExpanded);
            
            // Compute hash on the exported copy
            var integrityHash = TryComputeIntegrityHash(destFile, originRaw);

            _logger.LogInfo(nameof(FileExporter), $"File copied. Source='{originRaw}', Dest='{destFile}'");
            
            if (progressCallback != null)
            {
                progressCallback.ReportDetailedProgress(definition.EntryName, "File", originRaw, destFile, "copied");
            }

            // An entry is added only after a successful copy. SafePath is relative to
            // filesDestRoot (hashed folder name plus file name). The SDDL comes from the source
            // and the hash from the copy, and either may be null if capturing it failed.
            exportedEntries.Add(new FileOrFolderEntry
            {
                OriginPath = originRaw,
                SafePath = Path.Combine(safeDirName, fileName),
                ItemType = FileSystemItemType.File,
                Sddl = sddl,
                Sha256 = integrityHash
            });
        }

        return exportedEntries;
    }

    /// <summary>
    /// Returns the text before the last backslash. With no backslash, or only one at index 0, the
    /// whole trimmed string comes back: 'config.json' stays 'config.json', so the file's own name
    /// is hashed instead. Forward slashes are not treated as separators here.
    /// </summary>
    private static string GetParentFolderString(string originPath)
    {
        var normalized = (originPath ?? string.Empty).Trim();
        var lastSep = normalized.LastIndexOf('\\');
        if (lastSep <= 0)
        {
            return normalized;
        }

        return normalized.Substring(0, lastSep);
    }

    /// <summary>
    /// Copies one folder level and recurses depth-first. The result holds the folder's own entry
    /// first, then its files, then each subfolder's entries in enumeration order. Origin and safe
    /// paths are built from the bases passed in rather than from the real source path.
    /// </summary>
    private List<FileOrFolderEntry> CopyDirectoryRecursiveWithSddl(
        string entryName,
        string sourceDir,
        string destDir,
        string originBasePath,
        string safeBasePath,
        ref int failedCount,
        IProgressCallback? progressCallback)
    {
        var entries = new List<FileOrFolderEntry>();

        // The destination folder is created before enumeration, so even an empty or unlistable
        // source folder gets one.
        Directory.CreateDirectory(destDir);

        // Capture SDDL for the folder itself
        var folderSddl = TryGetDirectorySddl(sourceDir);
        // The folder entry is recorded before any of its contents and stays in the result even if
        // enumeration below fails. It carries no hash.
        entries.Add(new FileOrFolderEntry
        {
            OriginPath = originBasePath,
            SafePath = safeBasePath,
            ItemType = FileSystemItemType.Folder,
            Sddl = folderSddl
        });

        _logger.LogInfo(nameof(FileExporter), $"Folder created. Source='{sourceDir}', Dest='{destDir}'");
        
        if (progressCallback != null)
        {
            progressCallback.ReportDetailedProgress(entryName, "Folder", sourceDir, destDir, "copied");
        }

        // Enumerate files
        IEnumerable<string> files;
        try
        {
            // Only the top level is listed here; deeper levels are handled by the recursive calls
            // below.
            files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            failedCount++;
            _logger.LogWarning(nameof(FileExporter), $"Cannot enumerate files in '{sourceDir}': {ex.Message}");
            if (progressCallback != null)
            {
                progressCallback.ReportDetailedProgress(entryName, "Folder", sourceDir, string.Empty, "skipped (access error)");
            }
            // Returning here also skips the subdirectory pass, so nothing below an unlistable
            // folder is exported, and the whole subtree counts as a single failure.
            return entries;
        }

        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            var destFile = Path.Combine(destDir, fileName);

            try
            {
                // This is the same temp-file-then-move pattern as in ExportFiles, with the same
                // cleanup rules.
                var tempPath = destFile + ".aps_tmp";
                try
                {
                    File.Copy(file, tempPath, overwrite: true);
                    AtomicFileWriter.SafeMove(tempPath, destFile);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch
                    {
                        // Ignore cleanup failure errors
                    }
                }
            }
            catch (Exception ex)
            {
                failedCount++;
                _logger.LogWarning(nameof(FileExporter), $"Failed to copy file. Source='{file}', Dest='{destFile}', Error='{ex.Message}'.");
                if (progressCallback != null)
                {
                    progressCallback.ReportDetailedProgress(entryName, "File", file, string.Empty, "skipped (copy error)");
                }
                continue;
            }

            var sddl = TryGetFileSddl(file);
            
            // Relative path from source root to this file
            var relativePath = GetRelativePath(sourceDir, file);
            // Files come from the top level of sourceDir, so relativePath is just the file name,
            // and both paths grow by one segment. For example, origin base '%LOCALAPPDATA%\App'
            // and 'a.txt' give '%LOCALAPPDATA%\App\a.txt'.
            var originFilePath = Path.Combine(originBasePath, relativePath);
            var safeFilePath = Path.Combine(safeBasePath, relativePath);

            // Compute hash on the exported copy
            var integrityHash = TryComputeIntegrityHash(destFile, originFilePath);

            entries.Add(new FileOrFolderEntry
            {
                OriginPath = originFilePath,
                SafePath = safeFilePath,
                ItemType = FileSystemItemType.File,
                Sddl = sddl,
                Sha256 = integrityHash
            });

            _logger.LogInfo(nameof(FileExporter), $"File copied. Source='{file}', Dest='{destFile}'");
            
            if (progressCallback != null)
            {
                progressCallback.ReportDetailedProgress(entryName, "File", file, destFile, "copied");
            }
        }

        // Enumerate subdirectories
        IEnumerable<string> subDirs;
        try
        {
            subDirs = Directory.EnumerateDirectories(sourceDir, "*", SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            failedCount++;
            _logger.LogWarning(nameof(FileExporter), $"Cannot enumerate subdirectories in '{sourceDir}': {ex.Message}");
            if (progressCallback != null)
            {
                progressCallback.ReportDetailedProgress(entryName, "Folder", sourceDir, string.Empty, "skipped (access error)");
            }
            // This folder's files are already exported at this point; only its subfolders are
            // lost.
            return entries;
        }

        foreach (var subDir in subDirs)
        {
            // Each subfolder is wrapped separately, so an exception in one branch is counted and
            // the loop moves on to its siblings. Entries gathered inside a call that throws are
            // not added.
            try
            {
                // The same leaf name extends the destination, origin and safe paths in step,
                // keeping the three parallel at every depth.
                var subDirName = Path.GetFileName(subDir);
                var subDestDir = Path.Combine(destDir, subDirName);
                var subOriginBase = Path.Combine(originBasePath, subDirName);
                var subSafeBase = Path.Combine(safeBasePath, subDirName);

                var subEntries = CopyDirectoryRecursiveWithSddl(
                    entryName,
                    subDir,
                    subDestDir,
                    subOriginBase,
                    subSafeBase,
                    ref failedCount,
                    progressCallback);

                entries.AddRange(subEntries);
            }
            catch (Exception ex)
            {
                failedCount++;
                _logger.LogWarning(nameof(FileExporter), $"Failed to process subdirectory '{subDir}': {ex.Message}");
                if (progressCallback != null)
                {
                    progressCallback.ReportDetailedProgress(entryName, "Folder", subDir, string.Empty, "skipped (access error)");
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// Strips baseDir, without its trailing separator and compared case-insensitively, from the
    /// front of fullPath. For example, 'C:\Data\' and 'C:\Data\a.txt' give 'a.txt'. If fullPath
    /// does not start with the base, only its file name is returned.
    /// </summary>
    private static string GetRelativePath(string baseDir, string fullPath)
    {
        // Ensure baseDir doesn't end with a separator for trimming
        var normalizedBase = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        if (fullPath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
        {
            return fullPath.Substring(normalizedBase.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        return Path.GetFileName(fullPath);
    }

    /// <summary>
    /// An empty string from HashUtil.ComputeFileHash is treated as failure: a warning is logged and
    /// null is returned. The item is then exported without a hash instead of being dropped, and it
    /// is not added to failedCount.
    /// </summary>
    private string? TryComputeIntegrityHash(string destFilePath, string originPath)
    {
        var hash = HashUtil.ComputeFileHash(destFilePath);
        if (hash.Length > 0)
        {
            return hash;
        }

        _logger.LogWarning(
            nameof(FileExporter),
            "Failed to compute integrity hash for exported file; item stays unverifiable. " +
            $"Path='{destFilePath}', OriginDefinition='{originPath}'.");
        return null;
    }

    /// <summary>
    /// Returns null on non-Windows systems, when the file no longer exists, or when reading the ACL
    /// throws. The same PrivilegeHelper.AclSections value selects both what is read and what goes
    /// into the SDDL string. Failures are logged but not counted.
    /// </summary>
    private string? TryGetFileSddl(string filePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            var fileInfo = new FileInfo(filePath);
            var sections = PrivilegeHelper.AclSections;

            var acl = fileInfo.GetAccessControl(sections);
            return acl.GetSecurityDescriptorSddlForm(sections);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(nameof(FileExporter), $"Failed to extract SDDL for file. Path='{filePath}', Error='{ex.Message}'.");
            return null;
        }
    }

    /// <summary>
    /// Directory counterpart of TryGetFileSddl, with the same null cases and the same ACL sections.
    /// </summary>
    private string? TryGetDirectorySddl(string dirPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            if (!Directory.Exists(dirPath))
            {
                return null;
            }

            var dirInfo = new DirectoryInfo(dirPath);
            var sections = PrivilegeHelper.AclSections;

            var acl = dirInfo.GetAccessControl(sections);
            return acl.GetSecurityDescriptorSddlForm(sections);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(nameof(FileExporter), $"Failed to extract SDDL for directory. Path='{dirPath}', Error='{ex.Message}'.");
            return null;
        }
    }
}
