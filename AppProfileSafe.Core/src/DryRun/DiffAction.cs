namespace AppProfileSafe.Core.DryRun;

/// <summary>
/// Specifies what action would be taken during an import operation.
/// </summary>
public enum DiffAction
{
    /// <summary>Item does not exist and would be created.</summary>
    Created,
    /// <summary>Item exists but differs and would be overwritten.</summary>
    Changed,
    /// <summary>Item exists and is identical — no action.</summary>
    Unchanged,
    /// <summary>Item could not be compared due to an error.</summary>
    Error
}
