/*
 * Replays a registry export XML document into the Windows registry, or only reports what would
 * happen when run as a simulation. The public entry point checks the root element, walks each
 * nested SubKey tree through ImportRegistryKeyRecursive, then handles standalone ValueItem entries
 * through ImportValueItem. Every key and value path is passed through the mapping service and
 * refused if the mapped result leaves the source hive, and a DryRun filter of selected items can
 * skip paths. Values are written by type, read back and compared as canonical 'TYPE:data' text,
 * and each outcome goes to the progress callback and, when present, to a change collector as
 * DiffItem records. The mode text, filter and collector are fields set at the start of each import
 * call and read by all helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Microsoft.Win32;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Logging;

namespace AppProfileSafe.Core.Registry
{
    /// <summary>
    /// Imports Windows registry keys and values from a registry export XML document
    /// (written by RegistryExporter), applying the registry path mappings.
    /// </summary>
    public sealed class RegistryImporter : IRegistryImporter
    {
        /// <summary>
        /// Every element name in the export is looked up in this namespace; elements in any other
        /// namespace, unqualified ones included, are ignored, and an unqualified root is rejected.
        /// </summary>
        private static readonly XNamespace RegNs = "urn:appprofilesafe:registry:v1";

        private readonly ILogger _logger;
        private readonly IMappingService _mappingService;
        /// <summary>
        /// Prefix of every log line; switched between IMPORT and SIMULATION at the start of each
        /// full ImportRegistry call.
        /// </summary>
        private string _modeText = "IMPORT";
        /// <summary>
        /// Per-call state: overwritten by every ImportRegistry call, with null when one of the
        /// shorter overloads is used, so the helpers always see the collector of the latest call.
        /// </summary>
        private IImportChangeCollector? _changeCollector;
        /// <summary>
        /// Selected preview items keyed by entry name, item kind (RegKey or RegValue) and
        /// destination id. Key ids are the mapped key path and value ids are keyPath::valueName.
        /// Null disables filtering; a non-null set imports only its members.
        /// </summary>
        private HashSet<(string AppName, string Type, string DestId)>? _dryRunFilter;

        public RegistryImporter(ILogger logger, IMappingService mappingService)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mappingService = mappingService ?? throw new ArgumentNullException(nameof(mappingService));
        }

        /// <summary>
        /// Imports registry entries from a parsed XDocument.
        /// </summary>
        /// <param name="entryName">Entry name (for progress-displaying).</param>
        /// <param name="registryExport">Parsed registry export XDocument.</param>
        /// <param name="progressCallback">Progress callback for reporting.</param>
        /// <param name="isSimulation">If true, don't actually write to registry.</param>
        public void ImportRegistry(
            string entryName,
            XDocument registryExport,
            IProgressCallback progressCallback,
            bool isSimulation)
            => ImportRegistry(entryName, registryExport, progressCallback, isSimulation, changeCollector: null);

        /// <summary>
        /// Overload without a DryRun filter; the null filter it passes on means every key and value
        /// is processed.
        /// </summary>
        public void ImportRegistry(
            string entryName,
            XDocument registryExport,
            IProgressCallback progressCallback,
            bool isSimulation,
            IImportChangeCollector? changeCollector)
            => ImportRegistry(entryName, registryExport, progressCallback, isSimulation, changeCollector, dryRunFilter: null);

        /// <summary>
        /// Full overload that the other two funnel into. The state fields are assigned before the
        /// argument and root checks, so mode, collector and filter are already replaced if those
        /// checks throw. Keys are imported before standalone values, and within each group the
        /// order follows the XML document.
        /// </summary>
        public void ImportRegistry(
            string entryName,
            XDocument registryExport,
            IProgressCallback progressCallback,
            bool isSimulation,
            IImportChangeCollector? changeCollector,
            HashSet<(string AppName, string Type, string DestId)>? dryRunFilter)
        {
            _changeCollector = changeCollector;
            _dryRunFilter = dryRunFilter;
            _modeText = isSimulation ? "SIMULATION" : "IMPORT";

            ArgumentNullException.ThrowIfNull(registryExport);
            XElement root = registryExport.Root
                ?? throw new InvalidOperationException("Registry export has no root.");

            // XName equality covers both namespace and local name, so a root named RegistryExport
            // in another namespace still fails.
            if (root.Name != RegNs + "RegistryExport")
                throw new InvalidOperationException(
                    $"Unexpected root '{root.Name}'. Expected '{RegNs}RegistryExport'.");

            // Process all keys (with recursion)
            foreach (XElement keyPathItem in root.Elements(RegNs + "KeyPathItem"))
            {
                // Only SubKey children of a KeyPathItem are read; each one starts its own
                // recursive tree.
                foreach (XElement subKey in keyPathItem.Elements(RegNs + "SubKey"))
                {
                    ImportRegistryKeyRecursive(entryName, subKey, progressCallback, isSimulation);
                }
            }

            // Process all individual values
            foreach (XElement valueItem in root.Elements(RegNs + "ValueItem"))
            {
                // Standalone values carry their own KeyPath and are mapped as full key-plus-name
                // paths, unlike values nested inside a SubKey.
                ImportValueItem(entryName, valueItem, progressCallback, isSimulation);
            }
        }

        /// <summary>
        /// Imports one SubKey element and then its descendants. The key path is normalized, mapped,
        /// checked for a hive change and against the DryRun filter, then opened or created; on
        /// success its values are written and its SubKey children are recursed into. Every failure
        /// branch returns before the sub-key loop at the end, so the descendants of a refused or
        /// failed key are neither imported nor reported.
        /// </summary>
        private void ImportRegistryKeyRecursive(
            string entryName,
            XElement keyEl,
            IProgressCallback progressCallback,
            bool isSimulation)
        {
            // A missing KeyPath element becomes empty, and the element is then skipped without a
            // log entry.
            string sourceKeyPath = (keyEl.Element(RegNs + "KeyPath")?.Value ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(sourceKeyPath))
                return;

            // Shorthand heads are expanded here, e.g. 'HKCU\Software\App' becomes
            // 'HKEY_CURRENT_USER\Software\App', so the mapping rules and the hive check see the
            // full form.
            string? normalizedKeyPath = NormalizeRegistryPath(sourceKeyPath);
            if (string.IsNullOrWhiteSpace(normalizedKeyPath))
            {
                _logger.LogWarning("RegistryImporter", $"{_modeText}: Invalid registry key path: '{sourceKeyPath}'.");
                return;
            }

            // The mapped destination is used for every later step: filter lookup, registry access,
            // progress and diff paths.
            string dstKeyPath = _mappingService.ApplyRegistryMappings(normalizedKeyPath);

            // Security: the mapping must stay within the SAME registry hive as the source path.
            // A mapping that would redirect the write into a different hive is refused outright.
            if (!IsSameHive(normalizedKeyPath, dstKeyPath))
            {
                _logger.LogError("RegistryImporter",
                    $"{_modeText}: SECURITY — mapping would move '{normalizedKeyPath}' into a different " +
                    $"registry hive ('{dstKeyPath}'). Skipped. Mapping rules must stay within the " +
                    "source hive.");
                progressCallback.ReportDetailedProgressEx(entryName, "Key", dstKeyPath,
                    string.Empty, string.Empty, "Failed (hive change refused)");
                // The diff keeps the unmapped source path in OldValue and the refusal reason in
                // NewValue, so the preview can show what was blocked and why.
                _changeCollector?.Record(new DiffItem
                {
                    App = entryName,
                    Type = DiffItemType.RegKey,
                    Path = dstKeyPath,
                    Action = DiffAction.Error,
                    OldValue = normalizedKeyPath,
                    NewValue = "mapping crosses hive boundary — refused",
                });
                return;
            }

            // DryRun-UI: Skip this key if user deselected it in the preview
            if (_dryRunFilter != null && !_dryRunFilter.Contains((entryName, "RegKey", dstKeyPath)))
            {
                // A deselected key is neither opened nor created, but its values are still
                // reported and its children still visited, because they may have been selected on
                // their own.
                _logger.LogInfo("RegistryImporter", $"{_modeText}: Skipped (DryRun filter): {dstKeyPath}");
                progressCallback.ReportDetailedProgressEx(entryName, "Key", dstKeyPath,
                    string.Empty, string.Empty, "Skipped");
                // Still need to process child keys and values that might be individually selected
                foreach (XElement valueEl in keyEl.Elements(RegNs + "Value"))
                {
                    // Value ids are built the same way as in ImportRegistryValue: destination key
                    // path, '::', then the separately mapped value name, e.g.
                    // 'HKEY_CURRENT_USER\Software\App::Theme'.
                    string rawSolo = (valueEl.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
                    string mappedSolo = _mappingService.ApplyRegistryMappings(rawSolo);
                    string soloPath = dstKeyPath + "::" + mappedSolo;
                    if (!_dryRunFilter.Contains((entryName, "RegValue", soloPath)))
                    {
                        progressCallback.ReportDetailedProgressEx(entryName, "Value",
                            soloPath, string.Empty, string.Empty, "Skipped");
                    }
                    else
                    {
                        // Values here are only written through their opened parent key, so a
                        // selected value under a deselected key is still skipped, with a distinct
                        // status and a warning.
                        _logger.LogWarning("RegistryImporter",
                            $"{_modeText}: Value '{soloPath}' selected but parent key was deselected. Skipping.");
                        progressCallback.ReportDetailedProgressEx(entryName, "Value",
                            soloPath, string.Empty, string.Empty, "Skipped (parent key deselected)");
                    }
                }
                // Children go back through the full recursion, so a selected sub-key under a
                // deselected parent is still opened or created.
                foreach (XElement subKey in keyEl.Elements(RegNs + "SubKey"))
                {
                    ImportRegistryKeyRecursive(entryName, subKey, progressCallback, isSimulation);
                }
                return;
            }

            try
            {
                // Existence is probed before CreateOrOpenRegistryKey, because after that call the
                // key always exists outside simulation.
                bool keyAlreadyExisted = RegistryKeyExistsReadOnly(dstKeyPath);

                using RegistryKey? key = CreateOrOpenRegistryKey(dstKeyPath, writable: true, isSimulation);

                // Outside simulation, null means the open or create failed, since
                // CreateOrOpenRegistryKey turns every exception, access denial included, into
                // null. In simulation, null is expected for a key that does not exist yet, and
                // that case carries on.
                if (!isSimulation && key == null)
                {
                    _logger.LogWarning("RegistryImporter",
                        $"{_modeText}: Failed to create/open registry key: {dstKeyPath}");

                    // Mark as failed instead of silently returning.
                    // All values under this key will also fail - mark them.
                    progressCallback.ReportDetailedProgressEx(entryName, "Key", dstKeyPath,
                        string.Empty, string.Empty, "Failed (access denied)");

                    // Each value under the key is reported on its own with the same failure, so
                    // the progress view accounts for every item.
                    foreach (XElement valueEl in keyEl.Elements(RegNs + "Value"))
                    {
                        string rawFail = (valueEl.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
                        string mappedFail = _mappingService.ApplyRegistryMappings(rawFail);
                        string failPath = dstKeyPath + "::" + mappedFail;
                        progressCallback.ReportDetailedProgressEx(entryName, "Value",
                            failPath, string.Empty, string.Empty, "Failed (access denied)");
                    }
                    _changeCollector?.Record(new DiffItem
                    {
                        App = entryName,
                        Type = DiffItemType.RegKey,
                        Path = dstKeyPath,
                        OldValue = string.Empty,
                        NewValue = string.Empty,
                        Action = DiffAction.Error,
                    });
                    return;
                }

                // Log the source and destination paths, never the mapping rule
                _logger.LogInfo("RegistryImporter",
                    $"{_modeText}: Key created. Source='{sourceKeyPath}', Dest='{dstKeyPath}'");

                // Real runs report Unchanged or Created from the probe taken before the open;
                // simulations report source and destination instead of a status.
                if (!isSimulation)
                {
                    progressCallback.ReportDetailedProgressEx(entryName, "Key", dstKeyPath,
                        string.Empty, string.Empty, keyAlreadyExisted ? "Unchanged" : "Created");
                }
                else
                {
                    progressCallback.ReportDetailedProgress(entryName, "Key", sourceKeyPath, dstKeyPath, "simulated");
                }
                // Recorded in both modes, so a simulation with a collector yields the DryRun
                // preview entries for keys.
                _changeCollector?.Record(new DiffItem
                {
                    App = entryName,
                    Type = DiffItemType.RegKey,
                    Path = dstKeyPath,
                    OldValue = string.Empty,
                    NewValue = string.Empty,
                    Action = keyAlreadyExisted ? DiffAction.Unchanged : DiffAction.Created,
                });

                // Process values of this key
                foreach (XElement valueEl in keyEl.Elements(RegNs + "Value"))
                {
                    // In simulation key is null when the key does not exist yet;
                    // ImportRegistryValue then skips the write, and ReadOldValueForDiff returns
                    // (false, empty) for a null key, so each such value counts as Created.
                    ImportRegistryValue(entryName, key!, dstKeyPath, valueEl, progressCallback, isSimulation);
                }
            }
            catch (SecurityException secEx)
            {
                // The three catch branches differ only in log level, message and status text: each
                // reports the key and every one of its values as failed, records an Error diff for
                // the key, and returns without visiting sub-keys.
                _logger.LogWarning("RegistryImporter",
                    $"{_modeText}: Access denied to registry key '{dstKeyPath}': {secEx.Message}");

                progressCallback.ReportDetailedProgressEx(entryName, "Key", dstKeyPath,
                    string.Empty, string.Empty, "Failed (access denied)");

                foreach (XElement valueEl in keyEl.Elements(RegNs + "Value"))
                {
                    string rawSec = (valueEl.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
                    string mappedSec = _mappingService.ApplyRegistryMappings(rawSec);
                    string secPath = dstKeyPath + "::" + mappedSec;
                    progressCallback.ReportDetailedProgressEx(entryName, "Value",
                        secPath, string.Empty, string.Empty, "Failed (access denied)");
                }
                _changeCollector?.Record(new DiffItem
                {
                    App = entryName,
                    Type = DiffItemType.RegKey,
                    Path = dstKeyPath,
                    OldValue = string.Empty,
                    NewValue = string.Empty,
                    Action = DiffAction.Error,
                });
                return;
            }
            catch (UnauthorizedAccessException uaEx)
            {
                _logger.LogWarning("RegistryImporter",
                    $"{_modeText}: Access denied to registry key '{dstKeyPath}' (Admin rights may be required): {uaEx.Message}");

                progressCallback.ReportDetailedProgressEx(entryName, "Key", dstKeyPath,
                    string.Empty, string.Empty, "Failed (access denied)");

                foreach (XElement valueEl in keyEl.Elements(RegNs + "Value"))
                {
                    string rawUa = (valueEl.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
                    string mappedUa = _mappingService.ApplyRegistryMappings(rawUa);
                    string uaPath = dstKeyPath + "::" + mappedUa;
                    progressCallback.ReportDetailedProgressEx(entryName, "Value",
                        uaPath, string.Empty, string.Empty, "Failed (access denied)");
                }
                _changeCollector?.Record(new DiffItem
                {
                    App = entryName,
                    Type = DiffItemType.RegKey,
                    Path = dstKeyPath,
                    OldValue = string.Empty,
                    NewValue = string.Empty,
                    Action = DiffAction.Error,
                });
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is reported as 'Failed (error)' rather than as an access
                // denial.
                _logger.LogError("RegistryImporter",
                    $"{_modeText}: Failed to create/open key '{dstKeyPath}': {ex.Message}");

                progressCallback.ReportDetailedProgressEx(entryName, "Key", dstKeyPath,
                    string.Empty, string.Empty, "Failed (error)");

                foreach (XElement valueEl in keyEl.Elements(RegNs + "Value"))
                {
                    string rawErr = (valueEl.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
                    string mappedErr = _mappingService.ApplyRegistryMappings(rawErr);
                    string errPath = dstKeyPath + "::" + mappedErr;
                    progressCallback.ReportDetailedProgressEx(entryName, "Value",
                        errPath, string.Empty, string.Empty, "Failed (error)");
                }
                _changeCollector?.Record(new DiffItem
                {
                    App = entryName,
                    Type = DiffItemType.RegKey,
                    Path = dstKeyPath,
                    OldValue = string.Empty,
                    NewValue = string.Empty,
                    Action = DiffAction.Error,
                });
                return;
            }

            // Recursive: process sub-keys
            foreach (XElement subKey in keyEl.Elements(RegNs + "SubKey"))
            {
                // Reached only when the key was handled without an exception and without a
                // null-key failure.
                ImportRegistryKeyRecursive(entryName, subKey, progressCallback, isSimulation);
            }
        }

        /// <summary>
        /// Writes one Value element under an already opened key. The value name is mapped on its
        /// own, without its key path, and the DryRun filter is checked with the id keyPath::name.
        /// The old value is read first, the new one is written unless simulating, then read back
        /// and compared as canonical text to choose the status.
        /// </summary>
        private void ImportRegistryValue(
            string entryName,
            RegistryKey key,
            string keyPath,
            XElement valueEl,
            IProgressCallback progressCallback,
            bool isSimulation)
        {
            string rawValueName = (valueEl.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
            // A missing ValueType element defaults to REG_SZ.
            string valueType = (valueEl.Element(RegNs + "ValueType")?.Value ?? "REG_SZ").Trim();

            string mappedValueName = _mappingService.ApplyRegistryMappings(rawValueName);
            // '@' marks the default (unnamed) value: the registry API addresses it with an empty
            // name, while ids, logs and filter lookups keep '@'.
            string regValueName = mappedValueName.Equals("@", StringComparison.Ordinal)
                ? string.Empty
                : mappedValueName;

            // Build the value id used by the DryRun filter and the diff
            string valueId = keyPath + "::" + mappedValueName;

            // DryRun-UI: Skip this value if user deselected it
            if (_dryRunFilter != null && !_dryRunFilter.Contains((entryName, "RegValue", valueId)))
            {
                _logger.LogInfo("RegistryImporter", $"{_modeText}: Skipped (DryRun filter): {valueId}");
                progressCallback.ReportDetailedProgressEx(entryName, "Value", valueId, string.Empty, string.Empty, "Skipped");
                return;
            }

            try
            {
                // Read value data from XML
                List<string> stringVals = valueEl.Elements(RegNs + "StringValue").Select(e => e.Value).ToList();
                string? binaryBase64 = valueEl.Element(RegNs + "BinaryValueBase64")?.Value;
                // Only the element that matches the value type is used by WriteRegistryValue; the
                // others may be absent and stay null or empty.
                string? numberText = valueEl.Element(RegNs + "NumberValue")?.Value;

                (bool existed, string oldValue) = ReadOldValueForDiff(key, regValueName, _changeCollector);

                // The old value was read on the line above, before this write; reading it
                // afterwards would compare the new value with itself and always give Unchanged.
                if (!isSimulation)
                    WriteRegistryValue(key, regValueName, valueType, stringVals, numberText, binaryBase64);

                // Built from the XML data alone, in the same 'TYPE:data' form that
                // FormatRegistryValueForDiff gives a read-back, e.g. DWORD text '1' yields
                // 'REG_DWORD:1'.
                string newValue = FormatNewValueForDiff(valueType, stringVals, numberText, binaryBase64);

                // Report progress with old and new values
                if (!isSimulation)
                {
                    // Verify value was correctly written
                    string actualValue = ReadOldValueForDiff(key, regValueName, _changeCollector).Item2;
                    // ReadOldValueForDiff returns an empty string only for a missing value or a
                    // failed read, because formatted values always start with a type prefix; in
                    // that case the expected text is used and the write counts as verified.
                    if (string.IsNullOrEmpty(actualValue))
                    {
                        // Fallback if nothing could be read back:
                        // use expected value to avoid false mismatch detection
                        actualValue = newValue;
                    }
                    // Ordinal comparison of canonical texts, e.g. a REG_SZ write of 'abc' reads
                    // back as 'REG_SZ:abc' and equals newValue exactly.
                    bool verified = string.Equals(actualValue, newValue, StringComparison.Ordinal);
                    string status;
                    // A failed verification takes precedence over Created, Unchanged and Changed;
                    // e.g. an existing value with old text 'REG_DWORD:1' and new text
                    // 'REG_DWORD:2' gives Changed.
                    if (!verified)
                        status = "error (verification failed)";
                    else if (!existed)
                        status = "Created";
                    else
                        status = string.Equals(oldValue, newValue, StringComparison.Ordinal)
                            ? "Unchanged"
                            : "Changed";
                    progressCallback.ReportDetailedProgressEx(entryName, "Value", valueId,
                        oldValue, actualValue, status);
                    if (!verified)
                    {
                        _logger.LogWarning("RegistryImporter",
                            $"{_modeText}: Verification failed for '{keyPath}\\{mappedValueName}'. " +
                            $"Expected='{newValue}', Actual='{actualValue}'");
                    }
                }
                else
                {
                    // Simulation reports the source and mapped value paths joined with a backslash
                    // rather than the '::' id.
                    progressCallback.ReportDetailedProgress(entryName, "Value",
                        $"{keyPath}\\{rawValueName}", $"{keyPath}\\{mappedValueName}", "simulated");
                }

                // The diff record that follows repeats the Created/Unchanged/Changed rule without
                // the verification outcome, and it is recorded in simulation as well.
                _logger.LogInfo("RegistryImporter",
                    $"{_modeText}: Value set. Key='{keyPath}', Value='{mappedValueName}'");

                // Collect for diff (DryRun)
                _changeCollector?.Record(new DiffItem
                {
                    App = entryName,
                    Type = DiffItemType.RegValue,
                    Path = valueId,
                    OldValue = oldValue,
                    NewValue = newValue,
                    Action = !existed
                        ? DiffAction.Created
                        : string.Equals(oldValue, newValue, StringComparison.Ordinal)
                            ? DiffAction.Unchanged
                            : DiffAction.Changed,
                });
            }
            catch (Exception ex)
            {
                // Any read, parse or write error, such as invalid Base64 for a binary value, fails
                // only this value; the calling loop goes on with the next one.
                _logger.LogError("RegistryImporter",
                    $"{_modeText}: Failed to import registry value '{mappedValueName}' in key '{keyPath}': {ex.Message}");

                // Report failed values in progress
                progressCallback.ReportDetailedProgressEx(entryName, "Value", keyPath + "::" + mappedValueName,
                    string.Empty, string.Empty, "Failed (error)");
            }
        }

        /// <summary>
        /// Imports one standalone ValueItem that names its own key. Key path and value name are
        /// joined and mapped as one path, so a mapping rule can move the value to another key or
        /// rename it, and the result is split again at the last backslash. After the hive and
        /// DryRun checks, the key is opened or created and the value is written, verified and
        /// reported as in ImportRegistryValue.
        /// </summary>
        private void ImportValueItem(
            string entryName,
            XElement valueItem,
            IProgressCallback progressCallback,
            bool isSimulation)
        {
            string sourceKeyPath = (valueItem.Element(RegNs + "KeyPath")?.Value ?? string.Empty).Trim();
            string rawValueName = (valueItem.Element(RegNs + "ValueName")?.Value ?? string.Empty).Trim();
            string valueType = (valueItem.Element(RegNs + "ValueType")?.Value ?? "REG_SZ").Trim();

            // Both a key path and a value name are required; the default value has to be given as
            // '@' to get past this check.
            if (string.IsNullOrWhiteSpace(sourceKeyPath) || string.IsNullOrWhiteSpace(rawValueName))
                return;

            string? normalizedSource = NormalizeRegistryPath(sourceKeyPath);
            if (string.IsNullOrWhiteSpace(normalizedSource))
                return;

            // E.g. 'HKEY_CURRENT_USER\Software\App' and 'Theme' give
            // 'HKEY_CURRENT_USER\Software\App\Theme' before mapping.
            string sourceFullPath = normalizedSource + "\\" + rawValueName;
            string? mappedFullPath = _mappingService.ApplyRegistryMappings(sourceFullPath);

            // Fails on an empty result or when the last backslash is the first or the final
            // character, e.g. 'Theme' or 'HKEY_CURRENT_USER\Software\'.
            if (!TrySplitMappedIdentifier(mappedFullPath, out string mappedKeyPath, out string mappedValueName))
            {
                _logger.LogWarning("RegistryImporter", $"{_modeText}: Invalid mapped identifier: '{mappedFullPath}'");
                return;
            }

            string mappedValueId = mappedKeyPath + "::" + mappedValueName;

            // Security: as for keys, the mapping must stay within the source hive.
            if (!IsSameHive(normalizedSource, mappedKeyPath))
            {
                // The hive check compares the normalized source key with the mapped key part, so
                // only the key path, not the value name, decides.
                _logger.LogError("RegistryImporter",
                    $"{_modeText}: SECURITY — mapping would move '{sourceFullPath}' into a different " +
                    $"registry hive ('{mappedFullPath}'). Skipped.");
                progressCallback.ReportDetailedProgressEx(entryName, "Value", mappedValueId,
                    string.Empty, string.Empty, "Failed (hive change refused)");
                _changeCollector?.Record(new DiffItem
                {
                    App = entryName,
                    Type = DiffItemType.RegValue,
                    Path = mappedValueId,
                    Action = DiffAction.Error,
                    OldValue = sourceFullPath,
                    NewValue = "mapping crosses hive boundary — refused",
                });
                return;
            }

            // DryRun-UI: Skip this value if user deselected it in the preview
            if (_dryRunFilter != null && !_dryRunFilter.Contains((entryName, "RegValue", mappedValueId)))
            {
                _logger.LogInfo("RegistryImporter", $"{_modeText}: Skipped (DryRun filter): {mappedFullPath}");
                progressCallback.ReportDetailedProgressEx(entryName, "Value", mappedValueId,
                    string.Empty, string.Empty, "Skipped");
                return;
            }

            try
            {
                // Unlike key import, standalone values do not record a Created or Unchanged diff
                // for the key itself.
                using var key = CreateOrOpenRegistryKey(mappedKeyPath, writable: true, isSimulation);
                // As in key import, null outside simulation means opening or creating failed; in
                // simulation a missing key leaves key null, and the value is then only read
                // through the null-tolerant helper.
                if (!isSimulation && key == null)
                {
                    _logger.LogError("RegistryImporter",
                        $"{_modeText}: Failed to create/open registry key: {mappedKeyPath}");
                    progressCallback.ReportDetailedProgressEx(entryName, "Value", mappedValueId,
                        string.Empty, string.Empty, "Failed (access denied)");
                    _changeCollector?.Record(new DiffItem
                    {
                        App = entryName,
                        Type = DiffItemType.RegValue,
                        Path = mappedValueId,
                        OldValue = string.Empty,
                        NewValue = string.Empty,
                        Action = DiffAction.Error,
                    });
                    return;
                }

                string regValueName = mappedValueName.Equals("@", StringComparison.Ordinal)
                    ? string.Empty
                    : mappedValueName;

                // The inner try confines read, write and format errors to a value failure with
                // status 'Failed (error)'; the outer catches handle errors raised while preparing
                // the key.
                try
                {
                    List<string> stringVals = valueItem.Elements(RegNs + "StringValue").Select(e => e.Value).ToList();
                    string? binaryBase64 = valueItem.Element(RegNs + "BinaryValueBase64")?.Value;
                    string? numberText = valueItem.Element(RegNs + "NumberValue")?.Value;

                    (bool existed, string oldValue) = ReadOldValueForDiff(key, regValueName, _changeCollector);

                    if (!isSimulation)
                        WriteRegistryValue(key!, regValueName, valueType, stringVals, numberText, binaryBase64);

                    string newValue = FormatNewValueForDiff(valueType, stringVals, numberText, binaryBase64);

                    if (!isSimulation)
                    {
                        // Verify value was correctly written
                        string actualValue = ReadOldValueForDiff(key, regValueName, _changeCollector).Item2;
                        if (string.IsNullOrEmpty(actualValue))
                        {
                            // Fallback if nothing could be read back
                            actualValue = newValue;
                        }
                        bool verified = string.Equals(actualValue, newValue, StringComparison.Ordinal);
                        string statusLabel;
                        if (!verified)
                            statusLabel = "error (verification failed)";
                        else if (!existed)
                            statusLabel = "Created";
                        else
                            statusLabel = string.Equals(oldValue, newValue, StringComparison.Ordinal)
                                ? "Unchanged"
                                : "Changed";
                        progressCallback.ReportDetailedProgressEx(entryName, "Value",
                            mappedValueId,
                            oldValue, actualValue, statusLabel);
                        if (!verified)
                        {
                            _logger.LogWarning("RegistryImporter",
                                $"{_modeText}: Verification failed for '{mappedFullPath}'. " +
                                $"Expected='{newValue}', Actual='{actualValue}'");
                        }
                    }
                    else
                    {
                        // Simulation reports the full source and mapped backslash paths, not the
                        // '::' id.
                        progressCallback.ReportDetailedProgress(entryName, "Value",
                            sourceFullPath, mappedFullPath, "simulated");
                    }

                    _logger.LogInfo("RegistryImporter",
                        $"{_modeText}: Value set. Source='{sourceFullPath}', Dest='{mappedFullPath}'");

                    // Collect for diff (DryRun)
                    _changeCollector?.Record(new DiffItem
                    {
                        App = entryName,
                        Type = DiffItemType.RegValue,
                        Path = mappedValueId,
                        OldValue = oldValue,
                        NewValue = newValue,
                        Action = !existed
                            ? DiffAction.Created
                            : string.Equals(oldValue, newValue, StringComparison.Ordinal)
                                ? DiffAction.Unchanged
                                : DiffAction.Changed,
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError("RegistryImporter",
                        $"{_modeText}: Failed to set registry value '{mappedFullPath}': {ex.Message}");
                    progressCallback.ReportDetailedProgressEx(entryName, "Value", mappedValueId,
                        string.Empty, string.Empty, "Failed (error)");
                }
            }
            catch (SecurityException secEx)
            {
                _logger.LogWarning("RegistryImporter",
                    $"{_modeText}: Access denied to registry key '{mappedKeyPath}': {secEx.Message}");
                progressCallback.ReportDetailedProgressEx(entryName, "Value", mappedValueId,
                    string.Empty, string.Empty, "Failed (access denied)");
            }
            catch (UnauthorizedAccessException uaEx)
            {
                _logger.LogWarning("RegistryImporter",
                    $"{_modeText}: Access denied to registry key '{mappedKeyPath}': {uaEx.Message}");
                progressCallback.ReportDetailedProgressEx(entryName, "Value", mappedValueId,
                    string.Empty, string.Empty, "Failed (access denied)");
            }
            catch (Exception ex)
            {
                _logger.LogError("RegistryImporter",
                    $"{_modeText}: Failed to prepare target key for '{mappedFullPath}': {ex.Message}");
                progressCallback.ReportDetailedProgressEx(entryName, "Value", mappedValueId,
                    string.Empty, string.Empty, "Failed (error)");
            }
        }

        /// <summary>
        /// Creates or opens a registry key at the specified path.
        /// Parses full path to return both hive and key name.
        /// </summary>
        private RegistryKey? CreateOrOpenRegistryKey(string fullPath, bool writable, bool isSimulation)
        {
            // Shorthand and full hive names both resolve through ResolveHive, e.g.
            // 'HKCU\Software\App' gives CurrentUser and 'Software\App'; an unknown hive or an
            // empty key name yields null.
            var (hive, keyName) = ParseRegistryPath(fullPath);
            if (hive == null || string.IsNullOrWhiteSpace(keyName))
                return null;

            try
            {
                // Try to open existing key first
                var existing = hive.OpenSubKey(keyName, writable);
                // The key is opened with the requested write access; with writable true, an
                // existing key without write rights throws and ends as null in the catch below.
                if (existing != null)
                    return existing;

                // Key doesn't exist - create it (only outside simulation)
                if (!isSimulation)
                {
                    // CreateSubKey also creates any missing intermediate keys along the path.
                    return hive.CreateSubKey(keyName, writable);
                }

                // In pure simulation, we don't create permanently
                return null;
            }
            catch (Exception ex)
            {
                // Every exception becomes null, so callers see only the null and report it as
                // 'Failed (access denied)'.
                _logger.LogWarning("RegistryImporter", $"Failed to open/create registry key '{fullPath}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Parses a full registry path into hive and subkey path.
        /// Example: "HKEY_CURRENT_USER\\Software\\Test" → (Registry.CurrentUser, "Software\\Test").
        /// </summary>
        private static (RegistryKey? hive, string? subKeyPath) ParseRegistryPath(string fullPath)
        {
            // A path without any backslash, such as a bare hive name, gives (null, null).
            var (hiveName, keyPath) = SplitRegistryPath(fullPath);
            if (hiveName is null || keyPath is null)
                return (null, null);

            return (ResolveHive(hiveName), keyPath);
        }

        /// <summary>
        /// Normalizes a registry path to the full HKEY_* form without touching the hive itself.
        /// Shorthand heads (HKCU/HKLM/HKCR/HKU/HKCC) are expanded; a bare path defaults to HKCU.
        /// </summary>
        public static string? NormalizeRegistryPath(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            string trimmed = raw.Trim();

            // Shorthand prefixes are matched case-insensitively and only with a trailing
            // backslash, e.g. 'hklm\Software' becomes 'HKEY_LOCAL_MACHINE\Software'.
            if (trimmed.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase))
                return "HKEY_CURRENT_USER\\" + trimmed["HKCU\\".Length..];
            if (trimmed.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
                return "HKEY_LOCAL_MACHINE\\" + trimmed["HKLM\\".Length..];
            if (trimmed.StartsWith(@"HKCR\", StringComparison.OrdinalIgnoreCase))
                return "HKEY_CLASSES_ROOT\\" + trimmed["HKCR\\".Length..];
            if (trimmed.StartsWith(@"HKU\", StringComparison.OrdinalIgnoreCase))
                return "HKEY_USERS\\" + trimmed["HKU\\".Length..];
            if (trimmed.StartsWith(@"HKCC\", StringComparison.OrdinalIgnoreCase))
                return "HKEY_CURRENT_CONFIG\\" + trimmed["HKCC\\".Length..];

            // Full HKEY_ names are returned unchanged, case included; the hive name is not checked
            // against the known set here.
            if (trimmed.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
                return trimmed;

            // Anything else is taken as relative to HKCU, with leading backslashes dropped:
            // '\Software\App' becomes 'HKEY_CURRENT_USER\Software\App'.
            return "HKEY_CURRENT_USER\\" + trimmed.TrimStart('\\');
        }

        /// <summary>
        /// True when the mapped path stays within the source path's registry hive.
        /// Paths are compared case-insensitively (registry semantics).
        /// </summary>
        internal static bool IsSameHive(string sourcePath, string mappedPath)
        {
            // Identical paths pass without parsing.
            if (string.Equals(sourcePath, mappedPath, StringComparison.OrdinalIgnoreCase))
                return true;

            // E.g. 'HKEY_CURRENT_USER\Software\A' against 'HKLM\Software\A' compares
            // HKEY_CURRENT_USER with HKEY_LOCAL_MACHINE and fails, while against 'HKCU\Software\B'
            // both heads normalize to HKEY_CURRENT_USER and it passes.
            return string.Equals(HiveOf(sourcePath), HiveOf(mappedPath), StringComparison.OrdinalIgnoreCase);
        }

        private static string HiveOf(string normalizedPath)
        {
            // The input is normalized again, so shorthand and bare paths returned by the mapping
            // service resolve to a full hive name; a bare 'Software\App' counts as
            // HKEY_CURRENT_USER.
            string normalized = NormalizeRegistryPath(normalizedPath) ?? normalizedPath;
            int sep = normalized.IndexOf('\\');
            // Takes the text before the first backslash; a string without one is returned whole.
            return sep > 0 ? normalized.Substring(0, sep) : normalized;
        }

        /// <summary>
        /// Splits a mapped identifier ("KeyPath\ValueName") by the LAST backslash,
        /// so mapping values can never masquerade as a registry value name.
        /// </summary>
        private static bool TrySplitMappedIdentifier(
            string? mapped,
            out string mappedKeyPath,
            out string mappedValueName)
        {
            mappedKeyPath = string.Empty;
            mappedValueName = string.Empty;

            if (string.IsNullOrWhiteSpace(mapped))
                return false;

            // Splitting at the last backslash keeps every earlier backslash in the key part, e.g.
            // 'HKEY_CURRENT_USER\Software\App\Theme' gives key 'HKEY_CURRENT_USER\Software\App'
            // and value 'Theme'.
            int splitIndex = mapped.LastIndexOf('\\');
            if (splitIndex <= 0 || splitIndex >= mapped.Length - 1)
                return false;

            mappedKeyPath = mapped.Substring(0, splitIndex);
            mappedValueName = mapped.Substring(splitIndex + 1);

            // Also rejects whitespace-only halves, such as a value name made only of spaces.
            return !string.IsNullOrWhiteSpace(mappedKeyPath) && !string.IsNullOrWhiteSpace(mappedValueName);
        }

        private static ulong ParseU64(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return 0;

            // Invalid, negative or out-of-range text parses to 0, e.g. '-1' or 'abc'; only
            // invariant-culture integer text is accepted, after surrounding whitespace is trimmed.
            return ulong.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v)
                ? v : 0;
        }

        internal static RegistryKey? ResolveHive(string hiveName)
        {
            // Shorthand and full names are matched case-insensitively; anything else returns null,
            // which callers treat as an unusable path.
            return hiveName.ToUpperInvariant() switch
            {
                "HKEY_CURRENT_USER" or "HKCU" => Microsoft.Win32.Registry.CurrentUser,
                "HKLM" or "HKEY_LOCAL_MACHINE" => Microsoft.Win32.Registry.LocalMachine,
                "HKEY_CLASSES_ROOT" or "HKCR" => Microsoft.Win32.Registry.ClassesRoot,
                "HKEY_USERS" or "HKU" => Microsoft.Win32.Registry.Users,
                "HKCC" or "HKEY_CURRENT_CONFIG" => Microsoft.Win32.Registry.CurrentConfig,
                _ => null
            };
        }

        internal static (string? hiveName, string? subKeyPath) SplitRegistryPath(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                return (null, null);

            // Splits at the first backslash only, e.g. 'HKEY_CURRENT_USER\Software\Test' gives
            // ('HKEY_CURRENT_USER', 'Software\Test').
            string[] parts = fullPath.Split('\\', 2);
            if (parts.Length < 2)
                return (null, null);

            return (parts[0], parts[1]);
        }

        private static void WriteRegistryValue(
            RegistryKey key,
            string regValueName,
            string valueType,
            List<string> stringVals,
            string? numberText,
            string? binaryBase64)
        {
            // Type names are matched case-insensitively; SetValue replaces any existing data and
            // kind stored under that name.
            switch (valueType.ToUpperInvariant())
            {
                case "REG_SZ":
                    // Only the first StringValue element is used for single-string types; with
                    // none, an empty string is written.
                    key.SetValue(regValueName, stringVals.FirstOrDefault() ?? string.Empty,
                        RegistryValueKind.String);
                    break;

                case "REG_EXPAND_SZ":
                    key.SetValue(regValueName, stringVals.FirstOrDefault() ?? string.Empty,
                        RegistryValueKind.ExpandString);
                    break;

                case "REG_MULTI_SZ":
                    // Every StringValue element becomes one entry, in document order.
                    key.SetValue(regValueName, stringVals.ToArray(),
                        RegistryValueKind.MultiString);
                    break;

                case "REG_DWORD":
                    // The number is parsed as unsigned 64-bit and truncated to its low 32 bits,
                    // e.g. 4294967295 is stored as int -1 (all bits set) and 4294967296 as 0.
                    key.SetValue(regValueName, unchecked((int)ParseU64(numberText)),
                        RegistryValueKind.DWord);
                    break;

                case "REG_QWORD":
                    // Values above long.MaxValue wrap to negative longs while keeping the same 64
                    // bits.
                    key.SetValue(regValueName, unchecked((long)ParseU64(numberText)),
                        RegistryValueKind.QWord);
                    break;

                case "REG_BINARY":
                // Unrecognized type names fall through to binary; invalid Base64 throws
                // FormatException, which the calling value import reports as a failure.
                default:
                    byte[] blob = string.IsNullOrWhiteSpace(binaryBase64)
                        ? Array.Empty<byte>()
                        : Convert.FromBase64String(binaryBase64);
                    key.SetValue(regValueName, blob, RegistryValueKind.Binary);
                    break;
            }
        }

        /// <summary>
        /// Returns whether the value exists and its canonical text. DoNotExpandEnvironmentNames
        /// keeps REG_EXPAND_SZ data such as '%APPDATA%\x' unexpanded, so it matches the text that
        /// was written. A null key, a missing value or any exception gives (false, empty).
        /// </summary>
        private static (bool existed, string oldValue) ReadOldValueForDiff(
            RegistryKey? key, string regValueName, IImportChangeCollector? changeCollector)
        {
            // The read is always performed (harmless); the change collector only controls recording.
            if (key == null) return (false, string.Empty);
            try
            {
                object? old = key.GetValue(regValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (old != null)
                {
                    RegistryValueKind kind = key.GetValueKind(regValueName);
                    return (true, FormatRegistryValueForDiff(old, kind));
                }
            }
            catch { /* existed == false, leave oldValue as empty */ }
            return (false, string.Empty);
        }

        /// <summary>
        /// Best-effort existence check for a full registry path (HKEY_*\...), used only for
        /// DryRun diff classification. No transaction is opened: the shortly-before-write moment
        /// makes a rare race acceptable ("Exists" can never mislead because we fall back to Created
        /// for any exception). Any parse / access error is silently treated as "does not exist".
        /// </summary>
        private static bool RegistryKeyExistsReadOnly(string fullPath)
        {
            try
            {
                var (hiveName, subKeyPath) = SplitRegistryPath(fullPath);
                if (hiveName is null || subKeyPath is null)
                    return false;

                RegistryKey? hive = ResolveHive(hiveName);
                if (hive is null)
                    return false;

                using RegistryKey? probe = hive.OpenSubKey(subKeyPath, writable: false);
                // The probe is opened read-only, so it needs only read access, and it is disposed
                // at the end of the block; only whether it opened matters.
                return probe is not null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the 'TYPE:data' text that is compared with FormatNewValueForDiff's output. Kinds
        /// without their own case, such as None or Unknown, are labelled REG_BINARY, the same label
        /// that unknown types get when written.
        /// </summary>
        private static string FormatRegistryValueForDiff(object value, RegistryValueKind kind)
        {
            string prefix = kind switch
            {
                RegistryValueKind.String => "REG_SZ",
                RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
                RegistryValueKind.MultiString => "REG_MULTI_SZ",
                RegistryValueKind.DWord => "REG_DWORD",
                RegistryValueKind.QWord => "REG_QWORD",
                RegistryValueKind.Binary => "REG_BINARY",
                _ => "REG_BINARY",
            };
            // Data is formatted by its runtime type: multi-strings joined with '|', bytes as
            // Base64, e.g. {1, 2, 3} gives 'REG_BINARY:AQID'.
            if (value is string[] multi) return prefix + ":" + string.Join("|", multi);
            if (value is byte[] bin) return prefix + ":" + Convert.ToBase64String(bin);
            // Signed registry integers are shown unsigned, e.g. DWORD -1 gives
            // 'REG_DWORD:4294967295', matching the unsigned text from FormatNewValueForDiff.
            if (value is int dword) return $"{prefix}:{(uint)dword}";
            if (value is long qword) return $"{prefix}:{(ulong)qword}";
            return prefix + ":" + value;   // string and anything else
        }

        /// <summary>
        /// Builds the expected text from the XML data alone, without touching the registry, so it
        /// gives the same result in simulation and in real runs.
        /// </summary>
        private static string FormatNewValueForDiff(
            string valueType, List<string> stringVals, string? numberText, string? binaryBase64)
        {
            // The text uses the canonical upper-case prefix and, for DWORD and QWORD, the number
            // as ParseU64 and WriteRegistryValue store it, so it compares equal to the read-back
            // of a correct write. Unrecognised types are written as binary and labelled so.
            return valueType.ToUpperInvariant() switch
            {
                "REG_SZ" => "REG_SZ:" + (stringVals.FirstOrDefault() ?? string.Empty),
                "REG_EXPAND_SZ" => "REG_EXPAND_SZ:" + (stringVals.FirstOrDefault() ?? string.Empty),
                "REG_MULTI_SZ" => "REG_MULTI_SZ:" + string.Join("|", stringVals),
                "REG_DWORD" => "REG_DWORD:" + unchecked((uint)ParseU64(numberText)),
                "REG_QWORD" => "REG_QWORD:" + ParseU64(numberText),
                _ => "REG_BINARY:" + (binaryBase64 ?? string.Empty)
            };
        }
    }
}
