using System;

namespace AppProfileSafe.Core.Events.Payloads
{
    /// <summary>
    /// Payload for Simulation events.
    /// </summary>
    public class SimulationPayload : IEventPayload
    {
        /// <summary>
        /// Gets the schema version for this payload.
        /// </summary>
        public string Version => "1.0.0";

        /// <summary>
        /// Gets or sets the name of the profile being simulated.
        /// </summary>
        public string? ProfileName { get; set; }

        /// <summary>
        /// Gets or sets the total number of changes detected in simulation.
        /// </summary>
        public int TotalChanges { get; set; }

        /// <summary>
        /// Gets or sets the number of conflicts detected.
        /// </summary>
        public int Conflicts { get; set; }

        /// <summary>
        /// Gets or sets the path to the diff report file.
        /// Marked as PartialMask due to containing user path.
        /// </summary>
        [Redactable(RedactionType.PartialMask)]
        public string? DiffReportPath { get; set; }
    }
}
