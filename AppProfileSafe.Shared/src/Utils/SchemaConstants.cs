/*
 * Holds the version string and XSD file name for each schema, plus unversioned legacy file names.
 * A version constant and its file name are separate literals: nothing derives one from the other,
 * so the two must be kept in step by hand. Callers choose between the versioned name and its
 * legacy alias.
 */
namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Schema version and filename constants shared across the solution.
/// Settings/Manifest/Registry are on v1.1.0, App/Mappings on v1.0.0.
/// Siem/Webhook/Redaction/EventPipeline/UserSettings remain on their initial v1.0.0.
/// </summary>
/// <remarks>
/// The legacy unversioned file names are retained below as backward-compatible
/// aliases.
/// </remarks>
public static class SchemaConstants
{
    /// <summary>
    /// Each version is a literal major.minor.patch string.
    /// </summary>
    public const string SettingsSchemaVersion       = "1.1.0";
    public const string AppSchemaVersion            = "1.0.0";
    public const string ManifestSchemaVersion       = "1.1.0";
    public const string RegistrySchemaVersion       = "1.1.0";
    public const string MappingsSchemaVersion       = "1.0.0";
    public const string SiemSchemaVersion            = "1.0.0";
    public const string WebhookSchemaVersion         = "1.0.0";
    public const string RedactionSchemaVersion       = "1.0.0";
    public const string EventPipelineSchemaVersion   = "1.0.0";
    public const string UserSettingsSchemaVersion    = "1.0.0";

    /// <summary>
    /// Each name embeds its version, e.g. SettingsSchemaVersion "1.1.0" appears in
    /// "AppProfileSafe.Settings-v1.1.0.xsd", so changing a version means editing both constants.
    /// </summary>
    public const string SettingsSchema      = "AppProfileSafe.Settings-v1.1.0.xsd";
    public const string AppSchema           = "AppProfileSafe.App-v1.0.0.xsd";
    public const string ManifestSchema      = "AppProfileSafe.Manifest-v1.1.0.xsd";
    public const string RegistrySchema      = "AppProfileSafe.Registry-v1.1.0.xsd";
    public const string MappingsSchema      = "AppProfileSafe.Mappings-v1.0.0.xsd";
    public const string SiemSchema          = "AppProfileSafe.Siem-v1.0.0.xsd";
    public const string WebhookSchema        = "AppProfileSafe.Webhook-v1.0.0.xsd";
    public const string RedactionSchema      = "AppProfileSafe.Redaction-v1.0.0.xsd";
    public const string EventPipelineSchema  = "AppProfileSafe.EventPipeline-v1.0.0.xsd";
    public const string UserSettingsSchema   = "AppProfileSafe.UserSettings-v1.0.0.xsd";
    /// <summary>
    /// Legacy names lack the "-vX.Y.Z" suffix; every schema above except UserSettings has one.
    /// </summary>
    public const string SettingsSchemaLegacy = "AppProfileSafe.Settings.xsd";
    public const string AppSchemaLegacy      = "AppProfileSafe.App.xsd";
    public const string ManifestSchemaLegacy = "AppProfileSafe.Manifest.xsd";
    public const string RegistrySchemaLegacy = "AppProfileSafe.Registry.xsd";
    public const string MappingsSchemaLegacy = "AppProfileSafe.Mappings.xsd";
    public const string SiemSchemaLegacy     = "AppProfileSafe.Siem.xsd";
    public const string WebhookSchemaLegacy  = "AppProfileSafe.Webhook.xsd";
    public const string RedactionSchemaLegacy= "AppProfileSafe.Redaction.xsd";
    public const string EventPipelineSchemaLegacy = "AppProfileSafe.EventPipeline.xsd";
}
