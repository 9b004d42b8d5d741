/*
 * Imports application profiles from an export folder described by a manifest, either for real or
 * as a dry-run simulation. Both public entry points end up in the private ImportApplications. It
 * first loads the call's mappings into the injected mapping service, which is shared state
 * overwritten or cleared on every call. It then validates and reads the manifest, filters entries
 * by requested name, and handles each entry's registry XML and Files folder. Real imports go
 * through the registry and file importers, tally what the manifest listed, build a change report
 * and write audit records; simulations only log and report progress through the private Simulate
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.License;
using AppProfileSafe.Core.Manifest;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Registry;
using AppProfileSafe.Core.FileSystem;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Service for importing application configurations from a manifest.
/// Orchestrates the import process by delegating to specialized services.
/// </summary>
/// <remarks>
/// Design: expects the manifest file path to point at the export's
/// manifest.xml; the export root is derived from <c>Path.GetDirectoryName(manifestFilePath)</c>.
/// Per-entry file/folder and registry operations are delegated to
/// <see cref="IFileImporter"/> and <see cref="IRegistryImporter"/>.
/// </remarks>
public sealed class ImportService : IImportService
{
    /// <summary>
    /// Every registry and file path mapping in this class goes through this instance, so each
    /// import call reloads or clears its mappings before use.
    /// </summary>
    private readonly ILogger _logger;
    private readonly ILicenseValidator _licenseValidator;
    private readonly IManifestReader _manifestReader;
    private readonly IMappingService _mappingService;
    private readonly IRegistryImporter _registryImporter;
    private readonly IFileImporter _fileImporter;
    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Optional; when null, no audit records of any kind are written.
    /// </summary>
    private readonly IAuditLogService? _auditLogService;
    /// <summary>
    /// Directory for the import change CSV; when null or whitespace, no change report is produced
    /// even for a real import.
    /// </summary>
    private readonly string? _auditLogPath;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImportService"/> class.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="licenseValidator">License validator instance.</param>
    /// <param name="manifestReader">Manifest reader.</param>
    /// <param name="mappingService">Mapping service.</param>
    /// <param name="registryImporter">Registry importer.</param>
    /// <param name="fileImporter">File importer.</param>
    /// <param name="appPaths">Application paths provider.</param>
    /// <param name="auditLogService">Audit log service (optional).</param>
    /// <param name="auditLogPath">Audit log directory path (optional).</param>
    public ImportService(
        ILogger logger,
        ILicenseValidator licenseValidator,
        IManifestReader manifestReader,
        IMappingService mappingService,
        IRegistryImporter registryImporter,
        IFileImporter fileImporter,
        IAppPaths appPaths,
        IAuditLogService? auditLogService = null,
        string? auditLogPath = null)
    {
        // Each required dependency is checked here, so the rest of the class uses them without
        // null checks; only the audit service and audit path may be null.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _licenseValidator = licenseValidator ?? throw new ArgumentNullException(nameof(licenseValidator));
        _manifestReader = manifestReader ?? throw new ArgumentNullException(nameof(manifestReader));
        _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
        _registryImporter = registryImporter ?? throw new ArgumentNullException(nameof(registryImporter));
        _fileImporter = fileImporter ?? throw new ArgumentNullException(nameof(fileImporter));
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
        _auditLogService = auditLogService;
        _auditLogPath = auditLogPath;
    }

    /// <inheritdoc />
    public bool AreMappingsLoaded() => _mappingService.MappingsLoaded;

    /// <inheritdoc />
    public void ImportApplications(ImportOptions options)
    {
        // Unpacks the options so the private overload can be driven by plain arguments.
        ImportApplications(
            options.ManifestFilePath,
            options.AppNamesToImport,
            options.MappingService,
            options.ProgressCallback,
            options.IsSimulation,
            options.DryRunFilter);
    }

    /// <summary>
    /// Runs one import or simulation end to end. Argument and missing-manifest problems throw.
    /// Per-entry failures are logged, set importHasErrors and let the loop continue, so one broken
    /// application does not stop the others.
    /// </summary>
    private void ImportApplications(
        string manifestFilePath,
        IEnumerable<string>? appNamesToImport,
        IMappingService? mappingService,
        IProgressCallback? progressCallback,
        bool isSimulation,
        HashSet<(string App, string Type, string Path)>? dryRunFilter)
    {
        // After this line the callback is never null in this method, so the cancellation token and
        // importer calls need no null checks.
        progressCallback ??= NullProgressCallback.Instance;

        // A mapping service passed in the options has its mappings copied into the injected
        // service, because every later lookup uses _mappingService. Passing the injected instance
        // itself needs no copy.
        if (mappingService is not null && !ReferenceEquals(mappingService, _mappingService))
        {
            _mappingService.SetRegistryMappings(mappingService.RegistryMappings);
            _mappingService.SetFileMappings(mappingService.FileMappings);
        }
        else if (mappingService is null)
        {
            // With no mapping service given, both mapping sets are emptied so mappings loaded by
            // an earlier call do not apply to this one. This happens before the path check, so
            // even a call with a blank path clears them.
            _mappingService.RegistryMappings.Clear();
            _mappingService.FileMappings.Clear();
        }

        // This runs before the stopwatch and the ImportStarted audit entry, so a blank path throws
        // without leaving any audit record.
        if (string.IsNullOrWhiteSpace(manifestFilePath))
        {
            throw new ArgumentException("Manifest file path is required.", nameof(manifestFilePath));
        }

        var sw = Stopwatch.StartNew();
        var appNamesList = appNamesToImport?.ToList() ?? new List<string>();
        // The audit target joins the requested names, e.g. ["Foo", "Bar"] gives "Foo, Bar"; no
        // names gives "All".
        var auditTarget = appNamesList.Any() ? string.Join(", ", appNamesList) : "All";

        // Audit entries are only written for real imports; a simulation leaves no audit trail.
        if (!isSimulation)
        {
            // ImportStarted is written before any validation, so every later failure path can pair
            // it with an ImportFailed or ImportCompleted entry.
            _auditLogService?.LogAudit(
                action: AuditAction.ImportStarted,
                target: auditTarget,
                success: true,
                details: $"Import from: {manifestFilePath}");
        }

        // Any exception escaping the body, including cancellation from the entry loop, reaches the
        // outer catch. There it is logged and audited as ImportFailed for real imports, then
        // rethrown. The early return for no matching entries does not pass through that catch.
        try
        {
            if (isSimulation)
            {
                _logger.LogInfo("ImportService", "*** SIMULATION MODE - No actual changes will be made ***");
            }

            // A missing manifest gets its ImportFailed audit entry from the outer catch.
            if (!File.Exists(manifestFilePath))
            {
                _logger.LogError("ImportService", $"Manifest file not found: {manifestFilePath}");
                throw new FileNotFoundException("Manifest.xml not found.", manifestFilePath);
            }

            // GetFullPath lets a relative path work: "manifest.xml" with current directory
            // C:\Exports yields C:\Exports. GetDirectoryName returns null for a root path, which
            // the check below rejects.
            string? exportRoot = Path.GetDirectoryName(Path.GetFullPath(manifestFilePath));
            if (string.IsNullOrWhiteSpace(exportRoot))
            {
                _logger.LogError("ImportService", "Cannot determine export root directory.");
                throw new InvalidOperationException("Cannot determine export root directory.");
            }

            ManifestModel manifest;
            // Schema validation and reading share one handler, so a schema error or a read error
            // both surface as InvalidOperationException with the original as inner exception.
            try
            {
                // The v1.1.0 schema is tried first; the unversioned AppProfileSafe.Manifest.xsd is the fallback.
                XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                    _appPaths.SchemaFolder,
                    manifestFilePath,
                    SchemaConstants.ManifestSchema,
                    SchemaConstants.ManifestSchemaLegacy);
                manifest = _manifestReader.ReadManifest(manifestFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogError("ImportService", $"Failed to load manifest: {ex.Message}");
                throw new InvalidOperationException($"Failed to load manifest: {ex.Message}", ex);
            }

            // A missing Metadata element or DataFolderName falls back to "APS", e.g. export root
            // C:\Exports gives C:\Exports\APS as the parent of the per-application folders.
            string? dataFolderName = manifest.Metadata?.DataFolderName ?? "APS";
            string baseExportFolder = Path.Combine(exportRoot, dataFolderName);

            _logger.LogInfo("ImportService", $"Using data folder: {dataFolderName}");

            // Without a name filter every manifest entry is processed, and an empty manifest
            // simply runs through to an ImportCompleted record with zero counts.
            var entriesToProcess = manifest.Entries;

            if (appNamesToImport is not null && appNamesToImport.Any())
            {
                // Matching is case-insensitive, so a request for "notepad" selects an entry named
                // "Notepad"; duplicate requested names collapse to one selection.
                var requestedNames = new HashSet<string>(appNamesToImport, StringComparer.OrdinalIgnoreCase);
                entriesToProcess = manifest.Entries
                    .Where(e => requestedNames.Contains(e.EntryName))
                    .ToList();

                // Each requested name missing from the manifest is warned about; the loop walks
                // the original sequence, so a name requested twice warns twice.
                var foundNames = new HashSet<string>(entriesToProcess.Select(e => e.EntryName), StringComparer.OrdinalIgnoreCase);
                foreach (var name in appNamesToImport)
                {
                    if (!foundNames.Contains(name))
                    {
                        _logger.LogWarning("ImportService", $"Application '{name}' not found in manifest.");
                    }
                }

                // Only reachable when a filter was given and nothing matched. It is recorded as
                // ImportFailed but returns normally instead of throwing.
                if (entriesToProcess.Count == 0)
                {
                    _logger.LogWarning("ImportService", "No matching applications found in manifest.");
                    if (!isSimulation)
                    {
                        _auditLogService?.LogAudit(
                            action: AuditAction.ImportFailed,
                            target: auditTarget,
                            success: false,
                            details: "No matching applications found in manifest",
                            durationMs: sw.ElapsedMilliseconds,
                            errorMessage: "No matching applications found in manifest");
                    }
                    return;
                }
            }

            string importType = isSimulation ? "SIMULATION" : "IMPORT";
            _logger.LogInfo("ImportService", $"{importType}: Processing {entriesToProcess.Count} applications from {baseExportFolder}");

            // The collector exists only for real imports; simulations pass null to the importers
            // and produce no change report.
            ImportChangeCollector? changeCollector = null;
            if (!isSimulation)
            {
                changeCollector = new ImportChangeCollector();
                changeCollector.SetManifestFilePath(manifestFilePath);
            }

            // These counters and lists are filled only in the real-import branches and feed the
            // final audit record.
            var auditDetails = new AuditDetailedInfo();
            int foldersWritten = 0;
            int filesWritten = 0;
            long totalBytesWritten = 0;
            int regKeysWritten = 0;
            int regValuesWritten = 0;
            bool importHasErrors = false;

            // The token comes from the progress callback and is checked once per entry, outside
            // the per-entry try. A cancellation therefore escapes the loop rather than being
            // logged as an entry error.
            var ct = progressCallback.CancellationToken;
            foreach (var entry in entriesToProcess)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Each entry's data lives in <data folder>\<EntryName>; a missing folder is
                    // only a warning and does not mark the import as having errors.
                    string appSpecificFolder = Path.Combine(baseExportFolder, entry.EntryName);
                    if (!Directory.Exists(appSpecificFolder))
                    {
                        _logger.LogWarning("ImportService", $"Application directory not found: {appSpecificFolder}");
                        continue;
                    }

                    string registryDir = Path.Combine(appSpecificFolder, "Registry");
                    // The registry export is expected at <entry folder>\Registry\<EntryName>.xml.
                    string registryXmlPath = Path.Combine(registryDir, entry.EntryName + ".xml");
                    // Both the file and the manifest's RegistryAvailable flag are required; a file
                    // present for an entry flagged unavailable is ignored.
                    if (File.Exists(registryXmlPath) && entry.RegistryAvailable)
                    {
                        try
                        {
                            // The simulation validates the registry XML against the schema before
                            // loading it, so a schema error is reported in a dry run; the real
                            // branch loads the file directly.
                            if (isSimulation)
                            {
                                // First available Registry schema wins.
                                XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                                    _appPaths.SchemaFolder,
                                    registryXmlPath,
                                    SchemaConstants.RegistrySchema,
                                    SchemaConstants.RegistrySchemaLegacy);
                                XDocument regDoc = SafeXmlLoader.Load(registryXmlPath);
                                SimulateRegistryImport(entry.EntryName, regDoc, progressCallback);
                            }
                            else
                            {
                                // The document is loaded here and reused below, so the audit tally
                                // reads the same XML the importer received.
                                XDocument regDoc = SafeXmlLoader.Load(registryXmlPath);
                                _registryImporter.ImportRegistry(entry.EntryName, regDoc,
                                    progressCallback, isSimulation, changeCollector, dryRunFilter);

                                // Collect registry details for audit
                                var rootNs = regDoc.Root?.Name.Namespace ?? XNamespace.None;
                                // The namespace is taken from the document root and Descendants
                                // reaches SubKey elements at any depth. Each SubKey with a
                                // non-empty KeyPath counts as one key, and its direct Value
                                // children count as values. The tally reflects the XML contents
                                // once ImportRegistry returns without throwing.
                                foreach (var keyPathItem in regDoc.Descendants(rootNs + "SubKey"))
                                {
                                    string? keyPath = keyPathItem.Element(rootNs + "KeyPath")?.Value;
                                    if (!string.IsNullOrEmpty(keyPath))
                                    {
                                        // Apply registry path mapping
                                        string mappedKeyPath = _mappingService.ApplyRegistryMappings(keyPath);
                                        // Keys are recorded after mapping so the audit shows the
                                        // target location, not the exported one.
                                        auditDetails.RegistryKeys.Add(mappedKeyPath);
                                        regKeysWritten++;

                                        // Collect values with their data
                                        foreach (var valueItem in keyPathItem.Elements(rootNs + "Value"))
                                        {
                                            string valueName = valueItem.Element(rootNs + "ValueName")?.Value ?? "";
                                            string valueData = RegistryDisplayHelper.ExtractRegistryValue(valueItem, rootNs);
                                            // Example: mapped key HKCU\Software\App with value
                                            // Theme holding Dark is recorded as
                                            // "HKCU\Software\App\Theme (Dark)"; a default value
                                            // with empty name gives "HKCU\Software\App\ (Dark)".
                                            auditDetails.RegistryValues.Add($"{mappedKeyPath}\\{valueName} ({valueData})");
                                            regValuesWritten++;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exReg)
                        {
                            _logger.LogError("ImportService",
                                $"Registry {(isSimulation ? "simulation" : "import")} failed for '{entry.EntryName}': {exReg.Message}");
                            // A registry failure marks the import as failed, but the file restore
                            // for the same entry still runs below.
                            importHasErrors = true;
                        }
                    }

                    string filesDir = Path.Combine(appSpecificFolder, "Files");
                    // Files are handled only when the entry's Files folder exists and the manifest
                    // lists at least one item.
                    if (Directory.Exists(filesDir) && entry.Files.Count > 0)
                    {
                        try
                        {
                            if (isSimulation)
                            {
                                // A nonzero return means the simulation predicts items the real
                                // import would refuse, so the dry run is also reported as having
                                // errors.
                                int fileFailCount = SimulateFileImport(entry.EntryName, entry.Files, filesDir, progressCallback);
                                if (fileFailCount > 0)
                                    importHasErrors = true;
                            }
                            else
                            {
                                _fileImporter.RestoreFiles(
                                    entry.EntryName,
                                    entry.Files,
                                    filesDir,
                                    progressCallback,
                                    isSimulation,
                                    changeCollector,
                                    dryRunFilter);

                                // Collect file/folder details for audit
                                foreach (var item in entry.Files)
                                {
                                    // Every manifest item is counted in the audit after
                                    // RestoreFiles returns. Bytes are summed only for file items
                                    // whose exported copy exists, measured from that copy rather
                                    // than the restored target.
                                    string sourcePath = PathGuard.SafeCombine(filesDir, item.SafePath ?? string.Empty);
                                    // Environment variables are expanded before mapping, e.g.
                                    // %APPDATA%\App becomes the current user's roaming AppData
                                    // path followed by \App, and that result is what file mappings
                                    // are matched against.
                                    string originPath = Environment.ExpandEnvironmentVariables(item.OriginPath ?? "");
                                    string mappedPath = _mappingService.ApplyFileMappings(originPath);

                                    if (item.ItemType == FileSystemItemType.Folder)
                                    {
                                        auditDetails.FolderPaths.Add(mappedPath);
                                        foldersWritten++;
                                    }
                                    else
                                    {
                                        auditDetails.FilePaths.Add(mappedPath);
                                        filesWritten++;
                                    }

                                    if (item.ItemType == FileSystemItemType.File && File.Exists(sourcePath))
                                        totalBytesWritten += new FileInfo(sourcePath).Length;
                                }
                            }
                        }
                        catch (Exception exFile)
                        {
                            _logger.LogError("ImportService",
                                $"File {(isSimulation ? "simulation" : "import")} failed for '{entry.EntryName}': {exFile.Message}");
                            importHasErrors = true;
                        }
                    }
                }
                catch (Exception exOuter)
                {
                    // Catches failures outside the registry and file sections, such as path
                    // building for the entry, so the remaining entries still run.
                    _logger.LogError("ImportService",
                        $"{importType} failed for '{entry.EntryName}': {exOuter.Message}");
                    importHasErrors = true;
                }
            }

            // Stopped before the audit call so durationMs covers the whole run, including the
            // per-entry loop.
            sw.Stop();
            _logger.LogInfo("ImportService",
                $"{importType} completed{(importHasErrors ? " with errors" : "")}. Processed {entriesToProcess.Count} applications.");

            if (!isSimulation)
            {
                string? diffCsvFileName = null;
                string? diffCsvHash = null;
                // The change report is only attempted for real imports with an audit directory
                // configured.
                if (changeCollector is not null && !string.IsNullOrWhiteSpace(_auditLogPath))
                {
                    try
                    {
                        var report = changeCollector.BuildReport();
                        diffCsvFileName = DiffCsvWriter.GenerateFileName(DiffReportKind.Import);
                        string diffCsvPath = Path.Combine(_auditLogPath, diffCsvFileName);
                        // The hash is kept for the audit details only when Write reports success.
                        if (DiffCsvWriter.Write(report, diffCsvPath, true))
                        {
                            diffCsvHash = report.CsvHash;
                            _logger.LogInfo("ImportService", $"Import change report written: {diffCsvFileName} ({report.TotalCount} items)");
                        }
                        else
                        {
                            // When Write returns false, the file name is cleared so the audit
                            // details do not name a report that was not written.
                            diffCsvFileName = null;
                            _logger.LogError("ImportService", "SECURITY: skipped the import change report — its ACL-restricted write failed and writing it unprotected would expose imported registry values to every local user.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while building or writing the report is only a warning; it
                        // does not change the import's success status.
                        _logger.LogWarning("ImportService", $"Failed to write import change report: {ex.Message}");
                    }
                }

                var action = importHasErrors ? AuditAction.ImportFailed : AuditAction.ImportCompleted;
                // Success depends only on importHasErrors; skipped entries with missing folders
                // still count in "Imported N applications". Example details: "Imported 3
                // applications (with errors) | DiffCSV=<name> | DiffHash=<hash>".
                _auditLogService?.LogAudit(
                    action: action,
                    target: auditTarget,
                    success: !importHasErrors,
                    details: $"Imported {entriesToProcess.Count} applications{(importHasErrors ? " (with errors)" : "")}" +
                             (diffCsvFileName is not null ? $" | DiffCSV={diffCsvFileName}" : string.Empty) +
                             (diffCsvHash is not null ? $" | DiffHash={diffCsvHash}" : string.Empty),
                    durationMs: sw.ElapsedMilliseconds,
                    folderCount: foldersWritten,
                    fileCount: filesWritten,
                    dataSize: totalBytesWritten,
                    registryKeyCount: regKeysWritten,
                    registryValueCount: regValuesWritten,
                    detailedInfo: auditDetails);
            }
        }
        catch (Exception ex)
        {
            // Stopped again here because an exception may arrive before the normal stop; the audit
            // duration then covers the time until the failure.
            sw.Stop();
            _logger.LogError("ImportService", (isSimulation ? "Simulation" : "Import") + $" failed: {ex.Message}");

            if (!isSimulation)
            {
                _auditLogService?.LogAudit(
                    action: AuditAction.ImportFailed,
                    target: auditTarget,
                    success: false,
                    details: "Import failed",
                    durationMs: sw.ElapsedMilliseconds,
                    errorMessage: ex.Message);
            }

            // A bare throw keeps the original exception and stack trace for the caller after it
            // has been audited.
            throw;
        }
    }

    /// <summary>
    /// Simulates registry import operation without making any actual changes.
    /// Reads registry XML file and logs what would be imported.
    /// </summary>
    /// <param name="appName">Application name for logging.</param>
    /// <param name="regDoc">Registry export document.</param>
    /// <param name="progressCallback">Progress callback for UI updates.</param>
    private void SimulateRegistryImport(string appName, XDocument regDoc, IProgressCallback? progressCallback)
    {
        // The namespace is fixed here, unlike the real-import tally, which reads it from the
        // document root; elements in any other namespace match nothing and the simulation reports
        // zero keys and values.
        const string ns = "urn:appprofilesafe:registry:v1";
        XNamespace regNs = XNamespace.Get(ns);

        XElement? root = regDoc.Root;
        if (root is null)
        {
            // An empty document yields no log line and no progress.
            return;
        }

        int keysProcessed = 0;
        int valuesProcessed = 0;

        // Keys are counted from the SubKey elements under each top-level KeyPathItem; the
        // KeyPathItem itself is not counted.
        foreach (var keyPathItem in root.Elements(regNs + "KeyPathItem"))
        {
            keysProcessed += SimulateRegistryKeyImportRecursive(regNs, appName, keyPathItem, progressCallback);
        }

        // Top-level ValueItem elements are counted even when their key path fails to normalize
        // below, so the summary count can exceed the values reported.
        foreach (var valueItem in root.Elements(regNs + "ValueItem"))
        {
            valuesProcessed++;
            string keyPath = valueItem.Element(regNs + "KeyPath")?.Value ?? "Unknown";
            string valueName = valueItem.Element(regNs + "ValueName")?.Value ?? "Unknown";

            // A value whose key path normalizes to null or whitespace is skipped without a warning
            // or progress report.
            string? normalizedKeyPath = RegistryImporter.NormalizeRegistryPath(keyPath);
            if (!string.IsNullOrWhiteSpace(normalizedKeyPath))
            {
                // Apply registry mapping to the full value path for simulation
                string valueFullPath = normalizedKeyPath + "\\" + valueName;
                // Mapping is applied to the full value path so a mapping can move the key and
                // rename the value at once. Example: HKCU\Software\Old\Theme mapped to
                // HKCU\Software\New\Theme splits back into key HKCU\Software\New and value Theme.
                string mappedValuePath = _mappingService.ApplyRegistryMappings(valueFullPath);
                // Split back into key path and value name
                int lastBackslash = mappedValuePath.LastIndexOf('\\');
                // A mapped path with no backslash after its first character cannot be split into
                // key and value, so nothing is reported for it.
                if (lastBackslash > 0)
                {
                    string mappedKeyPath = mappedValuePath.Substring(0, lastBackslash);
                    string mappedValueName = mappedValuePath.Substring(lastBackslash + 1);

                    _logger.LogInfo("ImportService", $"[SIMULATION] Would create registry value: {mappedKeyPath}\\{mappedValueName}");

                    if (progressCallback is not null)
                    {
                        // The source side shows the unnormalized path from the XML, while the
                        // destination shows the mapped result.
                        progressCallback.ReportDetailedProgress(appName, "Value", keyPath + "\\" + valueName, mappedKeyPath + "\\" + mappedValueName, "simulated");
                    }
                }
            }
        }

        _logger.LogInfo("ImportService", $"[SIMULATION] {appName}: Would import {keysProcessed} registry keys and {valuesProcessed} registry values");
    }

    /// <summary>
    /// Recursively simulates registry key import, logging each key that would be created.
    /// Keys are automatically created when values are imported.
    /// </summary>
    /// <param name="regNs">Registry namespace for XML parsing.</param>
    /// <param name="appName">Application name for logging.</param>
    /// <param name="parentEl">Element whose SubKey children are processed (a KeyPathItem or a SubKey).</param>
    /// <param name="progressCallback">Progress callback for UI updates.</param>
    /// <returns>Total number of keys that would be processed.</returns>
    private int SimulateRegistryKeyImportRecursive(XNamespace regNs, string appName, XElement parentEl, IProgressCallback? progressCallback)
    {
        // Counts every SubKey under parentEl, including nested ones through recursion, and reports
        // each key and each of its direct values through the callback.
        int keysProcessed = 0;

        foreach (var subKey in parentEl.Elements(regNs + "SubKey"))
        {
            keysProcessed++;

            string keyPath = subKey.Element(regNs + "KeyPath")?.Value ?? "Unknown";
            // An unnormalizable path becomes an empty string before mapping. The key is still
            // counted and reported, while its values are reported as errors below.
            string normalizedKeyPath = RegistryImporter.NormalizeRegistryPath(keyPath);
            string mappedKeyPath = _mappingService.ApplyRegistryMappings(normalizedKeyPath ?? string.Empty);

            _logger.LogInfo("ImportService", $"[SIMULATION] Would create registry key: {mappedKeyPath}");

            if (progressCallback is not null)
            {
                progressCallback.ReportDetailedProgress(appName, "Key", keyPath, mappedKeyPath, "simulated");
            }

            // The key path is normalized and mapped again for each value, with the same result as
            // above. The value name is passed through the registry mappings on its own, separately
            // from the key path.
            foreach (XElement valueItem in subKey.Elements(regNs + "Value"))
            {
                string valueName = valueItem.Element(regNs + "ValueName")?.Value ?? "Unknown";
                string mappedValueName = _mappingService.ApplyRegistryMappings(valueName);
                normalizedKeyPath = RegistryImporter.NormalizeRegistryPath(keyPath);
                mappedKeyPath = _mappingService.ApplyRegistryMappings(normalizedKeyPath ?? string.Empty);

                // Each value under an invalid key gets its own "error (normalization)" progress
                // line with an empty destination, and no "would create" log.
                if (string.IsNullOrWhiteSpace(normalizedKeyPath))
                {
                    _logger.LogWarning("ImportService", $"[SIMULATION] Invalid registry key path: '{keyPath}'.");

                    if (progressCallback is not null)
                    {
                        progressCallback.ReportDetailedProgress(appName, "Value", $"{keyPath}\\{valueName}", "", "error (normalization)");
                    }
                    continue;
                }

                _logger.LogInfo("ImportService", $"[SIMULATION] Would create registry value: {mappedKeyPath}\\{mappedValueName}");

                if (progressCallback is not null)
                {
                    progressCallback.ReportDetailedProgress(appName, "Value", $"{keyPath}\\{valueName}", $"{mappedKeyPath}\\{mappedValueName}", "simulated");
                }
            }

            // Recursion adds the nested keys' count, so a key with two child keys, each with one
            // child, contributes 1 + 2 + 2 = 5.
            if (subKey.Elements(regNs + "SubKey").Count() > 0)
            {
                keysProcessed += SimulateRegistryKeyImportRecursive(regNs, appName, subKey, progressCallback);
            }
        }

        return keysProcessed;
    }

    /// <summary>
    /// Simulates file and folder import operations without making any actual changes.
    /// Logs what would be copied/moved without actually moving files or creating directories.
    /// </summary>
    /// <param name="appName">Application name for logging.</param>
    /// <param name="files">List of file/folder entries to simulate import.</param>
    /// <param name="filesDir">Source directory containing files to import.</param>
    /// <param name="progressCallback">Progress callback for UI updates.</param>
    private int SimulateFileImport(string appName, List<FileOrFolderEntry> files, string filesDir, IProgressCallback? progressCallback)
    {
        // Counts only integrity-check failures; missing source files are warned about but not
        // counted, so they do not flag the simulation as having errors.
        int integrityFailures = 0;

        foreach (var item in files)
        {
            // The exported copy is located under the Files folder through PathGuard.SafeCombine
            // with the item's SafePath. The target is the origin path after environment expansion
            // and file mapping, matching how the real-import audit computes it.
            string sourcePath = PathGuard.SafeCombine(filesDir, item.SafePath);
            string originPath = Environment.ExpandEnvironmentVariables(item.OriginPath ?? string.Empty);
            string mappedTargetPath = _mappingService.ApplyFileMappings(originPath);
            string itemType = item.ItemType == FileSystemItemType.Folder ? "Folder" : "File";
            // The ACL flag only changes message text; no ACL is read or applied in simulation.
            bool hasAcl = !string.IsNullOrEmpty(item.Sddl);

            _logger.LogInfo("ImportService", $"[SIMULATION] Would copy {itemType}: {sourcePath} → {mappedTargetPath}" + (hasAcl ? " (with ACL)" : ""));

            if (item.ItemType == FileSystemItemType.Folder)
            {
                // A missing source folder gives a warning and no progress line, so the UI shows
                // nothing for that item.
                if (!Directory.Exists(sourcePath))
                {
                    _logger.LogWarning("ImportService", $"[SIMULATION] Source folder not found: {sourcePath}");
                }
                else if (progressCallback is not null)
                {
                    progressCallback.ReportDetailedProgress(appName, "Folder", sourcePath, mappedTargetPath, hasAcl ? "simulated (with ACL)" : "simulated");
                }
            }
            else
            {
                if (!File.Exists(sourcePath))
                {
                    _logger.LogWarning("ImportService", $"[SIMULATION] Source file not found: {sourcePath}");
                }
                else
                {
                    // Predict the integrity refusal the real import would make, so a
                    // dry run does not promise files the real import will skip.
                    if (!string.IsNullOrWhiteSpace(item.Sha256))
                    {
                        // Hashing happens only when the manifest carries a SHA-256. A read failure
                        // or mismatch counts as a failure and skips the "simulated" report for
                        // that file.
                        string actualHash;
                        try
                        {
                            actualHash = HashUtil.ComputeFileHash(sourcePath);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError("ImportService", $"[SIMULATION] Integrity check failed for '{sourcePath}': {ex.Message}");
                            if (progressCallback is not null)
                                progressCallback.ReportDetailedProgress(appName, "File", sourcePath, mappedTargetPath, "skipped (integrity unreadable)");
                            integrityFailures++;
                            continue;
                        }

                        // The comparison ignores case, so the same digest in upper- or lower-case
                        // hex still matches.
                        if (!string.Equals(actualHash, item.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogError("ImportService", $"[SIMULATION] Integrity mismatch — the real import would refuse this item. " +
                                $"Source='{sourcePath}', ManifestSha256='{item.Sha256}', ActualSha256='{actualHash}'.");
                            if (progressCallback is not null)
                                progressCallback.ReportDetailedProgress(appName, "File", sourcePath, mappedTargetPath, "skipped (integrity mismatch)");
                            integrityFailures++;
                            continue;
                        }
                    }

                    if (progressCallback is not null)
                    {
                        progressCallback.ReportDetailedProgress(appName, "File", sourcePath, mappedTargetPath, hasAcl ? "simulated (with ACL)" : "simulated");
                    }
                }
            }
        }

        // The total is files.Count, which includes items skipped for missing sources or failed
        // integrity checks.
        _logger.LogInfo("ImportService", $"[SIMULATION] {appName}: Would import {files.Count} file/folder items");
        if (integrityFailures > 0)
            _logger.LogWarning("ImportService", $"[SIMULATION] {appName}: {integrityFailures} item(s) would be REFUSED by the integrity check.");
        return integrityFailures;
    }

    /// <inheritdoc />
    public Task ImportApplicationsAsync(
        ImportOptions options,
        CancellationToken cancellationToken = default)
    {
        // The synchronous import runs on the thread pool. A token already cancelled before start
        // yields a cancelled task without running the import. Once running, cancellation is only
        // observed through the progress callback's token, not this parameter.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            ImportApplications(options);
        }, cancellationToken);
    }
}
