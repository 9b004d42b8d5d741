namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// File-system locations of the application: the settings file, the per-user folders and the folders taken from the configuration.
/// </summary>
public interface IAppPaths
{
    string SettingsFile { get; }
    string LicenseFile { get; }
    string MappingsFolder { get; }
    string UserDataFolder { get; }
    string UserMappingsFolder { get; }
    string AppDefinitionsFolder { get; }
    string SchemaFolder { get; }
    string ReportFolder { get; }
}
