using System;
using System.Collections.Generic;
using System.IO;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace AppProfileSafe.Shared.DependencyInjection;

/// <summary>
/// Shared DI registration providing a single consistent bootstrap surface for:
/// - <see cref="IConfigService"/> (<see cref="ConfigService"/> over settings.xml, or <see cref="LayeredConfigService"/> when CLI overrides are passed)
/// - <see cref="IAppPaths"/> (settings file, license, AppDefinitions, Mappings, Schema, Report and per-user folders)
/// - <see cref="FileLogger"/> (canonical CSV <c>app.csv</c> in the logs folder)
/// - Optional event-pipeline and core services (registered via callbacks so each host can keep its own wiring)
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shared infrastructure AND an optional set of feature-specific services using callbacks.
    /// </summary>
    public static IServiceCollection AddAllServices(
        this IServiceCollection services,
        string settingsXmlPath,
        Dictionary<string, string>? cliOverrides = null,
        Action<IServiceCollection>? registerEventPipeline = null,
        Action<IServiceCollection>? registerCoreServices = null)
    {
        // Shared services are registered before the callbacks, so a callback that registers the
        // same interface adds a later registration, which wins on single resolution.
        services.AddSharedServices(settingsXmlPath, cliOverrides);

        // Allow hosts to plug in their specific dispatchers/sinks via callback, without this shared
        // project referencing host-specific types.
        registerEventPipeline?.Invoke(services);

        // Same callback contract for the application's own core services;
        // the host provides the implementations.
        registerCoreServices?.Invoke(services);

        return services;
    }

    /// <summary>
    /// Registers shared infrastructure services on an existing <see cref="IServiceCollection"/>.
    /// </summary>
    public static IServiceCollection AddSharedServices(
        this IServiceCollection services,
        string settingsXmlPath,
        Dictionary<string, string>? cliOverrides = null)
    {
        // The path is checked at registration time, but the XML is only read when IConfigService
        // is first resolved.
        if (string.IsNullOrWhiteSpace(settingsXmlPath))
        {
            throw new ArgumentException("Settings path is required.", nameof(settingsXmlPath));
        }

        // If the caller supplies CLI overrides, build a layered service file->cli so flags actually take effect.
        if (cliOverrides is not null)
        {
            // Passing any dictionary, even an empty one, selects the layered service in which CLI
            // values take precedence over file values.
            services.AddSingleton<IConfigService>(provider =>
            {
                // The file is read inside the factory, so a missing or invalid settings file
                // surfaces on first resolution, not here.
                var fileValues = ConfigService.LoadXmlValues(settingsXmlPath);
                return new LayeredConfigService(fileValues, cliValues: cliOverrides);
            });
        }
        else
        {
            services.AddSingleton<IConfigService>(provider => new ConfigService(settingsXmlPath));
        }

        // Canonical logger: CSV app.csv in the configured log folder (rotated by size).
        services.AddSingleton<ILogger>(provider => new FileLogger(provider.GetRequiredService<IConfigService>()));

        // Filesystem paths resolved from the settings XML.
        services.AddSingleton<IAppPaths>(provider =>
            new AppPathsService(provider.GetRequiredService<IConfigService>(), settingsXmlPath));

        return services;
    }

    /// <summary>
    /// Ensures the standard shared directories exist (log folder, AppDefinitions,
    /// Mappings, Audit and the license folder).
    /// </summary>
    public static void EnsureRequiredDirectories(IConfigService config)
    {
        // CreateDirectory does nothing when the folder already exists, so this method can be
        // called repeatedly.
        Directory.CreateDirectory(config.LogFolder);
        Directory.CreateDirectory(config.AppDefinitionsFolder);
        Directory.CreateDirectory(config.MappingsFolder);

        // Create the Audit folder up front alongside the license folder.
        Directory.CreateDirectory(config.AuditFolder);

        // GetDirectoryName returns null or empty for a bare file name or a root path, and no
        // folder is created in that case.
        string? licenseDirectory = Path.GetDirectoryName(config.LicenseFilePath);

        if (!string.IsNullOrWhiteSpace(licenseDirectory))
        {
            Directory.CreateDirectory(licenseDirectory);
        }
    }
}
