/*
 * Reads the event pipeline XML file into an EventPipelineFullConfig and maps it to the internal
 * EventPipelineConfig. Load checks that the file exists and, when a schema file is given,
 * validates it in a separate full read. It then loads the file with SafeXmlLoader and fills in the
 * retry, timeout, backoff and sink settings. Anything missing or unparsable falls back to a fixed
 * default. ToInternalConfig then turns the loaded result plus a caller-supplied queue folder into
 * the internal config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Events;

/// <summary>
/// Loads eventpipeline.xml into EventPipelineFullConfig.
/// Format: urn:appprofilesafe:eventpipeline:v1
/// Optional XSD validation is performed if schema path exists.
/// </summary>
public sealed class EventPipelineConfigLoader
{
    private readonly ILogger _logger;
    private const string Namespace = "urn:appprofilesafe:eventpipeline:v1";

    public EventPipelineConfigLoader(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Loads and optionally validates the event pipeline config from the given XML path. A missing
    /// file gives defaults, while a file that fails the schema or cannot be parsed throws.
    /// </summary>
    public EventPipelineFullConfig Load(string xmlPath, string? schemaPath = null)
    {
        // A blank path and a missing file are handled the same way. Both are logged at info level
        // only, not as errors, and return a config with the property defaults: 10 retries, a 3 s
        // timeout and no sinks.
        if (string.IsNullOrWhiteSpace(xmlPath) || !File.Exists(xmlPath))
        {
            _logger.LogInfo("EventPipelineConfigLoader", $"EventPipeline config not found at {xmlPath}. Returning empty config for DI; ConfigIntegrityValidator will enforce presence.");
            return new EventPipelineFullConfig();
        }

        try
        {
            // Validation is skipped without notice when no schema path is given or the schema file
            // does not exist. Only a schema that is present can stop the load.
            if (!string.IsNullOrEmpty(schemaPath) && File.Exists(schemaPath))
            {
                var errors = ValidateAgainstSchema(xmlPath, schemaPath);
                if (errors.Count > 0)
                {
                    var msg = "EventPipeline config validation failed: " + string.Join("; ", errors);
                    _logger.LogError("EventPipelineConfigLoader", msg);
                    // The catch at the end logs and rethrows this too, so callers receive this
                    // InvalidOperationException unchanged.
                    throw new InvalidOperationException(msg);
                }
            }

            var doc = SafeXmlLoader.Load(xmlPath);
            var root = doc.Root;
            if (root == null)
            {
                return new EventPipelineFullConfig();
            }

            // Child elements are looked up in the root element's own namespace rather than a fixed
            // one, so lookups follow whatever namespace the document declares.
            var ns = root.Name.Namespace;
            // Each fallback equals the property initializer, so a missing element and a missing
            // file yield the same numbers.
            var config = new EventPipelineFullConfig
            {
                MaxRetries = ParseInt(root.Element(ns + "MaxRetries"), defaultValue: 10),
                SendTimeoutSeconds = ParseInt(root.Element(ns + "SendTimeoutSeconds"), defaultValue: 3)
            };

            // Without a Backoff element the config keeps BackoffPolicy.Default. With one, each
            // missing child falls back on its own: only <MaxSeconds>120</MaxSeconds> gives base 5,
            // max 120.
            var backoffEl = root.Element(ns + "Backoff");
            if (backoffEl is not null)
            {
                config.Backoff = new BackoffPolicy
                {
                    BaseSeconds = ParseDouble(backoffEl.Element(ns + "BaseSeconds"), 5),
                    MaxSeconds = ParseDouble(backoffEl.Element(ns + "MaxSeconds"), 600)
                };
            }

            var sinksEl = root.Element(ns + "Sinks");
            if (sinksEl is not null)
            {
                foreach (var sinkEl in sinksEl.Elements(ns + "Sink"))
                {
                    // Attributes are read unqualified. A sink whose id is absent or whitespace is
                    // dropped silently, and repeated ids are all kept in document order.
                    var id = sinkEl.Attribute("id")?.Value;
                    if (string.IsNullOrWhiteSpace(id))
                    {
                        continue;
                    }

                    // critical and enabled default to true when absent or not accepted by
                    // bool.TryParse, such as "yes" or "1". sourceName and logName stay null when
                    // absent.
                    var decl = new SinkDeclaration
                    {
                        Id = id,
                        Critical = ParseBoolAttr(sinkEl.Attribute("critical"), defaultValue: true),
                        Enabled = ParseBoolAttr(sinkEl.Attribute("enabled"), defaultValue: true),
                        SourceName = sinkEl.Attribute("sourceName")?.Value,
                        LogName = sinkEl.Attribute("logName")?.Value
                    };
                    config.Sinks.Add(decl);
                }
            }

            _logger.LogInfo("EventPipelineConfigLoader", $"EventPipeline config loaded: {config.Sinks.Count} sinks, MaxRetries={config.MaxRetries}");
            return config;
        }
        catch (Exception ex)
        {
            _logger.LogError("EventPipelineConfigLoader", "Failed to load eventpipeline.xml: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Builds the internal EventPipelineConfig used by EventPipelineService and the queue store from the loaded full config.
    /// </summary>
    public static EventPipelineConfig ToInternalConfig(EventPipelineFullConfig full, string eventPipelineQueueFolder)
    {
        // The queue folder comes from the caller, not from the XML; the other values pass through
        // unchanged.
        return new EventPipelineConfig
        {
            MaxRetries = full.MaxRetries,
            SendTimeoutSeconds = full.SendTimeoutSeconds,
            EventPipelineFolder = eventPipelineQueueFolder,
            Backoff = full.Backoff
        };
    }

    /// <summary>
    /// Parses trimmed text with invariant culture: " 7 " gives 7 and "-3" gives -3, while "7.5" or
    /// an empty element gives the default.
    /// </summary>
    private static int ParseInt(XElement? element, int defaultValue)
    {
        if (element is null)
        {
            return defaultValue;
        }

        return int.TryParse(element.Value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Invariant culture requires a decimal point: "2.5" gives 2.5 and "1e2" gives 100, but "2,5"
    /// falls back to the default.
    /// </summary>
    private static double ParseDouble(XElement? element, double defaultValue)
    {
        if (element is null)
        {
            return defaultValue;
        }

        return double.TryParse(element.Value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Accepts "true" and "false" in any letter case; any other text yields the default.
    /// </summary>
    private static bool ParseBoolAttr(XAttribute? attr, bool defaultValue)
    {
        if (attr is null)
        {
            return defaultValue;
        }

        return bool.TryParse(attr.Value, out var value) ? value : defaultValue;
    }

    /// <summary>
    /// Returns only Error-severity messages, dropping warnings; an empty list means the file is
    /// valid.
    /// </summary>
    private List<string> ValidateAgainstSchema(string xmlPath, string schemaPath)
    {
        var errors = new List<string>();
        try
        {
            var schemas = new XmlSchemaSet();
            // A null target namespace makes the set use the schema's own targetNamespace.
            schemas.Add(null, schemaPath);
            var settingsAction = new Action<XmlReaderSettings>(s =>
            {
                s.ValidationType = ValidationType.Schema;
                s.Schemas = schemas;
                s.ValidationEventHandler += (_, e) =>
                {
                    if (e.Severity == XmlSeverityType.Error)
                    {
                        errors.Add(e.Message);
                    }
                };
            });

            using var reader = SafeXmlLoader.CreateSafeReader(xmlPath, settingsAction);
            // Validation events fire only as nodes are read, so the loop must consume the whole
            // document.
            while (reader.Read()) { }
        }
        catch (Exception ex)
        {
            // Malformed XML or an unloadable schema ends the read and becomes a single entry,
            // which makes Load throw.
            errors.Add("Schema validation error: " + ex.Message);
        }

        return errors;
    }
}

/// <summary>
/// Full eventpipeline configuration loaded from XML.
/// </summary>
public sealed class EventPipelineFullConfig : IEventPipelinePaths
{
    public int MaxRetries { get; set; } = 10;
    public int SendTimeoutSeconds { get; set; } = 3;
    public BackoffPolicy Backoff { get; set; } = BackoffPolicy.Default;
    public List<SinkDeclaration> Sinks { get; set; } = new();

    /// <summary>
    /// True when at least one sink has id "eventlog" in any letter case and is enabled; an empty
    /// sink list gives false.
    /// </summary>
    public bool WindowsEventLogEnabled => Sinks.Exists(static s =>
        string.Equals(s.Id, "eventlog", StringComparison.OrdinalIgnoreCase) && s.Enabled);
}

/// <summary>
/// Sink declaration from XML config.
/// </summary>
public sealed class SinkDeclaration
{
    public string Id { get; set; } = string.Empty;
    public bool Critical { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public string? SourceName { get; set; }
    public string? LogName { get; set; }
}

/// <summary>
/// Machine and user context of an event; the defaults come from the current process environment.
/// </summary>
public class EventContext
{
    /// <summary>
    /// Each default is taken from the environment when an instance is created; Tenant stays null
    /// unless set.
    /// </summary>
    public string MachineName { get; set; } = Environment.MachineName;
    public string UserName { get; set; } = Environment.UserName;
    public string Domain { get; set; } = Environment.UserDomainName;
    public string? Tenant { get; set; }
}
