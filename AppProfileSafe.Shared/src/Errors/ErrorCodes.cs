/*
 * Defines admin-facing error codes: each ErrorCode pairs a string code with a default message, and
 * ErrorCodes holds the shared instances as static readonly fields. ToException wraps an ErrorCode
 * and optional detail in an AppProfileSafeException, whose Message is composed in the constructor.
 * Codes are grouped by number: APS-1xxx for licensing and configuration, APS-2xxx for export,
 * import and transfer, APS-3xxx for the event pipeline, webhook and SIEM, and APS-4xxx for UNC
 * access.
 */
using System;

namespace AppProfileSafe.Shared.Errors;

/// <summary>
/// Standardised error codes for admin-facing error messages.
/// Each code carries a human-readable default message.
/// </summary>
public class ErrorCode
{
    /// <summary>
    /// Code and DefaultMessage are set only in the constructor, so a shared static instance cannot
    /// be altered by callers.
    /// </summary>
    public string Code { get; }
    public string DefaultMessage { get; }

    /// <summary>
    /// Neither argument is checked; a null code or message is stored as is and interpolates as
    /// empty text.
    /// </summary>
    public ErrorCode(string code, string defaultMessage)
    {
        Code = code;
        DefaultMessage = defaultMessage;
    }

    /// <summary>Creates an <see cref="AppProfileSafeException"/> with this error code.</summary>
    public AppProfileSafeException ToException(string? detail = null)
        => new AppProfileSafeException(this, detail);

    /// <summary>
    /// For LicenseExpired this gives "[APS-1001] License has expired", the same prefix the
    /// exception message uses.
    /// </summary>
    public override string ToString() => $"[{Code}] {DefaultMessage}";
}

/// <summary>
/// A typed exception that carries an <see cref="ErrorCode"/> and optional detail.
/// </summary>
public class AppProfileSafeException : Exception
{
    /// <summary>
    /// Keeping the ErrorCode itself lets a catch block read ErrorCode.Code without parsing Message.
    /// </summary>
    public ErrorCode ErrorCode { get; }
    /// <summary>
    /// Stored apart from Message so callers can get the detail without the code prefix; null means
    /// no suffix was added.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// The suffix is added only when detail is non-null, so ImportConflict with detail "a.reg"
    /// gives "[APS-2105] Import conflict detected – a.reg", while an empty detail still appends the
    /// dash.
    /// </summary>
    public AppProfileSafeException(ErrorCode errorCode, string? detail = null)
        : base($"[{errorCode.Code}] {errorCode.DefaultMessage}" + (detail != null ? $" – {detail}" : ""))
    {
        ErrorCode = errorCode;
        Detail = detail;
    }
}

/// <summary>
/// Central registry of all ErrorCodes. Static fields for easy reference.
/// </summary>
public static class ErrorCodes
{
    // ---- Licensing ----
    public static readonly ErrorCode LicenseNotFound = new("APS-1000", "License file not found");
    public static readonly ErrorCode LicenseExpired = new("APS-1001", "License has expired");
    public static readonly ErrorCode LicenseInvalid = new("APS-1002", "License signature invalid");
    public static readonly ErrorCode LicenseFeatureNotAllowed = new("APS-1003", "Feature not covered by license");

    // ---- Configuration ----
    public static readonly ErrorCode ConfigNotFound = new("APS-1100", "Configuration file not found");
    /// <summary>
    /// Configuration codes use the APS-11xx block, just after licensing's APS-10xx.
    /// </summary>
    public static readonly ErrorCode ConfigSchemaInvalid = new("APS-1101", "Configuration does not match schema");
    public static readonly ErrorCode ConfigPathInvalid = new("APS-1102", "Configured path does not exist");

    // ---- Export ----
    public static readonly ErrorCode ExportTargetNotWritable = new("APS-2000", "Export target path not writable");
    /// <summary>
    /// Export codes are APS-20xx; import uses APS-21xx, so the second digit separates the
    /// operations.
    /// </summary>
    public static readonly ErrorCode ExportDefinitionEmpty = new("APS-2001", "No app definitions selected for export");
    public static readonly ErrorCode ExportRegistryFailed = new("APS-2002", "Registry export failed");
    public static readonly ErrorCode ExportFileCopyFailed = new("APS-2003", "File copy failed during export");

    // ---- Import ----
    public static readonly ErrorCode ImportSourceNotFound = new("APS-2100", "Import source not found");
    public static readonly ErrorCode ImportManifestInvalid = new("APS-2101", "Manifest validation failed");
    public static readonly ErrorCode ImportMappingFailed = new("APS-2102", "Path mapping could not be applied");
    public static readonly ErrorCode ImportRegistryFailed = new("APS-2103", "Registry import failed");
    public static readonly ErrorCode ImportFileCopyFailed = new("APS-2104", "File copy failed during import");
    public static readonly ErrorCode ImportConflict = new("APS-2105", "Import conflict detected");

    // ---- Transfer ----
    public static readonly ErrorCode SimulationFailed = new("APS-2200", "Simulation failed");
    /// <summary>
    /// Preflight codes take APS-23xx, apart from SimulationFailed at APS-2200, though both sit
    /// under the Transfer heading.
    /// </summary>
    public static readonly ErrorCode PreflightDiskSpace = new("APS-2300", "Insufficient disk space");
    public static readonly ErrorCode PreflightPermissions = new("APS-2301", "Insufficient permissions");

    // ---- Event Pipeline ----
    public static readonly ErrorCode PipelineSinkTimeout = new("APS-3000", "Sink delivery timeout");
    /// <summary>
    /// Pipeline delivery failures are APS-30xx; webhook and SIEM use the APS-31xx and APS-32xx
    /// blocks.
    /// </summary>
    public static readonly ErrorCode PipelineSinkHttpError = new("APS-3001", "Sink returned HTTP error");
    public static readonly ErrorCode PipelineSinkConnectFail = new("APS-3002", "Sink connection failed");
    public static readonly ErrorCode PipelineDeadLettered = new("APS-3003", "Event moved to dead letter");
    public static readonly ErrorCode PipelineQueueCorrupt = new("APS-3004", "Queue file corrupt or unreadable");

    // ---- Webhook / SIEM ----
    public static readonly ErrorCode WebhookSecretMissing = new("APS-3100", "Webhook shared secret not configured");
    public static readonly ErrorCode SiemConnectionFailed = new("APS-3200", "SIEM connection failed");

    // ---- UNC ----
    public static readonly ErrorCode UncAuthFailed = new("APS-4000", "UNC authentication failed");
    /// <summary>
    /// UNC codes open the APS-4xxx range.
    /// </summary>
    public static readonly ErrorCode UncPathNotReachable = new("APS-4001", "UNC path not reachable");
}
