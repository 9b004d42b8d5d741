/*
 * Registers lazily built singletons that wire the event pipeline together: pipeline config, NDJSON
 * queue store, redaction engine, Windows event log service, sink registry and the dispatcher that
 * consumes all of them. Nothing runs until a service is first resolved, and resolving
 * IEventDispatcher pulls in the other singletons through the provider. EventPipelineFullConfig,
 * IConfigService and the shared ILogger must be registered elsewhere, because GetRequiredService
 * throws without them, while ISecretStore is optional. Each sink factory runs inside
 * TryRegisterSink, so a sink that is not configured or fails to build is simply left out of the
 * registry.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Redaction;
using AppProfileSafe.Core.Events.Sinks;
using AppProfileSafe.Core.Webhook;
using AppProfileSafe.Core.Siem;
using AppProfileSafe.Core.EventLog;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Events
{
    /// <summary>
    /// Extension entry point for host startup; AddEventPipeline returns the same collection so
    /// further registrations can be chained.
    /// </summary>
    public static class EventPipelineServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the event pipeline services into the supplied service collection.
        /// </summary>
        public static IServiceCollection AddEventPipeline(this IServiceCollection services)
        {
            // EventPipelineConfig — built from the full pipeline config and the queue folder
            services.AddSingleton<EventPipelineConfig>(provider =>
            {
                var fullConfig = provider.GetRequiredService<EventPipelineFullConfig>();
                var configService = provider.GetRequiredService<IConfigService>();

                // Combines the parsed pipeline config with the queue folder supplied by
                // IConfigService; the queue store below requires EventPipelineFolder on the result
                // to be non-null.
                return EventPipelineConfigLoader.ToInternalConfig(
                    fullConfig,
                    configService.EventPipelineQueueFolder);
            });

            // IEventQueueStore — NDJSON-based queue storage
            services.AddSingleton<IEventQueueStore>(provider =>
            {
                var config = provider.GetRequiredService<EventPipelineConfig>();
                var logger = provider.GetRequiredService<AppProfileSafe.Shared.Logging.ILogger>();
                // A null EventPipelineFolder makes resolving the queue store throw
                // InvalidOperationException, which also fails resolution of the dispatcher that
                // depends on it; store warnings go to the shared logger under this class's name.
                return new NdjsonEventQueueStore(
                    config.EventPipelineFolder ?? throw new InvalidOperationException("EventPipelineFolder is not configured."))
                {
                    OnWarning = msg => logger.LogWarning(
                        nameof(EventPipelineServiceCollectionExtensions),
                        msg)
                };
            });

            // IRedactionEngine — loads redaction policies from the redaction config
            services.AddSingleton<IRedactionEngine>(provider =>
            {
                var configService = provider.GetRequiredService<IConfigService>();
                var logger = provider.GetRequiredService<AppProfileSafe.Shared.Logging.ILogger>();

                // The redaction schema is looked up inside the configured schema folder; the
                // loader returns both the policies and the environment-variable overrides passed
                // to the engine.
                var schemaPath = Path.Combine(
                    configService.SchemaFolder,
                    SchemaConstants.RedactionSchema);

                var (policies, envVarOverrides) = RedactionConfigLoader.Load(
                    configService.RedactionConfigPath,
                    schemaPath,
                    logger);

                return new RedactionEngine(policies, envVarOverrides, logger);
            });

            // IWindowsEventLogService — used by the eventlog sink below; writes only when
            // eventpipeline.xml enables that sink (off Windows it disables itself).
            services.AddSingleton<IWindowsEventLogService>(provider => new WindowsEventLogService(
                provider.GetRequiredService<AppProfileSafe.Shared.Logging.ILogger>(),
                provider.GetRequiredService<EventPipelineFullConfig>().WindowsEventLogEnabled));

            // IEventSinkRegistry — builds sinks from config, registers only the ones
            // whose dependencies are present (webhook configured, SIEM configured, event log enabled)
            services.AddSingleton<IEventSinkRegistry>(provider =>
            {
                // Both the parsed pipeline config and IConfigService are needed: file paths and
                // the schema folder come from IConfigService, while send timeout and per-sink
                // settings come from the full config.
                var fullConfig = provider.GetRequiredService<EventPipelineFullConfig>();
                var config = provider.GetRequiredService<IConfigService>();
                var logger = provider.GetRequiredService<AppProfileSafe.Shared.Logging.ILogger>();

                // Sinks are attempted in a fixed order (webhook-primary, siem-http, siem-syslog,
                // eventlog), so a registered sink appears in the registry in that order.
                var registry = new EventSinkRegistry(logger);

                // Webhook — constructed only when WebhookConfigPath exists and config loads OK.
                TryRegisterSink(registry, logger, "webhook-primary", () =>
                {
                    // Returning null from a factory means "not configured": TryRegisterSink skips
                    // it without logging a warning.
                    var path = config.WebhookConfigPath;
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    var schemaPath = Path.Combine(config.SchemaFolder, SchemaConstants.WebhookSchema);
                    // The schema path is passed only when the schema file exists; otherwise null
                    // is passed.
                    var webhookConfigService = new WebhookConfigService(logger, File.Exists(schemaPath) ? schemaPath : null);
                    var webhookConfig = webhookConfigService.LoadConfiguration(path);

                    // A disabled webhook config, or one with zero endpoints, produces no sink even
                    // though the file loaded.
                    if (!webhookConfig.Enabled || webhookConfig.Endpoints.Count == 0)
                    {
                        return null;
                    }

                    // GetService returns null when no ISecretStore is registered; credential
                    // references are then left unresolved and endpoints keep whatever values the
                    // file contained.
                    var secretStore = provider.GetService<ISecretStore>();
                    if (secretStore != null)
                    {
                        foreach (var endpoint in webhookConfig.Endpoints)
                        {
                            if (!string.IsNullOrEmpty(endpoint.SharedSecretCredRef))
                            {
                                // A secret replaces SharedSecret only when the lookup returns a
                                // non-empty value, so a missing secret leaves the file's value in
                                // place.
                                var retrieved = secretStore.GetSecret(endpoint.SharedSecretCredRef);
                                if (!string.IsNullOrEmpty(retrieved))
                                {
                                    endpoint.SharedSecret = retrieved;
                                }
                            }

                            // Header values follow the same rule: ValueCredRef is resolved per
                            // header and a non-empty result overwrites Value.
                            foreach (var header in endpoint.Headers)
                            {
                                if (!string.IsNullOrEmpty(header.ValueCredRef))
                                {
                                    var retrieved = secretStore.GetSecret(header.ValueCredRef);
                                    if (!string.IsNullOrEmpty(retrieved))
                                    {
                                        header.Value = retrieved;
                                    }
                                }
                            }
                        }
                    }

                    var signatureService = new WebhookSignatureService();
                    // Each sink gets its own HttpClient whose timeout is SendTimeoutSeconds, e.g.
                    // 30 gives a 30-second limit on every request.
                    var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(fullConfig.SendTimeoutSeconds) };

                    return new WebhookEventSink(webhookConfig, signatureService, httpClient);
                });

                // SIEM HTTP sink — registered when the SIEM destination uses an HTTP/HTTPS protocol and SIEM config exists.
                TryRegisterSink(registry, logger, "siem-http", () =>
                {
                    // Both SIEM factories load the same SIEM config file independently; the
                    // protocol test makes exactly one of them produce a sink.
                    var path = config.SiemConfigPath;
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    var schemaPath = Path.Combine(config.SchemaFolder, SchemaConstants.SiemSchema);
                    var secretStore = provider.GetService<ISecretStore>();
                    var siemConfigService = new SiemConfigService(path, File.Exists(schemaPath) ? schemaPath : null, secretStore, logger);
                    var siemConfig = siemConfigService.LoadConfiguration();

                    if (!siemConfig.Connection.Active)
                    {
                        return null;
                    }

                    var protocol = siemConfig.Connection.Protocol?.ToUpperInvariant();
                    // Null-safe test: "HTTPS" or "HTTP" passes, while "UDP" or a null protocol
                    // (null != true) returns null, so no HTTP sink.
                    if (protocol?.Contains("HTTP") != true)
                    {
                        return null;
                    }

                    var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(fullConfig.SendTimeoutSeconds) };
                    return new SiemHttpEventSink(siemConfig, httpClient);
                });

                // SIEM Syslog sink — registered when protocol is not HTTP-based.
                TryRegisterSink(registry, logger, "siem-syslog", () =>
                {
                    var path = config.SiemConfigPath;
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    var schemaPath = Path.Combine(config.SchemaFolder, SchemaConstants.SiemSchema);
                    var secretStore = provider.GetService<ISecretStore>();
                    var siemConfigService = new SiemConfigService(path, File.Exists(schemaPath) ? schemaPath : null, secretStore, logger);
                    var siemConfig = siemConfigService.LoadConfiguration();

                    if (!siemConfig.Connection.Active)
                    {
                        return null;
                    }

                    var protocol = siemConfig.Connection.Protocol?.ToUpperInvariant();
                    // Mirror of the HTTP check: a null protocol gives null ?? false, which is
                    // false, so a config with no protocol goes to the syslog sink.
                    if (protocol?.Contains("HTTP") ?? false)
                    {
                        return null;
                    }

                    return new SiemSyslogEventSink(siemConfig);
                });

                // Windows Event Log sink — optional.
                TryRegisterSink(registry, logger, "eventlog", () =>
                {
                    // The eventlog sink's settings are looked up by Id case-insensitively, so
                    // "EventLog" also matches.
                    var sinkConfig = fullConfig.Sinks.Find(s =>
                        string.Equals(s.Id, "eventlog", StringComparison.OrdinalIgnoreCase));

                    if (sinkConfig == null || !sinkConfig.Enabled)
                    {
                        return null;
                    }

                    // IWindowsEventLogService is registered above, so this null check only matters
                    // if that registration is removed or replaced.
                    var eventLogService = provider.GetService<IWindowsEventLogService>();
                    if (eventLogService == null)
                    {
                        return null;
                    }

                    // Missing source or log names default to "AppProfileSafe" and "Application".
                    return new WindowsEventLogSink(
                        eventLogService,
                        enabled: true,
                        critical: sinkConfig.Critical,
                        sourceName: sinkConfig.SourceName ?? "AppProfileSafe",
                        logName: sinkConfig.LogName ?? "Application");
                });

                return registry;
            });

            // IEventDispatcher — the pipeline service
            services.AddSingleton<IEventDispatcher>(provider =>
            {
                var queueStore = provider.GetRequiredService<IEventQueueStore>();
                var sinkRegistry = provider.GetRequiredService<IEventSinkRegistry>();
                var redactionEngine = provider.GetRequiredService<IRedactionEngine>();
                var pipelineConfig = provider.GetRequiredService<EventPipelineConfig>();
                var logger = provider.GetRequiredService<AppProfileSafe.Shared.Logging.ILogger>();

                // GetEnabled is called once, when the dispatcher is first resolved; the dispatcher
                // is given only the sinks that report themselves enabled at that moment.
                return new EventPipelineService(
                    queueStore,
                    sinkRegistry.GetEnabled(),
                    redactionEngine,
                    pipelineConfig,
                    logger);
            });

            return services;
        }

        /// <summary>
        /// Runs a sink factory and registers the resulting sink, if any.
        /// Swallowing exceptions here keeps the pipeline alive
        /// even when a downstream dependency (SIEM, webhook) is not configured.
        /// </summary>
        private static void TryRegisterSink(
            EventSinkRegistry registry,
            AppProfileSafe.Shared.Logging.ILogger logger,
            string name,
            Func<IEventSink?> factory)
        {
            try
            {
                // Building each sink inside the try means one factory throwing, for example on an
                // invalid config file, does not stop the remaining factories from running.
                var sink = factory();
                if (sink != null)
                {
                    registry.Register(sink);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, tagged with the sink name, e.g. "Event
                // sink 'siem-http' initialization failed: ...".
                logger.LogWarning(
                    nameof(EventPipelineServiceCollectionExtensions),
                    $"Event sink '{name}' initialization failed: {ex.Message}");
            }
        }
    }
}
