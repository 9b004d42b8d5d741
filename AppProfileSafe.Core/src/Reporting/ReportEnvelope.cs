namespace AppProfileSafe.Core.Reporting;

/// <summary>
/// Format-agnostic wrapper an <see cref="IReportWriter"/> writes: report metadata plus the
/// report's own data.
/// </summary>
/// <typeparam name="T">Type of the report data.</typeparam>
public sealed class ReportEnvelope<T>
{
    /// <summary>Version of the envelope layout.</summary>
    public string SchemaVersion { get; set; } = "1.0.0";

    /// <summary>Kind of report, e.g. "Run" or "Compliance".</summary>
    public string ReportType { get; set; } = string.Empty;

    /// <summary>UTC time the report was generated.</summary>
    public DateTime GeneratedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Computer the report was generated on.</summary>
    public string MachineName { get; set; } = Environment.MachineName;

    /// <summary>Version of the product that generated the report.</summary>
    public string? ProductVersion { get; set; }

    /// <summary>The report data.</summary>
    public T? Data { get; set; }
}
