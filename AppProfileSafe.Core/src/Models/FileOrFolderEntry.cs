/*
 * Describes one saved file or folder: its original and backup paths, an optional SDDL security
 * descriptor and an optional hash.
 */
namespace AppProfileSafe.Core.Models;

public sealed class FileOrFolderEntry
{
    public string OriginPath { get; set; } = string.Empty;
    public string SafePath { get; set; } = string.Empty;
    public FileSystemItemType ItemType { get; set; }
    public string? Sddl { get; set; }
    public string? Sha256 { get; set; }
}
