namespace AppProfileSafe.Core.DryRun;

/// <summary>
/// Specifies the type of item being reported in a diff.
/// </summary>
public enum DiffItemType
{
    /// <summary>
    /// Registry key as a container; its values are reported separately as RegValue.
    /// </summary>
    RegKey,
    RegValue,
    File,
    Folder
}
