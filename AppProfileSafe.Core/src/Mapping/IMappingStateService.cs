using System;
using AppProfileSafe.Core.Mapping;

namespace AppProfileSafe.Core.Mapping
{
    /// <summary>
    /// Centralized state service for mapping configuration: holds the current mapping file path, the currently active <see cref="IMappingService"/>,
    /// and notifies subscribers when the mapping file changes.
    /// </summary>
    public interface IMappingStateService
    {
        /// <summary>
        /// Raised after the mapping file path has been changed via <see cref="SetMappingFilePath"/>
        /// or <see cref="ClearMappingFilePath"/>.
        /// </summary>
        event EventHandler? MappingFileChanged;

        /// <summary>
        /// Gets the current mapping file path, or <c>null</c> when no mapping is configured.
        /// </summary>
        string? CurrentMappingFilePath { get; }

        /// <summary>
        /// Gets a value indicating whether a mapping file path is currently set.
        /// </summary>
        bool HasMappingFile { get; }

        /// <summary>
        /// Gets the current mapping service used for registry/file path transformations.
        /// </summary>
        IMappingService CurrentMappingService { get; }

        /// <summary>
        /// Sets the current mapping file path and loads its rules into the mapping service.
        /// A null or blank path clears the selection, as <see cref="ClearMappingFilePath"/> does.
        /// </summary>
        /// <param name="mappingFilePath">Absolute or relative path to the mapping file.</param>
        void SetMappingFilePath(string mappingFilePath);

        /// <summary>
        /// Clears the current mapping file path and the loaded mapping rules.
        /// </summary>
        void ClearMappingFilePath();

        /// <summary>
        /// Returns the filename of the current mapping file, or null when no mapping file is configured.
        /// </summary>
        string GetMappingFileName();
    }
}
