namespace AppProfileSafe.Core.Integrity;

/// <summary>
/// Specifies the kind of integrity violation found in a single backup item.
/// </summary>
public enum BackupVerificationIssue
{
    /// <summary>Item exists in the backup but its SHA256 hash does not match the manifest record.</summary>
    HashMismatch,
    /// <summary>Item is recorded in the manifest but is no longer present in the backup on disk.</summary>
    MissingItem,
    /// <summary>Item could not be read from the backup (e.g. file locked, I/O error during verification).</summary>
    Unreadable
}
