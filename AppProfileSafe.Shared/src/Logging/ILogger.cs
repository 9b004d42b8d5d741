namespace AppProfileSafe.Shared.Logging;

/// <summary>
/// Severity of a log entry.
/// Ordered from least to most severe.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Members are ordered by severity, so a minimum level can be compared with the enum values.
    /// </summary>
    Debug,
    Info,
    Warn,
    Error,
}

/// <summary>
/// Simple structured logger interface. All implementations must be thread-safe.
/// </summary>
public interface ILogger
{
    /// <summary>
    /// The component argument names the calling subsystem so entries can be filtered by it.
    /// </summary>
    void LogDebug(string component, string message);
    void LogInfo(string component, string message);
    void LogWarning(string component, string message);
    void LogError(string component, string message);
}
