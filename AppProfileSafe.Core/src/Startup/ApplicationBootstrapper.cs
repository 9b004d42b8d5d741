using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.DependencyInjection;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Services;

namespace AppProfileSafe.Core.Startup
{
    /// <summary>
    /// The single, canonical way to bootstrap an AppProfileSafe host.
    /// Handles service container construction, eager config resolution,
    /// integrity validation, and AppPaths initialization.
    /// No UI dependency - used by both hosts (GUI and CLI).
    /// </summary>
    public static class ApplicationBootstrapper
    {
        /// <summary>
        /// Resolves the path to settings.xml for the current host.
        /// When allowCurrentDirectoryFallback is true, falls back to CWD if not found next to the binary.
        /// </summary>
        public static string ResolveSettingsXmlPath(bool allowCurrentDirectoryFallback)
        {
            var appDir = AppContext.BaseDirectory;
            var candidate = Path.Combine(appDir, "settings.xml");

            // The current directory is checked only when the file is missing next to the binary.
            // If neither exists, the path next to the binary is returned anyway, so callers can
            // get a path that does not exist.
            if (allowCurrentDirectoryFallback && !File.Exists(candidate))
            {
                var cwdCandidate = Path.Combine(Directory.GetCurrentDirectory(), "settings.xml");
                if (File.Exists(cwdCandidate))
                    return Path.GetFullPath(cwdCandidate);
            }

            return Path.GetFullPath(candidate);
        }

        /// <summary>
        /// Canonical application startup. Deterministic order:
        /// 1. Consolidate all service registrations (no host-specific branching)
        /// 2. Build service provider
        /// 3. Force-resolve config + logger eagerly
        /// 4. Validate config integrity (fail fast on misconfiguration)
        /// 5. Initialize AppPaths
        /// 6. Flush early event queue
        /// </summary>
        public static AppStartupContext Start(
            string settingsXmlPath,
            Func<IServiceCollection, IServiceProvider> buildServiceProvider,
            Dictionary<string, string>? configOverrides = null,
            Action<IServiceCollection>? configureServices = null)
        {
            // Only the provider factory is checked here. settingsXmlPath is passed on without any
            // check.
            ArgumentNullException.ThrowIfNull(buildServiceProvider);

            var services = new ServiceCollection();

            services.AddAllServices(
                settingsXmlPath,
                configOverrides,
                registerEventPipeline: svc => svc.AddEventPipelineServices().AddEventPipeline(),
                registerCoreServices: svc => svc.AddCoreServices());

            // Optional host-specific service overrides (e.g. the GUI's ThemeManager)
            configureServices?.Invoke(services);

            var provider = buildServiceProvider(services);

            // Resolving these eagerly brings construction failures to the surface during startup
            // rather than on first use.
            var config = provider.GetRequiredService<IConfigService>();
            var pipelineConfig = provider.GetRequiredService<EventPipelineFullConfig>();
            var logger = provider.GetRequiredService<ILogger>();

            // Directories are created before integrity validation and path setup, which may depend
            // on them existing.
            ServiceCollectionExtensions.EnsureRequiredDirectories(config);

            ConfigIntegrityValidator.Validate(config, pipelineConfig);
            // This comes after validation, so paths are never initialized from a configuration
            // that failed the checks.
            AppPaths.Initialize(config, settingsXmlPath);

            // The dispatcher is optional. When it is not registered, the early queue is left
            // unflushed and no error is raised.
            provider.GetService<IEventDispatcher>()?.FlushQueue();

            return new AppStartupContext(provider, config, pipelineConfig, logger, settingsXmlPath);
        }
    }

    /// <summary>Result of ApplicationBootstrapper.Start(). Exposes core services needed at startup.</summary>
    public sealed class AppStartupContext
    {
        internal AppStartupContext(
            IServiceProvider services,
            IConfigService config,
            EventPipelineFullConfig pipelineConfig,
            ILogger logger,
            string settingsXmlPath)
        {
            Services = services;
            Config = config;
            PipelineConfig = pipelineConfig;
            Logger = logger;
            SettingsXmlPath = settingsXmlPath;
        }

        public IServiceProvider Services { get; }
        public IConfigService Config { get; }
        public EventPipelineFullConfig PipelineConfig { get; }
        public ILogger Logger { get; }
        public string SettingsXmlPath { get; }
    }
}
