/*
 * Builds an HTML compliance report for a time window from the audit trail and writes it to a
 * timestamped file in the given folder. GenerateReport queries the entries, folds them into a
 * ComplianceReportSummary, runs the audit integrity verification, and passes all three to
 * BuildHtmlReport, which returns one HTML string. A PDF request is checked against
 * IsPdfRendererAvailable and otherwise written as HTML with a warning logged. The small static
 * helpers at the end escape text, format numbers invariantly, shorten long targets and pick the
 * version shown in the footer.
 */
using System.Globalization;
using System.Text;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Shared.Logging;

namespace AppProfileSafe.Core.Compliance;

/// <summary>
/// Generates compliance reports from audit trail data.
/// Output is HTML; PDF requests fall back to HTML when no PDF renderer is available.
/// </summary>
public sealed class ComplianceReportService
{
    private readonly ILogger _logger;
    private readonly AuditReportService _auditReportService;
    private readonly AuditIntegrityService _integrityService;

    /// <summary>
    /// Each dependency is checked for null here, so the methods below can use the fields without
    /// checks.
    /// </summary>
    public ComplianceReportService(
        ILogger logger,
        AuditReportService auditReportService,
        AuditIntegrityService integrityService)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _auditReportService = auditReportService ?? throw new ArgumentNullException(nameof(auditReportService));
        _integrityService = integrityService ?? throw new ArgumentNullException(nameof(integrityService));
    }

    /// <summary>
    /// Generates a compliance report for the specified period.
    /// </summary>
    public string GenerateReport(
        string reportFolder,
        DateTime from,
        DateTime to,
        ReportFormat format = ReportFormat.Html)
    {
        // Creating a folder that already exists does nothing, so repeated reports into the same
        // folder need no extra check.
        Directory.CreateDirectory(reportFolder);

        // Collect data
        var entries = _auditReportService.Query(from, to, null, null, null);
        // Summary and integrity are computed before any HTML is built, so the integrity
        // verification runs on every report, even for an empty period.
        var summary = BuildSummary(entries, from, to);
        var integrityResult = CheckIntegrity();

        // Build HTML content
        var html = BuildHtmlReport(entries, summary, integrityResult, from, to);

        // Detect actual format — fall back to HTML when PDF renderer is unavailable
        var actualFormat = format;
        // When this branch is taken, actualFormat becomes Html, and the extension below follows
        // actualFormat rather than the requested format.
        if (format == ReportFormat.Pdf && !IsPdfRendererAvailable())
        {
            _logger.LogWarning("ComplianceReportService", "PDF renderer not available, falling back to HTML format.");
            actualFormat = ReportFormat.Html;
        }

        var extension = actualFormat == ReportFormat.Pdf ? ".pdf" : ".html";
        // The name holds the machine name and the UTC time to the second, so two reports written
        // to the same folder within the same second share a name, and the later write replaces the
        // earlier file.
        var fileName = FormattableString.Invariant($"ComplianceReport_{Environment.MachineName}_{DateTime.UtcNow:yyyyMMdd_HHmmss}{extension}");
        var filePath = Path.Combine(reportFolder, fileName);

        // UTF-8 is written to match the meta charset declared in the HTML head, which keeps
        // characters such as the check marks and ellipsis intact.
        File.WriteAllText(filePath, html, Encoding.UTF8);

        _logger.LogInfo("ComplianceReportService",
            FormattableString.Invariant($"Compliance report generated: {filePath} ({entries.Count} entries, {from:yyyy-MM-dd} to {to:yyyy-MM-dd})"));

        // The full path is returned so callers can open or attach the file without rebuilding its
        // name.
        return filePath;
    }

    /// <summary>
    /// Generates a compliance report in HTML format.
    /// </summary>
    public string GenerateReport(string reportFolder, DateTime from, DateTime to)
    {
        // A three-argument call binds to this overload, because C# overload resolution prefers a
        // candidate that needs no omitted optional arguments.
        return GenerateReport(reportFolder, from, to, ReportFormat.Html);
    }

    private static bool IsPdfRendererAvailable()
    {
        return false;
    }

    private ComplianceReportSummary BuildSummary(
        List<AuditEntry> entries,
        DateTime from,
        DateTime to)
    {
        var hostname = Environment.MachineName;

        // Export and import counts include the Started action as well as the ending action, so one
        // export that logs ExportStarted and then ExportCompleted adds 2 to ExportOperations.
        // SimulationOperations matches "Simulation" anywhere in Details, ignoring case.
        // SuccessCount plus FailureCount always equals TotalOperations. Distinct uses ordinal
        // string equality, so "Alice" and "alice" count as two users.
        return new ComplianceReportSummary
        {
            Hostname = hostname,
            ReportPeriodFrom = from,
            ReportPeriodTo = to,
            GeneratedAtUtc = DateTime.UtcNow,
            TotalOperations = entries.Count,
            ExportOperations = entries.Count(e =>
                e.Action == AuditAction.ExportStarted ||
                e.Action == AuditAction.ExportCompleted ||
                e.Action == AuditAction.ExportCompletedWithErrors ||
                e.Action == AuditAction.ExportFailed),
            ImportOperations = entries.Count(e =>
                e.Action == AuditAction.ImportStarted ||
                e.Action == AuditAction.ImportCompleted ||
                e.Action == AuditAction.ImportCompletedWithErrors ||
                e.Action == AuditAction.ImportFailed),
            SimulationOperations = entries.Count(e =>
                e.Details.Contains("Simulation", StringComparison.OrdinalIgnoreCase)),
            SuccessCount = entries.Count(e => e.Success),
            FailureCount = entries.Count(e => !e.Success),
            WarningCount = entries.Count(e => EventSeverityMapper.GetSeverity(e) == EventSeverity.Warning),
            CriticalCount = entries.Count(e => EventSeverityMapper.GetSeverity(e) == EventSeverity.Critical),
            UniqueUsers = entries.Select(e => e.UserId).Distinct().ToList(),
            UniqueMachines = entries.Select(e => e.MachineName).Distinct().ToList()
        };
    }

    private IntegrityCheckResult CheckIntegrity()
    {
        // Any exception from verification becomes a failed result with the exception message, so
        // the report is still written and shows FAILED rather than stopping GenerateReport.
        try
        {
            var report = _integrityService.VerifyIntegrity();
            return new IntegrityCheckResult
            {
                Checked = true,
                Passed = report.IsValid,
                Details = report.IsValid
                    ? $"All {report.TotalEntries} entries passed integrity verification."
                    : $"Integrity check failed: {report.Message}"
            };
        }
        catch (Exception ex)
        {
            return new IntegrityCheckResult
            {
                Checked = true,
                Passed = false,
                Details = $"Integrity check error: {ex.Message}"
            };
        }
    }

    // -----------------------------------------------------------------------
    // HTML Generation
    // -----------------------------------------------------------------------

    private string BuildHtmlReport(
        List<AuditEntry> entries,
        ComplianceReportSummary summary,
        IntegrityCheckResult integrity,
        DateTime from,
        DateTime to)
    {
        // The initial capacity only reserves space. The builder grows as needed for large periods.
        var sb = new StringBuilder(8192);

        sb.AppendLine("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<title>AppProfileSafe Compliance Report</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Arial,Helvetica,sans-serif;font-size:11px;color:#222;margin:40px;line-height:1.5}");
        sb.AppendLine("h1{font-size:22px;margin-bottom:4px} h2{font-size:16px;margin-top:28px;border-bottom:2px solid #0066cc;padding-bottom:4px}");
        sb.AppendLine("h3{font-size:13px;margin-top:20px}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin-top:12px}");
        sb.AppendLine("th,td{border:1px solid #ccc;padding:6px 10px;text-align:left;font-size:10px}");
        sb.AppendLine("th{background:#f0f4f8;font-weight:bold}");
        sb.AppendLine("tr:nth-child(even){background:#fafbfc}");
        sb.AppendLine(".pass{color:#16a34a;font-weight:bold} .fail{color:#dc2626;font-weight:bold} .warn{color:#d97706;font-weight:bold}");
        sb.AppendLine(".summary-grid{display:grid;grid-template-columns:1fr 1fr;gap:16px;margin-top:12px}");
        sb.AppendLine(".summary-box{border:1px solid #ddd;border-radius:6px;padding:16px;background:#fafbfc}");
        sb.AppendLine(".summary-box h3{margin:0 0 8px;font-size:12px;color:#555}");
        sb.AppendLine(".summary-box .value{font-size:24px;font-weight:bold;color:#111}");
        sb.AppendLine(".meta{color:#666;font-size:10px;margin-top:4px}");
        sb.AppendLine("@media print{body{margin:20px} .page-break{page-break-before:always}}");
        sb.AppendLine("</style></head><body>");

        // Header
        sb.AppendLine("<h1>AppProfileSafe – Compliance Report</h1>");
        // Passing InvariantCulture to AppendLine formats the interpolated dates and numbers the
        // same way on every machine. from and to are printed as given, with no conversion to UTC.
        sb.AppendLine(CultureInfo.InvariantCulture, $"<p class=\"meta\">Host: <strong>{Esc(summary.Hostname)}</strong> | " +
                      $"Period: <strong>{from:yyyy-MM-dd}</strong> to <strong>{to:yyyy-MM-dd}</strong> | " +
                      $"Generated: <strong>{summary.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} UTC</strong></p>");

        // Summary Box
        sb.AppendLine("<h2>Summary</h2>");
        sb.AppendLine("<div class=\"summary-grid\">");
        SummaryBox(sb, "Total Operations", Num(summary.TotalOperations), "");
        SummaryBox(sb, "Successful", Num(summary.SuccessCount), "pass");
        // A count gets the "fail" class only when it is above zero, so a clean period shows no red
        // figures. "Successful" is always styled "pass".
        SummaryBox(sb, "Failed", Num(summary.FailureCount), summary.FailureCount > 0 ? "fail" : "");
        SummaryBox(sb, "Critical Events", Num(summary.CriticalCount), summary.CriticalCount > 0 ? "fail" : "");
        SummaryBox(sb, "Export Operations", Num(summary.ExportOperations), "");
        SummaryBox(sb, "Import Operations", Num(summary.ImportOperations), "");
        SummaryBox(sb, "Unique Users", Num(summary.UniqueUsers.Count), "");
        SummaryBox(sb, "Unique Machines", Num(summary.UniqueMachines.Count), "");
        sb.AppendLine("</div>");

        // Integrity Check
        sb.AppendLine("<h2>Audit Log Integrity</h2>");
        if (integrity.Checked)
        {
            var cls = integrity.Passed ? "pass" : "fail";
            var icon = integrity.Passed ? "✓ PASSED" : "✗ FAILED";
            sb.AppendLine(CultureInfo.InvariantCulture, $"<p class=\"{cls}\">{icon}</p>");
            sb.AppendLine(CultureInfo.InvariantCulture, $"<p>{Esc(integrity.Details)}</p>");
        }
        else
        {
            sb.AppendLine("<p class=\"warn\">Integrity check was not performed.</p>");
        }

        // User Activity
        if (summary.UniqueUsers.Count > 0)
        {
            sb.AppendLine("<h2>Active Users</h2><table><thead><tr><th>User</th><th>Operations</th><th>Success</th><th>Failures</th></tr></thead><tbody>");
            // Users are listed in sorted order, and the full entry list is filtered once per user,
            // so the work grows with users times entries.
            foreach (var user in summary.UniqueUsers.OrderBy(u => u))
            {
                var userEntries = entries.Where(e => e.UserId == user).ToList();
                sb.AppendLine(CultureInfo.InvariantCulture, $"<tr><td>{Esc(user)}</td><td>{userEntries.Count}</td>" +
                              $"<td>{userEntries.Count(e => e.Success)}</td>" +
                              $"<td>{userEntries.Count(e => !e.Success)}</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
        }

        // Detailed Audit Log
        sb.AppendLine("<div class=\"page-break\"></div>");
        sb.AppendLine("<h2>Operation Details</h2>");

        if (entries.Count == 0)
        {
            sb.AppendLine("<p>No audit entries found for this period.</p>");
        }
        else
        {
            sb.AppendLine("<table><thead><tr>");
            sb.AppendLine("<th>Timestamp (UTC)</th><th>Action</th><th>Severity</th><th>User</th>" +
                          "<th>Machine</th><th>Apps</th><th>Result</th><th>Duration</th><th>OperationId</th>");
            sb.AppendLine("</tr></thead><tbody>");

            // OrderBy is stable, so entries with equal timestamps keep the order the query
            // returned them in.
            foreach (var entry in entries.OrderBy(e => e.TimestampUtc))
            {
                var sev = EventSeverityMapper.GetSeverity(entry);
                // Critical and Error share the "fail" style and Warning gets "warn". Any other
                // severity gets no class.
                var sevClass = sev switch
                {
                    EventSeverity.Critical => "fail",
                    EventSeverity.Error => "fail",
                    EventSeverity.Warning => "warn",
                    _ => ""
                };
                var resultClass = entry.Success ? "pass" : "fail";
                var opId = entry.OperationId ?? "";

                sb.AppendLine("<tr>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td>{entry.TimestampUtc:yyyy-MM-dd HH:mm:ss}</td>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td>{entry.Action}</td>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"{sevClass}\">{sev}</td>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td>{Esc(entry.UserId)}</td>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td>{Esc(entry.MachineName)}</td>");
                // The target is cut before it is escaped, so an HTML entity is never split. A
                // 75-character target shows its first 60 characters plus "…".
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td>{Esc(Truncate(entry.Target, 60))}</td>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"{resultClass}\">{(entry.Success ? "OK" : "FAIL")}</td>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td>{entry.DurationMs} ms</td>");
                sb.AppendLine(CultureInfo.InvariantCulture, $"<td style=\"font-size:8px\">{Esc(opId)}</td>");
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</tbody></table>");
        }

        // Footer
        sb.AppendLine("<hr style=\"margin-top:32px\">");
        // The footer time is read again here, so it can differ slightly from GeneratedAtUtc in the
        // header.
        sb.AppendLine(CultureInfo.InvariantCulture, $"<p class=\"meta\">Generated by AppProfileSafe v{GetVersion(entries)} | " +
                      $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC | " +
                      $"{entries.Count} entries</p>");
        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    /// <summary>
    /// Label and value are inserted without escaping, and the callers above pass fixed labels and
    /// invariant numbers.
    /// </summary>
    private static void SummaryBox(StringBuilder sb, string label, string value, string cssClass = "")
    {
        sb.AppendLine(CultureInfo.InvariantCulture, $"<div class=\"summary-box\"><h3>{label}</h3><div class=\"value {cssClass}\">{value}</div></div>");
    }

    /// <summary>
    /// HtmlEncode escapes markup characters such as &lt;, &gt; and &amp;, and a null becomes an
    /// empty cell instead of an exception.
    /// </summary>
    private static string Esc(string? value) => System.Net.WebUtility.HtmlEncode(value ?? "");
    private static string Num(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// value must not be null, and a string no longer than maxLength is returned unchanged.
    /// Otherwise the result is maxLength characters plus one ellipsis character.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength) return value;
        return value[..maxLength] + "…";
    }

    private static string GetVersion(List<AuditEntry> entries)
    {
        // The version comes from the first entry in query order, not sorted order. For an empty
        // period it is "unknown".
        return entries.FirstOrDefault()?.ApplicationVersion ?? "unknown";
    }
}
