using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Mapping;

/// <summary>
/// Provides access to user preferences for mapping file selection.
/// Stores the path to the currently selected mapping file in a simple text file.
/// </summary>
public static class MappingPreferences
{
    private static readonly object _lock = new();
    /// <summary>
    /// The preference file holds only the selected mapping path, as plain text.
    /// </summary>
    private static readonly string PreferencesFile = Path.Combine(
        AppPaths.UserDataFolder,
        "mapping_selection.txt");

    /// <summary>
    /// Gets the saved mapping file path from user preferences.
    /// Returns null if no mapping is saved or if the file doesn't exist.
    /// </summary>
    public static string? GetSelectedMappingFile()
    {
        // The read and the write share one lock, so a read never sees a half-written selection.
        lock (_lock)
        {
            try
            {
                if (!File.Exists(PreferencesFile))
                {
                    return null;
                }

                // Trim drops the whitespace or newline an edited file may carry, which would
                // otherwise make File.Exists fail.
                var savedPath = File.ReadAllText(PreferencesFile).Trim();

                // Validate that the file still exists
                if (string.IsNullOrWhiteSpace(savedPath) || !File.Exists(savedPath))
                {
                    return null;
                }

                return savedPath;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Sets the selected mapping file path in user preferences.
    /// </summary>
    public static void SetSelectedMappingFile(string? mappingFilePath)
    {
        lock (_lock)
        {
            try
            {
                var directory = Path.GetDirectoryName(PreferencesFile);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // An empty or whitespace path deletes the file instead of saving a blank
                // selection.
                if (string.IsNullOrWhiteSpace(mappingFilePath))
                {
                    // Clear the preference
                    if (File.Exists(PreferencesFile))
                    {
                        File.Delete(PreferencesFile);
                    }
                }
                else
                {
                    File.WriteAllText(PreferencesFile, mappingFilePath);
                }
            }
            catch
            {
                // Silently ignore errors saving preferences
            }
        }
    }

    /// <summary>
    /// Clears the saved mapping file preference.
    /// </summary>
    public static void ClearSelection()
    {
        SetSelectedMappingFile(null);
    }
}
