using System;
using System.IO;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Resolves well-known executables to their canonical system32 path without ever
/// falling back to cwd or relying on PATH lookup (which is security-sensitive).
/// </summary>
public static class SystemExecutable
{
    /// <summary>
    /// Resolves a system executable — or a file inside system32, e.g.
    /// <c>"icacls.exe"</c> or <c>"Microsoft\\Edge\\Application\\msedge.exe"</c>
    /// — to an absolute path within the Windows system directory.
    /// </summary>
    /// <param name="relativePath">
    /// The relative path is resolved against <c>%SystemRoot%\System32</c> and must
    /// not escape it.
    /// </param>
    /// <returns>The absolute path, or <c>null</c> if the file does not exist.</returns>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="relativePath"/> is an absolute path, contains a
    /// drive letter, a <c>..</c> segment, or otherwise escapes the System32 directory.
    /// </exception>
    public static string? TryResolve(string relativePath)
    {
        // Blank input counts as "not found" rather than an argument error.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return null;
        }

        // Must be a relative path; rooted paths or drive-qualified paths are rejected.
        if (Path.IsPathRooted(relativePath)
            || relativePath.Contains(':', StringComparison.Ordinal))
        {
            throw new ArgumentException("Only a path relative to System32 is allowed.", nameof(relativePath));
        }

        // Both separators are split so "a/../b" is caught the same way as "a\..\b".
        foreach (var segment in relativePath.Split('\\', '/'))
        {
            if (segment == ".." || segment == ".")
            {
                throw new ArgumentException("Path traversal is not allowed.", nameof(relativePath));
            }
        }

        var systemRoot = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (string.IsNullOrEmpty(systemRoot))
        {
            return null;
        }

        // GetFullPath normalizes any remaining oddities before the containment check.
        var combined = Path.GetFullPath(Path.Combine(systemRoot, relativePath));

        // Ensure the resolved path stays inside System32 even after normalization.
        if (!combined.StartsWith(Path.GetFullPath(systemRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Resolved path escapes the system directory.", nameof(relativePath));
        }

        // A missing file yields null here; Resolve turns that null into FileNotFoundException.
        return File.Exists(combined) ? combined : null;
    }

    /// <summary>
    /// Resolves a bare executable name (e.g. <c>"icacls.exe"</c>) inside System32 only.
    /// </summary>
    public static string Resolve(string fileName)
    {
        return TryResolve(fileName) ?? throw new FileNotFoundException(
            fileName + " was not found in the system directory.",
            fileName);
    }
}
