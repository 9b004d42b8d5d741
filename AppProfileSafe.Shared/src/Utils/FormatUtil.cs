using System.Globalization;

namespace AppProfileSafe.Shared.Utils;

/// <summary>Human-readable formatting helpers.</summary>
public static class FormatUtil
{
    /// <summary>"850 ms", "12.3 s" or "1 min 05 s".</summary>
    public static string Duration(long milliseconds)
    {
        if (milliseconds < 1000)
            return milliseconds.ToString(CultureInfo.InvariantCulture) + " ms";
        if (milliseconds < 60_000)
            return (milliseconds / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";

        long totalSeconds = milliseconds / 1000;
        return string.Format(CultureInfo.InvariantCulture, "{0} min {1:00} s", totalSeconds / 60, totalSeconds % 60);
    }
}
