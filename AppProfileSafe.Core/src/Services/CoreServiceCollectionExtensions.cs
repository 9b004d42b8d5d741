/*
 * Registers the application's core services with the dependency injection container, covering
 * definitions, manifests, mapping, registry and file transfer, import and export, audit and
 * health. Most services are registered by type alone. Several use factory lambdas instead: these
 * read paths from IConfigService, create folders, or fetch optional dependencies with GetService,
 * which gives null when a service is absent. The event pipeline config is loaded once as a
 * singleton, and IEventPipelinePaths reuses that instance. AddCoreServices finishes by calling
 * AddHealthServices, whose webhook and SIEM checks build real checks only when the pipeline config
 * is registered and their own config files exist.
 */
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Preflight;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Definition;
using AppProfileSafe.Core.FileSystem;
using AppProfileSafe.Core.Health;
using AppProfileSafe.Core.Health.Checks;
using AppProfileSafe.Core.Integrity;
using AppProfileSafe.Core.License;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Registry;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Manifest;
using AppProfileSafe.Core.Webhook;
using AppProfileSafe.Core.Siem;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace AppProfileSafe.Core.Services;

public static class CoreServiceCollectionExtensions
{
    /// <summary>
    /// Adds the event pipeline configuration services.
    /// </summary>
    public static IServiceCollection AddEventPipelineServices(this IServiceCollection services)
    {
        // Register EventPipelineFullConfig as a singleton with lazy factory
        services.AddSingleton(provider =>
        {
            // The factory runs on the first resolution of EventPipelineFullConfig, so the config
            // is read once per container, and IConfigService and ILogger must be registered by
            // then.
            var config = provider.GetRequiredService<IConfigService>();
            var logger = provider.GetRequiredService<ILogger>();
            var loader = new EventPipelineConfigLoader(logger);

            var configPath = config.EventPipelineConfigPath;
            string? xsdPath = null;

            // The schema is optional: if the file is missing from SchemaFolder, xsdPath stays null
            // when passed to Load.
            var defaultXsd = Path.Combine(config.SchemaFolder, SchemaConstants.EventPipelineSchema);
            if (File.Exists(defaultXsd))
                xsdPath = defaultXsd;

            return loader.Load(configPath, xsdPath);
        });

        // Register IEventPipelinePaths implementation that delegates to the full config
        services.AddSingleton<IEventPipelinePaths>(provider =>
        {
            // Resolving through the container returns the same singleton, so both service types
            // share one loaded config from one read.
            return provider.GetRequiredService<EventPipelineFullConfig>();
        });

        return services;
    }

    public static IServiceCollection AddCoreServices(this IServiceCollection services)
    {
        // Definition services
        services.AddTransient<IDefinitionLoader, DefinitionLoader>();
        // Transient registrations create a new instance on each resolution, while the singletons
        // below, such as mapping, license and secret store, are shared for the container's
        // lifetime.
        services.AddTransient<IDefinitionService, DefinitionService>();

        // Manifest services
        services.AddTransient<IManifestBuilder, ManifestBuilder>();
        services.AddTransient<IManifestReader, ManifestReader>();

        // Integrity services
        services.AddTransient<IBackupVerifier, BackupVerifier>();

        // Mapping services
        services.AddSingleton<IMappingService, MappingService>();
        services.AddSingleton<IMappingStateService, MappingStateService>();

        // License validation
        services.AddSingleton<ILicenseValidator, LicenseValidator>();

        // Secret store
        services.AddSingleton<ISecretStore, CredentialManagerSecretStore>();

        // Audit log service, optionally emitting events through IEventDispatcher
        services.AddSingleton<IAuditLogService>(provider =>
        {
            var config = provider.GetRequiredService<IConfigService>();
            var logger = provider.GetRequiredService<ILogger>();
            // GetService returns null when no IEventDispatcher is registered, and in that case the
            // audit log is built without one.
            var eventDispatcher = provider.GetService<IEventDispatcher>();
            // This secret store is constructed directly, so it is a separate object from the
            // ISecretStore registered above.
            var secretStore = new MachineSecretStore(logger);
            // The audit folder is created before the service receives it, and CreateDirectory does
            // nothing if the folder already exists.
            Directory.CreateDirectory(config.AuditFolder);
            return new AuditLogService(logger, config.AuditFolder, eventDispatcher, secretStore);
        });

        // Registry services
        services.AddTransient<IRegistryExporter, RegistryExporter>();
        services.AddTransient<IRegistryImporter, RegistryImporter>();

        // File system services
        services.AddTransient<IFileExporter, FileExporter>();
        services.AddTransient<IFileImporter, FileImporter>();

        // Export service
        services.AddTransient<IExportService, ExportService>();

        // Import service
        services.AddTransient<IImportService>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger>();
            var licenseValidator = provider.GetRequiredService<ILicenseValidator>();
            var manifestReader = provider.GetRequiredService<IManifestReader>();
            var mappingService = provider.GetRequiredService<IMappingService>();
            var registryImporter = provider.GetRequiredService<IRegistryImporter>();
            var fileImporter = provider.GetRequiredService<IFileImporter>();
            var appPaths = provider.GetRequiredService<IAppPaths>();
            // The audit log is requested optionally here, although this same method registers it
            // above.
            var auditLog = provider.GetService<IAuditLogService>();
            var configService = provider.GetRequiredService<IConfigService>();
            // The audit folder path is passed separately from the audit log service, taken
            // straight from configuration.
            return new ImportService(logger, licenseValidator, manifestReader, mappingService,
                registryImporter, fileImporter, appPaths, auditLog, configService.AuditFolder);
        });

        // Network share service
        services.AddSingleton<INetworkShareService, NetworkShareService>();

        // DryRun and Preflight services
        services.AddTransient<IDryRunService, DryRunService>();
        services.AddTransient<IPreflightService, PreflightService>();

        // Register health services
        AddHealthServices(services);

        return services;
    }

    private static void AddHealthServices(this IServiceCollection services)
    {
        // Health checks
        services.AddSingleton<IHealthCheck>(provider =>
        {
            var config = provider.GetRequiredService<IConfigService>();
            // The disk space check is given the audit folder path.
            return new DiskSpaceHealthCheck(config.AuditFolder);
        });

        // Queue health check (no-op if no queue store is registered)
        services.AddSingleton<IHealthCheck>(provider =>
        {
            // Each IHealthCheck registration adds to the set rather than replacing one, so the
            // HealthService factory's GetServices call yields all four in registration order.
            var queue = provider.GetService<IEventQueueStore>();
            if (queue == null)
            {
                return new NoOpHealthCheck("EventQueue", "Not configured");
            }
            return new QueueHealthCheck(queue);
        });

        // Webhook health check
        services.AddSingleton<IHealthCheck>(provider =>
        {
            try
            {
                // GetService is used here, so when AddEventPipelineServices was not called, full
                // is null and the check reports "Not configured". Beyond that gate, full is not
                // used.
                var full = provider.GetService<EventPipelineFullConfig>();
                var config = provider.GetRequiredService<IConfigService>();
                var logger = provider.GetRequiredService<ILogger>();

                if (full == null || !File.Exists(config.WebhookConfigPath))
                {
                    return new NoOpHealthCheck("Webhook", "Not configured");
                }

                var xsdPath = Path.Combine(config.SchemaFolder, SchemaConstants.WebhookSchema);
                // The webhook schema is optional in the same way: it is passed only if the file
                // exists.
                var webhookSvc = new WebhookConfigService(logger, File.Exists(xsdPath) ? xsdPath : null);
                var webhookConfig = webhookSvc.LoadConfiguration(config.WebhookConfigPath);
                return new WebhookHealthCheck(webhookConfig);
            }
            catch
            {
                // Any exception, including one thrown by the pipeline config loader while full is
                // resolved, becomes a "Config error" check instead of failing resolution.
                return new NoOpHealthCheck("Webhook", "Config error");
            }
        });

        // SIEM health check
        services.AddSingleton<IHealthCheck>(provider =>
        {
            try
            {
                // This uses the same gate as the webhook check, but SiemConfigService takes the
                // config path in its constructor rather than in LoadConfiguration.
                var full = provider.GetService<EventPipelineFullConfig>();
                var config = provider.GetRequiredService<IConfigService>();
                var logger = provider.GetRequiredService<ILogger>();

                if (full == null || !File.Exists(config.SiemConfigPath))
                {
                    return new NoOpHealthCheck("SIEM", "Not configured");
                }

                var xsdPath = Path.Combine(config.SchemaFolder, SchemaConstants.SiemSchema);
                var siemSvc = new SiemConfigService(config.SiemConfigPath, File.Exists(xsdPath) ? xsdPath : null);
                var siemConfig = siemSvc.LoadConfiguration();
                return new SiemHealthCheck(siemConfig);
            }
            catch
            {
                // Failures while loading SIEM config are caught and reported as a check in the
                // same way, so HealthService can still be built.
                return new NoOpHealthCheck("SIEM", "Config error");
            }
        });

        // HealthService
        services.AddSingleton(provider =>
        {
            // The checks are singletons, so they are built on the first HealthService resolution
            // and reused after that.
            var checks = provider.GetServices<IHealthCheck>();
            var queue = provider.GetService<IEventQueueStore>();
            // Health reports go to a Health subfolder of ReportFolder, which is created here if
            // missing.
            var reportDir = Path.Combine(provider.GetRequiredService<IConfigService>().ReportFolder, "Health");
            Directory.CreateDirectory(reportDir);
            // If no queue store is registered, a NullEventQueueStore is passed instead, so
            // HealthService never receives null for its queue.
            return new HealthService(checks, queue ?? new NullEventQueueStore(), reportDir);
        });
    }
}
