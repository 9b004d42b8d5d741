/*
 * Signs webhook payloads with HMAC-SHA256 over "timestamp.payload", keyed by the UTF-8 bytes of
 * the shared secret, and checks such signatures. CreateHeaders stamps the current Unix time in
 * seconds, so a receiver must recompute with the same timestamp string.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Core.Webhook;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Webhook;

public class WebhookSignatureService
{
    public WebhookHeaders CreateHeaders(string payloadJson, string sharedSecret)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var signature = ComputeSignature(payloadJson, sharedSecret, timestamp);
        return new WebhookHeaders
        {
            Signature = signature,
            Timestamp = timestamp
        };
    }

    public string ComputeSignature(string payloadJson, string sharedSecret, string timestamp)
    {
        // Example: timestamp 123 and payload {"a":1} sign the text 123.{"a":1}, and the result is
        // "sha256=" followed by 64 lowercase hex characters.
        var signaturePayload = $"{timestamp}.{payloadJson}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(sharedSecret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(signaturePayload));
        return $"sha256={Convert.ToHexString(hash).ToLowerInvariant()}";
    }

    /// <summary>
    /// Both sides are lowercased, so uppercase hex also verifies. The fixed-time comparison returns
    /// false on any length difference, and a null signature counts as empty.
    /// </summary>
    public bool VerifySignature(string payloadJson, string sharedSecret, string timestamp, string signature)
    {
        var expected = ComputeSignature(payloadJson, sharedSecret, timestamp);
        var expectedBytes = Encoding.UTF8.GetBytes(expected.ToLowerInvariant());
        var actualBytes = Encoding.UTF8.GetBytes((signature ?? string.Empty).ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
    }
}

public class WebhookHeaders
{
    public string Signature { get; set; } = null!;
    public string Timestamp { get; set; } = null!;
}
