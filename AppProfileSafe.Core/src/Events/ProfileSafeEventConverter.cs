/*
 * Converts ProfileSafeEvent to and from JSON by hand so that the interface-typed Payload can
 * round-trip. Read buffers the object into a JsonDocument, looks up each property under its
 * PascalCase name and then its camelCase name, and fills in defaults for anything missing. Payload
 * is deserialized through a process-wide, case-insensitive map from PayloadType to CLR type, and
 * unmapped payloads are kept as raw JSON text. Write emits fixed PascalCase property names
 * whatever naming policy the options carry, writing null values explicitly.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.Core.Events
{
    /// <summary>
    /// Custom STJ converter for ProfileSafeEvent.
    /// Reads the polymorphic Payload field by resolving a registered payload type from PayloadType.
    /// Unknown payload types are stored as RawPayloadJson and re-emitted on Write — forward-compatible
    /// with payload types added after this reader was compiled.
    /// PayloadType mapping is extensible: new event types call RegisterPayloadType at startup.
    /// </summary>
    public class ProfileSafeEventConverter : JsonConverter<ProfileSafeEvent>
    {
        /// <summary>
        /// Static and concurrent, so it is shared by every converter instance and safe to extend
        /// from RegisterPayloadType while other threads read; keys ignore case, so "export"
        /// resolves to ExportPayload, and registering an existing key replaces its type.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> PayloadTypeMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Export"]     = typeof(Payloads.ExportPayload),
            ["Import"]     = typeof(Payloads.ImportPayload),
            ["Simulation"] = typeof(Payloads.SimulationPayload),
            ["License"]    = typeof(Payloads.LicensePayload),
            ["Preflight"]  = typeof(Payloads.PreflightPayload),
            ["AuditEntry"] = typeof(AuditEventPayload),
        };

        /// <summary>
        /// Registers a concrete IEventPayload type for a given PayloadType discriminator.
        /// Call at startup from services that define new payload types.
        /// </summary>
        public static void RegisterPayloadType(string payloadType, Type clrType) =>
            PayloadTypeMap[payloadType] = clrType;

        /// <summary>
        /// Tries PascalCase first, then camelCase.
        /// Ensures both formats deserialize correctly without special-casing the serializer options.
        /// </summary>
        private static bool TryGet(JsonElement root, string pascalName, out JsonElement value)
        {
            // JsonElement.TryGetProperty matches names exactly, hence the second lookup: "EventId"
            // is tried, then "eventId"; any other casing, such as "EVENTID", is not found.
            if (root.TryGetProperty(pascalName, out value)) return true;
            var camel = char.ToLowerInvariant(pascalName[0]) + pascalName.Substring(1);
            return root.TryGetProperty(camel, out value);
        }

        public override ProfileSafeEvent Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // ParseValue consumes the whole object from the reader; the document is disposed at
            // method exit, so payload and nested values are copied out as text with GetRawText
            // first.
            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;

            // Defaults for absent properties: a new EventId, the current UTC time, SchemaVersion
            // "1.0.0" (also used for an explicit JSON null), Severity Info and OperationId
            // Guid.Empty; Severity goes through the serializer so the options' enum handling
            // decides whether it is read as a name or a number.
            var evt = new ProfileSafeEvent
            {
                EventId        = TryGet(root, nameof(ProfileSafeEvent.EventId), out var eid)  ? eid.GetGuid()  : Guid.NewGuid(),
                TimestampUtc   = TryGet(root, nameof(ProfileSafeEvent.TimestampUtc), out var ts) ? ts.GetDateTime() : DateTime.UtcNow,
                SchemaVersion  = TryGet(root, nameof(ProfileSafeEvent.SchemaVersion), out var sv) ? sv.GetString() ?? "1.0.0" : "1.0.0",
                Severity       = TryGet(root, nameof(ProfileSafeEvent.Severity), out var sev)
                    ? JsonSerializer.Deserialize<EventSeverity>(sev.GetRawText(), options)
                    : EventSeverity.Info,
                Source         = TryGet(root, nameof(ProfileSafeEvent.Source), out var src)   ? src.GetString()   : null,
                OperationId    = TryGet(root, nameof(ProfileSafeEvent.OperationId), out var oid) ? oid.GetGuid() : Guid.Empty,
                Category       = TryGet(root, nameof(ProfileSafeEvent.Category), out var cat) ? cat.GetString()  : null,
                Action         = TryGet(root, nameof(ProfileSafeEvent.Action), out var act)   ? act.GetString()  : null,
                PayloadType    = TryGet(root, nameof(ProfileSafeEvent.PayloadType), out var pt) ? pt.GetString() : null,
                ErrorCode      = TryGet(root, nameof(ProfileSafeEvent.ErrorCode), out var ec) ? ec.GetString()   : null,
            };

            // An explicit JSON null for Context deserializes to null and is replaced by an empty
            // EventContext, so Context is never null after Read.
            if (TryGet(root, nameof(evt.Context), out var ctx))
                evt.Context = JsonSerializer.Deserialize<EventContext>(ctx.GetRawText(), options) ?? new EventContext();

            if (TryGet(root, nameof(evt.Extensions), out var ext))
                evt.Extensions = JsonSerializer.Deserialize<Dictionary<string, string>>(ext.GetRawText(), options) ?? new Dictionary<string, string>();

            // A Payload that is absent or an explicit JSON null leaves both Payload and
            // RawPayloadJson null.
            if (TryGet(root, nameof(evt.Payload), out var payloadEl) && payloadEl.ValueKind != JsonValueKind.Null)
            {
                // The raw-JSON branch is taken when PayloadType is missing or has no map entry,
                // e.g. a "Backup" payload read by a process that never registered that type.
                if (evt.PayloadType != null && PayloadTypeMap.TryGetValue(evt.PayloadType, out var payloadClrType))
                {
                    evt.Payload = (IEventPayload?)JsonSerializer.Deserialize(
                        payloadEl.GetRawText(), payloadClrType, options);
                }
                else
                {
                    // Unknown payload type — store raw JSON for forward-compatibility
                    evt.RawPayloadJson = payloadEl.GetRawText();
                }
            }

            return evt;
        }

        /// <summary>
        /// Property names come from nameof and are written as-is, so output is always PascalCase,
        /// which the PascalCase-first lookup in Read accepts directly.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ProfileSafeEvent value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteString(nameof(value.EventId), value.EventId);
            // WriteString with a DateTime writes an ISO 8601 string, which GetDateTime in Read
            // parses back.
            writer.WriteString(nameof(value.TimestampUtc), value.TimestampUtc);
            writer.WriteString(nameof(value.SchemaVersion), value.SchemaVersion);
            writer.WritePropertyName(nameof(value.Severity));
            JsonSerializer.Serialize(writer, value.Severity, options);
            // WriteString writes a JSON null literal when the string is null, so every property is
            // present in the output even when unset.
            writer.WriteString(nameof(value.Source), value.Source);
            writer.WriteString(nameof(value.OperationId), value.OperationId);
            writer.WriteString(nameof(value.Category), value.Category);
            writer.WriteString(nameof(value.Action), value.Action);
            writer.WriteString(nameof(value.PayloadType), value.PayloadType);

            writer.WritePropertyName(nameof(value.Context));
            JsonSerializer.Serialize(writer, value.Context, options);

            writer.WritePropertyName(nameof(value.Payload));
            // Serializing with the runtime type emits the concrete payload's fields; a typed
            // Payload takes precedence over RawPayloadJson when both are set.
            if (value.Payload != null)
                JsonSerializer.Serialize(writer, value.Payload, value.Payload.GetType(), options);
            else if (value.RawPayloadJson != null)
            {
                // Re-parsing the stored text writes it back as a nested JSON value rather than as
                // an escaped string.
                using var doc = JsonDocument.Parse(value.RawPayloadJson);
                doc.RootElement.WriteTo(writer);
            }
            else
                writer.WriteNullValue();

            writer.WriteString(nameof(value.ErrorCode), value.ErrorCode);

            writer.WritePropertyName(nameof(value.Extensions));
            JsonSerializer.Serialize(writer, value.Extensions, options);

            writer.WriteEndObject();
        }
    }
}
