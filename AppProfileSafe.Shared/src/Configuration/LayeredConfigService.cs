using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AppProfileSafe.Shared.Configuration;

/// <summary>
/// Layered <see cref="IConfigService"/> that resolves each configuration key through
/// four ordered layers:
/// <list type="number">
///   <item><description>Built-in defaults (<see cref="ConfigDefaults"/>).</description></item>
///   <item><description><c>settings.xml</c> values.</description></item>
///   <item><description><c>APS_*</c> environment variables.</description></item>
///   <item><description>Sync-service <c>--config key=value</c> overrides.</description></item>
/// </list>
/// Highest precedence wins. <see cref="GetEffectiveConfig"/> lists every entry
/// with its winning source.
/// </summary>
/// <remarks>
/// <para>
/// The path-typed members on <see cref="IConfigService"/> are backed by the
/// resolver and therefore honour layered precedence.
/// </para>
/// <para>
/// The Event Pipeline path properties (<see cref="EventPipelineQueueFolder"/>,
/// <see cref="EventPipelineConfigPath"/>, <see cref="SiemConfigPath"/>,
/// <see cref="WebhookConfigPath"/>, <see cref="RedactionConfigPath"/>) also route
/// through the resolver.
/// </para>
/// </remarks>
public class LayeredConfigService : IConfigService
{
    /// <summary>
    /// Environment variable names must start with this prefix, matched case-insensitively, and it
    /// is stripped before the name is mapped to a dotted key.
    /// </summary>
    private const string EnvPrefix = "APS_";

    private readonly Dictionary<string, string> _defaults;
    private readonly Dictionary<string, string> _xmlValues;
    /// <summary>
    /// Keyed case-insensitively, unlike the other layers, whose comparers come from their callers.
    /// </summary>
    private readonly Dictionary<string, string> _envValues;
    private readonly Dictionary<string, string> _cliValues;
    private readonly string _schemaFolder;

    public LayeredConfigService(
        Dictionary<string, string> xmlValues,
        Dictionary<string, string> cliValues,
        string? schemaFolder = null)
    {
        _defaults = ConfigDefaults.All;
        _xmlValues = xmlValues;
        // Environment variables are read once, here; changes made later in the process are not
        // seen by this instance.
        _envValues = LoadEnvVars();
        _cliValues = cliValues;
        // A supplied schema folder is made absolute against the current directory at construction,
        // so a later change of working directory does not move it.
        _schemaFolder = schemaFolder is null
            ? Path.Combine(AppContext.BaseDirectory, "Schema")
            : Path.GetFullPath(schemaFolder);
    }

    // ── IConfigService path members ─────────────────────────────────

    public string LicenseFilePath          { get { return ResolveString("License.LicenseFilePath"); } }
    public string AppDefinitionsFolder     { get { return ResolveString("General.AppDefinitionsFolder"); } }
    public string SchemaFolder             { get { return _schemaFolder; } }
    public string MappingsFolder           { get { return ResolveString("General.MappingsFolder"); } }
    public string AuditFolder              { get { return ResolveString("Audit.AuditFolder"); } }
    public string ReportFolder             { get { return ResolveString("Reporting.ReportFolder"); } }
    public string LogFolder                { get { return ResolveString("Logging.LogFolder"); } }

    // ── Event Pipeline paths ────────────────────────────────────────

    public string EventPipelineQueueFolder { get { return ResolveString("EventPipeline.EventPipelineQueueFolder"); } }
    public string EventPipelineConfigPath  { get { return ResolveString("EventPipeline.EventPipelineConfigPath"); } }
    public string SiemConfigPath           { get { return ResolveString("EventPipeline.SiemConfigPath"); } }
    public string WebhookConfigPath        { get { return ResolveString("EventPipeline.WebhookConfigPath"); } }
    public string RedactionConfigPath      { get { return ResolveString("EventPipeline.RedactionConfigPath"); } }

    // ── IConfigService scalar members ───────────────────────────────

    public long MaxLogSizeBytes     { get { return ResolveOrDefault("Logging.MaxLogSizeBytes", 10485760L); } }
    public int MaxLogFiles          { get { return ResolveOrDefault("Logging.MaxLogFiles", 10); } }
    public int AuditRetentionDays   { get { return ResolveOrDefault("Audit.RetentionDays", 365); } }
    public int ReportRetentionDays  { get { return ResolveOrDefault("Reporting.RetentionDays", 365); } }
    public string ReportDefaultFormats { get { return ResolveString("Reporting.DefaultFormats") ?? "json"; } }
    public int HealthRetentionDays  { get { return ResolveOrDefault("Health.RetentionDays", 30); } }
    /// <summary>
    /// The raw value, or 1 when it is missing or unparsable, is passed through the shared clamp, so
    /// an out-of-range setting never reaches callers unchanged.
    /// </summary>
    public int BackupGenerations    { get { return ConfigService.ClampBackupGenerations(ResolveOrDefault("Backup.Generations", 1)); } }

    // ── Layered Resolve ─────────────────────────────────────────────

    public ResolvedValue<T>? Resolve<T>(string key)
    {
        // Checked from highest to lowest precedence, so the first layer that holds the key wins
        // and lower layers are never consulted.
        if (_cliValues.TryGetValue(key, out var cliValue))
        {
            return new ResolvedValue<T>
            {
                Value = Convert<T>(cliValue),
                Source = ConfigSource.CliArgument,
                RawKey = key,
            };
        }
        if (_envValues.TryGetValue(key, out var envValue))
        {
            return new ResolvedValue<T>
            {
                Value = Convert<T>(envValue),
                Source = ConfigSource.EnvironmentVariable,
                RawKey = key,
            };
        }
        if (_xmlValues.TryGetValue(key, out var xmlValue))
        {
            return new ResolvedValue<T>
            {
                Value = Convert<T>(xmlValue),
                Source = ConfigSource.SettingsXml,
                RawKey = key,
            };
        }
        if (_defaults.TryGetValue(key, out var defaultValue))
        {
            return new ResolvedValue<T>
            {
                Value = Convert<T>(defaultValue),
                Source = ConfigSource.Default,
                RawKey = key,
            };
        }
        // Null only when no layer, including the defaults, knows the key.
        return null;
    }

    public EffectiveConfig GetEffectiveConfig()
    {
        // Union drops duplicate keys; sorting with the default string comparer gives a stable listing.
        var keys = _defaults.Keys
            .Union(_xmlValues.Keys)
            .Union(_envValues.Keys)
            .Union(_cliValues.Keys)
            .OrderBy(k => k);

        var entries = keys.Select(key =>
        {
            // Resolve<string> always succeeds for keys present in any layer.
            var resolved = Resolve<string>(key);
            // DefaultValue stays null for keys that have no built-in default, such as unknown
            // environment or command-line keys.
            _defaults.TryGetValue(key, out var defaultVal);
            return new ResolvedConfigEntry
            {
                Key = key,
                EffectiveValue = resolved?.Value?.ToString(),
                Source = resolved?.Source ?? ConfigSource.Default,
                DefaultValue = defaultVal,
            };
        }).ToList();

        return new EffectiveConfig { Entries = entries };
    }

    // ── Env-var loading ─────────────────────────────────────────────

    /// <summary>
    /// Reads every <c>APS_*</c> environment variable and translates its name back
    /// to the dotted config path. Names that match no known key fall back to an
    /// algorithmic mapping.
    /// </summary>
    private static Dictionary<string, string> LoadEnvVars()
    {
        // Windows environment names are case-insensitive, so a later variable differing only in
        // case overwrites an earlier one.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            var name = entry.Key as string;
            if (name is null || !name.StartsWith(EnvPrefix, StringComparison.OrdinalIgnoreCase))
                continue;

            var key = EnvNameToConfigKey(name);
            // A variable with a null value is stored as an empty string, which still overrides the
            // settings file and the defaults.
            result[key] = entry.Value?.ToString() ?? string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Maps an environment variable name such as <c>APS_LOGGING_LOGFOLDER</c> to
    /// <c>Logging.LogFolder</c>. Multi-word segments
    /// (<c>EventPipeline.EventPipelineQueueFolder</c>) cannot be restored from the
    /// upper-cased name alone, so each known key gets a precomputed reverse
    /// mapping; the algorithmic fallback handles unknown names.
    /// </summary>
    private static string EnvNameToConfigKey(string envName)
    {
        // Known keys win, so APS_EVENTPIPELINE_SIEMCONFIGPATH maps to EventPipeline.SiemConfigPath
        // rather than Eventpipeline.Siemconfigpath.
        if (CanonicalKeyByEnvName.TryGetValue(envName, out var known))
            return known;

        // APS_<SEG0>_<SEG1>_..._<SEGN-1> → <Seg0>.<Seg1>....<SegN-1>
        var stripped = envName.Substring(EnvPrefix.Length);
        // Every underscore starts a segment: APS_FOO_BAR_BAZ becomes Foo.Bar.Baz, and a doubled
        // underscore yields an empty segment, giving two dots.
        var segments = stripped.Split('_');
        return string.Join(".", segments.Select(s =>
            s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant()));
    }

    /// <summary>
    /// Reverse index built once from <see cref="ConfigDefaults.All"/> so an env
    /// var name like <c>APS_EVENTPIPELINE_EVENTPIPELINEQUEUEFOLDER</c> resolves to
    /// the correct dotted key without the lossy algorithmic split.
    /// </summary>
    private static readonly Dictionary<string, string> CanonicalKeyByEnvName =
        ConfigDefaults.All.Keys.ToDictionary(
            k => EnvPrefix + k.Replace('.', '_').ToUpperInvariant(),
            k => k,
            StringComparer.OrdinalIgnoreCase);

    private static T Convert<T>(string value)
    {
        // Invariant culture keeps numbers parsed the same on every machine; an unconvertible
        // string throws instead of falling back.
        return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    private string ResolveString(string key)
    {
        // A missing key gives an empty string, never null, so callers' null fallbacks such as the
        // one for formats do not apply.
        return Resolve<string>(key)?.Value ?? string.Empty;
    }

    private int ResolveOrDefault(string key, int fallback)
    {
        var resolved = Resolve<string>(key);
        if (resolved is null) return fallback;
        // Parsing is done here, not through Convert, so a bad value falls back quietly instead of
        // throwing.
        return int.TryParse(resolved.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : fallback;
    }

    private long ResolveOrDefault(string key, long fallback)
    {
        var resolved = Resolve<string>(key);
        if (resolved is null) return fallback;
        return long.TryParse(resolved.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : fallback;
    }
}
