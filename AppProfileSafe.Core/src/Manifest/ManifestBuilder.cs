/*
 * Builds an XML manifest that lists, for each backup result, whether its registry export exists
 * and which files and folders were saved. The manifest is written as
 * `<backupRootDir>/<dataFolderName>.xml`. The registry part of an entry gets a SHA-256 attribute
 * only when the exported registry file is found on disk and hashed. Before the manifest is stored,
 * the temp file is checked against the manifest schema, and a schema failure propagates out of
 * CreateManifest. ManifestReader parses this same layout back into a ManifestModel.
 */
using System.Xml.Linq;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Manifest;

public sealed class ManifestBuilder : IManifestBuilder
{
    /// <summary>
    /// This has to match the namespace ManifestReader checks on the root element, or manifests
    /// written here will not read back.
    /// </summary>
    private static readonly XNamespace ManifestNs = "urn:appprofilesafe:manifest:v1";

    private readonly IAppPaths _appPaths;

    public ManifestBuilder(IAppPaths appPaths)
    {
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    /// <summary>
    /// Throws on null results or on a blank root or folder name. Null items inside results are
    /// skipped, and the backup root is created if it does not exist.
    /// </summary>
    public string CreateManifest(IEnumerable<AppBackupResult> results, string backupRootDir, string dataFolderName)
    {
        ArgumentNullException.ThrowIfNull(results);
        if (string.IsNullOrWhiteSpace(backupRootDir))
        {
            throw new ArgumentException("Backup root is required.", nameof(backupRootDir));
        }

        if (string.IsNullOrWhiteSpace(dataFolderName))
        {
            throw new ArgumentException("Data folder name is required.", nameof(dataFolderName));
        }

        if (!Directory.Exists(backupRootDir))
        {
            Directory.CreateDirectory(backupRootDir);
        }

        // The format ends in a literal Z and uses the invariant culture, so the digits and
        // separators do not depend on the machine's culture. ManifestReader parses this value as
        // UTC.
        var createdUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        // LINQ to XML skips null content. So Sddl is left out when it is empty, Sha256 is left out
        // for folders and empty hashes, and the registry Sha256 attribute is left out whenever
        // BuildRegistryHashAttribute returns null.
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            new XElement(
                ManifestNs + "Manifest",
                new XAttribute("CreatedUtc", createdUtc),
                new XAttribute("SchemaVersion", "1.1.0"),
                new XElement(ManifestNs + "Metadata",
                    new XElement(ManifestNs + "ProductName", "AppProfileSafe"),
                    new XElement(ManifestNs + "DataFolderName", dataFolderName)),
                results
                    .Where(r => r != null)
                    .Select(r => new XElement(
                        ManifestNs + "Entry",
                        new XAttribute("EntryName", r.EntryName ?? string.Empty),
                        new XElement(ManifestNs + "Registry",
                            new XAttribute("Available", r.RegistryExported),
                            BuildRegistryHashAttribute(r, backupRootDir, dataFolderName)),
                        new XElement(
                            ManifestNs + "Files",
                            (r.FileItems ?? [])
                            .Select(item => new XElement(
                                ManifestNs + "FileOrFolder",
                                new XAttribute("ItemType", item.ItemType == FileSystemItemType.Folder ? "Folder" : "File"),
                                new XElement(ManifestNs + "OriginPath", item.OriginPath ?? string.Empty),
                                new XElement(ManifestNs + "SafePath", item.SafePath ?? string.Empty),
                                string.IsNullOrEmpty(item.Sddl)
                                    ? null
                                    : new XElement(ManifestNs + "Sddl", item.Sddl),
                                item.ItemType == FileSystemItemType.Folder || string.IsNullOrEmpty(item.Sha256)
                                    ? null
                                    : new XElement(ManifestNs + "Sha256", item.Sha256))))))));

        // For example, root "D:\Backup" with folder "APS" gives "D:\Backup\APS.xml", which sits
        // beside the data folder "D:\Backup\APS".
        var manifestPath = Path.Combine(backupRootDir, $"{dataFolderName}.xml");

        // The callback gets the path of the temp file, and validation runs against both the
        // current and the legacy manifest schema names. Any exception it throws ends the call
        // without returning a path.
        AtomicFileWriter.SaveXDocument(doc, manifestPath, tempPath =>
        {
            // Validate the written temp file against the manifest schema
            XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                _appPaths.SchemaFolder,
                tempPath,
                SchemaConstants.ManifestSchema,
                SchemaConstants.ManifestSchemaLegacy);
        });

        return manifestPath;
    }

    /// <summary>
    /// Returns null when the registry was not exported, when the entry name is blank, when the
    /// export file is missing or when the hash comes back empty.
    /// </summary>
    private static XAttribute? BuildRegistryHashAttribute(AppBackupResult result, string backupRootDir, string dataFolderName)
    {
        if (!result.RegistryExported || string.IsNullOrWhiteSpace(result.EntryName))
        {
            return null;
        }

        // This expects the export at `<root>/<dataFolder>/<Entry>/Registry/<Entry>.xml`, for
        // example "D:\Backup\APS\Word\Registry\Word.xml".
        var registryPath = Path.Combine(backupRootDir, dataFolderName, result.EntryName, "Registry", result.EntryName + ".xml");
        if (!File.Exists(registryPath))
        {
            return null;
        }

        var hash = HashUtil.ComputeFileHash(registryPath);
        if (!string.IsNullOrEmpty(hash))
        {
            return new XAttribute("Sha256", hash);
        }

        return null;
    }
}
