using System.Collections.Generic;

namespace AppProfileSafe.Shared.Models;

/// <summary>
/// Describes a single application: registry keys/values and file/folder paths
/// that belong to it.
/// </summary>
public class AppDefinition
{
    public string EntryName { get; set; }
    public List<string> RegistryKeyPaths { get; set; }
    public List<string> RegistryValuePaths { get; set; }
    public List<string> FolderPaths { get; set; }
    public List<string> FilePaths { get; set; }

    /// <summary>
    /// Every list starts empty and never null, so callers can add to them without checks.
    /// </summary>
    public AppDefinition()
    {
        EntryName = string.Empty;
        RegistryKeyPaths = new List<string>();
        RegistryValuePaths = new List<string>();
        FolderPaths = new List<string>();
        FilePaths = new List<string>();
    }

    /// <summary>Adds a path as either a folder or a file based on its trailing context.</summary>
    public void AddFileOrFolderPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        string trimmed = path.Trim();

        // Treat entries ending with a path separator or lacking an extension as folders.
        bool looksLikeFolder = trimmed.EndsWith("\\") || trimmed.EndsWith("/")
            || !System.IO.Path.HasExtension(trimmed);

        if (looksLikeFolder)
        {
            // Duplicates are not filtered; the same path added twice appears twice.
            FolderPaths.Add(trimmed);
        }
        else
        {
            FilePaths.Add(trimmed);
        }
    }
}
