using System.Collections.Generic;

namespace AppProfileSafe.CLI;

/// <summary>
/// Options of one CLI invocation, as read by <see cref="CliArgumentParser"/>.
/// </summary>
public sealed class CliOptions
{
    /// <summary>Operation mode (--export, --import, --verify, --generateComplianceReport).</summary>
    public CliMode Mode { get; set; }

    /// <summary>--help (also -h, -?).</summary>
    public bool ShowHelp { get; set; }

    /// <summary>--version.</summary>
    public bool ShowVersion { get; set; }

    /// <summary>--provision-audit-key.</summary>
    public bool ProvisionAuditKey { get; set; }

    /// <summary>--preflight.</summary>
    public bool Preflight { get; set; }

    /// <summary>--silentMode: no console output.</summary>
    public bool SilentMode { get; set; }

    /// <summary>--simulate: import without changing anything.</summary>
    public bool Simulate { get; set; }

    /// <summary>--noRestorePoint.</summary>
    public bool NoRestorePoint { get; set; }

    /// <summary>--ignoreRestorePointLimit.</summary>
    public bool IgnoreRestorePointLimit { get; set; }

    /// <summary>--strictAppSchemaValidation.</summary>
    public bool StrictAppSchemaValidation { get; set; }

    /// <summary>--unc-credential-store.</summary>
    public bool UncUseCredentialStore { get; set; }

    /// <summary>True when --apps was given as "all"; <see cref="Apps"/> is then empty.</summary>
    public bool AppsAllRequested { get; set; }

    /// <summary>--manifestFile.</summary>
    public string? ManifestFile { get; set; }

    /// <summary>--mappingFile.</summary>
    public string? MappingFile { get; set; }

    /// <summary>--unc-user.</summary>
    public string? UncUser { get; set; }

    /// <summary>--unc-password.</summary>
    public string? UncPassword { get; set; }

    /// <summary>--reportPath.</summary>
    public string? ReportPath { get; set; }

    /// <summary>--reportFrom.</summary>
    public string? ReportFrom { get; set; }

    /// <summary>--reportTo.</summary>
    public string? ReportTo { get; set; }

    /// <summary>--userSettingsFile.</summary>
    public string? UserSettingsFile { get; set; }

    /// <summary>
    /// --apps: the application names; empty with <see cref="AppsAllRequested"/> for "all"; null when
    /// --apps is absent or has no value.
    /// </summary>
    public List<string>? Apps { get; set; }

    /// <summary>
    /// Every option name given, in order: known names in their canonical spelling, unknown tokens
    /// as given (without an inline value), for the whitelist checks.
    /// </summary>
    public List<string> ProvidedParameters { get; set; } = new();

    /// <summary>
    /// Configuration keys set from the command line (highest layer of the configuration).
    /// No CLI option sets a configuration key, so the result is null.
    /// </summary>
    public Dictionary<string, string>? ToConfigOverrides() => null;
}
