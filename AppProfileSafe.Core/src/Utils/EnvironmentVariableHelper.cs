/*
 * Rewrites an absolute path so that its leading folder appears as a %NAME% reference to one of a
 * fixed set of Windows environment variables. The current values are read from the process on each
 * call. Values are tried longest first, so the most specific variable wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AppProfileSafe.Core.Utils;

public static class EnvironmentVariableHelper
{
    static readonly string[] KnownVariables = new[]
    {
        "APPDATA", "LOCALAPPDATA", "USERPROFILE", "PROGRAMFILES", "PROGRAMFILES(X86)", "PROGRAMDATA",
        "SYSTEMROOT", "WINDIR", "TEMP", "TMP", "HOMEDRIVE", "HOMEPATH", "PUBLIC", "ALLUSERSPROFILE",
        "COMMONPROGRAMFILES", "COMMONPROGRAMFILES(X86)"
    };

    public static string ReplaceWithEnvVariable(string absolutePath)
    {
        if (string.IsNullOrWhiteSpace(absolutePath))
            return absolutePath;
        var path = absolutePath.Trim();
        var envValues = new List<(string Name, string Value)>();
        foreach (var name in KnownVariables)
        {
            var val = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(val))
                envValues.Add((name, val));
        }
        envValues.Sort((a, b) => b.Value.Length.CompareTo(a.Value.Length));
        foreach (var (name, val) in envValues)
        {
            // The value must end at a path separator, so a sibling folder that only begins with
            // it (C:\Users\Ann2 for C:\Users\Ann) is not replaced mid-name.
            if (path.StartsWith(val, StringComparison.OrdinalIgnoreCase)
                && (path.Length == val.Length || path[val.Length] is '\\' or '/' || val[^1] is '\\' or '/'))
            {
                var rest = path.Substring(val.Length);
                return "%" + name + "%" + rest;
            }
        }
        return path;
    }

    public static List<(string Name, string Value)> GetKnownVariables()
    {
        return KnownVariables.Select(v => (v, Environment.GetEnvironmentVariable(v) ?? string.Empty))
            .Where(x => !string.IsNullOrWhiteSpace(x.Item2)).ToList();
    }
}
