using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Xml.Schema;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using AppProfileSafe.Core.Utils;

namespace AppProfileSafe.Core.Siem
{
    /// <summary>
    /// Manages SIEM configuration (siem.xml); when the XSD schema file exists, siem.xml is strictly validated against it before parsing.
    /// </summary>
    public sealed class SiemConfigService
    {
        private readonly string _siemConfigPath;
        private readonly string _schemaPath;
        private readonly ISecretStore? _secretStore;
        private readonly ILogger? _logger;

        public SiemConfigService(string siemConfigPath, string schemaPath,
                                  ISecretStore? secretStore = null, ILogger? logger = null)
        {
            _siemConfigPath = siemConfigPath ?? throw new ArgumentNullException(nameof(siemConfigPath));
            _schemaPath     = schemaPath;
            _secretStore    = secretStore;
            _logger         = logger;
        }

        /// <summary>
        /// Loads and validates siem.xml if it exists. Returns default config if file does not exist (SIEM disabled).
        /// Validation against the XSD schema is strict (any validation event throws) and runs only when the schema file exists.
        /// </summary>
        public SiemConfiguration LoadConfiguration()
        {
            // A missing file means forwarding is disabled and produces no error. Every other
            // section keeps its default.
            if (!File.Exists(_siemConfigPath))
                return new SiemConfiguration { Connection = new ConnectionSettings { Active = false } };

            XmlSchemaSet? schemas = null;
            // Schema validation happens only when a schema file exists. Without one, the file is
            // loaded without any structural check.
            if (!string.IsNullOrEmpty(_schemaPath) && File.Exists(_schemaPath))
            {
                schemas = new XmlSchemaSet();
                schemas.Add(null, _schemaPath);
            }
            var doc = schemas != null 
                ? LoadAndValidate(_siemConfigPath, schemas)
                : SafeXmlLoader.Load(_siemConfigPath);

            var root = doc.Root ?? throw new InvalidOperationException("siem.xml has no root element.");
            // Child elements are looked up in the root's own namespace, so files with and without
            // a namespace both parse.
            XNamespace ns = root.Name.Namespace;
            
            var config = new SiemConfiguration();

            // Parse Connection section
            var connectionElement = root.Element(ns + "Connection");
            if (connectionElement != null)
            {
                // Any value that is missing, blank or unparsable falls back to the default shown
                // for it. Active and UseTls fall back to false and ValidateCertificate to true.
                config.Connection = new ConnectionSettings
                {
                    Active               = ParseBool(connectionElement.Element(ns + "Active")),
                    Protocol             = ParseString(connectionElement.Element(ns + "Protocol"), "SyslogUdp"),
                    Host                 = ParseString(connectionElement.Element(ns + "Host"), "localhost"),
                    Port                 = ParseInt(connectionElement.Element(ns + "Port"), 514),
                    UseTls               = ParseBool(connectionElement.Element(ns + "UseTls")),
                    ValidateCertificate  = ParseBool(connectionElement.Element(ns + "ValidateCertificate"), true),
                    Username             = ParseString(connectionElement.Element(ns + "Username"), null),
                    TimeoutSeconds       = ParseInt(connectionElement.Element(ns + "TimeoutSeconds"), 5),
                    RetryAttempts        = ParseInt(connectionElement.Element(ns + "RetryAttempts"), 3),
                    EndpointUrl          = ParseString(connectionElement.Element(ns + "EndpointUrl"), null),
                    AuthScheme           = ParseString(connectionElement.Element(ns + "AuthScheme"), "Auto"),
                    AuthHeaderName       = ParseString(connectionElement.Element(ns + "AuthHeaderName"), null),
                    PasswordCredRef      = connectionElement.Element(ns+"Password")?.Attribute("credRef")?.Value,
                    ApiKeyCredRef        = connectionElement.Element(ns+"ApiKey")?.Attribute("credRef")?.Value,
                    BearerTokenCredRef   = connectionElement.Element(ns+"BearerToken")?.Attribute("credRef")?.Value,
                };
                // Resolve secrets: credRef takes precedence over inline plaintext (backward-compat)
                var rawPw    = ParseString(connectionElement.Element(ns + "Password"), null);
                var rawApiKey= ParseString(connectionElement.Element(ns + "ApiKey"),   null);
                var rawToken = ParseString(connectionElement.Element(ns + "BearerToken"), null);
                config.Connection.Password    = SecretResolver.Resolve(rawPw,     config.Connection.PasswordCredRef,    _secretStore, _logger, "siem.xml <Password>");
                config.Connection.ApiKey      = SecretResolver.Resolve(rawApiKey, config.Connection.ApiKeyCredRef,       _secretStore, _logger, "siem.xml <ApiKey>");
                config.Connection.BearerToken = SecretResolver.Resolve(rawToken,  config.Connection.BearerTokenCredRef,  _secretStore, _logger, "siem.xml <BearerToken>");
            }

            // Parse Format section
            var formatElement = root.Element(ns + "Format");
            if (formatElement != null)
            {
                config.Format = new FormatSettings
                {
                    MessageFormat  = ParseString(formatElement.Element(ns + "MessageFormat"), "CEF"),
                    SyslogFacility = ParseInt(formatElement.Element(ns + "SyslogFacility"), 16),  // local0
                    SyslogSeverity = ParseString(formatElement.Element(ns + "SyslogSeverity"), "Informational"),
                    ApplicationName = ParseString(formatElement.Element(ns + "ApplicationName"), "AppProfileSafe"),
                    CustomFields   = ParseCustomFields(formatElement.Element(ns + "CustomFields"), ns),
                };
            }

            // Parse Filtering section
            var filteringElement = root.Element(ns + "Filtering");
            // When the Filtering section is missing, Filtering stays null and is never replaced by
            // an empty instance.
            if (filteringElement != null)
            {
                config.Filtering = new FilteringSettings
                {
                    OnlyFailures    = ParseBool(filteringElement.Element(ns + "OnlyFailures")),
                    MinimumSeverity = ParseString(filteringElement.Element(ns + "MinimumSeverity"), "Info"),
                    IncludeActions  = ParseActionList(filteringElement.Element(ns + "IncludeActions"), ns),
                    ExcludeActions  = ParseActionList(filteringElement.Element(ns + "ExcludeActions"), ns),
                };
            }

            return config;
        }

        /// <summary>
        /// Any validation event throws, warnings included, so the first problem aborts loading.
        /// </summary>
        private static XDocument LoadAndValidate(string xmlPath, XmlSchemaSet schemas)
        {
            // Load document with schema validation enabled
            return SafeXmlLoader.LoadAndValidate(xmlPath, schemas, (_, e) =>
            {
                // In strict mode, validation errors are thrown as exceptions
                throw new XmlSchemaValidationException($"siem.xml validation failed: {e.Message}", e.Exception);
            });
        }

        private static bool ParseBool(XElement? element) 
        {
            if (element == null) return false;
            // Only the text "true" in any letter case gives true. Anything else, including bad
            // text, gives false.
            return bool.TryParse(element.Value?.Trim(), out var result) && result;
        }

        private static bool ParseBool(XElement? element, bool defaultValue)
        {
            if (element == null) return defaultValue;
            return bool.TryParse(element.Value?.Trim(), out var result) ? result : defaultValue;
        }

        private static int ParseInt(XElement? element, int defaultValue)
        {
            if (element == null) return defaultValue;
            // The invariant culture keeps parsing the same on every machine locale. Values that
            // overflow int fall back to the default, and negative values are accepted.
            return int.TryParse(element.Value?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) 
                ? result 
                : defaultValue;
        }

        /// <summary>
        /// Returns an empty string, never null, even when the default is null. Surrounding
        /// whitespace is trimmed.
        /// </summary>
        private static string ParseString(XElement? element, string? defaultValue)
        {
            if (element == null) return defaultValue ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(element.Value))
                return element.Value.Trim();
            return defaultValue ?? string.Empty;
        }

        private static List<CustomField> ParseCustomFields(XElement? customFieldsElement, XNamespace ns)
        {
            var result = new List<CustomField>();
            if (customFieldsElement == null) return result;

            foreach (var field in customFieldsElement.Elements(ns + "Field"))
            {
                var name = field.Attribute("Name")?.Value;
                var value = field.Attribute("Value")?.Value;
                // A field missing either its name or its value is dropped without notice.
                // Duplicate names are all kept.
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value))
                {
                    result.Add(new CustomField { Name = name, Value = value });
                }
            }
            return result;
        }

        private static List<string> ParseActionList(XElement? actionListElement, XNamespace ns)
        {
            var result = new List<string>();
            if (actionListElement == null) return result;

            foreach (var action in actionListElement.Elements(ns + "Action"))
            {
                var value = action.Value?.Trim();
                // Blank actions are skipped. Duplicates and the original order are kept.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    result.Add(value);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Represents a validated SIEM configuration.
    /// 
    /// Design contract:
    /// - XML parsing + validation is handled externally by SiemConfigService.
    /// - This class is a *pure data model* (no XML creation/validation/IO side effects).
    /// - It provides stable defaults so the rest of the system can safely assume non-null objects/collections.
    /// - It performs *no invariants enforcement* (e.g., protocol/port validation) to avoid duplicating
    ///   validation logic that already exists right after parsing (strict XML schema validation).
    /// </summary>
    public sealed class SiemConfiguration
    {
        /// <summary>
        /// Connection sub-configuration.
        ///
        /// Rationale: always initialized so callers can read flags (e.g., Active) without null checks.
        /// XML parsing may still replace this instance with values from siem.xml.
        /// </summary>
        public ConnectionSettings Connection { get; set; } = new ConnectionSettings();

        /// <summary>
        /// Format/message shaping sub-configuration.
        ///
        /// Rationale: always initialized so serializers/formatters never need null checks.
        /// </summary>
        public FormatSettings Format { get; set; } = new FormatSettings();

        /// <summary>
        /// Optional filtering sub-configuration.
        ///
        /// Rationale: kept nullable to represent "no filtering configured".
        /// Note: other list fields inside FilteringSettings are non-null by default.
        /// </summary>
        public FilteringSettings? Filtering { get; set; }
    }

    /// <summary>
    /// SIEM connection parameters.
    ///
    /// Notes:
    /// - Defaults are stable fallbacks used before/without strict XML parsing.
    /// - No enum/schema assumptions: keep strings so providers can be extended without breaking.
    /// - No validation here: validation is enforced by the schema during parsing.
    /// </summary>
    public sealed class ConnectionSettings
    {
        public bool Active { get; set; } = false;
        public string Protocol { get; set; } = "SyslogUdp"; // SyslogUdp, SyslogTcp, SyslogTcpTls, HttpPost, HttpsPost
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 514;
        public bool UseTls { get; set; } = false;
        public bool ValidateCertificate { get; set; } = true;
        public string? Username { get; set; }
        /// <summary>Password resolved via PasswordCredRef, falls back to inline for backward-compat.</summary>
        public string? Password { get; set; }
        /// <summary>Secret store target name for Password (preferred over inline).</summary>
        public string? PasswordCredRef { get; set; }

        /// <summary>API key for HTTP-based SIEMs (resolved via ApiKeyCredRef).</summary>
        public string? ApiKey { get; set; }
        /// <summary>Secret store target name for ApiKey.</summary>
        public string? ApiKeyCredRef { get; set; }

        /// <summary>Bearer token for HTTP-based SIEMs (resolved via BearerTokenCredRef).</summary>
        public string? BearerToken { get; set; }
        /// <summary>Secret store target name for BearerToken.</summary>
        public string? BearerTokenCredRef { get; set; }

        public int TimeoutSeconds { get; set; } = 5;
        public int RetryAttempts { get; set; } = 3;

        /// <summary>
        /// Optional endpoint URL for HTTP/HTTPS transports.
        /// </summary>
        public string? EndpointUrl { get; set; }

        /// <summary>
        /// HTTP authentication scheme.
        /// Values: Auto | ApiKey | Bearer | Basic | Splunk | None
        /// </summary>
        public string AuthScheme { get; set; } = "Auto";

        /// <summary>
        /// Custom header name for AuthScheme=ApiKey (e.g. "api_key", "x-api-key").
        /// </summary>
        public string? AuthHeaderName { get; set; }
    }

    /// <summary>
    /// Message shaping parameters.
    ///
    /// Notes:
    /// - Defaults are stable fallbacks (CEF + syslog facility/severity defaults).
    /// - CustomFields is always non-null to simplify serializers.
    /// - No validation here: schema enforces allowed values and limits.
    /// </summary>
    public sealed class FormatSettings
    {
        public string MessageFormat { get; set; } = "CEF"; // CEF, LEEF, JSON, CSV, SYSLOG
        public int SyslogFacility { get; set; } = 16; // Local0
        public string SyslogSeverity { get; set; } = "Informational";
        public string ApplicationName { get; set; } = "AppProfileSafe";
        public List<CustomField> CustomFields { get; set; } = new List<CustomField>();
    }

    /// <summary>
    /// Custom field definition for SIEM message extensions.
    ///
    /// Notes:
    /// - Defaults make object safe to read/write even when incomplete (tests/pre-parse).
    /// - Values are passed through (no transformation) to preserve auditability.
    /// </summary>
    public sealed class CustomField
    {
        public string Name { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

    /// <summary>
    /// Filtering rules for forwarding events to the SIEM.
    ///
    /// Notes:
    /// - Lists are always initialized to avoid null checks in the filtering logic.
    /// - Severity/action matching policy is intentionally NOT encoded here (string-based),
    ///   so it stays compatible as new actions/severities are added later.
    /// - No validation here: schema enforces allowed severities/actions.
    /// </summary>
    public sealed class FilteringSettings
    {
        public bool OnlyFailures { get; set; }
        public string MinimumSeverity { get; set; } = "Info"; // Info, Warning, Critical
        public List<string> IncludeActions { get; set; } = new List<string>();
        public List<string> ExcludeActions { get; set; } = new List<string>();
    }
}
