/*
 * Collects a user name and password for one UNC share and can test them against the share.
 * BuildConnectionInfo turns the entered values into connection details, and the connection test
 * uses the same details.
 */
using System.Windows.Input;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// Credentials for one UNC share, with a connection test; the dialog copies the password in from
/// its password box.
/// </summary>
public sealed class UncCredentialViewModel : ViewModelBase
{
    private readonly INetworkShareService _networkShareService;
    private string _username = string.Empty;
    private string _statusMessage = string.Empty;

    public UncCredentialViewModel(INetworkShareService networkShareService, string shareRoot)
    {
        _networkShareService = networkShareService ?? throw new ArgumentNullException(nameof(networkShareService));
        ShareRoot = shareRoot;
        // The async lambda lets the command return at once while the test runs;
        // TestConnectionAsync catches its own exceptions.
        TestConnectionCommand = new RelayCommand(async _ => await TestConnectionAsync());
    }

    public string ShareRoot { get; }

    /// <summary>User name, optionally as DOMAIN\user.</summary>
    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    /// <summary>
    /// Has no change notification; the dialog copies the password box's text into it.
    /// </summary>
    public string Password { get; set; } = string.Empty;

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public ICommand TestConnectionCommand { get; }

    /// <summary>The entered credentials for the share; null when no user name was entered.</summary>
    public UncConnectionInfo? BuildConnectionInfo()
    {
        // A blank or whitespace-only user name means no credentials, whatever the password.
        if (string.IsNullOrWhiteSpace(Username))
            return null;

        // The user name is trimmed but the password is kept as typed, since spaces may belong to
        // it.
        return new UncConnectionInfo
        {
            UncPath = ShareRoot,
            Username = Username.Trim(),
            Password = Password,
            Source = CredentialSource.GuiSession
        };
    }

    private async Task TestConnectionAsync()
    {
        UncConnectionInfo? info = BuildConnectionInfo();
        if (info is null)
        {
            StatusMessage = "Enter a user name.";
            return;
        }

        // Shown while the test runs, then replaced by the result.
        StatusMessage = "Testing…";
        try
        {
            // Runs on a thread-pool thread so a slow network check does not block the window.
            NetworkShareResult result = await Task.Run(() => _networkShareService.TestConnection(info));
            StatusMessage = result.Success ? "Connection successful." : "Connection failed: " + result.ErrorMessage;
        }
        catch (Exception ex)
        {
            // An exception from the service is reported in the same way as a failed result.
            StatusMessage = "Connection failed: " + ex.Message;
        }
    }
}
