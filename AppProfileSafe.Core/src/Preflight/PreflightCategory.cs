namespace AppProfileSafe.Core.Preflight;

/// <summary>
/// Categorizes preflight checks by functional group.
/// </summary>
public enum PreflightCategory
{
    /// <summary>System-Voraussetzungen (.NET-Runtime, Rechte, Versionen)</summary>
    System = 0,
    /// <summary>Lizenz-Gültigkeit und Ablaufzeiten</summary>
    License = 1,
    /// <summary>Config-Optionen und Kompatibilität</summary>
    Configuration = 2,
    /// <summary>Pfad-Erreichbarkeit und Netzwerk-Share</summary>
    Paths = 3,
    /// <summary>App-Definition-Integrität</summary>
    Definitions = 4,
    /// <summary>Manifest-Referenzen und Self-Consistency</summary>
    Manifest = 5,
    /// <summary>Mapping-Regeln und Regex</summary>
    Mapping = 6,
    /// <summary>Speicherplatz und Lock-Dateien</summary>
    Resources = 7,
    /// <summary>Netzwerk-Konnektivität</summary>
    Network = 8,
    /// <summary>SIEM-Forwarder-Verfügbarkeit</summary>
    Siem = 9
}
