using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.Logging;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Applies the redaction policy of a sink to a copy of an event: every payload property marked
/// <see cref="RedactableAttribute"/> (with the policy's rule for it, else the attribute's type) and
/// the context fields the policy names. A sink without a policy gets its redactable properties
/// suppressed (fail-closed).
/// </summary>
public sealed class RedactionEngine : IRedactionEngine
{
    private const string ContextPrefix = "Context.";

    private readonly Dictionary<string, RedactionPolicy> _policies;
    private readonly Dictionary<RedactionType, IRedactionRule> _rules;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, bool> _sinksWithoutPolicy = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="policies">Policies by sink id.</param>
    /// <param name="envVarOverrides">Environment variable values that replace (or add to) the process values when PartialMask shortens paths to <c>%NAME%</c>.</param>
    /// <param name="logger">Logger for rule failures and sinks without a policy.</param>
    public RedactionEngine(
        Dictionary<string, RedactionPolicy> policies,
        Dictionary<string, string> envVarOverrides,
        ILogger logger)
    {
        _policies = new Dictionary<string, RedactionPolicy>(policies, StringComparer.OrdinalIgnoreCase);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        var variables = EnvironmentVariableHelper.GetKnownVariables()
            .Where(v => !envVarOverrides.Keys.Contains(v.Name, StringComparer.OrdinalIgnoreCase))
            .Concat(envVarOverrides.Select(o => (o.Key, o.Value)));

        IRedactionRule[] rules =
        {
            new SuppressRedactionRule(),
            new HashRedactionRule(),
            new PartialMaskRedactionRule(variables)
        };
        _rules = rules.ToDictionary(r => r.Type);
    }

    /// <inheritdoc />
    public ProfileSafeEvent Apply(ProfileSafeEvent evt, string sinkId)
    {
        if (!_policies.TryGetValue(sinkId, out var policy) && _sinksWithoutPolicy.TryAdd(sinkId, true))
        {
            _logger.LogWarning(nameof(RedactionEngine),
                $"No redaction policy for sink '{sinkId}': its redactable fields are suppressed.");
        }

        var copy = Copy(evt);

        if (copy.Payload is not null)
        {
            foreach (var property in copy.Payload.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var attribute = property.GetCustomAttribute<RedactableAttribute>();
                if (attribute is null || !property.CanWrite)
                {
                    continue;
                }

                var config = policy?.Fields.Find(f => string.Equals(f.Field, property.Name, StringComparison.OrdinalIgnoreCase))
                    ?? new RedactionRuleConfig
                    {
                        Field = property.Name,
                        Type = policy is null ? RedactionType.Suppress : attribute.Type,
                        Salt = policy?.Salt
                    };
                Redact(copy.Payload, property, config);
            }
        }

        foreach (var config in policy?.Fields ?? Enumerable.Empty<RedactionRuleConfig>())
        {
            if (!config.Field.StartsWith(ContextPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var property = typeof(EventContext).GetProperty(
                config.Field.Substring(ContextPrefix.Length),
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is not null)
            {
                Redact(copy.Context, property, config);
            }
        }

        return copy;
    }

    private void Redact(object target, PropertyInfo property, RedactionRuleConfig config)
    {
        var value = property.GetValue(target)?.ToString();
        if (value is null)
        {
            return;
        }

        string? redacted;
        try
        {
            redacted = _rules[config.Type].Redact(value, config);
        }
        catch (Exception ex)
        {
            // A rule that fails drops the value rather than letting it out unredacted.
            _logger.LogWarning(nameof(RedactionEngine), $"Redaction of '{config.Field}' failed, value suppressed: {ex.Message}");
            redacted = null;
        }

        // An empty result drops the value; a non-string property cannot hold a masked text and is
        // reset to its default.
        property.SetValue(target, string.IsNullOrEmpty(redacted) || property.PropertyType != typeof(string) ? null : redacted);
    }

    /// <summary>Copies the event so that each sink's redaction leaves the original untouched.</summary>
    private static ProfileSafeEvent Copy(ProfileSafeEvent evt)
    {
        var payload = evt.Payload is null
            ? null
            : (IEventPayload?)JsonSerializer.Deserialize(
                JsonSerializer.Serialize(evt.Payload, evt.Payload.GetType()), evt.Payload.GetType());

        return new ProfileSafeEvent
        {
            EventId = evt.EventId,
            TimestampUtc = evt.TimestampUtc,
            SchemaVersion = evt.SchemaVersion,
            Severity = evt.Severity,
            Source = evt.Source,
            OperationId = evt.OperationId,
            Category = evt.Category,
            Action = evt.Action,
            PayloadType = evt.PayloadType,
            Context = new EventContext
            {
                MachineName = evt.Context.MachineName,
                UserName = evt.Context.UserName,
                Domain = evt.Context.Domain,
                Tenant = evt.Context.Tenant
            },
            Payload = payload,
            RawPayloadJson = evt.RawPayloadJson,
            ErrorCode = evt.ErrorCode,
            Extensions = new Dictionary<string, string>(evt.Extensions)
        };
    }
}
