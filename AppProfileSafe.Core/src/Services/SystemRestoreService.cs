/*
 * Checks whether a Windows System Restore point can be made, and creates one through WMI,
 * returning each outcome as a result object instead of throwing. CanCreateRestorePoint is a
 * precheck: Windows, administrator rights, and the RPSessionInterval registry value.
 * CreateRestorePoint does not call that precheck. It tests only for Windows, then reads the
 * creation frequency from the registry and asks WMI for the newest existing restore point. It
 * skips creation when that point is younger than the frequency; otherwise it invokes the WMI
 * CreateRestorePoint method. Past the constructor's null check, failures are logged and returned
 * in ErrorMessage.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using Microsoft.Win32;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Whether a restore point can be created, and if not, why.
/// </summary>
public sealed class RestorePointCheckResult
{
    public bool CanCreate { get; init; }
    public string? Reason { get; init; }
}

/// <summary>
/// Outcome of a restore point request. <see cref="Skipped"/> (with success) means Windows already
/// holds a restore point younger than its creation frequency, so none was created.
/// </summary>
public sealed class RestorePointResult
{
    public bool Success { get; init; }
    public bool Skipped { get; init; }
    public string? Message { get; init; }
    public long DurationMs { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Creates a Windows System Restore point before an import (WMI root\default:SystemRestore).
/// Off Windows no restore point can be created.
/// </summary>
public sealed class SystemRestoreService
{
    private const string SystemRestoreKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore";
    /// <summary>
    /// 24 hours, used when SystemRestorePointCreationFrequency is missing or not stored as an int
    /// (DWORD).
    /// </summary>
    private const int DefaultFrequencyMinutes = 1440;
    private const string NotWindows = "System Restore is only available on Windows.";

    private readonly ILogger _logger;

    public SystemRestoreService(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Needs Windows, administrator rights and System Restore turned on (RPSessionInterval not 0).
    /// </summary>
    public RestorePointCheckResult CanCreateRestorePoint()
    {
        if (!OperatingSystem.IsWindows())
            return new RestorePointCheckResult { CanCreate = false, Reason = NotWindows };

        if (!PrivilegeHelper.IsAdmin)
            return new RestorePointCheckResult { CanCreate = false, Reason = "Creating a restore point requires administrator rights." };

        try
        {
            using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
            // Only a DWORD equal to 0 blocks creation. A missing key, a missing value or a value
            // of another type leaves CanCreate true.
            if (key?.GetValue("RPSessionInterval") is int interval && interval == 0)
                return new RestorePointCheckResult { CanCreate = false, Reason = "System Restore is turned off on this computer." };
        }
        catch (Exception ex)
        {
            // The creation itself reports whether System Restore is available.
            _logger.LogWarning(nameof(SystemRestoreService), $"Could not read the System Restore state: {ex.Message}");
        }

        return new RestorePointCheckResult { CanCreate = true };
    }

    /// <summary>
    /// Creates the restore point, unless one younger than Windows' creation frequency
    /// (SystemRestorePointCreationFrequency minutes, default 24 h) exists: then it is skipped.
    /// </summary>
    public RestorePointResult CreateRestorePoint(string description)
    {
        // Started before the platform check, so DurationMs on every later result covers the
        // registry and WMI work.
        var sw = Stopwatch.StartNew();
        if (!OperatingSystem.IsWindows())
            return new RestorePointResult { Success = false, ErrorMessage = NotWindows };

        try
        {
            int frequencyMinutes = ReadFrequencyMinutes();
            // A frequency of 0 or less disables the skip, so creation is always attempted. With no
            // restore points the query returns null and creation goes ahead. Example: frequency
            // 1440 and the newest point 180 minutes old gives 180 < 1440, so the request is
            // skipped with Success true.
            if (frequencyMinutes > 0 && GetLatestRestorePointUtc() is DateTime latest
                && DateTime.UtcNow - latest < TimeSpan.FromMinutes(frequencyMinutes))
            {
                return new RestorePointResult
                {
                    Success = true,
                    Skipped = true,
                    DurationMs = sw.ElapsedMilliseconds,
                    Message = $"A restore point from {latest.ToLocalTime():yyyy-MM-dd HH:mm} exists; Windows creates at most one every {frequencyMinutes} minutes."
                };
            }

            uint returnValue = InvokeCreateRestorePoint(description);
            // Any nonzero ReturnValue from WMI is a failure; the code is passed on unchanged in
            // ErrorMessage.
            if (returnValue != 0)
            {
                return new RestorePointResult
                {
                    Success = false,
                    DurationMs = sw.ElapsedMilliseconds,
                    ErrorMessage = $"System Restore returned error code {returnValue}."
                };
            }

            _logger.LogInfo(nameof(SystemRestoreService), $"Restore point created: {description}");
            return new RestorePointResult { Success = true, DurationMs = sw.ElapsedMilliseconds, Message = "Restore point created." };
        }
        catch (Exception ex)
        {
            // Registry, WMI and conversion exceptions all end here as a failed result, with the
            // elapsed time kept.
            _logger.LogError(nameof(SystemRestoreService), $"Restore point creation failed: {ex.Message}");
            return new RestorePointResult { Success = false, DurationMs = sw.ElapsedMilliseconds, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// These helpers are reached only after CreateRestorePoint's OperatingSystem.IsWindows check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static int ReadFrequencyMinutes()
    {
        using RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SystemRestoreKey);
        return key?.GetValue("SystemRestorePointCreationFrequency") is int minutes ? minutes : DefaultFrequencyMinutes;
    }

    [SupportedOSPlatform("windows")]
    private static DateTime? GetLatestRestorePointUtc()
    {
        DateTime? latest = null;
        // Each instance of the SystemRestore WMI class is one existing restore point.
        using var searcher = new ManagementObjectSearcher(@"root\default", "SELECT CreationTime FROM SystemRestore");
        foreach (ManagementBaseObject point in searcher.Get())
        {
            // Each returned WMI object is disposed after its CreationTime is read.
            using (point)
            {
                // Points whose CreationTime is not a string are ignored rather than failing the
                // whole query.
                if (point["CreationTime"] is string created)
                {
                    // The CIM datetime string converts to a local DateTime; converting it to UTC
                    // makes it comparable with DateTime.UtcNow in CreateRestorePoint.
                    DateTime createdUtc = ManagementDateTimeConverter.ToDateTime(created).ToUniversalTime();
                    if (latest is null || createdUtc > latest)
                        latest = createdUtc;
                }
            }
        }
        return latest;
    }

    [SupportedOSPlatform("windows")]
    private static uint InvokeCreateRestorePoint(string description)
    {
        using var systemRestore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
        using ManagementBaseObject input = systemRestore.GetMethodParameters("CreateRestorePoint");
        input["Description"] = description;
        // Restore point type 12 with event type 100 opens a system-change restore point.
        input["RestorePointType"] = 12; // MODIFY_SETTINGS
        input["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
        using ManagementBaseObject output = systemRestore.InvokeMethod("CreateRestorePoint", input, null);
        // The return value converts with the invariant culture, so the success test against 0 does
        // not depend on locale.
        return Convert.ToUInt32(output["ReturnValue"], CultureInfo.InvariantCulture);
    }
}
