using System;
using System.Collections.Generic;

namespace AppProfileSafe.Core.Events.Payloads
{
    /// <summary>
    /// Payload for Preflight events.
    /// </summary>
    public class PreflightPayload : IEventPayload
    {
        /// <summary>
        /// Gets the schema version for this payload.
        /// </summary>
        public string Version => "1.0.0";

        /// <summary>
        /// Gets or sets whether all preflight checks passed.
        /// </summary>
        public bool Passed { get; set; }

        /// <summary>
        /// Gets or sets the list of warning flags detected during preflight.
        /// Examples: TargetUserMissing, ConflictingApps, MissingPaths, MappingMissingTargetAppsJson.
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Gets or sets the list of error flags detected during preflight.
        /// Examples: MissingMappingFile, InvalidMappingJson.
        /// </summary>
        public List<string> Errors { get; set; } = new();
    }
}
