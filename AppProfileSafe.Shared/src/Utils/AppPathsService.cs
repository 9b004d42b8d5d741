/*
 * Resolves the application's folders. Most come from the configuration service, the settings file
 * is given at construction, and the per-user folders sit under local application data.
 */
using AppProfileSafe.Shared.Configuration;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// <see cref="IAppPaths"/> over the effective configuration and the settings file location.
/// </summary>
public sealed class AppPathsService : IAppPaths
{
    /// <summary>
    /// Also the fallback AppPaths uses before it is initialised.
    /// </summary>
    internal static readonly string DefaultUserDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IT-Consulting Brabenia",
        "AppProfileSafe");

    private readonly IConfigService _config;

    public AppPathsService(IConfigService config, string settingsXmlPath)
    {
        _config = config;
        SettingsFile = settingsXmlPath;
    }

    public string SettingsFile { get; }
    /// <summary>
    /// These configuration-backed paths are read afresh on every access, not cached.
    /// </summary>
    public string LicenseFile => _config.LicenseFilePath;
    public string MappingsFolder => _config.MappingsFolder;
    /// <summary>
    /// Always the fixed per-user folder; configuration does not change it.
    /// </summary>
    public string UserDataFolder => DefaultUserDataFolder;
    public string UserMappingsFolder => Path.Combine(UserDataFolder, "Mappings");
    public string AppDefinitionsFolder => _config.AppDefinitionsFolder;
    public string SchemaFolder => _config.SchemaFolder;
    public string ReportFolder => _config.ReportFolder;
}
