/*
 * Holds one manifest Entry as parsed by ManifestReader. RegistrySha256 is null when the attribute
 * is absent or blank.
 */
namespace AppProfileSafe.Core.Models;

public sealed class ManifestEntryModel
{
    public string EntryName { get; set; } = string.Empty;
    public bool RegistryAvailable { get; set; }
    public string? RegistrySha256 { get; set; }
    public List<FileOrFolderEntry> Files { get; } = [];
}
