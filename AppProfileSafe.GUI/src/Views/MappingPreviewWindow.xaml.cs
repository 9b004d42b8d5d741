using System.Windows;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Code-behind for the mapping preview window.
/// </summary>
public partial class MappingPreviewWindow : Window
{
    public MappingPreviewWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handles the Continue button click.
    /// </summary>
    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // Continue makes ShowDialog return true and Cancel makes it return false. Setting
        // DialogResult only works when the window was opened with ShowDialog.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Handles the Cancel button click.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
