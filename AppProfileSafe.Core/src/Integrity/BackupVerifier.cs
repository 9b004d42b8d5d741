using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AppProfileSafe.Core.Manifest;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Integrity;

/// <summary>
/// What kind of artefact was checked during verification.
/// </summary>
public enum BackupVerificationItemKind
{
    /// <summary>
    /// File and Folder come from manifest file entries, Registry from an entry's exported registry
    /// XML.
    /// </summary>
    File,
    Folder,
    Registry,

    /// <summary>
    /// A manifest entry (application) that was requested/expected but is not
    /// part of this backup at all.
    /// </summary>
    Entry
}

/// <summary>
/// What went wrong with a particular artefact.
/// </summary>
public enum BackupVerificationIssue
{
    /// <summary>The artefact exists, but its content hash does not match the manifest.</summary>
    HashMismatch,

    /// <summary>The artefact is listed in the manifest but missing from the backup folder.</summary>
    MissingItem,

    /// <summary>The artefact exists but could not be read for hashing.</summary>
    Unreadable
}

/// <summary>
/// Outcome of a backup integrity verification run.
///
/// Scope note: this verifier only trusts the signed <see cref="ManifestModel"/> as its source
/// of truth. Any export metadata shipped next to the backup is deliberately ignored for the hash
/// decision, because a tampered metadata file must not be able to redefine what "correct" means
/// for a backup.
/// </summary>
public sealed class BackupVerificationResult
{
    /// <summary>Absolute path of the manifest.xml that was verified.</summary>
    public string ManifestFilePath { get; set; } = string.Empty;

    /// <summary>SchemaVersion of the verified manifest.</summary>
    public string SchemaVersion { get; set; } = string.Empty;

    /// <summary>
    /// Entry (application) names that were verified, i.e. those requested by the caller or, when
    /// none were requested, all entries present in the manifest.
    /// </summary>
    public List<string> EntryNames { get; } = new();

    /// <summary>
    /// TotalItemCount counts registry, file and folder items that were attempted. Requested entries
    /// missing from the manifest add to MissingCount but not to this total.
    /// </summary>
    public int TotalItemCount { get; set; }
    public int VerifiedCount { get; set; }
    public int MismatchCount { get; set; }
    public int MissingCount { get; set; }
    public int UnreadableCount { get; set; }

    /// <summary>
    /// Items that could not be checked because the manifest did not record a SHA-256 for them
    /// (e.g. folders). Their existence was checked, their hash was not.
    /// </summary>
    public int NoHashCount { get; set; }

    /// <summary>True only when every checked item matched and was readable. An empty verification (nothing to check) is reported separately by <see cref="Outcome"/>.</summary>
    public bool IsValid => Failures.Count == 0;

    /// <summary>
    /// Explicit high-level outcome, so callers never infer "everything was OK" from a
    /// successful function return alone. <see cref="BackupVerificationOutcome.NothingVerified"/> is
    /// deliberately a separate state from <see cref="BackupVerificationOutcome.Passed"/>.
    /// </summary>
    public BackupVerificationOutcome Outcome
    {
        get
        {
            // Requested names missing from the manifest are not added to EntryNames, so asking
            // only for absent applications gives NothingVerified even though Failures is
            // non-empty.
            if (EntryNames.Count == 0)
            {
                // A manifest with no entries for (or without) the requested applications is not a
                // positive integrity statement — there is simply nothing to verify.
                return BackupVerificationOutcome.NothingVerified;
            }

            return IsValid
                ? BackupVerificationOutcome.Passed
                : BackupVerificationOutcome.Failed;
        }
    }

    /// <summary>True when at least one application/entry explicitly requested by the caller is missing from the manifest.</summary>
    public bool RequestedEntriesMissing => Failures.Any(f => f.ItemKind == BackupVerificationItemKind.Entry);

    /// <summary>True when at least one verified item could not be hash-checked (no SHA-256 in the manifest). Existence was checked; content was NOT proven.</summary>
    public bool HasUncheckableItems => NoHashCount > 0;

    public List<BackupVerificationFailure> Failures { get; } = new();

    /// <summary>
    /// Builds a human- and log-friendly multi-line summary. Every counter, every failure's
    /// item kind, entry and backup path is preserved — nothing is reduced to a bool.
    /// </summary>
    public string ToSummary()
    {
        // The header reflects IsValid only, so an empty verification is shown as PASSED; use
        // Outcome to tell it apart from a real pass.
        var summary = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "Backup verification {0} — {1} item(s): {2} verified, {3} mismatched, {4} missing, {5} unreadable, {6} without hash",
            IsValid ? "PASSED" : "FAILED",
            TotalItemCount,
            VerifiedCount,
            MismatchCount,
            MissingCount,
            UnreadableCount,
            NoHashCount);

        if (Failures.Count == 0)
        {
            return summary;
        }

        var detail = Failures.Select(f =>
            $"  [{f.Issue}] {f.EntryName} / {f.ItemKind}: {f.BackupPath}" +
            (string.IsNullOrEmpty(f.Message) ? string.Empty : " — " + f.Message));

        return string.Join(Environment.NewLine, new[] { summary }.Concat(detail));
    }
}

/// <summary>
/// A single failed verification item with enough detail for diagnostics.
/// Kept inside the Core layer so structured failure detail reaches the caller without any
/// string parsing at the boundary.
/// </summary>
public sealed class BackupVerificationFailure
{
    public string EntryName { get; set; } = string.Empty;
    public BackupVerificationItemKind ItemKind { get; set; }
    public BackupVerificationIssue Issue { get; set; }

    /// <summary>Original absolute path on the source machine (informational).</summary>
    public string OriginPath { get; set; } = string.Empty;

    /// <summary>Absolute path of the backup copy on disk.</summary>
    public string BackupPath { get; set; } = string.Empty;

    /// <summary>Expected SHA-256 from the signed manifest, or null when the item has no hash.</summary>
    public string? ExpectedSha256 { get; set; }

    /// <summary>Actually computed SHA-256 of the backup copy, or null when it could not be read.</summary>
    public string? ActualSha256 { get; set; }

    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Callers should check Outcome or Failures; invalid arguments and a missing manifest throw, but
/// integrity problems are only reported in the result.
/// </summary>
public interface IBackupVerifier
{
    /// <summary>
    /// Verifies the integrity of a previously exported backup.
    /// </summary>
    /// <param name="manifestFilePath">Absolute path to <c>Manifest.xml</c>.</param>
    /// <param name="appNames">Optional filter: verify only entries for these application names. Null or empty verifies everything in the manifest.</param>
    /// <param name="progressCallback">Optional progress/cancellation callback.</param>
    BackupVerificationResult VerifyBackup(
        string manifestFilePath,
        IEnumerable<string>? appNames = null,
        IProgressCallback? progressCallback = null);
}

/// <summary>
/// Default implementation.
///
/// Trust model: the verifier builds its complete expectation list (entry existence, relative
/// backup paths, expected SHA-256 values, item counts) **from the signed manifest only**. Export
/// metadata shipped next to the backup is intentionally NOT consulted, so a modified copy cannot
/// change what counts as a mismatch. See <see cref="BackupVerificationResult"/>.
/// </summary>
public sealed class BackupVerifier : IBackupVerifier
{
    private const string RegistryFolderName = "Registry";
    private const string FilesFolderName = "Files";
    private const string DefaultDataFolderName = "APS";

    private readonly IManifestReader _manifestReader;
    private readonly ILogger _logger;

    public BackupVerifier(IManifestReader manifestReader, ILogger logger)
    {
        _manifestReader = manifestReader ?? throw new ArgumentNullException(nameof(manifestReader));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public BackupVerificationResult VerifyBackup(
        string manifestFilePath,
        IEnumerable<string>? appNames = null,
        IProgressCallback? progressCallback = null)
    {
        if (string.IsNullOrWhiteSpace(manifestFilePath))
        {
            throw new ArgumentException("Manifest file path is required.", nameof(manifestFilePath));
        }

        if (!File.Exists(manifestFilePath))
        {
            throw new FileNotFoundException("Manifest.xml not found.", manifestFilePath);
        }

        // Data folders are resolved relative to the manifest's own directory, so the backup can be
        // moved as a unit.
        var exportRoot = Path.GetDirectoryName(Path.GetFullPath(manifestFilePath));
        if (string.IsNullOrWhiteSpace(exportRoot))
        {
            throw new InvalidOperationException("Cannot determine export root directory.");
        }

        var manifest = _manifestReader.ReadManifest(manifestFilePath);

        // Falls back to "APS" when the manifest has no data folder name.
        var dataFolderName = string.IsNullOrWhiteSpace(manifest.Metadata.DataFolderName)
            ? DefaultDataFolderName
            : manifest.Metadata.DataFolderName;

        var dataRoot = Path.Combine(exportRoot, dataFolderName);

        var result = new BackupVerificationResult
        {
            ManifestFilePath = Path.GetFullPath(manifestFilePath),
            SchemaVersion = manifest.SchemaVersion
        };

        // Blank names are dropped; a list that ends up empty means every entry is verified, just
        // like null.
        var requested = appNames is null
            ? null
            : appNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

        // Matching ignores case, and duplicate requested names do not duplicate entries, because
        // the filter runs over the manifest entries.
        var entries = (requested is { Count: > 0 })
            ? manifest.Entries.Where(e => requested.Contains(e.EntryName, StringComparer.OrdinalIgnoreCase)).ToList()
            : manifest.Entries.ToList();

        // A requested application that does not exist in the manifest is itself an integrity
        // finding — silently dropping it would let the caller believe it was verified.
        if (requested is { Count: > 0 })
        {
            // A name requested twice that is not in the manifest is reported twice.
            foreach (var requestedName in requested.Where(n => !entries.Any(e => string.Equals(e.EntryName, n, StringComparison.OrdinalIgnoreCase))))
            {
                _logger.LogError(nameof(BackupVerifier), $"Application '{requestedName}' not found in manifest.");
                result.MissingCount++;
                result.Failures.Add(new BackupVerificationFailure
                {
                    EntryName = requestedName,
                    ItemKind = BackupVerificationItemKind.Entry,
                    Issue = BackupVerificationIssue.MissingItem,
                    OriginPath = string.Empty,
                    BackupPath = string.Empty,
                    Message = $"Application '{requestedName}' was requested but is not part of this manifest."
                });
            }
        }

        // Cancellation throws OperationCanceledException, so a partly filled result is never
        // returned.
        var cancellationToken = progressCallback?.CancellationToken ?? CancellationToken.None;

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Added before any items are checked, so an entry with no registry and no files still
            // counts as verified and can give Passed.
            result.EntryNames.Add(entry.EntryName);

            VerifyRegistry(entry, dataRoot, result, progressCallback);

            foreach (var item in entry.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                VerifyFileOrFolder(entry.EntryName, item, dataRoot, result, progressCallback);
            }
        }

        _logger.LogInfo(
            nameof(BackupVerifier),
            $"Verification {(result.IsValid ? "passed" : "FAILED")} for '{result.ManifestFilePath}': {result.TotalItemCount} item(s), " +
            $"{result.VerifiedCount} verified, {result.MismatchCount} mismatched, " +
            $"{result.MissingCount} missing, {result.UnreadableCount} unreadable, " +
            $"{result.NoHashCount} without hash.");

        return result;
    }

    // ---------------------------------------------------------------------
    // internals
    // ---------------------------------------------------------------------

    private void VerifyRegistry(
        ManifestEntryModel entry,
        string dataRoot,
        BackupVerificationResult result,
        IProgressCallback? progressCallback)
    {
        if (!entry.RegistryAvailable)
        {
            return;
        }

        result.TotalItemCount++;

        string registryFilePath;
        try
        {
            // SafeCombine resolves the path under dataRoot from manifest-supplied names; a
            // resolution error is recorded as Unreadable and does not stop the run.
            registryFilePath = PathGuard.SafeCombine(
                dataRoot,
                Path.Combine(entry.EntryName, RegistryFolderName, entry.EntryName + ".xml"));
        }
        catch (Exception ex)
        {
            // The failure's BackupPath is left empty because no path could be built.
            AddFailure(result, entry.EntryName, BackupVerificationItemKind.Registry,
                BackupVerificationIssue.Unreadable, string.Empty, string.Empty,
                entry.RegistrySha256, null,
                "Registry backup path could not be resolved: " + ex.Message,
                progressCallback);
            return;
        }

        if (!File.Exists(registryFilePath))
        {
            AddFailure(result, entry.EntryName, BackupVerificationItemKind.Registry,
                BackupVerificationIssue.MissingItem, string.Empty, registryFilePath,
                entry.RegistrySha256, null,
                "Manifest reports an exported registry but the registry XML is missing.",
                progressCallback);
            return;
        }

        CompareHash(result, entry.EntryName, BackupVerificationItemKind.Registry,
            string.Empty, registryFilePath, entry.RegistrySha256, progressCallback);
    }

    private void VerifyFileOrFolder(
        string entryName,
        FileOrFolderEntry? item,
        string dataRoot,
        BackupVerificationResult result,
        IProgressCallback? progressCallback)
    {
        // Null file items are skipped and not counted in TotalItemCount.
        if (item is null)
        {
            return;
        }

        result.TotalItemCount++;

        var kind = item.ItemType == FileSystemItemType.Folder
            ? BackupVerificationItemKind.Folder
            : BackupVerificationItemKind.File;

        var originPath = item.OriginPath ?? string.Empty;

        string backupPath;
        try
        {
            backupPath = PathGuard.SafeCombine(
                dataRoot,
                Path.Combine(entryName, FilesFolderName, item.SafePath ?? string.Empty));
        }
        catch (Exception ex)
        {
            AddFailure(result, entryName, kind, BackupVerificationIssue.Unreadable,
                originPath, item.SafePath ?? string.Empty,
                item.Sha256, null,
                "Backup path could not be resolved: " + ex.Message,
                progressCallback);
            return;
        }

        // A file item that exists as a directory, or the reverse, is reported as missing.
        var exists = item.ItemType == FileSystemItemType.Folder
            ? Directory.Exists(backupPath)
            : File.Exists(backupPath);

        if (!exists)
        {
            AddFailure(result, entryName, kind, BackupVerificationIssue.MissingItem,
                originPath, backupPath,
                item.Sha256, null,
                item.ItemType == FileSystemItemType.Folder
                    ? "Folder listed in the manifest is missing from the backup."
                    : "File listed in the manifest is missing from the backup.",
                progressCallback);
            return;
        }

        // Folders have no content hash; their existence is confirmed and they are counted
        // as items without hash.
        if (item.ItemType == FileSystemItemType.Folder)
        {
            result.NoHashCount++;

            if (progressCallback is not null)
            {
                progressCallback.ReportDetailedProgress(entryName, kind.ToString(), backupPath, originPath, "verified (no hash)");
            }

            return;
        }

        CompareHash(result, entryName, kind, originPath, backupPath, item.Sha256, progressCallback);
    }

    private void CompareHash(
        BackupVerificationResult result,
        string entryName,
        BackupVerificationItemKind kind,
        string originPath,
        string backupPath,
        string? expectedSha256,
        IProgressCallback? progressCallback)
    {
        // With no recorded hash, existence is all that was checked: the item counts as NoHash, not
        // Verified, and does not fail IsValid.
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            // No baseline -> we cannot truthfully claim this item matched. We only proved its existence.
            result.NoHashCount++;

            if (progressCallback is not null)
            {
                progressCallback.ReportDetailedProgress(entryName, kind.ToString(), backupPath, originPath, "skipped (no hash)");
            }

            return;
        }

        // An empty string is taken to mean the file could not be read.
        var computed = HashUtil.ComputeFileHash(backupPath);
        if (computed.Length == 0)
        {
            AddFailure(result, entryName, kind, BackupVerificationIssue.Unreadable,
                originPath, backupPath,
                expectedSha256, null,
                "Backup copy exists but could not be read for hashing.",
                progressCallback);
            return;
        }

        // Case is ignored so upper- and lower-case hex digests compare equal.
        if (!string.Equals(computed, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            AddFailure(result, entryName, kind, BackupVerificationIssue.HashMismatch,
                originPath, backupPath,
                expectedSha256, computed,
                "Backup content does not match the SHA-256 recorded in the manifest.",
                progressCallback);
            return;
        }

        result.VerifiedCount++;

        if (progressCallback is not null)
        {
            progressCallback.ReportDetailedProgress(entryName, kind.ToString(), backupPath, originPath, "verified");
        }
    }

    private void AddFailure(
        BackupVerificationResult result,
        string entryName,
        BackupVerificationItemKind kind,
        BackupVerificationIssue issue,
        string originPath,
        string backupPath,
        string? expectedSha256,
        string? actualSha256,
        string message,
        IProgressCallback? progressCallback)
    {
        // Every issue raises exactly one counter, so the counters in the summary add up to
        // Failures.Count; any issue other than mismatch or missing counts as unreadable.
        switch (issue)
        {
            case BackupVerificationIssue.HashMismatch:
                result.MismatchCount++;
                break;
            case BackupVerificationIssue.MissingItem:
                result.MissingCount++;
                break;
            default:
                result.UnreadableCount++;
                break;
        }

        result.Failures.Add(new BackupVerificationFailure
        {
            EntryName = entryName,
            ItemKind = kind,
            Issue = issue,
            OriginPath = originPath,
            BackupPath = backupPath,
            ExpectedSha256 = expectedSha256,
            ActualSha256 = actualSha256,
            Message = message
        });

        _logger.LogError(
            nameof(BackupVerifier),
            $"INTEGRITY {issue} — Entry='{entryName}', {kind}='{backupPath}'. {message}" +
            (expectedSha256 is null ? string.Empty : $" Expected='{expectedSha256}'.") +
            (actualSha256 is null ? string.Empty : $" Actual='{actualSha256}'."));

        if (progressCallback is not null)
        {
            progressCallback.ReportDetailedProgress(entryName, kind.ToString(), backupPath, originPath, $"error ({issue})");
        }
    }
}
