using System.Collections.Generic;
using AppProfileSafe.Core.Models;

namespace AppProfileSafe.Core.Mapping
{
    /// <summary>
    /// Centralized mapping service interface for registry and file path transformations.
    /// </summary>
    public interface IMappingService
    {
        /// <summary>
        /// Indicates whether mappings have been successfully loaded for the current session.
        /// </summary>
        bool MappingsLoaded { get; }

        /// <summary>
        /// Gets the loaded registry mapping rules for CLI/config inspection.
        /// </summary>
        List<MappingRule> RegistryMappings { get; }

        /// <summary>
        /// Gets the loaded file mapping rules for CLI/config inspection.
        /// </summary>
        List<MappingRule> FileMappings { get; }

        /// <summary>
        /// Sets registry mappings for GUI mapping editor usage.
        /// </summary>
        void SetRegistryMappings(List<MappingRule> registryMappings);

        /// <summary>
        /// Sets file mappings for GUI mapping editor usage.
        /// </summary>
        void SetFileMappings(List<MappingRule> fileMappings);

        /// <summary>
        /// Loads mapping definitions from the specified mapping file path.
        /// </summary>
        void LoadMappings(string mappingFilePath);

        /// <summary>
        /// Clears all loaded mapping rules and marks the mappings as not loaded.
        /// </summary>
        void LoadMappings();

        /// <summary>
        /// Saves current mappings to the specified path.
        /// </summary>
        void SaveMappings(string mappingFilePath);

        /// <summary>
        /// Applies registry mapping transformation to a path.
        /// </summary>
        string ApplyRegistryMappings(string input);

        /// <summary>
        /// Applies file mapping transformation to a path.
        /// </summary>
        string ApplyFileMappings(string input);
    }
}
