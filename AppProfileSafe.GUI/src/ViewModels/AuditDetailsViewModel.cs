/*
 * Turns one audit entry into a fixed, ordered list of label and value strings for a details view,
 * and keeps the title and the details text apart from that list. The local time comes from the row
 * wrapper's converted timestamp. Every other value is read from the wrapped entry. Optional values
 * that are null become empty strings, not placeholders.
 */
using System.Globalization;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>Every field of one audit entry, as label/value pairs, plus its details text.</summary>
public sealed class AuditDetailsViewModel
{
    public AuditDetailsViewModel(AuditEntryViewModel entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        var e = entry.Entry;
        // The title is built from the sequence number, so sequence 42 gives "Audit entry #42".
        Title = $"Audit entry #{e.SequenceNumber}";
        Details = e.Details;
        Fields =
        [
            new("Time (local)", entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture)),
            new("Time (UTC)", e.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            new("Sequence", e.SequenceNumber.ToString(CultureInfo.InvariantCulture)),
            new("User", e.UserId),
            new("User SID", e.UserSid),
            new("Authentication", e.AuthMethod.ToString()),
            new("Machine", e.MachineName),
            new("OS version", e.OsVersion),
            new("App version", e.ApplicationVersion ?? string.Empty),
            new("Interface", e.Interface.ToString()),
            new("Action", e.Action.ToString()),
            new("Target", e.Target),
            new("Success", e.Success ? "Yes" : "No"),
            new("Duration (ms)", e.DurationMs.ToString(CultureInfo.InvariantCulture)),
            new("Folders", Count(e.FolderCount)),
            new("Files", Count(e.FileCount)),
            new("Registry keys", Count(e.RegistryKeyCount)),
            new("Registry values", Count(e.RegistryValueCount)),
            new("Data size (bytes)", Count(e.DataSize)),
            new("Error", e.ErrorMessage ?? string.Empty),
            new("Operation ID", e.OperationId ?? string.Empty),
            new("Entry hash", e.EntryHash),
            new("Previous hash", e.PreviousHash ?? string.Empty),
        ];
    }

    public string Title { get; }

    public IReadOnlyList<KeyValuePair<string, string>> Fields { get; }

    public string Details { get; }

    /// <summary>
    /// A null count gives an empty cell rather than "0". A value of 1536 gives "1536", with no
    /// group separators.
    /// </summary>
    private static string Count(long? value) => value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
}
