using System.Collections.Generic;
using System.Xml.Linq;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Services;

namespace AppProfileSafe.Core.Registry
{
    /// <summary>
    /// Interface for registry import operations.
    /// </summary>
    public interface IRegistryImporter
    {
        /// <summary>
        /// Imports registry data from an XML document.
        /// </summary>
        /// <param name="entryName">The name of the application entry.</param>
        /// <param name="registryExport">The XML document containing the registry export data.</param>
        /// <param name="progressCallback">Optional callback that receives progress events.</param>
        /// <param name="isSimulation">When true, no actual writes are performed. Steps are still produced.</param>
        void ImportRegistry(string entryName, XDocument registryExport, IProgressCallback? progressCallback, bool isSimulation);

        /// <summary>
        /// Imports registry data from an XML document, optionally recording changes into a collector.
        /// </summary>
        /// <param name="entryName">The name of the application entry.</param>
        /// <param name="registryExport">The XML document containing the registry export data.</param>
        /// <param name="progressCallback">Optional callback that receives progress events.</param>
        /// <param name="isSimulation">When true, no actual writes are performed. Steps are still produced.</param>
        /// <param name="changeCollector">Optional collector; when non-null and isSimulation is false, every non-identical write is recorded.</param>
        void ImportRegistry(string entryName, XDocument registryExport, IProgressCallback? progressCallback, bool isSimulation, IImportChangeCollector? changeCollector);

        /// <summary>
        /// Imports registry data from an XML document, optionally recording changes and applying a processing filter.
        /// </summary>
        void ImportRegistry(string entryName, XDocument registryExport, IProgressCallback? progressCallback, bool isSimulation, IImportChangeCollector? changeCollector, HashSet<(string AppName, string Type, string DestId)>? dryRunFilter);
    }
}
