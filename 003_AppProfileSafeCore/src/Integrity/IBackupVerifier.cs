using AppProfileSafe.Core.Services;

namespace AppProfileSafe.Core.Integrity;

/// <summary>
/// Verifies the integrity of an AppProfileSafe backup by recomputing SHA256 hashes of every
/// backed-up file, folder, and registry export and comparing them against the manifest.
/// </summary>
public interface IBackupVerifier
{
    /// <summary>
    /// Verifies the backup at the specified manifest path.
    /// </summary>
    /// <param name="manifestFilePath">Path to the manifest.json file (relative to the backup root or absolute).</param>
    /// <param name="appNames">
    /// Optional filter. When null or empty, all applications in the manifest are verified. When non-empty,
    /// only the named applications are verified; the rest of the backup is skipped.
    /// </param>
    /// <param name="progressCallback">Optional progress callback to receive per-item status updates.</param>
    /// <returns>A <see cref="BackupVerificationResult"/> describing violations and statistics for the run.</returns>
    BackupVerificationResult VerifyBackup(
        string manifestFilePath,
        IEnumerable<string>? appNames = null,
        IProgressCallback? progressCallback = null);
}
