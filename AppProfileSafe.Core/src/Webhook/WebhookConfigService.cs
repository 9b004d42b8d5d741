/*
 * Reads a webhook settings XML file into a WebhookConfiguration and can write a starter file.
 * Loading optionally validates against an XSD first, then parses the file. A blank path, a missing
 * file, schema errors, an unexpected root or any exception all yield a disabled configuration
 * instead of throwing. Element names are looked up in the root's own namespace, so loading does
 * not require the namespace the starter file uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using AppProfileSafe.Core.Webhook;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Webhook;

public sealed class WebhookConfigService
{
    /// <summary>
    /// Used only when writing the starter file. Loading takes whatever namespace the root element
    /// carries.
    /// </summary>
    private const string WebhookNamespace = "urn:appprofilesafe:webhook:v1";

    private readonly ILogger _logger;
    /// <summary>
    /// Optional XSD path. Validation is skipped when it is null, empty or names a file that does
    /// not exist.
    /// </summary>
    private readonly string? _schemaPath;

    public WebhookConfigService(ILogger logger, string? schemaPath = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _schemaPath = schemaPath;
    }

    /// <summary>
    /// A blank path or missing file returns disabled with an info log entry instead of reaching the
    /// error path.
    /// </summary>
    public WebhookConfiguration LoadConfiguration(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            _logger.LogInfo("WebhookConfigService", $"Webhook config not found at {filePath}. Webhooks disabled.");
            return new WebhookConfiguration { Enabled = false };
        }

        try
        {
            if (!string.IsNullOrEmpty(_schemaPath) && File.Exists(_schemaPath))
            {
                // The file is read once by the validating reader and again by the loader. Any
                // error-severity message disables webhooks.
                var schemaErrors = ValidateAgainstSchema(filePath, _schemaPath);
                if (schemaErrors.Count > 0)
                {
                    _logger.LogWarning("WebhookConfigService", $"Webhook config validation failed: {string.Join("; ", schemaErrors)}. Webhooks disabled.");
                    return new WebhookConfiguration { Enabled = false };
                }
            }

            var doc = SafeXmlLoader.Load(filePath);
            var root = doc.Root;
            if (root == null)
            {
                return new WebhookConfiguration { Enabled = false };
            }

            // Both WebhookConfiguration and WebhookConfig are accepted as the root's local name.
            // Anything else returns disabled with no log entry.
            if (root.Name.LocalName != "WebhookConfiguration" && root.Name.LocalName != "WebhookConfig")
            {
                return new WebhookConfiguration { Enabled = false };
            }

            var ns = root.Name.Namespace;
            // Enabled is true only when its text parses as boolean true, such as "true" or "True".
            // A missing element, "1" or "yes" all give false.
            var config = new WebhookConfiguration
            {
                Enabled = bool.TryParse(root.Element(ns + "Enabled")?.Value, out var enabled) && enabled
            };

            var endpoints = root.Element(ns + "Endpoints");
            if (endpoints != null)
            {
                foreach (var epElement in endpoints.Elements(ns + "Endpoint"))
                {
                    // Missing or non-integer TimeoutSeconds and RetryCount fall back to 10 and 3,
                    // parsed with the invariant culture. SharedSecret is a child element, while
                    // SharedSecretCredRef is an attribute of Endpoint.
                    var endpoint = new WebhookEndpoint
                    {
                        Url = epElement.Element(ns + "Url")?.Value ?? string.Empty,
                        Events = epElement.Element(ns + "Events")?.Value ?? "All",
                        SharedSecret = epElement.Element(ns + "SharedSecret")?.Value,
                        SharedSecretCredRef = epElement.Attribute("SharedSecretCredRef")?.Value,
                        TimeoutSeconds = int.TryParse(epElement.Element(ns + "TimeoutSeconds")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var timeout) ? timeout : 10,
                        RetryCount = int.TryParse(epElement.Element(ns + "RetryCount")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var retry) ? retry : 3
                    };

                    var headers = epElement.Element(ns + "Headers");
                    if (headers != null)
                    {
                        // The name comes from a Name element or a Name attribute. The value comes
                        // from a Value element or, for a header with no child elements, its
                        // trimmed text. For example, <Header Name="X-Key">abc</Header> gives X-Key
                        // and abc.
                        foreach (var headerElement in headers.Elements(ns + "Header"))
                        {
                            var name = headerElement.Element(ns + "Name")?.Value ?? string.Empty;
                            var value = headerElement.Element(ns + "Value")?.Value ?? string.Empty;
                            if (string.IsNullOrEmpty(name))
                                name = headerElement.Attribute("Name")?.Value ?? string.Empty;
                            if (string.IsNullOrEmpty(value) && !headerElement.HasElements)
                                value = headerElement.Value?.Trim() ?? string.Empty;
                            endpoint.Headers.Add(new WebhookHeader
                            {
                                Name = name,
                                Value = value,
                                ValueCredRef = headerElement.Attribute("CredRef")?.Value
                            });
                        }
                    }

                    // SharedSecret and header values may be inline.
                    // CredRef form references Windows Credential Manager. Warn if inline form only.
                    if (!string.IsNullOrEmpty(endpoint.SharedSecret) && string.IsNullOrEmpty(endpoint.SharedSecretCredRef))
                    {
                        _logger.LogWarning("WebhookConfigService",
                            $"SECURITY: webhook.xml endpoint '{endpoint.Url}' uses an inline SharedSecret. The Config folder is readable by all local users — migrate the secret to the Windows Credential Manager and reference it via SharedSecretCredRef.");
                    }
                    // Only headers named Authorization, in any letter case, are warned about.
                    // Other inline header values load silently.
                    foreach (var header in endpoint.Headers)
                    {
                        if (string.Equals(header.Name, "Authorization", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrEmpty(header.Value)
                            && string.IsNullOrEmpty(header.ValueCredRef))
                        {
                            _logger.LogWarning("WebhookConfigService",
                                $"SECURITY: webhook.xml endpoint '{endpoint.Url}' has an inline Authorization header value. Migrate it to the Windows Credential Manager (CredRef attribute).");
                        }
                    }

                    // Endpoints without a Url are dropped after their warnings have been logged,
                    // so they are not counted in the loaded total.
                    if (!string.IsNullOrWhiteSpace(endpoint.Url))
                    {
                        config.Endpoints.Add(endpoint);
                    }
                }
            }

            _logger.LogInfo("WebhookConfigService", $"Webhook config loaded: Enabled={config.Enabled}, Endpoints={config.Endpoints.Count}");
            return config;
        }
        catch (Exception ex)
        {
            _logger.LogError("WebhookConfigService", $"Failed to load webhook config: {ex.Message}");
            return new WebhookConfiguration { Enabled = false };
        }
    }

    /// <summary>
    /// Creates the parent folder if needed and writes a starter document, replacing any existing
    /// file at the path. Enabled is false and the sample Authorization value is empty. Loading the
    /// file as written yields a disabled configuration with one example endpoint.
    /// </summary>
    public void CreateDefaultConfig(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        XNamespace ns = WebhookNamespace;
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XComment(" AppProfileSafe Webhook Configuration "),
            new XElement(ns + "WebhookConfiguration",
                new XAttribute("SchemaVersion", "1.0.0"),
                new XElement(ns + "Enabled", "false"),
                new XElement(ns + "Endpoints",
                    new XComment(" Example endpoint configuration "),
                    new XElement(ns + "Endpoint",
                        new XElement(ns + "Url", "https://example.com/webhook"),
                        new XElement(ns + "Events", "All"),
                        new XComment(" Do NOT put an inline <SharedSecret> here — this file is readable by all local users. Store the secret in Windows Credential Manager and reference it via the SharedSecretCredRef attribute on <Endpoint>. "),
                        new XElement(ns + "Headers",
                            new XElement(ns + "Header",
                                new XElement(ns + "Name", "Authorization"),
                                new XElement(ns + "Value", ""))),
                        new XElement(ns + "TimeoutSeconds", "10"),
                        new XElement(ns + "RetryCount", "3")))));

        doc.Save(filePath);
        _logger.LogInfo("WebhookConfigService", $"Default webhook config created at {filePath}");
    }

    /// <summary>
    /// The empty loop reads every node so that validation events fire. Only error-severity events
    /// are collected and warnings are ignored. Exceptions, such as a malformed file or an
    /// unreadable schema, become one error entry. A null target namespace takes it from the schema
    /// file.
    /// </summary>
    private List<string> ValidateAgainstSchema(string xmlPath, string schemaPath)
    {
        var errors = new List<string>();
        try
        {
            var schemas = new XmlSchemaSet();
            schemas.Add(null, schemaPath);
            using var reader = SafeXmlLoader.CreateSafeReader(xmlPath, s =>
            {
                s.ValidationType = ValidationType.Schema;
                s.Schemas = schemas;
                s.ValidationEventHandler += (_, e) =>
                {
                    if (e.Severity == XmlSeverityType.Error)
                        errors.Add(e.Message);
                };
            });
            while (reader.Read()) { }
        }
        catch (Exception ex)
        {
            errors.Add($"Schema validation error: {ex.Message}");
        }
        return errors;
    }
}
