using System.Xml.Linq;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Definition;

/// <summary>
/// Creates, saves, deletes, and validates application definitions.
/// </summary>
public sealed class DefinitionService : IDefinitionService
{
    private readonly IAppPaths _appPaths;
    private static readonly XNamespace AppNs = "urn:appprofilesafe:app:v1";

    public DefinitionService(IAppPaths appPaths)
    {
        _appPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    /// <summary>
    /// Creates a new empty AppDefinition with the specified entry name.
    /// </summary>
    /// <param name="entryName">The EntryName/ID for the new definition</param>
    /// <returns>A new AppDefinition with the specified entry name</returns>
    /// <exception cref="ArgumentException">When entryName is empty or whitespace</exception>
    /// <exception cref="InvalidOperationException">When a definition with this name already exists</exception>
    public AppDefinition CreateDefinition(string entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            throw new ArgumentException("Entry name is required.", nameof(entryName));
        }

        string trimmedEntry = entryName.Trim();

        // The check uses the trimmed name, matching the file name that SaveDefinition will write.
        if (DefinitionExists(trimmedEntry))
        {
            throw new InvalidOperationException($"A definition with the name '{trimmedEntry}' already exists.");
        }

        AppDefinition definition = new AppDefinition
        {
            EntryName = trimmedEntry,
        };

        // The new definition is written to disk at once, so a second CreateDefinition with the
        // same name fails with InvalidOperationException.
        SaveDefinition(definition);
        return definition;
    }

    /// <summary>
    /// Saves an AppDefinition to its own XML file in the App Definitions folder.
    /// </summary>
    /// <param name="definition">The definition to save</param>
    /// <exception cref="ArgumentNullException">When definition is null</exception>
    /// <exception cref="ArgumentException">When EntryName is empty</exception>
    public void SaveDefinition(AppDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        if (string.IsNullOrWhiteSpace(definition.EntryName))
        {
            // EntryName is not trimmed here; callers that skip CreateDefinition should trim it
            // themselves, or the file name and the EntryName attribute will keep surrounding
            // spaces.
            throw new ArgumentException("EntryName is required.");
        }

        XDocument xmlDoc = BuildXDocument(definition);
        string definitionPath = GetFilePath(definition.EntryName);

        // Ensure subfolder exists.
        Directory.CreateDirectory(Path.GetDirectoryName(definitionPath)!);

        // The XML goes to a temporary file first and is validated there; if the schema check
        // throws, the existing definition file is left as it was.
        AtomicFileWriter.SaveXDocument(xmlDoc, definitionPath, tempPath =>
        {
            // Validate the temporary file before applying it.
            Utils.XmlValidator.ValidateFileAgainstFirstAvailableSchema(
                _appPaths.SchemaFolder,
                tempPath,
                SchemaConstants.AppSchema);
        });
    }

    /// <summary>
    /// Deletes a definition file by EntryName.
    /// </summary>
    /// <param name="entryName">The entry name of the definition to delete</param>
    public void DeleteDefinition(string entryName)
    {
        if (string.IsNullOrWhiteSpace(entryName))
        {
            throw new ArgumentException("Entry name is required.", nameof(entryName));
        }

        string definitionPath = GetFilePath(entryName.Trim());

        // Deleting a name that has no file is a no-op, so repeated deletes do not throw.
        if (File.Exists(definitionPath))
        {
            File.Delete(definitionPath);
        }
    }

    /// <summary>
    /// Checks if a definition with this EntryName already exists.
    /// </summary>
    /// <param name="entryName">The entry name to check</param>
    /// <returns>True if a definition with this name already exists</returns>
    public bool DefinitionExists(string entryName)
    {
        // Blank names report false instead of throwing, so callers can probe without guarding.
        if (string.IsNullOrWhiteSpace(entryName))
        {
            return false;
        }

        string definitionPath = GetFilePath(entryName.Trim());
        return File.Exists(definitionPath);
    }

    /// <summary>
    /// Validates a definition and returns any validation errors.
    /// </summary>
    /// <param name="definition">The definition to validate</param>
    /// <returns>A list of validation errors (empty if valid)</returns>
    public List<string> ValidateDefinition(AppDefinition? definition)
    {
        // Errors accumulate rather than stopping at the first, so one call reports every problem.
        List<string> errors = new List<string>();

        if (definition is null)
        {
            errors.Add("Definition is null.");
            return errors;
        }

        // Check for empty paths in lists
        var pathLists = new List<(string Name, List<string> Paths)>
        {
            ("RegKey", definition.RegistryKeyPaths),
            ("RegValue", definition.RegistryValuePaths),
            ("Folder", definition.FolderPaths),
            ("File", definition.FilePaths)
        };

        foreach (var (kind, paths) in pathLists)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(paths[i]))
                {
                    // Entry numbers are 1-based within each kind, e.g. the third Folder reads
                    // "Folder entry 3".
                    errors.Add($"{kind} entry {i + 1} has an empty path.");
                }
            }
        }

        // Check for duplicate paths within the same type
        var allPaths = definition.RegistryKeyPaths
            .Select(p => ("RegKey", p))
            .Concat(definition.RegistryValuePaths.Select(p => ("RegValue", p)))
            .Concat(definition.FolderPaths.Select(p => ("Folder", p)))
            .Concat(definition.FilePaths.Select(p => ("File", p)))
            .ToList();

        // Case-insensitive, so "HKCU\Software\App" and "hkcu\software\app" under RegKey count as
        // duplicates; the same path under RegKey and Folder does not, because the kind is part of
        // the key.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (type, path) in allPaths)
        {
            string key = $"{type}:{path}";
            // Each extra copy adds one error, so a path listed three times gives two duplicate
            // errors.
            if (!seen.Add(key))
            {
                errors.Add($"Duplicate entry: {type} '{path}'.");
            }
        }

        return errors;
    }

    /// <summary>
    /// Builds an XDocument from an AppDefinition model.
    /// </summary>
    private static XDocument BuildXDocument(AppDefinition definition)
    {
        // SchemaVersion is fixed at 1.0.0 to match the only schema used when saving.
        XElement root = new XElement(AppNs + "AppDefinition",
            new XAttribute("EntryName", definition.EntryName),
            new XAttribute("SchemaVersion", SchemaConstants.AppSchemaVersion));

        // Build Registry section
        if (definition.RegistryKeyPaths.Count > 0 || definition.RegistryValuePaths.Count > 0)
        {
            XElement registry = new XElement(AppNs + "Registry");

            // Keys are written before values, matching the order the loader reads them in.
            foreach (string regKeyPath in definition.RegistryKeyPaths)
            {
                registry.Add(new XElement(AppNs + "RegKey", regKeyPath));
            }

            foreach (string regValuePath in definition.RegistryValuePaths)
            {
                registry.Add(new XElement(AppNs + "RegValue", regValuePath));
            }

            root.Add(registry);
        }

        // Build Files section
        if (definition.FolderPaths.Count > 0 || definition.FilePaths.Count > 0)
        {
            XElement files = new XElement(AppNs + "Files");

            foreach (string folderPath in definition.FolderPaths)
            {
                files.Add(new XElement(AppNs + "Folder", folderPath));
            }

            foreach (string filePath in definition.FilePaths)
            {
                files.Add(new XElement(AppNs + "File", filePath));
            }

            root.Add(files);
        }

        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    /// <summary>
    /// Gets the file path for a definition by its EntryName.
    /// </summary>
    private string GetFilePath(string entryName)
    {
        return Path.Combine(_appPaths.AppDefinitionsFolder, entryName + ".xml");
    }
}
