using System.Collections.ObjectModel;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// A key in the registry browser's tree. Its subkeys are read when it is first expanded; until
/// then a placeholder child makes it expandable.
/// </summary>
public sealed class RegistryKeyNode : ViewModelBase
{
    private readonly RegistryKey _hive;
    private readonly string _subKeyPath;
    private bool _isExpanded;
    private bool _loaded;

    public RegistryKeyNode(RegistryKey hive, string subKeyPath)
    {
        _hive = hive;
        _subKeyPath = subKeyPath;
        Path = subKeyPath.Length == 0 ? hive.Name : hive.Name + "\\" + subKeyPath;
        Name = subKeyPath.Length == 0 ? hive.Name : subKeyPath[(subKeyPath.LastIndexOf('\\') + 1)..];
        Children.Add(new RegistryKeyNode());
    }

    /// <summary>The placeholder child.</summary>
    private RegistryKeyNode()
    {
        _hive = Registry.CurrentUser;
        _subKeyPath = string.Empty;
        Path = Name = "…";
        _loaded = true;
    }

    public string Name { get; }

    /// <summary>Full key path, e.g. HKEY_CURRENT_USER\Software.</summary>
    public string Path { get; }

    public ObservableCollection<RegistryKeyNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (SetProperty(ref _isExpanded, value) && value && !_loaded)
            {
                _loaded = true;
                Children.Clear();
                foreach (string name in ReadKey(key => key.GetSubKeyNames()).Order(StringComparer.OrdinalIgnoreCase))
                    Children.Add(new RegistryKeyNode(_hive, _subKeyPath.Length == 0 ? name : _subKeyPath + "\\" + name));
            }
        }
    }

    /// <summary>Names of this key's values; "@" stands for the default value.</summary>
    public IEnumerable<string> ReadValueNames()
        => ReadKey(key => key.GetValueNames()).Select(n => n.Length == 0 ? "@" : n).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads from the opened key; a key that cannot be opened or read gives nothing.</summary>
    private string[] ReadKey(Func<RegistryKey, string[]> read)
    {
        try
        {
            if (_subKeyPath.Length == 0)
                return read(_hive);

            using RegistryKey? key = _hive.OpenSubKey(_subKeyPath);
            return key is null ? Array.Empty<string>() : read(key);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return Array.Empty<string>();
        }
    }
}
