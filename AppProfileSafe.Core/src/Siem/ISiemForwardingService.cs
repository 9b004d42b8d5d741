using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.Core.Siem;

/// <summary>
/// Interface for SIEM forwarding service (CEF/Syslog).
/// </summary>
public interface ISiemForwardingService
{
    /// <summary>
    /// Forwards an audit entry to configured SIEM endpoints.
    /// </summary>
    /// <param name="entry">The audit entry to forward.</param>
    /// <param name="operationId">Optional operation ID for correlation.</param>
    void ForwardEvent(AuditEntry entry, string? operationId = null);
}
