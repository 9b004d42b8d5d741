/*
 * Lists the application definitions loaded at construction in two collections, Apps and
 * InvalidApps. Each entry moves between them whenever its IsValid flag changes. An export takes
 * the selected entries of Apps only and writes them to the manifest path. Reports arrive through a
 * GuiProgressCallback. _cancellation doubles as the busy flag: it is created at the start of a run
 * and disposed and cleared in finally. Each of those changes raises IsBusy and asks WPF to
 * re-query the commands, so Browse, Export and Cancel enable and disable together. The share
 * connected for the manifest path is disconnected when the run ends, whatever its outcome.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using AppProfileSafe.Core.Services;
using AppProfileSafe.GUI.Models;
using AppProfileSafe.GUI.Services;
using AppProfileSafe.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// The export screen: the definitions to choose from (valid and invalid apart), the manifest to
/// write, and the export run with its progress and cancellation.
/// </summary>
public sealed class ExportViewModel : ViewModelBase
{
    private const string Component = "Export";
    private readonly IServiceProvider _services;
    private string _manifestPath = string.Empty;
    private string _statusText = string.Empty;
    private int _progress;
    /// <summary>
    /// The maximum starts at 1, and SetProgress never sets it lower, so the progress bar never has
    /// a zero range.
    /// </summary>
    private int _progressMaximum = 1;
    private CancellationTokenSource? _cancellation;

    public ExportViewModel(IServiceProvider services, SharedGuiService gui)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        SharedGui = gui ?? throw new ArgumentNullException(nameof(gui));

        foreach (AppEntry entry in SharedGui.LoadApplications())
            AddByValidity(entry);

        // These predicates read IsBusy. ExportAsync calls
        // CommandManager.InvalidateRequerySuggested each time IsBusy changes, so they are asked
        // again.
        BrowseCommand = new RelayCommand(_ => Browse(), _ => !IsBusy);
        // ExportAsync catches its own exceptions, so this async lambda does not fault on a failed
        // export.
        ExportCommand = new RelayCommand(async _ => await ExportAsync(), _ => !IsBusy);
        CancelCommand = new RelayCommand(_ => _cancellation?.Cancel(), _ => IsBusy);
    }

    public SharedGuiService SharedGui { get; }

    public ObservableCollection<AppEntry> Apps { get; } = new();

    /// <summary>Definitions that failed to load; they can be opened in the editor, not exported.</summary>
    public ObservableCollection<AppEntry> InvalidApps { get; } = new();

    public ObservableCollection<string> Activity { get; } = new();

    public string ManifestPath
    {
        get => _manifestPath;
        set => SetProperty(ref _manifestPath, value);
    }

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
    public ICommand ExportCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>Lists a definition created in the editor unless an entry of that name is listed.</summary>
    public void AddAppIfNotExists(string name)
    {
        // Names are compared case-insensitively across both lists, so "Foo" and "foo" count as the
        // same entry. When the definition cannot be loaded (null), nothing is listed.
        if (Apps.Concat(InvalidApps).Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            return;

        AppEntry? entry = SharedGui.LoadSingleApplication(name);
        if (entry is not null)
            AddByValidity(entry);
    }

    /// <summary>Lists the entry by its validity and moves it to the other list when that changes.</summary>
    private void AddByValidity(AppEntry entry)
    {
        (entry.IsValid ? Apps : InvalidApps).Add(entry);
        // The handler reacts only to IsValid. It removes the entry from the old list and appends
        // it to the new one, so a valid entry that turns invalid leaves Apps and ends up last in
        // InvalidApps.
        entry.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(AppEntry.IsValid))
                return;
            (entry.IsValid ? InvalidApps : Apps).Remove(entry);
            (entry.IsValid ? Apps : InvalidApps).Add(entry);
        };
    }

    private void Browse()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Backup manifest",
            FileName = "manifest.xml",
            Filter = "Manifest (*.xml)|*.xml"
        };
        // ShowDialog returns bool?. Only true (Save pressed) changes the path; cancelling keeps
        // the old one.
        if (dialog.ShowDialog() == true)
            ManifestPath = dialog.FileName;
    }

    private async Task ExportAsync()
    {
        // Only entries in Apps count, so a selection in InvalidApps is ignored.
        List<string> names = Apps.Where(a => a.IsSelected).Select(a => a.Name).ToList();
        // This early return happens before the busy state is set, so a rejected request leaves
        // every command as it was.
        if (names.Count == 0 || string.IsNullOrWhiteSpace(ManifestPath))
        {
            StatusText = "Choose at least one application and the manifest path.";
            return;
        }

        Activity.Clear();
        Progress = 0;
        _cancellation = new CancellationTokenSource();
        OnPropertyChanged(nameof(IsBusy));
        CommandManager.InvalidateRequerySuggested();
        StatusText = "Exporting…";
        // The connection is declared outside try so finally can hand it to DisconnectShare. It
        // stays null when ConnectShare throws or returns null.
        UncConnectionInfo? connection = null;
        try
        {
            connection = SharedGui.ConnectShare(ManifestPath);
            var exportService = _services.GetRequiredService<IExportService>();
            var callback = new GuiProgressCallback(_cancellation.Token, Activity.Add, SetProgress);
            // The callback and the call get the same token, so Cancel reaches both.
            bool completed = await exportService.ExportApplicationsAsync(names, ManifestPath, callback, _cancellation.Token);

            // A null list is treated as no failures. For example, a completed export with two
            // failed keys shows the incomplete message listing both.
            List<string> failed = exportService.FailedRegistryExports ?? new List<string>();
            StatusText = !completed
                ? "Export failed; see the activity list and the application log."
                : failed.Count > 0
                    ? $"Export written, but the backup is incomplete. Failed registry exports: {string.Join(", ", failed)}"
                    : $"Export successful: {ManifestPath}";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so it is reported as cancelled,
            // not logged as a failure.
            StatusText = "Export cancelled.";
        }
        catch (Exception ex)
        {
            SharedGui.Logger.LogError(Component, $"Export failed: {ex}");
            StatusText = "Export failed: " + ex.Message;
        }
        finally
        {
            // These steps run on every path out of try. They leave _cancellation null, so IsBusy
            // is false again.
            SharedGui.DisconnectShare(connection);
            _cancellation.Dispose();
            _cancellation = null;
            OnPropertyChanged(nameof(IsBusy));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void SetProgress(int current, int maximum)
    {
        // A maximum of 0 becomes 1, while current is passed through unchanged.
        ProgressMaximum = Math.Max(maximum, 1);
        Progress = current;
    }
}
