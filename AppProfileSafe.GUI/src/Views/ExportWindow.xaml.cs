/*
 * Code-behind for the export window. It wires the shared GUI service's UNC credential request to a
 * modal credential dialog: the handler is subscribed on Loaded and removed on Closed. It also
 * opens the definition editor in three cases: a new definition, an existing one, or one that
 * failed validation. Each case builds a DefinitionService over the view model's app paths and
 * shows the editor modally. After the editor closes, any names the editor reports as created are
 * added to the export list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using AppProfileSafe.Core.Definition;
using AppProfileSafe.Core.Services;
using AppProfileSafe.GUI.Models;
using AppProfileSafe.GUI.Services;
using AppProfileSafe.GUI.ViewModels;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Code-behind for ExportWindow. Wires SharedGuiService.RequestUncCredentials to a modal UNC credential dialog.
/// </summary>
public partial class ExportWindow
{
    /// <summary>
    /// Holds the exact delegate that OnLoaded subscribed, so OnClosed can remove that same
    /// instance. Null means nothing is currently subscribed.
    /// </summary>
    private Func<string, UncConnectionInfo?>? _uncHandler;

    public ExportWindow()
    {
        InitializeComponent();
        // DataContext is read in Loaded rather than in the constructor, so a view model assigned
        // after construction is still picked up.
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Without an ExportViewModel nothing is wired, so no credential prompt will be answered by
        // this window.
        ExportViewModel? vm = DataContext as ExportViewModel;
        if (vm == null) return;
        SharedGuiService sharedGui = vm.SharedGui;
        // A network share service is created only when none is set, so an existing one on the
        // shared service is kept.
        if (!sharedGui.HasNetworkShareService)
        {
            sharedGui.SetNetworkShareService(new NetworkShareService(sharedGui.Logger));
        }
        // Stored in the field before subscribing, so the unsubscribe in OnClosed uses the
        // identical delegate.
        _uncHandler = OnRequestUncCredentials;
        sharedGui.RequestUncCredentials += _uncHandler;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Nothing to undo if OnLoaded returned early or the handler was already removed.
        if (_uncHandler == null) return;
        ExportViewModel? vm = DataContext as ExportViewModel;
        if (vm != null)
        {
            vm.SharedGui.RequestUncCredentials -= _uncHandler;
            // The field is cleared only after the delegate has actually been removed.
            _uncHandler = null;
        }
    }

    /// <summary>
    /// Answers a credential request for the given share root. It returns null when there is no view
    /// model or the dialog is not confirmed; otherwise it returns the connection info built from
    /// the dialog's view model.
    /// </summary>
    private UncConnectionInfo? OnRequestUncCredentials(string shareRoot)
    {
        ExportViewModel? vm = DataContext as ExportViewModel;
        if (vm == null) return null;
        // The dialog gets its own NetworkShareService instance, separate from the one set on the
        // shared service in OnLoaded.
        UncCredentialViewModel credVm = new UncCredentialViewModel(
            new NetworkShareService(vm.SharedGui.Logger), shareRoot);
        UncCredentialDialog dialog = new UncCredentialDialog { DataContext = credVm, Owner = this };
        // ShowDialog returns bool?, so Cancel or the close box (false or null) both produce null
        // here.
        if (dialog.ShowDialog() != true) return null;
        return credVm.BuildConnectionInfo();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute hands the URL to the shell, so the system's default handler opens it.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true
        });
        e.Handled = true;
    }

    /// <summary>
    /// Click handler for the edit link in the Export section. Opens the definition editor for the clicked app.
    /// </summary>
    private void ExportEditLink_Click(object sender, RoutedEventArgs e)
    {
        // The hyperlink's Tag carries the bound AppEntry; clicks whose sender or Tag is anything
        // else are ignored.
        if (sender is Hyperlink hyperlink && hyperlink.Tag is AppEntry appEntry)
        {
            OpenDefinitionEditor(appEntry.Name);
        }
    }

    /// <summary>
    /// Click handler for invalid-definition edit/diagnose links.
    /// </summary>
    private void InvalidEditLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Hyperlink hyperlink && hyperlink.Tag is AppEntry appEntry)
        {
            OpenInvalidDefinitionEditor(appEntry);
        }
    }

    /// <summary>
    /// Runs the sequence: prompt for a unique name, create the definition, edit it modally, then
    /// list the new names.
    /// </summary>
    private void CreateNewDefinition_Click(object sender, RoutedEventArgs e)
    {
        ExportViewModel? vm = DataContext as ExportViewModel;
        if (vm == null) return;
        try
        {
            IAppPaths paths = vm.SharedGui.AppPaths;
            DefinitionService definitionService =
                new DefinitionService(paths);

            string? newName = PromptForDefinitionName(definitionService);
            // A null or blank result means the prompt was cancelled.
            if (string.IsNullOrWhiteSpace(newName)) return;

            AppDefinition newDefinition = definitionService.CreateDefinition(newName);
            AppDefinitionEditorViewModel editorVm =
                new AppDefinitionEditorViewModel(definitionService, paths, newDefinition);
            AppDefinitionEditorWindow editorWindow = new AppDefinitionEditorWindow
            {
                DataContext = editorVm,
                Owner = this
            };
            // Blocks until the editor closes. The new name is then added whatever happened in the
            // editor, followed by any names in CreatedNewNames.
            editorWindow.ShowDialog();

            vm.AddAppIfNotExists(newName);
            foreach (string createdName in editorVm.CreatedNewNames)
            {
                vm.AddAppIfNotExists(createdName);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // This handler is placed before the general Exception handler, so a permission failure
            // on the definitions folder gets its own guidance instead of the generic error.
            MessageBox.Show(
                "Cannot create the definition because the app-definitions folder is not writable for your account:\n" + ex.Message + "\n\nRun AppProfileSafe as administrator, or ask an administrator to grant your account write access to:\n%ProgramData%\\IT-Consulting Brabenia\\AppProfileSafe\\AppDefinitions",
                "Access denied", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to create definition:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the named definition and edits it. Any failure while loading or editing is shown as an
    /// error box rather than propagated.
    /// </summary>
    private void OpenDefinitionEditor(string entryName)
    {
        ExportViewModel? vm = DataContext as ExportViewModel;
        if (vm == null) return;
        try
        {
            IAppPaths paths = vm.SharedGui.AppPaths;
            DefinitionService definitionService =
                new DefinitionService(paths);
            DefinitionLoader definitionLoader =
                new DefinitionLoader(paths);
            AppDefinition definition = definitionLoader.LoadDefinition(entryName);
            AppDefinitionEditorViewModel editorVm =
                new AppDefinitionEditorViewModel(definitionService, paths, definition);
            AppDefinitionEditorWindow editorWindow = new AppDefinitionEditorWindow
            {
                DataContext = editorVm,
                Owner = this
            };
            editorWindow.ShowDialog();

            // Names the editor created during the session (for example through save-as) are added
            // to the export list.
            foreach (string createdName in editorVm.CreatedNewNames)
            {
                vm.AddAppIfNotExists(createdName);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to open definition editor:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Used for entries whose definition failed validation: the editor is given the raw file path
    /// and the error instead of a parsed AppDefinition.
    /// </summary>
    private void OpenInvalidDefinitionEditor(AppEntry appEntry)
    {
        ExportViewModel? vm = DataContext as ExportViewModel;
        if (vm == null) return;
        try
        {
            IAppPaths paths = vm.SharedGui.AppPaths;
            DefinitionService definitionService =
                new DefinitionService(paths);
            // The file is expected at AppDefinitionsFolder plus the entry name plus ".xml"; an
            // entry named "Foo" maps to Foo.xml.
            string definitionFilePath = System.IO.Path.Combine(paths.AppDefinitionsFolder, appEntry.Name + ".xml");

            // A missing file is reported and the editor is not opened.
            if (!System.IO.File.Exists(definitionFilePath))
            {
                MessageBox.Show(
                    "Definition file not found:\n" + definitionFilePath,
                    "File Not Found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Legacy means the file mentions the namespace prefix but not the v1 form:
            // "urn:appprofilesafe:app:v0" gives true, and "urn:appprofilesafe:app:v1" gives false.
            // A read failure leaves it false.
            bool hasLegacyNamespace = false;
            try
            {
                string xmlContent = System.IO.File.ReadAllText(definitionFilePath);
                hasLegacyNamespace = xmlContent.Contains("urn:appprofilesafe:app:") &&
                                     !xmlContent.Contains("urn:appprofilesafe:app:v1");
            }
            catch
            {
                // Best effort only
            }

            // A null validation error is replaced with fallback text, so the editor always
            // receives a message.
            string validationError = appEntry.ValidationError ?? "Unknown validation error.";
            AppDefinitionEditorViewModel editorVm = new AppDefinitionEditorViewModel(
                definitionService,
                paths,
                appEntry.Name,
                definitionFilePath,
                validationError,
                hasLegacyNamespace);
            AppDefinitionEditorWindow editorWindow = new AppDefinitionEditorWindow
            {
                DataContext = editorVm,
                Owner = this
            };
            editorWindow.ShowDialog();

            foreach (string createdName in editorVm.CreatedNewNames)
            {
                vm.AddAppIfNotExists(createdName);
            }

            // The entry is re-read only after a successful save. Its fields are copied onto the
            // existing AppEntry instance instead of replacing it; if the reload returns null, the
            // entry is left unchanged.
            if (editorVm.SaveSucceeded)
            {
                AppEntry? refreshedEntry = vm.SharedGui.LoadSingleApplication(appEntry.Name);
                if (refreshedEntry != null)
                {
                    appEntry.IsValid = refreshedEntry.IsValid;
                    appEntry.ValidationError = refreshedEntry.ValidationError;
                    appEntry.Description = refreshedEntry.Description;
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to open definition editor:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a small input window in code and loops until the user enters a name that is valid and
    /// unused, or cancels. It returns the trimmed name or null.
    /// </summary>
    private static string? PromptForDefinitionName(IDefinitionService definitionService)
    {
        string? result;
        while (true)
        {
            // Reset on each pass; only the OK handler sets it.
            result = null;
            // A new window is built on each pass because a closed WPF Window cannot be shown
            // again.
            Window inputWindow = new Window
            {
                Title = "New App Definition",
                Width = 400,
                Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };

            StackPanel stackPanel = new StackPanel { Margin = new Thickness(15) };
            stackPanel.Children.Add(new TextBlock { Text = "Enter a name for the new definition:" });

            TextBox textBox = new TextBox { Margin = new Thickness(0, 10, 0, 10) };
            stackPanel.Children.Add(textBox);

            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // IsDefault makes Enter press OK, and IsCancel makes Esc close with a false result.
            Button okButton = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 5, 0), IsDefault = true };
            Button cancelButton = new Button { Content = "Cancel", Width = 80, IsCancel = true };

            okButton.Click += (s, ev) =>
            {
                // Trimmed, so "  Foo " becomes "Foo". Setting DialogResult closes the modal
                // window.
                result = textBox.Text?.Trim();
                inputWindow.DialogResult = true;
            };

            cancelButton.Click += (s, ev) => inputWindow.DialogResult = false;

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            stackPanel.Children.Add(buttonPanel);
            inputWindow.Content = stackPanel;

            // Cancel, or a name that is blank after trimming, ends the loop with null.
            if (inputWindow.ShowDialog() != true || string.IsNullOrWhiteSpace(result)) return null;

            // A name containing a file-name-invalid character such as '/' in "a/b" is rejected,
            // and the prompt reopens.
            if (result.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                MessageBox.Show(
                    "The name contains invalid characters. Please try again.",
                    "Invalid Name",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                continue;
            }

            // An existing name reopens the prompt instead of letting the new definition replace
            // it.
            if (definitionService.DefinitionExists(result))
            {
                MessageBox.Show(
                    "A definition with the name '" + result + "' already exists. Please choose a different name.",
                    "Name Already Exists",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                continue;
            }

            break;
        }

        return result;
    }
}
