using System;
using System.Net;

namespace AppProfileSafe.Shared.Models;

/// <summary>Holds credentials for a UNC share connection.</summary>
public sealed class UncConnectionInfo
{
    public string UncPath { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public CredentialSource Source { get; set; }

    /// <summary>True when explicit credentials are provided (not using current user).</summary>
    public bool HasCredentials => !string.IsNullOrWhiteSpace(Username);

    /// <summary>
    /// Extracts the UNC share root from a path like \\server\share\roaming\user\config.xml.
    /// Returns \\server\share.
    /// </summary>
    public static string GetShareRoot(string uncPath)
    {
        if (string.IsNullOrWhiteSpace(uncPath) || !uncPath.StartsWith("\\\\"))
        {
            // Non-UNC input is returned unchanged, including null.
            return uncPath;
        }

        // strip leading \\ then split
        string trimmed = uncPath.TrimStart('\\');
        // RemoveEmptyEntries folds doubled separators, so "\\srv\\share" still yields
        // "\\srv\share".
        string[] parts = trimmed.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // A bare "\\server" has no share segment and is returned as given.
        if (parts.Length < 2)
        {
            return uncPath;
        }

        return "\\\\" + parts[0] + '\\' + parts[1];
    }

    /// <summary>True when <paramref name="path"/> is a UNC path (\\server\share\...).</summary>
    public static bool IsUncPath(string path)
    {
        return !string.IsNullOrWhiteSpace(path) && path.StartsWith("\\\\");
    }

    /// <summary>Converts to <see cref="NetworkCredential"/> for the WNet API.</summary>
    public NetworkCredential? ToNetworkCredential()
    {
        if (!HasCredentials)
        {
            return null;
        }

        string? domain = null;
        string user = Username!;
        int sep = user.IndexOf('\\');
        if (sep > 0)
        {
            domain = user.Substring(0, sep);
            user = user.Substring(sep + 1);
        }

        // An absent domain becomes an empty string rather than null.
        return new NetworkCredential(user, Password, domain ?? string.Empty);
    }
}
