namespace AppProfileSafe.Shared.Configuration;

/// <summary>
/// Identifies which layer of the configuration resolution chain supplied a
/// given key's value. Used by <see cref="LayeredConfigService"/> to report the
/// winning source.
/// </summary>
/// <remarks>
/// Resolution order from lowest to highest priority:
/// <c>Default</c> → <c>SettingsXml</c> → <c>EnvironmentVariable</c> →
/// <c>CliArgument</c>. The highest-priority layer that holds the key wins.
/// </remarks>
public enum ConfigSource
{
    /// <summary>Built-in compiled-in default carried by
    /// <see cref="ConfigDefaults"/>.</summary>
    Default = 0,

    /// <summary>Value loaded from the operator's <c>settings.xml</c>.</summary>
    SettingsXml = 1,

    /// <summary>Value supplied by an <c>APS_*</c> environment variable, e.g.
    /// <c>APS_LOGGING_LOGFOLDER</c> maps to <c>Logging.LogFolder</c>.</summary>
    EnvironmentVariable = 2,

    /// <summary>Value supplied on the sync-service command line via
    /// <c>--config key=value</c>, highest precedence.</summary>
    CliArgument = 3,
}
