namespace AppProfileSafe.Core.Integrity;

/// <summary>
/// Represents the overall result of a backup-verify run.
/// </summary>
public enum BackupVerificationOutcome
{
    /// <summary>No violations found — backup is intact.</summary>
    Passed,
    /// <summary>One or more violations found — backup may be compromised or corrupted.</summary>
    Failed,
    /// <summary>No backup items could be verified (e.g. all backup items were outside the allowed UserProfile root).</summary>
    NothingVerified
}
