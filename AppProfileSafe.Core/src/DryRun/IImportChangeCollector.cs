namespace AppProfileSafe.Core.DryRun;

/// <summary>
/// Interface for collecting import changes during an actual (non-simulation) import operation.
/// </summary>
public interface IImportChangeCollector
{
    /// <summary>Records a single diff item for an item that was changed (overwritten) during import.</summary>
    void Record(DiffItem item);

    /// <summary>Builds the completed report from all recorded items.</summary>
    DiffReport BuildReport();
}
