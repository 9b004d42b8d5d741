using AppProfileSafe.Core.DryRun;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// One row of the import preview: what the import would do to one item, and whether to apply it.
/// </summary>
public sealed class DiffItemSelection : ViewModelBase
{
    private bool _isSelected = true;

    public DiffItemSelection(DiffItem item)
    {
        Item = item;
    }

    public DiffItem Item { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
