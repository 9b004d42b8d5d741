using System.Windows;
using AppProfileSafe.Shared.Logging;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.Theming;

/// <summary>
/// Applies the stored theme preference to the application. With the System preference it follows
/// the Windows app theme (light or dark) until disposed.
/// </summary>
public sealed class ThemeManager : IDisposable
{
    private const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private readonly RegistryThemePreferenceStore _store;
    private readonly ILogger? _logger;
    private readonly Application? _application;
    private bool _followingSystem;

    /// <param name="store">Where the preference is stored.</param>
    /// <param name="logger">Optional logger; none exists yet when the GUI starts.</param>
    /// <param name="application">The application to theme; Application.Current when null.</param>
    public ThemeManager(RegistryThemePreferenceStore store, ILogger? logger = null, Application? application = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger;
        _application = application;
    }

    /// <summary>Reads the stored preference and applies it.</summary>
    public void Apply()
    {
        var application = _application ?? Application.Current;
        if (application is null)
            return;

        var preference = _store.Load();
        SetFollowingSystem(preference == ThemePreference.System);

        bool light = preference switch
        {
            ThemePreference.Light => true,
            ThemePreference.Dark => false,
            _ => SystemUsesLightTheme()
        };

#pragma warning disable WPF0001 // ThemeMode is marked experimental.
        application.ThemeMode = light ? ThemeMode.Light : ThemeMode.Dark;
#pragma warning restore WPF0001
        _logger?.LogDebug("Theme", $"Theme applied: {preference} ({(light ? "light" : "dark")}).");
    }

    /// <summary>Stops following the Windows theme.</summary>
    public void Dispose()
    {
        SetFollowingSystem(false);
    }

    private void SetFollowingSystem(bool follow)
    {
        if (follow == _followingSystem)
            return;

        if (follow)
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        else
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _followingSystem = follow;
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // A change of the Windows app theme arrives as the General category.
        if (e.Category != UserPreferenceCategory.General)
            return;

        (_application ?? Application.Current)?.Dispatcher.BeginInvoke(Apply);
    }

    private bool SystemUsesLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath);
            // AppsUseLightTheme is 0 for dark; missing (older Windows) means light.
            return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Theme", $"Could not read the Windows theme: {ex.Message}");
            return true;
        }
    }
}
