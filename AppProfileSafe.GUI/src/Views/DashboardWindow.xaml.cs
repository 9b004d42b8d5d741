/*
 * Dashboard window whose code-behind only handles hyperlink navigation. The link's URI is started
 * through the shell, so the system's default handler for that URI opens it.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using AppProfileSafe.Core.Definition;
using AppProfileSafe.Core.FileSystem;
using AppProfileSafe.Core.Registry;
using AppProfileSafe.GUI.ViewModels;
using Microsoft.Win32;

namespace AppProfileSafe.GUI.Views
{
    /// <summary>
    /// Interaction logic for DashboardWindow.xaml
    /// </summary>
    public partial class DashboardWindow : Window
    {
        public DashboardWindow()
        {
            InitializeComponent();
        }

        private void CompanyLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // If starting the process throws, the URI is shown in a message box so the user
                // can open it by hand. The event is marked handled in both cases.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show("Could not open browser.\n\nPlease visit: " + e.Uri.AbsoluteUri, "Browser Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            e.Handled = true;
        }
    }
}
