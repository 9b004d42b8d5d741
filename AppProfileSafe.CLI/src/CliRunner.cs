/*
 * Drives one command-line run from parsed arguments to a process exit code. Run calls RunCore,
 * which checks the command line, the license, an optional preflight, the SIEM link and the audit
 * trail. It then takes the single-instance mutex, opens a UNC session when the manifest lives on a
 * share, and dispatches to one Execute mode method. ApplyAuditTrailEscalation turns a clean result
 * into the audit code when the audit check flagged violations. The mode methods share
 * ResolveReportPath, SaveRunReport and the WriteOutput/WriteError pair that honour silent mode.
 * _reportPathOverride and _auditTrailViolationsFound are set inside RunCore and read later, so
 * RunCore must run before either holds a meaningful value.
 */
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Compliance;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Integrity;
using AppProfileSafe.Core.License;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Preflight;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Reporting;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Core.Siem;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.DependencyInjection;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AppProfileSafe.CLI
{
    /// <summary>
    /// Main controller class for the CLI.
    /// </summary>
    public sealed class CliRunner
    {
        // Mutex name to ensure single instance
        private const string MutexName = "AppProfileSafeMutex";

        // Dependencies resolved via DI
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies every folder the runner reads or writes: reports, logs, schemas, app
        /// definitions, audit data and the SIEM configuration. RunCore first makes sure the
        /// required directories exist.
        /// </summary>
        private readonly IConfigService _config;
        private readonly ILicenseValidator _licenseValidator;
        private readonly IExportService _exportService;
        private readonly IImportService _importService;
        private readonly IMappingService _mappingService;
        private readonly IAppPaths _appPaths;
        private readonly IBackupVerifier _backupVerifier;
        private readonly IDryRunService _dryRunService;
        /// <summary>
        /// Optional. When null, schema-validation failures in ValidateAppDefinitions are still
        /// logged and printed, but no audit entry is written for them.
        /// </summary>
        private readonly IAuditLogService? _auditLogService;
        /// <summary>
        /// Optional. When null, RunCore never connects or disconnects a UNC share, and the mode
        /// runs against the manifest path as given.
        /// </summary>
        private readonly INetworkShareService? _networkShareService;
        private readonly IEventPipelinePaths? _pipelinePaths;
        /// <summary>
        /// Passed straight to the startup audit-trail check and may be null.
        /// </summary>
        private readonly IEventDispatcher? _dispatcher;

        // Exit codes - consistent with PowerShell version and ADR-010
        internal const int RETURN_CODE_SUCCESS = 0;
        internal const int RETURN_CODE_USER_ERROR = 1; // Invalid parameters, missing files, user-fixable issues
        internal const int RETURN_CODE_SYSTEM_ERROR = 2; // Runtime exceptions, system failures
        internal const int RETURN_CODE_LICENSE_ERROR = 3; // Enterprise license missing/invalid (ADR-010)
        internal const int RETURN_CODE_SIEM_ERROR = 4; // SIEM connection test failed (ADR-010)
        internal const int RETURN_CODE_AUDIT_ERROR = 5; // Startup HMAC audit-trail check found violations (ADR-009)
        internal const int RETURN_CODE_PARTIAL_FAILURE = 6; // Export/Import completed, but one or more items failed
        internal const int RETURN_CODE_INTEGRITY_FAILURE = 7; // Backup verification detected manifest/backup tampering

        // Cap the per-run console listing of failed items; the run report and the log keep the full list.
        private const int MaxListedFailures = 20;
        private const int WarningViolationDetails = 5;

        // Set by PerformAuditIntegrityCheck when the startup HMAC audit-trail check finds violations.
        // Checked in Run() and mapped to RETURN_CODE_AUDIT_ERROR if no other error occurred.
        private bool _auditTrailViolationsFound;

        /// <summary>User-requested report path from --reportPath (null = config default directory).</summary>
        private string? _reportPathOverride;

        /// <summary>
        /// Returned both when no mode flag was given and when the parsed mode has no whitelist, so
        /// either case produces the same user error (exit 1).
        /// </summary>
        private const string ModeMissingError = "Mode not specified (--export, --import, --verify, or --generateComplianceReport required).";

        /// <summary>
        /// Initializes a new instance of the CliRunner class.
        /// </summary>
        public CliRunner(
            ILogger logger,
            IConfigService config,
            ILicenseValidator licenseValidator,
            IExportService exportService,
            IImportService importService,
            IMappingService mappingService,
            IAppPaths appPaths,
            IBackupVerifier backupVerifier,
            IDryRunService dryRunService,
            IAuditLogService? auditLogService = null,
            INetworkShareService? networkShareService = null,
            IEventPipelinePaths? pipelinePaths = null,
            IEventDispatcher? dispatcher = null)
        {
            // Required dependencies throw at construction, so a misconfigured container fails
            // before any run starts. The last four parameters are optional and are stored as
            // given, null included.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _licenseValidator = licenseValidator ?? throw new ArgumentNullException(nameof(licenseValidator));
            _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
            _importService = importService ?? throw new ArgumentNullException(nameof(importService));
            _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
            _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
            _backupVerifier = backupVerifier ?? throw new ArgumentNullException(nameof(backupVerifier));
            _dryRunService = dryRunService ?? throw new ArgumentNullException(nameof(dryRunService));
            _auditLogService = auditLogService;
            _networkShareService = networkShareService;
            _pipelinePaths = pipelinePaths;
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Resolves the effective report path: --reportPath override takes precedence, otherwise
        /// the report is placed in the default directory and gets a generated filename.
        /// Creates the parent directory if it doesn't exist.
        /// </summary>
        private string ResolveReportPath(string defaultDirectory, string defaultFileName, bool useOverride)
        {
            // The override applies only when the caller allows it and --reportPath is non-blank.
            // ExecutePreflight passes false when a mode follows, so that preflight report goes to
            // the default folder. The mode's run report (SaveRunReport passes true) takes the
            // override path, and the two never target the same file.
            if (useOverride && !string.IsNullOrWhiteSpace(_reportPathOverride))
            {
                // --reportPath: treat as full file path
                string fullPath = Path.GetFullPath(_reportPathOverride);
                // A relative override resolves against the current working directory.
                // GetDirectoryName returns null or empty for a root-only path, and then no
                // directory is created.
                string? dir = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return fullPath;
            }

            // Default: directory + generated filename
            if (!Directory.Exists(defaultDirectory))
            {
                // Created on demand so a first run on a clean machine can still save its report.
                // CreateDirectory also builds any missing parent folders.
                Directory.CreateDirectory(defaultDirectory);
            }
            // The generated file name carries the mode, machine and a timestamp, so runs started
            // in different seconds get different files.
            return Path.Combine(defaultDirectory, defaultFileName);
        }

        /// <summary>
        /// Main entry point for CLI execution.
        /// </summary>
        public int Run(string[] args)
        {
            // RunCore sets _auditTrailViolationsFound as a side effect. Reading it only after
            // RunCore returns lets every early-return path keep its own code, with the escalation
            // applied in one place.
            int exitCode = RunCore(args);
            // Example: 0 with violations becomes 5; 6 with violations stays 6; 0 without
            // violations stays 0. The flag stays false when RunCore returned before the audit
            // check ran.
            return ApplyAuditTrailEscalation(exitCode, _auditTrailViolationsFound);
        }

        /// <summary>
        /// Escalates a success exit code to RETURN_CODE_AUDIT_ERROR (= 5) when the startup
        /// HMAC audit-trail check found violations; any other failure exit code takes precedence.
        /// Pure and side-effect-free so the precedence rule is unit-testable.
        /// </summary>
        internal static int ApplyAuditTrailEscalation(int exitCode, bool auditTrailViolationsFound)
            => exitCode == RETURN_CODE_SUCCESS && auditTrailViolationsFound
                ? RETURN_CODE_AUDIT_ERROR
                : exitCode;

        /// <summary>
        /// Steps run in a fixed order, and each can return early. Cheap argument checks come first,
        /// then the license, preflight, SIEM and audit checks, and only then the mutex and UNC
        /// session. A rejected command line therefore never touches the license, the network or the
        /// mutex. Exceptions not handled inside a mode land in the catch blocks below:
        /// LicenseException maps to 3, everything else to 2.
        /// </summary>
        private int RunCore(string[] args)
        {
            // Declared outside the try so the catch blocks can honour --silentMode once parsing
            // has succeeded. If parsing itself throws, the flag is still false and the error is
            // printed.
            bool isSilent = false;
            try
            {
                // Runs before anything else in the try. A failure here is caught below and yields
                // exit 2.
                ServiceCollectionExtensions.EnsureRequiredDirectories(_config);
                _logger.LogInfo(nameof(CliRunner), "CLI started.");

                CliOptions options = CliArgumentParser.Parse(args);
                isSilent = options.SilentMode;
                // Stored in a field because ResolveReportPath, reached from several mode methods,
                // reads it instead of taking it as a parameter.
                _reportPathOverride = options.ReportPath;

                // Structured logging: Log all parsed parameters as JSON for troubleshooting
                var jsonOptions = new JsonSerializerOptions { WriteIndented = false };
                // Serialises the whole options object, so every parsed value, user names and paths
                // included, reaches the log. Only the UNC password is replaced.
                string paramJson = JsonSerializer.Serialize(options, jsonOptions);
                // The password is serialised with the same JSON options, so its escaped form
                // matches the text inside paramJson exactly; a password containing a quote or
                // backslash is still found. The ordinal Replace swaps every occurrence, so another
                // option holding the same text is masked too.
                if (!string.IsNullOrEmpty(options.UncPassword))
                {
                    // Keep the UNC password out of the log
                    paramJson = paramJson.Replace(JsonSerializer.Serialize(options.UncPassword, jsonOptions), "\"***\"", StringComparison.Ordinal);
                }
                _logger.LogInfo(nameof(CliRunner), "Options: " + paramJson);

                // The warning is always logged, even in silent mode; only the console copy is
                // suppressed.
                if (!string.IsNullOrEmpty(options.UncPassword))
                {
                    _logger.LogWarning(nameof(CliRunner),
                        "--unc-password was supplied on the command line. Command lines are visible to other local " +
                        "processes and persist in Scheduled Task definitions — prefer --unc-credential-store (Windows Credential Manager).");
                    if (!isSilent)
                    {
                        Console.Error.WriteLine(
                            "Warning: --unc-password is visible to other local processes and in Scheduled Task definitions. " +
                            "Prefer --unc-credential-store (Windows Credential Manager).");
                    }
                }

                // Checked after parsing, so an empty command line still passes through the parser.
                // Help and the error are printed without the silent check, and the run ends with
                // exit 1.
                if (args.Length == 0)
                {
                    CliHelp.Print();
                    Console.Error.WriteLine();
                    Console.Error.WriteLine("Error: no arguments provided. See usage above.");
                    return RETURN_CODE_USER_ERROR;
                }

                // --help is handled before validation, so it exits 0 even when other parameters
                // are unknown or missing.
                if (options.ShowHelp)
                {
                    if (!isSilent)
                    {
                        CliHelp.Print();
                    }
                    return RETURN_CODE_SUCCESS;
                }

                // --version also returns before validation and the license check, so it works on
                // an unlicensed machine.
                if (options.ShowVersion)
                {
                    if (!isSilent)
                    {
                        Console.WriteLine("AppProfileSafe.CLI " + GetProductVersion());
                    }
                    return RETURN_CODE_SUCCESS;
                }

                // Key provisioning returns before ValidateOptions and the license check, so it
                // needs neither a mode nor a license.
                if (options.ProvisionAuditKey)
                {
                    return ExecuteProvisionAuditKey(isSilent);
                }

                // An invalid command line is logged, written to the console (unless silent) and returns 1.
                string? validationError = ValidateOptions(options);
                // ValidateOptions reports only the first problem it finds. Correcting that one may
                // surface the next on the following run.
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    // Mask credential values before echoing them: argv values would otherwise
                    // be logged verbatim.
                    validationError = MaskSensitiveText(validationError);
                    // The argv copy is masked token by token, so '--unc-password x' and
                    // '--unc-password=x' both reach the log with the value shown as '***'.
                    string argvJson = JsonSerializer.Serialize(MaskSensitiveArgs(args), jsonOptions);
                    _logger.LogError(nameof(CliRunner), $"Error: {validationError} No valid arguments provided: {argvJson}");
                    // Console.Error should only be written if not Silent
                    if (!isSilent)
                    {
                        Console.Error.WriteLine("Error: " + validationError);
                        Console.Error.WriteLine();
                        Console.Error.WriteLine("Run AppProfileSafe.CLI.exe -h for usage information.");
                    }
                    return RETURN_CODE_USER_ERROR;
                }

                // ADR-010: validate the Enterprise license before any operation (mode runs and --preflight)
                _licenseValidator.Validate();

                // --preflight: execute preflight checks standalone or before a mode operation
                if (options.Preflight)
                {
                    // Standalone preflight (mode None) returns its own exit code directly. Before
                    // a mode, a non-zero code (2) aborts the run with that code, and a passing
                    // preflight falls through to the mode.
                    int preflightExit = ExecutePreflight(options, isSilent);
                    if (options.Mode == CliMode.None)
                    {
                        return preflightExit;
                    }
                    if (preflightExit != RETURN_CODE_SUCCESS)
                    {
                        WriteError("Operation aborted: preflight checks did not pass.", isSilent);
                        return preflightExit;
                    }
                    WriteOutput("Preflight passed — proceeding with operation.", isSilent);
                }

                // ADR-010: distinct exit code 4 when the configured SIEM connection test fails
                if (!TestSiemConnection(isSilent))
                {
                    return RETURN_CODE_SIEM_ERROR;
                }

                // Startup HMAC audit-trail check (the GUI runs the same StartupAuditIntegrityCheck at startup)
                PerformAuditIntegrityCheck(isSilent);

                // Single-instance: fail fast if another instance (CLI or GUI) already holds the mutex
                var mutexResult = SingleInstanceGuard.TryAcquire(MutexName);
                // A reported success with a null Guard is treated the same as a busy mutex, and
                // both map to exit 2. This check comes after the audit check, so the violations
                // flag may already be set, but a non-zero code is never escalated.
                if (!mutexResult.Acquired || mutexResult.Guard == null)
                {
                    WriteError("AppProfileSafe is already running (single instance active).", isSilent);
                    return RETURN_CODE_SYSTEM_ERROR;
                }
                // The using declaration holds the mutex until RunCore returns, which includes the
                // UNC disconnect in the finally block below.
                using var instanceGuard = mutexResult.Guard;

                // UNC connection: connect before the mode runs so all file operations target the remote path
                UncConnectionInfo? uncConnection = null;
                // Compliance reports never open a share; every other mode checks whether
                // --manifestFile is a UNC path. A missing manifest path is treated as empty and
                // skips this block.
                if (options.Mode != CliMode.ComplianceReport && UncConnectionInfo.IsUncPath(options.ManifestFile ?? string.Empty))
                {
                    uncConnection = ResolveUncCredentials(options, isSilent);
                    // A connection is made only when credentials were resolved and a share service
                    // is available. Otherwise the mode runs without an explicit connect, and
                    // nothing is disconnected afterwards.
                    if (uncConnection != null && uncConnection.HasCredentials && _networkShareService != null)
                    {
                        // A failed connect ends the run with exit 2 before any mode starts. The
                        // try/finally below has not been entered yet, so no disconnect follows.
                        NetworkShareResult connectResult = _networkShareService.Connect(uncConnection);
                        if (!connectResult.Success)
                        {
                            WriteError($"UNC connection failed: {connectResult.ErrorMessage}", isSilent);
                            return RETURN_CODE_SYSTEM_ERROR;
                        }
                        WriteOutput($"Connected to {UncConnectionInfo.GetShareRoot(uncConnection.UncPath)}", isSilent);
                    }
                }

                // The UNC session is disconnected whatever the outcome of the mode.
                try
                {
                    // Exactly one branch runs per mode. A mode value matched by none of them falls
                    // through to exit 2.
                    if (options.Mode == CliMode.Export)
                    {
                        return ExecuteExport(options, isSilent);
                    }

                    if (options.Mode == CliMode.Import)
                    {
                        return ExecuteImport(options, isSilent);
                    }

                    if (options.Mode == CliMode.ComplianceReport)
                    {
                        return ExecuteComplianceReport(options, isSilent);
                    }

                    if (options.Mode == CliMode.Verify)
                    {
                        return ExecuteVerify(options, isSilent);
                    }

                    return RETURN_CODE_SYSTEM_ERROR;
                }
                finally
                {
                    // Mirrors the connect condition exactly, so only a session this run opened is
                    // torn down. It runs after the mode's return value is computed, so its console
                    // line follows the mode's output.
                    if (uncConnection != null && uncConnection.HasCredentials && _networkShareService != null)
                    {
                        _networkShareService.Disconnect(uncConnection.UncPath, true);
                        WriteOutput($"Disconnected from {UncConnectionInfo.GetShareRoot(uncConnection.UncPath)}", isSilent);
                    }
                }
            }
            catch (LicenseException ex)
            {
                // ADR-010: distinct exit code for license validation failure
                _logger.LogError(nameof(CliRunner), $"LICENSE_ERROR: {ex}");
                // The message tells the user where the license belongs and that the GUI works
                // without one. Like every error, it is always logged but suppressed on the console
                // in silent mode.
                WriteError($"CLI requires an Enterprise license. {ex.Message}{Environment.NewLine}  - Place your License.json into: %ProgramData%\\IT-Consulting Brabenia\\AppProfileSafe\\License\\{Environment.NewLine}  - Obtain a license: https://licensing.example/contact{Environment.NewLine}  - The GUI (AppProfileSafe.exe) runs without a license as the Community Edition.", isSilent);
                return RETURN_CODE_LICENSE_ERROR;
            }
            catch (Exception ex)
            {
                // ex.ToString() keeps the stack trace in the log, while the console gets only the
                // message.
                _logger.LogError(nameof(CliRunner), ex.ToString());
                WriteError("Fatal error: " + ex.Message, isSilent);
                return RETURN_CODE_SYSTEM_ERROR;
            }
        }

        /// <summary>
        /// Returns a copy of the CLI arguments with the value of every sensitive option masked
        /// (both the space-separated and the '='/':'-joined form). Used to keep credential values
        /// out of the log and console output.
        /// </summary>
        internal static string[] MaskSensitiveArgs(string[] args)
        {
            // The clone is shallow, but strings are immutable, so masking entries never alters the
            // caller's array.
            string[] masked = (string[])args.Clone();
            for (int i = 0; i < masked.Length; i++)
            {
                // separator > 0 skips tokens that begin with '=' or ':'. Example:
                // '--unc-password=x' has '=' at index 14; the prefix '--unc-password' is a secret
                // name, so the token becomes '--unc-password=***'.
                int separator = masked[i].IndexOfAny(new[] { '=', ':' });
                if (separator > 0 && IsSecretOptionName(masked[i][..separator]))
                {
                    masked[i] = masked[i][..(separator + 1)] + "***";
                }
                else if (IsSecretOptionName(masked[i]) && i + 1 < masked.Length)
                {
                    // Space-separated form: the next token is the value and is masked. The loop
                    // then visits that '***' token, which is no secret name, so nothing more
                    // changes. A secret name as the last token has no value to mask.
                    masked[i + 1] = "***";
                }
            }
            return masked;
        }

        /// <summary>
        /// True for option NAMES (dashes/spaces stripped, case-insensitive) containing a secret marker:
        /// UncPassword, PwdKey, SecretKey, PasswortKey, ... Case- and format-insensitive by construction.
        /// </summary>
        internal static bool IsSecretOptionName(string token)
        {
            // Example: '--unc-password' loses its leading dashes to give 'unc-password', then its
            // inner dash to give 'uncpassword', which contains 'password'. Any substring match
            // counts, so every option name containing one of the markers is treated as secret.
            string trimmed = token.TrimStart('-').Replace("-", string.Empty, StringComparison.Ordinal);
            foreach (string marker in SecretOptionMarkers)
            {
                if (trimmed.Contains(marker, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Masks a single option token: strips a '=value'/':value' suffix from a secret option name
        /// (UncPassword, pwd-key, secret-key, ...). Other tokens are returned unchanged.
        /// </summary>
        internal static string MaskOptionToken(string token)
        {
            // Applies the same rule as the '=' / ':' branch of MaskSensitiveArgs, for places that
            // echo a single token, such as the unknown-parameter message. A bare secret name with
            // no joined value is returned as is.
            int separator = token.IndexOfAny(new[] { '=', ':' });
            return separator > 0 && IsSecretOptionName(token[..separator]) ? token[..(separator + 1)] + "***" : token;
        }

        /// <summary>Masks the value of '--name=value' / '--name:value' patterns in free text whose name contains a secret marker.</summary>
        internal static string MaskSensitiveText(string text)
            => Regex.Replace(text, @"(--[A-Za-z-]*(?:password|passwort|pwd|secret)[A-Za-z-]*[=:])\S+",
                "$1***", RegexOptions.IgnoreCase);

        /// <summary>
        /// Validates parsed CLI options against mode-specific parameter whitelists.
        /// Returns null if valid, or an error string if validation fails.
        /// </summary>
        internal static string? ValidateOptions(CliOptions options)
        {
            // Removed parameters get a specific migration message instead of "Unknown parameter"
            foreach (string provided in options.ProvidedParameters)
            {
                // Removed parameters get their own pass before the unknown-parameter pass. They
                // are not in AllKnownParameters and would otherwise only get the generic message.
                if (RemovedParameters.TryGetValue(provided, out string? replacement))
                {
                    return replacement;
                }
            }

            // Anything outside the global list is rejected before the mode whitelist is consulted,
            // so a typo is reported as unknown rather than as not allowed in the mode.
            foreach (string provided in options.ProvidedParameters)
            {
                if (!AllKnownParameters.Contains(provided))
                {
                    return $"Unknown parameter: {MaskOptionToken(provided)}";
                }
            }

            // With --help, all mode-specific rules below are skipped once unknown parameters have
            // been ruled out.
            if (options.ShowHelp)
            {
                return null;
            }

            // --preflight standalone (no mode specified) requires --manifestFile
            if (options.Mode == CliMode.None && options.Preflight)
            {
                // Standalone preflight checks an export target, so it needs a manifest path but no
                // mode whitelist. None of the mode-specific rules below apply to it.
                if (string.IsNullOrWhiteSpace(options.ManifestFile))
                {
                    return "Standalone --preflight requires --manifestFile (the preflight validates an export target).";
                }
                if (!string.Equals(Path.GetExtension(options.ManifestFile), ".xml", StringComparison.OrdinalIgnoreCase))
                {
                    return "Parameter --manifestFile must end with .xml.";
                }
                if (!string.IsNullOrWhiteSpace(options.ReportPath) && !string.Equals(Path.GetExtension(options.ReportPath), ".json", StringComparison.OrdinalIgnoreCase))
                {
                    return "Parameter --reportPath must end with .json.";
                }
                return null; // Valid standalone preflight
            }

            if (options.Mode == CliMode.None)
            {
                return ModeMissingError;
            }

            // Each mode has its own whitelist. The default arm yields null, which maps to the
            // missing-mode message below.
            HashSet<string>? modeWhitelist = options.Mode switch
            {
                CliMode.Export => ExportWhitelist,
                CliMode.Import => ImportWhitelist,
                CliMode.Verify => VerifyWhitelist,
                CliMode.ComplianceReport => ComplianceReportWhitelist,
                _ => null
            };

            if (modeWhitelist is null)
            {
                return ModeMissingError;
            }

            // The token has already passed the global list, so it is a bare known option name and
            // can be echoed without masking.
            foreach (string provided in options.ProvidedParameters)
            {
                if (!modeWhitelist.Contains(provided))
                {
                    return $"Parameter {provided} is not allowed in {options.Mode.ToString().ToLowerInvariant()} mode.";
                }
            }

            // Compliance reports need no manifest, so validation for this mode ends inside this
            // block.
            if (options.Mode == CliMode.ComplianceReport)
            {
                // --reportFrom and --reportTo are optional; if both provided, validate ordering and format
                if (!string.IsNullOrWhiteSpace(options.ReportFrom) && !DateTime.TryParse(options.ReportFrom, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return $"Invalid date format for --reportFrom: \"{options.ReportFrom}\". Expected ISO format (e.g. 2026-01-01).";
                }
                if (!string.IsNullOrWhiteSpace(options.ReportTo) && !DateTime.TryParse(options.ReportTo, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    return $"Invalid date format for --reportTo: \"{options.ReportTo}\". Expected ISO format (e.g. 2026-01-31).";
                }
                // Ordering is compared on calendar days only. A from-value and a to-value on the
                // same day with different times are still accepted.
                if (!string.IsNullOrWhiteSpace(options.ReportFrom) && !string.IsNullOrWhiteSpace(options.ReportTo)
                    && DateTime.TryParse(options.ReportFrom, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fromDate)
                    && DateTime.TryParse(options.ReportTo, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime toDate)
                    && fromDate.Date > toDate.Date)
                {
                    return $"--reportFrom ({options.ReportFrom}) must not be after --reportTo ({options.ReportTo}).";
                }
                return null;
            }

            if (string.IsNullOrWhiteSpace(options.ManifestFile))
            {
                return "Parameter --manifestFile is required.";
            }

            if (!string.Equals(Path.GetExtension(options.ManifestFile), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                return "Parameter --manifestFile must end with .xml.";
            }

            // Verify may omit --apps, which means every manifest entry; export and import must
            // supply it.
            if (options.Mode != CliMode.Verify)
            {
                // Apps stays null when --apps is absent or given without names. The two messages
                // tell those cases apart through ProvidedParameters.
                if (options.Apps == null)
                {
                    if (!options.ProvidedParameters.Contains("--apps"))
                    {
                        return "Parameter --apps is required.";
                    }
                    return "Parameter --apps requires a list of application names.";
                }

                // Export never accepts 'all': its source is the registry (only the tiles present at export time).
                if (options.Apps.Count == 0 && options.AppsAllRequested && options.Mode != CliMode.Import)
                {
                    return "Parameter --apps 'all' is only valid for import and verify modes.";
                }
            }

            // The mapping file is optional but, when given, must be an .xml path. Whether the file
            // exists is checked later, in ExecuteImport.
            if (!string.IsNullOrWhiteSpace(options.MappingFile) && !string.Equals(Path.GetExtension(options.MappingFile), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                return "Parameter --mappingFile must end with .xml.";
            }

            // Explicit user credentials and the credential store are alternative sources in
            // ResolveUncCredentials, so asking for both is refused here.
            if (options.UncUseCredentialStore && !string.IsNullOrWhiteSpace(options.UncUser))
            {
                return "Parameters --unc-user and --unc-credential-store are mutually exclusive.";
            }

            if (!string.IsNullOrWhiteSpace(options.ReportPath) && !string.Equals(Path.GetExtension(options.ReportPath), ".json", StringComparison.OrdinalIgnoreCase))
            {
                return "Parameter --reportPath must end with .json.";
            }

            // A password without a user would never be used, because ResolveUncCredentials picks
            // the command-line source by the user name.
            if (!string.IsNullOrEmpty(options.UncPassword) && string.IsNullOrWhiteSpace(options.UncUser))
            {
                return "Parameter --unc-password requires --unc-user.";
            }

            return null; // Valid
        }


        /// <summary>
        /// Creates a PreflightService per call and picks the check set by mode. Import checks use
        /// the manifest and mapping file; compliance runs the export checks with no apps and an
        /// empty target; export and standalone runs check the given apps and manifest. Errors yield
        /// exit 2, while warnings alone still yield 0.
        /// </summary>
        internal int ExecutePreflight(CliOptions options, bool isSilent)
        {
            _logger.LogInfo(nameof(CliRunner), "Preflight mode started.");

            var preflightService = new PreflightService(_logger, _config, _licenseValidator, _appPaths, null);

            PreflightReport report;
            if (options.Mode == CliMode.Import)
            {
                report = preflightService.RunImportPreflight(
                    options.Apps ?? new List<string>(),
                    options.ManifestFile ?? string.Empty,
                    options.MappingFile,
                    false);
            }
            else if (options.Mode == CliMode.ComplianceReport)
            {
                report = preflightService.RunExportPreflight(
                    new List<string>(),
                    string.Empty,
                    false);
            }
            else
            {
                report = preflightService.RunExportPreflight(
                    options.Apps ?? new List<string>(),
                    options.ManifestFile ?? string.Empty,
                    false);
            }

            // Output summary (suppressed, when Silent)
            if (!isSilent)
            {
                Console.WriteLine(report.ToSummary());
                Console.WriteLine();
            }

            // Save JSON report
            try
            {
                // Example: a report whose Mode is 'Export' on machine PC1 is saved as
                // 'preflight_export_PC1_' plus its UTC timestamp as yyyyMMdd_HHmmss, with a .json
                // extension.
                string fileName = $"preflight_{report.Mode.ToLowerInvariant()}_{Environment.MachineName}_{report.TimestampUtc:yyyyMMdd_HHmmss}.json";
                // Only standalone preflight honours --reportPath; before a mode, the override is
                // left for the run report.
                string jsonReportPath = ResolveReportPath(_config.ReportFolder, fileName, useOverride: options.Mode == CliMode.None);
                report.SaveJson(jsonReportPath);
                WriteOutput($"Preflight report saved: {jsonReportPath}", isSilent);
                _logger.LogInfo(nameof(CliRunner), $"Preflight report saved: {jsonReportPath}");
            }
            catch (Exception ex)
            {
                // A save failure is only a warning; the exit code still comes from the checks.
                _logger.LogWarning(nameof(CliRunner), $"Could not save preflight report: {ex.Message}");
                WriteError($"Warning: Could not save report file: {ex.Message}", isSilent);
            }

            // Determine exit code based on report result
            if (report.HasErrors)
            {
                WriteError($"Preflight FAILED: {report.ErrorCount} error(s), {report.WarningCount} warning(s).", isSilent);
                return RETURN_CODE_SYSTEM_ERROR;
            }
            else if (report.HasWarnings)
            {
                WriteOutput($"Preflight passed with {report.WarningCount} warning(s).", isSilent);
                return RETURN_CODE_SUCCESS;
            }
            else
            {
                WriteOutput("Preflight passed — all checks OK.", isSilent);
                return RETURN_CODE_SUCCESS;
            }
        }

        /// <summary>
        /// Validates the app definitions, then runs the export with a failure collector as the
        /// report builder's progress callback. The exit code follows the result: 2 when the service
        /// reports failure, 6 when it succeeded but items or whole registry exports failed, and 0
        /// otherwise. The run report is saved on all three outcomes, but not when schema validation
        /// aborts the export.
        /// </summary>
        internal int ExecuteExport(CliOptions options, bool isSilent)
        {
            string manifestFilePath = options.ManifestFile!;
            // The backup folder is the manifest's directory. A bare file name such as 'backup.xml'
            // yields an empty directory and is rejected with exit 1; a null result is caught by
            // the same whitespace check.
            string backupFolderPath = Path.GetDirectoryName(manifestFilePath)!;

            if (string.IsNullOrWhiteSpace(backupFolderPath))
            {
                WriteError("Invalid backup manifest path.", isSilent);
                return RETURN_CODE_USER_ERROR;
            }

            _logger.LogInfo(nameof(CliRunner), $"Export: Manifest={manifestFilePath}, ExportRoot={backupFolderPath}");

            // App schema validation before export (--strictAppSchemaValidation aborts on failure)
            if (!ValidateAppDefinitions(options.Apps!, options.StrictAppSchemaValidation, isSilent))
            {
                return RETURN_CODE_USER_ERROR;
            }

            // The collector receives the console reporter, so it can count and keep failed items
            // while progress still reaches the console.
            var progressReporter = new ConsoleProgressReporter(isSilent);
            var failureCollector = new CliFailureCollector(CliMode.Export, progressReporter);
            var reportBuilder = new RunReportBuilder("Export", options.Apps, manifestFilePath, triggeredBy: "CLI", progressCallback: failureCollector);

            int exitCode;
            if (!_exportService.ExportApplications(options.Apps!, manifestFilePath, reportBuilder))
            {
                _logger.LogError(nameof(CliRunner), "Export failed.");
                WriteError($"Export failed. One or more applications could not be exported — check the application log for details: {_config.LogFolder}", isSilent);
                exitCode = RETURN_CODE_SYSTEM_ERROR;
            }
            else
            {
                // FailedRegistryExports may be null and is read only after an export the service
                // reported as successful.
                List<string> failedRegistryExports = _exportService.FailedRegistryExports ?? new List<string>();
                exitCode = CompletionExitCode(failureCollector.FailureCount > 0 || failedRegistryExports.Count > 0);

                if (exitCode == RETURN_CODE_SUCCESS)
                {
                    WriteOutput($"Export successful: {manifestFilePath}", isSilent);
                }
                else
                {
                    // The run report lists every failed item instead of a bare log hint —
                    // 'Export successful' stays truthful.
                    WriteOutput($"Export written: {manifestFilePath}", isSilent);
                    // The manifest path is still printed because it was written.
                    // ReportPartialFailure then adds the detailed failure list to both the console
                    // and the run report.
                    ReportPartialFailure("Export", "the backup set is INCOMPLETE",
                        failureCollector.Failures, failedRegistryExports, reportBuilder, isSilent);
                }
            }

            // The success flag passed to Build is true only for exit code 0, so a partial export
            // is marked unsuccessful in its report.
            SaveRunReport(reportBuilder.Build(exitCode, exitCode == RETURN_CODE_SUCCESS), manifestFilePath, isSilent);
            return exitCode;
        }

        /// <summary>
        /// Checks run in this order: manifest exists, restore point, mapping load, then the import
        /// itself. Each early failure returns without a run report. Once the import runs, a
        /// simulation also writes its CSV impact report, and the exit code becomes 6 when items
        /// failed or that report could not be written.
        /// </summary>
        internal int ExecuteImport(CliOptions options, bool isSilent)
        {
            string manifestFilePath = options.ManifestFile!;
            string backupFolderPath = Path.GetDirectoryName(manifestFilePath)!;
            bool isSimulation = options.Simulate;
            // Simulation shares this method with a real import; operationName feeds the log lines,
            // the console messages and the run report's mode.
            string operationName = isSimulation ? "Simulation" : "Import";

            if (string.IsNullOrWhiteSpace(backupFolderPath))
            {
                WriteError("Invalid backup manifest path.", isSilent);
                return RETURN_CODE_USER_ERROR;
            }

            // Validate manifest file exists
            if (!File.Exists(manifestFilePath))
            {
                _logger.LogError(nameof(CliRunner), $"Manifest file not found: {options.ManifestFile}");
                WriteError($"Backup manifest file not found: {manifestFilePath}", isSilent);
                return RETURN_CODE_USER_ERROR;
            }

            // An empty --apps list means every application in the manifest. The same list object
            // is passed on unchanged to the import options and the impact analysis.
            string appsList = options.Apps.Count > 0 ? string.Join(", ", options.Apps) : "all (from manifest)";
            _logger.LogInfo(nameof(CliRunner), $"{operationName}: Manifest={manifestFilePath}, ExportRoot={backupFolderPath}, Apps={appsList}");
            if (isSimulation)
            {
                WriteOutput("Simulation (--simulate): nothing is created, changed or deleted on this system.", isSilent);
                WriteOutput($"Simulating import of: {appsList}", isSilent);
            }
            else
            {
                WriteOutput($"Importing: {appsList}", isSilent);
            }

            // Create restore point before a system-changing operation (unless disabled).
            // A simulation changes nothing, so there is no state to protect. Use
            // --ignoreRestorePointLimit to bypass a frequency limit or ongoing System-Restore operation.
            if (ShouldCreateRestorePoint(options))
            {
                // A refused or failed restore point aborts the import with exit 2, unless
                // --ignoreRestorePointLimit turns it into a warning.
                if (!HandleRestorePointCreation(options, isSilent))
                {
                    return RETURN_CODE_SYSTEM_ERROR;
                }
            }
            else if (isSimulation)
            {
                _logger.LogInfo(nameof(CliRunner), "Restore point creation skipped (simulation changes nothing).");
                WriteOutput("Restore point creation skipped (simulation).", isSilent);
            }
            else
            {
                _logger.LogInfo(nameof(CliRunner), "Restore point creation skipped (--noRestorePoint specified).");
                WriteOutput("Restore point creation skipped.", isSilent);
            }

            // Load mappings if specified
            if (!string.IsNullOrWhiteSpace(options.MappingFile))
            {
                // Existence is checked here, so a missing mapping file is a user error (1) while a
                // file that fails to load is a system error (2).
                if (!File.Exists(options.MappingFile))
                {
                    _logger.LogError(nameof(CliRunner), $"Mapping file not found: {options.MappingFile}");
                    WriteError($"Mapping file not found: {options.MappingFile}", isSilent);
                    return RETURN_CODE_USER_ERROR;
                }

                try
                {
                    // A load error shows up in one of two ways, as an exception or as
                    // MappingsLoaded still false afterwards, and both end with exit 2.
                    _mappingService.LoadMappings(options.MappingFile);

                    if (!_mappingService.MappingsLoaded)
                    {
                        _logger.LogError(nameof(CliRunner), "Failed to load mapping file.");
                        WriteError("Failed to load mapping file.", isSilent);
                        return RETURN_CODE_SYSTEM_ERROR;
                    }

                    _logger.LogInfo(nameof(CliRunner), $"Mappings loaded: {_mappingService.RegistryMappings.Count} registry, {_mappingService.FileMappings.Count} file rules.");
                }
                catch (Exception ex)
                {
                    _logger.LogError(nameof(CliRunner), $"Error loading mapping file: {ex.Message}");
                    WriteError($"Error loading mapping file: {ex.Message}", isSilent);
                    return RETURN_CODE_SYSTEM_ERROR;
                }
            }
            else
            {
                _logger.LogInfo(nameof(CliRunner), $"No mapping file specified. {operationName} without mappings.");
            }

            // Perform operation
            try
            {
                // Import and simulation use the same collector wiring: the builder forwards
                // progress to the collector, which counts failures for the exit code.
                var progressReporter = new ConsoleProgressReporter(isSilent);
                var failureCollector = new CliFailureCollector(CliMode.Import, progressReporter);
                var reportBuilder = new RunReportBuilder(operationName, options.Apps, manifestFilePath, triggeredBy: "CLI", progressCallback: failureCollector);
                reportBuilder.SetMappingFile(options.MappingFile);

                // The mapping service instance loaded above is the one handed to the import.
                _importService.ImportApplications(BuildImportOptions(options, reportBuilder, _mappingService));

                // A simulation saves its impact analysis as a CSV report; a failed
                // protected write counts as a failure of the run.
                bool simulationReportSaved = !isSimulation || TryWriteDryRunReport(options, reportBuilder, isSilent);

                // Example: a simulation with no failed items whose CSV write fails returns 6.
                // TryWriteDryRunReport already printed that message, and FailureCount is 0, so the
                // partial-failure block below is skipped.
                int exitCode = CompletionExitCode(failureCollector.FailureCount > 0 || !simulationReportSaved);

                if (exitCode == RETURN_CODE_SUCCESS)
                {
                    WriteOutput(isSimulation ? "Simulation completed — nothing was changed on this system." : "Import completed successfully.", isSilent);
                }
                else if (failureCollector.FailureCount > 0)
                {
                    // Log the summary and report every failed item.
                    ReportPartialFailure(operationName, isSimulation ? "a real import would fail for these items" : "the restore is INCOMPLETE",
                        failureCollector.Failures, Array.Empty<string>(), reportBuilder, isSilent);
                }

                // Reached only when the import call returns; an exception jumps to the catch and
                // leaves no run report.
                SaveRunReport(reportBuilder.Build(exitCode, exitCode == RETURN_CODE_SUCCESS), manifestFilePath, isSilent);
                return exitCode;
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(CliRunner), $"{operationName} failed: {ex.Message}");
                WriteError($"{operationName} failed: {ex.Message}", isSilent);
                return RETURN_CODE_SYSTEM_ERROR;
            }
        }

        /// <summary>
        /// Builds the <see cref="ImportOptions"/> for a CLI import run. Extracted for testing
        /// so the option mapping can be asserted without driving a full import.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Pure option mapping delegate; behavior asserted directly in tests.")]
        internal static ImportOptions BuildImportOptions(CliOptions options, IProgressCallback progressCallback, IMappingService mappingService)
        {
            // ManifestFile is asserted non-null because ValidateOptions requires it for import
            // mode.
            return new ImportOptions
            {
                ManifestFilePath = options.ManifestFile!,
                AppNamesToImport = options.Apps,
                MappingService = mappingService,
                ProgressCallback = progressCallback,
                IsSimulation = options.Simulate
            };
        }

        /// <summary>
        /// Restore points are only worth creating before changes that matter (import, GUI revert —
        /// which never simulates). Extracted for testing.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Pure option-to-decision mapping; behavior asserted directly in tests.")]
        internal static bool ShouldCreateRestorePoint(CliOptions options)
            => !options.Simulate && !options.NoRestorePoint;

        /// <summary>
        /// Writes the simulation impact report (CSV) and reports its outcome.
        /// Returns false only when the ACL-restricted write failed.
        /// </summary>
        private bool TryWriteDryRunReport(CliOptions options, RunReportBuilder reportBuilder, bool isSilent)
        {
            // The impact analysis is a separate pass over the manifest with the same app list, run
            // after the import service's own simulation.
            DiffReport dryRunReport = _dryRunService.Analyze(options.ManifestFile!, options.Apps!, null);
            dryRunReport.MappingFilePath = options.MappingFile;
            WriteOutput($"Impact analysis: {dryRunReport.TotalCount} item(s) — {dryRunReport.CreatedCount} created, {dryRunReport.ChangedCount} changed, {dryRunReport.UnchangedCount} unchanged.", isSilent);

            // Save CSV report next to the other report files
            string reportDir = _config.ReportFolder;
            if (!Directory.Exists(reportDir))
            {
                Directory.CreateDirectory(reportDir);
            }
            // The CSV goes to the configured report folder under a generated name; --reportPath is
            // not consulted here.
            string csvPath = Path.Combine(reportDir, DiffCsvWriter.GenerateFileName(DiffReportKind.DryRun));
            // restrictAcl is required here. On failure, nothing is written and the run is
            // marked failed rather than retried without protection.
            if (!DiffCsvWriter.Write(dryRunReport, csvPath, restrictAcl: true))
            {
                // Same rule as the import change report in ImportService: never persist unprotected copies of registry values.
                string message = "SECURITY: the simulation report was NOT written — its ACL-restricted write failed and writing it unprotected would expose registry values to every local user.";
                _logger.LogError(nameof(CliRunner), message);
                reportBuilder.AddError(message);
                WriteError(message, isSilent);
                // Returning false makes ExecuteImport exit with 6 even when every item simulated
                // cleanly.
                return false;
            }
            WriteOutput($"Simulation report saved: {csvPath}", isSilent);
            _logger.LogInfo(nameof(CliRunner), $"Simulation report saved: {csvPath}");
            return true;
        }

        /// <summary>
        /// Checks that the manifest file exists, asks the backup verifier for a result, and maps
        /// the outcome. A missing file or nothing verified gives 1, FileNotFoundException from the
        /// verifier gives 1, any other exception gives 2, an invalid result gives 7 with each
        /// failure added to the run report, and a valid result gives 0. A run report is saved only
        /// once a non-empty result exists.
        /// </summary>
        internal int ExecuteVerify(CliOptions options, bool isSilent)
        {
            string manifestFilePath = options.ManifestFile!;

            if (!File.Exists(manifestFilePath))
            {
                _logger.LogError(nameof(CliRunner), $"Manifest file not found: {manifestFilePath}");
                WriteError($"Backup manifest file not found: {manifestFilePath}", isSilent);
                return RETURN_CODE_USER_ERROR;
            }

            // Example: an empty or absent --apps list becomes null, so the verifier checks every
            // entry; a non-empty list restricts it to those names.
            List<string>? appNames = options.Apps is { Count: > 0 } ? options.Apps : null; // null = verify every entry (all)
            string appsList = appNames is null ? "all (from manifest)" : string.Join(", ", appNames);
            _logger.LogInfo(nameof(CliRunner), $"Verify: Manifest={manifestFilePath}, Apps={appsList}");

            WriteOutput($"Verifying backup: {manifestFilePath}", isSilent);
            WriteOutput($"Applications: {appsList}", isSilent);

            var progressReporter = new ConsoleProgressReporter(isSilent);
            // The run report records the original list, empty for all, while the verifier receives
            // appNames.
            var reportBuilder = new RunReportBuilder("Verify", options.Apps ?? new List<string>(), manifestFilePath, triggeredBy: "CLI", progressCallback: progressReporter);

            BackupVerificationResult result;
            try
            {
                result = _backupVerifier.VerifyBackup(manifestFilePath, appNames, reportBuilder);
            }
            catch (FileNotFoundException ex)
            {
                _logger.LogError(nameof(CliRunner), $"Verification aborted: {ex.Message}");
                WriteError($"Verification aborted: {ex.Message}", isSilent);
                return RETURN_CODE_USER_ERROR;
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(CliRunner), $"Verification failed: {ex}");
                WriteError($"Verification failed: {ex.Message}", isSilent);
                return RETURN_CODE_SYSTEM_ERROR;
            }

            WriteOutput($"Manifest schema version: {(string.IsNullOrWhiteSpace(result.SchemaVersion) ? "unknown" : result.SchemaVersion)}", isSilent);
            WriteOutput($"Entries verified: {result.EntryNames.Count}", isSilent);

            // Zero entries is never reported as success: either the filter matched nothing or the
            // manifest is empty, and both return 1 without saving a run report.
            if (result.EntryNames.Count == 0)
            {
                // --apps must match manifest entry names exactly; an unmatched filter verifies nothing.
                if (appNames is not null)
                {
                    _logger.LogError(nameof(CliRunner), $"None of the requested applications exists in the manifest: {appsList}");
                    WriteError($"No requested application exists in this manifest ({appsList}) — nothing was verified.", isSilent);
                    return RETURN_CODE_USER_ERROR;
                }

                _logger.LogError(nameof(CliRunner), $"Manifest contains no entries: {manifestFilePath}");
                WriteError("The manifest contains no entries — there is nothing to verify.", isSilent);
                return RETURN_CODE_USER_ERROR;
            }

            // IsValid alone decides the code. Items without a hash do not fail verification; they
            // are only mentioned in the note below.
            int exitCode = VerifyExitCode(result.IsValid);
            string summary = result.ToSummary();

            if (exitCode == RETURN_CODE_SUCCESS)
            {
                WriteOutput(summary, isSilent);
                if (result.NoHashCount > 0)
                {
                    WriteOutput($"Note: {result.NoHashCount} item(s) carry no SHA-256 record and could not be " +
                                "content-checked (manifest written before schema 1.1.0, or folder entries).", isSilent);
                }
            }
            else
            {
                _logger.LogError(nameof(CliRunner), $"Backup verification FAILED for '{manifestFilePath}'.");
                WriteError(summary, isSilent);
                WriteError($"Backup integrity failure (exit code {RETURN_CODE_INTEGRITY_FAILURE}): do NOT import this " +
                           "backup — restore it from another copy or create a new one.", isSilent);

                // Each failure goes only to the run report; the console already shows the summary
                // text.
                foreach (BackupVerificationFailure failure in result.Failures)
                {
                    reportBuilder.AddError($"[{failure.Issue}] {failure.EntryName} / {failure.ItemKind}: {failure.BackupPath}");
                }
            }

            // Build gets IsValid as its success flag, so the report agrees with exit code 0 or 7.
            SaveRunReport(reportBuilder.Build(exitCode, result.IsValid), manifestFilePath, isSilent);
            return exitCode;
        }

        /// <summary>
        /// Exit code for export/import: success only when nothing failed; a completed run
        /// with failed items uses the dedicated partial-failure code.
        /// </summary>
        internal static int CompletionExitCode(bool hadFailures) => hadFailures ? RETURN_CODE_PARTIAL_FAILURE : RETURN_CODE_SUCCESS;

        /// <summary>
        /// Exit code for verification: valid manifest AND all content hashes matching;
        /// anything else uses the dedicated integrity-failure code.
        /// </summary>
        internal static int VerifyExitCode(bool isValid) => isValid ? RETURN_CODE_SUCCESS : RETURN_CODE_INTEGRITY_FAILURE;

        /// <summary>
        /// Reports partial-failure details: an error line with the exit code and consequence,
        /// then every failed item in the run report, and on the console up to
        /// <see cref="MaxListedFailures"/> of them.
        /// </summary>
        private void ReportPartialFailure(string operation, string consequence,
            IReadOnlyList<CliFailedItem> failures, IReadOnlyCollection<string> failedRegistryEntries,
            RunReportBuilder reportBuilder, bool isSilent)
        {
            // Example: Export with 3 collected failures reads 'Export completed WITH ERRORS: 3
            // item(s) failed — the backup set is INCOMPLETE (exit code 6).' The count covers
            // collector failures only; failed registry exports get their own line below.
            string summary = $"{operation} completed WITH ERRORS: {failures.Count} item(s) failed — {consequence} " +
                             $"(exit code {RETURN_CODE_PARTIAL_FAILURE}).";
            _logger.LogError(nameof(CliRunner), summary);
            reportBuilder.AddError(summary);
            WriteError(summary, isSilent);

            if (failedRegistryEntries.Count > 0)
            {
                string registryLine = "Registry backup failed completely for: " + string.Join(", ", failedRegistryEntries);
                _logger.LogError(nameof(CliRunner), registryLine);
                reportBuilder.AddError(registryLine);
                WriteError("  " + registryLine, isSilent);
            }

            // listed counts every failure, not just the printed ones. Example: 25 failures put all
            // 25 into the run report, print the first 20, then add '... and 5 more'.
            int listed = 0;
            foreach (CliFailedItem failure in failures)
            {
                // The run report always gets the complete list.
                reportBuilder.AddError(failure.ToString());
                if (listed < MaxListedFailures)
                {
                    WriteError("  " + failure.ToString(), isSilent);
                }
                listed++;
            }
            if (listed > MaxListedFailures)
            {
                WriteError($"  ... and {listed - MaxListedFailures} more failed item(s) — see the run report and " +
                           $"the application log: {_config.LogFolder}", isSilent);
            }
        }

        /// <summary>
        /// Schema-Validierung aller App-Definitionen vor Export.
        /// Bei strictMode=true wird bei Fehler false und Logging geschrieben.
        /// Bei strictMode=false wird bei Fehler nur gewarnt, aber weitermacht.
        /// </summary>
        private bool ValidateAppDefinitions(List<string> appNames, bool strictMode, bool isSilent)
        {
            // The current app schema is preferred, with the legacy name as a fallback. If neither
            // file exists, validation is skipped and the export proceeds.
            string schemaPath = Path.Combine(_config.SchemaFolder, SchemaConstants.AppSchema);
            if (!File.Exists(schemaPath))
            {
                schemaPath = Path.Combine(_config.SchemaFolder, SchemaConstants.AppSchemaLegacy);
            }

            if (!File.Exists(schemaPath))
            {
                _logger.LogWarning(nameof(CliRunner), $"App schema not found: {schemaPath}. Skipping validation.");
                WriteOutput("Warning: App schema not found, skipping validation.", isSilent);
                return true;
            }

            string appDefsDir = _config.AppDefinitionsFolder;
            if (!Directory.Exists(appDefsDir))
            {
                _logger.LogWarning(nameof(CliRunner), $"App definitions folder not found: {appDefsDir}");
                // A missing definitions folder also lets the export proceed, with only a log
                // warning and no console message.
                return true;
            }

            // Validation continues past a failure, so every bad definition is reported in one run.
            // Apps without a definition file are skipped without a message.
            bool allValid = true;
            foreach (string appName in appNames)
            {
                string appDefPath = Path.Combine(appDefsDir, appName + ".xml");
                if (File.Exists(appDefPath))
                {
                    try
                    {
                        // Any exception from the validator counts as a validation failure for this
                        // app.
                        AppProfileSafe.Core.Utils.XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                            _config.SchemaFolder,
                            appDefPath,
                            SchemaConstants.AppSchema, SchemaConstants.AppSchemaLegacy);
                        _logger.LogInfo(nameof(CliRunner), $"App definition validated: {appName}");
                    }
                    catch (Exception ex)
                    {
                        allValid = false;
                        // Audit the schema validation failure
                        string errorMsg = $"App definition validation failed for '{appName}': {ex.Message}";
                        // The audit entry is written in both strict and non-strict mode, but only
                        // when an audit service was supplied.
                        _auditLogService?.LogAudit(
                            AuditAction.AppSchemaValidationFailed,
                            appName,
                            false,
                            errorMsg,
                            detailedInfo: null,
                            errorMessage: ex.Message);
                        if (strictMode)
                        {
                            _logger.LogError(nameof(CliRunner), errorMsg);
                            WriteError($"ERROR: {errorMsg}", isSilent);
                        }
                        else
                        {
                            _logger.LogWarning(nameof(CliRunner), errorMsg);
                            WriteOutput($"Warning: {errorMsg}", isSilent);
                        }
                    }
                }
            }

            // In non-strict mode failures were only warnings, so the method returns true and the
            // export runs.
            if (!allValid && strictMode)
            {
                _logger.LogError(nameof(CliRunner), "Export aborted due to app schema validation failure (--strictAppSchemaValidation).");
                WriteError("Export aborted: One or more app definitions failed schema validation.", isSilent);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a system restore point before import, unless --noRestorePoint is specified.
        /// Use --ignoreRestorePointLimit to bypass restore point limits (24-hour limit or ongoing operation).
        /// </summary>
        private bool HandleRestorePointCreation(CliOptions options, bool isSilent)
        {
            // CanCreateRestorePoint is asked first. A refusal (check.Reason) and a failed creation
            // (result.ErrorMessage) follow the same rule: with --ignoreRestorePointLimit the
            // import continues after a warning; otherwise it stops and both options are suggested.
            var restoreService = new SystemRestoreService(_logger);
            RestorePointCheckResult check = restoreService.CanCreateRestorePoint();

            if (check.CanCreate)
            {
                WriteOutput("Creating system restore point...", isSilent);
                _logger.LogInfo(nameof(CliRunner), "Creating system restore point before import.");

                // Example: apps A, B, C, D give 'A, B, C...'. Three or fewer apps are listed in
                // full, and an empty list reads 'All applications'. Local time is appended to the
                // description.
                string appNames = options.Apps.Count > 0
                    ? string.Join(", ", options.Apps.Take(3)) + (options.Apps.Count > 3 ? "..." : "")
                    : "All applications";
                string description = $"AppProfileSafe Import - {appNames} - {DateTime.Now:yyyy-MM-dd HH:mm}";

                RestorePointResult result = restoreService.CreateRestorePoint(description);

                if (result.Success)
                {
                    // A skipped creation still counts as success, so the import proceeds; the
                    // service's message says why it was skipped.
                    if (result.Skipped)
                    {
                        WriteOutput($"Restore point: {result.Message}", isSilent);
                        _logger.LogInfo(nameof(CliRunner), result.Message ?? "Recent restore point exists.");
                    }
                    else
                    {
                        WriteOutput($"System restore point created in {FormatUtil.Duration(result.DurationMs)}.", isSilent);
                        _logger.LogInfo(nameof(CliRunner), $"Restore point created in {FormatUtil.Duration(result.DurationMs)}.");
                    }
                    return true;
                }

                _logger.LogWarning(nameof(CliRunner), $"Restore point creation failed: {result.ErrorMessage}");

                if (options.IgnoreRestorePointLimit)
                {
                    WriteOutput($"Warning: Could not create restore point: {result.ErrorMessage}", isSilent);
                    WriteOutput("Continuing import (--ignoreRestorePointLimit specified).", isSilent);
                    return true;
                }

                _logger.LogError(nameof(CliRunner), "Cannot proceed with import: Restore point creation failed. Use --ignoreRestorePointLimit to continue anyway, or --noRestorePoint to skip.");
                WriteError($"Error: Could not create restore point: {result.ErrorMessage}", isSilent);
                WriteError("Use --ignoreRestorePointLimit to continue anyway, or --noRestorePoint to skip.", isSilent);
                return false;
            }
            else
            {
                _logger.LogWarning(nameof(CliRunner), $"Cannot create restore point: {check.Reason}");

                if (options.IgnoreRestorePointLimit)
                {
                    WriteOutput($"Warning: Cannot create restore point: {check.Reason}", isSilent);
                    WriteOutput("Continuing import (--ignoreRestorePointLimit specified).", isSilent);
                    return true;
                }

                _logger.LogError(nameof(CliRunner), $"Cannot proceed with import: {check.Reason} Use --ignoreRestorePointLimit to continue anyway, or --noRestorePoint to skip.");
                WriteError($"Error: Cannot create restore point: {check.Reason}", isSilent);
                WriteError("Use --ignoreRestorePointLimit to continue anyway, or --noRestorePoint to skip.", isSilent);
                return false;
            }
        }

        /// <summary>
        /// Tests SIEM connection if activated.
        /// </summary>
        /// <returns>True if test passed or SIEM not activated, false if test failed</returns>
        private bool TestSiemConnection(bool isSilent)
        {
            // Any exception while loading the SIEM configuration or testing the connection counts
            // as a failed test, so RunCore returns 4.
            try
            {
                string siemConfigPath = _config.SiemConfigPath;
                if (!File.Exists(siemConfigPath))
                {
                    return true; // No SIEM config = OK, but logging disabled
                }

                string siemSchemaPath = Path.Combine(_config.SchemaFolder, SchemaConstants.SiemSchema);
                var siemConfigService = new SiemConfigService(siemConfigPath, siemSchemaPath, null, _logger);
                var siemConfig = siemConfigService.LoadConfiguration();

                if (!siemConfig.Connection.Active)
                {
                    _logger.LogInfo(nameof(CliRunner), "SIEM connection not activated");
                    return true; // SIEM not activated = OK
                }

                _logger.LogInfo(nameof(CliRunner), "SIEM active - testing connection...");

                // The connection test runs only when the configuration file exists and marks the
                // connection active. Host, port and protocol are printed to help diagnose a
                // failure.
                if (!new SiemConnectionTester(_logger, siemConfig).TestConnection())
                {
                    _logger.LogError(nameof(CliRunner), $"SIEM connection failed: {siemConfig.Connection.Host}:{siemConfig.Connection.Port}");
                    WriteError("ERROR: SIEM connection test FAILED!", isSilent);
                    WriteError($"SIEM Server: {siemConfig.Connection.Host}:{siemConfig.Connection.Port}", isSilent);
                    WriteError($"Protocol: {siemConfig.Connection.Protocol}", isSilent);
                    WriteError("", isSilent);
                    WriteError("Application cannot start with SIEM enabled but unreachable.", isSilent);
                    WriteError("Please check network connectivity or disable SIEM in siem.xml", isSilent);
                    return false;
                }

                _logger.LogInfo(nameof(CliRunner), "SIEM connection test successful");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(CliRunner), $"SIEM test error: {ex.Message}");
                WriteError($"ERROR: SIEM configuration error: {ex.Message}", isSilent);
                return false;
            }
        }

        /// <summary>
        /// Persists the run report as JSON to the Reports folder (named by mode, computer and run
        /// start time). Failures are logged but never fail the run.
        /// </summary>
        private void SaveRunReport(RunReport report, string manifestFilePath, bool isSilent)
        {
            // Always passes useOverride true, so with --reportPath the run report is written to
            // that exact path instead of a generated name in the report folder.
            try
            {
                string fileName = $"report_{report.Mode.ToLowerInvariant()}_{Environment.MachineName}_{report.StartedUtc:yyyyMMdd_HHmmss}.json";
                string reportPath = ResolveReportPath(_config.ReportFolder, fileName, useOverride: true);
                report.SaveJson(reportPath);
                WriteOutput($"Run report saved: {reportPath}", isSilent);
                _logger.LogInfo(nameof(CliRunner), $"Run report saved: {reportPath}");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(nameof(CliRunner), $"Could not save run report: {ex.Message}");
                // Report save failures are non-critical, don't change exit code
            }
        }

        /// <summary>
        /// The CLI's product version (AssemblyInformationalVersion without the SourceLink
        /// commit hash), so the help and --version output match the GUI footer.
        /// </summary>
        internal static string GetProductVersion()
        {
            // Example: an informational version of the form 'X+Y' returns 'X'. A '+' at position 0
            // is not cut. Without the attribute, the assembly version is used, and 'unknown' if
            // that is missing too.
            Assembly assembly = Assembly.GetExecutingAssembly();
            string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
            {
                int plus = informational.IndexOf('+');
                return plus > 0 ? informational[..plus] : informational;
            }

            return assembly.GetName().Version?.ToString() ?? "unknown";
        }

        // Console output helpers - suppressed when Silent=true
        private static void WriteOutput(string message, bool isSilent)
        {
            if (!isSilent)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Errors go to standard error, so callers can capture them apart from normal output.
        /// Silent mode suppresses both streams, leaving only the exit code and the log.
        /// </summary>
        private static void WriteError(string message, bool isSilent)
        {
            if (!isSilent)
            {
                Console.Error.WriteLine(message);
            }
        }

        /// <summary>
        /// Provisions the machine's audit HMAC key (--provision-audit-key).
        /// </summary>
        private int ExecuteProvisionAuditKey(bool isSilent)
        {
            try
            {
                // A null key means no key could be resolved or created. The run then returns 2 and
                // asks for an elevated rerun.
                byte[]? key = AuditHashCalculator.ResolveOrCreateKey(new MachineSecretStore(_logger), _logger);
                if (key == null)
                {
                    WriteError("Could not provision the audit HMAC key. The audit chain will run unkeyed (forgeable) until a key exists. Run this command elevated.", isSilent);
                    return RETURN_CODE_SYSTEM_ERROR;
                }

                WriteOutput("Audit HMAC key is provisioned.", isSilent);
                return RETURN_CODE_SUCCESS;
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(CliRunner), "Audit key provisioning failed: " + ex.Message);
                WriteError("Audit key provisioning failed: " + ex.Message, isSilent);
                return RETURN_CODE_SYSTEM_ERROR;
            }
        }

        /// <summary>Startup HMAC audit-trail integrity check (the same StartupAuditIntegrityCheck the GUI runs at startup).</summary>
        private void PerformAuditIntegrityCheck(bool isSilent)
        {
            // StartupAuditIntegrityCheck.Run returns true when the trail checks out; the negation
            // sets the flag that Run later reads for escalation. Its messages go through
            // WriteError, so silent mode applies to them.
            _auditTrailViolationsFound = !StartupAuditIntegrityCheck.Run(
                _logger, _config, _dispatcher, nameof(CliRunner), "CLI", RETURN_CODE_AUDIT_ERROR,
                message => WriteError(message, isSilent));
        }

        /// <summary>
        /// Picks a credential source in a fixed priority: command-line user, then the credential
        /// store, then the current session. Only the store path can return null, when nothing is
        /// stored for the share's target name; RunCore then skips the connect.
        /// </summary>
        private UncConnectionInfo? ResolveUncCredentials(CliOptions options, bool isSilent)
        {
            string manifestFilePath = options.ManifestFile!;
            // The share root, not the full manifest path, names the credential target and appears
            // in the log lines.
            string shareRoot = UncConnectionInfo.GetShareRoot(manifestFilePath);

            // Priority 1: --unc-user + --unc-password (explicit CLI credentials)
            if (!string.IsNullOrWhiteSpace(options.UncUser))
            {
                _logger.LogInfo(nameof(CliRunner), $"Using CLI-provided credentials for {shareRoot}.");
                // A missing password is passed as an empty string, so Password is never null for
                // the command-line source.
                return new UncConnectionInfo
                {
                    UncPath = manifestFilePath,
                    Username = options.UncUser,
                    Password = options.UncPassword ?? string.Empty,
                    Source = CredentialSource.CommandLine
                };
            }

            // Priority 2: --unc-credential-store (Windows Credential Manager)
            if (options.UncUseCredentialStore)
            {
                // The target name is built from the same share root that the cmdkey hint below
                // shows.
                string targetName = CredentialManagerHelper.BuildTargetName(shareRoot);
                if (CredentialManagerHelper.ReadCredential(targetName, out string username, out string password))
                {
                    _logger.LogInfo(nameof(CliRunner), $"Using Credential Manager credentials for {shareRoot} (target: {targetName}).");
                    return new UncConnectionInfo
                    {
                        UncPath = manifestFilePath,
                        Username = username,
                        Password = password,
                        Source = CredentialSource.CredentialManager
                    };
                }

                WriteError($"No credentials found in Credential Manager for target '{targetName}'. Use 'cmdkey /add:{shareRoot} /user:<user> /pass:<password>' to store them.", isSilent);
                _logger.LogError(nameof(CliRunner), $"Credential Manager lookup failed for target: {targetName}");
                return null;
            }

            // Priority 3: No explicit credentials — use current session
            _logger.LogInfo(nameof(CliRunner), $"No UNC credentials specified. Using current session for {shareRoot}.");
            // Only the path and the source are set here; no user name or password is supplied.
            return new UncConnectionInfo
            {
                UncPath = manifestFilePath,
                Source = CredentialSource.CurrentSession
            };
        }

        /// <summary>
        /// Matched as case-insensitive substrings of normalised option names in IsSecretOptionName.
        /// MaskSensitiveText's pattern uses the same four words.
        /// </summary>
        private static readonly string[] SecretOptionMarkers = { "password", "passwort", "pwd", "secret" };
        /// <summary>
        /// The union of all option names any mode accepts. Comparison ignores case, so
        /// '--SILENTMODE' is known too. A parameter must appear here before any mode whitelist is
        /// consulted.
        /// </summary>
        private static readonly HashSet<string> AllKnownParameters = new(StringComparer.OrdinalIgnoreCase)
        {
            "--help", "--version", "--export", "--import", "--verify", "--provision-audit-key", "--generateComplianceReport", "--preflight",
            "--manifestFile", "--apps", "--mappingFile", "--silentMode", "--simulate",
            "--noRestorePoint", "--ignoreRestorePointLimit", "--strictAppSchemaValidation",
            "--unc-user", "--unc-password", "--unc-credential-store", "--reportPath", "--reportFrom", "--reportTo", "--userSettingsFile"
        };

        /// <summary>
        /// Maps a removed option to the message shown instead of 'Unknown parameter';
        /// ValidateOptions checks this map first.
        /// </summary>
        private static readonly Dictionary<string, string> RemovedParameters = new(StringComparer.OrdinalIgnoreCase)
        {
            ["--blackListFile"] = "--blackListFile was removed in 1.9.0. Its matching compared whole paths for equality, " +
                                  "so it could not express the subtree exclusions its own documentation showed, and " +
                                  "--simulate never evaluated it — the preview disagreed with the actual import. " +
                                  "Restrict an import with --apps, or select individual items in the GUI."
        };

        /// <summary>
        /// Export accepts no mapping, simulation or restore-point options.
        /// </summary>
        private static readonly HashSet<string> ExportWhitelist = new(StringComparer.OrdinalIgnoreCase)
        {
            "--export", "--manifestFile", "--apps", "--strictAppSchemaValidation", "--preflight",
            "--userSettingsFile", "--silentMode", "--reportPath",
            "--unc-user", "--unc-password", "--unc-credential-store",
            "--help"
        };

        /// <summary>
        /// Only import accepts --mappingFile, --simulate and the two restore-point options.
        /// </summary>
        private static readonly HashSet<string> ImportWhitelist = new(StringComparer.OrdinalIgnoreCase)
        {
            "--import", "--manifestFile", "--apps", "--mappingFile", "--simulate", "--noRestorePoint",
            "--ignoreRestorePointLimit", "--preflight",
            "--userSettingsFile", "--silentMode", "--reportPath",
            "--unc-user", "--unc-password", "--unc-credential-store",
            "--help"
        };

        /// <summary>
        /// Verify accepts neither --preflight nor any import-only option.
        /// </summary>
        private static readonly HashSet<string> VerifyWhitelist = new(StringComparer.OrdinalIgnoreCase)
        {
            "--verify", "--manifestFile", "--apps", "--reportPath",
            "--userSettingsFile", "--silentMode",
            "--unc-user", "--unc-password", "--unc-credential-store",
            "--help"
        };

        /// <summary>
        /// Has no --manifestFile, --reportPath or UNC options, consistent with the compliance
        /// branch of ValidateOptions and RunCore skipping the UNC session for this mode.
        /// </summary>
        private static readonly HashSet<string> ComplianceReportWhitelist = new(StringComparer.OrdinalIgnoreCase)
        {
            "--generateComplianceReport", "--reportFrom", "--reportTo", "--preflight", "--silentMode", "--help"
        };

        /// <summary>
        /// Builds an inclusive date range, creates the report, integrity and compliance services
        /// over the audit folder, and writes the compliance report into the report folder. Any
        /// exception yields exit 2.
        /// </summary>
        internal int ExecuteComplianceReport(CliOptions options, bool isSilent)
        {
            try
            {
                DateTime fromDate;
                DateTime toDate;

                // The dates were already format-checked in ValidateOptions; here they are parsed
                // again, and a blank value falls back to the default.
                if (!string.IsNullOrWhiteSpace(options.ReportFrom) && DateTime.TryParse(options.ReportFrom, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedFrom))
                {
                    fromDate = parsedFrom.Date;
                }
                else
                {
                    // The default from-date is the first day of the previous month at 00:00 UTC.
                    // AddMonths handles the year change, so a January run starts on 1 December of
                    // the prior year.
                    DateTime previousMonth = DateTime.UtcNow.AddMonths(-1);
                    fromDate = new DateTime(previousMonth.Year, previousMonth.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                }

                if (!string.IsNullOrWhiteSpace(options.ReportTo) && DateTime.TryParse(options.ReportTo, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedTo))
                {
                    // Extends the to-date to its last tick, so the whole named day is included: a
                    // given day becomes that day at 23:59:59.9999999.
                    toDate = parsedTo.Date.AddDays(1).AddTicks(-1);
                }
                else
                {
                    // Without --reportTo, the range ends on the last day of fromDate's month at
                    // 23:59:59. For example, --reportFrom on the 15th of a 30-day month covers the
                    // 15th through the 30th.
                    toDate = new DateTime(fromDate.Year, fromDate.Month, DateTime.DaysInMonth(fromDate.Year, fromDate.Month), 23, 59, 59, DateTimeKind.Utc);
                }

                WriteOutput($"Generating compliance report: {fromDate:yyyy-MM-dd} to {toDate:yyyy-MM-dd}", isSilent);

                var reportService = new AuditReportService(_logger, _config.AuditFolder);

                // Create verifier for tamper-detection (ADR-005)
                AuditIntegrityService verifier = AuditVerifierFactory.Create(_logger, _config.AuditFolder);

                // The verifier handed to the compliance service covers the same audit folder the
                // report service reads.
                var complianceService = new ComplianceReportService(_logger, reportService, verifier);

                string outputPath = complianceService.GenerateReport(
                    _config.ReportFolder,
                    fromDate,
                    toDate);

                WriteOutput($"Compliance report created: {outputPath}", isSilent);
                _logger.LogInfo(nameof(CliRunner), $"Compliance report generated: {outputPath}");

                return RETURN_CODE_SUCCESS;
            }
            catch (Exception ex)
            {
                WriteError($"Failed to generate compliance report: {ex.Message}", isSilent);
                _logger.LogError(nameof(CliRunner), $"Compliance report failed: {ex}");
                return RETURN_CODE_SYSTEM_ERROR;
            }
        }
    }
}
