/*
 * Audit log window that loads its view model's data once the window has loaded and opens a modal
 * AuditDetailsWindow for the selected entry. Double-click, Enter in the grid and the Details
 * button all call ShowDetails. ShowDetails does nothing when no AuditLogViewModel is bound or no
 * entry is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AppProfileSafe.GUI.ViewModels;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.Views;

public partial class AuditLogWindow : Window
{
    public AuditLogWindow()
    {
        InitializeComponent();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        WindowShortcuts.CloseOnEscape(this, e);
    }

    /// <summary>
    /// Declared async void because it is an event handler. InitializeAsync runs only if DataContext
    /// is an AuditLogViewModel at load time.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AuditLogViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowDetails();
    }

    private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so the grid does not also act on Enter itself, such as by moving to
            // the next row.
            e.Handled = true;
            ShowDetails();
        }
    }

    private void DetailsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowDetails();
    }

    private void ShowDetails()
    {
        if (DataContext is not AuditLogViewModel viewModel || viewModel.SelectedEntry == null)
            return;

        var detailsWindow = new AuditDetailsWindow(viewModel.SelectedEntry)
        {
            Owner = this
        };
        detailsWindow.ShowDialog();
    }
}
