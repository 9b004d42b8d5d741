using System.Windows;

namespace AppProfileSafe.GUI.Views;

/// <summary>
/// Dialog that shows the event pipeline's queue and dead-letter counts per sink.
/// </summary>
public partial class PipelineDetailWindow
{
    /// <summary>Initializes a new instance of the <see cref="PipelineDetailWindow"/> class.</summary>
    public PipelineDetailWindow()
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
