using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography;
using AppProfileSafe.Shared.Logging;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Result of a network share operation.
/// </summary>
public sealed class NetworkShareResult
{
    /// <summary>
    /// Success and ErrorCode are set together by the factories. Ok always carries code 0.
    /// </summary>
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Windows error code when Success is false. 0 = no error.
    /// </summary>
    public int ErrorCode { get; init; }

    /// <summary>
    /// Each access creates a new instance, so callers never share one result object.
    /// </summary>
    public static NetworkShareResult Ok => new() { Success = true, ErrorCode = 0 };
    public static NetworkShareResult Fail(int errorCode, string message) => new()
    {
        Success = false,
        ErrorCode = errorCode,
        ErrorMessage = message
    };
}
