using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Options of one redaction rule as a policy in redaction.xml declares it for one field.
/// </summary>
public sealed class RedactionRuleConfig
{
    /// <summary>
    /// Name of a <see cref="RedactableAttribute"/> payload property, or <c>Context.</c> plus the
    /// name of an <see cref="EventContext"/> property (e.g. <c>Context.UserName</c>).
    /// </summary>
    public string Field { get; set; } = string.Empty;

    /// <summary>The redaction applied to the field.</summary>
    public RedactionType Type { get; set; }

    /// <summary>PartialMask: most characters left readable at the end of the value (at most half of it).</summary>
    public int VisibleChars { get; set; } = 4;

    /// <summary>PartialMask: character that replaces the hidden characters.</summary>
    public char MaskChar { get; set; } = '*';

    /// <summary>Hash: salt put in front of the value before hashing (taken from the sink's policy).</summary>
    public string? Salt { get; set; }
}
