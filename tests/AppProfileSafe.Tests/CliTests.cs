/*
 * Drives the command-line front end end to end against real services, real files and real registry
 * keys, all rooted in a temp folder that is created for each test and deleted afterwards. The
 * constructor builds the runner, source files, three app definitions and a registry tree. The mode
 * tests call the runner's Execute methods through Execute and Capture, and the remaining tests
 * call Run directly. Each test then checks the exit code, the captured stdout and stderr, and the
 * single report of a given pattern in the report folder. Exit codes seen here are 0 ok, 1 usage, 2
 * preflight failure, 3 no licence, 6 failed items and 7 hash mismatch.
 */
using System.Text.Json;
using AppProfileSafe.CLI;
using AppProfileSafe.Core.Audit;
using AppProfileSafe.Core.DryRun;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Integrity;
using AppProfileSafe.Core.License;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Core.Startup;
using AppProfileSafe.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Xunit;

namespace AppProfileSafe.Tests;

/// <summary>The CLI redirects the process-wide console, so its tests run alone.</summary>
[CollectionDefinition(nameof(CliTests), DisableParallelization = true)]
public sealed class CliTestsCollection
{
}

/// <summary>
/// The CLI through a CliRunner built as Program builds it (ApplicationBootstrapper.Start on a
/// settings file with every folder under a temp dir, the registry stand-in's file too): the modes behind the licence check through
/// the internal Execute methods, the rest through Run.
/// </summary>
[Collection(nameof(CliTests))]
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, so every report pattern matches one file and Dispose can
    /// delete it all in one go.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aps-cli-").FullName;
    /// <summary>
    /// Field initializers run before the constructor body, so this reads the value from before the
    /// override below, and Dispose puts it back.
    /// </summary>
    private readonly string? _previousRegistryFile = Environment.GetEnvironmentVariable("APS_REGISTRY_FILE");
    private readonly AppStartupContext _context;
    private readonly CliRunner _runner;
    private readonly string _src;
    private readonly string _manifest;

    public CliTests()
    {
        // Set before the bootstrapper and the Registry calls below run. The Simulate test compares
        // this file's bytes before and after to show that nothing was written.
        Environment.SetEnvironmentVariable("APS_REGISTRY_FILE", Path.Combine(_dir, "registry.xml"));
        // Only the pipeline, SIEM, webhook and redaction configs come from the Config folder
        // copied beside the test binaries. The other paths are the relative names given in the
        // settings.
        string config = Path.Combine(AppContext.BaseDirectory, "Config");
        string settings = Path.Combine(_dir, "settings.xml");
        File.WriteAllText(settings, $"""
            <Settings xmlns="urn:appprofilesafe:settings:v1" SchemaVersion="1.1.0">
              <Paths>
                <LogFolder>Logs</LogFolder>
                <EventPipelineQueueFolder>Queue</EventPipelineQueueFolder>
                <AppDefinitionsFolder>Apps</AppDefinitionsFolder>
                <MappingsFolder>Mappings</MappingsFolder>
                <AuditFolder>Audit</AuditFolder>
                <ReportFolder>Reports</ReportFolder>
                <LicenseFilePath>License/License.json</LicenseFilePath>
                <EventPipelineConfigPath>{config}/eventpipeline.xml</EventPipelineConfigPath>
                <SiemConfigPath>{config}/siem.xml</SiemConfigPath>
                <WebhookConfigPath>{config}/webhook.xml</WebhookConfigPath>
                <RedactionConfigPath>{config}/redaction.xml</RedactionConfigPath>
              </Paths>
            </Settings>
            """);
        // The service factory only builds the collection. The argument dictionary is empty and
        // case-insensitive.
        _context = ApplicationBootstrapper.Start(
            settings, services => services.BuildServiceProvider(), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);
        IServiceProvider s = _context.Services;
        // GetService returns null when no network share service is registered, while every other
        // dependency must be present or resolution throws.
        _runner = new CliRunner(
            _context.Logger,
            _context.Config,
            s.GetRequiredService<ILicenseValidator>(),
            s.GetRequiredService<IExportService>(),
            s.GetRequiredService<IImportService>(),
            s.GetRequiredService<IMappingService>(),
            s.GetRequiredService<IAppPaths>(),
            s.GetRequiredService<IBackupVerifier>(),
            s.GetRequiredService<IDryRunService>(),
            s.GetRequiredService<IAuditLogService>(),
            s.GetService<INetworkShareService>(),
            _context.PipelineConfig,
            s.GetRequiredService<IEventDispatcher>());

        // Two sources: a folder holding a.txt for AppA, and a single b.txt for AppB, which AppR
        // also lists.
        _src = Path.Combine(_dir, "src");
        Directory.CreateDirectory(Path.Combine(_src, "folder"));
        File.WriteAllText(Path.Combine(_src, "folder", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_src, "b.txt"), "beta");
        WriteDefinition("AppA", $"<Folder>{_src}/folder</Folder>");
        WriteDefinition("AppB", $"<File>{_src}/b.txt</File>");
        // App holds a DWORD, a string and a subkey value. AppR also names a key and a value that
        // do not exist, so exporting it yields failed items and exit code 6.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ApsCli\App"))
        {
            key.SetValue("Flags", 1, RegistryValueKind.DWord);
            key.SetValue("Name", "same", RegistryValueKind.String);
            using RegistryKey sub = key.CreateSubKey("Sub");
            sub.SetValue("Inner", 7, RegistryValueKind.DWord);
        }
        WriteDefinition("AppR", $"<File>{_src}/b.txt</File>",
            @"<Registry><RegKey>HKCU\Software\ApsCli\App</RegKey><RegKey>HKCU\Software\ApsCli\Missing</RegKey><RegValue>HKCU\Software\ApsCli\App\Gone</RegValue></Registry>");
        // Only the manifest path is fixed. The copies land under the Backup folder beside it,
        // where the Verify test searches for them recursively.
        _manifest = Path.Combine(_dir, "Backup", "Backup1.xml");
    }

    /// <summary>
    /// The services are disposed before the folder they write logs, audits and reports into is
    /// deleted.
    /// </summary>
    public void Dispose()
    {
        (_context.Services as IDisposable)?.Dispose();
        Environment.SetEnvironmentVariable("APS_REGISTRY_FILE", _previousRegistryFile);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// The registry fragment goes before Files. The name is inserted into the XML attribute
    /// unescaped, so callers pass plain names.
    /// </summary>
    private void WriteDefinition(string name, string files, string registry = "") => File.WriteAllText(
        Path.Combine(_context.Config.AppDefinitionsFolder, name + ".xml"),
        $"<AppDefinition xmlns=\"urn:appprofilesafe:app:v1\" EntryName=\"{name}\" SchemaVersion=\"1.0.0\">{registry}<Files>{files}</Files></AppDefinition>");

    /// <summary>
    /// Swaps both console streams so the CLI's output can be read. The finally block restores them
    /// even when run throws, which is also why this collection runs its tests one at a time.
    /// </summary>
    private static (int Code, string Out, string Err) Capture(Func<int> run)
    {
        TextWriter oldOut = Console.Out, oldErr = Console.Error;
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            return (run(), stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>
    /// Parses args as the CLI would and calls the chosen mode method on the shared runner. The
    /// mode's second parameter is always false here.
    /// </summary>
    private (int Code, string Out, string Err) Execute(Func<CliRunner, Func<CliOptions, bool, int>> mode, params string[] args)
        => Capture(() => mode(_runner)(CliArgumentParser.Parse(args), false));

    /// <summary>
    /// By default exports AppA and AppB into _manifest and keeps only the exit code.
    /// </summary>
    private int Export(string apps = "AppA,AppB")
        => Execute(r => r.ExecuteExport, "--export", "--manifestFile", _manifest, "--apps", apps).Code;

    /// <summary>
    /// Single throws on zero or several matches, so each test produces exactly one report per
    /// pattern.
    /// </summary>
    private string Report(string pattern) => Directory.EnumerateFiles(_context.Config.ReportFolder, pattern).Single();

    [Fact]
    public void Export_OfTwoApps_WritesManifestAndRunReport()
    {
        // Both apps' sources exist, so nothing fails and the code is 0.
        Assert.Equal(0, Export());

        Assert.True(File.Exists(_manifest));
        using JsonDocument report = JsonDocument.Parse(File.ReadAllText(Report("report_export_*.json")));
        Assert.True(report.RootElement.GetProperty("Success").GetBoolean());
        // Applications keeps the order given in --apps.
        Assert.Equal(new[] { "AppA", "AppB" }, report.RootElement.GetProperty("Applications").EnumerateArray().Select(a => a.GetString()));
        Assert.Contains(report.RootElement.GetProperty("Items").EnumerateArray(), i => i.GetProperty("Result").GetString() == "copied");
    }

    [Fact]
    public void Export_WithAFailingItem_Returns6AndListsIt()
    {
        // This file is never created, so the export copies b.txt but skips this one.
        string missing = Path.Combine(_src, "missing.txt");
        WriteDefinition("AppC", $"<File>{_src}/b.txt</File><File>{missing}</File>");

        (int code, _, string err) = Execute(r => r.ExecuteExport, "--export", "--manifestFile", _manifest, "--apps", "AppC");

        // A skipped item makes the whole export return 6 instead of 0, while the report still
        // lists the item.
        Assert.Equal(6, code);
        // Failed items go to stderr as app, type, path and result separated by " | ".
        Assert.Contains($"AppC | File | {missing} | skipped (not found)", err);
        Assert.Contains(missing, File.ReadAllText(Report("report_export_*.json")));
    }

    [Fact]
    public void Verify_PassesForTheBackup_AndReturns7AfterAByteChanges()
    {
        // Keys and values that do not exist are listed as failed items, not fatal.
        (int exported, _, string missing) = Execute(r => r.ExecuteExport, "--export", "--manifestFile", _manifest, "--apps", "AppA,AppR");
        // AppR names a missing key and a missing value, so the export returns 6 but still writes
        // the manifest that is verified below.
        Assert.Equal(6, exported);
        Assert.Contains(@"ApsCli\Missing | skipped (not found)", missing);
        Assert.Contains(@"App\Gone | skipped (not found)", missing);
        // Subkey values are exported under their full path, with "::" before the value name.
        using (JsonDocument report = JsonDocument.Parse(File.ReadAllText(Report("report_export_*.json"))))
            Assert.Contains(report.RootElement.GetProperty("Items").EnumerateArray(), i =>
                i.GetProperty("Source").GetString()!.EndsWith(@"App\Sub::Inner") && i.GetProperty("Result").GetString() == "exported");

        (int code, string passed, _) = Execute(r => r.ExecuteVerify, "--verify", "--manifestFile", _manifest);
        Assert.Equal(0, code);
        // AppA contributes the folder's file and AppR contributes b.txt and its registry XML,
        // which gives three entries.
        Assert.Contains("3 verified", passed); // registry XML and two files

        // Only AppR exported b.txt in this test, so there is exactly one copy under Backup.
        string copy = Directory.EnumerateFiles(Path.Combine(_dir, "Backup"), "b.txt", SearchOption.AllDirectories).Single();
        byte[] bytes = File.ReadAllBytes(copy);
        // Flipping the lowest bit of the first byte keeps the length but changes the hash.
        bytes[0] ^= 1;
        File.WriteAllBytes(copy, bytes);

        (code, _, string failed) = Execute(r => r.ExecuteVerify, "--verify", "--manifestFile", _manifest, "--apps", "AppR");
        Assert.Equal(7, code);
        Assert.Contains($"[HashMismatch] AppR / File: {copy}", failed);
        // Only b.txt was touched, so exactly one entry mismatches and the code is 7.
        Assert.Contains("1 mismatched", failed);
    }

    [Fact]
    public void Import_WithNoRestorePoint_RestoresIntoMappedPaths()
    {
        // The default export covers AppA and AppB, so both sources are in the backup.
        Export();
        string dst = Path.Combine(_dir, "dst");
        string mappingFile = Path.Combine(_dir, "move.xml");
        var writer = new MappingService(_context.Services.GetRequiredService<IAppPaths>());
        // Replaces the source root prefix with dst, so both folder/a.txt and b.txt move under dst.
        writer.FileMappings.Add(new MappingRule { Pattern = _src, Replacement = dst });
        writer.SaveMappings(mappingFile);

        (int code, _, string err) = Execute(r => r.ExecuteImport,
            "--import", "--manifestFile", _manifest, "--apps", "all", "--mappingFile", mappingFile, "--noRestorePoint");

        // stderr is the failure message, so a non-zero code shows why.
        Assert.True(code == 0, err);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(dst, "folder", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(dst, "b.txt")));
        // Report is called only to assert that exactly one import report exists.
        Report("report_import_*.json");
    }

    [Fact]
    public void Simulate_WritesTheDryRunCsv_AndChangesNothing()
    {
        // Flags is 1 at export time.
        Export("AppR");
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ApsCli\App", writable: true)!)
            key.SetValue("Flags", 5, RegistryValueKind.DWord);
        File.Delete(Path.Combine(_src, "b.txt"));
        byte[] registryBefore = File.ReadAllBytes(Path.Combine(_dir, "registry.xml"));

        (int code, _, string err) = Execute(r => r.ExecuteImport, "--import", "--simulate", "--manifestFile", _manifest, "--apps", "AppR");

        // A simulated import returns 0 yet must not restore the file or touch the registry file.
        Assert.True(code == 0, err);
        Assert.False(File.Exists(Path.Combine(_src, "b.txt")));
        Assert.Equal(registryBefore, File.ReadAllBytes(Path.Combine(_dir, "registry.xml")));
        // The dry-run CSV goes to the report folder, one row per item, which the row lookups below
        // rely on.
        string[] csv = File.ReadAllLines(Report("DryRun_*.csv"));
        Assert.Contains("Changed", csv.Single(l => l.Contains("App::Flags")));
        Assert.Contains("Unchanged", csv.Single(l => l.Contains("App::Name")));
        Assert.Contains("Created", csv.Single(l => l.Contains("b.txt")));
    }

    [Fact]
    public void ComplianceReport_IsWrittenForAPeriod()
    {
        Export();
        // The range is today in UTC for both ends, so the audit entries of the export just run
        // fall inside it.
        string today = DateTime.UtcNow.ToString("yyyy-MM-dd");

        Assert.Equal(0, Execute(r => r.ExecuteComplianceReport, "--generateComplianceReport", "--reportFrom", today, "--reportTo", today).Code);

        string html = File.ReadAllText(Report("ComplianceReport_*.html"));
        // The export's audit events appear in the HTML, and their integrity check passes.
        Assert.Contains("ExportCompleted", html);
        Assert.Contains("PASSED", html);
        Assert.Contains("entries passed integrity verification.", html);
    }

    [Fact]
    public void Preflight_Standalone_Returns2WhenTheManifestPathIsMissing()
    {
        (int code, string summary, _) = Execute(r => r.ExecutePreflight, "--preflight", "--apps", "NoSuchApp,AppA");
        Assert.Equal(2, code);
        Assert.Contains("Preflight (Export): Failed", summary);
        Assert.Contains("[FAIL] DEF_EXISTS:NoSuchApp", summary);
        Assert.Equal("Error", Severity("preflight_export_*.json", "EXPORT_TARGET"));
        Assert.Equal("Error", Severity("preflight_export_*.json", "DEF_EXISTS:NoSuchApp"));
        // A definition that exists is still checked against its schema and passes.
        Assert.Equal("Pass", Severity("preflight_export_*.json", "DEF_SCHEMA:AppA"));

        // No export ran first, so the manifest does not exist and the import preflight also
        // returns 2.
        Assert.Equal(2, Execute(r => r.ExecutePreflight, "--preflight", "--import", "--apps", "AppA", "--manifestFile", _manifest).Code);
        Assert.Equal("Error", Severity("preflight_import_*.json", "MANIFEST_EXISTS"));

        // Reads the named check's severity from the single JSON report matching the pattern.
        // Single throws if the check ID is absent or repeated.
        string Severity(string report, string checkId)
        {
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(Report(report)));
            return json.RootElement.GetProperty("Checks").EnumerateArray()
                .Single(c => c.GetProperty("CheckId").GetString() == checkId).GetProperty("Severity").GetString()!;
        }
    }

    [Fact]
    public void Run_WithoutArguments_PrintsHelpAndReturns1()
    {
        (int code, string output, _) = Capture(() => _runner.Run([]));

        // With no arguments, Run prints the usage text to stdout and returns 1.
        Assert.Equal(1, code);
        Assert.Contains("--manifestFile", output);
    }

    [Fact]
    public void Run_Version_Returns0()
    {
        (int code, string output, _) = Capture(() => _runner.Run(["--version"]));

        Assert.Equal(0, code);
        // Version output starts with the tool name followed by a space.
        Assert.StartsWith("AppProfileSafe.CLI ", output);
    }

    [Fact]
    public void Run_RemovedParameter_Returns1WithItsMigrationMessage()
    {
        (int code, _, string err) = Capture(() => _runner.Run(["--import", "--blackListFile", "list.txt"]));

        Assert.Equal(1, code);
        // A removed option is rejected with exit code 1 and a migration note on stderr.
        Assert.Contains("--blackListFile was removed in 1.9.0", err);
    }

    [Fact]
    public void Run_UncPassword_NeverAppearsUnmasked()
    {
        (int code, string output, string err) = Capture(() =>
            _runner.Run(["--verify", "--manifestFile", Path.Combine(_dir, "m.xml"), "--unc-password=s3cret-Value", "--Unc-Password:s3cret-Value"]));

        Assert.Equal(1, code);
        Assert.Contains("--unc-password requires --unc-user", err);
        string log;
        // FileShare.ReadWrite lets the read succeed while the log file may still be open for
        // writing.
        using (var stream = new FileStream(Path.Combine(_context.Config.LogFolder, "app.csv"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            log = new StreamReader(stream).ReadToEnd();
        // The log shows the masked form, and the raw value appears in none of stdout, stderr and
        // the log.
        Assert.Contains("***", log);
        Assert.DoesNotContain("s3cret-Value", output + err + log);
    }

    [Fact]
    public void Run_AMode_Returns3WithoutALicence()
    {
        (int code, _, string err) = Capture(() => _runner.Run(["--generateComplianceReport"]));

        // Run checks the licence before dispatching any mode, and no licence file exists under the
        // temp folder, so it returns 3.
        Assert.Equal(3, code);
        Assert.Contains("CLI requires an Enterprise license.", err);
    }

    [Fact]
    public void Parse_AcceptsEveryOptionForm_AndKeepsUnknownNames()
    {
        // Mode names match in any case, values may be joined with "=" or ":", list items are
        // trimmed, and -h becomes --help.
        CliOptions joined = CliArgumentParser.Parse(["--EXPORT", @"--manifestFile=C:\b\m.xml", "--apps:a, b", "--unknown=x", "-h"]);
        Assert.Equal(CliMode.Export, joined.Mode);
        Assert.Equal(@"C:\b\m.xml", joined.ManifestFile);
        Assert.Equal(new[] { "a", "b" }, joined.Apps);
        Assert.True(joined.ShowHelp);
        // ProvidedParameters holds the normalized names, including an unknown one, in the order
        // given.
        Assert.Equal(new[] { "--export", "--manifestFile", "--apps", "--unknown", "--help" }, joined.ProvidedParameters);

        // "All" in any case sets AppsAllRequested and leaves Apps empty. --mappingFile followed by
        // another option gets null instead of taking that option as its value.
        CliOptions all = CliArgumentParser.Parse(["--import", "--apps", "All", "--mappingFile", "--noRestorePoint"]);
        Assert.True(all.AppsAllRequested);
        Assert.Empty(all.Apps!);
        Assert.Null(all.MappingFile);
        Assert.True(all.NoRestorePoint);
    }

    [Theory]
    [InlineData("Failed (access denied)", true)]
    [InlineData("error (HashMismatch)", true)]
    [InlineData("skipped (copy error)", true)]
    [InlineData("skipped (integrity mismatch)", true)]
    [InlineData("Skipped", false)]
    [InlineData("Skipped (reparse point)", false)]
    [InlineData("skipped (no hash)", false)]
    [InlineData("simulated (with ACL)", false)]
    [InlineData("Changed", false)]
    public void FailureCollector_CountsOnlyFailedResults(string result, bool failed)
    {
        // Only the result string decides. Text starting with Failed or error counts, and so do the
        // skipped results for copy errors and integrity mismatches.
        var collector = new CliFailureCollector(CliMode.Import, new ConsoleProgressReporter(true));
        collector.ReportDetailedProgressEx("App", "File", "/t", null, null, result);
        Assert.Equal(failed ? 1 : 0, collector.FailureCount);
    }

    [Fact]
    public void ProgressReporter_RegistryLine_NamesTheAppAndThePath()
    {
        var output = new StringWriter();
        // With false and an explicit writer, each registry operation is written as one
        // pipe-separated line: kind, app, path and outcome.
        new ConsoleProgressReporter(false, output).ReportRegistryOperation("App", @"HKCU\Software\X", true);
        Assert.Equal(@"Registry|App|HKCU\Software\X|Success", output.ToString().TrimEnd());
    }
}
