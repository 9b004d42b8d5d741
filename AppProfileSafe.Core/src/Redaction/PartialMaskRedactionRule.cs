using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Keeps only part of the value: a path under a known environment variable keeps the variable
/// name instead of its value, an e-mail address its first letter and domain, an IPv4 address its
/// first three octets; anything else only its last characters.
/// </summary>
public sealed class PartialMaskRedactionRule : IRedactionRule
{
    private readonly List<(string Name, string Value)> _variables;

    /// <param name="variables">Environment variables whose values are replaced by <c>%NAME%</c> at the start of a path.</param>
    public PartialMaskRedactionRule(IEnumerable<(string Name, string Value)> variables)
    {
        // Longest value first, so %APPDATA% wins over %USERPROFILE% for a path under both.
        _variables = variables
            .Select(v => (v.Name, Value: v.Value.TrimEnd('\\', '/')))
            .Where(v => v.Value.Length > 0)
            .OrderByDescending(v => v.Value.Length)
            .ToList();
    }

    /// <inheritdoc />
    public RedactionType Type => RedactionType.PartialMask;

    /// <inheritdoc />
    public string Redact(string value, RedactionRuleConfig config)
    {
        foreach (var (name, prefix) in _variables)
        {
            // The prefix must end at a separator, so C:\Users\jdoe does not match C:\Users\jdoe2.
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                (value.Length == prefix.Length || value[prefix.Length] is '\\' or '/'))
            {
                return "%" + name + "%" + value.Substring(prefix.Length);
            }
        }

        var mask = new string(config.MaskChar, 3);
        var at = value.IndexOf('@');
        if (at > 0 && at == value.LastIndexOf('@'))
        {
            return value[0] + mask + value.Substring(at);
        }

        if (IPAddress.TryParse(value, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork &&
            value.Count(c => c == '.') == 3)
        {
            return value.Substring(0, value.LastIndexOf('.') + 1) + mask;
        }

        // Never more than half of the value stays readable.
        var visible = Math.Clamp(config.VisibleChars, 0, value.Length / 2);
        return new string(config.MaskChar, value.Length - visible) + value.Substring(value.Length - visible);
    }
}
