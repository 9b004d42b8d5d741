using AppProfileSafe.Core.DryRun;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// The import preview: the dry run's items with their counts, each selectable; the selected items
/// become the import's filter.
/// </summary>
public sealed class MappingPreviewViewModel
{
    public MappingPreviewViewModel(DiffReport report, string? mappingFileName)
    {
        Items = report.Items.Select(i => new DiffItemSelection(i)).ToList();
        CreatedCount = report.CreatedCount;
        ChangedCount = report.ChangedCount;
        UnchangedCount = report.UnchangedCount;
        MappingFileName = mappingFileName ?? "(no mapping)";
    }

    public IReadOnlyList<DiffItemSelection> Items { get; }

    public int CreatedCount { get; }
    public int ChangedCount { get; }
    public int UnchangedCount { get; }

    public string MappingFileName { get; }

    /// <summary>The selected items as the importers match them: application, item type, target path.</summary>
    public HashSet<(string App, string Type, string Path)> BuildFilter()
        => Items.Where(i => i.IsSelected).Select(i => (i.Item.App, i.Item.Type.ToString(), i.Item.Path)).ToHashSet();
}
