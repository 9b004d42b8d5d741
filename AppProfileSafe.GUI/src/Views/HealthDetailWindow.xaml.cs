using System.Windows;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Dialog that shows the health checks of the last dashboard refresh: overall status, time and each check's result.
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
