using System.IO;
using AppProfileSafe.Core.Definition;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.GUI.Models;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.GUI.Services;

/// <summary>
/// State shared by the GUI's windows: logger, application paths and the licence result of startup,
/// the list of application definitions and access to UNC shares.
/// </summary>
public sealed class SharedGuiService
{
    private INetworkShareService? _networkShareService;

    public SharedGuiService(ILogger logger, LicenseValidationResult licenseStatus, bool licenseFailed, IAppPaths appPaths)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        LicenseStatus = licenseStatus ?? throw new ArgumentNullException(nameof(licenseStatus));
        LicenseFailed = licenseFailed;
        AppPaths = appPaths ?? throw new ArgumentNullException(nameof(appPaths));
    }

    public ILogger Logger { get; }

    public IAppPaths AppPaths { get; }

    /// <summary>The licence check's result; not valid in the Community Edition.</summary>
    public LicenseValidationResult LicenseStatus { get; }

    /// <summary>True when the licence check threw instead of returning a result.</summary>
    public bool LicenseFailed { get; }

    public bool HasNetworkShareService => _networkShareService is not null;

    /// <summary>
    /// Asked for credentials when a path is on a share that is not reachable yet; gets the share
    /// root and returns null when the user cancels. The open export or import window answers it.
    /// </summary>
    public event Func<string, UncConnectionInfo?>? RequestUncCredentials;

    public void SetNetworkShareService(INetworkShareService networkShareService)
    {
        _networkShareService = networkShareService;
    }

    /// <summary>
    /// Makes a path on a UNC share reachable: when the share is not connected, asks for credentials
    /// and connects with them. Returns the connection to pass to DisconnectShare, or null when
    /// nothing was connected. Throws when the user cancels or the connection fails.
    /// </summary>
    public UncConnectionInfo? ConnectShare(string path)
    {
        if (_networkShareService is null || !UncConnectionInfo.IsUncPath(path))
            return null;

        string shareRoot = UncConnectionInfo.GetShareRoot(path);
        if (_networkShareService.IsConnected(shareRoot))
            return null;

        UncConnectionInfo info = RequestUncCredentials?.Invoke(shareRoot)
            ?? throw new OperationCanceledException($"No credentials given for {shareRoot}.");
        if (!info.HasCredentials)
            return null;

        NetworkShareResult result = _networkShareService.Connect(info);
        if (!result.Success)
            throw new InvalidOperationException($"Cannot connect to {shareRoot}: {result.ErrorMessage}");

        Logger.LogInfo(nameof(SharedGuiService), $"Connected to {shareRoot}");
        return info;
    }

    public void DisconnectShare(UncConnectionInfo? connection)
    {
        if (connection is not null)
            _networkShareService?.Disconnect(connection.UncPath, true);
    }

    /// <summary>All definitions in the definitions folder by name, valid and invalid.</summary>
    public List<AppEntry> LoadApplications()
    {
        if (!Directory.Exists(AppPaths.AppDefinitionsFolder))
            return new List<AppEntry>();

        return Directory.GetFiles(AppPaths.AppDefinitionsFolder, "*.xml")
            .Select(Path.GetFileNameWithoutExtension)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(name => LoadSingleApplication(name!))
            .OfType<AppEntry>()
            .ToList();
    }

    /// <summary>
    /// Loads one definition; an entry that fails to load is returned invalid with the error. Null
    /// when no definition file has this name.
    /// </summary>
    public AppEntry? LoadSingleApplication(string name)
    {
        if (!File.Exists(Path.Combine(AppPaths.AppDefinitionsFolder, name + ".xml")))
            return null;

        var entry = new AppEntry(name);
        try
        {
            AppDefinition definition = new DefinitionLoader(AppPaths).LoadDefinition(name);
            entry.IsValid = true;
            entry.Description = $"{definition.RegistryKeyPaths.Count} registry keys, {definition.RegistryValuePaths.Count} values, "
                + $"{definition.FolderPaths.Count} folders, {definition.FilePaths.Count} files";
        }
        catch (Exception ex)
        {
            entry.ValidationError = ex.Message;
        }
        return entry;
    }
}
