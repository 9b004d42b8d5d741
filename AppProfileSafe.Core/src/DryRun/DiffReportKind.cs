namespace AppProfileSafe.Core.DryRun;

/// <summary>
/// Specifies the kind of operation that produced a <see cref="DiffReport"/>.
/// </summary>
public enum DiffReportKind
{
    /// <summary>Report produced by a dry-run simulation.</summary>
    DryRun,
    /// <summary>Report produced by an actual import operation (recorded during import).</summary>
    Import
}
