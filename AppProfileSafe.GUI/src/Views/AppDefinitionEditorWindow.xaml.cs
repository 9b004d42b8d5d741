/*
 * Code-behind for the definition editor window, answering requests raised by
 * AppDefinitionEditorViewModel by showing dialogs and passing the chosen paths or names back to
 * the view model. The view model is read from DataContext on each call, so handlers do nothing, or
 * return null, when no editor view model is bound. Browse requests open a registry browser window
 * or file and folder pickers. Save-as requests loop on modal name prompts checked against
 * DefinitionService. Closing asks for confirmation while HasUnsavedChanges is set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using AppProfileSafe.GUI.Models;
using AppProfileSafe.GUI.ViewModels;
using AppProfileSafe.GUI.Dialogs;
using AppProfileSafe.Core.Registry;
using AppProfileSafe.Core.Definition;

namespace AppProfileSafe.GUI.Views
{
    /// <summary>
    /// Interaction logic for AppDefinitionEditorWindow.xaml
    /// </summary>
    public partial class AppDefinitionEditorWindow : Window
    {
        public AppDefinitionEditorWindow()
        {
            InitializeComponent();
            
            // Wire up ViewModel events after DataContext is set
            DataContextChanged += OnDataContextChanged;
        }
        
        /// <summary>
        /// Moves the handlers from the previous view model to the new one, so a replaced view model
        /// no longer routes its requests into this window and the new one finds handlers attached.
        /// Either value may be null or a non-editor object, and then that half is skipped.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unwire old ViewModel events
            if (e.OldValue is AppDefinitionEditorViewModel oldVm)
            {
                oldVm.BrowseRegistryRequested -= OnBrowseRegistry;
                oldVm.BrowseFileSystemRequested -= OnBrowseFileSystem;
                oldVm.SaveAsNewNameRequested -= OnSaveAsNewName;
                oldVm.SaveAsCopyNameRequested -= OnSaveAsCopyName;
                oldVm.SwitchedToStructuredMode -= OnSwitchedToStructuredMode;
                oldVm.ImportRegFileRequested -= OnImportRegFile;
            }
            
            // Wire up new ViewModel events
            if (e.NewValue is AppDefinitionEditorViewModel newVm)
            {
                newVm.BrowseRegistryRequested += OnBrowseRegistry;
                newVm.BrowseFileSystemRequested += OnBrowseFileSystem;
                newVm.SaveAsNewNameRequested += OnSaveAsNewName;
                newVm.SaveAsCopyNameRequested += OnSaveAsCopyName;
                newVm.SwitchedToStructuredMode += OnSwitchedToStructuredMode;
                newVm.ImportRegFileRequested += OnImportRegFile;
            }
        }
        
        /// <summary>
        /// Handler for per-entry Browse buttons. The entry travels in the control's Tag, and clicks
        /// from elements without a DefinitionEntryModel tag are ignored. Registry entries open the
        /// registry browser; all other entries go to the file system pickers.
        /// </summary>
        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            if (element.Tag is not DefinitionEntryModel entry)
                return;

            // Determine if this is a registry or file system entry
            if (entry.IsRegistryType)
            {
                OnBrowseRegistry(entry);
            }
            else
            {
                OnBrowseFileSystem(entry);
            }
        }
        
        /// <summary>
        /// Shows the registry browser modally and passes the selection to the editor view model
        /// only when the dialog result is true. The view model receives the entry that started the
        /// browse along with the selection.
        /// </summary>
        private void OnBrowseRegistry(DefinitionEntryModel entry)
        {
            var browserViewModel = new RegistryBrowserViewModel();
            var browserWindow = new RegistryBrowserWindow
            {
                DataContext = browserViewModel,
                Owner = this
            };

            if (browserWindow.ShowDialog() == true)
            {
                var editorVm = DataContext as AppDefinitionEditorViewModel;
                var selectedItems = browserWindow.SelectedItems;

                // Zero or one selected item counts as a single path. With one item, its Path and
                // IsValue are used; with an empty SelectedItems list, the browser's SelectedPath
                // and IsValueSelected are used. For example, three selected items give Count 3 and
                // all go to AddMultipleRegistryEntries.
                if (selectedItems.Count <= 1)
                {
                    // Single selection
                    var path = selectedItems.Count == 1 ? selectedItems[0].Path : browserWindow.SelectedPath;
                    var isValue = selectedItems.Count == 1 ? selectedItems[0].IsValue : browserWindow.IsValueSelected;
                    editorVm?.ApplyRegistryBrowseResult(entry, path, isValue);
                }
                else
                {
                    // Multi-selection
                    editorVm?.AddMultipleRegistryEntries(entry, selectedItems);
                }
            }
        }
        
        /// <summary>
        /// Entries of type File get a single-file open dialog that requires an existing file; any
        /// other type gets a folder picker. The last argument to ApplyFileSystemBrowseResult is
        /// false for the file path and true for the folder path. Cancelling either dialog leaves
        /// the entry unchanged.
        /// </summary>
        private void OnBrowseFileSystem(DefinitionEntryModel entry)
        {
            var editorVm = DataContext as AppDefinitionEditorViewModel;
            
            if (entry.Type == DefinitionEntryType.File)
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select a file",
                    CheckFileExists = true,
                    Multiselect = false
                };
                
                if (dialog.ShowDialog(this) == true)
                {
                    editorVm?.ApplyFileSystemBrowseResult(entry, dialog.FileName, false);
                }
            }
            else
            {
                // For folders, use the FolderBrowserDialog
                var folderDialog = new FolderBrowserDialog();
                if (folderDialog.ShowDialog(this) == true)
                {
                    editorVm?.ApplyFileSystemBrowseResult(entry, folderDialog.SelectedPath, true);
                }
            }
        }
        
        /// <summary>
        /// Asks for the name of a new definition and returns it trimmed. Returns null when no
        /// editor view model is bound, the prompt is cancelled, or the name is blank. A fresh modal
        /// window is built on each pass of the loop. A name with characters invalid in file names,
        /// or one that DefinitionExists reports as taken, shows a warning and prompts again.
        /// </summary>
        private string? OnSaveAsNewName()
        {
            var editorVm = DataContext as AppDefinitionEditorViewModel;
            if (editorVm == null)
                return null;
            
            var definitionService = new DefinitionService(editorVm.AppPaths);
            string? result;
            
            do
            {
                var inputWindow = new Window
                {
                    Title = "Save As New Definition",
                    Width = 450,
                    Height = 180,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize
                };
                
                var panel = new StackPanel { Margin = new Thickness(15) };
                panel.Children.Add(new TextBlock 
                { 
                    Text = "The original file will be kept for compatibility.\nEnter a name for the new definition:", 
                    TextWrapping = TextWrapping.Wrap, 
                    Margin = new Thickness(0, 0, 0, 10) 
                });
                
                var textBox = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
                panel.Children.Add(textBox);
                
                var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                
                result = null;
                var okButton = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 5, 0), IsDefault = true };
                var cancelButton = new Button { Content = "Cancel", Width = 80, IsCancel = true };
                
                // Only the OK handler writes result, capturing the trimmed text before setting
                // DialogResult closes the window.
                okButton.Click += (s, ev) => { result = textBox.Text?.Trim(); inputWindow.DialogResult = true; };
                cancelButton.Click += (s, ev) => { inputWindow.DialogResult = false; };
                
                buttonPanel.Children.Add(okButton);
                buttonPanel.Children.Add(cancelButton);
                panel.Children.Add(buttonPanel);
                
                inputWindow.Content = panel;
                
                // Cancel, Escape (through IsCancel) and the title-bar close all give a non-true
                // result. A blank name is also treated as cancellation here instead of prompting
                // again.
                if (inputWindow.ShowDialog() != true || string.IsNullOrWhiteSpace(result))
                    return null;
                    
                // Validate name
                var invalidChars = System.IO.Path.GetInvalidFileNameChars();
                // Example: "My:App" contains ':', which is in the invalid set, so the warning
                // shows and the loop asks again.
                if (result.IndexOfAny(invalidChars) >= 0)
                {
                    MessageBox.Show("The name contains invalid characters. Please try again.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                
                // Check if name already exists
                if (definitionService.DefinitionExists(result))
                {
                    MessageBox.Show($"A definition with the name '{result}' already exists. Please choose a different name.", "Name Already Exists", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                
                // The name passed both checks, so leave the loop with result set.
                break;
            }
            while (true);
            
            return result;
        }
        
        private void OnSwitchedToStructuredMode()
        {
        }
        
        /// <summary>
        /// Runs ImportRegFileCommand with no parameter. Nothing happens when no editor view model
        /// is bound.
        /// </summary>
        private void ImportReg_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as AppDefinitionEditorViewModel;
            if (viewModel != null)
            {
                viewModel.ImportRegFileCommand.Execute(null);
            }
        }
        
        /// <summary>
        /// Returns the chosen file path, or null if the dialog is cancelled. The filter starts on
        /// .reg files but also offers all files.
        /// </summary>
        private string? OnImportRegFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Registry Export File",
                Filter = "Registry files (*.reg)|*.reg|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            
            if (dialog.ShowDialog(this) != true)
                return null;
            
            return dialog.FileName;
        }
        
        /// <summary>
        /// Uses the same binding check as OnSaveAsNewName, then delegates to
        /// PromptForDefinitionName, which treats a blank name as an error to retry rather than as
        /// cancellation.
        /// </summary>
        private string? OnSaveAsCopyName()
        {
            var editorVm = DataContext as AppDefinitionEditorViewModel;
            if (editorVm == null)
                return null;
            
            var definitionService = new DefinitionService(editorVm.AppPaths);
            
            return PromptForDefinitionName(definitionService);
        }
        
        /// <summary>
        /// Loops on a modal name prompt until the user enters a non-blank name that
        /// DefinitionService does not already know, or cancels, which returns null. Only the OK
        /// button sets DialogResult; Cancel relies on IsCancel, which closes the window with a
        /// false result. The text is read and trimmed after the window closes, so "  Foo  " is
        /// checked and returned as "Foo".
        /// </summary>
        private string? PromptForDefinitionName(IDefinitionService definitionService)
        {
            while (true)
            {
                var inputWindow = new Window
                {
                    Title = "Enter Definition Name",
                    Width = 450,
                    Height = 180,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize
                };
                
                var textBox = new TextBox { Margin = new Thickness(20, 20, 20, 10) };
                var okButton = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 10, 20), IsDefault = true };
                var cancelButton = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(0, 0, 20, 20), IsCancel = true };
                
                var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                buttonPanel.Children.Add(okButton);
                buttonPanel.Children.Add(cancelButton);
                
                var panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = "Definition name:", Margin = new Thickness(20, 15, 20, 0) });
                panel.Children.Add(textBox);
                panel.Children.Add(buttonPanel);
                
                inputWindow.Content = panel;
                
                okButton.Click += (s, ev) => inputWindow.DialogResult = true;
                
                if (inputWindow.ShowDialog() != true)
                    return null;
                    
                var result = textBox.Text?.Trim();
                if (string.IsNullOrWhiteSpace(result))
                {
                    MessageBox.Show("Name cannot be empty.", "Invalid Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                
                // Check if definition already exists
                if (definitionService.DefinitionExists(result))
                {
                    MessageBox.Show($"A definition named '{result}' already exists.", "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
                
                return result;
            }
        }
        
        /// <summary>
        /// When a path box loses focus, asks the view model to validate the entry stored in the
        /// box's Tag. Any non-null Tag is passed through, and nothing happens without one.
        /// </summary>
        private void PathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is { } entry)
            {
                var viewModel = DataContext as AppDefinitionEditorViewModel;
                viewModel?.ValidateEntryPathCommand.Execute(entry);
            }
        }
        
        /// <summary>
        /// Confirms before discarding edits: No cancels the close, and Yes lets it proceed. With no
        /// unsaved changes, or no editor view model bound, the window closes without a prompt.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var viewModel = DataContext as AppDefinitionEditorViewModel;
            if (viewModel != null && viewModel.HasUnsavedChanges)
            {
                var result = MessageBox.Show(
                    "You have unsaved changes. Are you sure you want to close without saving?",
                    "Unsaved Changes",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                            
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
