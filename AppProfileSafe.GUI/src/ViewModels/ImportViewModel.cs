/*
 * Lets the user choose a mapping from a list: "(no mapping)", the sorted XML files of the mappings
 * folder, and the current mapping if it is not among them. Choosing one updates both the session
 * mapping state and the saved preference. Loading reads the manifest's entry names. The import
 * first runs a dry-run analysis on the thread pool and shows its preview modally. Only when the
 * preview is accepted does the real import run, filtered by the preview. Every share connection
 * opened for the manifest is added to _connections and released only by Dispose. As in export,
 * _cancellation doubles as the busy flag for the commands.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Manifest;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Services;
using AppProfileSafe.GUI.Models;
using AppProfileSafe.GUI.Services;
using AppProfileSafe.GUI.Views;
using AppProfileSafe.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// The import screen: a manifest and the entries to restore, the mapping to apply, a preview of
/// the changes in which items are chosen, then the import with its progress and cancellation.
/// Shares connected for the manifest stay connected until the view model is disposed.
/// </summary>
public sealed class ImportViewModel : ViewModelBase, IDisposable
{
    private const string Component = "Import";
    /// <summary>
    /// This sentinel is both the first list item and the value SelectedMapping compares against to
    /// clear the mapping.
    /// </summary>
    private const string NoMapping = "(no mapping)";
    private readonly IServiceProvider _services;
    private readonly IMappingStateService _mappingState;
    private readonly List<UncConnectionInfo> _connections = new();
    private string _manifestPath = string.Empty;
    private string _selectedMapping;
    private string _statusText = string.Empty;
    private int _progress;
    private int _progressMaximum = 1;
    private CancellationTokenSource? _cancellation;

    public ImportViewModel(IServiceProvider services, SharedGuiService gui)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        SharedGui = gui ?? throw new ArgumentNullException(nameof(gui));
        _mappingState = services.GetRequiredService<IMappingStateService>();

        // The field is set directly, not through SelectedMapping, so building the view model
        // neither changes the mapping state nor rewrites the saved preference.
        _selectedMapping = _mappingState.CurrentMappingFilePath ?? NoMapping;

        MappingFiles.Add(NoMapping);
        if (Directory.Exists(gui.AppPaths.MappingsFolder))
        {
            // Full paths are sorted case-insensitively. A missing folder leaves only the sentinel
            // and possibly the current mapping.
            foreach (string file in Directory.GetFiles(gui.AppPaths.MappingsFolder, "*.xml").Order(StringComparer.OrdinalIgnoreCase))
                MappingFiles.Add(file);
        }
        // A current mapping from outside the folder is appended at the end, so the selection still
        // has a matching list item.
        if (!MappingFiles.Contains(_selectedMapping))
            MappingFiles.Add(_selectedMapping);

        BrowseCommand = new RelayCommand(_ => Browse(), _ => !IsBusy);
        LoadCommand = new RelayCommand(_ => LoadEntries(), _ => !IsBusy);
        ImportCommand = new RelayCommand(async _ => await ImportAsync(), _ => !IsBusy);
        CancelCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsBusy);
    }

    public SharedGuiService SharedGui { get; }

    public string ManifestPath
    {
        get => _manifestPath;
        set => SetProperty(ref _manifestPath, value);
    }

    /// <summary>The manifest's entries; the selected ones are imported.</summary>
    public ObservableCollection<AppEntry> Entries { get; } = new();

    /// <summary>Mapping files of the mappings folder, and the entry for none.</summary>
    public ObservableCollection<string> MappingFiles { get; } = new();

    /// <summary>Choosing a mapping activates it for this session and remembers it.</summary>
    public string SelectedMapping
    {
        get => _selectedMapping;
        set
        {
            // SetProperty returns false for an unchanged value, so picking the same mapping again
            // writes nothing.
            if (!SetProperty(ref _selectedMapping, value))
                return;

            // The sentinel clears both the session mapping and the saved choice. Any other value
            // sets both to that path.
            if (value == NoMapping)
            {
                _mappingState.ClearMappingFilePath();
                MappingPreferences.ClearSelection();
            }
            else
            {
                _mappingState.SetMappingFilePath(value);
                MappingPreferences.SetSelectedMappingFile(value);
            }
        }
    }

    public ObservableCollection<string> Activity { get; } = new();

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public int Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public int ProgressMaximum
    {
        get => _progressMaximum;
        private set => SetProperty(ref _progressMaximum, value);
    }

    public bool IsBusy => _cancellation is not null;

    public ICommand BrowseCommand { get; }
    public ICommand LoadCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Every collected connection is disconnected, and the list is cleared so a second Dispose
    /// disconnects nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (UncConnectionInfo connection in _connections)
            SharedGui.DisconnectShare(connection);
        _connections.Clear();
    }

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Backup manifest",
            Filter = "Manifest (*.xml)|*.xml",
            CheckFileExists = true
        };
        // Cancelling the dialog leaves the path and the loaded entries unchanged.
        if (dialog.ShowDialog() != true)
            return;

        ManifestPath = dialog.FileName;
        // Picking a file loads its entries straight away.
        LoadEntries();
    }

    private void LoadEntries()
    {
        // The list is cleared before the read, so a failed read leaves it empty rather than
        // showing the previous manifest.
        Entries.Clear();
        try
        {
            // The share is connected before the read so that a network path can be opened. Each
            // call may add one more connection to the list.
            ConnectShare();
            foreach (var entry in _services.GetRequiredService<IManifestReader>().ReadManifest(ManifestPath).Entries)
                Entries.Add(new AppEntry(entry.EntryName) { IsValid = true, IsSelected = true });
            StatusText = $"{Entries.Count} entries in the manifest.";
        }
        catch (Exception ex)
        {
            // Any failure is reported here, including one from connecting the share.
            StatusText = "The manifest cannot be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Previews the import of the selected entries; only when the preview is continued are its
    /// selected items imported.
    /// </summary>
    private async Task ImportAsync()
    {
        List<string> names = Entries.Where(e => e.IsSelected).Select(e => e.Name).ToList();
        if (names.Count == 0)
        {
            StatusText = "Load a manifest and choose at least one entry.";
            return;
        }

        // The path is captured once, so the analysis and the import use the same manifest even if
        // ManifestPath is edited during the run.
        string manifestPath = ManifestPath;
        Activity.Clear();
        Progress = 0;
        _cancellation = new CancellationTokenSource();
        OnPropertyChanged(nameof(IsBusy));
        CommandManager.InvalidateRequerySuggested();
        try
        {
            // The share is connected again here, which can add a second connection for the same
            // path.
            ConnectShare();
            StatusText = "Analysing what the import would change…";
            var dryRun = _services.GetRequiredService<IDryRunService>();
            var callback = new GuiProgressCallback(_cancellation.Token, Activity.Add, SetProgress);
            // Analyze is synchronous, so Task.Run keeps it off the UI thread. Its only route to
            // the token is the callback.
            DiffReport report = await Task.Run(() => dryRun.Analyze(manifestPath, names, callback));

            var preview = new MappingPreviewViewModel(report, _mappingState.GetMappingFileName());
            var previewWindow = new MappingPreviewWindow
            {
                DataContext = preview,
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            };
            // Any result other than true ends the run without importing; finally still clears the
            // busy state.
            if (previewWindow.ShowDialog() != true)
            {
                StatusText = "Import cancelled.";
                return;
            }

            StatusText = "Importing…";
            // The import reuses the same callback and the mapping service that is current after
            // the preview. DryRunFilter restricts it to the items the preview left chosen.
            var options = new ImportOptions
            {
                ManifestFilePath = manifestPath,
                AppNamesToImport = names,
                MappingService = _mappingState.CurrentMappingService,
                ProgressCallback = callback,
                IsSimulation = false,
                DryRunFilter = preview.BuildFilter()
            };
            // The task's result is not inspected, so the status always reports "finished";
            // per-item results appear only in the activity list.
            await _services.GetRequiredService<IImportService>().ImportApplicationsAsync(options, _cancellation.Token);
            StatusText = "Import finished; see the activity list for each item.";
        }
        catch (OperationCanceledException)
        {
            StatusText = "Import cancelled.";
        }
        catch (Exception ex)
        {
            SharedGui.Logger.LogError(Component, $"Import failed: {ex}");
            StatusText = "Import failed: " + ex.Message;
        }
        finally
        {
            // Unlike export, no share is disconnected here; the connections stay until Dispose.
            _cancellation.Dispose();
            _cancellation = null;
            OnPropertyChanged(nameof(IsBusy));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void ConnectShare()
    {
        // Only non-null connections are kept, so a local path adds nothing.
        UncConnectionInfo? connection = SharedGui.ConnectShare(ManifestPath);
        if (connection is not null)
            _connections.Add(connection);
    }

    private void SetProgress(int current, int maximum)
    {
        // Same clamp as in export: a maximum of 0 becomes 1.
        ProgressMaximum = Math.Max(maximum, 1);
        Progress = current;
    }
}
