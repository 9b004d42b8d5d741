using System.Windows;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Modal overlay window that shows pipeline health checks for an app.
/// </summary>
public partial class HealthDetailWindow
{
    /// <summary>Initializes a new instance of the <see cref="HealthDetailWindow"/> class.</summary>
    public HealthDetailWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Click handler for the Close button.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closes without setting DialogResult, so a caller using ShowDialog gets false.
        Close();
    }
}
