/*
 * Fills dashboard status tiles: a tile starts gray with "Checking…", then an audit report, health
 * snapshot or error message sets its colour and texts.
 */
using System.Linq;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Health;
namespace AppProfileSafe.GUI.ViewModels;
public static class DashboardTileState
{
    public const string CheckingText = "Checking…";
    public static StatusTileViewModel CreateChecking(string title, string? secondaryText = null) => new()
    {
        Title = title,
        Status = TileStatus.Gray,
        PrimaryText = CheckingText,
        SecondaryText = secondaryText
    };
    public static void ApplyAudit(StatusTileViewModel tile, AuditIntegrityReport report)
    {
        tile.Status = report.IsValid ? TileStatus.Green : TileStatus.Red;
        // For example, 42 entries with 3 violations shows "42 entries" and "3 violations" on a red
        // tile.
        tile.PrimaryText = $"{report.TotalEntries} entries";
        tile.SecondaryText = report.IsValid
            ? "Integrity OK"
            : $"{report.Violations.Count} violations";
    }
    public static void ApplyHealth(StatusTileViewModel tile, HealthSnapshot snapshot)
    {
        // Any "Fail" check makes the tile red even if others warn; with neither "Fail" nor "Warn",
        // including an empty check list, it is green.
        var anyFail = snapshot.Checks.Any(r => r.Status == "Fail");
        var anyWarn = snapshot.Checks.Any(r => r.Status == "Warn");
        tile.Status = anyFail ? TileStatus.Red : anyWarn ? TileStatus.Yellow : TileStatus.Green;
        // The text comes from OverallStatus, while the colour comes from the individual checks.
        tile.PrimaryText = snapshot.OverallStatus ?? "Unknown";
        tile.SecondaryText = null;
    }
    public static void ApplyError(StatusTileViewModel tile, string message)
    {
        tile.Status = TileStatus.Red;
        tile.PrimaryText = "Error";
        tile.SecondaryText = message;
    }
}
