namespace AppProfileSafe.GUI.Models;

/// <summary>
/// Kind of a path in an application definition, one per list of AppDefinition.
/// </summary>
public enum DefinitionEntryType
{
    RegistryKey,
    RegistryValue,
    Folder,
    File
}
