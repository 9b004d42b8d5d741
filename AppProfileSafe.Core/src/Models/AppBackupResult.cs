/*
 * Holds the outcome of backing up one entry, which ManifestBuilder writes as one manifest Entry.
 */
namespace AppProfileSafe.Core.Models;

public sealed class AppBackupResult
{
    public string EntryName { get; set; } = string.Empty;
    public bool RegistryExported { get; set; }
    public List<FileOrFolderEntry> FileItems { get; } = [];
}
