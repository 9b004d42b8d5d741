namespace AppProfileSafe.Core.Compliance;

/// <summary>
/// Summary data for a compliance report period.
/// </summary>
public sealed class ComplianceReportSummary
{
    /// <summary>
    /// Gets or sets the hostname.
    /// </summary>
    public string Hostname { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the report period start.
    /// </summary>
    public DateTime ReportPeriodFrom { get; set; }

    /// <summary>
    /// Gets or sets the report period end.
    /// </summary>
    public DateTime ReportPeriodTo { get; set; }

    /// <summary>
    /// Gets or sets the timestamp when the report was generated.
    /// </summary>
    public DateTime GeneratedAtUtc { get; set; }

    /// <summary>
    /// Gets or sets the total number of operations.
    /// </summary>
    public int TotalOperations { get; set; }

    /// <summary>
    /// Gets or sets the number of export operations.
    /// </summary>
    public int ExportOperations { get; set; }

    /// <summary>
    /// Gets or sets the number of import operations.
    /// </summary>
    public int ImportOperations { get; set; }

    /// <summary>
    /// Gets or sets the number of simulation operations.
    /// </summary>
    public int SimulationOperations { get; set; }

    /// <summary>
    /// Gets or sets the count of successful operations.
    /// </summary>
    public int SuccessCount { get; set; }

    /// <summary>
    /// Gets or sets the count of failed operations.
    /// </summary>
    public int FailureCount { get; set; }

    /// <summary>
    /// Gets or sets the count of events with Warning severity.
    /// </summary>
    public int WarningCount { get; set; }

    /// <summary>
    /// Gets or sets the count of events with Critical severity.
    /// </summary>
    public int CriticalCount { get; set; }

    /// <summary>
    /// Gets or sets the list of unique user identifiers.
    /// </summary>
    public List<string> UniqueUsers { get; set; } = new();

    /// <summary>
    /// Gets or sets the list of unique machine names.
    /// </summary>
    public List<string> UniqueMachines { get; set; } = new();
}
