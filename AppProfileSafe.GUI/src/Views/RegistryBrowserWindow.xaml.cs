/*
 * Code-behind for the registry browser dialog. It passes tree selection to the view model and, on
 * OK, captures what was picked.
 */
using System.Windows;
using AppProfileSafe.GUI.Models;
using AppProfileSafe.GUI.ViewModels;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Registry browser dialog. After OK, SelectedItems holds the picked values; with none picked,
/// SelectedPath holds the selected key.
/// </summary>
public partial class RegistryBrowserWindow : Window
{
    public RegistryBrowserWindow()
    {
        InitializeComponent();
    }

    public IReadOnlyList<RegistryBrowserItem> SelectedItems { get; private set; } = Array.Empty<RegistryBrowserItem>();

    public string SelectedPath { get; private set; } = string.Empty;

    public bool IsValueSelected { get; private set; }

    private void KeyTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Anything selected that is not a key node becomes null, which empties the value list.
        if (DataContext is RegistryBrowserViewModel vm)
            vm.SelectedKey = e.NewValue as RegistryKeyNode;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Picked values take precedence over the selected key.
        SelectedItems = ValueList.SelectedItems.Cast<RegistryBrowserItem>().ToList();
        if (SelectedItems.Count > 0)
        {
            // When several values are picked, SelectedPath shows only the first.
            SelectedPath = SelectedItems[0].Path;
            IsValueSelected = true;
        }
        else if ((DataContext as RegistryBrowserViewModel)?.SelectedKey is { } key)
        {
            SelectedPath = key.Path;
            IsValueSelected = false;
        }
        else
        {
            // With neither a value nor a key selected, DialogResult is not set, so the dialog
            // stays open.
            return;
        }
        DialogResult = true;
    }
}
