/*
 * Holds the audit log rows and a status line for the log window. Nothing is loaded until
 * InitializeAsync is called. That method reads every entry through the report service on a
 * thread-pool thread, then rebuilds the rows after the await.
 */
using System.Collections.ObjectModel;
using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>Entries of the audit log, loaded through <see cref="AuditReportService"/>.</summary>
public sealed class AuditLogViewModel : ViewModelBase
{
    private readonly AuditReportService _reportService;
    private AuditEntryViewModel? _selectedEntry;
    private string _statusText = string.Empty;

    public AuditLogViewModel(AuditReportService reportService)
    {
        _reportService = reportService ?? throw new ArgumentNullException(nameof(reportService));
    }

    public ObservableCollection<AuditEntryViewModel> Entries { get; } = [];

    public AuditEntryViewModel? SelectedEntry
    {
        get => _selectedEntry;
        set => SetProperty(ref _selectedEntry, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>Reads all entries off the UI thread and lists them in sequence order.</summary>
    public async Task InitializeAsync()
    {
        StatusText = "Loading…";
        var entries = await Task.Run(_reportService.ReadAllEntries);

        // Clearing first means a second call replaces the rows instead of appending duplicates.
        Entries.Clear();
        foreach (var entry in entries)
        {
            Entries.Add(new AuditEntryViewModel(entry));
        }

        // The count comes from the rows just added, so it matches what the grid shows.
        StatusText = $"{Entries.Count} entries in {_reportService.AuditFolder}";
    }
}
