namespace AppProfileSafe.Core.Integrity;

/// <summary>
/// Specifies what kind of backup item is affected by an integrity violation.
/// </summary>
public enum BackupVerificationItemKind
{
    /// <summary>Backup item is a file.</summary>
    File,
    /// <summary>Backup item is a folder.</summary>
    Folder,
    /// <summary>Backup item is a registry key export file.</summary>
    Registry,
    /// <summary>Whole-entry violation (no single item could be identified).</summary>
    Entry
}
