using System;

namespace AppProfileSafe.Core.Events.Payloads
{
    /// <summary>
    /// Payload for License events.
    /// </summary>
    public class LicensePayload : IEventPayload
    {
        /// <summary>
        /// Gets the schema version for this payload.
        /// </summary>
        public string Version => "1.0.0";

        /// <summary>
        /// Gets or sets the license status (Valid, Expired, Invalid, NotFound).
        /// </summary>
        public string? LicenseStatus { get; set; }

        /// <summary>
        /// Gets or sets the license expiration date.
        /// Null if license is perpetual or not found.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets the validation message or detail.
        /// </summary>
        public string? ValidationMessage { get; set; }
    }
}
