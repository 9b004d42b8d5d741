/*
 * Implements ISiemForwardingService by discarding every audit entry, so nothing is ever forwarded.
 */
using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.Core.Siem
{
    public sealed class NullSiemForwardingService : ISiemForwardingService
    {
        public void ForwardEvent(AuditEntry entry, string? operationId = null)
        {
            // No-op
        }
    }
}
