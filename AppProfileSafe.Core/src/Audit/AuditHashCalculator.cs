using System.Security.Cryptography;
using System.Text;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Audit;

/// <summary>
/// The audit HMAC key and the entry hash shared by <see cref="AuditLogService"/> (writer) and
/// <see cref="AuditIntegrityService"/> (verifier).
/// </summary>
public static class AuditHashCalculator
{
    /// <summary>Reference of the audit HMAC key in the machine secret store.</summary>
    internal const string KeyName = "AuditHmacKey";

    /// <summary>Columns of the audit CSV in file order; the names AuditReportService reads.</summary>
    internal static readonly string[] Columns =
    {
        "TimestampUtc", "SequenceNumber", "UserId", "UserSid", "AuthMethod", "MachineName", "OsVersion",
        "ApplicationVersion", "Interface", "Action", "Apps", "Success", "Details", "DurationMs",
        "FolderCount", "FileCount", "RegistryKeyCount", "RegistryValueCount", "DataSize", "ErrorMessage",
        "EntryHash", "PreviousHash", "OperationId"
    };

    internal static readonly int EntryHashColumn = Array.IndexOf(Columns, "EntryHash");

    /// <summary>
    /// Returns the audit HMAC key, creating a random 256-bit key in the store when none exists.
    /// Null when the key can neither be read nor stored (e.g. without administrator rights).
    /// </summary>
    public static byte[]? ResolveOrCreateKey(ISecretStore store, ILogger logger)
    {
        try
        {
            string? stored = store.GetSecret(KeyName);
            if (stored is null)
            {
                store.SetSecret(KeyName, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                stored = store.GetSecret(KeyName);
                logger.LogInfo(nameof(AuditHashCalculator), "Audit HMAC key created.");
            }

            return stored is null ? null : Convert.FromBase64String(stored);
        }
        catch (Exception ex)
        {
            logger.LogError(nameof(AuditHashCalculator), "Audit HMAC key could not be resolved or created: " + ex.Message);
            return null;
        }
    }

    /// <summary>Reads the existing key without ever creating one; null when absent or unreadable.</summary>
    internal static byte[]? TryReadKey(ISecretStore store, ILogger logger)
    {
        try
        {
            string? stored = store.GetSecret(KeyName);
            return stored is null ? null : Convert.FromBase64String(stored);
        }
        catch (Exception ex)
        {
            logger.LogWarning(nameof(AuditHashCalculator), "Audit HMAC key could not be read; hashes are unkeyed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Hash of one CSV row (values in <see cref="Columns"/> order; the EntryHash value is ignored):
    /// HMAC-SHA256 under <paramref name="key"/>, or plain SHA-256 without a key, as lower-case hex.
    /// </summary>
    internal static string ComputeEntryHash(IReadOnlyList<string> row, byte[]? key)
    {
        string canonical = CsvHelper.BuildRow(row.Where((_, i) => i != EntryHashColumn).ToArray());
        byte[] data = Encoding.UTF8.GetBytes(canonical);
        return Convert.ToHexStringLower(key is null ? SHA256.HashData(data) : HMACSHA256.HashData(key, data));
    }
}
