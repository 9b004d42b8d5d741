using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.Core.Events
{
    /// <summary>
    /// Universal event envelope — every log entry, notification and sink routes on this model.
    /// Consumed by the event pipeline and its SIEM, webhook and Windows event log sinks.
    /// </summary>
    [JsonConverter(typeof(ProfileSafeEventConverter))]
    public class ProfileSafeEvent
    {
        /// <summary>
        /// Defaults give a fresh id and the current UTC time; the converter also falls back to
        /// these when the fields are missing.
        /// </summary>
        public Guid EventId { get; set; } = Guid.NewGuid();

        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Envelope schema version.
        /// </summary>
        public string SchemaVersion { get; set; } = "1.0.0";

        public EventSeverity Severity { get; set; }

        /// <summary>Assembly/component name, e.g. "AppProfileSafe.UI" or "AppProfileSafe.Core".</summary>
        public string? Source { get; set; }

        /// <summary>All events from one operation share this GUID — correlation anchor across sinks.</summary>
        public Guid OperationId { get; set; }

        /// <summary>Stable category name, e.g. "Export.Started". SIEM routing anchor.</summary>
        public string? Category { get; set; }

        /// <summary>"Started" | "Succeeded" | "Failed" | "Cancelled" | "Info".</summary>
        public string? Action { get; set; }

        /// <summary>
        /// Discriminator for deserialization. Set by the service that creates the event.
        /// Maps to a concrete IEventPayload implementation via the payload type map of ProfileSafeEventConverter.
        /// </summary>
        public string? PayloadType { get; set; }

        /// <summary>
        /// Context, like Extensions, is never null by default; the converter keeps this by
        /// replacing a JSON null with an empty instance.
        /// </summary>
        public EventContext Context { get; set; } = new();

        /// <summary>
        /// Typed payload — set to a concrete IEventPayload. Deserialized on the far side via PayloadType.
        /// Null for events with no operation-specific data (e.g. app start).
        /// </summary>
        public IEventPayload? Payload { get; set; }

        /// <summary>
        /// Raw JSON for a payload whose concrete type is not known at deserialization time.
        /// Populated by ProfileSafeEventConverter.Read when PayloadType is absent or unmapped — preserves
        /// forward-compat. Written back as-is by Write when set. Never serialized by property name.
        /// </summary>
        [JsonIgnore]
        public string? RawPayloadJson { get; set; }

        /// <summary>Stable, documented code. Never interpolated with user data.</summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Extensions is string-to-string only; JSON values that are not strings will fail
        /// deserialization of the whole event.
        /// </summary>
        public Dictionary<string, string> Extensions { get; set; } = new();
    }
}
