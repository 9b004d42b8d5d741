namespace AppProfileSafe.Core.DryRun
{
    /// <summary>
    /// Represents a single CSV row with the 6 specified columns.
    /// </summary>
    public sealed class DiffItem
    {
        /// <summary>
        /// App identifier as defined in the mapping (e.g. "discord", "spotify").
        /// </summary>
        public string App { get; set; } = string.Empty;

        /// <summary>
        /// RegKey, RegValue, File or Folder.
        /// </summary>
        public DiffItemType Type { get; set; }

        /// <summary>
        /// Resolved path (file path or full registry key path).
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// Old value (hash for files, value for registry). Empty if not available.
        /// </summary>
        public string OldValue { get; set; } = string.Empty;

        /// <summary>
        /// New value (to be applied). Empty if deletion.
        /// </summary>
        public string NewValue { get; set; } = string.Empty;

        /// <summary>
        /// Created, Changed, Unchanged or Error.
        /// </summary>
        public DiffAction Action { get; set; }
    }
}
