using System.ComponentModel;
using System.Windows;
using AppProfileSafe.GUI.ViewModels;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Code-behind for the MappingWindow. Handles window behaviors that require code-behind.
/// </summary>
public partial class MappingWindow
{
    public MappingWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Handles the Closing event for unsaved changes confirmation.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        MappingViewModel? vm = DataContext as MappingViewModel;
        // Asks only when the view model requires confirmation; any other DataContext closes
        // without asking.
        if (vm != null && vm.RequiresCloseConfirmation)
        {
            MessageBoxResult result = MessageBox.Show(
                "You have unsaved changes. Are you sure you want to close without saving?",
                "Unsaved Changes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Cancelling Closing keeps the window open with its edits; Yes lets it close and the
            // unsaved changes are lost.
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }
    }
}
