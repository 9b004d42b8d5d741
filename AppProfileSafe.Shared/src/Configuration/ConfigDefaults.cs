using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Shared.Configuration;

/// <summary>
/// Single source of truth for default configuration values.
/// </summary>
public static class ConfigDefaults
{
    /// <summary>
    /// Root path for ProgramData. All other default paths are derived from this.
    /// </summary>
    private static readonly string BasePath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IT-Consulting Brabenia",
            "AppProfileSafe");

    /// <summary>
    /// Dictionary key → default value.
    /// Keys match those returned by ConfigService.LoadXmlValues.
    /// </summary>
    public static readonly Dictionary<string, string> All = new()
    {
        ["General.AppDefinitionsFolder"] = Path.Combine(BasePath, "AppDefinitions"),
        ["General.MappingsFolder"] = Path.Combine(BasePath, "Mappings"),
        ["License.LicenseFilePath"] = Path.Combine(BasePath, "License", "License.json"),
        ["Audit.AuditFolder"] = Path.Combine(BasePath, "Audit"),
        ["Audit.RetentionDays"] = "365",
        ["Audit.WindowsEventLogEnabled"] = "false",
        ["Reporting.ReportFolder"] = Path.Combine(BasePath, "Report"),
        ["Reporting.RetentionDays"] = "365",
        ["Reporting.DefaultFormats"] = "json",
        ["Health.RetentionDays"] = "30",
        ["Backup.Generations"] = "1",
        ["Logging.LogFolder"] = Path.Combine(BasePath, "Log"),
        ["Logging.MaxLogSizeBytes"] = "10485760",
        ["Logging.MaxLogFiles"] = "10",
        ["EventPipeline.EventPipelineQueueFolder"] = Path.Combine(BasePath, "EventPipelineQueue"),
        ["EventPipeline.EventPipelineConfigPath"] = Path.Combine(BasePath, "Config", "eventpipeline.xml"),
        ["EventPipeline.MaxRetries"] = "10",
        ["EventPipeline.SendTimeoutSeconds"] = "3",
        ["EventPipeline.SiemConfigPath"] = Path.Combine(BasePath, "Config", "siem.xml"),
        ["EventPipeline.WebhookConfigPath"] = Path.Combine(BasePath, "Config", "webhook.xml"),
        ["EventPipeline.RedactionConfigPath"] = Path.Combine(BasePath, "Config", "redaction.xml")
    };
}
