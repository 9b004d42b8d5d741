namespace AppProfileSafe.CLI;

/// <summary>
/// An item an export or import reported as failed.
/// </summary>
/// <param name="Mode">Mode of the run, which decides the path that names the item.</param>
/// <param name="App">Application (manifest entry) name.</param>
/// <param name="Type">Item type, e.g. File, Folder, Key, Value.</param>
/// <param name="Source">Source path as reported.</param>
/// <param name="Destination">Destination path as reported.</param>
/// <param name="Result">Result text, e.g. "skipped (copy error)".</param>
public sealed record CliFailedItem(CliMode Mode, string App, string Type, string Source, string Destination, string Result)
{
    /// <summary>
    /// One line: app, type, path, result. An export names the item by its source on this machine;
    /// an import by its target, or by the backup path when no target was reported.
    /// </summary>
    public override string ToString()
    {
        string path = Mode == CliMode.Import && !string.IsNullOrEmpty(Destination) ? Destination
            : !string.IsNullOrEmpty(Source) ? Source : Destination;
        return $"{App} | {Type} | {path} | {Result}";
    }
}
