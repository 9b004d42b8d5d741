using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Audit
{
    /// <summary>
    /// Payload of the <c>AuditEntry</c> events that forward audit entries through the event pipeline.
    /// </summary>
    public sealed class AuditEventPayload : IEventPayload
    {
        /// <inheritdoc />
        public string Version => "1.0.0";

        public string Target { get; set; } = string.Empty;

        public bool Success { get; set; }

        public string Details { get; set; } = string.Empty;

        public string? ErrorMessage { get; set; }
    }
}
