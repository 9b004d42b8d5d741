using System;
using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.Core.Webhook
{
    /// <summary>
    /// Forwards audit events to configured webhook endpoints.
    /// </summary>
    [Obsolete("Use EventPipeline with WebhookEventSink instead.")]
    public interface IWebhookForwardingService
    {
        /// <summary>
        /// operationId is optional; null forwards the entry without an operation identifier.
        /// </summary>
        void ForwardEvent(AuditEntry entry, string? operationId = null);
    }
}
