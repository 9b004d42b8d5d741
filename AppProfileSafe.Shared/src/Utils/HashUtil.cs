using System.Security.Cryptography;
using System.Text;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// SHA-256 helpers for backup content and stable names.
/// </summary>
public static class HashUtil
{
    /// <summary>
    /// Lowercase hex SHA-256 of a file's content; an empty string when the file cannot be read.
    /// </summary>
    public static string ComputeFileHash(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Deterministic, file-system-safe folder name derived from the raw (unexpanded) folder path,
    /// so the same definition yields the same backup folder on every run and machine.
    /// </summary>
    public static string GetFolderHash(string folderPath)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(folderPath ?? string.Empty));
        return Convert.ToHexStringLower(hash, 0, 16);
    }

    /// <summary>True when the value parses as a GUID.</summary>
    public static bool IsGuid(string value) => Guid.TryParse(value, out _);
}
