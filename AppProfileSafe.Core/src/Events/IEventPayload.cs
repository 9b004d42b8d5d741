namespace AppProfileSafe.Core.Events
{
    /// <summary>
    /// Interface for event payloads with versioned contracts.
    /// </summary>
    public interface IEventPayload
    {
        /// <summary>Payload schema version for forward compatibility.</summary>
        string Version { get; }
    }
}
