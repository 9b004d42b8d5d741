/*
 * Loads a manifest file into a ManifestModel and enforces its required structure as it goes. First
 * come the argument and existence checks, then schema validation, then loading and a root-name
 * check. After that the root attributes, the Metadata element and each Entry with its Registry and
 * FileOrFolder children are read in document order. Any missing or malformed required value throws
 * InvalidOperationException at the first problem, so no partial model is ever returned. This is
 * the counterpart of ManifestBuilder and relies on the same namespace and element names.
 */
using System.Xml.Linq;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Manifest;

public sealed class ManifestReader : IManifestReader
{
    /// <summary>
    /// This must be the same namespace ManifestBuilder writes. The root check below compares
    /// against it.
    /// </summary>
    private static readonly XNamespace ManifestNs = "urn:appprofilesafe:manifest:v1";

    private readonly IAppPaths _appPaths;

    public ManifestReader(IAppPaths appPaths)
    {
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    /// <summary>
    /// Throws ArgumentException for a blank path, FileNotFoundException when the file is absent,
    /// whatever the validator throws on a schema failure, and InvalidOperationException for
    /// structural problems.
    /// </summary>
    public ManifestModel ReadManifest(string manifestPath)
    {
        if (string.IsNullOrWhiteSpace(manifestPath))
        {
            throw new ArgumentException("Manifest path is required.", nameof(manifestPath));
        }

        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException($"Manifest not found: {manifestPath}");
        }

        // Validation runs before the model is built, so a file that fails the schema is never
        // turned into a model.
        XmlValidator.ValidateFileAgainstFirstAvailableSchema(
            _appPaths.SchemaFolder,
            manifestPath,
            SchemaConstants.ManifestSchema,
            SchemaConstants.ManifestSchemaLegacy);

        var doc = SafeXmlLoader.Load(manifestPath);
        var root = doc.Root ?? throw new InvalidOperationException("Manifest XML has no root element.");
        // The comparison includes the namespace, so a Manifest element without
        // `urn:appprofilesafe:manifest:v1` is rejected even though its local name matches.
        if (root.Name != ManifestNs + "Manifest")
        {
            throw new InvalidOperationException($"Unexpected root element '{root.Name}'. Expected '{ManifestNs}Manifest'.");
        }

        var createdUtcRaw = root.Attribute("CreatedUtc")?.Value;
        var schemaVersionRaw = root.Attribute("SchemaVersion")?.Value;

        if (string.IsNullOrWhiteSpace(createdUtcRaw))
        {
            throw new InvalidOperationException("Manifest/@CreatedUtc is required but missing.");
        }

        if (string.IsNullOrWhiteSpace(schemaVersionRaw))
        {
            throw new InvalidOperationException("Manifest/@SchemaVersion is required but missing.");
        }

        // AssumeUniversal treats a value without a zone as UTC, and AdjustToUniversal returns it
        // with Kind Utc. A value ending in Z, as written by the builder, also comes back as Utc.
        if (!DateTime.TryParse(
                createdUtcRaw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var createdUtc))
        {
            throw new InvalidOperationException($"Manifest/@CreatedUtc is not a valid xs:dateTime: '{createdUtcRaw}'.");
        }

        var model = new ManifestModel
        {
            CreatedUtc = createdUtc,
            SchemaVersion = schemaVersionRaw
        };

        var metaEl = root.Element(ManifestNs + "Metadata")
            ?? throw new InvalidOperationException("Manifest/Metadata is required but missing.");

        // A missing ProductName becomes an empty string.
        model.Metadata.ProductName = metaEl.Element(ManifestNs + "ProductName")?.Value ?? string.Empty;
        // A missing DataFolderName sets null, which replaces the model's "APS" default.
        model.Metadata.DataFolderName = metaEl.Element(ManifestNs + "DataFolderName")?.Value;

        // An Entry-free manifest is accepted and yields an empty Entries list.
        var entries = root.Elements(ManifestNs + "Entry");
        foreach (var entryEl in entries)
        {
            var entryName = entryEl.Attribute("EntryName")?.Value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(entryName))
            {
                throw new InvalidOperationException("Entry/@EntryName is required but missing/empty.");
            }

            var entryModel = new ManifestEntryModel { EntryName = entryName };

            var registryParent = entryEl.Element(ManifestNs + "Registry")
                ?? throw new InvalidOperationException($"Entry '{entryName}' is missing required Registry element.");

            var availableText = registryParent.Attribute("Available")?.Value;
            if (string.IsNullOrWhiteSpace(availableText))
            {
                throw new InvalidOperationException($"Entry '{entryName}' Registry/@Available is required but missing.");
            }

            // bool.TryParse accepts "true" and "false" in any case, which is what the builder
            // writes for a bool attribute. The xs:boolean forms "1" and "0" fail here.
            if (!bool.TryParse(availableText, out var available))
            {
                throw new InvalidOperationException($"Entry '{entryName}' Registry/@Available is not a valid xs:boolean: '{availableText}'.");
            }

            entryModel.RegistryAvailable = available;

            var registrySha = registryParent.Attribute("Sha256")?.Value;
            // Blank values become null, and other values are trimmed.
            entryModel.RegistrySha256 = string.IsNullOrWhiteSpace(registrySha) ? null : registrySha.Trim();

            var filesParent = entryEl.Element(ManifestNs + "Files")
                ?? throw new InvalidOperationException($"Entry '{entryName}' is missing required Files element.");

            var fileNodes = filesParent.Elements(ManifestNs + "FileOrFolder");
            foreach (var fileEl in fileNodes)
            {
                // Only "Folder" in any case maps to Folder. Any other non-blank value, such as
                // "file" or "Dir", becomes File.
                var itemTypeRaw = fileEl.Attribute("ItemType")?.Value;
                if (string.IsNullOrWhiteSpace(itemTypeRaw))
                {
                    throw new InvalidOperationException($"Entry '{entryName}' FileOrFolder/@ItemType is required but missing.");
                }

                var originPath = fileEl.Element(ManifestNs + "OriginPath")?.Value;
                var safePath = fileEl.Element(ManifestNs + "SafePath")?.Value;
                var sddl = fileEl.Element(ManifestNs + "Sddl")?.Value;
                var sha256Raw = fileEl.Element(ManifestNs + "Sha256")?.Value;

                if (string.IsNullOrWhiteSpace(originPath))
                {
                    throw new InvalidOperationException($"Entry '{entryName}' FileOrFolder/OriginPath is required but missing/empty.");
                }

                if (string.IsNullOrWhiteSpace(safePath))
                {
                    throw new InvalidOperationException($"Entry '{entryName}' FileOrFolder/SafePath is required but missing/empty.");
                }

                // Sddl is stored without trimming, while Sha256 is trimmed. Blank values of either
                // become null.
                entryModel.Files.Add(new FileOrFolderEntry
                {
                    OriginPath = originPath,
                    SafePath = safePath,
                    ItemType = itemTypeRaw.Equals("Folder", StringComparison.OrdinalIgnoreCase)
                        ? FileSystemItemType.Folder
                        : FileSystemItemType.File,
                    Sddl = string.IsNullOrWhiteSpace(sddl) ? null : sddl,
                    Sha256 = string.IsNullOrWhiteSpace(sha256Raw) ? null : sha256Raw.Trim()
                });
            }

            model.Entries.Add(entryModel);
        }

        return model;
    }
}
