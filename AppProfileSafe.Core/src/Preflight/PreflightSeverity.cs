namespace AppProfileSafe.Core.Preflight;

/// <summary>
/// Severity level of a preflight check result.
/// </summary>
public enum PreflightSeverity
{
    /// <summary>Check passed — no action required.</summary>
    Pass = 0,
    /// <summary>Non-blocking warning — operation can continue.</summary>
    Warning = 1,
    /// <summary>Blocking error — operation cannot continue.</summary>
    Error = 2
}
