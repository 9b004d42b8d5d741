namespace AppProfileSafe.GUI.ViewModels;

/// <summary>Colour state of a dashboard tile.</summary>
public enum TileStatus
{
    /// <summary>Not known yet (checking).</summary>
    Gray,
    Green,
    Yellow,
    Red
}
