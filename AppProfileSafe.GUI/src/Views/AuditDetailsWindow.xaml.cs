/*
 * Shows one audit entry by wrapping the given AuditEntryViewModel in an AuditDetailsViewModel as
 * its DataContext; Escape closes the window.
 */
using System.Windows;
using System.Windows.Input;
using AppProfileSafe.GUI.ViewModels;

namespace AppProfileSafe.GUI.Views;

public partial class AuditDetailsWindow : Window
{
    public AuditDetailsWindow(AuditEntryViewModel entry)
    {
        InitializeComponent();
        DataContext = new AuditDetailsViewModel(entry);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        WindowShortcuts.CloseOnEscape(this, e);
    }
}
