/*
 * Provides the GUI's entry point, which detaches from any console, runs the App, and turns an
 * exception escaping the application loop into an error dialog and exit code 1.
 */
using System;
using System.Runtime.InteropServices;
using AppProfileSafe.Shared;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;
using AppProfileSafe.Core.Startup;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Siem;
using AppProfileSafe.Core.License;
using AppProfileSafe.GUI.Services;
using AppProfileSafe.GUI.ViewModels;
using System.Windows;

namespace AppProfileSafe.GUI
{
    public static class Program
    {
        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Detaches the process from any console it was started with, so no console window
            // stays tied to the GUI.
            FreeConsole();

            try
            {
                var app = new App();
                app.InitializeComponent();
                app.Run();
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"AppProfileSafe encountered an unexpected error and must close:\n{ex.Message}",
                    "Unexpected Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return 1;
            }
        }
    }
}
