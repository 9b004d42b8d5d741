/*
 * Predicts what importing a manifest would change, without writing anything. For each selected
 * entry it compares the backed-up registry data and files against the live machine and adds
 * Created, Changed or Unchanged items to a DiffReport. Analyze validates and reads the manifest,
 * then passes each entry to the registry path (nested SubKey layout and flat legacy ValueItem
 * layout) and to the file/folder path. Both apply the mapping service before touching the live
 * system, so the report shows the targets an import would use. Failures within one registry file
 * or file entry become warnings. Validation or manifest-read failures are audited and rethrown.
 */
using System.Xml.Linq;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Manifest;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Registry;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.DryRun;

// ── Service ──────────────────────────────────────────────────────────

public sealed class DryRunService : IDryRunService
{
    private readonly ILogger _logger;
    private readonly IManifestReader _manifestReader;
    private readonly IMappingService _mappingService;
    private readonly IAppPaths _appPaths;
    /// <summary>
    /// Optional. When it is null, the analysis still runs but writes no audit records.
    /// </summary>
    private readonly IAuditLogService? _auditLogService;

    public DryRunService(
        ILogger logger,
        IManifestReader manifestReader,
        IMappingService mappingService,
        IAppPaths appPaths,
        IAuditLogService? auditLogService = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _manifestReader = manifestReader ?? throw new ArgumentNullException(nameof(manifestReader));
        _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
        _auditLogService = auditLogService;
    }

    /// <summary>
    /// Blank or missing paths throw before anything is logged. A null or empty appNames selects
    /// every entry. Names match EntryName ignoring case, and names that match no entry are simply
    /// ignored.
    /// </summary>
    public DiffReport Analyze(
        string manifestFilePath,
        IEnumerable<string>? appNames = null,
        Services.IProgressCallback? progressCallback = null)
    {
        if (string.IsNullOrWhiteSpace(manifestFilePath))
            throw new ArgumentException("Manifest file path is required.", nameof(manifestFilePath));

        if (!File.Exists(manifestFilePath))
            throw new FileNotFoundException("Manifest file not found.", manifestFilePath);

        var report = new DiffReport
        {
            Kind = DiffReportKind.DryRun,
            ManifestFilePath = manifestFilePath,
            MappingFilePath = null
        };

        _logger.LogInfo(nameof(DryRunService), $"DryRun analysis started for: {manifestFilePath}");

        try
        {
            // Runs before the manifest is read, so a manifest that fails validation reaches the
            // catch block, gets a DryRunFailed audit record and is rethrown.
            Utils.XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                _appPaths.SchemaFolder,
                manifestFilePath,
                SchemaConstants.ManifestSchema,
                SchemaConstants.ManifestSchemaLegacy);

            var manifest = _manifestReader.ReadManifest(manifestFilePath);

            // Backup data sits beside the manifest. For C:\Exports\manifest.xml with no
            // DataFolderName, entry Foo is read from C:\Exports\APS\Foo.
            var exportFolder = Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
            var dataFolderName = manifest.Metadata?.DataFolderName ?? "APS";
            var backupRoot = Path.Combine(exportFolder, dataFolderName);

            var entries = manifest.Entries;

            // Filter entries to only requested applications
            if (appNames != null && appNames.Any())
            {
                var requested = new HashSet<string>(appNames, StringComparer.OrdinalIgnoreCase);
                entries = entries.Where(e => requested.Contains(e.EntryName)).ToList();
            }

            var totalEntries = entries.Count;
            var processedEntries = 0;

            foreach (var entry in entries)
            {
                // Incremented before reporting, so progress runs from 1 to total. The first of
                // four entries shows (1/4).
                processedEntries++;
                progressCallback?.AddActivity($"Analyzing {entry.EntryName} ({processedEntries}/{totalEntries})...", "Running");
                progressCallback?.SetProgress(processedEntries, totalEntries);

                var entryPath = Path.Combine(backupRoot, entry.EntryName);

                // ── Registry diff ──
                if (entry.RegistryAvailable)
                {
                    // Expected layout is <entry>\Registry\<EntryName>.xml. If that file is absent,
                    // the entry gets no registry items.
                    var registryFile = Path.Combine(entryPath, "Registry", $"{entry.EntryName}.xml");
                    if (File.Exists(registryFile))
                        AnalyzeRegistryDiff(entry.EntryName, registryFile, report);
                }

                // ── File / Folder diff ──
                if (entry.Files.Count > 0)
                {
                    var backupFilesRoot = Path.Combine(entryPath, "Files");
                    AnalyzeFilesDiff(entry.EntryName, entry.Files, backupFilesRoot, report);
                }
            }

            // The counts come from the report's items, so they include items added before any
            // per-file warning.
            _logger.LogInfo(nameof(DryRunService), $"DryRun completed: {report.TotalCount} items ({report.CreatedCount} created, {report.ChangedCount} changed, {report.UnchangedCount} unchanged)");

            // The audit lists the requested names as given, including names that matched no entry,
            // or "All" when none were given.
            var selectedAppsDisplay = appNames != null && appNames.Any() ? string.Join(", ", appNames) : "All";
            _auditLogService?.LogAudit(AuditAction.DryRunExecuted, selectedAppsDisplay, true,
                $"DryRun analysis: {report.CreatedCount} created, {report.ChangedCount} changed, {report.UnchangedCount} unchanged (total {report.TotalCount})");
        }
        catch (Exception ex)
        {
            _logger.LogError(nameof(DryRunService), "DryRun analysis failed: " + ex.Message);
            _auditLogService?.LogAudit(AuditAction.DryRunFailed, "DryRun", false,
                "DryRun analysis failed: " + ex.Message, errorMessage: ex.Message);
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }

        return report;
    }

    // ── Registry diff ─────────────────────────────────────────────────

    private static readonly XNamespace RegNs = XNamespace.Get("urn:appprofilesafe:registry:v1");

    /// <summary>
    /// A file may hold both layouts, and both are processed. Exceptions become warnings so one
    /// unreadable registry file does not stop the remaining entries. Items added before the failure
    /// stay in the report.
    /// </summary>
    private void AnalyzeRegistryDiff(string appName, string registryFile, DiffReport report)
    {
        try
        {
            var doc = SafeXmlLoader.Load(registryFile);
            var root = doc.Root;
            if (root == null) return;

            // New format: KeyPathItem containers
            foreach (var keyPathItem in root.Elements(RegNs + "KeyPathItem"))
            {
                foreach (var subKey in keyPathItem.Elements(RegNs + "SubKey"))
                {
                    AnalyzeRegistryKeyRecursive(appName, subKey, report);
                }
            }

            // Legacy format: ValueItem containers (backward compatibility)
            foreach (var valueItem in root.Elements(RegNs + "ValueItem"))
            {
                AnalyzeValueItem(appName, valueItem, report);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(nameof(DryRunService), $"DryRun: Failed to analyze registry for '{appName}': {ex.Message}");
        }
    }

    /// <summary>
    /// Adds one RegKey item for this key, then its values, then its nested subkeys depth-first. A
    /// blank or unnormalizable KeyPath skips the key together with all its values and descendants.
    /// </summary>
    private void AnalyzeRegistryKeyRecursive(string appName, XElement keyEl, DiffReport report)
    {
        var rawKeyPath = (keyEl.Element(RegNs + "KeyPath")?.Value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(rawKeyPath)) return;

        var keyPath = RegistryImporter.NormalizeRegistryPath(rawKeyPath);
        if (string.IsNullOrWhiteSpace(keyPath)) return;

        // Mapping is applied to the whole key path, so the live lookups below and the report use
        // the mapped location.
        var mappedKeyPath = _mappingService.ApplyRegistryMappings(keyPath);

        // Check if key will be created during import
        var liveKeyExists = RegistryKeyExists(mappedKeyPath);
        DiffAction keyAction;
        var keyOldValue = string.Empty;
        // RegistryKeyExists has three states. A denied key is reported as Unchanged, with "(access
        // denied)" as the old value so the report shows that it could not be checked.
        if (liveKeyExists == true)
            keyAction = DiffAction.Unchanged;
        else if (liveKeyExists == null)
        {
            keyAction = DiffAction.Unchanged; // Can't determine existence, assume unchanged
            keyOldValue = "(access denied)";
        }
        else
            keyAction = DiffAction.Created;

        report.Items.Add(new DiffItem
        {
            App = appName,
            Type = DiffItemType.RegKey,
            Path = mappedKeyPath,
            OldValue = keyOldValue,
            NewValue = string.Empty,
            Action = keyAction
        });

        // Analyze values within this key
        foreach (var valEl in keyEl.Elements(RegNs + "Value"))
        {
            AnalyzeRegistryValue(appName, mappedKeyPath, valEl, report);
        }

        // Recurse into nested subkeys
        foreach (var subKey in keyEl.Elements(RegNs + "SubKey"))
        {
            AnalyzeRegistryKeyRecursive(appName, subKey, report);
        }
    }

    private void AnalyzeRegistryValue(string appName, string keyPath, XElement valueEl, DiffReport report)
    {
        var rawValueName = (valueEl.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
        var valueType = (valueEl.Element(RegNs + "ValueType")?.Value ?? "REG_SZ").Trim();

        // The value name goes through the registry mappings on its own, separately from the key
        // path.
        var mappedValueName = _mappingService.ApplyRegistryMappings(rawValueName);
        var manifestValue = FormatRegistryValue(valueEl, valueType);
        // Produces, for example, HKCU\Software\App::Theme for value Theme under key
        // HKCU\Software\App.
        var displayName = keyPath + "::" + mappedValueName;

        var liveValue = ReadLiveRegistryValue(keyPath, mappedValueName);

        DiffAction valueAction;
        // Live values are null when the key or value is missing or unreadable, and that case
        // yields Created. Otherwise the strings compare exactly, type prefix included, so REG_SZ:1
        // against REG_DWORD:1 counts as Changed.
        if (string.IsNullOrEmpty(liveValue))
            valueAction = DiffAction.Created;
        else if (liveValue == manifestValue)
            valueAction = DiffAction.Unchanged;
        else
            valueAction = DiffAction.Changed;

        report.Items.Add(new DiffItem
        {
            App = appName,
            Type = DiffItemType.RegValue,
            Path = displayName,
            OldValue = liveValue ?? string.Empty,
            NewValue = manifestValue,
            Action = valueAction
        });
    }

    // Legacy ValueItem format (kept for backward compatibility)
    private void AnalyzeValueItem(string appName, XElement valueItem, DiffReport report)
    {
        var rawKeyPath = (valueItem.Element(RegNs + "KeyPath")?.Value ?? string.Empty).Trim();
        var rawValueName = (valueItem.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
        var valueType = (valueItem.Element(RegNs + "ValueType")?.Value ?? "REG_SZ").Trim();
        // Unlike the nested layout, a legacy item needs both a key path and a value name, and is
        // skipped otherwise.
        if (string.IsNullOrWhiteSpace(rawKeyPath) || string.IsNullOrWhiteSpace(rawValueName)) return;

        var keyPath = RegistryImporter.NormalizeRegistryPath(rawKeyPath);
        if (string.IsNullOrWhiteSpace(keyPath)) return;

        // Key and value name are joined so one mapping can rewrite either part. The result is then
        // split again at the last backslash: HKCU\Software\App\Theme gives key HKCU\Software\App
        // and value Theme.
        var fullPath = keyPath + "\\" + rawValueName;
        var mappedFullPath = _mappingService.ApplyRegistryMappings(fullPath);

        var lastBackslash = mappedFullPath.LastIndexOf('\\');
        if (lastBackslash <= 0) return;

        var mappedKeyPath = mappedFullPath[..lastBackslash];
        var mappedValueName = mappedFullPath[(lastBackslash + 1)..];

        // Check key existence
        var liveKeyExists = RegistryKeyExists(mappedKeyPath);
        // An existing key adds no RegKey item here. Only a missing key (Created) or a denied key
        // (Unchanged) is listed.
        if (liveKeyExists == false)
        {
            report.Items.Add(new DiffItem
            {
                App = appName, Type = DiffItemType.RegKey, Path = mappedKeyPath,
                OldValue = string.Empty, NewValue = string.Empty, Action = DiffAction.Created
            });
        }
        else if (liveKeyExists == null)
        {
            report.Items.Add(new DiffItem
            {
                App = appName, Type = DiffItemType.RegKey, Path = mappedKeyPath,
                OldValue = "(access denied)", NewValue = string.Empty, Action = DiffAction.Unchanged
            });
        }

        // Check value
        var manifestValue = FormatRegistryValue(valueItem, valueType);
        var displayName = mappedKeyPath + "::" + mappedValueName;
        var liveValue = ReadLiveRegistryValue(mappedKeyPath, mappedValueName);

        DiffAction valueAction;
        if (string.IsNullOrEmpty(liveValue))
            valueAction = DiffAction.Created;
        else if (liveValue == manifestValue)
            valueAction = DiffAction.Unchanged;
        else
            valueAction = DiffAction.Changed;

        report.Items.Add(new DiffItem
        {
            App = appName, Type = DiffItemType.RegValue, Path = displayName,
            OldValue = liveValue ?? string.Empty, NewValue = manifestValue, Action = valueAction
        });
    }

    // ── File / Folder diff ────────────────────────────────────────────

    private void AnalyzeFilesDiff(
        string appName,
        List<FileOrFolderEntry> files,
        string backupFilesRoot,
        DiffReport report)
    {
        foreach (var e in files)
        {
            try
            {
                // Environment variables are expanded before mapping, so a path such as
                // %APPDATA%\App is mapped in its machine-specific form.
                var originPath = Environment.ExpandEnvironmentVariables(e.OriginPath ?? string.Empty);
                var mappedOriginPath = _mappingService.ApplyFileMappings(originPath);
                var manifestSddl = e.Sddl ?? string.Empty;

                if (e.ItemType == FileSystemItemType.Folder)
                {
                    AnalyzeFolderDiff(appName, mappedOriginPath, manifestSddl, report);
                }
                else
                {
                    // The backup copy's location is built from SafePath under the entry's Files
                    // folder. Any exception from this combine falls into the catch below and skips
                    // only this item.
                    var safeFile = PathGuard.SafeCombine(backupFilesRoot, e.SafePath ?? string.Empty);
                    AnalyzeFileDiff(appName, mappedOriginPath, safeFile, manifestSddl, report);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(nameof(DryRunService), $"DryRun: Failed to analyze file/folder '{e.OriginPath}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// OldValue and NewValue carry SDDL strings, not file contents. An existing target is Unchanged
    /// only when the backup copy exists with a matching non-empty hash and the ACLs agree. A
    /// missing backup copy therefore gives Changed.
    /// </summary>
    private static void AnalyzeFileDiff(
        string appName,
        string targetPath,
        string sourceFile,
        string manifestSddl,
        DiffReport report)
    {
        var oldSddl = string.Empty;
        DiffAction action;

        if (File.Exists(targetPath))
        {
            oldSddl = ReadFileSddl(targetPath);

            var hashMatch = false;
            if (File.Exists(sourceFile))
            {
                var sourceHash = HashUtil.ComputeFileHash(sourceFile);
                var liveHash = HashUtil.ComputeFileHash(targetPath);
                // An empty hash never counts as a match, even against another empty hash.
                hashMatch = !string.IsNullOrEmpty(sourceHash) && sourceHash == liveHash;
            }

            // An empty manifest SDDL means the ACL is not compared.
            var sddlMatch = string.IsNullOrEmpty(manifestSddl) || oldSddl == manifestSddl;

            if (hashMatch && sddlMatch)
                action = DiffAction.Unchanged;
            else
                action = DiffAction.Changed;
        }
        else
        {
            action = DiffAction.Created;
        }

        report.Items.Add(new DiffItem
        {
            App = appName,
            Type = DiffItemType.File,
            Path = targetPath,
            OldValue = oldSddl,
            NewValue = manifestSddl,
            Action = action
        });
    }

    /// <summary>
    /// Folders are judged by existence and SDDL only. Their contents are not compared here.
    /// </summary>
    private static void AnalyzeFolderDiff(
        string appName,
        string targetPath,
        string manifestSddl,
        DiffReport report)
    {
        var oldSddl = string.Empty;
        DiffAction action;

        if (Directory.Exists(targetPath))
        {
            oldSddl = ReadDirectorySddl(targetPath);
            action = string.IsNullOrEmpty(manifestSddl) || oldSddl == manifestSddl
                ? DiffAction.Unchanged
                : DiffAction.Changed;
        }
        else
        {
            action = DiffAction.Created;
        }

        report.Items.Add(new DiffItem
        {
            App = appName,
            Type = DiffItemType.Folder,
            Path = targetPath,
            OldValue = oldSddl,
            NewValue = manifestSddl,
            Action = action
        });
    }

    // ── Live system inspection (read-only) ────────────────────────────

    /// <summary>
    /// true  = key exists, null = access denied, false = not found.
    /// </summary>
    private static bool? RegistryKeyExists(string fullPath)
    {
        try
        {
            var (hive, subKey) = ParseRegistryPath(fullPath);
            // A path with an unknown hive or nothing after the hive counts as not found.
            if (hive == null || string.IsNullOrWhiteSpace(subKey)) return false;

            using var key = hive.OpenSubKey(subKey, writable: false);
            return key != null;
        }
        catch (System.Security.SecurityException)
        {
            return null; // Access denied — cannot determine existence
        }
        catch
        {
            // Every other failure is also reported as not found, which leads to a Created item.
            return false;
        }
    }

    /// <summary>
    /// Returns formatted registry value string (REG_TYPE:value) or null if unreadable.
    /// </summary>
    private static string? ReadLiveRegistryValue(string keyPath, string valueName)
    {
        try
        {
            var (hive, subKey) = ParseRegistryPath(keyPath);
            if (hive == null || string.IsNullOrWhiteSpace(subKey)) return null;

            using var key = hive.OpenSubKey(subKey, writable: false);
            if (key == null) return null;

            // "@" names the default value, which the registry API addresses with an empty name.
            var actualName = valueName.Equals("@", StringComparison.Ordinal) ? string.Empty : valueName;

            var kind = key.GetValueKind(actualName);
            // Raw REG_EXPAND_SZ text such as %USERPROFILE%\x is kept, so it compares against the
            // unexpanded manifest text. Any exception from these reads returns null.
            var val = key.GetValue(actualName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (val == null) return null;

            return FormatLiveRegistryValue(val, kind);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Format a live RegistryKey value for comparison with the manifest format.
    /// </summary>
    private static string FormatLiveRegistryValue(object value, Microsoft.Win32.RegistryValueKind kind)
    {
        // Kinds not listed here are labelled REG_BINARY, matching how FormatRegistryValue labels
        // unrecognised manifest types.
        var typeStr = kind switch
        {
            Microsoft.Win32.RegistryValueKind.String => "REG_SZ",
            Microsoft.Win32.RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
            Microsoft.Win32.RegistryValueKind.MultiString => "REG_MULTI_SZ",
            Microsoft.Win32.RegistryValueKind.DWord => "REG_DWORD",
            Microsoft.Win32.RegistryValueKind.QWord => "REG_QWORD",
            Microsoft.Win32.RegistryValueKind.Binary => "REG_BINARY",
            _ => "REG_BINARY"
        };

        // Signed integers are printed as unsigned, so a stored DWORD of -1 becomes
        // REG_DWORD:4294967295. Multi-strings are joined with "|" and binary data is Base64,
        // mirroring the manifest side.
        return value switch
        {
            string[] multiSz => typeStr + ":" + string.Join("|", multiSz),
            byte[] binary => typeStr + ":" + Convert.ToBase64String(binary),
            int dword => typeStr + $":{(uint)dword}",
            long qword => typeStr + $":{(ulong)qword}",
            _ => typeStr + $":{value}"
        };
    }

    /// <summary>
    /// Format manifest XML value for comparison.
    /// </summary>
    private static string FormatRegistryValue(XElement valueEl, string valueType)
    {
        // Child elements are looked up in the value element's own namespace.
        var ns = valueEl.Name.Namespace;
        switch (valueType.ToUpperInvariant())
        {
            case "REG_SZ":
            case "REG_EXPAND_SZ":
                // Only the first StringValue counts. Further ones are ignored for these types.
                var stringValue = valueEl.Elements(ns + "StringValue").FirstOrDefault()?.Value ?? string.Empty;
                return valueType.ToUpperInvariant() + ":" + stringValue;

            case "REG_MULTI_SZ":
                var strings = valueEl.Elements(ns + "StringValue").Select(e => e.Value);
                return valueType.ToUpperInvariant() + ":" + string.Join("|", strings);

            case "REG_DWORD":
            case "REG_QWORD":
                // A missing NumberValue becomes 0. The text is used unchanged, so it matches a
                // live value only when written in the same unsigned decimal form.
                var number = valueEl.Element(ns + "NumberValue")?.Value ?? "0";
                return valueType.ToUpperInvariant() + ":" + number;

            case "REG_BINARY":
            default:
                // Unrecognised types are imported as binary, so they are labelled so.
                var base64 = valueEl.Element(ns + "BinaryValueBase64")?.Value ?? string.Empty;
                return "REG_BINARY:" + base64;
        }
    }

    private static (Microsoft.Win32.RegistryKey? hive, string subKey) ParseRegistryPath(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
            return (null, string.Empty);

        // Splits at the first backslash only. HKLM\Software\X gives hive HKLM and subkey
        // Software\X, while a path with no backslash gives no hive.
        var parts = fullPath.Split('\\', 2);
        if (parts.Length < 2) return (null, string.Empty);

        // Full and short hive names are both accepted, ignoring case. Anything else yields null,
        // which callers treat as not found or unreadable.
        var hiveKey = parts[0].ToUpperInvariant() switch
        {
            "HKEY_CURRENT_USER" or "HKCU" => Microsoft.Win32.Registry.CurrentUser,
            "HKLM" or "HKEY_LOCAL_MACHINE" => Microsoft.Win32.Registry.LocalMachine,
            "HKEY_CLASSES_ROOT" or "HKCR" => Microsoft.Win32.Registry.ClassesRoot,
            "HKEY_USERS" or "HKU" => Microsoft.Win32.Registry.Users,
            "HKCC" or "HKEY_CURRENT_CONFIG" => Microsoft.Win32.Registry.CurrentConfig,
            _ => null
        };

        return (hiveKey, parts[1]);
    }

    private static string ReadFileSddl(string filePath)
    {
        try
        {
            // Off Windows, and on any failure, the result is empty. Against a non-empty manifest
            // SDDL, that empty result reads as Changed.
            if (!OperatingSystem.IsWindows()) return string.Empty;
            var info = new FileInfo(filePath);
            // The same AclSections value selects what is read and what goes into the SDDL string,
            // so both sides of the comparison cover the same sections.
            var sec = info.GetAccessControl(PrivilegeHelper.AclSections);
            return sec.GetSecurityDescriptorSddlForm(PrivilegeHelper.AclSections);
        }
        catch { return string.Empty; }
    }

    private static string ReadDirectorySddl(string dirPath)
    {
        try
        {
            // Same rules as ReadFileSddl, applied to a directory.
            if (!OperatingSystem.IsWindows()) return string.Empty;
            var info = new DirectoryInfo(dirPath);
            var sec = info.GetAccessControl(PrivilegeHelper.AclSections);
            return sec.GetSecurityDescriptorSddlForm(PrivilegeHelper.AclSections);
        }
        catch { return string.Empty; }
    }
}
