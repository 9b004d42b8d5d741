namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Fixed file-system locations of the application, separate from the layered configuration values.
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
