/*
 * Reads settings.xml into a read-only set of resolved paths and numeric limits, optionally
 * validating it against a schema, and then rewrites the file from the resolved values. The
 * constructor checks the path, finds a schema, loads the document and reads each section through
 * ReadPathOrDefault, ReadIntOrDefault and ReadLongOrDefault. It then creates the folders it needs
 * and calls WriteBack last, so a successful construction normalizes settings.xml on disk and keeps
 * the previous file as settings.xml.bak. LoadXmlValues and LoadUserSettingsOverrides are static
 * and do not write. They return only the values a file actually sets, under the dotted keys used
 * by ConfigDefaults.All. In all three, paths have environment variables expanded and relative
 * paths are resolved against the directory of the file being read.
 */
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Shared.Configuration;

/// <summary>
/// Read-only configuration facade over settings.xml.
/// Implements IConfigService for all runtime paths and log settings.
/// </summary>
public sealed class ConfigService : IConfigService
{
    /// <summary>
    /// Used only by WriteBack for the root it writes; loading reads elements in whatever namespace
    /// the loaded root carries, so this value is not enforced on input.
    /// </summary>
    private const string SettingsNamespace = "urn:appprofilesafe:settings:v1";
    /// <summary>
    /// Expanded once in the constructor, and every built-in default path is combined from the
    /// result; the subfolder names match those in ConfigDefaults.All.
    /// </summary>
    private const string ProgramDataBase = "%ProgramData%\\IT-Consulting Brabenia\\AppProfileSafe";
    /// <summary>
    /// 10 * 1024 * 1024 = 10485760 bytes, the same figure as Logging.MaxLogSizeBytes in
    /// ConfigDefaults; it applies both when the element is absent or unparsable and when the parsed
    /// value is below 1.
    /// </summary>
    private const long DefaultMaxLogSizeBytes = 10L * 1024 * 1024;
    private const int DefaultMaxLogFiles = 10;

    /// <summary>
    /// Every field is assigned once in the constructor and the properties only return them, so an
    /// instance never changes after construction.
    /// </summary>
    private readonly string _settingsXmlPath;
    private readonly string _licenseFilePath;
    private readonly string _appDefinitionsFolder;
    private readonly string _schemaFolder;
    private readonly string _mappingsFolder;
    private readonly string _auditFolder;
    private readonly string _reportFolder;
    private readonly string _logFolder;
    private readonly string _eventPipelineQueueFolder;
    private readonly string _eventPipelineConfigPath;
    private readonly string _siemConfigPath;
    private readonly string _webhookConfigPath;
    private readonly string _redactionConfigPath;
    private readonly long _maxLogSizeBytes;
    private readonly int _maxLogFiles;
    private readonly int _auditRetentionDays;
    private readonly int _reportRetentionDays;
    private readonly string _reportDefaultFormats;
    private readonly int _healthRetentionDays;
    private readonly int _backupGenerations;

    /// <summary>
    /// Initializes the service by loading settings.xml from the specified path.
    /// LogFolder and EventPipelineQueueFolder are required; all other values fall back to built-in defaults.
    /// Log size and log file counts below 1 are reset to their defaults.
    /// Throws XmlSchemaValidationException on schema validation failures and
    /// InvalidOperationException on missing required values.
    /// </summary>
    /// <param name="settingsXmlPath">Absolute path to settings.xml.</param>
    /// <param name="schemaFolder">Optional custom schema folder (defaults to Schema/ next to the executable).</param>
    public ConfigService(string settingsXmlPath, string? schemaFolder = null)
    {
        // Blank input is rejected here with a named parameter, before Path.GetFullPath can fail on
        // it with a less specific error.
        if (string.IsNullOrWhiteSpace(settingsXmlPath))
        {
            throw new ArgumentException("settings.xml path must not be null or whitespace.", nameof(settingsXmlPath));
        }

        // A relative argument is resolved against the current working directory, so appRoot and
        // the write-back target below are always absolute.
        settingsXmlPath = Path.GetFullPath(settingsXmlPath);
        _settingsXmlPath = settingsXmlPath;
        // This is what the SchemaFolder property reports; with no argument it is the Schema folder
        // beside the executable, even when the schema is later found beside settings.xml instead.
        _schemaFolder = schemaFolder is null
            ? Path.Combine(AppContext.BaseDirectory, "Schema")
            : Path.GetFullPath(schemaFolder);

        // Checked before any loading, so a missing file surfaces as FileNotFoundException carrying
        // the full path.
        if (!File.Exists(settingsXmlPath))
        {
            throw new FileNotFoundException("settings.xml was not found.", settingsXmlPath);
        }

        // appRoot is the base for every relative path read below and the base that WriteBack
        // relativizes against.
        var appRoot = Path.GetDirectoryName(settingsXmlPath)
            ?? throw new InvalidOperationException("Unable to resolve the directory of settings.xml.");

        // Without a custom folder the schema is looked for beside the executable first, then
        // beside settings.xml, as LoadXmlValues does.
        var schemaPath = schemaFolder is null
            ? ResolveSchemaPath(AppContext.BaseDirectory) ?? ResolveSchemaPath(appRoot)
            : ResolveSchemaPath(_schemaFolder);
        XDocument document;

        // With a schema, a validation error aborts construction through LoadAndValidate; without
        // one the file is loaded unvalidated, and only the checks further down guard its shape.
        if (schemaPath is not null)
        {
            var schemas = new XmlSchemaSet();
            // A null target namespace lets the schema's own targetNamespace decide which elements
            // it covers.
            schemas.Add(null, schemaPath);
            document = LoadAndValidate(settingsXmlPath, schemas);
        }
        else
        {
            document = SafeXmlLoader.Load(settingsXmlPath);
        }

        var root = document.Root
            ?? throw new InvalidOperationException("settings.xml has no root element.");

        // Elements are looked up in the root's actual namespace, so an unvalidated file in no
        // namespace, or in another one, is still read.
        var ns = root.Name.Namespace;

        // Only the local name is compared, ordinally and case-sensitively, so a root named
        // settings is rejected.
        if (!string.Equals(root.Name.LocalName, "Settings", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("settings.xml root element must be <Settings>.");
        }

        var expandedBase = Environment.ExpandEnvironmentVariables(ProgramDataBase);
        // A missing Paths section yields null, which the Read helpers accept by returning their
        // defaults; the required LogFolder check then fails.
        var pathsSection = root.Element(ns + "Paths");

        // Each optional path is trimmed, expanded and made absolute; a blank or absent element
        // gives the default under the expanded base. Example: text Defs in C:\App\settings.xml
        // becomes C:\App\Defs.
        _appDefinitionsFolder = ReadPathOrDefault(pathsSection, ns, "AppDefinitionsFolder", Path.Combine(expandedBase, "AppDefinitions"), appRoot);
        _mappingsFolder = ReadPathOrDefault(pathsSection, ns, "MappingsFolder", Path.Combine(expandedBase, "Mappings"), appRoot);
        _auditFolder = ReadPathOrDefault(pathsSection, ns, "AuditFolder", Path.Combine(expandedBase, "Audit"), appRoot);
        _licenseFilePath = ReadPathOrDefault(pathsSection, ns, "LicenseFilePath", Path.Combine(expandedBase, "License", "License.json"), appRoot);
        _eventPipelineConfigPath = ReadPathOrDefault(pathsSection, ns, "EventPipelineConfigPath", Path.Combine(expandedBase, "Config", "eventpipeline.xml"), appRoot);
        _siemConfigPath = ReadPathOrDefault(pathsSection, ns, "SiemConfigPath", Path.Combine(expandedBase, "Config", "siem.xml"), appRoot);
        _webhookConfigPath = ReadPathOrDefault(pathsSection, ns, "WebhookConfigPath", Path.Combine(expandedBase, "Config", "webhook.xml"), appRoot);
        _redactionConfigPath = ReadPathOrDefault(pathsSection, ns, "RedactionConfigPath", Path.Combine(expandedBase, "Config", "redaction.xml"), appRoot);

        // A null default means an absent or blank element comes back as null, which the next check
        // turns into an InvalidOperationException.
        _logFolder = ReadPathOrDefault(pathsSection, ns, "LogFolder", null, appRoot);
        if (string.IsNullOrWhiteSpace(_logFolder)) throw new InvalidOperationException("settings.xml is missing required element <LogFolder> in <Paths>.");

        _eventPipelineQueueFolder = ReadPathOrDefault(pathsSection, ns, "EventPipelineQueueFolder", null, appRoot);
        if (string.IsNullOrWhiteSpace(_eventPipelineQueueFolder)) throw new InvalidOperationException("settings.xml is missing required element <EventPipelineQueueFolder> in <Paths>.");

        // ReportFolder wins when set; ComplianceReportFolder is read only if ReportFolder is blank
        // or absent, and the built-in Report default applies only when both are unset.
        var reportFolderValue = ReadPathOrDefault(pathsSection, ns, "ReportFolder", null, appRoot);
        if (string.IsNullOrWhiteSpace(reportFolderValue))
        {
            reportFolderValue = ReadPathOrDefault(pathsSection, ns, "ComplianceReportFolder", Path.Combine(expandedBase, "Report"), appRoot);
        }
        _reportFolder = reportFolderValue;

        // For the license and event-pipeline config only the parent folder is created, because
        // those values are file paths; the SIEM, webhook and redaction paths are not part of this
        // list.
        PathUtil.EnsureDirectoriesExist(
            Path.GetDirectoryName(_licenseFilePath),
            Path.GetDirectoryName(_eventPipelineConfigPath),
            _appDefinitionsFolder,
            _logFolder, _eventPipelineQueueFolder, _mappingsFolder, _auditFolder, _reportFolder);

        var logging = root.Element(ns + "Logging");
        // A value that fails to parse falls back to the default with no error.
        _maxLogSizeBytes = ReadLongOrDefault(logging, ns, "MaxLogSizeBytes", DefaultMaxLogSizeBytes);
        _maxLogFiles = ReadIntOrDefault(logging, ns, "MaxLogFiles", DefaultMaxLogFiles);

        // Parsed values of zero or below are replaced, e.g. MaxLogFiles 0 becomes 10. The
        // retention-day values further down get no such floor, so a negative number is kept.
        if (_maxLogFiles < 1) _maxLogFiles = DefaultMaxLogFiles;
        if (_maxLogSizeBytes < 1) _maxLogSizeBytes = DefaultMaxLogSizeBytes;

        var audit = root.Element(ns + "Audit");
        _auditRetentionDays = ReadIntOrDefault(audit, ns, "RetentionDays", 365);

        var reporting = root.Element(ns + "Reporting");
        _reportRetentionDays = ReadIntOrDefault(reporting, ns, "RetentionDays", 365);
        // Kept as trimmed text without any check. An empty element yields an empty string rather
        // than json, because the ?? only covers an absent element.
        _reportDefaultFormats = reporting?.Element(ns + "DefaultFormats")?.Value?.Trim() ?? "json";

        var health = root.Element(ns + "Health");
        _healthRetentionDays = ReadIntOrDefault(health, ns, "RetentionDays", 30);

        var backup = root.Element(ns + "Backup");
        // An out-of-range count is clamped rather than rejected: 0 becomes 1 and 50 becomes 20.
        _backupGenerations = ClampBackupGenerations(ReadIntOrDefault(backup, ns, "Generations", 1));

        // Runs only after every value is resolved. Its failures are swallowed, so construction
        // still succeeds when settings.xml cannot be rewritten.
        WriteBack(appRoot);
    }

    /// <inheritdoc />
    public string LicenseFilePath => _licenseFilePath;

    /// <inheritdoc />
    public string AppDefinitionsFolder => _appDefinitionsFolder;

    /// <inheritdoc />
    public string SchemaFolder => _schemaFolder;

    /// <inheritdoc />
    public string MappingsFolder => _mappingsFolder;

    /// <inheritdoc />
    public string AuditFolder => _auditFolder;

    /// <inheritdoc />
    public string ReportFolder => _reportFolder;

    /// <inheritdoc />
    public string LogFolder => _logFolder;

    /// <inheritdoc />
    public string EventPipelineQueueFolder => _eventPipelineQueueFolder;

    /// <inheritdoc />
    public long MaxLogSizeBytes => _maxLogSizeBytes;

    /// <inheritdoc />
    public int MaxLogFiles => _maxLogFiles;

    /// <inheritdoc />
    public string EventPipelineConfigPath => _eventPipelineConfigPath;

    /// <inheritdoc />
    public string? SiemConfigPath => _siemConfigPath;

    /// <inheritdoc />
    public string? WebhookConfigPath => _webhookConfigPath;

    /// <inheritdoc />
    public string? RedactionConfigPath => _redactionConfigPath;

    /// <inheritdoc />
    public int AuditRetentionDays => _auditRetentionDays;

    /// <inheritdoc />
    public int ReportRetentionDays => _reportRetentionDays;

    /// <inheritdoc />
    public string ReportDefaultFormats => _reportDefaultFormats;

    /// <inheritdoc />
    public int HealthRetentionDays => _healthRetentionDays;

    /// <inheritdoc />
    public int BackupGenerations => _backupGenerations;

    /// <summary>
    /// Clamps the number of backup generations to the range 1 to 20.
    /// </summary>
    internal static int ClampBackupGenerations(int value)
        => value < 1 ? 1 : value > 20 ? 20 : value;

    /// <summary>
    /// Loads configuration from a settings.xml file without constructing a ConfigService
    /// (no directories are created and nothing is written back).
    /// Returns a snapshot of key-value pairs for use in effective config display.
    /// </summary>
    public static Dictionary<string, string> LoadXmlValues(string settingsXmlPath, string? schemaFolder = null)
    {
        // Same guard and normalization as the constructor, but nothing after this point creates
        // folders or writes files.
        if (string.IsNullOrWhiteSpace(settingsXmlPath))
        {
            throw new ArgumentException("settings.xml path must not be null or whitespace.", nameof(settingsXmlPath));
        }

        settingsXmlPath = Path.GetFullPath(settingsXmlPath);

        if (!File.Exists(settingsXmlPath))
        {
            throw new FileNotFoundException("settings.xml was not found.", settingsXmlPath);
        }

        var appRoot = Path.GetDirectoryName(settingsXmlPath)
            ?? throw new InvalidOperationException("Unable to resolve the directory of settings.xml.");
        // A custom folder is searched on its own; otherwise the executable's folder is searched
        // first.
        var schemaPath = schemaFolder is not null
            ? ResolveSchemaPath(Path.GetFullPath(schemaFolder))
            : ResolveSchemaPath(AppContext.BaseDirectory);
        // Falls back to the settings.xml folder only when no custom folder was given, nothing was
        // found beside the executable, and the two folders differ case-insensitively, so the same
        // folder is not searched twice.
        if (schemaFolder is null && schemaPath is null && !string.Equals(Path.GetFullPath(AppContext.BaseDirectory), Path.GetFullPath(appRoot), StringComparison.OrdinalIgnoreCase))
        {
            schemaPath = ResolveSchemaPath(appRoot);
        }
        XDocument document;

        if (schemaPath is not null)
        {
            var schemas = new XmlSchemaSet();
            schemas.Add(null, schemaPath);
            document = LoadAndValidate(settingsXmlPath, schemas);
        }
        else
        {
            document = SafeXmlLoader.Load(settingsXmlPath);
        }

        var root = document.Root
            ?? throw new InvalidOperationException("settings.xml has no root element.");

        var ns = root.Name.Namespace;
        // Keys compare case-insensitively, so lookups need not match the casing used here.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Paths
        var paths = root.Element(ns + "Paths");
        // Only elements with non-blank text create entries, so an absent key means the file does
        // not set that value.
        Put("Logging.LogFolder", paths, "LogFolder", appRoot);
        Put("EventPipeline.EventPipelineQueueFolder", paths, "EventPipelineQueueFolder", appRoot);
        Put("General.AppDefinitionsFolder", paths, "AppDefinitionsFolder", appRoot);
        Put("General.MappingsFolder", paths, "MappingsFolder", appRoot);
        Put("Audit.AuditFolder", paths, "AuditFolder", appRoot);
        Put("Reporting.ReportFolder", paths, "ReportFolder", appRoot);
        // The fallback fills the same key only when ReportFolder produced no entry, matching the
        // constructor's precedence.
        if (!result.ContainsKey("Reporting.ReportFolder"))
            Put("Reporting.ReportFolder", paths, "ComplianceReportFolder", appRoot);
        Put("License.LicenseFilePath", paths, "LicenseFilePath", appRoot);
        Put("EventPipeline.EventPipelineConfigPath", paths, "EventPipelineConfigPath", appRoot);
        Put("EventPipeline.SiemConfigPath", paths, "SiemConfigPath", appRoot);
        Put("EventPipeline.WebhookConfigPath", paths, "WebhookConfigPath", appRoot);
        Put("EventPipeline.RedactionConfigPath", paths, "RedactionConfigPath", appRoot);

        // Logging
        var logging = root.Element(ns + "Logging");
        // Numbers are stored as raw trimmed text, not parsed or range-checked. A 0 or abc appears
        // here even though the constructor would replace it, and Generations is not clamped.
        Put("Logging.MaxLogSizeBytes", logging, "MaxLogSizeBytes");
        Put("Logging.MaxLogFiles", logging, "MaxLogFiles");

        // Audit
        var audit = root.Element(ns + "Audit");
        Put("Audit.RetentionDays", audit, "RetentionDays");

        // Reporting
        var reporting = root.Element(ns + "Reporting");
        Put("Reporting.RetentionDays", reporting, "RetentionDays");
        Put("Reporting.DefaultFormats", reporting, "DefaultFormats");

        // Health
        var health = root.Element(ns + "Health");
        Put("Health.RetentionDays", health, "RetentionDays");

        // Backup
        var backup = root.Element(ns + "Backup");
        Put("Backup.Generations", backup, "Generations");

        return result;

        // Captures result and ns. Passing appRootForPath marks the element as a path; omitting it
        // stores the text verbatim.
        void Put(string key, XElement? section, string elementName, string? appRootForPath = null)
        {
            var value = section?.Element(ns + elementName)?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(value)) return;

            if (appRootForPath is not null)
            {
                // Same expand-then-resolve rule as ReadPathOrDefault, so path values agree with
                // what the constructor would use.
                var expanded = Environment.ExpandEnvironmentVariables(value);
                value = PathUtil.IsValidAbsolutePath(expanded)
                    ? expanded
                    : Path.Combine(appRootForPath, expanded);
            }

            // Assignment through the indexer overwrites any earlier entry for the key; the
            // ContainsKey guard above keeps ReportFolder from being replaced by its fallback.
            result[key] = value;
        }
    }

    /// <summary>
    /// Loads configuration overrides from a user settings XML file.
    /// Only validated, non-empty values are returned — all other keys fall through
    /// to the base settings (settings.xml) in the priority chain.
    /// Relative paths inside the file are resolved against the file's own directory.
    /// </summary>
    /// <param name="userSettingsXmlPath">Absolute path to the user settings XML file.</param>
    /// <param name="schemaFolder">Optional custom schema folder. Defaults to Schema/ next to the executable.</param>
    /// <returns>A dictionary of key-value pairs. Empty when all sections are unconfigured.</returns>
    public static Dictionary<string, string> LoadUserSettingsOverrides(string userSettingsXmlPath, string? schemaFolder = null)
    {
        if (string.IsNullOrWhiteSpace(userSettingsXmlPath))
        {
            throw new ArgumentException("User settings path must not be null or whitespace.", nameof(userSettingsXmlPath));
        }

        userSettingsXmlPath = Path.GetFullPath(userSettingsXmlPath);

        // The extension is checked case-insensitively on the full path, so user.XML passes and
        // user.txt fails before the file is looked for.
        if (!userSettingsXmlPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"--userSettingsFile must point to an .xml file: \"{userSettingsXmlPath}\"");
        }

        if (!File.Exists(userSettingsXmlPath))
        {
            throw new FileNotFoundException(
                $"User settings file not found: \"{userSettingsXmlPath}\"",
                userSettingsXmlPath);
        }

        // Relative paths in the user file resolve against the user file's own folder, not against
        // the folder of settings.xml.
        var appRoot = Path.GetDirectoryName(userSettingsXmlPath)
            ?? throw new InvalidOperationException("Unable to resolve the directory of user settings file.");

        // Load and validate against schema if available
        var effectiveSchemaFolder = schemaFolder is null
            ? Path.Combine(AppContext.BaseDirectory, "Schema")
            : Path.GetFullPath(schemaFolder);
        const string UserSettingsNamespace = "urn:appprofilesafe:usersettings:v1";
        // Only one location is tried: the user-settings schema directly inside the effective
        // folder, with no Schema subfolder or flat-layout fallback as ResolveSchemaPath uses.
        var schemaFile = Path.Combine(effectiveSchemaFolder, SchemaConstants.UserSettingsSchema);
        XDocument document;

        if (File.Exists(schemaFile))
        {
            var schemas = new XmlSchemaSet();
            schemas.Add(null, schemaFile);
            document = LoadAndValidate(userSettingsXmlPath, schemas);
        }
        else
        {
            document = SafeXmlLoader.Load(userSettingsXmlPath);
        }

        var root = document.Root
            ?? throw new InvalidOperationException("User settings file has no root element.");

        var ns = root.Name.Namespace;

        // Checked even when no schema was found, so a file in no namespace (an empty
        // NamespaceName) or a wrong one is rejected with the same exception type a schema failure
        // gives.
        if (ns.NamespaceName != UserSettingsNamespace)
        {
            throw new XmlSchemaValidationException(
                $"{Path.GetFileName(userSettingsXmlPath)} validation failed: " +
                $"Expected namespace '{UserSettingsNamespace}' but found '{ns.NamespaceName}'.");
        }

        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Paths — all optional, so missing or empty elements are silently ignored
        var paths = root.Element(ns + "Paths");
        // Only the Paths section is read; logging, retention and backup values are never taken
        // from the user file.
        Put("Logging.LogFolder", paths, "LogFolder");
        Put("EventPipeline.EventPipelineQueueFolder", paths, "EventPipelineQueueFolder");
        Put("General.AppDefinitionsFolder", paths, "AppDefinitionsFolder");
        Put("General.MappingsFolder", paths, "MappingsFolder");
        Put("Audit.AuditFolder", paths, "AuditFolder");
        Put("Reporting.ReportFolder", paths, "ReportFolder");
        Put("License.LicenseFilePath", paths, "LicenseFilePath");
        Put("EventPipeline.EventPipelineConfigPath", paths, "EventPipelineConfigPath");
        Put("EventPipeline.SiemConfigPath", paths, "SiemConfigPath");
        Put("EventPipeline.WebhookConfigPath", paths, "WebhookConfigPath");
        Put("EventPipeline.RedactionConfigPath", paths, "RedactionConfigPath");

        return result;

        // Unlike the Put in LoadXmlValues, every value here is treated as a path and resolved.
        void Put(string key, XElement? section, string elementName)
        {
            var value = section?.Element(ns + elementName)?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(value)) return;

            // Expand environment variables and resolve relative paths
            var expanded = Environment.ExpandEnvironmentVariables(value);
            value = PathUtil.IsValidAbsolutePath(expanded)
                ? expanded
                : Path.Combine(appRoot, expanded);

            result[key] = value;
        }
    }

    /// <summary>
    /// Tries to locate the schema file for settings.xml at multiple canonical locations.
    /// </summary>
    private static string? ResolveSchemaPath(string folder)
    {
        // Versioned schema first (AppProfileSafe.Settings-v1.1.0.xsd)
        var versioned = Path.Combine(folder, "Schema", SchemaConstants.SettingsSchema);
        // The search order is Schema\versioned, Schema\legacy, flat versioned, then flat legacy.
        // The first file found wins, so a versioned file shadows a legacy one and anything under
        // Schema shadows the flat layout.
        if (File.Exists(versioned)) return versioned;

        // Unversioned fallback (AppProfileSafe.Settings.xsd)
        var unversioned = Path.Combine(folder, "Schema", SchemaConstants.SettingsSchemaLegacy);
        if (File.Exists(unversioned)) return unversioned;

        // Flat layout (no Schema/ subfolder)
        var flatVersioned = Path.Combine(folder, SchemaConstants.SettingsSchema);
        if (File.Exists(flatVersioned)) return flatVersioned;

        var flatUnversioned = Path.Combine(folder, SchemaConstants.SettingsSchemaLegacy);
        if (File.Exists(flatUnversioned)) return flatUnversioned;

        // A null result makes callers load the file without validation.
        return null;
    }

    private static string ReadPathOrDefault(
        XElement? parentSection,
        XNamespace ns,
        string elementName,
        string? defaultValue,
        string appRoot)
    {
        // Value joins all descendant text; surrounding whitespace is removed before the blank
        // test.
        var value = parentSection?.Element(ns + elementName)?.Value?.Trim();

        if (string.IsNullOrWhiteSpace(value))
        {
            // The null-forgiving operator lets a null default come back through a non-nullable
            // return type; the constructor checks that case for its required paths.
            return defaultValue!;
        }

        // Unknown variables are left as written by ExpandEnvironmentVariables. Example: Logs with
        // appRoot C:\App becomes C:\App\Logs.
        var expanded = Environment.ExpandEnvironmentVariables(value);
        // Text that PathUtil.IsValidAbsolutePath does not accept is treated as relative and
        // combined with appRoot.
        return PathUtil.IsValidAbsolutePath(expanded)
            ? expanded
            : Path.Combine(appRoot, expanded);
    }

    private static long ReadLongOrDefault(XElement? parentSection, XNamespace ns, string elementName, long defaultValue)
    {
        var value = parentSection?.Element(ns + elementName)?.Value?.Trim();

        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        // Invariant culture with Integer style allows surrounding whitespace and a leading sign
        // only, so 10,485,760, 1e6 or an overflowing value all return the default.
        return long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : defaultValue;
    }

    private static int ReadIntOrDefault(XElement? parentSection, XNamespace ns, string elementName, int defaultValue)
    {
        var value = parentSection?.Element(ns + elementName)?.Value?.Trim();

        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        // Same rule for int; a value above int.MaxValue such as 3000000000 fails to parse and
        // returns the default.
        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : defaultValue;
    }

    /// <summary>
    /// Writes the resolved configuration values back to settings.xml using an atomic
    /// temp-file-then-replace strategy so the original file is never left half-written.
    /// </summary>
    private void WriteBack(string appRoot)
    {
        // The temp file sits beside settings.xml so the replace stays on one volume; an existing
        // .tmp is overwritten by XmlWriter.Create.
        var tempPath = _settingsXmlPath + ".tmp";

        try
        {
            XNamespace ns = SettingsNamespace;
            // The whole file is rebuilt from the fields. Elements and comments not listed here are
            // dropped, absent sections are written with their resolved defaults, and a
            // ComplianceReportFolder value is written back as ReportFolder.
            var document = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement(ns + "Settings",
                    new XAttribute("SchemaVersion", SchemaConstants.SettingsSchemaVersion),
                    new XElement(ns + "Paths",
                        new XElement(ns + "LogFolder", MakeRelativeIfPossible(_logFolder, appRoot)),
                        new XElement(ns + "EventPipelineQueueFolder", MakeRelativeIfPossible(_eventPipelineQueueFolder, appRoot)),
                        new XElement(ns + "AppDefinitionsFolder", MakeRelativeIfPossible(_appDefinitionsFolder, appRoot)),
                        new XElement(ns + "MappingsFolder", MakeRelativeIfPossible(_mappingsFolder, appRoot)),
                        new XElement(ns + "AuditFolder", MakeRelativeIfPossible(_auditFolder, appRoot)),
                        new XElement(ns + "ReportFolder", MakeRelativeIfPossible(_reportFolder, appRoot)),
                        new XElement(ns + "LicenseFilePath", MakeRelativeIfPossible(_licenseFilePath, appRoot)),
                        new XElement(ns + "EventPipelineConfigPath", MakeRelativeIfPossible(_eventPipelineConfigPath, appRoot)),
                        new XElement(ns + "SiemConfigPath", MakeRelativeIfPossible(_siemConfigPath, appRoot)),
                        new XElement(ns + "WebhookConfigPath", MakeRelativeIfPossible(_webhookConfigPath, appRoot)),
                        new XElement(ns + "RedactionConfigPath", MakeRelativeIfPossible(_redactionConfigPath, appRoot))),
                    new XElement(ns + "Logging",
                        new XElement(ns + "MaxLogSizeBytes", _maxLogSizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        new XElement(ns + "MaxLogFiles", _maxLogFiles.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                    new XElement(ns + "Audit",
                        new XElement(ns + "RetentionDays", _auditRetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                    new XElement(ns + "Reporting",
                        new XElement(ns + "RetentionDays", _reportRetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                        new XElement(ns + "DefaultFormats", _reportDefaultFormats)),
                    new XElement(ns + "Health",
                        new XElement(ns + "RetentionDays", _healthRetentionDays.ToString(System.Globalization.CultureInfo.InvariantCulture))),
                    new XElement(ns + "Backup",
                        new XElement(ns + "Generations", _backupGenerations.ToString(System.Globalization.CultureInfo.InvariantCulture)))));

            // UTF-8 without a byte-order mark and two-space indentation.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            };

            // Write to a temp file first, then replace the original.
            using (var writer = XmlWriter.Create(tempPath, settings))
            {
                // The using block closes the writer, releasing the temp file, before it is moved
                // into place.
                document.Save(writer);
            }

            // Keep settings.xml.bak as a recovery point when replacing.
            if (File.Exists(_settingsXmlPath))
            {
                // Swaps in the new content and moves the previous settings.xml to
                // settings.xml.bak, replacing any earlier .bak.
                File.Replace(tempPath, _settingsXmlPath, _settingsXmlPath + ".bak");
            }
            else
            {
                // File.Replace needs an existing destination, so a plain move is used when
                // settings.xml has vanished since it was loaded.
                File.Move(tempPath, _settingsXmlPath);
            }
        }
        catch (Exception ex)
        {
            // Swallow - write-back is non-critical. The in-memory values remain correct.
            System.Diagnostics.Trace.TraceWarning(
                $"ConfigService.WriteBack failed: {ex.GetType().Name} - {ex.Message}");

            // Best-effort cleanup of the temp file.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { }
        }
    }

    /// <summary>
    /// Attempts to relativize a path against the application root.
    /// Returns the relative form if the absolute path starts with the base path;
    /// otherwise returns the absolute path unchanged.
    /// </summary>
    private static string MakeRelativeIfPossible(string absolutePath, string appRoot)
    {
        // Blank input is returned unchanged rather than passed to GetFullPath.
        if (string.IsNullOrWhiteSpace(absolutePath) || string.IsNullOrWhiteSpace(appRoot))
        {
            return absolutePath;
        }

        // Trailing separators are trimmed so C:\App\ and C:\App compare as the same base.
        var normalizedAbsolute = Path.GetFullPath(absolutePath).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedBase = Path.GetFullPath(appRoot).TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Appending the separator keeps a sibling such as C:\AppLog from matching base C:\App;
        // C:\App\Log gives Log. A path equal to the base itself does not match and stays absolute.
        if (normalizedAbsolute.StartsWith(normalizedBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // The matching branch returns the normalized form, while the non-matching branch
            // returns the caller's string as given.
            return normalizedAbsolute.Substring(normalizedBase.Length + 1);
        }

        return absolutePath;
    }

    private static XDocument LoadAndValidate(string xmlPath, XmlSchemaSet schemas)
    {
        // Only errors become an XmlSchemaValidationException prefixed with the file name and
        // wrapping the original; warnings are ignored.
        return SafeXmlLoader.LoadAndValidate(xmlPath, schemas, (_, e) =>
        {
            if (e.Severity == XmlSeverityType.Error)
            {
                throw new XmlSchemaValidationException(
                    $"{Path.GetFileName(xmlPath)} validation failed: {e.Message}",
                    e.Exception);
            }
        });
    }
}
