using System.Xml.Linq;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Definition;

/// <summary>
/// Loads and validates application definitions from XML.
/// </summary>
public sealed class DefinitionLoader : IDefinitionLoader
{
    /// <summary>
    /// Both root and child elements must be in this namespace; elements in another namespace are
    /// not matched and their entries are silently skipped.
    /// </summary>
    private static readonly XNamespace AppNs = "urn:appprofilesafe:app:v1";

    private readonly IAppPaths _appPaths;

    public DefinitionLoader(IAppPaths appPaths)
    {
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    /// <summary>
    /// Gets the App Definitions folder.
    /// </summary>
    private string AppDefinitionsFolder
    {
        get { return _appPaths.AppDefinitionsFolder; }
    }

    /// <summary>
    /// Loads an AppDefinition from XML with full validation.
    /// </summary>
    /// <param name="entryName">The EntryName/ID of the definition to load</param>
    /// <returns>A validated AppDefinition</returns>
    /// <exception cref="ArgumentException">When entryName is invalid</exception>
    /// <exception cref="FileNotFoundException">When definition file does not exist</exception>
    /// <exception cref="InvalidOperationException">When definition validation fails</exception>
    public AppDefinition LoadDefinition(string entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            throw new ArgumentException("Entry name is required.", nameof(entryName));
        }

        // The trimmed name is used both for the file path and as the EntryName of the result, so "
        // Foo " loads Foo.xml and reports "Foo".
        string trimmedEntry = entryName.Trim();
        string definitionPath = Path.Combine(AppDefinitionsFolder, trimmedEntry + ".xml");

        // Checked before schema validation so a missing file surfaces as FileNotFoundException
        // rather than a validation error.
        if (!File.Exists(definitionPath))
        {
            throw new FileNotFoundException($"Definition not found: {definitionPath}");
        }

        // Validate file against schema (versioned XSD; fallback to legacy filename).
        XmlValidator.ValidateFileAgainstFirstAvailableSchema(
            _appPaths.SchemaFolder,
            definitionPath,
            SchemaConstants.AppSchema,
            SchemaConstants.AppSchemaLegacy);

        // Parse XML
        XDocument doc = SafeXmlLoader.Load(definitionPath);
        // Schema validation precedes parsing, so a file that reaches this point is already known
        // to match the first schema found.
        XElement root = doc.Root ?? throw new InvalidOperationException("Definition XML has no root element.");

        // Verify root element
        if (root.Name != AppNs + "AppDefinition")
        {
            throw new InvalidOperationException(
                $"Unexpected root element '{root.Name}'. Expected '{AppNs}AppDefinition'.");
        }

        // Build AppDefinition model
        AppDefinition definition = new AppDefinition
        {
            EntryName = trimmedEntry,
        };

        // Parse Registry section
        XElement? registryElement = root.Element(AppNs + "Registry");
        if (registryElement is not null)
        {
            // All RegKey entries are collected before any RegValue entry, so document order
            // between the two kinds is not kept.
            foreach (XElement regKey in registryElement.Elements(AppNs + "RegKey"))
            {
                string path = regKey.Value.Trim();
                // Blank or whitespace-only entries are dropped rather than rejected, so the loaded
                // lists never contain empty paths.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    definition.RegistryKeyPaths.Add(path);
                }
            }

            foreach (XElement regValue in registryElement.Elements(AppNs + "RegValue"))
            {
                string path = regValue.Value.Trim();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    definition.RegistryValuePaths.Add(path);
                }
            }
        }

        // Parse Files section
        XElement? filesElement = root.Element(AppNs + "Files");
        // A missing section leaves the matching lists empty; an empty definition is valid here.
        if (filesElement is not null)
        {
            foreach (XElement folder in filesElement.Elements(AppNs + "Folder"))
            {
                string path = folder.Value.Trim();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    definition.FolderPaths.Add(path);
                }
            }

            foreach (XElement file in filesElement.Elements(AppNs + "File"))
            {
                string path = file.Value.Trim();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    definition.FilePaths.Add(path);
                }
            }
        }

        return definition;
    }
}
