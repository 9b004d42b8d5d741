namespace AppProfileSafe.GUI.Models;

/// <summary>
/// A key or value picked in the registry browser; a value's path is its key path, a backslash and
/// the value name.
/// </summary>
public sealed class RegistryBrowserItem
{
    public RegistryBrowserItem(string path, bool isValue)
    {
        Path = path;
        IsValue = isValue;
    }

    public string Path { get; }

    public bool IsValue { get; }
}
