using System.Xml.Linq;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.Registry
{
    /// <summary>
    /// Interface for registry export operations.
    /// </summary>
    public interface IRegistryExporter
    {
        /// <summary>
        /// Exports registry paths for a given application definition.
        /// </summary>
        /// <param name="definition">The application definition containing registry paths.</param>
        /// <returns>An XML document containing the exported registry data.</returns>
        XDocument ExportRegistry(AppDefinition definition, IProgressCallback progressCallback);

        }
}
