namespace AppProfileSafe.Core.Compliance;

/// <summary>
/// Result of an audit log integrity check.
/// </summary>
public sealed class IntegrityCheckResult
{
    /// <summary>
    /// Gets or sets whether an integrity check was performed.
    /// </summary>
    public bool Checked { get; set; }

    /// <summary>
    /// Gets or sets whether the integrity check passed.
    /// </summary>
    public bool Passed { get; set; }

    /// <summary>
    /// Gets or sets details about the integrity check result.
    /// </summary>
    public string Details { get; set; } = string.Empty;
}
