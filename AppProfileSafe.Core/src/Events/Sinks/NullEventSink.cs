using AppProfileSafe.Core.Events.Pipeline;

namespace AppProfileSafe.Core.Events.Sinks
{
    /// <summary>
    /// No-op sink — always disabled and reports every send as successful.
    /// </summary>
    public class NullEventSink : IEventSink
    {
        public string SinkId => "null";
        /// <summary>
        /// IsEnabled is false, so code that checks it skips this sink; a direct TrySend still
        /// reports success.
        /// </summary>
        public bool IsEnabled => false;
        public bool IsCritical => false;

        public SinkSendResult TrySend(ProfileSafeEvent evt, int timeoutSeconds)
            => new SinkSendResult { Success = true };
    }
}
