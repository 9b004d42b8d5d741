/*
 * Code-behind for the import window that answers the shared GUI service's UNC credential requests
 * with a modal credential dialog, subscribing on Loaded and unsubscribing on Closed.
 */
using System.Windows;
using AppProfileSafe.Core.Services;
using AppProfileSafe.GUI.Services;
using AppProfileSafe.GUI.ViewModels;
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Code-behind for ImportWindow. Wires SharedGuiService.RequestUncCredentials to a modal UNC credential dialog.
/// </summary>
public partial class ImportWindow
{
    /// <summary>
    /// The same delegate instance is kept so OnClosed can unsubscribe exactly what OnLoaded added.
    /// </summary>
    private Func<string, UncConnectionInfo?>? _uncHandler;

    public ImportWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ImportViewModel? vm = DataContext as ImportViewModel;
        if (vm == null) return;
        SharedGuiService sharedGui = vm.SharedGui;
        // A network share service is created only if the shared service lacks one.
        if (!sharedGui.HasNetworkShareService)
        {
            sharedGui.SetNetworkShareService(new NetworkShareService(sharedGui.Logger));
        }
        _uncHandler = OnRequestUncCredentials;
        sharedGui.RequestUncCredentials += _uncHandler;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (_uncHandler == null) return;
        ImportViewModel? vm = DataContext as ImportViewModel;
        // The field is cleared only once the delegate has been removed from this view model's
        // service.
        if (vm != null)
        {
            vm.SharedGui.RequestUncCredentials -= _uncHandler;
            _uncHandler = null;
        }
    }

    private UncConnectionInfo? OnRequestUncCredentials(string shareRoot)
    {
        ImportViewModel? vm = DataContext as ImportViewModel;
        if (vm == null) return null;
        // The dialog uses its own NetworkShareService instance, not the shared one.
        UncCredentialViewModel credVm = new UncCredentialViewModel(
            new NetworkShareService(vm.SharedGui.Logger), shareRoot);
        UncCredentialDialog dialog = new UncCredentialDialog { DataContext = credVm, Owner = this };
        // Any result other than true, whether Cancel or the close box, returns null, meaning no
        // credentials were supplied.
        if (dialog.ShowDialog() != true) return null;
        return credVm.BuildConnectionInfo();
    }
}
