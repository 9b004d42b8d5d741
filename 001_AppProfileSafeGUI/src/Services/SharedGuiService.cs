using AppProfileSafe.Core.Models;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.GUI.Services;

/// <summary>
/// State shared by the GUI's windows: logger, application paths and the licence result of startup.
/// </summary>
public sealed class SharedGuiService
{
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
}
