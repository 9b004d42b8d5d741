/*
 * Builds a short one-line display string for a registry value stored as XML. It takes the first
 * non-empty form among multi-string lines, string, number and Base64 binary, and marks
 * multi-string and binary results with a suffix.
 */
using System.Linq;
using System.Xml.Linq;

namespace AppProfileSafe.Core.Utils;

public static class RegistryDisplayHelper
{
    public static string ExtractRegistryValue(XElement valueElement, XNamespace ns)
    {
        bool isMultiString = valueElement.Element(ns + "ValueType")?.Value.Trim() == "REG_MULTI_SZ";
        if (isMultiString)
        {
            // Only the first two lines are shown, joined by "; " and cut to 50 characters before
            // the suffix is added.
            var lines = valueElement.Elements(ns + "StringValue").Take(2).Select(l => l.Value);
            return TruncateValue(string.Join("; ", lines), 50) + " (multi)";
        }

        var stringValue = valueElement.Element(ns + "StringValue")?.Value;
        if (!string.IsNullOrEmpty(stringValue))
            return TruncateValue(stringValue, 50);

        var numberValue = valueElement.Element(ns + "NumberValue")?.Value;
        if (!string.IsNullOrEmpty(numberValue))
            return numberValue;

        var binaryValue = valueElement.Element(ns + "BinaryValueBase64")?.Value;
        if (!string.IsNullOrEmpty(binaryValue))
            return TruncateValue(binaryValue, 30) + " (binary)";

        // Also returned when the only value element present is empty, except for REG_MULTI_SZ,
        // which yields " (multi)" even with no lines.
        return "(empty)";
    }

    /// <summary>
    /// Keeps up to maxLength characters and appends "...", so a 60-character value cut at 50
    /// becomes 53 characters. Null or empty input passes through.
    /// </summary>
    public static string TruncateValue(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        if (value.Length <= maxLength)
            return value;
        return value[..maxLength] + "...";
    }
}
