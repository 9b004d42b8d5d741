using System.Collections.Generic;

namespace AppProfileSafe.Core.Preflight;

/// <summary>Interface for the preflight validation service.</summary>
public interface IPreflightService
{
    /// <summary>
    /// Runs all preflight checks for an export operation.
    /// </summary>
    /// <param name="appNames">Selected app entry names.</param>
    /// <param name="manifestFilePath">Target manifest file path.</param>
    /// <param name="skipLicenseCheck">Skip license-specific checks (Check 2).</param>
    /// <returns>The preflight report with all checks, outcome, and error counts.</returns>
    PreflightReport RunExportPreflight(
        IEnumerable<string> appNames,
        string manifestFilePath,
        bool skipLicenseCheck = false);

    /// <summary>
    /// Runs all preflight checks for an import operation.
    /// </summary>
    /// <param name="appNames">Selected app entry names.</param>
    /// <param name="manifestFilePath">Source manifest file path.</param>
    /// <param name="mappingFilePath">Mapping file path (null = default).</param>
    /// <param name="skipLicenseCheck">Skip license-specific checks (Check 2).</param>
    /// <returns>The preflight report with all checks, outcome, and error counts.</returns>
    PreflightReport RunImportPreflight(
        IEnumerable<string> appNames,
        string manifestFilePath,
        string? mappingFilePath = null,
        bool skipLicenseCheck = false);
}
