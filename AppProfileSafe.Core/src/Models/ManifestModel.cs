/*
 * Holds the whole manifest as ManifestReader returns it, with CreatedUtc parsed as UTC and Entries
 * in document order.
 */
namespace AppProfileSafe.Core.Models;

public sealed class ManifestModel
{
    public DateTime CreatedUtc { get; set; }

    public string SchemaVersion { get; set; } = string.Empty;

    public ManifestMetadataModel Metadata { get; } = new();

    public List<ManifestEntryModel> Entries { get; } = [];
}
