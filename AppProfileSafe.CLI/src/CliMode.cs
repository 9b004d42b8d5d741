namespace AppProfileSafe.CLI;

/// <summary>
/// Represents the different operation modes available in the CLI application.
/// </summary>
public enum CliMode
{
    /// <summary>
    /// No mode has been selected.
    /// </summary>
    None = 0,

    /// <summary>
    /// Export mode: exports application profiles to a backup file.
    /// </summary>
    Export,

    /// <summary>
    /// Import mode: imports application profiles from a backup file.
    /// </summary>
    Import,

    /// <summary>
    /// Compliance report mode: generates a compliance report without modifying the system.
    /// </summary>
    ComplianceReport,

    /// <summary>
    /// Verify mode: verifies the integrity of a backup file without importing it.
    /// </summary>
    Verify
}
