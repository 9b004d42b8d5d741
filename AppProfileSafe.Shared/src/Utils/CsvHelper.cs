using System.Text;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Single-line CSV parsing and writing (RFC 4180 quoting).
/// </summary>
public static class CsvHelper
{
    /// <summary>Splits one CSV line into fields, honouring quotes and doubled quotes.</summary>
    public static string[] ParseLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    inQuotes = false;
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == '"')
            {
                inQuotes = true;
            }
            else if (c == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        fields.Add(current.ToString());
        return fields.ToArray();
    }

    /// <summary>Quotes a field when it holds a separator, a quote or a line break.</summary>
    private static string Escape(string? field)
    {
        string value = field ?? string.Empty;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>Builds one row of escaped fields.</summary>
    public static string BuildRow(params string?[] fields) => string.Join(",", fields.Select(Escape));

    /// <summary>
    /// Builds one row whose fields cannot start a spreadsheet formula: a leading '=', '+', '-' or
    /// '@' is prefixed with an apostrophe.
    /// </summary>
    public static string BuildRowExcelSafe(params string[] fields) =>
        BuildRow(fields.Select(f => f is { Length: > 0 } && "=+-@".Contains(f[0]) ? "'" + f : f).ToArray());
}
