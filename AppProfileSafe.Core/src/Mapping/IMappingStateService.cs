using System;
using AppProfileSafe.Core.Mapping;

namespace AppProfileSafe.Core.Mapping
{
    /// <summary>
    /// Centralized state service for mapping configuration. Replaces the legacy <see cref="MappingProvider"/>
    /// singleton: holds the current mapping file path, the currently active <see cref="IMappingService"/>,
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
        /// Sets the current mapping file path and switches to a new mapping service.
        /// </summary>
        /// <param name="mappingFilePath">Absolute or relative path to the mapping file.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="mappingFilePath"/> is <c>null</c>.</exception>
        void SetMappingFilePath(string mappingFilePath);

        /// <summary>
        /// Clears the current mapping file path and switches back to the default mapping service.
        /// </summary>
        void ClearMappingFilePath();

        /// <summary>
        /// Returns the filename of the current mapping file, or the default-mapping marker when no
        /// mapping file is configured.
        /// </summary>
        string GetMappingFileName();
    }
}
