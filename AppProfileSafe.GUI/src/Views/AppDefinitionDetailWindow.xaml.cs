/*
 * Code-behind for a window that loads its XAML layout and closes itself from its Close handler.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace AppProfileSafe.GUI.Views
{
    public partial class AppDefinitionDetailWindow : Window
    {
        public AppDefinitionDetailWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
