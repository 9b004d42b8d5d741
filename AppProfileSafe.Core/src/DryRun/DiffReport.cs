using System.Collections.Generic;

namespace AppProfileSafe.Core.DryRun
{
    /// <summary>
    /// Represents a single diff report containing all CSV rows and metadata.
    /// </summary>
    public sealed class DiffReport
    {
        /// <summary>
        /// DryRun or Import.
        /// </summary>
        public DiffReportKind Kind { get; set; }

        /// <summary>
        /// Path to the mapping XML file used to generate this report.
        /// </summary>
        public string? MappingFilePath { get; set; }

        /// <summary>
        /// Items to apply.
        /// </summary>
        public List<DiffItem> Items { get; } = new();

        /// <summary>
        /// Number of items with action "Created".
        /// </summary>
        public int CreatedCount
        {
            // Counts are recomputed by scanning Items on every read, so they always reflect the
            // current list at O(n) cost.
            get { return CountByAction(DiffAction.Created); }
        }

        /// <summary>
        /// Number of items with action "Changed".
        /// </summary>
        public int ChangedCount
        {
            get { return CountByAction(DiffAction.Changed); }
        }

        /// <summary>
        /// Number of items with action "Unchanged".
        /// </summary>
        public int UnchangedCount
        {
            get { return CountByAction(DiffAction.Unchanged); }
        }

        /// <summary>
        /// Total number of diff items.
        /// </summary>
        public int TotalCount
        {
            // This equals Created + Changed + Unchanged only when no item carries any other
            // DiffAction value.
            get { return Items.Count; }
        }

        /// <summary>
        /// Path to the manifest XML file associated with this report.
        /// </summary>
        public string ManifestFilePath { get; set; } = string.Empty;

        /// <summary>
        /// SHA-256 hash of the CSV file content for integrity verification.
        /// </summary>
        public string? CsvHash { get; set; }

        /// <summary>
        /// The path to the CSV file on disk.
        /// </summary>
        public string? CsvFilePath { get; set; }

        /// <summary>
        /// Linear scan over Items. Callers reading several counts in a loop pay one full pass per
        /// property access.
        /// </summary>
        private int CountByAction(DiffAction action)
        {
            int count = 0;
            foreach (var item in Items)
            {
                if (item.Action == action)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
