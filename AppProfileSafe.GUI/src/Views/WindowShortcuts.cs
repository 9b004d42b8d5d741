using System.Windows;
using System.Windows.Input;

namespace AppProfileSafe.GUI.Views;

/// <summary>Keyboard shortcuts shared by the windows.</summary>
public static class WindowShortcuts
{
    /// <summary>Closes the window when Escape was pressed.</summary>
    public static void CloseOnEscape(Window window, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        e.Handled = true;
        window.Close();
    }
}
