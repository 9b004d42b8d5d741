/*
 * Drives the main window through a coalescing scheduler wrapped around RefreshAsync. The scheduler
 * is fed by the startup request, the refresh command and audit-entry events. RefreshAsync runs the
 * audit integrity check and the health checks on the thread pool. Each check goes through
 * RefreshTile, so a failing check marks only its own tile. Each screen command builds a new window
 * and view model and shows it modally over the main window. The last health snapshot is kept for
 * the health detail dialog.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Health;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.GUI.Services;
using AppProfileSafe.GUI.Views;
using AppProfileSafe.Shared.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// The main window's view model: status tiles for audit integrity and health, and a command per
/// screen. Tiles are refreshed at start, on the refresh command and when an audit entry is written.
/// </summary>
public sealed class DashboardViewModel : ViewModelBase
{
    private const string Component = "Dashboard";
    /// <summary>Bursts of audit entries (an export writes several) collapse into one refresh.</summary>
    private static readonly TimeSpan RefreshWindow = TimeSpan.FromSeconds(2);
    private readonly IServiceProvider _services;
    private readonly SharedGuiService _gui;
    private readonly CoalescingRefreshScheduler _refresh;
    private HealthSnapshot? _lastHealth;

    public DashboardViewModel(IServiceProvider services, SharedGuiService gui)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _gui = gui ?? throw new ArgumentNullException(nameof(gui));
        // The onError callback logs any refresh failure under the Dashboard component name.
        _refresh = new CoalescingRefreshScheduler(RefreshAsync, RefreshWindow,
            onError: ex => _gui.Logger.LogError(Component, $"Dashboard refresh failed: {ex.Message}"));

        // The refresh command and startup use RequestNow. The audit-entry handler uses Request
        // instead.
        RefreshCommand = new RelayCommand(_ => _refresh.RequestNow());
        // A new window and view model are built on each click, so no export state carries over
        // between openings.
        OpenExportCommand = new RelayCommand(_ => ShowDialog(new ExportWindow { DataContext = new ExportViewModel(_services, _gui) }));
        // Shares connected for the import stay connected until its window closes.
        OpenImportCommand = new RelayCommand(_ =>
        {
            // ShowDialog blocks until the window closes, so the using scope ends there and Dispose
            // disconnects the shares the import collected.
            using var importVm = new ImportViewModel(_services, _gui);
            ShowDialog(new ImportWindow { DataContext = importVm });
        });
        OpenMappingCommand = new RelayCommand(_ => ShowDialog(new MappingWindow { DataContext = new MappingViewModel(_services) }));

        // A result without licence data (Community Edition) shows the Community panel.
        ShowLicenseInfoCommand = new RelayCommand(_ => ShowDialog(new LicenseInfoWindow(_gui.LicenseStatus)));
        // _lastHealth is null until a health check has finished, and the window then gets a null
        // DataContext.
        ShowHealthDetailCommand = new RelayCommand(_ => ShowDialog(new HealthDetailWindow { DataContext = _lastHealth }));
        ShowPipelineDetailCommand = new RelayCommand(_ => ShowDialog(new PipelineDetailWindow
        {
            DataContext = new PipelineDetailViewModel(_services.GetRequiredService<IEventQueueStore>())
        }));
        // A new report service is created for the audit folder configured at the moment of the
        // click.
        OpenAuditLogCommand = new RelayCommand(_ => ShowDialog(new AuditLogWindow
        {
            DataContext = new AuditLogViewModel(new AuditReportService(_gui.Logger, AuditFolder))
        }));

        // The mapping chosen in an earlier session is active again.
        if (MappingPreferences.GetSelectedMappingFile() is { } savedMapping)
            _services.GetRequiredService<IMappingStateService>().SetMappingFilePath(savedMapping);

        // GetService returns null when no audit log service is registered. In that case tiles
        // refresh only at startup and on the command.
        var auditLog = _services.GetService<IAuditLogService>();
        if (auditLog is not null)
        {
            // The handler ignores the entry itself; it only schedules a refresh.
            auditLog.AuditEntryWritten += _ => _refresh.Request();
        }

        // The tiles already exist, in their checking state, from the property initializers. This
        // first refresh replaces that state.
        _refresh.RequestNow();
    }

    public StatusTileViewModel AuditTile { get; } = DashboardTileState.CreateChecking("Audit log integrity");

    public StatusTileViewModel HealthTile { get; } = DashboardTileState.CreateChecking("Health");

    public ICommand RefreshCommand { get; }
    public ICommand OpenExportCommand { get; }
    public ICommand OpenImportCommand { get; }
    public ICommand OpenMappingCommand { get; }
    public ICommand ShowLicenseInfoCommand { get; }
    public ICommand ShowHealthDetailCommand { get; }
    public ICommand ShowPipelineDetailCommand { get; }
    public ICommand OpenAuditLogCommand { get; }

    /// <summary>Edition from the startup licence check.</summary>
    public string EditionText => _gui.LicenseStatus.IsValid
        ? "Enterprise Edition"
        : _gui.LicenseFailed ? "Community Edition (licence check failed)" : "Community Edition";

    /// <summary>Product version without the build metadata suffix, as the CLI prints it.</summary>
    public string VersionText
    {
        // Only the text before the first '+' is kept, so "X+Y" gives "Version X". Because the test
        // is plus > 0, a string that starts with '+' is kept whole.
        get
        {
            var assembly = Assembly.GetExecutingAssembly();
            string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Without an informational version, the assembly version is shown, or "unknown" if
            // even that is missing.
            if (string.IsNullOrWhiteSpace(informational))
                return "Version " + (assembly.GetName().Version?.ToString() ?? "unknown");

            int plus = informational.IndexOf('+');
            return "Version " + (plus > 0 ? informational[..plus] : informational);
        }
    }

    /// <summary>
    /// The folder is read from configuration on each use, so a changed folder is picked up by the
    /// next refresh or the next audit log window.
    /// </summary>
    private string AuditFolder => _services.GetRequiredService<IConfigService>().AuditFolder;

    /// <summary>Runs on the thread pool; each tile shows its own error.</summary>
    private Task RefreshAsync() => Task.Run(() =>
    {
        // A new verifier is created per refresh, for the folder configured at that moment.
        RefreshTile(AuditTile, () =>
            DashboardTileState.ApplyAudit(AuditTile, AuditVerifierFactory.Create(_gui.Logger, AuditFolder).VerifyIntegrity()));

        RefreshTile(HealthTile, () =>
        {
            var snapshot = _services.GetRequiredService<HealthService>().RunAll();
            // This is written on the thread-pool thread and later read by the health detail
            // command.
            _lastHealth = snapshot;
            DashboardTileState.ApplyHealth(HealthTile, snapshot);
        });
    });

    /// <summary>
    /// Any exception is logged as a warning with the tile's title and shown on that tile. The
    /// caller then goes on to the next tile, so a failed audit check does not stop the health
    /// check.
    /// </summary>
    private void RefreshTile(StatusTileViewModel tile, Action refresh)
    {
        try
        {
            refresh();
        }
        catch (Exception ex)
        {
            _gui.Logger.LogWarning(Component, $"{tile.Title} check failed: {ex.Message}");
            DashboardTileState.ApplyError(tile, ex.Message);
        }
    }

    /// <summary>
    /// The owner is the main window while an Application instance exists. ShowDialog blocks until
    /// the window closes.
    /// </summary>
    private static void ShowDialog(Window window)
    {
        window.Owner = Application.Current?.MainWindow;
        window.ShowDialog();
    }
}
