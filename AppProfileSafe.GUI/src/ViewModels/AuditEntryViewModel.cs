/*
 * Presents one audit entry as flat read-only properties for a grid row. Each getter reads through
 * to the wrapped entry when it is called. Timestamp is the only one that converts anything: it
 * turns UTC into local time.
 */
using AppProfileSafe.Core.Audit;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>One row of the audit log grid, wrapping an <see cref="AuditEntry"/>.</summary>
public sealed class AuditEntryViewModel
{
    public AuditEntryViewModel(AuditEntry entry)
    {
        // A null entry is rejected here, so the getters can use Entry without checks.
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    public AuditEntry Entry { get; }

    /// <summary>The entry's time in local time.</summary>
    public DateTime Timestamp => Entry.TimestampUtc.ToLocalTime();
    public long SequenceNumber => Entry.SequenceNumber;
    public string UserId => Entry.UserId;
    public string MachineName => Entry.MachineName;
    public InterfaceType Interface => Entry.Interface;
    public AuditAction Action => Entry.Action;
    public string Target => Entry.Target;
    public bool Success => Entry.Success;
    public long DurationMs => Entry.DurationMs;
    public string? ErrorMessage => Entry.ErrorMessage;
}
