using AppProfileSafe.Shared.Logging;

namespace AppProfileSafe.Core.Audit;

/// <summary>Creates AuditIntegrityService instances with proper dependencies.</summary>
public static class AuditVerifierFactory
{
    /// <summary>Creates an AuditIntegrityService for an audit folder.</summary>
    public static AuditIntegrityService Create(ILogger logger, string auditFolder)
    {
        // Each call builds its own MachineSecretStore, so verifiers share no state.
        var machineSecretStore = new MachineSecretStore(logger);
        return new AuditIntegrityService(logger, auditFolder, machineSecretStore);
    }
}
