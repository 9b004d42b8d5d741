/*
 * Runs export and import through the dependency-injected services without the CLI. The constructor
 * writes minimal settings, builds the provider with AddAllServices plus AddCoreServices, creates
 * source files, and creates registry keys that cover every value kind. It then saves one
 * definition, TestApp, covering a key, a standalone value, a folder and a file. Most tests call
 * Export first, then import the resulting manifest with a mapping loaded into the container's
 * IMappingService. They check the Recorder's results and the restored files or keys. Dispose
 * removes both registry trees, restores APS_REGISTRY_FILE and deletes the temp folder.
 */
using System.Xml.Linq;
using AppProfileSafe.Core.Definition;
using AppProfileSafe.Core.Mapping;
using AppProfileSafe.Core.Models;
using AppProfileSafe.Core.Services;
using AppProfileSafe.Core.Utils;
using AppProfileSafe.Shared.DependencyInjection;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Xunit;

namespace AppProfileSafe.Tests;

/// <summary>
/// Export and import through the services as AddCoreServices joins them, with
/// the registry stand-in keeping its keys in this test's temp folder.
/// </summary>
public sealed class ExportImportTests : IDisposable
{
    /// <summary>
    /// The definition's entry name, used both to save it and to export it.
    /// </summary>
    private const string App = "TestApp";

    /// <summary>
    /// The temp folder holds settings, registry file, sources, backup, mappings, audits and restore
    /// targets.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aps-export-").FullName;
    /// <summary>
    /// Read before the constructor changes it, so Dispose can restore the outer value.
    /// </summary>
    private readonly string? _previousRegistryFile = Environment.GetEnvironmentVariable("APS_REGISTRY_FILE");
    private readonly ServiceProvider _services;
    private readonly string _src;
    private readonly string _manifest;

    public ExportImportTests()
    {
        Environment.SetEnvironmentVariable("APS_REGISTRY_FILE", Path.Combine(_dir, "registry.xml"));
        string settings = Path.Combine(_dir, "settings.xml");
        File.WriteAllText(settings, """
            <Settings xmlns="urn:appprofilesafe:settings:v1" SchemaVersion="1.1.0">
              <Paths>
                <LogFolder>Logs</LogFolder>
                <AppDefinitionsFolder>Apps</AppDefinitionsFolder>
                <MappingsFolder>Mappings</MappingsFolder>
                <AuditFolder>Audit</AuditFolder>
                <ReportFolder>Reports</ReportFolder>
                <LicenseFilePath>License/License.json</LicenseFilePath>
              </Paths>
            </Settings>
            """);
        // The settings give no event pipeline, SIEM or webhook paths, unlike the CLI tests.
        _services = new ServiceCollection()
            .AddAllServices(settings, new Dictionary<string, string>(), registerCoreServices: s => s.AddCoreServices())
            .BuildServiceProvider();
        // The definitions folder is created before SaveDefinition writes into it.
        Directory.CreateDirectory(Path.Combine(_dir, "Apps"));

        _src = Path.Combine(_dir, "src");
        Directory.CreateDirectory(Path.Combine(_src, "folder", "sub"));
        File.WriteAllText(Path.Combine(_src, "folder", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_src, "folder", "sub", "b.txt"), "beta");
        File.WriteAllText(Path.Combine(_src, "single.txt"), "single");
        _manifest = Path.Combine(_dir, "Backup", "Backup1.xml");

        // Covers edge cases for the round trip: the unnamed default value, a CRLF string, an
        // unexpanded variable, a multi-string, a DWORD of -1, a QWORD minimum and bytes up to 255.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ApsTest\App"))
        {
            key.SetValue("", "default", RegistryValueKind.String);
            key.SetValue("Text", "a\r\nb", RegistryValueKind.String);
            key.SetValue("Expand", "%APS_UNSET%\\x", RegistryValueKind.ExpandString);
            key.SetValue("Lines", new[] { "one", "two" }, RegistryValueKind.MultiString);
            key.SetValue("Flags", -1, RegistryValueKind.DWord);
            key.SetValue("Big", long.MinValue, RegistryValueKind.QWord);
            key.SetValue("Blob", new byte[] { 1, 2, 255 }, RegistryValueKind.Binary);
        }
        // The subkey checks that exporting a key includes its subkeys.
        using (RegistryKey sub = Registry.CurrentUser.CreateSubKey(@"Software\ApsTest\App\Sub"))
            sub.SetValue("Inner", 7, RegistryValueKind.DWord);
        // Other is reached only through the standalone value path, never as a whole key.
        using (RegistryKey other = Registry.CurrentUser.CreateSubKey(@"Software\ApsTest\Other"))
            other.SetValue("Solo", "solo", RegistryValueKind.String);

        // Saved through DefinitionService, which validates it against the App schema.
        Get<IDefinitionService>().SaveDefinition(new AppDefinition
        {
            EntryName = App,
            RegistryKeyPaths = { @"HKCU\Software\ApsTest\App" },
            RegistryValuePaths = { @"HKCU\Software\ApsTest\Other\Solo" },
            FolderPaths = { Path.Combine(_src, "folder") },
            FilePaths = { Path.Combine(_src, "single.txt") },
        });
    }

    public void Dispose()
    {
        _services.Dispose();
        // Both the source tree and the tree that mapped imports write to are removed, whether or
        // not a test created them.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\ApsTest", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\ApsRestored", throwOnMissingSubKey: false);
        Environment.SetEnvironmentVariable("APS_REGISTRY_FILE", _previousRegistryFile);
        Directory.Delete(_dir, recursive: true);
    }

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Fails the test unless the export succeeds and every registry item is exported.
    /// </summary>
    private void Export()
    {
        var exporter = Get<IExportService>();
        Assert.True(exporter.ExportApplications([App], _manifest, new Recorder()));
        Assert.Empty(exporter.FailedRegistryExports);
    }

    [Fact]
    public void Export_OfMissingDefinition_FailsWithoutManifestAndIsAudited()
    {
        // A missing definition makes the export return false without writing a manifest.
        Assert.False(Get<IExportService>().ExportApplications(["NoSuchApp"], _manifest, new Recorder()));

        Assert.False(File.Exists(_manifest));
        // Both the start and the failure are still written to the audit CSV.
        string audit = File.ReadAllText(Directory.EnumerateFiles(Path.Combine(_dir, "Audit"), "audit_*.csv").Single());
        Assert.Contains("ExportStarted", audit);
        Assert.Contains("ExportFailed", audit);
    }

    [Fact]
    public void Import_WithMappingFile_RestoresFilesAndRegistryValuesAtMappedPaths()
    {
        Export();
        string dst = Path.Combine(_dir, "dst");
        string mappingFile = Path.Combine(_dir, "Mappings", "move.xml");
        // Saved through MappingService, which validates it against the Mappings schema.
        var writer = new MappingService(Get<IAppPaths>());
        // The first rule moves the tree to ApsRestored. The disabled second rule would rename it
        // to ApsWrong, so the OpenSubKey calls below would find nothing if it applied.
        writer.RegistryMappings.Add(new MappingRule { Pattern = @"Software\ApsTest", Replacement = @"Software\ApsRestored" });
        writer.RegistryMappings.Add(new MappingRule { Pattern = "ApsRestored", Replacement = "ApsWrong", Enabled = false });
        writer.FileMappings.Add(new MappingRule { Pattern = _src, Replacement = dst });
        writer.SaveMappings(mappingFile);
        // The schema's boolean form "0" switches a rule off as "false" does.
        File.WriteAllText(mappingFile, File.ReadAllText(mappingFile).Replace("Enabled=\"false\"", "Enabled=\"0\""));

        var mapping = Get<IMappingService>();
        // The rules are loaded into the container's mapping service, the instance the import
        // receives.
        mapping.LoadMappings(mappingFile);
        Assert.True(mapping.MappingsLoaded);
        var progress = new Recorder();
        Get<IImportService>().ImportApplications(new ImportOptions
        {
            ManifestFilePath = _manifest,
            MappingService = mapping,
            ProgressCallback = progress,
        });

        // Failure results start with "Failed" or "error", so none may appear.
        Assert.DoesNotContain(progress.Items, i => i.Result.StartsWith("Failed") || i.Result.StartsWith("error"));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(dst, "folder", "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(dst, "folder", "sub", "b.txt")));
        Assert.Equal("single", File.ReadAllText(Path.Combine(dst, "single.txt")));

        using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ApsRestored\App")!;
        Assert.Equal("default", key.GetValue(""));
        Assert.Equal("a\r\nb", key.GetValue("Text"));
        Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Expand"));
        // DoNotExpandEnvironmentNames returns the stored text, which shows the variable was
        // written unexpanded and kept its ExpandString kind.
        Assert.Equal("%APS_UNSET%\\x", key.GetValue("Expand", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
        Assert.Equal(new[] { "one", "two" }, key.GetValue("Lines"));
        // -1 and the QWORD minimum must come back as the same signed values.
        Assert.Equal(-1, key.GetValue("Flags"));
        Assert.Equal(long.MinValue, key.GetValue("Big"));
        Assert.Equal(new byte[] { 1, 2, 255 }, key.GetValue("Blob"));
        using RegistryKey sub = Registry.CurrentUser.OpenSubKey(@"Software\ApsRestored\App\Sub")!;
        Assert.Equal(7, sub.GetValue("Inner"));
        using RegistryKey other = Registry.CurrentUser.OpenSubKey(@"Software\ApsRestored\Other")!;
        // The standalone value follows the same registry mapping into ApsRestored.
        Assert.Equal("solo", other.GetValue("Solo"));
    }

    [Fact]
    public void Import_RefusesAHiveChangeForAValue_AndATargetBelowALinkedFolder()
    {
        Export();
        string elsewhere = Directory.CreateDirectory(Path.Combine(_dir, "elsewhere")).FullName;
        string link = Path.Combine(_dir, "link");
        // The new file target lies below this link, so writing there would land in the elsewhere
        // folder.
        Directory.CreateSymbolicLink(link, elsewhere);
        var mapping = LoadMapping("cross.xml", writer =>
        {
            // Uses full hive names and maps a value from HKEY_CURRENT_USER to HKEY_LOCAL_MACHINE.
            // The import refuses that hive change.
            writer.RegistryMappings.Add(new MappingRule { Pattern = @"HKEY_CURRENT_USER\Software\ApsTest\Other", Replacement = @"HKEY_LOCAL_MACHINE\Software\ApsTest\Other" });
            writer.FileMappings.Add(new MappingRule { Pattern = _src, Replacement = Path.Combine(link, "new") });
        });

        var progress = new Recorder();
        Get<IImportService>().ImportApplications(new ImportOptions { ManifestFilePath = _manifest, MappingService = mapping, ProgressCallback = progress });

        // The value is reported as failed, and nothing is created under the local machine hive.
        Assert.Contains(progress.Items, i => i.Type == "Value" && i.Result == "Failed (hive change refused)");
        Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\ApsTest\Other"));
        Assert.Contains(progress.Items, i => i.Result == "Skipped (reparse point)");
        // Targets below the link are skipped, so the linked folder stays empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(elsewhere));
    }

    [Fact]
    public void Import_OfAFileWhoseFolderCannotBeCreated_ReportsItFailed()
    {
        Export();
        string blocker = Path.Combine(_dir, "blocker");
        // A file where a folder is expected makes creating the mapped folder fail.
        File.WriteAllText(blocker, "x");
        var mapping = LoadMapping("blocked.xml", writer =>
            writer.FileMappings.Add(new MappingRule { Pattern = _src, Replacement = Path.Combine(blocker, "x") }));

        var progress = new Recorder();
        Get<IImportService>().ImportApplications(new ImportOptions { ManifestFilePath = _manifest, MappingService = mapping, ProgressCallback = progress });

        // The file is reported as failed rather than throwing out of the import.
        Assert.Contains(progress.Items, i => i.Type == "File" && i.Result == "Failed (error)");
    }

    [Fact]
    public void Import_OfAPathWithAVariableUnsetHere_FailsInsteadOfWritingARelativePath()
    {
        // The variable exists only while the definition is saved and exported, so the import sees
        // it unset.
        Environment.SetEnvironmentVariable("APS_PROBE", _src);
        try
        {
            Get<IDefinitionService>().SaveDefinition(new AppDefinition { EntryName = "VarApp", FilePaths = { Path.Combine("%APS_PROBE%", "single.txt") } });
            Assert.True(Get<IExportService>().ExportApplications(["VarApp"], _manifest, new Recorder()));
        }
        finally
        {
            Environment.SetEnvironmentVariable("APS_PROBE", null);
        }

        var progress = new Recorder();
        Get<IImportService>().ImportApplications(new ImportOptions { ManifestFilePath = _manifest, ProgressCallback = progress });

        // An unresolved variable fails the item instead of creating a folder literally named after
        // it, relative to the current directory.
        Assert.Contains(progress.Items, i => i.Type == "File" && i.Result == "Failed (unresolved path)");
        Assert.False(Directory.Exists("%APS_PROBE%"));
    }

    [Fact]
    public void Import_WithDryRunFilter_LeavesADeselectedStandaloneValueAlone()
    {
        Export();
        // Deleted so any restore of the standalone value would recreate the key.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\ApsTest\Other", throwOnMissingSubKey: true);

        // An empty dry-run filter selects nothing, so even the standalone value is left alone.
        Get<IImportService>().ImportApplications(new ImportOptions { ManifestFilePath = _manifest, ProgressCallback = new Recorder(), DryRunFilter = new() });

        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\ApsTest\Other"));
    }

    /// <summary>
    /// Unsigned maxima are shown in full, binary as its Base64 text with "(binary)", and a
    /// multi-string of three items as only its first two joined by "; " with "(multi)".
    /// </summary>
    [Theory]
    [InlineData("REG_DWORD", "<NumberValue>4294967295</NumberValue>", "4294967295")]
    [InlineData("REG_QWORD", "<NumberValue>18446744073709551615</NumberValue>", "18446744073709551615")]
    [InlineData("REG_BINARY", "<BinaryValueBase64>AQL/</BinaryValueBase64>", "AQL/ (binary)")]
    [InlineData("REG_MULTI_SZ", "<StringValue>one</StringValue><StringValue>two</StringValue><StringValue>three</StringValue>", "one; two (multi)")]
    public void RegistryDisplayHelper_ShowsTheDataOfEveryValueType(string type, string data, string expected)
    {
        XNamespace ns = "urn:appprofilesafe:registry:v1";
        var value = XElement.Parse($"<Value xmlns=\"{ns}\"><ValueName>v</ValueName><ValueType>{type}</ValueType>{data}</Value>");
        Assert.Equal(expected, RegistryDisplayHelper.ExtractRegistryValue(value, ns));
    }

    /// <summary>
    /// Saves rules through a standalone MappingService, loads the file into the container's
    /// instance and returns that instance.
    /// </summary>
    private IMappingService LoadMapping(string name, Action<MappingService> addRules)
    {
        string mappingFile = Path.Combine(_dir, "Mappings", name);
        var writer = new MappingService(Get<IAppPaths>());
        addRules(writer);
        writer.SaveMappings(mappingFile);
        var mapping = Get<IMappingService>();
        mapping.LoadMappings(mappingFile);
        return mapping;
    }

    /// <summary>
    /// Keeps app, type, source and result for each item and drops the destination, which no test
    /// checks.
    /// </summary>
    private sealed class Recorder : IProgressCallback
    {
        public List<(string App, string Type, string Source, string Result)> Items { get; } = new();

        public void ReportDetailedProgress(string app, string type, string source, string destination, string result)
            => Items.Add((app, type, source, result));
    }
}
