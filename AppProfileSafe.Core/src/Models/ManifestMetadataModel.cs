/*
 * Holds the manifest's Metadata values. ManifestReader fills only ProductName and DataFolderName,
 * so the other two stay empty strings.
 */
namespace AppProfileSafe.Core.Models;

public sealed class ManifestMetadataModel
{
    public string ProductName { get; set; } = string.Empty;

    public string SourceClientName { get; set; } = string.Empty;

    public string SourceUserName { get; set; } = string.Empty;

    public string DataFolderName { get; set; } = "APS";
}
