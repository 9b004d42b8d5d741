/*
 * Reads the registry keys and values named by an application definition and writes them as an XML
 * document in the urn:appprofilesafe:registry:v1 namespace. ExportRegistry first walks the
 * definition's key paths. It opens each key read-only and descends through ExportKeyRecursive,
 * which nests one SubKey element per key and calls ExportValue for each of its values. It then
 * handles the single value paths, writing one ValueItem for each. Path normalizing, splitting and
 * hive lookup come from RegistryImporter's static helpers. Missing or unopenable keys and values
 * are logged and reported through the progress callback instead of ending the export.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.Registry
{
    /// <summary>
    /// Exports the registry keys (recursively) and values of an application definition into the
    /// registry XML that RegistryImporter and DryRunService read.
    /// </summary>
    public sealed class RegistryExporter : IRegistryExporter
    {
        /// <summary>
        /// Every element is created in this namespace, and ExportService reads the namespace back
        /// from the document root.
        /// </summary>
        private static readonly XNamespace RegNs = "urn:appprofilesafe:registry:v1";

        private readonly ILogger _logger;

        public RegistryExporter(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Each RegKey becomes a KeyPathItem holding the key as a SubKey tree; each RegValue
        /// ("key path\value name") becomes a ValueItem. A key or value that does not exist is
        /// reported as "skipped (not found)" and left out.
        /// </summary>
        public XDocument ExportRegistry(AppDefinition definition, IProgressCallback progressCallback)
        {
            ArgumentNullException.ThrowIfNull(definition);
            // A null callback is replaced so the loops below can report progress and read its
            // token without null checks.
            progressCallback ??= NullProgressCallback.Instance;
            var root = new XElement(RegNs + "RegistryExport", new XAttribute("SchemaVersion", "1.1.0"));

            // Blank entries are dropped before any work. All keys are exported before any single
            // value, so KeyPathItem elements always come before ValueItem elements.
            foreach (string rawKeyPath in definition.RegistryKeyPaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                // Cancellation is checked here once per entry and again once per key in
                // ExportKeyRecursive, so a large tree can be stopped partway through.
                progressCallback.CancellationToken.ThrowIfCancellationRequested();
                // The normalized path is used for opening and reporting, while the KeyPath element
                // below keeps the trimmed text as written in the definition.
                string keyPath = RegistryImporter.NormalizeRegistryPath(rawKeyPath)!;
                using RegistryKey? key = OpenKey(keyPath);
                // A null key covers a path that cannot be split, an unresolved hive, a missing key
                // and denied access, because OpenKey turns all of these into null.
                if (key == null)
                {
                    ReportNotFound(definition.EntryName, "Key", keyPath, progressCallback);
                    continue;
                }

                root.Add(new XElement(RegNs + "KeyPathItem",
                    new XElement(RegNs + "KeyPath", rawKeyPath.Trim()),
                    ExportKeyRecursive(definition.EntryName, key, keyPath, progressCallback)));
            }

            foreach (string rawValuePath in definition.RegistryValuePaths.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                progressCallback.CancellationToken.ThrowIfCancellationRequested();
                string valuePath = RegistryImporter.NormalizeRegistryPath(rawValuePath)!;
                // The last backslash separates key from value name: for HKCU\Software\App\Theme,
                // keyPath is HKCU\Software\App and valueName is Theme.
                int split = valuePath.LastIndexOf('\\');
                string keyPath = split > 0 ? valuePath[..split] : valuePath;
                // "@" names the key's default value, which the registry API addresses as "".
                string valueName = split > 0 ? valuePath[(split + 1)..] : string.Empty;
                string regValueName = valueName == "@" ? string.Empty : valueName;

                using RegistryKey? key = split > 0 ? OpenKey(keyPath) : null;
                // Names are compared case-insensitively. A path with no backslash after its first
                // character never opens a key, so it is reported as not found here.
                if (key == null || !key.GetValueNames().Contains(regValueName, StringComparer.OrdinalIgnoreCase))
                {
                    ReportNotFound(definition.EntryName, "Value", valuePath, progressCallback);
                    continue;
                }

                // Unlike KeyPathItem, this KeyPath holds the normalized key path, not the raw
                // definition text.
                root.Add(new XElement(RegNs + "ValueItem",
                    new XElement(RegNs + "KeyPath", keyPath),
                    ExportValue(key, regValueName)));
                // Single values are reported with a backslash before the name, while values inside
                // a key tree are reported with "::".
                progressCallback.ReportDetailedProgress(definition.EntryName, "Value", valuePath, string.Empty, "exported");
            }

            return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        }

        /// <summary>
        /// Builds one SubKey element per key, depth first: its KeyPath, then one Value element per
        /// value, then a nested SubKey for each child, so the XML mirrors the key hierarchy.
        /// </summary>
        private XElement ExportKeyRecursive(string entryName, RegistryKey key, string keyPath, IProgressCallback progressCallback)
        {
            progressCallback.CancellationToken.ThrowIfCancellationRequested();
            var subKeyEl = new XElement(RegNs + "SubKey", new XElement(RegNs + "KeyPath", keyPath));
            // The key is reported before its contents, so progress lines come in pre-order.
            progressCallback.ReportDetailedProgress(entryName, "Key", keyPath, string.Empty, "exported");

            // The default value appears here under an empty name and is reported as "@".
            foreach (string valueName in key.GetValueNames())
            {
                subKeyEl.Add(new XElement(RegNs + "Value", ExportValue(key, valueName)));
                progressCallback.ReportDetailedProgress(entryName, "Value",
                    keyPath + "::" + (valueName.Length == 0 ? "@" : valueName), string.Empty, "exported");
            }

            foreach (string subKeyName in key.GetSubKeyNames())
            {
                string subKeyPath = keyPath + "\\" + subKeyName;
                using RegistryKey? subKey = key.OpenSubKey(subKeyName);
                // A child for which OpenSubKey returns null is reported as not found and skipped,
                // while its siblings are still exported.
                if (subKey == null)
                {
                    ReportNotFound(entryName, "Key", subKeyPath, progressCallback);
                    continue;
                }
                subKeyEl.Add(ExportKeyRecursive(entryName, subKey, subKeyPath, progressCallback));
            }

            return subKeyEl;
        }

        /// <summary>
        /// ValueName ("@" for the default value), ValueType and the data: one StringValue per
        /// string (several for REG_MULTI_SZ), NumberValue as unsigned decimal, or
        /// BinaryValueBase64. Kinds other than the five named ones are kept as REG_BINARY.
        /// </summary>
        private static object[] ExportValue(RegistryKey key, string valueName)
        {
            // The switch below matches kind and data together, so a DWord or QWord whose data is
            // not a boxed int or long falls through to the REG_BINARY arm.
            RegistryValueKind kind = key.GetValueKind(valueName);
            // DoNotExpandEnvironmentNames keeps REG_EXPAND_SZ text such as %USERPROFILE%
            // unexpanded, so the backup holds the variable and not this machine's path.
            object? data = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var nameEl = new XElement(RegNs + "ValueName", valueName.Length == 0 ? "@" : valueName);

            (string type, object content) = (kind, data) switch
            {
                (RegistryValueKind.String, _) => ("REG_SZ", (object)new XElement(RegNs + "StringValue", data as string ?? string.Empty)),
                (RegistryValueKind.ExpandString, _) => ("REG_EXPAND_SZ", new XElement(RegNs + "StringValue", data as string ?? string.Empty)),
                (RegistryValueKind.MultiString, _) => ("REG_MULTI_SZ", ((data as string[]) ?? []).Select(s => new XElement(RegNs + "StringValue", s)).ToArray()),
                (RegistryValueKind.DWord, int dword) => ("REG_DWORD", new XElement(RegNs + "NumberValue", ((uint)dword).ToString(CultureInfo.InvariantCulture))),
                (RegistryValueKind.QWord, long qword) => ("REG_QWORD", new XElement(RegNs + "NumberValue", ((ulong)qword).ToString(CultureInfo.InvariantCulture))),
                _ => ("REG_BINARY", new XElement(RegNs + "BinaryValueBase64", Convert.ToBase64String(data as byte[] ?? []))),
            };

            // Signed registry numbers were cast to unsigned above, so a DWORD read as -1 is
            // written as 4294967295. The caller splices these three elements into a Value or
            // ValueItem.
            return [nameEl, new XElement(RegNs + "ValueType", type), content];
        }

        private static RegistryKey? OpenKey(string keyPath)
        {
            // A path that cannot be split yields nulls, and so no key.
            var (hiveName, subKeyPath) = RegistryImporter.SplitRegistryPath(keyPath);
            if (hiveName is null || subKeyPath is null)
                return null;

            // Only security and access errors become null, so a denied key is reported as not
            // found; any other exception propagates.
            try
            {
                // The hive is resolved by name and opened read-only; an unresolved hive
                // short-circuits to null through the conditional call.
                return RegistryImporter.ResolveHive(hiveName)?.OpenSubKey(subKeyPath, writable: false);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// The warning and the "skipped (not found)" item are the only trace of a missing key or
        /// value; ExportService does not count it in its failure totals.
        /// </summary>
        private void ReportNotFound(string entryName, string type, string path, IProgressCallback progressCallback)
        {
            _logger.LogWarning(nameof(RegistryExporter), $"EXPORT: Registry {type.ToLowerInvariant()} '{path}' not found, skipping.");
            progressCallback.ReportDetailedProgress(entryName, type, path, string.Empty, "skipped (not found)");
        }
    }
}
