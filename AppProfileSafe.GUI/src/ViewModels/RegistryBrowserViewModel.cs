using System.Collections.ObjectModel;
using AppProfileSafe.GUI.Models;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// The registry browser: the hives as a tree loaded as it is opened, and the values of the
/// selected key.
/// </summary>
public sealed class RegistryBrowserViewModel : ViewModelBase
{
    private RegistryKeyNode? _selectedKey;

    public RegistryBrowserViewModel()
    {
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine, Registry.ClassesRoot, Registry.Users, Registry.CurrentConfig })
            RootKeys.Add(new RegistryKeyNode(hive, string.Empty));
    }

    public ObservableCollection<RegistryKeyNode> RootKeys { get; } = new();

    /// <summary>Values of the selected key, as items ready to be picked.</summary>
    public ObservableCollection<RegistryBrowserItem> Values { get; } = new();

    public RegistryKeyNode? SelectedKey
    {
        get => _selectedKey;
        set
        {
            if (!SetProperty(ref _selectedKey, value))
                return;

            Values.Clear();
            if (value is not null)
            {
                foreach (string name in value.ReadValueNames())
                    Values.Add(new RegistryBrowserItem(value.Path + "\\" + name, isValue: true));
            }
        }
    }
}
