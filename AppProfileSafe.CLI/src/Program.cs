/*
 * Parses the arguments, merges configuration overrides and bootstraps the service container, then
 * builds a CliRunner from the resolved services and runs it. The runner's exit code is returned
 * after the event dispatcher's queue is flushed. Any exception along this path is printed to
 * standard error and turns into the system-error exit code.
 */
using System;
using System.Collections.Generic;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Integrity;
using AppProfileSafe.Core.License;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Core.Startup;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;

namespace AppProfileSafe.CLI;

/// <summary>
/// Entry point of the command-line application.
/// </summary>
public static class Program
{
    /// <summary>
    /// Parses the arguments, bootstraps the services and runs the requested operation.
    /// </summary>
    /// <param name="args">Command-line arguments.</param>
    /// <returns>The process exit code.</returns>
    public static int Main(string[] args)
    {
        try
        {
            var options = CliArgumentParser.Parse(args);
            var settingsPath = ApplicationBootstrapper.ResolveSettingsXmlPath(true);
            // Keys match case-insensitively, so "LogLevel" and "loglevel" fill one entry, and a
            // later write replaces an earlier value.
            var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // User settings file overrides come first, command-line overrides win over them
            if (!string.IsNullOrWhiteSpace(options.UserSettingsFile))
            {
                foreach (var entry in ConfigService.LoadUserSettingsOverrides(options.UserSettingsFile, null))
                {
                    overrides[entry.Key] = entry.Value;
                }
            }

            // A null result means no command-line overrides and is skipped.
            var cliOverrides = options.ToConfigOverrides();
            if (cliOverrides != null)
            {
                foreach (var entry in cliOverrides)
                {
                    overrides[entry.Key] = entry.Value;
                }
            }

            var context = ApplicationBootstrapper.Start(
                settingsPath,
                services => services.BuildServiceProvider(),
                overrides,
                null);

            var services = context.Services;
            var config = context.Config;
            var dispatcher = services.GetRequiredService<IEventDispatcher>();

            // GetRequiredService throws when a service is not registered; only the network share
            // service uses GetService and may be passed as null.
            var runner = new CliRunner(
                context.Logger,
                config,
                services.GetRequiredService<ILicenseValidator>(),
                services.GetRequiredService<IExportService>(),
                services.GetRequiredService<IImportService>(),
                services.GetRequiredService<IMappingService>(),
                services.GetRequiredService<IAppPaths>(),
                services.GetRequiredService<IBackupVerifier>(),
                services.GetRequiredService<IDryRunService>(),
                services.GetRequiredService<IAuditLogService>(),
                services.GetService<INetworkShareService>(),
                context.PipelineConfig,
                dispatcher);

            // The runner gets the raw arguments rather than the options parsed above.
            var exitCode = runner.Run(args);
            // The queue is flushed only after a normal return from Run; if Run throws, the catch
            // below skips the flush.
            dispatcher.FlushQueue();
            return exitCode;
        }
        catch (Exception ex)
        {
            // Only the exception message is printed, so an argument parsing failure ends here too.
            Console.Error.WriteLine("Fatal error: " + ex.Message);
            return CliRunner.RETURN_CODE_SYSTEM_ERROR;
        }
    }
}
