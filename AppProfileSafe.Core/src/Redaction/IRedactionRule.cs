using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Interface for pluggable redaction rule implementations.
/// </summary>
public interface IRedactionRule
{
    /// <summary>The type of redaction this rule implements.</summary>
    RedactionType Type { get; }

    /// <summary>Applies the redaction to the given value using the rule configuration.</summary>
    string Redact(string value, RedactionRuleConfig config);
}
