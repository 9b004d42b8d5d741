/*
 * Holds one rewrite rule. Its defaults, enabled and literal String matching, match ParseRule's
 * fallbacks for missing attributes.
 */
namespace AppProfileSafe.Core.Models;

public sealed class MappingRule
{
    public bool Enabled { get; set; } = true;
    public PatternType Type { get; set; } = PatternType.String;
    public string Pattern { get; set; } = string.Empty;
    public string Replacement { get; set; } = string.Empty;
}
