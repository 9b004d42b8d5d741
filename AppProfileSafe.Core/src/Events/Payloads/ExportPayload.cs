/*
 * Data carried with an event describing one profile export: the target, counts of exported
 * folders, files and registry items, total size, app names, and success or error details.
 */
using System;
using System.Collections.Generic;

namespace AppProfileSafe.Core.Events.Payloads
{
    /// <summary>
    /// Payload emitted when a profile is exported to an external target.
    /// </summary>
    public class ExportPayload : IEventPayload
    {
        /// <inheritdoc />
        public string Version => "1.0.0";

        public string ProfileName { get; set; }

        /// <summary>
        /// Marked for partial masking by the redaction attribute.
        /// </summary>
        [Redactable(RedactionType.PartialMask)]
        public string TargetPath { get; set; }

        public int FolderCount { get; set; }

        public int FileCount { get; set; }

        public int RegistryKeyCount { get; set; }

        public int RegistryValueCount { get; set; }

        public long TotalSizeBytes { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add names without creating it first.
        /// </summary>
        public List<string> AppNames { get; set; } = new List<string>();

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }
}
