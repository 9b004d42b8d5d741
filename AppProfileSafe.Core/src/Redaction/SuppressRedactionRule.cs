using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Drops the value: the empty result tells the engine to leave the field out of the event.
/// </summary>
public sealed class SuppressRedactionRule : IRedactionRule
{
    /// <inheritdoc />
    public RedactionType Type => RedactionType.Suppress;

    /// <inheritdoc />
    public string Redact(string value, RedactionRuleConfig config) => string.Empty;
}
