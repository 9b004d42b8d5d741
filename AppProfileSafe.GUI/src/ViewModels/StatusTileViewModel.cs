/*
 * Holds the title, colour state and texts of one dashboard tile. Each setter notifies bindings
 * only when the value actually changes.
 */
namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// One dashboard tile; its state is set through <see cref="DashboardTileState"/>.
/// </summary>
public sealed class StatusTileViewModel : ViewModelBase
{
    private string _title = string.Empty;
    /// <summary>
    /// Starts as Gray, the enum's first member, until a state is set.
    /// </summary>
    private TileStatus _status;
    private string _primaryText = string.Empty;
    /// <summary>
    /// Null when the tile shows no second line.
    /// </summary>
    private string? _secondaryText;

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public TileStatus Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string PrimaryText
    {
        get => _primaryText;
        set => SetProperty(ref _primaryText, value);
    }

    public string? SecondaryText
    {
        get => _secondaryText;
        set => SetProperty(ref _secondaryText, value);
    }
}
