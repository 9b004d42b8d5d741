using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.FileSystem
{
    /// <summary>
    /// Restores backed-up files and folders item by item. Per-call state (mode text, collector,
    /// filter) lives in fields, so one instance must not run two restores at the same time.
    /// </summary>
    public sealed class FileImporter : IFileImporter
    {
        private readonly IMappingService _mappingService;
        private readonly ILogger _logger;

        // Mode text: "IMPORT" normally, or "SIMULATION" when isSimulation=true.
        // Set at the start of RestoreFiles() each invocation.
        private string _modeText = "IMPORT";

        // Optional per-item change collector (null when --show-diff was not requested).
        private IImportChangeCollector? _changeCollector;

        // Optional Dry-Run filter (null when --show-diff was not requested).
        private HashSet<(string App, string Type, string Path)>? _dryRunFilter;

        public FileImporter(IMappingService mappingService, ILogger logger)
        {
            _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Restores files and folders. Best effort: one failing item does not abort the whole restore.
        /// If isSimulation is true, no actual file operations are performed.
        /// </summary>
        public void RestoreFiles(
            string entryName,
            IEnumerable<FileOrFolderEntry> items,
            string backupBaseDir,
            IProgressCallback progressCallback,
            bool isSimulation)
            => RestoreFiles(entryName, items, backupBaseDir, progressCallback, isSimulation, null);

        /// <summary>
        /// Same as above, but with an optional change collector for –show-diff.
        /// </summary>
        public void RestoreFiles(
            string entryName,
            IEnumerable<FileOrFolderEntry> items,
            string backupBaseDir,
            IProgressCallback progressCallback,
            bool isSimulation,
            IImportChangeCollector? changeCollector)
            => RestoreFiles(entryName, items, backupBaseDir, progressCallback, isSimulation, changeCollector, null);

        /// <summary>
        /// Same as above, plus an optional Dry-Run filter. When a filter is set
        /// (HashSet of (app, type, path)), only items that appear in the filter are processed —
        /// all others are reported as "Skipped". This ensures the actual -show-diff import only
        /// touches what was clearly identified as a real change.
        /// </summary>
        public void RestoreFiles(
            string entryName,
            IEnumerable<FileOrFolderEntry> items,
            string backupBaseDir,
            IProgressCallback progressCallback,
            bool isSimulation,
            IImportChangeCollector? changeCollector,
            HashSet<(string App, string Type, string Path)>? dryRunFilter)
        {
            ArgumentNullException.ThrowIfNull(items);
            if (string.IsNullOrWhiteSpace(backupBaseDir))
            {
                throw new ArgumentException("Backup base directory is required.", nameof(backupBaseDir));
            }

            // These three fields are overwritten on every call, so a previous call's collector or
            // filter never carries over into this one.
            _modeText = isSimulation ? "SIMULATION" : "IMPORT";
            _changeCollector = changeCollector;
            _dryRunFilter = dryRunFilter;

            foreach (var item in items)
            {
                // Null entries are skipped quietly. They are not logged and not reported to the
                // progress callback.
                if (item is null) continue;

                try
                {
                    // Any exception from one item is logged here and the loop moves on, so one bad
                    // item never stops the rest of the restore.
                    RestoreSingleItem(entryName, item, backupBaseDir, progressCallback, isSimulation);
                }
                catch (Exception ex)
                {
                    _logger.LogError("FileImporter", $"{_modeText}: Restore failed for item Origin='{item.OriginPath}', Safe='{item.SafePath}': {ex.Message}");
                    progressCallback.ReportDetailedProgressEx(entryName, item.ItemType == FileSystemItemType.Folder ? "Folder" : "File",
                        item.OriginPath ?? string.Empty, string.Empty, string.Empty, "Failed (error)");
                }
            }
        }

        private void RestoreSingleItem(
            string entryName,
            FileOrFolderEntry item,
            string backupBaseDir,
            IProgressCallback progressCallback,
            bool isSimulation)
        {
            // The backup-side path is built from the manifest's SafePath. A null SafePath becomes
            // empty and resolves to the backup base directory itself.
            var sourceFull = PathGuard.SafeCombine(backupBaseDir, item.SafePath ?? string.Empty);   // SafePath traversal guard

            // Expand env vars and apply file mappings BEFORE the filter check, so the target
            // path matches what the filter contains (the filter has final, mapped paths).
            var originExpanded = Environment.ExpandEnvironmentVariables(item.OriginPath ?? string.Empty);
            // The filter tuple is matched against this mapped path with the tuple's default
            // equality, which is case-sensitive. A path that differs only in letter case from the
            // filter entry is therefore skipped.
            var target = _mappingService.ApplyFileMappings(originExpanded);

            // Any item type other than Folder is treated as a file, both in the filter key and in
            // what gets restored.
            var itemTypeStr = item.ItemType == FileSystemItemType.Folder ? "Folder" : "File";

            // Dry-Run filter check: when a filter is set, the item must be in the list
            // to be processed — otherwise it is skipped.
            if (_dryRunFilter is not null && !_dryRunFilter.Contains((entryName, itemTypeStr, target)))
            {
                _logger.LogInfo("FileImporter", _modeText + ": Skipped (DryRun filter): " + target);
                progressCallback.ReportDetailedProgressEx(entryName, itemTypeStr, target, "", "", "Skipped");
                return;
            }

            // A variable that is not set on this machine stays as literal text and leaves a
            // relative path, which would land in the working directory.
            if (!Path.IsPathFullyQualified(target))
            {
                _logger.LogError("FileImporter", _modeText + ": Target path is not absolute (unresolved variable?): " + target);
                progressCallback.ReportDetailedProgressEx(entryName, itemTypeStr, target, "", "", "Failed (unresolved path)");
                return;
            }

            // Security: refuse to write through a reparse point (symlink / junction) anywhere
            // in the target chain — that would redirect the write off-machine. Reads of the
            // backup side are unaffected. Best effort skip with a distinct status.
            if (!isSimulation && PathTraversesReparsePoint(target))
            {
                _logger.LogWarning("FileImporter", _modeText + ": Skipped (reparse point in target path): " + target);
                progressCallback.ReportDetailedProgressEx(entryName, itemTypeStr, target, "", "", "Skipped (reparse point)");
                return;
            }

            if (item.ItemType == FileSystemItemType.Folder)
            {
                RestoreFolderBestEffort(entryName, sourceFull, target, item.Sddl, progressCallback, isSimulation);
                return;
            }

            RestoreFileBestEffort(entryName, sourceFull, target, item.Sddl, item.Sha256, progressCallback, isSimulation);
        }

        // ------------------------- SECURITY: REPARSE-POINT GUARD -------------------------

        /// <summary>
        /// True when the target path, or any existing ancestor of it, is a filesystem reparse point
        /// (symbolic link / junction / mount point). Such a path would redirect any write — the
        /// restore is then refused (best effort skip) instead of being followed off-machine.
        /// </summary>
        private static bool PathTraversesReparsePoint(string targetPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(targetPath))
                {
                    return false;
                }

                // The target itself is only checked when it already exists. A target that does not
                // exist yet can only be redirected through one of its ancestors.
                if (Directory.Exists(targetPath) || File.Exists(targetPath))
                {
                    if (IsReparsePoint(targetPath)) return true;
                }

                // Walk up the whole ancestor chain; missing folders are passed over, so an existing
                // reparse ancestor above them is still found.
                DirectoryInfo dir = Directory.GetParent(targetPath);
                while (dir != null)
                {
                    if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                    dir = dir.Parent;
                }

                return false;
            }
            catch
            {
                // If we cannot inspect it, the path is not treated as a reparse point.
                return false;
            }
        }

        private static bool IsReparsePoint(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
            }
            catch
            {
                return false;
            }
        }

        // ------------------------- EDGE CASE: IDENTITY COMPARISON -------------------------

        /// <summary>
        /// Best-effort file restore. Idempotent: skips the content copy when source and target
        /// files are byte-identical (hash comparison), only applying ACL.
        /// If expectedSha256 is non-empty, the source is integrity-checked against the manifest
        /// hash FIRST — a mismatch aborts the restore of this item (tampered/corrupted backup).
        /// </summary>
        private void RestoreFileBestEffort(
            string entryName,
            string sourceFile,
            string targetFile,
            string? sddl,
            string expectedSha256,
            IProgressCallback progressCallback,
            bool isSimulation)
        {
            // A missing backup file is reported with the source path as the item path, while the
            // other results use the target path.
            if (!File.Exists(sourceFile))
            {
                _logger.LogError("FileImporter", $"{_modeText}: Backup source file not found: {sourceFile}");
                progressCallback.ReportDetailedProgress(entryName, "File", sourceFile, "", "skipped (not found)");
                return;
            }

            // INTEGRITY CHECK — fail closed BEFORE touching the target. A tampered or corrupt
            // backup file must never be turned into system state. A blank manifest hash
            // skips the check.
            var sourceHash = string.Empty;
            // The hash computed here is kept in sourceHash so the identity check further down does
            // not hash the source a second time.
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                sourceHash = HashUtil.ComputeFileHash(sourceFile);
                // An empty hash string means the file could not be read. This is treated as a
                // failure rather than as a skipped check, so the item is not restored.
                if (sourceHash.Length == 0)
                {
                    // Unreadable backup file — cannot verify, abort the item restore.
                    _logger.LogError("FileImporter",
                        $"{_modeText}: INTEGRITY CHECK FAILED — backup file could not be read for hashing, " +
                        $"skipping. Source='{sourceFile}', Target='{targetFile}'.");
                    progressCallback.ReportDetailedProgress(entryName, "File", sourceFile, targetFile,
                        "skipped (integrity unreadable)");
                    RecordIntegrityFailure(entryName, targetFile, expectedSha256, null);
                    return;
                }

                // The comparison ignores case, so a manifest hash written in upper-case hex still
                // matches.
                if (!string.Equals(sourceHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // CORRUPTED / TAMPERED backup — do NOT restore it over a live file.
                    _logger.LogError("FileImporter",
                        $"{_modeText}: INTEGRITY MISMATCH — refusing to restore corrupted/tampered backup data. " +
                        $"Source='{sourceFile}', Target='{targetFile}', ManifestSha256='{expectedSha256}', ActualSha256='{sourceHash}'.");
                    progressCallback.ReportDetailedProgress(entryName, "File", sourceFile, targetFile,
                        "skipped (integrity mismatch)");
                    RecordIntegrityFailure(entryName, targetFile, expectedSha256, sourceHash);
                    return;
                }
            }

            var parent = Path.GetDirectoryName(targetFile);
            // In simulation no folder is created. The existence checks below then see the target
            // exactly as it is on disk.
            if (!isSimulation && !string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent!);
            }

            // Check if target already exists (for Changed vs Created detection).
            var targetExisted = File.Exists(targetFile);

            // Collect OldACL before any modification.
            string oldAcl = string.Empty;
            if (targetExisted)
            {
                try
                {
                    oldAcl = new FileInfo(targetFile)
                        .GetAccessControl(PrivilegeHelper.AclSections)
                        .GetSecurityDescriptorSddlForm(PrivilegeHelper.AclSections) ?? string.Empty;
                }
                catch { /* best effort — leave OldACL empty on read failure */ }
            }

            bool contentIdentical = false;
            // Simulation never hashes the target, so a simulated run never reports content as
            // identical. The unchanged branch below is reached in simulation only by a path this
            // condition rules out.
            if (targetExisted && !isSimulation)
            {
                // Reuse the source hash from the integrity check when available.
                // Fall back to computing it when no manifest hash is known.
                if (sourceHash.Length == 0)
                {
                    sourceHash = HashUtil.ComputeFileHash(sourceFile);
                }
                var targetHash = HashUtil.ComputeFileHash(targetFile);
                // If both hashes come back empty (both files unreadable), that must not count as a
                // match. The length check stops it.
                contentIdentical = sourceHash.Length > 0 && sourceHash == targetHash;
            }

            // The ACL counts as satisfied when the manifest has no SDDL, or when every DACL entry
            // in it is already present on the target. Extra entries on the target do not matter.
            bool aclSatisfied = string.IsNullOrEmpty(sddl)
                || (!string.IsNullOrEmpty(oldAcl) && IsSddlSubset(sddl!, oldAcl));

            if (contentIdentical && aclSatisfied)
            {
                // Both content and ACL already match — skip the entire file operation.
                _logger.LogInfo("FileImporter", $"{_modeText}: File unchanged (hash match + ACL satisfied). Target='{targetFile}'");
                if (!isSimulation)
                {
                    progressCallback.ReportDetailedProgressEx(entryName, "File", targetFile, oldAcl, oldAcl, "Unchanged");
                    _changeCollector?.Record(new DiffItem
                    {
                        App     = entryName,
                        Type    = DiffItemType.File,
                        Path    = targetFile,
                        OldValue = oldAcl,
                        NewValue = oldAcl,
                        Action  = DiffAction.Unchanged
                    });
                }
                else
                {
                    progressCallback.ReportDetailedProgress(entryName, "File", sourceFile, targetFile, "simulated (unchanged)");
                    _changeCollector?.Record(new DiffItem
                    {
                        App     = entryName,
                        Type    = DiffItemType.File,
                        Path    = targetFile,
                        OldValue = oldAcl,
                        NewValue = sddl ?? string.Empty,
                        Action  = DiffAction.Unchanged
                    });
                }
                return;
            }

            if (!contentIdentical)
            {
                try
                {
                    if (!isSimulation)
                    {
                        // Copy to a sibling temp file first, then move it into place.
                        // The temp file is removed on every path.
                        var tempFile = targetFile + ".aps_tmp";
                        try
                        {
                            // The overwrite flag lets a temp file left behind by an earlier
                            // interrupted run be replaced.
                            File.Copy(sourceFile, tempFile, true);
                            AtomicFileWriter.SafeMove(tempFile, targetFile);
                        }
                        finally
                        {
                            try
                            {
                                // After a successful move the temp file is normally gone. This
                                // delete only matters when the copy or the move failed.
                                if (File.Exists(tempFile))
                                {
                                    File.Delete(tempFile);
                                }
                            }
                            catch { /* best effort cleanup */ }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Do not apply ACL and do not treat it as success.
                    _logger.LogError("FileImporter", $"{_modeText}: Failed to restore file content. Source='{sourceFile}', Target='{targetFile}', Error='{ex.Message}'.");
                    // Returning here means no ACL is applied to a file whose content was not
                    // written, and no Changed or Created result is recorded for it.
                    progressCallback.ReportDetailedProgress(entryName, "File", sourceFile, "", "skipped (copy error)");
                    return;
                }
            }
            else
            {
                _logger.LogInfo("FileImporter", $"{_modeText}: File content identical (hash match), only applying ACL. Target='{targetFile}'");
            }

            if (!string.IsNullOrEmpty(sddl))
            {
                // targetExisted decides the ACL mode. An existing file gets the manifest entries
                // merged in; a new file gets the manifest ACL replaced as a whole.
                TryApplyFileAclFromSddl(targetFile, sddl, targetExisted, isSimulation);
            }

            _logger.LogInfo("FileImporter", $"{_modeText}: File restored. Source='{sourceFile}', Dest='{targetFile}'");

            if (!isSimulation)
            {
                // Collect NewACL after modification.
                string newAcl = string.Empty;
                try
                {
                    newAcl = new FileInfo(targetFile)
                        .GetAccessControl(PrivilegeHelper.AclSections)
                        .GetSecurityDescriptorSddlForm(PrivilegeHelper.AclSections) ?? string.Empty;
                }
                catch { /* best effort — leave NewACL empty on read failure */ }

                var status = targetExisted ? "Changed" : "Created";

                // With SDDL: additive ACL merge. Verify: every expected ACE must be
                // present in actual, extra (pre-existing) ACEs are OK.
                if (!string.IsNullOrEmpty(sddl) && !string.IsNullOrEmpty(newAcl))
                {
                    // Entries are compared as SDDL text. If Windows rewrites an entry in a
                    // different form, verification can fail even though the access was granted.
                    if (!IsSddlSubset(sddl, newAcl))
                    {
                        status = "error (ACL verification failed)";
                        _logger.LogWarning("FileImporter", $"{_modeText}: ACL verification failed for file '{targetFile}'. Expected SDDL subset not found.");
                    }
                }

                progressCallback.ReportDetailedProgressEx(entryName, "File", targetFile, oldAcl, newAcl, status);
                _changeCollector?.Record(new DiffItem
                {
                    App     = entryName,
                    Type    = DiffItemType.File,
                    Path    = targetFile,
                    OldValue = oldAcl,
                    NewValue = newAcl,
                    Action  = targetExisted ? DiffAction.Changed : DiffAction.Created
                });
            }
            else
            {
                // A simulated result shows the manifest SDDL as the new value, because no ACL was
                // actually applied.
                var newAclSim = sddl ?? string.Empty;
                progressCallback.ReportDetailedProgress(entryName, "File", sourceFile, targetFile, !string.IsNullOrEmpty(sddl) ? "simulated (with ACL)" : "simulated");
                _changeCollector?.Record(new DiffItem
                {
                    App     = entryName,
                    Type    = DiffItemType.File,
                    Path    = targetFile,
                    OldValue = oldAcl,
                    NewValue = newAclSim,
                    Action  = targetExisted ? DiffAction.Changed : DiffAction.Created
                });
            }
        }

        /// <summary>
        /// Records a DiffItem with Action = Error for an integrity failure (unreadable backup
        /// file or SHA-256 mismatch) on a single file. Only records when a change collector
        /// (dry-run diff) is active.
        /// </summary>
        private void RecordIntegrityFailure(string entryName, string targetFile, string expectedSha256, string? actualSha256)
        {
            _changeCollector?.Record(new DiffItem
            {
                App     = entryName,
                Type    = DiffItemType.File,
                Path    = targetFile,
                OldValue = $"SHA-256 expected: {expectedSha256}",
                NewValue = actualSha256 is null ? "SHA-256 actual: <backup unreadable>" : $"SHA-256 actual: {actualSha256}",
                Action  = DiffAction.Error
            });
        }

        /// <summary>
        /// Best-effort folder restore. Idempotent: checks if the target folder exists.
        /// </summary>
        private void RestoreFolderBestEffort(
            string entryName,
            string sourceDir,
            string targetDir,
            string? sddl,
            IProgressCallback progressCallback,
            bool isSimulation)
        {
            if (!Directory.Exists(sourceDir))
            {
                _logger.LogError("FileImporter", $"{_modeText}: Backup source folder not found: {sourceDir}");
                progressCallback.ReportDetailedProgress(entryName, "Folder", sourceDir, "", "skipped (not found)");
                return;
            }

            // Existence is captured before creation so the reported action and the ACL mode (merge
            // or replace) reflect the state before this run.
            var targetExisted = Directory.Exists(targetDir);
            if (!targetExisted)
            {
                try
                {
                    if (!isSimulation)
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("FileImporter", $"{_modeText}: Failed to create target directory. Target='{targetDir}', Error='{ex.Message}'.");
                    progressCallback.ReportDetailedProgress(entryName, "Folder", sourceDir, "", "skipped (creation error)");
                    return;
                }
            }

            if (!string.IsNullOrEmpty(sddl))
            {
                // Only the folder's own ACL is set. Files inside it come from their own manifest
                // items.
                TryApplyDirectoryAclFromSddl(targetDir, sddl, targetExisted, isSimulation);
            }

            _logger.LogInfo("FileImporter", $"{_modeText}: Folder {(targetExisted ? "restored" : "created")}. Source='{sourceDir}', Dest='{targetDir}'");

            // The previous folder ACL is not collected; OldACL stays empty.
            string oldAcl = string.Empty;

            if (!isSimulation)
            {
                // Collect NewACL after modification.
                var actual = string.Empty;
                try
                {
                    actual = new DirectoryInfo(targetDir)
                        .GetAccessControl(PrivilegeHelper.AclSections)
                        .GetSecurityDescriptorSddlForm(PrivilegeHelper.AclSections) ?? string.Empty;
                }
                catch { /* best effort */ }

                var status = targetExisted ? "Changed" : "Created";

                // With SDDL: additive ACL merge. Verify: every expected ACE must be
                // present in actual, extra (pre-existing) ACEs are OK.
                if (!string.IsNullOrEmpty(sddl) && !string.IsNullOrEmpty(actual))
                {
                    if (!IsSddlSubset(sddl, actual))
                    {
                        status = "error (ACL verification failed)";
                        _logger.LogWarning("FileImporter", $"{_modeText}: ACL verification failed for folder '{targetDir}'. Expected SDDL subset not found.");
                    }
                }

                progressCallback.ReportDetailedProgressEx(entryName, "Folder", targetDir, oldAcl, actual, status);
                _changeCollector?.Record(new DiffItem
                {
                    App     = entryName,
                    Type    = DiffItemType.Folder,
                    Path    = targetDir,
                    OldValue = oldAcl,
                    NewValue = actual,
                    Action  = targetExisted ? DiffAction.Changed : DiffAction.Created
                });
            }
            else
            {
                var proposed = sddl ?? string.Empty;
                progressCallback.ReportDetailedProgress(entryName, "Folder", sourceDir, targetDir, !string.IsNullOrEmpty(sddl) ? "simulated (with ACL)" : "simulated");
                _changeCollector?.Record(new DiffItem
                {
                    App     = entryName,
                    Type    = DiffItemType.Folder,
                    Path    = targetDir,
                    OldValue = oldAcl,
                    NewValue = proposed,
                    Action  = targetExisted ? DiffAction.Changed : DiffAction.Created
                });
            }
        }

        // ------------------------- EDGE CASE: SDDL SUBSET COMPARISON -------------------------

        /// <summary>
        /// Checks whether every ACL entry in <paramref name="expectedSddl"/> is present in
        /// <paramref name="actualSddl"/> (subset check). This avoids failing on pre-existing
        /// ACEs that were merged additively.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static bool IsSddlSubset(string expectedSddl, string actualSddl)
        {
            try
            {
                // SDDL format: O:owner_sdG:group_sdD:dacl_entries...
                // We check that the entries after D: from expected are a subset of actual.
                var expectedEntries = ExtractDaclAces(expectedSddl);
                // The set ignores case, so entries that differ only in letter case count as
                // present. Duplicate entries in the expected list each just need to appear once.
                var actualEntries = new HashSet<string>(ExtractDaclAces(actualSddl), StringComparer.OrdinalIgnoreCase);

                foreach (var entry in expectedEntries)
                {
                    if (!actualEntries.Contains(entry))
                        return false;
                }

                return true;
            }
            catch
            {
                // If parsing fails, fall back to exact match as a conservative check.
                return string.Equals(expectedSddl, actualSddl, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Extracts parenthesized ACE entries following the DACL marker of an SDDL string.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static List<string> ExtractDaclAces(string sddl)
        {
            var entries = new List<string>();
            // Find "D:" section, which contains the discretionary access control list.
            var dIndex = sddl.IndexOf("D:", StringComparison.Ordinal);
            if (dIndex < 0) return entries;

            // Scan forward from D: and collect every parenthesized entry.
            var rest = sddl[(dIndex + 2)..];
            var start = -1;

            for (var i = 0; i < rest.Length; i++)
            {
                // A new "(" before a ")" restarts the entry. The fields inside an entry hold no
                // parentheses, so each complete pair is one entry. Everything after the DACL, such
                // as an "S:" section, is scanned too.
                if (rest[i] == '(')
                {
                    start = i;
                }
                else if (rest[i] == ')' && start >= 0)
                {
                    entries.Add(rest[start..(i + 1)]);
                    start = -1;
                }
            }

            return entries;
        }

        // ------------------------- SECURITY: WORLD-WIDENING WARNING -------------------------

        /// <summary>
        /// Logs a security warning when a manifest-supplied access rule would newly grant access
        /// to a world principal (Everyone / ANONYMOUS LOGON / Authenticated Users). The additive
        /// ACL merge could otherwise silently WIDEN the rights on a live target — e.g. a manifest
        /// whose embedded ACL was Everyone -> FullControl would silently grant that to the
        /// restorer's own filesystem. We cannot verify where the backup came from, so the
        /// operator is told exactly what was added instead of relying on a blind trust assumption.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void WarnIfWorldWidening(string targetFile, FileSystemAccessRule rule)
        {
            // Only allow rules are checked. A deny rule can only narrow access.
            if (rule.AccessControlType != AccessControlType.Allow)
            {
                // A deny never widens access.
                return;
            }

            if (rule.IdentityReference is not SecurityIdentifier sid)
            {
                // No SID to test against (e.g. an unresolved translated name) — we cannot
                // tell whether it is world-facing, so do not raise a false alarm.
                return;
            }

            // Everyone, Anonymous Logon and Authenticated Users are treated as world principals.
            // Well-known groups such as Users are not flagged.
            var isWorldPrincipal = sid.IsWellKnown(WellKnownSidType.WorldSid)
                                  || sid.IsWellKnown(WellKnownSidType.AnonymousSid)
                                  || sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid);
            if (!isWorldPrincipal)
            {
                return;
            }

            // This only warns. The rule is still merged by the caller.
            _logger.LogWarning("FileImporter",
                $"{_modeText}: SECURITY — the manifest's stored ACL grants '{rule.FileSystemRights}' to " +
                $"a world SID ({sid.Value}) and is being merged into the target. Target='{targetFile}'. " +
                $"Verify the backup's origin before trusting this permission change.");
        }

        // ------------------------- FILE ACL APPLY (MERGE ONLY) -------------------------

        /// <summary>
        /// Merges DACL entries from SDDL to existing files/directories (additive).
        /// Existing ACEs from other principals are preserved. No owner/group/SACL changes.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void TryApplyFileAclFromSddl(string targetFile, string sddl, bool targetExisted, bool isSimulation)
        {
            // Simulation returns before the blank-SDDL check, so a blank record only produces a
            // warning in real runs.
            if (!OperatingSystem.IsWindows() || isSimulation)
            {
                return;
            }

            // A blank SDDL record is explicitly ignored with a warning.
            if (string.IsNullOrWhiteSpace(sddl))
            {
                // A security descriptor with no DACL grants everyone full access. Merging a blank
                // record would turn the target into exactly that, so it is refused.
                _logger.LogWarning("FileImporter", $"{_modeText}: Ignoring a blank ACL record from the manifest. Target='{targetFile}'. Applying it would grant Everyone full control.");
                return;
            }

            try
            {
                // The copy above may have failed without throwing, in which case there is no file
                // to secure and this returns quietly.
                if (!File.Exists(targetFile)) return;

                var fileInfo = new FileInfo(targetFile);

                if (targetExisted)
                {
                    // Additive merge: read current ACL, overlay only manifest ACEs.
                    var currentSecurity = fileInfo.GetAccessControl(AccessControlSections.Access);
                    var sourceSecurity = new FileSecurity();
                    sourceSecurity.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access);

                    // Inherited entries in the stored SDDL are skipped. Copying them in as
                    // explicit entries would freeze permissions that the parent folder already
                    // supplies.
                    var sourceRules = sourceSecurity.GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier));
                    foreach (FileSystemAccessRule rule in sourceRules)
                    {
                        WarnIfWorldWidening(targetFile, rule);
                        // AddAccessRule merges with an existing rule for the same principal and
                        // type. Rights are combined and never removed, so the merge can only widen
                        // access.
                        currentSecurity.AddAccessRule(rule);
                    }

                    fileInfo.SetAccessControl(currentSecurity);
                    _logger.LogInfo("FileImporter", $"{_modeText}: ACL merged additively for file. Target='{targetFile}'");
                }
                else
                {
                    // New target: apply manifest ACL as-is.
                    var security = new FileSecurity();
                    // For a new target the full AclSections set is applied, which can include
                    // owner and group, unlike the merge path above.
                    security.SetSecurityDescriptorSddlForm(sddl, PrivilegeHelper.AclSections);
                    fileInfo.SetAccessControl(security);
                    _logger.LogInfo("FileImporter", $"{_modeText}: ACL applied from SDDL for file. Target='{targetFile}'");
                }
            }
            catch (Exception ex)
            {
                // Best effort: do not fail file import because ACL could not be merged.
                _logger.LogWarning("FileImporter", $"{_modeText}: Failed to apply ACL from SDDL for file (best effort). Target='{targetFile}', Error='{ex.Message}'.");
            }
        }

        [SupportedOSPlatform("windows")]
        private void TryApplyDirectoryAclFromSddl(string targetDir, string sddl, bool targetExisted, bool isSimulation)
        {
            if (!OperatingSystem.IsWindows() || isSimulation)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(sddl))
            {
                _logger.LogWarning("FileImporter", $"{_modeText}: Ignoring a blank ACL record from the manifest. Target='{targetDir}'. Applying it would grant Everyone full control.");
                return;
            }

            try
            {
                if (!Directory.Exists(targetDir)) return;

                var directoryInfo = new DirectoryInfo(targetDir);

                if (targetExisted)
                {
                    // Additive merge: read current ACL, overlay only manifest ACEs.
                    var currentSecurity = directoryInfo.GetAccessControl(AccessControlSections.Access);
                    var sourceSecurity = new DirectorySecurity();
                    // Only the DACL section of the stored SDDL is parsed. The owner and group in
                    // it do not affect an existing folder.
                    sourceSecurity.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access);

                    var sourceRules = sourceSecurity.GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier));
                    foreach (FileSystemAccessRule rule in sourceRules)
                    {
                        currentSecurity.AddAccessRule(rule);
                    }

                    directoryInfo.SetAccessControl(currentSecurity);
                    _logger.LogInfo("FileImporter", $"{_modeText}: ACL merged additively for directory. Target='{targetDir}'");
                }
                else
                {
                    // New target: apply manifest ACL as-is.
                    var security = new DirectorySecurity();
                    security.SetSecurityDescriptorSddlForm(sddl, PrivilegeHelper.AclSections);
                    directoryInfo.SetAccessControl(security);
                    _logger.LogInfo("FileImporter", $"{_modeText}: ACL applied from SDDL for directory. Target='{targetDir}'");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("FileImporter", $"{_modeText}: Failed to apply ACL from SDDL for directory (best effort). Target='{targetDir}', Error='{ex.Message}'.");
            }
        }
    }
}
