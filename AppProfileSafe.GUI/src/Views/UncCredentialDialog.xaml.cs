using System.Windows;
using System.Windows.Controls;
using AppProfileSafe.GUI.ViewModels;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Asks for a UNC share's credentials. A PasswordBox cannot be bound, so its text is copied to the
/// view model as it changes.
/// </summary>
public partial class UncCredentialDialog : Window
{
    public UncCredentialDialog()
    {
        InitializeComponent();
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is UncCredentialViewModel vm)
            vm.Password = ((PasswordBox)sender).Password;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
