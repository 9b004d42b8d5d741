namespace AppProfileSafe.Core.Compliance;

/// <summary>
/// Output format of a compliance report.
/// </summary>
public enum ReportFormat
{
    /// <summary>HTML document.</summary>
    Html,
    /// <summary>PDF document.</summary>
    Pdf
}
