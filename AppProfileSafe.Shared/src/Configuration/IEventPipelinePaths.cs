namespace AppProfileSafe.Shared.Configuration;

/// <summary>
/// Toggle shared by the Event Pipeline configuration.
/// </summary>
public interface IEventPipelinePaths
{
    /// <summary>Whether to publish security events to the Windows Event Log provider.</summary>
    bool WindowsEventLogEnabled { get; }
}
