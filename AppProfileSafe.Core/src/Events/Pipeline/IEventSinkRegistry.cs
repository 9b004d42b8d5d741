using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Events.Pipeline;

/// <summary>
/// Registry for managing event sink instances.
/// </summary>
public interface IEventSinkRegistry
{
    /// <summary>Registers a new sink instance.</summary>
    void Register(IEventSink sink);

    /// <summary>Returns all enabled sinks.</summary>
    IEnumerable<IEventSink> GetEnabled();

    /// <summary>Returns a sink by its identifier, or null if not found.</summary>
    IEventSink? GetById(string sinkId);
}
