namespace AppProfileSafe.Core.Audit;

/// <summary>
/// Detailed information attached to audit log entries beyond target, exit code, and error message.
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
