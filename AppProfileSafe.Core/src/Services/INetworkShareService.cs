using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Interface for network share management.
/// </summary>
public interface INetworkShareService
{
    /// <summary>
    /// Tests whether the UNC share is accessible.
    /// </summary>
    /// <param name="info">Connection details.</param>
    /// <param name="checkWriteAccess">If true, also verifies write access by creating a temp file.</param>
    /// <returns>Result of the test.</returns>
    NetworkShareResult TestConnection(UncConnectionInfo info, bool checkWriteAccess = false);

    /// <summary>
    /// Establishes a connection to the UNC share using the configured authentication type.
    /// </summary>
    /// <param name="info">Connection details.</param>
    /// <returns>Result of the connect attempt.</returns>
    NetworkShareResult Connect(UncConnectionInfo info);

    /// <summary>
    /// Disconnects from a previously connected UNC share.
    /// </summary>
    /// <param name="uncPath">The UNC path to disconnect (e.g. "\\server\share").</param>
    /// <param name="force">If true, force disconnection even if files are open.</param>
    /// <returns>Result of the disconnect attempt.</returns>
    NetworkShareResult Disconnect(string uncPath, bool force = false);

    /// <summary>
    /// Reconnects to the UNC share with retry logic and exponential backoff.
    /// </summary>
    /// <param name="info">Connection details.</param>
    /// <param name="maxRetries">Maximum number of retry attempts (default: 3).</param>
    /// <param name="retryDelayMs">Initial delay between retries in milliseconds (default: 2000).</param>
    /// <returns>Result of the reconnect attempt.</returns>
    NetworkShareResult Reconnect(UncConnectionInfo info, int maxRetries = 3, int retryDelayMs = 2000);

    /// <summary>
    /// Checks if the specified UNC path is currently accessible (alternative to Connect).
    /// </summary>
    /// <param name="uncPath">The UNC path to check.</param>
    /// <returns>True if the path exists and is accessible.</returns>
    bool IsConnected(string uncPath);
}
