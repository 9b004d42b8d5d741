using AppProfileSafe.Core.Models;

namespace AppProfileSafe.Core.Manifest
{
    /// <summary>
    /// Interface for reading and parsing backup manifest files.
    /// </summary>
    public interface IManifestReader
    {
        /// <summary>
        /// Reads and parses a backup manifest file.
        /// </summary>
        /// <param name="manifestPath">The path to the manifest XML file.</param>
        /// <returns>The parsed manifest model.</returns>
        ManifestModel ReadManifest(string manifestPath);
    }
}
