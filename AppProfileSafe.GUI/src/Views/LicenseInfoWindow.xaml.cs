using System.Windows;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Code-behind for the License Information window.
/// </summary>
public partial class LicenseInfoWindow
{
    /// <summary>
    /// Initializes a new instance of the window for a licensed installation.
    /// </summary>
    public LicenseInfoWindow(LicenseValidationResult status)
    {
        InitializeComponent();

        LicenseInfo? license = status.License;
        // A result without licence data shows the Community Edition layout, the same as the
        // parameterless constructor.
        if (license == null)
        {
            ShowTrialMode();
            return;
        }

        Title = "License Info — Enterprise Edition";
        LicensedPanel.Visibility = Visibility.Visible;
        TxtProduct.Text = license.ProductName;
        TxtCustomer.Text = license.CustomerName;
        TxtLicenseId.Text = license.LicenseId;
        TxtDomain.Text = license.LicensedDomainOrTenant;
        // Shows the date only; the time of the UTC end date is dropped.
        TxtValidUntil.Text = license.SubscriptionEndDateUtc.ToString("yyyy-MM-dd");

        if (status.IsExpiringSoon)
        {
            // The cast truncates toward zero, so 2.9 days remaining shows as "2 day(s)".
            int days = (int)(license.SubscriptionEndDateUtc - DateTime.UtcNow).TotalDays;
            TxtExpiringSoon.Text = "⚠ Your license expires in " + days + " day(s).";
            ExpiringSoonBorder.Visibility = Visibility.Visible;
        }

        // The grace-period and expiring-soon notices are independent, so both can show at once.
        if (status.IsGracePeriod)
        {
            GracePeriodBorder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Initializes a new instance of the window for Community Edition (no license).
    /// </summary>
    public LicenseInfoWindow()
    {
        InitializeComponent();
        ShowTrialMode();
    }

    /// <summary>
    /// Switches the UI to Community Edition mode (no license information available).
    /// </summary>
    private void ShowTrialMode()
    {
        Title = "License Info — Community Edition";
        TrialPanel.Visibility = Visibility.Visible;
        LicensedPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens a hyperlink in the user's default browser.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // If the shell cannot start the browser, the URL is shown so the user can open it by hand.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch
        {
            MessageBox.Show(
                "Could not open browser automatically.\n\nPlease visit: " + e.Uri.AbsoluteUri,
                "Browser Error",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Marked as handled in both cases so the window itself never navigates.
        e.Handled = true;
    }

    /// <summary>
    /// Closes the window.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
