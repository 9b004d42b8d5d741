using System;
using System.Text;
using System.Text.Json.Serialization;

namespace AppProfileSafe.Shared.Models;

/// <summary>
/// Represents a license file payload and its signature.
/// </summary>
public sealed class LicenseInfo
{
    /// <summary>
    /// Version string embedded at the beginning of the canonical signature input.
    /// Bumping this value intentionally invalidates all previously signed licenses.
    /// </summary>
    public const string SignatureFormatVersion = "APSLIC2";

    public string ProductName { get; set; }
    public string CustomerName { get; set; }

    /// <summary>
    /// Raw <c>SubscriptionEndDateUtc</c> value exactly as deserialized from JSON.
    /// The signature is computed over this raw string, not a parsed/reformatted
    /// <see cref="DateTime"/>.
    /// </summary>
    [JsonPropertyName("SubscriptionEndDateUtc")]
    public string SubscriptionEndDateUtcRaw { get; set; }

    /// <summary>
    /// Strict InvariantCulture parse of <see cref="SubscriptionEndDateUtcRaw"/>.
    /// Throws <see cref="FormatException"/> if the value is unparseable (fail closed).
    /// </summary>
    [JsonIgnore]
    public DateTime SubscriptionEndDateUtc => ParseSubscriptionEndDateUtcOrThrow(SubscriptionEndDateUtcRaw);
    /// <summary>
    /// Fields from here on are included in the signature except Signature itself and the computed
    /// date.
    /// </summary>
    public string LicenseId { get; set; }
    public string LicensedDomainOrTenant { get; set; }
    public string Signature { get; set; }

    public LicenseInfo()
    {
        ProductName = string.Empty;
        CustomerName = string.Empty;
        SubscriptionEndDateUtcRaw = string.Empty;
        LicenseId = string.Empty;
        LicensedDomainOrTenant = string.Empty;
        Signature = string.Empty;
    }

    /// <summary>
    /// Returns the canonical string that must be signed/verified: a versioned envelope
    /// of <c>Name=byteLength:value</c> pairs over every signed field.
    /// <para>
    /// The input is deterministic and order-fixed; length prefixes remove any ambiguity
    /// between field values. Values are raw (un-normalized): the stored form is what
    /// gets signed and verified.
    /// </para>
    /// </summary>
    public string GetSignatureInput()
    {
        // SubscriptionEndDateUtc uses the raw string as deserialized, only trimmed.
        string normalizedSubscriptionEndDateUtc = (SubscriptionEndDateUtcRaw ?? string.Empty).Trim();

        var sb = new StringBuilder();
        // The version prefix comes first, so changing SignatureFormatVersion changes every input
        // and invalidates existing signatures.
        sb.Append(SignatureFormatVersion);
        // The field order is part of the signed format; reordering these calls breaks verification
        // of every existing license.
        AppendField(sb, nameof(ProductName), ProductName);
        AppendField(sb, nameof(CustomerName), CustomerName);
        AppendField(sb, nameof(SubscriptionEndDateUtc), normalizedSubscriptionEndDateUtc);
        AppendField(sb, nameof(LicenseId), LicenseId);
        AppendField(sb, nameof(LicensedDomainOrTenant), LicensedDomainOrTenant);

        return sb.ToString();
    }

    /// <summary>
    /// Emits one canonical envelope field: a newline, the field name, '=', the UTF-8
    /// byte length of the value, ':' and then the raw value.
    /// Throws <see cref="FormatException"/> if the (raw) value contains a control
    /// character, since such a value could otherwise make the canonical input ambiguous.
    /// </summary>
    private static void AppendField(StringBuilder sb, string fieldName, string value)
    {
        // Values must be raw (un-normalized) but free of control characters: reject ambiguous input.
        RejectAmbiguousValue(fieldName, value);

        // A null value is signed as an empty string with length 0, so null and "" cannot be told
        // apart.
        string fieldValue = value ?? string.Empty;

        sb
            .Append('\n')
            .Append(fieldName)
            .Append('=')
            .Append(Encoding.UTF8.GetByteCount(fieldValue)
                .ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(':')
            .Append(fieldValue);
    }

    /// <summary>
    /// Throws <see cref="FormatException"/> if a signed value contains any control
    /// character, because such a value (a literal newline, for example) could make
    /// the canonical input ambiguous.
    /// </summary>
    private static void RejectAmbiguousValue(string fieldName, string value)
    {
        // An empty value has nothing to check and is emitted as "=0:".
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        foreach (char ch in value)
        {
            // char.IsControl catches CR, LF, tab and other C0/C1 characters, any of which could
            // fake a field boundary.
            if (char.IsControl(ch))
            {
                throw new FormatException(
                    $"License field '{fieldName}' contains a control character (U+{(int)ch:X4}). " +
                    "Signed fields must be free of control characters because they would make the signature input ambiguous.");
            }
        }
    }

    public static DateTime ParseSubscriptionEndDateUtcOrThrow(string rawValue)
    {
        string normalized = (rawValue ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            throw new FormatException("SubscriptionEndDateUtc is missing or empty.");
        }

        // Strict InvariantCulture parsing (fail closed).
        return DateTimeOffset.Parse(normalized, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal)
            .UtcDateTime;
    }
}
