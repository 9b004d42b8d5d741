/*
 * Wraps WNetAddConnection2 and WNetCancelConnection2 from mpr.dll to connect and disconnect UNC
 * shares, always working on the share root derived from the given path. TestConnection connects
 * first when stored credentials are given. It then checks that the path, its parent or the share
 * root exists and, when asked, that a probe file can be written and deleted. Reconnect repeats
 * Disconnect and Connect with growing delays. Failures come back as NetworkShareResult values
 * holding a Win32 error code and message rather than as exceptions.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Connects to and disconnects from UNC shares (\\server\share) through the Windows networking
/// API (mpr.dll), always on the share root. Off Windows every operation returns a failed result.
/// </summary>
public sealed class NetworkShareService : INetworkShareService
{
    private const int ErrorAccessDenied = 5;
    private const int ErrorNotSupported = 50;
    private const int ErrorBadNetPath = 53;
    /// <summary>
    /// Value for the NETRESOURCE type field that selects a disk resource.
    /// </summary>
    private const int ResourceTypeDisk = 1;

    private readonly ILogger _logger;

    public NetworkShareService(ILogger logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// With credentials the share is connected first (and stays connected); then the path (or its
    /// folder) must be reachable and, when asked, a temporary file must be writable there.
    /// </summary>
    public NetworkShareResult TestConnection(UncConnectionInfo info, bool checkWriteAccess = false)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (!OperatingSystem.IsWindows())
            return NotSupported();
        if (!UncConnectionInfo.IsUncPath(info.UncPath))
            return NetworkShareResult.Fail(ErrorBadNetPath, $"'{info.UncPath}' is not a UNC path.");

        string shareRoot = UncConnectionInfo.GetShareRoot(info.UncPath);
        // Without credentials no connection is made and the test relies on the session's existing
        // access. With credentials the connection is left open after the test.
        if (info.HasCredentials)
        {
            NetworkShareResult connected = Connect(info);
            if (!connected.Success)
                return connected;
        }

        // The folder tested is the path itself, else its parent, else the share root. For
        // \\srv\data\backup\new.xml with no such folder, the parent \\srv\data\backup is used if
        // it exists.
        string folder = Directory.Exists(info.UncPath)
            ? info.UncPath
            : Path.GetDirectoryName(info.UncPath) is { } parent && Directory.Exists(parent) ? parent : shareRoot;
        if (!Directory.Exists(folder))
            return NetworkShareResult.Fail(ErrorBadNetPath, $"The share '{shareRoot}' is not reachable.");

        if (checkWriteAccess)
        {
            // A random file name keeps concurrent probes from colliding. Only IO and access errors
            // count as no write access; other exceptions propagate.
            string probe = Path.Combine(folder, $".aps_write_test_{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return NetworkShareResult.Fail(ErrorAccessDenied, $"No write access to '{folder}': {ex.Message}");
            }
        }

        return NetworkShareResult.Ok;
    }

    public NetworkShareResult Connect(UncConnectionInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (!OperatingSystem.IsWindows())
            return NotSupported();

        string shareRoot = UncConnectionInfo.GetShareRoot(info.UncPath);
        var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = shareRoot };
        var credential = info.ToNetworkCredential();
        string? user = credential is null
            ? null
            : string.IsNullOrEmpty(credential.Domain) ? credential.UserName : credential.Domain + "\\" + credential.UserName;

        // Flags 0 makes the connection temporary rather than remembered across logons. A nonzero
        // return is a Win32 error code, turned into its system message.
        int code = WNetAddConnection2(ref resource, credential?.Password, user, 0);
        if (code != 0)
        {
            string message = new Win32Exception(code).Message;
            _logger.LogWarning(nameof(NetworkShareService), $"Connecting to '{shareRoot}' failed ({code}): {message}");
            return NetworkShareResult.Fail(code, message);
        }

        _logger.LogInfo(nameof(NetworkShareService), $"Connected to '{shareRoot}' ({info.Source}).");
        return NetworkShareResult.Ok;
    }

    public NetworkShareResult Disconnect(string uncPath, bool force = false)
    {
        if (!OperatingSystem.IsWindows())
            return NotSupported();

        string shareRoot = UncConnectionInfo.GetShareRoot(uncPath);
        // Flags 0 leaves any remembered connection untouched, and force closes the connection even
        // when files are open on it.
        int code = WNetCancelConnection2(shareRoot, 0, force);
        if (code != 0)
        {
            string message = new Win32Exception(code).Message;
            _logger.LogWarning(nameof(NetworkShareService), $"Disconnecting '{shareRoot}' failed ({code}): {message}");
            return NetworkShareResult.Fail(code, message);
        }

        _logger.LogInfo(nameof(NetworkShareService), $"Disconnected from '{shareRoot}'.");
        return NetworkShareResult.Ok;
    }

    /// <summary>
    /// Drops the connection and connects again, up to <paramref name="maxRetries"/> more times,
    /// doubling the delay after each failed attempt.
    /// </summary>
    public NetworkShareResult Reconnect(UncConnectionInfo info, int maxRetries = 3, int retryDelayMs = 2000)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Starts as not supported, so a negative maxRetries, which skips the loop, returns that
        // result.
        NetworkShareResult result = NotSupported();
        int delay = retryDelayMs;
        // With maxRetries 3 and 2000 ms there are four attempts, with waits of 2, 4 and 8 seconds
        // between them and no wait after the last.
        for (int attempt = 0; attempt <= maxRetries; attempt++)
        {
            // The result of the forced disconnect is ignored, so a failure such as nothing being
            // connected does not stop the attempt.
            Disconnect(info.UncPath, force: true);
            result = Connect(info);
            // Off Windows, Connect fails the same way every time, so the loop returns at once
            // instead of sleeping.
            if (result.Success || !OperatingSystem.IsWindows())
                return result;

            if (attempt < maxRetries)
            {
                Thread.Sleep(delay);
                delay *= 2;
            }
        }
        return result;
    }

    /// <summary>
    /// Checks only whether the share root is reachable, not whether a connection was made through
    /// this class.
    /// </summary>
    public bool IsConnected(string uncPath)
        => UncConnectionInfo.IsUncPath(uncPath) && Directory.Exists(UncConnectionInfo.GetShareRoot(uncPath));

    private static NetworkShareResult NotSupported()
        => NetworkShareResult.Fail(ErrorNotSupported, "UNC share connections are only available on Windows.");

    /// <summary>
    /// Field order and Unicode marshaling follow the native NETRESOURCEW layout. Only Type and
    /// RemoteName are set here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string? password, string? username, int flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2W", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);
}
