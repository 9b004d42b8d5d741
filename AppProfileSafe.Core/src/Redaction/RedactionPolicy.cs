using System.Collections.Generic;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Redaction policy of one sink, as read from a <c>Policy</c> element of redaction.xml.
/// </summary>
public sealed class RedactionPolicy
{
    /// <summary>Id of the sink the policy applies to (e.g. <c>webhook-primary</c>).</summary>
    public string SinkId { get; set; } = string.Empty;

    /// <summary>Salt of the Hash rules of this policy.</summary>
    public string? Salt { get; set; }

    /// <summary>Fields the policy names, with their rule options.</summary>
    public List<RedactionRuleConfig> Fields { get; set; } = new();
}
