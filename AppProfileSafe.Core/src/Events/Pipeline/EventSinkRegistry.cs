/*
 * Keeps sinks in a dictionary keyed by SinkId with case-sensitive keys; registering an id again
 * logs a warning and replaces the earlier sink.
 */
using AppProfileSafe.Shared.Logging;
using System.Collections.Generic;
using System.Linq;

namespace AppProfileSafe.Core.Events.Pipeline;

public class EventSinkRegistry : IEventSinkRegistry
{
    private readonly ILogger _logger;
    private readonly Dictionary<string, IEventSink> _sinks = new();

    public EventSinkRegistry(ILogger logger)
    {
        _logger = logger;
    }

    public void Register(IEventSink sink)
    {
        if (_sinks.ContainsKey(sink.SinkId))
            _logger.LogWarning(nameof(EventSinkRegistry), $"Sink '{sink.SinkId}' already registered, replacing");

        _sinks[sink.SinkId] = sink;
    }

    /// <summary>
    /// Lazy: IsEnabled is evaluated when the result is enumerated, not when this method is called.
    /// </summary>
    public IEnumerable<IEventSink> GetEnabled() => _sinks.Values.Where(s => s.IsEnabled);

    public IEventSink? GetById(string sinkId) => _sinks.TryGetValue(sinkId, out var sink) ? sink : null;
}
