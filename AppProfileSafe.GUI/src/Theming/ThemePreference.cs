namespace AppProfileSafe.GUI.Theming;

/// <summary>The user's stored theme choice.</summary>
public enum ThemePreference
{
    /// <summary>Follow the Windows app theme (light or dark).</summary>
    System,
    Light,
    Dark
}
