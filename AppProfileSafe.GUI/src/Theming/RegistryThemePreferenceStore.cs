using AppProfileSafe.Shared.Logging;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.Theming;

/// <summary>
/// Reads the theme preference from <c>HKCU\Software\AppProfileSafe</c>, value <c>Theme</c>
/// (<c>System</c>, <c>Light</c> or <c>Dark</c>).
/// </summary>
public sealed class RegistryThemePreferenceStore
{
    private const string KeyPath = @"Software\AppProfileSafe";
    private const string ValueName = "Theme";
    private readonly ILogger? _logger;

    public RegistryThemePreferenceStore(ILogger? logger)
    {
        _logger = logger;
    }

    /// <summary>Returns the stored preference; System when none (or no valid one) is stored.</summary>
    public ThemePreference Load()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            if (key?.GetValue(ValueName) is string text
                && Enum.TryParse(text, ignoreCase: true, out ThemePreference preference)
                && Enum.IsDefined(preference))
            {
                return preference;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Theme", $"Could not read the theme preference: {ex.Message}");
        }

        return ThemePreference.System;
    }
}
