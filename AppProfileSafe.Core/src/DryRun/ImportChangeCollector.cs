using System.Collections.Concurrent;

namespace AppProfileSafe.Core.DryRun;

/// <summary>
/// Thread-safe collector for changes made during a real import operation.
/// Used by Core services during import to record what was actually changed.
/// </summary>
public sealed class ImportChangeCollector : IImportChangeCollector
{
    private readonly ConcurrentQueue<DiffItem> _items = new();
    private string _manifestFilePath = string.Empty;
    private string? _mappingFilePath;

    /// <summary>
    /// The setters are plain assignments. The last call wins, and a path never set stays empty in
    /// the report.
    /// </summary>
    public void SetManifestFilePath(string manifestFilePath) => _manifestFilePath = manifestFilePath;
    public void SetMappingFilePath(string? mappingFilePath) => _mappingFilePath = mappingFilePath;

    public void Record(DiffItem item)
    {
        _items.Enqueue(item);
    }

    public DiffReport BuildReport()
    {
        var report = new DiffReport
        {
            Kind = DiffReportKind.Import,
            ManifestFilePath = _manifestFilePath,
            MappingFilePath = _mappingFilePath
        };

        // Items are sorted only when the report is built, so the order in which concurrent threads
        // recorded them does not matter. Sorting is by app, then type, then path, and recording
        // continues to work after a build.
        report.Items.AddRange(_items.OrderBy(i => i.App)
            .ThenBy(i => i.Type)
            .ThenBy(i => i.Path));

        return report;
    }
}
