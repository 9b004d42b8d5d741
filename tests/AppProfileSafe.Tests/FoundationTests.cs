/*
 * Tests core services one at a time: layered configuration precedence, loading of user-settings
 * overrides, resolution of system executables, and license signature and expiry checks. Each test
 * instance owns a fresh temporary directory that Dispose removes. License tests create an RSA key.
 * WriteLicense signs a LicenseInfo and saves it as JSON in that directory, and CreateValidator
 * builds a LicenseValidator that reads the file through LicensePaths and checks it against the
 * same key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Schema;
using AppProfileSafe.Core.License;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Models;
using AppProfileSafe.Shared.Utils;
using Xunit;

namespace AppProfileSafe.Tests;

public sealed class FoundationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("aps-foundation-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void LayeredConfig_CommandLineWinsOverEnvironmentOverSettingsOverDefaults()
    {
        // The environment name is the key upper-cased, with its dot turned into an underscore and
        // an APS_ prefix added; the test passes only if the service maps the key that way.
        const string key = "Reporting.RetentionDays";
        const string envName = "APS_REPORTING_RETENTIONDAYS";
        var xml = new Dictionary<string, string> { [key] = "20" };
        try
        {
            // The first constructor argument acts as the settings layer and the second as the
            // command-line layer. With both empty the default 365 comes through. Settings then
            // give 20, the environment gives 30, and the command line gives 40.
            Assert.Equal(365, new LayeredConfigService(new(), new()).ReportRetentionDays);
            Assert.Equal(20, new LayeredConfigService(xml, new()).ReportRetentionDays);

            Environment.SetEnvironmentVariable(envName, "30");
            Assert.Equal(30, new LayeredConfigService(xml, new()).ReportRetentionDays);
            Assert.Equal(40, new LayeredConfigService(xml, new() { [key] = "40" }).ReportRetentionDays);
        }
        finally
        {
            // Environment variables are process-wide, so setting it to null here removes it and
            // keeps later tests from seeing 30.
            Environment.SetEnvironmentVariable(envName, null);
        }
    }

    [Fact]
    public void UserSettingsOverrides_RefuseNonXmlPathAndForeignNamespace()
    {
        string txt = Path.Combine(_dir, "user.txt");
        // The content is a valid user-settings root, so the refusal can only come from the .txt
        // extension.
        File.WriteAllText(txt, "<UserSettings xmlns=\"urn:appprofilesafe:usersettings:v1\" />");
        Assert.Throws<ArgumentException>(() => ConfigService.LoadUserSettingsOverrides(txt, _dir));

        string wrong = Path.Combine(_dir, "user.xml");
        // Well-formed XML in the main settings namespace, rather than the user-settings one, must
        // fail schema validation.
        File.WriteAllText(wrong, "<Settings xmlns=\"urn:appprofilesafe:settings:v1\"><Paths><LogFolder>x</LogFolder></Paths></Settings>");
        Assert.Throws<XmlSchemaValidationException>(() => ConfigService.LoadUserSettingsOverrides(wrong, _dir));
    }

    [Theory]
    [InlineData("..\\evil.exe")]
    [InlineData("a/../../evil.exe")]
    [InlineData("C:\\Windows\\evil.exe")]
    public void SystemExecutable_RejectsTraversalAndAbsolutePaths(string path)
    {
        // A parent segment, a path that climbs out after one folder, and a drive-rooted path must
        // each throw.
        Assert.Throws<ArgumentException>(() => SystemExecutable.TryResolve(path));
    }

    [Fact]
    public void License_BadSignatureIsRefused()
    {
        using var rsa = RSA.Create(2048);
        // Expiry is 100 days away, so only the signature, broken by the changed customer name, can
        // cause the refusal.
        var validator = CreateValidator(rsa, WriteLicense(rsa, DateTime.UtcNow.AddDays(100), tamper: true));
        Assert.Throws<LicenseException>(() => validator.Validate());
    }

    [Fact]
    public void License_ExpiryRules_RefusePast30DaysAndFlagGraceWithin()
    {
        using var rsa = RSA.Create(2048);
        // 31 days past the end lies beyond the 30-day window and throws. 10 days past is inside it
        // and gives a valid result flagged as grace period.
        var expired = CreateValidator(rsa, WriteLicense(rsa, DateTime.UtcNow.AddDays(-31)));
        var ex = Assert.Throws<LicenseException>(() => expired.Validate());
        Assert.Contains("30 days", ex.Message);

        var grace = CreateValidator(rsa, WriteLicense(rsa, DateTime.UtcNow.AddDays(-10))).Validate();
        Assert.True(grace.IsValid);
        Assert.True(grace.IsGracePeriod);
    }

    /// <summary>
    /// Signs the UTF-8 signature input with SHA-256 and PSS before the tamper step, so tampering
    /// alters a field after the signature is fixed.
    /// </summary>
    private string WriteLicense(RSA rsa, DateTime end, bool tamper = false)
    {
        var license = new LicenseInfo
        {
            ProductName = "AppProfileSafe",
            CustomerName = "Test Customer",
            SubscriptionEndDateUtcRaw = end.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            LicenseId = "LIC-1",
            LicensedDomainOrTenant = "corp.example"
        };
        byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(license.GetSignatureInput()), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        license.Signature = Convert.ToBase64String(signature);
        if (tamper)
        {
            license.CustomerName = "Other Customer";
        }

        string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(license));
        return path;
    }

    /// <summary>
    /// The public key comes from the method group of the signing key itself. The host lambda
    /// returns a name ending in the license's corp.example domain.
    /// </summary>
    private static LicenseValidator CreateValidator(RSA rsa, string licensePath) =>
        new(new SilentLogger(), new LicensePaths(licensePath), rsa.ExportSubjectPublicKeyInfoPem, () => "host.corp.example", () => string.Empty);

    private sealed class LicensePaths(string licenseFile) : IAppPaths
    {
        public string SettingsFile => string.Empty;
        public string LicenseFile => licenseFile;
        public string MappingsFolder => string.Empty;
        public string UserDataFolder => string.Empty;
        public string UserMappingsFolder => string.Empty;
        public string AppDefinitionsFolder => string.Empty;
        public string SchemaFolder => string.Empty;
        public string ReportFolder => string.Empty;
    }

    private sealed class SilentLogger : ILogger
    {
        public void LogDebug(string component, string message) { }
        public void LogInfo(string component, string message) { }
        public void LogWarning(string component, string message) { }
        public void LogError(string component, string message) { }
    }
}
