using AppProfileSafe.Shared.Configuration;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Static view of the application paths for code without dependency injection.
/// <see cref="UserDataFolder"/> is usable before <see cref="Initialize"/> is called.
/// </summary>
public static class AppPaths
{
    private static IAppPaths? _current;

    /// <summary>Binds the static view to the effective configuration.</summary>
    public static void Initialize(IConfigService config, string settingsXmlPath)
    {
        _current = new AppPathsService(config, settingsXmlPath);
    }

    /// <summary>The current user's data folder (per-user preferences).</summary>
    public static string UserDataFolder => _current?.UserDataFolder ?? AppPathsService.DefaultUserDataFolder;
}
