namespace AppProfileSafe.Core.Events.Payloads
{
    /// <summary>
    /// Payload for Import events.
    /// </summary>
    public class ImportPayload : IEventPayload
    {
        /// <summary>
        /// Gets the schema version for this payload.
        /// </summary>
        public string Version => "1.0.0";

        /// <summary>
        /// Gets or sets the name of the imported profile.
        /// </summary>
        public string? ProfileName { get; set; }

        /// <summary>
        /// Gets or sets the path of the ZIP file that was imported.
        /// Marked as PartialMask due to containing user path.
        /// </summary>
        [Redactable(RedactionType.PartialMask)]
        public string? SourcePath { get; set; }

        /// <summary>
        /// Gets or sets the number of files imported.
        /// </summary>
        public int FilesImported { get; set; }

        /// <summary>
        /// Gets or sets the number of registry keys imported.
        /// </summary>
        public int RegistryKeysImported { get; set; }

        /// <summary>
        /// Gets or sets the number of files skipped due to validation or security checks.
        /// </summary>
        public int FilesSkipped { get; set; }

        /// <summary>
        /// Gets or sets whether mapping configuration was applied during import.
        /// </summary>
        public bool MappingApplied { get; set; }

        /// <summary>
        /// Gets or sets whether a restore point was created before import.
        /// </summary>
        public bool RestorePointCreated { get; set; }

        /// <summary>
        /// Gets or sets whether the operation succeeded.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the error message if the operation failed.
        /// </summary>
        public string? ErrorMessage { get; set; }
    }
}
