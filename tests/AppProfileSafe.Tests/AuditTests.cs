using System.Globalization;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using Xunit;

namespace AppProfileSafe.Tests;

public sealed class AuditTests : IDisposable
{
    /// <summary>
    /// Each test gets a new instance and so its own temp folder, which Dispose deletes with
    /// everything written below it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aps-audit-").FullName;
    private readonly AuditQuietLogger _logger = new();

    private string AuditFolder => Path.Combine(_dir, "Audit");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void WrittenTrail_PassesStartupCheck_AndReadsBackInOrder()
    {
        // The startup check reads the machine store, so the trail is written under the same store.
        Write(new MachineSecretStore(_logger), (AuditAction.ExportStarted, "App1, App2"), (AuditAction.ExportCompleted, "App1, App2"));

        var config = new LayeredConfigService(new(), new() { ["Audit.AuditFolder"] = AuditFolder });
        Assert.True(StartupAuditIntegrityCheck.Run(_logger, config, null, "Test", "CLI"));
        // The trail file is named by the UTC year and month of writing, so this expects the
        // current month's file.
        Assert.True(File.Exists(Path.Combine(AuditFolder, $"audit_{DateTime.UtcNow:yyyy-MM}.csv")));

        var entries = new AuditReportService(_logger, AuditFolder).ReadAllEntries();
        Assert.Equal(new long[] { 1, 2 }, entries.Select(e => e.SequenceNumber));
        Assert.All(entries, e => Assert.Equal("App1, App2", e.Target));
        // The chain starts with no previous hash, and each later entry carries the hash of the one
        // before it.
        Assert.Null(entries[0].PreviousHash);
        Assert.Equal(entries[0].EntryHash, entries[1].PreviousHash);
        Assert.Equal(InterfaceType.CLI, entries[1].Interface);
    }

    [Theory]
    [InlineData("edit")]
    [InlineData("delete")]
    [InlineData("swap")]
    public void TamperedTrail_YieldsViolationAndFailedCheck(string tampering)
    {
        Write(Store(), (AuditAction.ExportStarted, "A"), (AuditAction.ExportCompleted, "B"),
            (AuditAction.ImportStarted, "C"), (AuditAction.ImportCompleted, "D"));
        // The untouched trail is checked first, so the later failure can come only from the
        // tampering.
        Assert.True(Verify(Store()).IsValid);

        // Index 2 must hold entry B. That needs one line per entry, even though Write gives every
        // entry two-line details.
        string file = Directory.GetFiles(AuditFolder, "audit_*.csv").Single();
        var lines = File.ReadAllLines(file).ToList();
        switch (tampering)
        {
            case "edit": lines[2] = lines[2].Replace(",B,", ",X,"); break;
            case "delete": lines.RemoveAt(2); break;
            // Swapping exchanges entries B and C, so every hash is intact but the order is not.
            default: (lines[2], lines[3]) = (lines[3], lines[2]); break;
        }
        File.WriteAllLines(file, lines);

        var report = Verify(Store());
        Assert.False(report.IsValid);
        Assert.NotEmpty(report.Violations);
        var config = new LayeredConfigService(new(), new() { ["Audit.AuditFolder"] = AuditFolder });
        Assert.False(StartupAuditIntegrityCheck.Run(_logger, config, null, "Test", "CLI"));
    }

    [Fact]
    public void KeyedTrail_VerifiesOnlyWithTheKey_AndVerifierCreatesNoKey()
    {
        var keyed = Store("Keyed");
        // The key is created before writing, so the entries are keyed from the first one.
        Assert.NotNull(AuditHashCalculator.ResolveOrCreateKey(keyed, _logger));
        Write(keyed, (AuditAction.ExportStarted, "A"), (AuditAction.ExportCompleted, "A"));

        Assert.True(Verify(keyed).IsValid);
        var unkeyed = Verify(Store("Empty"));
        Assert.False(unkeyed.IsValid);
        // Without the key both entries fail to verify, giving one violation per entry.
        Assert.Equal(2, unkeyed.Violations.Count);
        // Verifying with a store that has no key must not create that store's folder.
        Assert.False(Directory.Exists(Path.Combine(_dir, "Empty")));
    }

    [Fact]
    public void ProvisionAuditKey_ReturnsTheSameKeyTwice_AndNullWhenItCannotBeStored()
    {
        byte[]? first = AuditHashCalculator.ResolveOrCreateKey(Store(), _logger);
        byte[]? second = AuditHashCalculator.ResolveOrCreateKey(Store(), _logger);
        Assert.Equal(32, first!.Length);
        Assert.Equal(first, second);

        string blocker = Path.Combine(_dir, "file");
        File.WriteAllText(blocker, "x");
        // A file sits where the store's parent folder should be. The key cannot be saved, and the
        // call returns null instead of throwing.
        Assert.Null(AuditHashCalculator.ResolveOrCreateKey(new MachineSecretStore(_logger, Path.Combine(blocker, "Secrets")), _logger));
    }

    [Fact]
    public void TrailContinuedAfterArchive_IsNoBreak_ButAMissingFileIs()
    {
        var store = Store();
        var service = Write(store, (AuditAction.ExportStarted, "A"), (AuditAction.ExportCompleted, "A")).Service;
        // Renaming the file to an old month makes the next entry continue the chain in a new
        // current-month file.
        string old = Path.Combine(AuditFolder, "audit_2000-01.csv");
        File.Move(Directory.GetFiles(AuditFolder, "audit_*.csv").Single(), old);
        File.SetLastWriteTimeUtc(old, new DateTime(2000, 1, 31, 0, 0, 0, DateTimeKind.Utc));
        service.LogAudit(AuditAction.ImportStarted, "B", true);

        string aside = Path.Combine(_dir, "aside.csv");
        File.Move(old, aside);
        // With the older file moved away, the remaining trail starts mid-chain and must fail
        // verification.
        Assert.False(Verify(store).IsValid);
        File.Move(aside, old);
        // The write time is set again so retention sees the file as older than 30 days after the
        // moves.
        File.SetLastWriteTimeUtc(old, new DateTime(2000, 1, 31, 0, 0, 0, DateTimeKind.Utc));

        var policy = new RetentionPolicy { RetentionDays = 30, ArchivePath = Path.Combine(_dir, "Archive") };
        var result = new AuditRetentionService(_logger, AuditFolder, service).ApplyRetentionPolicy(policy);
        Assert.Equal(new[] { "audit_2000-01.csv" }, result.ArchivedFiles);

        // Once the old file is archived, the chain that continues after it must not count as a
        // break.
        var report = Verify(store);
        Assert.True(report.IsValid, report.Message);
        Assert.Equal(2, report.TotalEntries);
    }

    [Fact]
    public void Query_ReturnsWrittenEntriesFilteredByDateRangeAndAction()
    {
        var written = Write(Store(), (AuditAction.ExportStarted, "A"), (AuditAction.ExportCompleted, "B"),
            (AuditAction.ExportStarted, "C"), (AuditAction.ExportStarted, "D")).Entries;
        var reports = new AuditReportService(_logger, AuditFolder);

        // Both ends of the range are inclusive, so B and C are both returned.
        var inRange = reports.Query(written[1].TimestampUtc, written[2].TimestampUtc);
        Assert.Equal(new[] { "B", "C" }, inRange.Select(e => e.Target));

        // A null end leaves the range open, and the action filter drops B, an ExportCompleted
        // entry.
        var started = reports.Query(written[1].TimestampUtc, null, action: AuditAction.ExportStarted);
        Assert.Equal(new[] { "C", "D" }, started.Select(e => e.Target));
        // Only the one ExportCompleted entry counts as an export; started entries do not.
        Assert.Equal(1, reports.GetSummary().ExportCount);

        // A timestamp carrying a zone designator is read as the UTC time it names.
        string file = Directory.GetFiles(AuditFolder, "audit_*.csv").Single();
        // Seven fraction digits match the written form, so the replacement finds the exact stamp.
        string stamp = written[0].TimestampUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
        File.WriteAllText(file, File.ReadAllText(file).Replace(stamp, stamp + "Z"));
        var first = reports.ReadAllEntries()[0];
        Assert.Equal(DateTimeKind.Utc, first.TimestampUtc.Kind);
        Assert.Equal(written[0].TimestampUtc, first.TimestampUtc);
    }

    [Fact]
    public void Retention_DeletesTheLogsDiffCsv_ButNothingOutsideTheAuditFolder()
    {
        var service = Write(Store(), (AuditAction.ImportCompleted, "A")).Service;
        service.LogAudit(AuditAction.ImportCompleted, "B", true, details: "Imported 1 applications | DiffCSV=diff.csv");
        // This path climbs out of the audit folder, so retention must leave its target alone.
        service.LogAudit(AuditAction.ImportCompleted, "C", true, details: "Imported 1 applications | DiffCSV=../outside.csv");
        File.WriteAllText(Path.Combine(AuditFolder, "diff.csv"), "x");
        File.WriteAllText(Path.Combine(_dir, "outside.csv"), "x");
        string log = Directory.GetFiles(AuditFolder, "audit_*.csv").Single();
        // Backdating the single log makes all three entries older than the 30-day limit.
        File.SetLastWriteTimeUtc(log, new DateTime(2000, 1, 31, 0, 0, 0, DateTimeKind.Utc));

        var policy = new RetentionPolicy { RetentionDays = 30, ArchiveBeforeDelete = false, DeleteOldLogs = true };
        var result = new AuditRetentionService(_logger, AuditFolder).ApplyRetentionPolicy(policy);

        Assert.Equal(new[] { Path.GetFileName(log) }, result.DeletedFiles);
        Assert.False(File.Exists(Path.Combine(AuditFolder, "diff.csv")));
        Assert.True(File.Exists(Path.Combine(_dir, "outside.csv")));
    }

    [Fact]
    public void LogAudit_DispatchesAuditEventWithMappedSeverity()
    {
        var dispatcher = new RecordingDispatcher();
        var service = new AuditLogService(_logger, AuditFolder, dispatcher, Store());

        service.LogAudit(AuditAction.ExportFailed, "App1", false, errorMessage: "disk full");

        var evt = Assert.Single(dispatcher.Events);
        Assert.Equal("AuditEntry", evt.PayloadType);
        // A failed export maps to Error severity.
        Assert.Equal(EventSeverity.Error, evt.Severity);
        Assert.Equal(nameof(AuditAction.ExportFailed), evt.Action);
        var payload = Assert.IsType<AuditEventPayload>(evt.Payload);
        Assert.Equal("App1", payload.Target);
        Assert.Equal("disk full", payload.ErrorMessage);
    }

    [Fact]
    public void LogAudit_NeverThrows_WhenTheAuditFolderCannotBeWritten()
    {
        string blocker = Path.Combine(_dir, "not-a-folder");
        File.WriteAllText(blocker, "x");
        // The audit folder path is a file, so every write fails. LogAudit must log the error,
        // raise no event, and not throw.
        var service = new AuditLogService(_logger, blocker, null, Store());
        bool raised = false;
        service.AuditEntryWritten += _ => raised = true;

        service.LogAudit(AuditAction.ExportStarted, "App1", true);

        Assert.False(raised);
        Assert.Contains(_logger.Errors, e => e.Contains("could not be written"));
    }

    private MachineSecretStore Store(string name = "Secrets") => new(_logger, Path.Combine(_dir, name));

    private AuditIntegrityReport Verify(MachineSecretStore store) =>
        new AuditIntegrityService(_logger, AuditFolder, store).VerifyIntegrity();

    private (AuditLogService Service, List<AuditEntry> Entries) Write(MachineSecretStore store, params (AuditAction Action, string Target)[] items)
    {
        var service = new AuditLogService(_logger, AuditFolder, null, store);
        var written = new List<AuditEntry>();
        service.AuditEntryWritten += written.Add;
        foreach (var (action, target) in items)
        {
            // Line breaks in details are written on every entry, so each check also covers
            // multi-line text.
            service.LogAudit(action, target, true, details: "line one\nline two");
        }

        // Each successful LogAudit raises AuditEntryWritten exactly once.
        Assert.Equal(items.Length, written.Count);
        return (service, written);
    }

    private sealed class RecordingDispatcher : IEventDispatcher
    {
        public List<ProfileSafeEvent> Events { get; } = new();
        public bool HasActiveSinks => true;
        public void Dispatch(ProfileSafeEvent evt) => Events.Add(evt);
        public void FlushQueue() { }
    }
}

/// <summary>
/// Only errors are kept, so tests can assert on logged failures.
/// </summary>
internal sealed class AuditQuietLogger : ILogger
{
    public List<string> Errors { get; } = new();
    public void LogDebug(string component, string message) { }
    public void LogInfo(string component, string message) { }
    public void LogWarning(string component, string message) { }
    public void LogError(string component, string message) => Errors.Add(message);
}
