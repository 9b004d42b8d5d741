/*
 * Holds one preflight check's identity, description, category, severity, optional message and run
 * time in milliseconds; PreflightReport derives its counts from these severities.
 */
namespace AppProfileSafe.Core.Preflight;

/// <summary>
/// Outcome of one preflight check.
/// </summary>
public sealed class PreflightCheckResult
{
    public string CheckId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public PreflightCategory Category { get; set; }
    public PreflightSeverity Severity { get; set; }
    public string? Message { get; set; }
    public long DurationMs { get; set; }
}
