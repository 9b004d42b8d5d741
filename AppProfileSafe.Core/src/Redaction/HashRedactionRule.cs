using System;
using System.Security.Cryptography;
using System.Text;
using AppProfileSafe.Core.Events;

namespace AppProfileSafe.Core.Redaction;

/// <summary>
/// Replaces the value by the lower-case hex SHA-256 of salt + value, so equal values stay
/// correlatable without being readable.
/// </summary>
public sealed class HashRedactionRule : IRedactionRule
{
    /// <inheritdoc />
    public RedactionType Type => RedactionType.Hash;

    /// <inheritdoc />
    public string Redact(string value, RedactionRuleConfig config)
    {
        // An unsalted hash of a short value (user name, machine name) is easily reversed.
        if (string.IsNullOrEmpty(config.Salt))
        {
            throw new InvalidOperationException($"Hash redaction of '{config.Field}' requires a salt.");
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(config.Salt + value));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
