namespace AppProfileSafe.Core.Audit;

/// <summary>
/// Affected folder, file, registry key and registry value lists that AuditLogService appends to an audit entry's Details.
/// </summary>
public sealed class AuditDetailedInfo
{
    /// <summary>
    /// Gets or sets list of affected folder paths.
    /// </summary>
    public List<string> FolderPaths { get; set; } = new();

    /// <summary>
    /// Gets or sets list of affected file paths.
    /// </summary>
    public List<string> FilePaths { get; set; } = new();

    /// <summary>
    /// Gets or sets list of affected registry keys.
    /// </summary>
    public List<string> RegistryKeys { get; set; } = new();

    /// <summary>
    /// Gets or sets list of affected registry values.
    /// </summary>
    public List<string> RegistryValues { get; set; } = new();
}
