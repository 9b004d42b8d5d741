/*
 * Starts the WPF GUI process and keeps it alive through unexpected errors. Application_Startup
 * first registers the global exception handlers and then calls RunGuiMode; any exception that
 * escapes startup shows a dialog and ends the process with exit code 1. RunGuiMode claims a
 * single-instance mutex and creates a theme manager. It then builds the service container through
 * the bootstrapper, validates the license, tests the SIEM connection and runs the audit integrity
 * check before showing the dashboard. The handlers and RunGuiMode share _logger, which stays null
 * until the bootstrapper returns. OnExit disposes the theme manager and the instance guard.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using AppProfileSafe.Core;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.License;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Core.Siem;
using AppProfileSafe.Core.Startup;
using AppProfileSafe.GUI.Services;
using AppProfileSafe.GUI.Theming;
using AppProfileSafe.GUI.ViewModels;
using AppProfileSafe.GUI.Views;
using AppProfileSafe.Shared;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace AppProfileSafe.GUI
{
    public partial class App : Application
    {
        /// <summary>
        /// Set from the bootstrapper's result in RunGuiMode and null before that.
        /// </summary>
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Null until the bootstrapper has run, so the exception handlers use ?. because they can
        /// fire before it is assigned.
        /// </summary>
        private ILogger _logger;
        private int _dispatcherExceptionCount;
        /// <summary>
        /// MinValue makes the first exception always open a fresh counting window.
        /// </summary>
        private DateTime _dispatcherExceptionWindowStartUtc = DateTime.MinValue;
        /// <summary>
        /// MessageBox.Show pumps a nested message loop, so more dispatcher exceptions can arrive
        /// while the dialog is open; this flag keeps those from stacking more dialogs.
        /// </summary>
        private bool _showingUnexpectedErrorDialog;
        private const string MutexName = "AppProfileSafeMutex";
        /// <summary>
        /// Held for the whole process lifetime and disposed only in OnExit, since disposing it
        /// releases the single-instance lock.
        /// </summary>
        private SingleInstanceGuard? _instanceGuard;
        private ThemeManager? _themeManager;

        /// <summary>
        /// The catches run from specific to general; license and configuration-integrity failures
        /// get their own dialog titles, but every path ends with exit code 1.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            RegisterGlobalExceptionHandlers();
            try
            {
                RunGuiMode();
            }
            catch (AppProfileSafe.Core.License.LicenseException ex)
            {
                MessageBox.Show(ex.Message, "License Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
            catch (ConfigIntegrityException ex)
            {
                MessageBox.Show(ex.Message, "Security - Missing Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Startup failed:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        /// <summary>
        /// Registers app-level exception handlers so unexpected UI failures are written to the log
        /// and do not tear down the whole process. OutOfMemory, StackOverflow and AccessViolation are
        /// left unhandled; everything else is marked handled after logging and at most one dialog.
        /// A bounded exception counter prevents a dispatcher exception storm from looping forever.
        /// </summary>
        private void RegisterGlobalExceptionHandlers()
        {
            DispatcherUnhandledException += (s, args) =>
            {
                _logger?.LogError("App", $"Unhandled UI exception: {args.Exception}");

                // Severe runtime exceptions: do not swallow — the process is in an undefined state.
                if (args.Exception is OutOfMemoryException or StackOverflowException or AccessViolationException)
                {
                    return;
                }

                // Marking the exception handled keeps the dispatcher, and so the app, running
                // after the log entry.
                args.Handled = true;

                var now = DateTime.UtcNow;
                // Counts exceptions in 30-second windows. For example, with the first at t=0 and
                // five more before t=30, the sixth pushes the count to 6 and shuts down. An
                // exception at t=31 resets the window and counts as 1.
                if (now - _dispatcherExceptionWindowStartUtc > TimeSpan.FromSeconds(30))
                {
                    _dispatcherExceptionWindowStartUtc = now;
                    _dispatcherExceptionCount = 0;
                }

                _dispatcherExceptionCount++;
                if (_dispatcherExceptionCount > 5)
                {
                    _logger?.LogError("App", "Exception storm detected (>5 unhandled UI exceptions in 30s) — shutting down.");
                    Shutdown(1);
                    return;
                }

                // An exception raised while the dialog is open is still logged and counted, only
                // not shown.
                if (_showingUnexpectedErrorDialog)
                {
                    return;
                }

                _showingUnexpectedErrorDialog = true;
                try
                {
                    MessageBox.Show(
                        $"An unexpected error occurred:\n{args.Exception.Message}\n\nThe error has been written to the application log. You can continue working; if problems persist, please restart AppProfileSafe.",
                        "Unexpected Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally
                {
                    // Reset in finally so a throwing dialog cannot leave further errors
                    // permanently silent.
                    _showingUnexpectedErrorDialog = false;
                }
            };

            // SetObserved marks the faulted task's exception as observed, so the runtime's
            // unobserved-exception escalation policy does not apply to it.
            TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                _logger?.LogError("App", $"Unobserved task exception: {args.Exception}");
                args.SetObserved();
            };

            // This handler can only log. It cannot stop a terminating exception from ending the
            // process.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                _logger?.LogError("App", $"Fatal unhandled exception (IsTerminating={args.IsTerminating}): {args.ExceptionObject}");
            };
        }

        /// <summary>
        /// Refuses a second concurrent GUI process before composing the dashboard.
        /// </summary>
        private void RunGuiMode()
        {
            var instance = SingleInstanceGuard.TryAcquire(MutexName);
            // Either a failed acquire or a missing guard counts as another instance running, and
            // this process exits with code 0.
            if (!instance.Acquired || instance.Guard is null)
            {
                MessageBox.Show(
                    "AppProfileSafe is already running.",
                    "AppProfileSafe",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown(0);
                return;
            }

            _instanceGuard = instance.Guard;
            // Created before the container so that this same instance is registered as a singleton
            // and can later be disposed in OnExit.
            var themeManager = new ThemeManager(new RegistryThemePreferenceStore(null));
            _themeManager = themeManager;

            // The settings path is resolved without falling back to the current directory.
            var startup = ApplicationBootstrapper.Start(
                ApplicationBootstrapper.ResolveSettingsXmlPath(allowCurrentDirectoryFallback: false),
                services => services.BuildServiceProvider(),
                configureServices: services =>
                {
                    services.AddSingleton(themeManager);
                });

            _serviceProvider = startup.Services;
            _logger = startup.Logger;

            // Applied before any window exists so the dashboard opens with the chosen theme.
            themeManager.Apply();
            _logger.LogInfo("App", "GUI mode started.");

            var licenseValidator = _serviceProvider.GetRequiredService<ILicenseValidator>();
            LicenseValidationResult licenseStatus;
            bool licenseFailed = false;
            // A throwing validator does not abort startup. It becomes an invalid result, and
            // licenseFailed lets SharedGuiService tell that case apart from a license that simply
            // failed validation.
            try
            {
                licenseStatus = licenseValidator.Validate();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("App", $"License validation failed: {ex.Message}");
                licenseFailed = true;
                licenseStatus = new LicenseValidationResult { IsValid = false };
            }

            // The SIEM test runs before the window exists, but its error is only shown once the
            // dashboard is up.
            string? siemError = TestSiemConnection(_serviceProvider, _logger);

            StartupAuditIntegrityCheck.Run(
                _logger,
                startup.Config,
                _serviceProvider.GetService<IEventDispatcher>(),
                "App",
                "GUI");

            var guiService = new SharedGuiService(_logger, licenseStatus, licenseFailed, _serviceProvider.GetRequiredService<IAppPaths>());
            var dashVm = new DashboardViewModel(_serviceProvider, guiService);

            var dashboardWindow = new DashboardWindow
            {
                DataContext = dashVm,
            };
            // Closing the dashboard ends the application.
            ShutdownMode         = ShutdownMode.OnMainWindowClose;
            MainWindow           = dashboardWindow;
            dashboardWindow.Show();

            if (siemError is not null)
            {
                // Loaded priority defers the dialog until the dashboard has loaded, so the
                // dashboard can own it; a SIEM failure then still ends the process with exit code
                // 1.
                dashboardWindow.Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(dashboardWindow, siemError, "SIEM Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(1);
                }, DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Returns null when there is no SIEM config file, when the connection is not active, or
        /// when the test succeeds. Otherwise it returns the text to show, and any exception becomes
        /// "SIEM error: " plus its message.
        /// </summary>
        private static string? TestSiemConnection(IServiceProvider serviceProvider, ILogger logger)
        {
            try
            {
                // Resolved only for its side effect: a missing registration or a failing
                // construction is reported as a SIEM error.
                _ = serviceProvider.GetRequiredService<EventPipelineFullConfig>();

                var configService = serviceProvider.GetRequiredService<IConfigService>();
                string siemPath = configService.SiemConfigPath;

                if (!File.Exists(siemPath))
                    return null;

                string siemSchemaPath = Path.Combine(configService.SchemaFolder, SchemaConstants.SiemSchema);
                var siemConfigService = new SiemConfigService(
                    siemPath, siemSchemaPath, null, logger);
                var siemConfig = siemConfigService.LoadConfiguration();

                if (!siemConfig.Connection.Active)
                {
                    logger.LogInfo("App", "SIEM connection not activated");
                    return null;
                }

                var siemConnectionTester = new SiemConnectionTester(logger, siemConfig);

                bool connected = siemConnectionTester.TestConnection();

                if (!connected)
                    return "SIEM connection failed!";
            }
            catch (Exception ex)
            {
                return $"SIEM error: {ex.Message}";
            }

            return null;
        }

        /// <summary>
        /// The theme manager is disposed before the guard is released, so another instance can take
        /// the lock only after this cleanup. The fields are nulled after disposal.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            _themeManager?.Dispose();
            _themeManager = null;
            _instanceGuard?.Dispose();
            _instanceGuard = null;
            base.OnExit(e);
        }
    }
}
