/*
 * Read-only view of configuration as path strings plus numeric log, retention and backup limits;
 * LayeredConfigService resolves most through its layers but fixes SchemaFolder at construction.
 */
namespace AppProfileSafe.Shared.Configuration;

public interface IConfigService
{
    string LicenseFilePath { get; }
    string AppDefinitionsFolder { get; }
    string SchemaFolder { get; }
    string MappingsFolder { get; }
    string AuditFolder { get; }
    string ReportFolder { get; }
    string LogFolder { get; }
    string EventPipelineQueueFolder { get; }
    string EventPipelineConfigPath { get; }
    string SiemConfigPath { get; }
    string WebhookConfigPath { get; }
    string RedactionConfigPath { get; }
    /// <summary>
    /// A byte count, so long; the layered implementation falls back to 10485760 when unset or
    /// unparsable.
    /// </summary>
    long MaxLogSizeBytes { get; }
    int MaxLogFiles { get; }
    int AuditRetentionDays { get; }
    int ReportRetentionDays { get; }
    string ReportDefaultFormats { get; }
    int HealthRetentionDays { get; }
    int BackupGenerations { get; }
}
