using System.Collections.Generic;
using AppProfileSafe.Core.Mapping;

namespace AppProfileSafe.Core.Services;

/// <summary>
/// Parameters of one import run.
/// </summary>
public sealed class ImportOptions
{
    public string ManifestFilePath { get; set; } = string.Empty;

    /// <summary>Null or empty imports every entry of the manifest.</summary>
    public IEnumerable<string>? AppNamesToImport { get; set; }

    public IMappingService? MappingService { get; set; }

    public IProgressCallback? ProgressCallback { get; set; }

    public bool IsSimulation { get; set; }

    /// <summary>
    /// When set, only the items (application, item type, target path) selected from a dry-run
    /// preview are applied.
    /// </summary>
    public HashSet<(string App, string Type, string Path)>? DryRunFilter { get; set; }
}
