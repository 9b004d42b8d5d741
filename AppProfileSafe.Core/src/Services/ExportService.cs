/*
 * Runs a whole export. For each requested application it loads the definition, writes registry XML
 * through the registry exporter and copies files through the file exporter, while collecting
 * paths, counts and data size for the audit log. The manifest is written only after every
 * application has finished. Export is the shared body of the sync and async entry points, which
 * differ only in the outer cancellation token and Task.Run. FailedRegistryExports is instance
 * state that Export resets at the start of each run and ExportRegistry fills, for callers to read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Definition;
using AppProfileSafe.Core.FileSystem;
using AppProfileSafe.Core.Manifest;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Registry;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Exports application definitions into a backup: for manifest "&lt;root&gt;\&lt;name&gt;.xml" each
/// application goes to "&lt;root&gt;\&lt;name&gt;\&lt;Entry&gt;\Registry\&lt;Entry&gt;.xml" and
/// "...\&lt;Entry&gt;\Files", then the manifest is written, which is the layout ImportService,
/// DryRunService and BackupVerifier read.
/// </summary>
public sealed class ExportService : IExportService
{
    private readonly ILogger _logger;
    private readonly IAppPaths _appPaths;
    private readonly IDefinitionLoader _definitionLoader;
    private readonly IRegistryExporter _registryExporter;
    private readonly IFileExporter _fileExporter;
    private readonly IManifestBuilder _manifestBuilder;
    /// <summary>
    /// Optional, and every audit call goes through ?., so exports run without an audit log.
    /// </summary>
    private readonly IAuditLogService? _auditLogService;

    public ExportService(
        ILogger logger,
        IAppPaths appPaths,
        IDefinitionLoader definitionLoader,
        IRegistryExporter registryExporter,
        IFileExporter fileExporter,
        IManifestBuilder manifestBuilder,
        IAuditLogService? auditLogService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
        _definitionLoader = definitionLoader ?? throw new ArgumentNullException(nameof(definitionLoader));
        _registryExporter = registryExporter ?? throw new ArgumentNullException(nameof(registryExporter));
        _fileExporter = fileExporter ?? throw new ArgumentNullException(nameof(fileExporter));
        _manifestBuilder = manifestBuilder ?? throw new ArgumentNullException(nameof(manifestBuilder));
        _auditLogService = auditLogService;
    }

    /// <inheritdoc />
    public List<string> FailedRegistryExports { get; private set; } = new();

    /// <summary>
    /// Returns false when the export did not complete: an application could not be exported
    /// (e.g. its definition is missing or invalid) or the manifest could not be written; no
    /// manifest is written then. Items that could not be copied and failed registry exports still
    /// complete the export (audited as ExportCompletedWithErrors). Cancellation through the
    /// callback's token throws OperationCanceledException.
    /// </summary>
    public bool ExportApplications(IEnumerable<string> appNames, string manifestFilePath, IProgressCallback progressCallback)
        => Export(appNames, manifestFilePath, progressCallback ?? NullProgressCallback.Instance, CancellationToken.None);

    /// <inheritdoc />
    public Task<bool> ExportApplicationsAsync(IEnumerable<string> appNames, string manifestFilePath, IProgressCallback progressCallback, CancellationToken cancellationToken = default)
        => Task.Run(() => Export(appNames, manifestFilePath, progressCallback ?? NullProgressCallback.Instance, cancellationToken), cancellationToken);

    /// <summary>
    /// Both entry points pass a non-null callback, so its members are used here without null
    /// checks.
    /// </summary>
    private bool Export(IEnumerable<string> appNames, string manifestFilePath, IProgressCallback progressCallback, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(manifestFilePath))
            throw new ArgumentException("Manifest file path is required.", nameof(manifestFilePath));

        // The list is replaced rather than cleared, so a list a caller kept from an earlier run
        // keeps its contents.
        FailedRegistryExports = new List<string>();
        // A null name list becomes empty; blank names are dropped and the others trimmed. With no
        // names left the loop is skipped, but the manifest builder is still called.
        var apps = (appNames ?? Enumerable.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).ToList();
        string target = string.Join(", ", apps);
        // For C:\Backups\Nightly.xml, backupRoot is C:\Backups, dataFolderName is Nightly and
        // dataRoot is C:\Backups\Nightly.
        string backupRoot = Path.GetDirectoryName(Path.GetFullPath(manifestFilePath))!;
        string dataFolderName = Path.GetFileNameWithoutExtension(manifestFilePath);
        string dataRoot = Path.Combine(backupRoot, dataFolderName);

        // The linked token carries both the caller's token and the callback's token into every
        // check below, and the using disposes it when Export returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, progressCallback.CancellationToken);
        CancellationToken ct = linked.Token;
        var sw = Stopwatch.StartNew();
        _auditLogService?.LogAudit(AuditAction.ExportStarted, target, true, $"Export to: {manifestFilePath}");
        _logger.LogInfo(nameof(ExportService), $"EXPORT: {apps.Count} application(s) to {dataRoot}");

        var results = new List<AppBackupResult>();
        var details = new AuditDetailedInfo();
        int failedItems = 0;
        long dataSize = 0;
        // Set only while an application is being exported, so an error message names it. It is
        // reset after each application, so a later failure such as writing the manifest is not
        // blamed on the last one.
        string? currentApp = null;
        try
        {
            for (int i = 0; i < apps.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                currentApp = apps[i];
                // Progress counts the applications already done, e.g. 0 of 3 before the first. It
                // is set to full only after the manifest is written.
                progressCallback.SetProgress(i, apps.Count);
                progressCallback.AddActivity($"Exporting {currentApp} ({i + 1}/{apps.Count})...", "Running");

                // Any exception from loading the definition, or from any later step for this
                // application, ends the whole export in the catch below, and no manifest is
                // written.
                var definition = _definitionLoader.LoadDefinition(currentApp);
                string entryFolder = Path.Combine(dataRoot, definition.EntryName);
                var result = new AppBackupResult { EntryName = definition.EntryName };

                // Registry export runs only when the definition names keys or values, so
                // RegistryExported is left unset for file-only applications.
                if (definition.RegistryKeyPaths.Count > 0 || definition.RegistryValuePaths.Count > 0)
                {
                    result.RegistryExported = ExportRegistry(definition, entryFolder, progressCallback, details);
                }

                ct.ThrowIfCancellationRequested();
                // Items the file exporter could not copy come back as a count, not as an
                // exception, and only add to failedItems.
                result.FileItems.AddRange(_fileExporter.ExportFiles(
                    definition, Path.Combine(entryFolder, "Files"), out int failedCount, progressCallback));
                failedItems += failedCount;

                foreach (var item in result.FileItems)
                {
                    if (item.ItemType == FileSystemItemType.Folder)
                    {
                        details.FolderPaths.Add(item.OriginPath);
                    }
                    else
                    {
                        details.FilePaths.Add(item.OriginPath);
                        // Data size counts only copies that actually exist under Files at their
                        // SafePath; folders add nothing.
                        var copy = new FileInfo(Path.Combine(entryFolder, "Files", item.SafePath));
                        dataSize += copy.Exists ? copy.Length : 0;
                    }
                }

                results.Add(result);
                currentApp = null;
            }

            ct.ThrowIfCancellationRequested();
            string writtenManifest = _manifestBuilder.CreateManifest(results, backupRoot, dataFolderName);
            progressCallback.SetProgress(apps.Count, apps.Count);

            // Uncopied items and failed registry exports still make the run a success. They only
            // switch the audit action to ExportCompletedWithErrors and the activity result to
            // Warning.
            bool withErrors = failedItems > 0 || FailedRegistryExports.Count > 0;
            string summary = $"Exported {results.Count} application(s) to: {writtenManifest}" +
                (withErrors ? $" ({failedItems} item(s) not exported, {FailedRegistryExports.Count} registry export(s) failed)" : string.Empty);
            _logger.LogInfo(nameof(ExportService), "EXPORT: " + summary);
            progressCallback.AddActivity(summary, withErrors ? "Warning" : "Success");
            _auditLogService?.LogAudit(
                action: withErrors ? AuditAction.ExportCompletedWithErrors : AuditAction.ExportCompleted,
                target: target,
                success: true,
                details: summary,
                durationMs: sw.ElapsedMilliseconds,
                folderCount: details.FolderPaths.Count,
                fileCount: details.FilePaths.Count,
                dataSize: dataSize,
                registryKeyCount: details.RegistryKeys.Count,
                registryValueCount: details.RegistryValues.Count,
                detailedInfo: details);
            return true;
        }
        catch (Exception ex)
        {
            bool cancelled = ex is OperationCanceledException;
            // For a failure while exporting Editor the message is 'Editor': followed by the
            // exception text. Cancellation always gets the fixed text, whatever application was
            // running.
            string message = cancelled ? "Export cancelled." : currentApp is null ? ex.Message : $"'{currentApp}': {ex.Message}";
            _logger.LogError(nameof(ExportService), "EXPORT failed: " + message);
            progressCallback.AddActivity("Export failed: " + message, "Error");
            _auditLogService?.LogAudit(
                action: AuditAction.ExportFailed,
                target: target,
                success: false,
                details: "Export failed",
                durationMs: sw.ElapsedMilliseconds,
                errorMessage: message);

            // Cancellation is logged and audited like any other failure, but it is rethrown
            // instead of returning false.
            if (cancelled)
                throw;
            return false;
        }
    }

    /// <summary>
    /// Writes the registry XML after validating it against the registry schema. A failure is
    /// recorded in FailedRegistryExports and the entry is marked as having no registry data.
    /// </summary>
    private bool ExportRegistry(AppProfileSafe.Shared.Models.AppDefinition definition, string entryFolder,
        IProgressCallback progressCallback, AuditDetailedInfo details)
    {
        // For entry Editor this is <entryFolder>\Registry\Editor.xml.
        string registryFile = Path.Combine(entryFolder, "Registry", definition.EntryName + ".xml");
        try
        {
            XDocument registryDoc = _registryExporter.ExportRegistry(definition, progressCallback);
            Directory.CreateDirectory(Path.GetDirectoryName(registryFile)!);
            // The callback validates the file at the temporary path the writer hands it, using the
            // first registry schema found in the schema folder. An exception it raises is caught
            // below as a failed registry export.
            AtomicFileWriter.SaveXDocument(registryDoc, registryFile, tempPath =>
                XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                    _appPaths.SchemaFolder,
                    tempPath,
                    SchemaConstants.RegistrySchema,
                    SchemaConstants.RegistrySchemaLegacy));

            // Audit details are taken from the document just built. Each SubKey's KeyPath counts
            // as a key. For a Value, the key path comes from its parent SubKey; for a ValueItem,
            // from its own KeyPath element. This gives entries such as HKCU\Software\App\Theme.
            XNamespace ns = registryDoc.Root!.Name.Namespace;
            details.RegistryKeys.AddRange(registryDoc.Descendants(ns + "SubKey").Select(k => (string?)k.Element(ns + "KeyPath") ?? string.Empty));
            details.RegistryValues.AddRange(registryDoc.Descendants()
                .Where(e => e.Name == ns + "Value" || e.Name == ns + "ValueItem")
                .Select(v => $"{(string?)(v.Parent?.Element(ns + "KeyPath") ?? v.Element(ns + "KeyPath"))}\\{(string?)v.Element(ns + "ValueName")}"));
            return true;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation ends the whole export instead of counting as one failed
            // registry export.
            throw;
        }
        catch (Exception ex)
        {
            // Other errors stay with this application: its name is recorded, and the caller still
            // exports its files.
            FailedRegistryExports.Add(definition.EntryName);
            _logger.LogError(nameof(ExportService), $"EXPORT: Registry export failed for '{definition.EntryName}': {ex.Message}");
            progressCallback.ReportDetailedProgress(definition.EntryName, "Registry", string.Empty, registryFile, "Failed (error)");
            return false;
        }
    }
}
