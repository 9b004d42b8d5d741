using System;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Small, dependency-free helpers for path normalization and validation.
/// </summary>
public static class PathUtil
{
    /// <summary>
    /// Sanitizes a user/profile name so it is safe to use in file system paths.
    /// Invalid file name characters are replaced with underscores; null/empty input returns an empty string.
    /// </summary>
    public static string SanitizeUserName(string name)
    {
        // Null and empty both map to an empty string, so callers get no exception but must handle
        // an empty segment themselves.
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(name.Length);
        // Trimming happens before the scan, so leading or trailing spaces never become
        // underscores; "  a:b " becomes "a_b".
        string trimmed = name.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // Each invalid character becomes one underscore, so the output has the same length as
            // the trimmed input.
            if (Array.IndexOf(invalidChars, c) >= 0)
            {
                sb.Append('_');
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates missing directories. Empty/whitespace entries are ignored.
    /// </summary>
    public static void EnsureDirectoriesExist(params string[] directories)
    {
        foreach (string dir in directories)
        {
            // Whitespace entries are skipped instead of being passed to CreateDirectory. An
            // existing directory is left alone.
            if (!string.IsNullOrWhiteSpace(dir) && !System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
        }
    }

    /// <summary>
    /// Validates an absolute path: must not be empty, must start with a drive letter (e.g. C:\) or UNC (\\host\share).
    /// </summary>
    public static bool IsValidAbsolutePath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }
        // Any leading double backslash counts as absolute, with no check that a host or share
        // follows it.
        if (path.StartsWith("\\\\"))
        {
            return true;
        }
        // This is a syntax check only: "C:\" or "C:/" passes whether or not the drive exists. A
        // drive-relative "C:foo" fails.
        if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':')
        {
            if (path[2] == '\\' || path[2] == '/')
            {
                return true;
            }
        }

        return false;
    }
}
