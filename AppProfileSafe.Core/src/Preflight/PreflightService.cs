/*
 * Runs an ordered series of independent checks before an export or an import and gathers their
 * outcomes into one report that a caller can inspect before going ahead. Each check method times
 * itself and returns a result tagged with an id, a category and a Pass, Warning or Error severity,
 * and it turns its own exceptions into results so one failing check never stops the rest. The two
 * public entry points build the report, append results in a fixed order through RunCheck, then
 * record the total time and log a summary line. Checks read paths from the injected configuration
 * and path services, and no check reads another check's result.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using AppProfileSafe.Core.License;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Preflight;

/// <summary>
/// Preflight checks before Import/Export.
/// </summary>
public sealed class PreflightService : IPreflightService
{
    /// <summary>
    /// Receives the single summary line written at the end of each run; the check methods don't
    /// log, and the SIEM check also hands this logger to the SIEM helpers it creates.
    /// </summary>
    private readonly ILogger _logger;
    /// <summary>
    /// Supplies the event pipeline config path, the audit folder, the SIEM config path and the
    /// schema folder used by the SIEM check; these are read at the moment each check runs.
    /// </summary>
    private readonly IConfigService _config;
    /// <summary>
    /// Consulted only by CheckLicense, which runs only when the caller does not ask to skip the
    /// license check.
    /// </summary>
    private readonly ILicenseValidator _licenseValidator;
    /// <summary>
    /// Optional dependency; the constructor accepts null for it and stores it as given.
    /// </summary>
    private readonly IEventPipelinePaths _pipelinePaths;
    /// <summary>
    /// Supplies the settings file path, the schema folder used for XML validation and the app
    /// definitions folder.
    /// </summary>
    private readonly IAppPaths _appPaths;

    /// <summary>
    /// Takes four required services and one optional one; construction fails at once if a required
    /// service is null.
    /// </summary>
    public PreflightService(
        ILogger logger,
        IConfigService config,
        ILicenseValidator licenseValidator,
        IAppPaths appPaths,
        IEventPipelinePaths? pipelinePaths = null)
    {
        // Checking the four required dependencies here lets every check method dereference them
        // without its own null tests.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _licenseValidator = licenseValidator ?? throw new ArgumentNullException(nameof(licenseValidator));
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
        // Stored exactly as passed, so this field can hold null without any error at construction.
        _pipelinePaths = pipelinePaths!;
    }

    /// <summary>
    /// Checks the environment before writing a manifest, verifying the named app definitions and
    /// the export target; the result is a report and never an exception from the checks themselves.
    /// </summary>
    public PreflightReport RunExportPreflight(
        IEnumerable<string> appNames,
        string manifestFilePath,
        bool skipLicenseCheck = false)
    {
        // A null app list becomes empty, so the run still performs the shared checks; ToList takes
        // one snapshot that both the report and the per-app loop below use.
        var apps = appNames?.ToList() ?? new List<string>();
        // This stopwatch spans report creation and every check, so the total it gives is at least
        // the sum of the individual check durations.
        var sw = Stopwatch.StartNew();
        var report = CreateBaseReport("Export", apps, manifestFilePath);

        // The admin check comes first and can only yield Pass or Warning, so an unelevated run is
        // never blocked by it.
        RunCheck(report, CheckAdminRights());

        // When skipping, no LICENSE_VALID entry is added at all, so the report holds neither a
        // pass nor a failure for the license.
        if (!skipLicenseCheck)
        {
            RunCheck(report, CheckLicense());
        }

        // These four configuration checks run in the same order in the import path too.
        RunCheck(report, CheckSettingsXml());
        RunCheck(report, CheckEventPipelineConfig());
        RunCheck(report, CheckSchemaFolder());
        RunCheck(report, CheckAppDefinitionsFolder());

        // Two checks per app; names are not deduplicated, so an app listed twice yields two pairs
        // with identical ids such as DEF_EXISTS:Notepad.
        foreach (var appName in apps)
        {
            RunCheck(report, CheckAppDefinitionExists(appName));
            RunCheck(report, CheckAppDefinitionSchema(appName));
        }

        // The writable check may create the target directory as a side effect before the exposure
        // and disk space checks look at the same path.
        RunCheck(report, CheckExportTargetWritable(manifestFilePath));
        RunCheck(report, CheckExportTargetExposure(manifestFilePath));
        RunCheck(report, CheckDiskSpace(manifestFilePath));
        RunCheck(report, CheckAuditTrailWritable());
        // Audit and SIEM checks close both runs; a missing siem.xml still counts as a pass.
        RunCheck(report, CheckSiemConnectivity());

        sw.Stop();
        // Recorded after every check has been appended, so it covers the whole run.
        report.TotalDurationMs = sw.ElapsedMilliseconds;
        // The summary reads the report's own result and counts only after all checks are in, so it
        // reflects the full set.
        _logger.LogInfo(
            "PreflightService",
            $"Export preflight {report.Result}: {report.PassedCount} passed, {report.WarningCount} warnings, {report.ErrorCount} errors ({sw.ElapsedMilliseconds}ms)");

        return report;
    }

    /// <summary>
    /// Checks the environment before reading a manifest back in: the manifest file, its schema, the
    /// requested apps, its data folder and, when given, a mapping file.
    /// </summary>
    public PreflightReport RunImportPreflight(
        IEnumerable<string> appNames,
        string manifestFilePath,
        string? mappingFilePath = null,
        bool skipLicenseCheck = false)
    {
        // Same null handling as the export run: a null list becomes empty and the snapshot feeds
        // both the report and the manifest app check.
        var apps = appNames?.ToList() ?? new List<string>();
        var sw = Stopwatch.StartNew();
        var report = CreateBaseReport("Import", apps, manifestFilePath);
        // The mapping path is recorded on the report even when it is null or blank and no mapping
        // checks run.
        report.MappingFilePath = mappingFilePath;

        RunCheck(report, CheckAdminRights());

        if (!skipLicenseCheck)
        {
            RunCheck(report, CheckLicense());
        }

        RunCheck(report, CheckSettingsXml());
        RunCheck(report, CheckEventPipelineConfig());
        RunCheck(report, CheckSchemaFolder());
        // These four manifest checks each look at the file on their own; when it is missing, the
        // report gets one Error from this check and three "Skipped" Warnings from the following
        // ones.
        RunCheck(report, CheckManifestFileExists(manifestFilePath));
        RunCheck(report, CheckManifestSchema(manifestFilePath));
        // Receives the same snapshot list that was stored on the report, so the names checked
        // match the names reported.
        RunCheck(report, CheckManifestContainsApps(manifestFilePath, apps));
        RunCheck(report, CheckManifestDataFolderExists(manifestFilePath));

        // Mapping checks run only for a non-blank path; otherwise neither MAPPING_EXISTS nor
        // MAPPING_SCHEMA appears in the report.
        if (!string.IsNullOrWhiteSpace(mappingFilePath))
        {
            RunCheck(report, CheckMappingFileExists(mappingFilePath!));
            RunCheck(report, CheckMappingFileSchema(mappingFilePath!));
        }

        // The import run has no target writability, exposure or disk space checks; it goes
        // straight to the audit and SIEM checks.
        RunCheck(report, CheckAuditTrailWritable());
        RunCheck(report, CheckSiemConnectivity());

        sw.Stop();
        report.TotalDurationMs = sw.ElapsedMilliseconds;
        _logger.LogInfo(
            "PreflightService",
            $"Import preflight {report.Result}: {report.PassedCount} passed, {report.WarningCount} warnings, {report.ErrorCount} errors ({sw.ElapsedMilliseconds}ms)");

        return report;
    }

    /// <summary>
    /// Reports elevation as Pass, or as Warning when not elevated, since the message says only
    /// audit ACL handling is reduced; it never returns Error.
    /// </summary>
    private PreflightCheckResult CheckAdminRights()
    {
        // Only the privilege lookup is timed.
        var sw = Stopwatch.StartNew();
        var isAdmin = PrivilegeHelper.IsAdmin;
        sw.Stop();

        return new PreflightCheckResult
        {
            CheckId = "ADMIN_RIGHTS",
            Description = "Administrator privileges",
            Category = PreflightCategory.System,
            Severity = isAdmin ? PreflightSeverity.Pass : PreflightSeverity.Warning,
            Message = isAdmin
                ? "Running with full ACL support (DACL + SACL)."
                : "Running without elevation. ACL backup/restore is limited to DACL (no audit policies).",
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Maps the validator's outcome to one LICENSE_VALID result: grace period and near expiry
    /// become Warnings, a normal result passes, and any thrown exception becomes an Error.
    /// </summary>
    private PreflightCheckResult CheckLicense()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // Every exception from validation lands in the catch below, so a failing license
            // lookup shows up as an Error entry instead of aborting the preflight.
            var result = _licenseValidator.Validate();
            sw.Stop();

            // Grace period is tested before near expiry, so a result carrying both flags is
            // reported as a grace period.
            if (result.IsGracePeriod)
            {
                return new PreflightCheckResult
                {
                    CheckId = "LICENSE_VALID",
                    Description = "License validation",
                    Category = PreflightCategory.License,
                    Severity = PreflightSeverity.Warning,
                    Message = "License expired — grace period active.",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            if (result.IsExpiringSoon)
            {
                // Rounds partial days up: an end date 36 hours away gives TotalDays 1.5 and a
                // message of 2 day(s); without license details the count shows as 0.
                var daysLeft = result.License != null
                    ? (int)Math.Ceiling((result.License.SubscriptionEndDateUtc - DateTime.UtcNow).TotalDays)
                    : 0;
                return new PreflightCheckResult
                {
                    CheckId = "LICENSE_VALID",
                    Description = "License validation",
                    Category = PreflightCategory.License,
                    Severity = PreflightSeverity.Warning,
                    Message = $"License expires in {daysLeft} day(s).",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            // A passing license carries no message.
            return new PreflightCheckResult
            {
                CheckId = "LICENSE_VALID",
                Description = "License validation",
                Category = PreflightCategory.License,
                Severity = PreflightSeverity.Pass,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "LICENSE_VALID",
                Description = "License validation",
                Category = PreflightCategory.License,
                Severity = PreflightSeverity.Error,
                Message = ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Confirms only that the settings file exists; its contents are not parsed here.
    /// </summary>
    private PreflightCheckResult CheckSettingsXml()
    {
        var sw = Stopwatch.StartNew();
        var path = _appPaths.SettingsFile;
        sw.Stop();

        // A missing settings file is an Error, and the message includes the path that was looked
        // up.
        if (!File.Exists(path))
        {
            return new PreflightCheckResult
            {
                CheckId = "SETTINGS_XML",
                Description = "Settings file exists",
                Category = PreflightCategory.Configuration,
                Severity = PreflightSeverity.Error,
                Message = $"settings.xml not found: {path}",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        return new PreflightCheckResult
        {
            CheckId = "SETTINGS_XML",
            Description = "Settings file exists",
            Category = PreflightCategory.Configuration,
            Severity = PreflightSeverity.Pass,
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Has three outcomes: no path configured gives a Warning, a configured path with no file gives
    /// an Error, and a file that won't load or has no root element gives an Error.
    /// </summary>
    private PreflightCheckResult CheckEventPipelineConfig()
    {
        var sw = Stopwatch.StartNew();
        var path = _config.EventPipelineConfigPath;

        // An unset path is milder than a set path that points nowhere, which the next branch
        // reports as an Error.
        if (string.IsNullOrEmpty(path))
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "EVENTPIPELINE_CONFIG",
                Description = "Event pipeline configuration",
                Category = PreflightCategory.Configuration,
                Severity = PreflightSeverity.Warning,
                Message = "EventPipelineConfigPath not configured in settings.xml",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        if (!File.Exists(path))
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "EVENTPIPELINE_CONFIG",
                Description = "Event pipeline configuration",
                Category = PreflightCategory.Configuration,
                Severity = PreflightSeverity.Error,
                Message = $"eventpipeline.xml not found: {path}",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        try
        {
            // Loading confirms the file is well-formed XML with a root; no schema validation
            // happens here.
            var doc = SafeXmlLoader.Load(path);
            // Throwing here routes a rootless document into the same invalid-XML result as a parse
            // failure.
            if (doc.Root == null)
            {
                throw new InvalidOperationException("Empty root element");
            }
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "EVENTPIPELINE_CONFIG",
                Description = "Event pipeline configuration",
                Category = PreflightCategory.Configuration,
                Severity = PreflightSeverity.Pass,
                Message = "eventpipeline.xml exists and is valid XML",
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // The loader's exception message is appended after the fixed prefix, so the report
            // shows why the file was rejected.
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "EVENTPIPELINE_CONFIG",
                Description = "Event pipeline configuration",
                Category = PreflightCategory.Configuration,
                Severity = PreflightSeverity.Error,
                Message = $"eventpipeline.xml exists but is invalid: {ex.Message}",
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Grades the schema folder: missing is an Error, present but without .xsd files is a Warning,
    /// otherwise a Pass that shows the file count.
    /// </summary>
    private PreflightCheckResult CheckSchemaFolder()
    {
        var sw = Stopwatch.StartNew();
        var schemaPath = _appPaths.SchemaFolder;
        var exists = Directory.Exists(schemaPath);
        var xsdCount = 0;
        if (exists)
        {
            // GetFiles with a pattern and no search option only looks at the top level, so schema
            // files in subfolders are not counted.
            xsdCount = Directory.GetFiles(schemaPath, "*.xsd").Length;
        }
        sw.Stop();

        if (!exists)
        {
            return new PreflightCheckResult
            {
                CheckId = "SCHEMA_FOLDER",
                Description = "Schema folder accessible",
                Category = PreflightCategory.Configuration,
                Severity = PreflightSeverity.Error,
                Message = $"Schema folder not found: {schemaPath}",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        // An empty folder is only a Warning here; the later validation checks fail on their own if
        // a schema they need is absent.
        if (xsdCount == 0)
        {
            return new PreflightCheckResult
            {
                CheckId = "SCHEMA_FOLDER",
                Description = "Schema folder accessible",
                Category = PreflightCategory.Configuration,
                Severity = PreflightSeverity.Warning,
                Message = "Schema folder exists but contains no .xsd files.",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        return new PreflightCheckResult
        {
            CheckId = "SCHEMA_FOLDER",
            Description = "Schema folder accessible",
            Category = PreflightCategory.Configuration,
            Severity = PreflightSeverity.Pass,
            Message = $"{xsdCount} schema file(s) found.",
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Passes whenever the definitions folder exists, even with zero .xml files; the per-app checks
    /// report any definitions that are actually missing.
    /// </summary>
    private PreflightCheckResult CheckAppDefinitionsFolder()
    {
        var sw = Stopwatch.StartNew();
        var defsPath = _appPaths.AppDefinitionsFolder;
        var exists = Directory.Exists(defsPath);
        // The count is taken only when the folder exists, so a missing folder never triggers a
        // directory enumeration.
        var xmlCount = exists ? Directory.GetFiles(defsPath, "*.xml").Length : 0;
        sw.Stop();

        if (!exists)
        {
            return new PreflightCheckResult
            {
                CheckId = "DEFINITIONS_FOLDER",
                Description = "Definitions folder accessible",
                Category = PreflightCategory.Definitions,
                Severity = PreflightSeverity.Error,
                Message = $"Definitions folder not found: {defsPath}",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        return new PreflightCheckResult
        {
            CheckId = "DEFINITIONS_FOLDER",
            Description = "Definitions folder accessible",
            Category = PreflightCategory.Definitions,
            Severity = PreflightSeverity.Pass,
            Message = $"{xmlCount} definition file(s) found.",
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Looks for the definition file named after the app; a missing file is an Error whose message
    /// gives the full path that was tried.
    /// </summary>
    private PreflightCheckResult CheckAppDefinitionExists(string appName)
    {
        var sw = Stopwatch.StartNew();
        // The app name is used as the file stem, so "Notepad" maps to Notepad.xml in the
        // definitions folder.
        var path = Path.Combine(_appPaths.AppDefinitionsFolder, appName + ".xml");
        var exists = File.Exists(path);
        sw.Stop();

        return new PreflightCheckResult
        {
            CheckId = "DEF_EXISTS:" + appName,
            Description = "Definition exists: " + appName,
            Category = PreflightCategory.Definitions,
            Severity = exists ? PreflightSeverity.Pass : PreflightSeverity.Error,
            Message = exists ? null : $"Definition file not found: {path}",
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Validates one app definition against the app schema; a missing file is reported as a skipped
    /// Warning because the existence check already raised the Error.
    /// </summary>
    private PreflightCheckResult CheckAppDefinitionSchema(string appName)
    {
        var sw = Stopwatch.StartNew();
        var path = Path.Combine(_appPaths.AppDefinitionsFolder, appName + ".xml");
        if (!File.Exists(path))
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "DEF_SCHEMA:" + appName,
                Description = "Definition schema valid: " + appName,
                Category = PreflightCategory.Definitions,
                Severity = PreflightSeverity.Warning,
                Message = "Skipped (file missing).",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        try
        {
            // The candidate schema names are passed current first, then legacy; any exception the
            // validator throws becomes an Error carrying its message.
            XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                _appPaths.SchemaFolder,
                path,
                new[] { SchemaConstants.AppSchema, SchemaConstants.AppSchemaLegacy });
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "DEF_SCHEMA:" + appName,
                Description = "Definition schema valid: " + appName,
                Category = PreflightCategory.Definitions,
                Severity = PreflightSeverity.Pass,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "DEF_SCHEMA:" + appName,
                Description = "Definition schema valid: " + appName,
                Category = PreflightCategory.Definitions,
                Severity = PreflightSeverity.Error,
                Message = ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Proves the manifest's directory accepts new files by creating and deleting a probe file; any
    /// failure along the way is an Error.
    /// </summary>
    private PreflightCheckResult CheckExportTargetWritable(string manifestFilePath)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // A bare file name such as "manifest.xml" yields an empty directory and is rejected
            // here, and a root path such as "C:\" yields null with the same result.
            var dir = Path.GetDirectoryName(manifestFilePath);
            if (string.IsNullOrWhiteSpace(dir))
            {
                sw.Stop();
                return new PreflightCheckResult
                {
                    CheckId = "EXPORT_TARGET",
                    Description = "Export target writable",
                    Category = PreflightCategory.Paths,
                    Severity = PreflightSeverity.Error,
                    Message = "Invalid manifest file path.",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            // Creates the whole missing directory chain; the folders stay in place even if later
            // checks fail.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The "N" format gives 32 hex digits without hyphens, so the probe name won't clash
            // with an existing file; writing and deleting it tests both create and delete rights.
            var testFile = Path.Combine(dir, $".preflight_test_{Guid.NewGuid():N}");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);

            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "EXPORT_TARGET",
                Description = "Export target writable",
                Category = PreflightCategory.Paths,
                Severity = PreflightSeverity.Pass,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "EXPORT_TARGET",
                Description = "Export target writable",
                Category = PreflightCategory.Paths,
                Severity = PreflightSeverity.Error,
                Message = "Cannot write to target: " + ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Tests whether this account can add to the audit trail, opening the current monthly CSV for
    /// append when it exists or probing the folder with a temporary file otherwise; failure is only
    /// a Warning.
    /// </summary>
    private PreflightCheckResult CheckAuditTrailWritable()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var auditFolder = _config.AuditFolder;
            // CreateDirectory does nothing when the folder exists, and it throws for a null or
            // empty path, which the catch turns into a Warning.
            Directory.CreateDirectory(auditFolder);

            // The file name carries the UTC year and month, so one CSV per month is expected;
            // Invariant keeps the digits independent of the current culture.
            var current = Path.Combine(auditFolder, FormattableString.Invariant($"audit_{DateTime.UtcNow:yyyy-MM}.csv"));
            if (File.Exists(current))
            {
                // Opening in Append mode with write access proves append rights without writing
                // any bytes; FileShare.ReadWrite allows the open to coexist with other handles
                // that also permit sharing.
                using (new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                }
            }
            else
            {
                // With no file for this month yet, the test falls back to creating and deleting a
                // uniquely named probe in the audit folder.
                var testFile = Path.Combine(auditFolder, $".preflight_audit_{Guid.NewGuid():N}");
                File.WriteAllText(testFile, "test");
                File.Delete(testFile);
            }

            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "AUDIT_TRAIL",
                Description = "Audit trail writable",
                Category = PreflightCategory.Paths,
                Severity = PreflightSeverity.Pass,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // A Warning rather than an Error, because the message states the operation still runs
            // and its events are still sent elsewhere.
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "AUDIT_TRAIL",
                Description = "Audit trail writable",
                Category = PreflightCategory.Paths,
                Severity = PreflightSeverity.Warning,
                Message = "This account cannot append to the shared audit trail (" + ex.Message + "). Operations still run and events still reach the Windows Event Log / SIEM, but the local CSV trail stays incomplete. Repair the installation to fix the audit folder ACLs.",
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Grades free space on the volume of the manifest's target: below 0.5 GB is an Error, below 2
    /// GB a Warning, otherwise a Pass; any failure is only a Warning.
    /// </summary>
    private PreflightCheckResult CheckDiskSpace(string manifestFilePath)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // GetFullPath first resolves a bare file name against the current directory, so unlike
            // the writable check a name like "manifest.xml" still has a directory here.
            var dir = Path.GetDirectoryName(Path.GetFullPath(manifestFilePath));
            if (string.IsNullOrWhiteSpace(dir))
            {
                sw.Stop();
                return new PreflightCheckResult
                {
                    CheckId = "DISK_SPACE",
                    Description = "Disk space available",
                    Category = PreflightCategory.Resources,
                    Severity = PreflightSeverity.Warning,
                    Message = "Could not determine target directory.",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            // GetPathRoot turns "C:\Backups" into "C:\"; a UNC root is rejected by DriveInfo with
            // an exception, which the catch reports as a Warning.
            var driveInfo = new DriveInfo(Path.GetPathRoot(dir)!);
            // Divides by 2^30 bytes: 1,610,612,736 free bytes give 1.5, which lands in the Warning
            // band.
            var freeGb = driveInfo.AvailableFreeSpace / 1_073_741_824.0;
            sw.Stop();

            // F1 formatting rounds for display only, so 0.46 GB is an Error yet the message reads
            // "Only 0.5 GB free".
            if (freeGb < 0.5)
            {
                return new PreflightCheckResult
                {
                    CheckId = "DISK_SPACE",
                    Description = "Disk space available",
                    Category = PreflightCategory.Resources,
                    Severity = PreflightSeverity.Error,
                    Message = FormattableString.Invariant($"Only {freeGb:F1} GB free — minimum 0.5 GB recommended."),
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            if (freeGb < 2)
            {
                return new PreflightCheckResult
                {
                    CheckId = "DISK_SPACE",
                    Description = "Disk space available",
                    Category = PreflightCategory.Resources,
                    Severity = PreflightSeverity.Warning,
                    Message = FormattableString.Invariant($"{freeGb:F1} GB free — consider freeing space for large exports."),
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            return new PreflightCheckResult
            {
                CheckId = "DISK_SPACE",
                Description = "Disk space available",
                Category = PreflightCategory.Resources,
                Severity = PreflightSeverity.Pass,
                Message = FormattableString.Invariant($"{freeGb:F1} GB free."),
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "DISK_SPACE",
                Description = "Disk space available",
                Category = PreflightCategory.Resources,
                Severity = PreflightSeverity.Warning,
                Message = "Could not check disk space: " + ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Classifies where the manifest would land: only a local fixed volume passes, while UNC paths,
    /// mapped network drives, removable drives, other volume types and failures all produce
    /// Warnings.
    /// </summary>
    internal PreflightCheckResult CheckExportTargetExposure(string manifestFilePath)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var fullPath = Path.GetFullPath(manifestFilePath);
            // The literal is two backslashes, so any UNC path is caught here before DriveInfo,
            // which would not accept a UNC root.
            if (fullPath.StartsWith("\\\\", StringComparison.Ordinal))
            {
                sw.Stop();
                return new PreflightCheckResult
                {
                    CheckId = "EXPORT_TARGET_EXPOSURE",
                    Description = "Export target exposure",
                    Category = PreflightCategory.Paths,
                    Severity = PreflightSeverity.Warning,
                    Message = "Target is a network share. A backup is stored in plaintext and inherits the permissions of its location. Confirm that the share ACL matches the sensitivity of the data.",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            // An empty root means the volume can't be identified, so the check warns instead of
            // guessing.
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrWhiteSpace(root))
            {
                sw.Stop();
                return new PreflightCheckResult
                {
                    CheckId = "EXPORT_TARGET_EXPOSURE",
                    Description = "Export target exposure",
                    Category = PreflightCategory.Paths,
                    Severity = PreflightSeverity.Warning,
                    Message = "Could not determine the target volume. A backup is stored in plaintext and inherits the permissions of its location.",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            var driveInfo = new DriveInfo(root);
            // A drive letter mapped to a share reports DriveType.Network here and gets the same
            // share advice as a UNC path.
            var driveType = driveInfo.DriveType;
            sw.Stop();

            // Every branch, passing or not, repeats that the backup is stored in plaintext, so the
            // report always carries that notice.
            return driveType switch
            {
                DriveType.Fixed => new PreflightCheckResult
                {
                    CheckId = "EXPORT_TARGET_EXPOSURE",
                    Description = "Export target exposure",
                    Category = PreflightCategory.Paths,
                    Severity = PreflightSeverity.Pass,
                    Message = "Target is a local fixed volume. A backup is stored in plaintext and inherits the permissions of its location.",
                    DurationMs = sw.ElapsedMilliseconds
                },
                DriveType.Removable => new PreflightCheckResult
                {
                    CheckId = "EXPORT_TARGET_EXPOSURE",
                    Description = "Export target exposure",
                    Category = PreflightCategory.Paths,
                    Severity = PreflightSeverity.Warning,
                    Message = "Target is a removable drive. A backup is stored in plaintext and inherits the permissions of its location. A lost or stolen medium exposes it — use BitLocker To Go.",
                    DurationMs = sw.ElapsedMilliseconds
                },
                DriveType.Network => new PreflightCheckResult
                {
                    CheckId = "EXPORT_TARGET_EXPOSURE",
                    Description = "Export target exposure",
                    Category = PreflightCategory.Paths,
                    Severity = PreflightSeverity.Warning,
                    Message = "Target is a mapped network drive. A backup is stored in plaintext and inherits the permissions of its location. Confirm that the share ACL matches the sensitivity of the data.",
                    DurationMs = sw.ElapsedMilliseconds
                },
                _ => new PreflightCheckResult
                {
                    CheckId = "EXPORT_TARGET_EXPOSURE",
                    Description = "Export target exposure",
                    Category = PreflightCategory.Paths,
                    Severity = PreflightSeverity.Warning,
                    Message = $"Target volume type is {driveType}. A backup is stored in plaintext and inherits the permissions of its location.",
                    DurationMs = sw.ElapsedMilliseconds
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception here is only a Warning, so an unreadable volume type never blocks the
            // export.
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "EXPORT_TARGET_EXPOSURE",
                Description = "Export target exposure",
                Category = PreflightCategory.Paths,
                Severity = PreflightSeverity.Warning,
                Message = "Could not determine the target volume: " + ex.Message + ". A backup is stored in plaintext and inherits the permissions of its location.",
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Treats a null or whitespace path the same as a missing file: an Error that quotes the given
    /// path.
    /// </summary>
    private PreflightCheckResult CheckManifestFileExists(string manifestFilePath)
    {
        var sw = Stopwatch.StartNew();
        var exists = !string.IsNullOrWhiteSpace(manifestFilePath) && File.Exists(manifestFilePath);
        sw.Stop();

        return new PreflightCheckResult
        {
            CheckId = "MANIFEST_EXISTS",
            Description = "Manifest file exists",
            Category = PreflightCategory.Manifest,
            Severity = exists ? PreflightSeverity.Pass : PreflightSeverity.Error,
            Message = exists ? null : $"Manifest not found: {manifestFilePath}",
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Validates the manifest against the manifest schemas, skipping with a Warning when the file
    /// is absent because the existence check already reported the Error.
    /// </summary>
    private PreflightCheckResult CheckManifestSchema(string manifestFilePath)
    {
        var sw = Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(manifestFilePath) || !File.Exists(manifestFilePath))
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_SCHEMA",
                Description = "Manifest schema valid",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Warning,
                Message = "Skipped (file missing).",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        try
        {
            // Current schema first, then legacy; a validation failure becomes an Error with the
            // validator's message.
            XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                _appPaths.SchemaFolder,
                manifestFilePath,
                new[] { SchemaConstants.ManifestSchema, SchemaConstants.ManifestSchemaLegacy });

            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_SCHEMA",
                Description = "Manifest schema valid",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Pass,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_SCHEMA",
                Description = "Manifest schema valid",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Error,
                Message = ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Compares the requested app names with the EntryName attributes in the manifest and reports
    /// an Error listing any that are absent.
    /// </summary>
    private PreflightCheckResult CheckManifestContainsApps(string manifestFilePath, List<string> appNames)
    {
        var sw = Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(manifestFilePath) || !File.Exists(manifestFilePath))
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_APPS",
                Description = "Manifest contains requested apps",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Warning,
                Message = "Skipped (manifest missing).",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        try
        {
            // The manifest is loaded afresh here instead of being shared with the schema check, so
            // each check stands on its own.
            var doc = SafeXmlLoader.Load(manifestFilePath);
            // Entry elements are matched in the root's namespace, so a namespaced manifest is read
            // the same way as a plain one.
            var ns = doc.Root?.Name.Namespace ?? XNamespace.None;
            // Blank or missing EntryName attributes are dropped, OfType narrows the nullable
            // strings, and the set ignores case; a rootless document gives an empty set.
            var manifestEntries = doc.Root?.Elements(ns + "Entry")
                .Select(e => e.Attribute("EntryName")?.Value)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .OfType<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>();

            // With entries "Notepad" and "Chrome", a request for "notepad" and "Edge" leaves only
            // "Edge" missing.
            var missing = appNames.Where(a => !manifestEntries.Contains(a)).ToList();
            sw.Stop();

            // An empty request list has nothing missing, so it passes with "All 0 app(s) found".
            if (missing.Count > 0)
            {
                return new PreflightCheckResult
                {
                    CheckId = "MANIFEST_APPS",
                    Description = "Manifest contains requested apps",
                    Category = PreflightCategory.Manifest,
                    Severity = PreflightSeverity.Error,
                    Message = "Not in manifest: " + string.Join(", ", missing),
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_APPS",
                Description = "Manifest contains requested apps",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Pass,
                Message = $"All {appNames.Count} app(s) found in manifest.",
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_APPS",
                Description = "Manifest contains requested apps",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Error,
                Message = "Failed to read manifest: " + ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Reads Metadata/DataFolderName from the manifest and confirms a folder of that name exists
    /// beside the manifest; an absent name, an absent folder or a read failure is an Error.
    /// </summary>
    private PreflightCheckResult CheckManifestDataFolderExists(string manifestFilePath)
    {
        var sw = Stopwatch.StartNew();
        if (string.IsNullOrWhiteSpace(manifestFilePath) || !File.Exists(manifestFilePath))
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_DATA",
                Description = "Manifest data folder exists",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Warning,
                Message = "Skipped (manifest missing).",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        try
        {
            var doc = SafeXmlLoader.Load(manifestFilePath);
            var ns = doc.Root?.Name.Namespace ?? XNamespace.None;
            // Both elements are looked up in the root's namespace; any missing step in the chain
            // leaves the name null and leads to the Error below.
            var dataFolderName = doc.Root?.Element(ns + "Metadata")?.Element(ns + "DataFolderName")?.Value;
            if (string.IsNullOrWhiteSpace(dataFolderName))
            {
                sw.Stop();
                return new PreflightCheckResult
                {
                    CheckId = "MANIFEST_DATA",
                    Description = "Manifest data folder exists",
                    Category = PreflightCategory.Manifest,
                    Severity = PreflightSeverity.Error,
                    Message = "DataFolderName not specified in manifest.",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            // For a manifest C:\Backups\m.xml with DataFolderName "Data" this gives
            // C:\Backups\Data; a rooted DataFolderName makes Combine return it unchanged.
            var dataPath = Path.Combine(Path.GetDirectoryName(manifestFilePath)!, dataFolderName);
            var exists = Directory.Exists(dataPath);
            sw.Stop();

            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_DATA",
                Description = "Manifest data folder exists",
                Category = PreflightCategory.Manifest,
                Severity = exists ? PreflightSeverity.Pass : PreflightSeverity.Error,
                Message = exists ? null : $"Data folder not found: {dataPath}",
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MANIFEST_DATA",
                Description = "Manifest data folder exists",
                Category = PreflightCategory.Manifest,
                Severity = PreflightSeverity.Error,
                Message = "Failed to check data folder: " + ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Runs only with a non-blank path; a missing mapping file is an Error that quotes the path.
    /// </summary>
    private PreflightCheckResult CheckMappingFileExists(string mappingFilePath)
    {
        var sw = Stopwatch.StartNew();
        var exists = File.Exists(mappingFilePath);
        sw.Stop();

        return new PreflightCheckResult
        {
            CheckId = "MAPPING_EXISTS",
            Description = "Mapping file exists",
            Category = PreflightCategory.Mapping,
            Severity = exists ? PreflightSeverity.Pass : PreflightSeverity.Error,
            Message = exists ? null : $"Mapping file not found: {mappingFilePath}",
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// Validates the mapping file against the mappings schemas, skipping with a Warning when the
    /// file is absent.
    /// </summary>
    private PreflightCheckResult CheckMappingFileSchema(string mappingFilePath)
    {
        var sw = Stopwatch.StartNew();
        if (!File.Exists(mappingFilePath))
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MAPPING_SCHEMA",
                Description = "Mapping file schema valid",
                Category = PreflightCategory.Mapping,
                Severity = PreflightSeverity.Warning,
                Message = "Skipped (file missing).",
                DurationMs = sw.ElapsedMilliseconds
            };
        }

        try
        {
            // Current schema first, then legacy; any exception becomes an Error with its message.
            XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                _appPaths.SchemaFolder,
                mappingFilePath,
                new[] { SchemaConstants.MappingsSchema, SchemaConstants.MappingsSchemaLegacy });

            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MAPPING_SCHEMA",
                Description = "Mapping file schema valid",
                Category = PreflightCategory.Mapping,
                Severity = PreflightSeverity.Pass,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "MAPPING_SCHEMA",
                Description = "Mapping file schema valid",
                Category = PreflightCategory.Mapping,
                Severity = PreflightSeverity.Error,
                Message = ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Reports SIEM reachability only when a SIEM config exists and is active; absent or inactive
    /// configuration passes, and an unreachable host or any exception is an Error.
    /// </summary>
    private PreflightCheckResult CheckSiemConnectivity()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var siemConfigPath = _config.SiemConfigPath;
            // File.Exists returns false for a null or empty path too, so an unset SIEM path counts
            // as "not configured" and passes.
            if (!File.Exists(siemConfigPath))
            {
                sw.Stop();
                return new PreflightCheckResult
                {
                    CheckId = "SIEM_CONNECTIVITY",
                    Description = "SIEM connectivity",
                    Category = PreflightCategory.Siem,
                    Severity = PreflightSeverity.Pass,
                    Message = "SIEM not configured (no siem.xml).",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            // This check builds its schema path from the configuration's schema folder, while the
            // other validations use the app paths service.
            var schemaPath = Path.Combine(_config.SchemaFolder, SchemaConstants.SiemSchema);
            // A new config service is created on each run and given no secret store.
            var siemService = new AppProfileSafe.Core.Siem.SiemConfigService(siemConfigPath, schemaPath, secretStore: null, logger: _logger);
            var config = siemService.LoadConfiguration();

            // An inactive connection passes without any network attempt.
            if (!config.Connection.Active)
            {
                sw.Stop();
                return new PreflightCheckResult
                {
                    CheckId = "SIEM_CONNECTIVITY",
                    Description = "SIEM connectivity",
                    Category = PreflightCategory.Siem,
                    Severity = PreflightSeverity.Pass,
                    Message = "SIEM configured but not active.",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            var tester = new AppProfileSafe.Core.Siem.SiemConnectionTester(_logger, config);
            // A false result gives an Error naming the configured host and port.
            var isConnected = tester.TestConnection();

            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "SIEM_CONNECTIVITY",
                Description = "SIEM connectivity",
                Category = PreflightCategory.Siem,
                Severity = isConnected ? PreflightSeverity.Pass : PreflightSeverity.Error,
                Message = isConnected
                    ? $"Connected to {config.Connection.Host}:{config.Connection.Port}."
                    : $"Cannot reach {config.Connection.Host}:{config.Connection.Port}.",
                DurationMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Unlike the audit check, a SIEM failure here is an Error.
            sw.Stop();
            return new PreflightCheckResult
            {
                CheckId = "SIEM_CONNECTIVITY",
                Description = "SIEM connectivity",
                Category = PreflightCategory.Siem,
                Severity = PreflightSeverity.Error,
                Message = "SIEM check failed: " + ex.Message,
                DurationMs = sw.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Starts a report with the mode label, the app list, the manifest path and the entry
    /// assembly's version; checks are appended afterwards.
    /// </summary>
    private PreflightReport CreateBaseReport(string mode, List<string> apps, string manifestPath)
    {
        string appVersion;
        try
        {
            // When there is no entry assembly or no version, the text falls back to "unknown"; the
            // catch covers any exception from the reflection calls.
            appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            appVersion = "unknown";
        }

        return new PreflightReport
        {
            Mode = mode,
            Applications = apps,
            ManifestPath = manifestPath,
            AppVersion = appVersion
        };
    }

    /// <summary>
    /// Appends in call order, so the report lists checks in the exact sequence each run method
    /// uses.
    /// </summary>
    private static void RunCheck(PreflightReport report, PreflightCheckResult check)
    {
        report.Checks.Add(check);
    }
}
