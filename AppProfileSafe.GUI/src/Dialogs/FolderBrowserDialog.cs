using System.Windows;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.Dialogs;

/// <summary>
/// Folder picker over WPF's OpenFolderDialog, in the shape the editor calls.
/// </summary>
public sealed class FolderBrowserDialog
{
    public string SelectedPath { get; private set; } = string.Empty;

    /// <summary>True when a folder was chosen; SelectedPath then holds it.</summary>
    public bool? ShowDialog(Window owner)
    {
        var dialog = new OpenFolderDialog();
        bool? result = dialog.ShowDialog(owner);
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
