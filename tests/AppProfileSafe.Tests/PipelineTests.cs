/*
 * Drives the event pipeline end to end against loopback listeners. Each test writes settings,
 * pipeline, webhook, SIEM and redaction XML into its own temporary directory. Dispatcher builds a
 * service provider from those files, and the test dispatches an export event and calls FlushQueue.
 * It then checks what a listener received or what the queue store holds. Store reads from the
 * provider Dispatcher saved, so it must run after Dispatcher. The masking rule and the redaction
 * engine are also tested directly, outside the container.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Payloads;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Redaction;
using AppProfileSafe.Shared.Configuration;
using AppProfileSafe.Shared.DependencyInjection;
using AppProfileSafe.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace AppProfileSafe.Tests;

/// <summary>
/// Event pipeline as the program joins it: AddSharedServices + EventPipelineFullConfig from
/// EventPipelineConfigLoader + AddEventPipeline, on config files written per test.
/// </summary>
public sealed class PipelineTests : IDisposable
{
    /// <summary>
    /// With USERPROFILE set to the profile folder in redaction.xml, PartialMask turns RawPath into
    /// MaskedPath.
    /// </summary>
    private const string RawPath = @"C:\Users\jdoe\Backups\office.xml";
    private const string MaskedPath = @"%USERPROFILE%\Backups\office.xml";

    private readonly string _dir = Directory.CreateTempSubdirectory("aps-pipeline-").FullName;
    private ServiceProvider? _provider;

    public void Dispose()
    {
        _provider?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Webhook_ReceivesEventWithSinkRedaction()
    {
        // Port 0 lets the system pick a free port. The receive task starts before config is
        // written and the event is sent, so the request finds a waiting listener.
        using var listener = StartTcpListener();
        var received = ReceiveHttpBodyAsync(listener);
        WriteConfig(webhookUrl: $"http://127.0.0.1:{Port(listener)}/hook");

        var evt = NewExportEvent();
        var dispatcher = Dispatcher();
        dispatcher.Dispatch(evt);
        // FlushQueue delivers before it returns; the 10-second wait only guards against a listener
        // that never answers.
        dispatcher.FlushQueue();

        using var json = JsonDocument.Parse(await received.WaitAsync(TimeSpan.FromSeconds(10)));
        var payload = json.RootElement.GetProperty("Payload");
        var context = json.RootElement.GetProperty("Context");
        // The webhook-primary policy masks TargetPath and hashes UserName as SHA-256 of the salt
        // followed by the name. MachineName is not named in the policy and arrives unchanged.
        Assert.Equal(MaskedPath, payload.GetProperty("TargetPath").GetString());
        Assert.Equal("Office", payload.GetProperty("ProfileName").GetString());
        Assert.Equal(Sha256Hex("s4lt" + "alice"), context.GetProperty("UserName").GetString());
        Assert.Equal("PC-01", context.GetProperty("MachineName").GetString());
        // The dispatched event itself keeps the raw path; redaction does not alter it.
        Assert.Equal(RawPath, ((ExportPayload)evt.Payload!).TargetPath);
        Assert.Empty(Store().GetPending());
    }

    [Theory]
    [InlineData("SyslogUdp")]
    [InlineData("SyslogTcp")]
    public async Task Syslog_DeliversToLoopbackListener(string protocol)
    {
        // Both listeners are opened whatever the protocol, but only the matching one supplies the
        // port and the awaited text. The TCP side reads up to the first line break or the end of
        // the connection.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var tcp = StartTcpListener();
        var port = protocol == "SyslogUdp" ? ((IPEndPoint)udp.Client.LocalEndPoint!).Port : Port(tcp);
        Task<string> received = protocol == "SyslogUdp"
            ? udp.ReceiveAsync().ContinueWith(t => Encoding.UTF8.GetString(t.Result.Buffer))
            : ReadTcpLineAsync(tcp);
        WriteConfig(siem: $"<Active>true</Active><Protocol>{protocol}</Protocol><Host>127.0.0.1</Host><Port>{port}</Port>");

        var dispatcher = Dispatcher();
        dispatcher.Dispatch(NewExportEvent());
        dispatcher.FlushQueue();

        var message = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.StartsWith("<134>1 ", message);
        Assert.Contains("PC-01", message);
        // MessageFormat is JSON, so the masked path's backslashes arrive escaped as double
        // backslashes. The raw profile folder name must not appear at all.
        Assert.Contains(MaskedPath.Replace(@"\", @"\\"), message);
        Assert.DoesNotContain("jdoe", message);
    }

    [Fact]
    public void UnreachableEndpoint_StaysQueuedThenDeadLettersAfterMaxRetries()
    {
        // The probe listener is closed at once, leaving a loopback port with nothing accepting on
        // it, so webhook sends to it fail.
        int port;
        using (var probe = StartTcpListener())
        {
            port = Port(probe);
        }
        // With MaxRetries 2 and zero backoff, the first flush records one failed attempt and keeps
        // the event pending. The second flush reaches the limit and moves the event to the
        // dead-letter list as FailedPermanent.
        WriteConfig(webhookUrl: $"http://127.0.0.1:{port}/hook", maxRetries: 2);

        var evt = NewExportEvent();
        var dispatcher = Dispatcher();
        dispatcher.Dispatch(evt);
        dispatcher.FlushQueue();

        var pending = Assert.Single(Store().GetPending());
        Assert.Equal(1, pending.Sinks.Single().AttemptCount);
        Assert.Empty(Store().GetDeadLettered());

        dispatcher.FlushQueue();

        Assert.Empty(Store().GetPending());
        var dead = Assert.Single(Store().GetDeadLettered());
        Assert.Equal(evt.EventId, dead.EventId);
        Assert.Equal(SinkDeliveryStatus.FailedPermanent, dead.Sinks.Single().Status);
    }

    /// <summary>
    /// The cases, in order, are: no file, truncated XML, a foreign namespace, an unknown rule type,
    /// a Hash field in a policy with no salt attribute, and a Context field named Password.
    /// </summary>
    [Theory]
    [InlineData(null, typeof(FileNotFoundException))]
    [InlineData("<RedactionConfiguration", typeof(XmlException))]
    [InlineData("<RedactionConfiguration xmlns=\"urn:other\" />", typeof(InvalidOperationException))]
    [InlineData(Ns + "<Policies><Policy sinkId=\"webhook-primary\"><Field name=\"TargetPath\" type=\"Blur\" /></Policy></Policies></RedactionConfiguration>", typeof(InvalidOperationException))]
    [InlineData(Ns + "<Policies><Policy sinkId=\"webhook-primary\"><Field name=\"TargetPath\" type=\"Hash\" /></Policy></Policies></RedactionConfiguration>", typeof(InvalidOperationException))]
    [InlineData(Ns + "<Policies><Policy sinkId=\"webhook-primary\"><Field name=\"Context.Password\" type=\"Suppress\" /></Policy></Policies></RedactionConfiguration>", typeof(InvalidOperationException))]
    public void MissingOrInvalidRedactionConfig_StopsTheStart(string? redactionXml, Type expected)
    {
        // The URL only enables the webhook; nothing is dispatched, so no request is sent.
        WriteConfig(webhookUrl: "http://127.0.0.1:9/hook");
        var redactionPath = Path.Combine(_dir, "redaction.xml");
        // WriteConfig has just written a valid redaction.xml. File.Delete removes it without
        // throwing if it is absent, so the null case leaves no file.
        File.Delete(redactionPath);
        if (redactionXml is not null)
        {
            File.WriteAllText(redactionPath, redactionXml);
        }

        // Building and resolving the dispatcher loads the configuration, so each error must
        // surface here before any event exists.
        Assert.Throws(expected, () => Dispatcher());
    }

    /// <summary>
    /// The profile prefix matches regardless of case and even without its trailing separator, and
    /// the Roaming path takes %APPDATA% over the %USERPROFILE% match that also fits. A folder whose
    /// name only begins with the profile folder's name falls back to the generic mask, which keeps
    /// the extension: the 16 characters before .txt become asterisks. Plain strings keep their last
    /// four characters at length eight, but only the last one at length three.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\jdoe\Documents\a.txt", @"%USERPROFILE%\Documents\a.txt")]
    [InlineData(@"C:\Users\jdoe\AppData\Roaming\App", @"%APPDATA%\App")]
    [InlineData(@"c:\users\JDOE", "%USERPROFILE%")]
    [InlineData(@"C:\Users\jdoe2\x.txt", "****************.txt")]
    [InlineData("jane.doe@example.com", "j***@example.com")]
    [InlineData("192.168.10.77", "192.168.10.***")]
    [InlineData("abcdefgh", "****efgh")]
    [InlineData("abc", "**c")]
    public void PartialMask_KeepsOnlyPartOfTheValue(string value, string expected)
    {
        var rule = new PartialMaskRedactionRule(new[]
        {
            ("USERPROFILE", @"C:\Users\jdoe\"),
            ("APPDATA", @"C:\Users\jdoe\AppData\Roaming")
        });

        Assert.Equal(expected, rule.Redact(value, new RedactionRuleConfig { Type = RedactionType.PartialMask }));
    }

    [Fact]
    public void Engine_SuppressesRedactableFieldsForSinkWithoutPolicy()
    {
        // Only webhook-primary has a policy, and it names no fields; no variables or salt are
        // given.
        var engine = new RedactionEngine(
            new Dictionary<string, RedactionPolicy> { ["webhook-primary"] = new() { SinkId = "webhook-primary" } },
            new Dictionary<string, string>(),
            new NullTestLogger());
        var evt = NewExportEvent();

        // The upper-case id still finds the webhook-primary policy, since the result is masked
        // rather than nulled.
        var withPolicy = engine.Apply(evt, "WEBHOOK-PRIMARY");
        var without = engine.Apply(evt, "siem-http");

        // A policy that does not name the field applies the attribute's PartialMask.
        Assert.Equal(new string('*', RawPath.Length - 4) + ".xml", ((ExportPayload)withPolicy.Payload!).TargetPath);
        // A sink with no policy gets redactable fields such as TargetPath nulled, while
        // ProfileName and UserName pass through unchanged.
        Assert.Null(((ExportPayload)without.Payload!).TargetPath);
        Assert.Equal("Office", ((ExportPayload)without.Payload!).ProfileName);
        Assert.Equal("alice", without.Context.UserName);
    }

    private const string Ns = "<RedactionConfiguration xmlns=\"urn:appprofilesafe:redaction:v1\">";

    private static ProfileSafeEvent NewExportEvent() => new()
    {
        Severity = AppProfileSafe.Core.Audit.EventSeverity.Info,
        Category = "Export.Succeeded",
        Action = "Succeeded",
        PayloadType = "Export",
        Context = new EventContext { MachineName = "PC-01", UserName = "alice", Domain = "CORP" },
        Payload = new ExportPayload { ProfileName = "Office", TargetPath = RawPath, ErrorMessage = "", Success = true }
    };

    /// <summary>
    /// Paths in settings.xml are bare file names. Backoff is zero so retries within one test are
    /// not delayed, and the webhook is enabled only when a URL is given. The siem argument replaces
    /// the whole Active element.
    /// </summary>
    private void WriteConfig(string? webhookUrl = null, string? siem = null, int maxRetries = 10)
    {
        Write("settings.xml", """
            <Settings xmlns="urn:appprofilesafe:settings:v1"><Paths>
              <LogFolder>log</LogFolder><EventPipelineQueueFolder>queue</EventPipelineQueueFolder>
              <EventPipelineConfigPath>eventpipeline.xml</EventPipelineConfigPath><SiemConfigPath>siem.xml</SiemConfigPath>
              <WebhookConfigPath>webhook.xml</WebhookConfigPath><RedactionConfigPath>redaction.xml</RedactionConfigPath>
            </Paths></Settings>
            """);
        Write("eventpipeline.xml", $"""
            <EventPipelineConfiguration xmlns="urn:appprofilesafe:eventpipeline:v1">
              <MaxRetries>{maxRetries}</MaxRetries><SendTimeoutSeconds>2</SendTimeoutSeconds>
              <Backoff><BaseSeconds>0</BaseSeconds><MaxSeconds>0</MaxSeconds></Backoff>
            </EventPipelineConfiguration>
            """);
        Write("webhook.xml", $"""
            <WebhookConfiguration xmlns="urn:appprofilesafe:webhook:v1"><Enabled>{webhookUrl is not null}</Enabled>
              <Endpoints><Endpoint><Url>{webhookUrl}</Url><TimeoutSeconds>2</TimeoutSeconds></Endpoint></Endpoints>
            </WebhookConfiguration>
            """);
        Write("siem.xml", $"""
            <SiemConfiguration xmlns="urn:appprofilesafe:siem:v1">
              <Connection>{siem ?? "<Active>false</Active>"}<TimeoutSeconds>2</TimeoutSeconds></Connection>
              <Format><MessageFormat>JSON</MessageFormat></Format>
            </SiemConfiguration>
            """);
        // Only webhook-primary has a salt, which its Hash rule on Context.UserName uses;
        // siem-syslog only masks TargetPath.
        Write("redaction.xml", Ns + """
              <EnvironmentVariables><Variable name="USERPROFILE">C:\Users\jdoe</Variable></EnvironmentVariables>
              <Policies>
                <Policy sinkId="webhook-primary" salt="s4lt">
                  <Field name="TargetPath" type="PartialMask" /><Field name="Context.UserName" type="Hash" />
                </Policy>
                <Policy sinkId="siem-syslog"><Field name="TargetPath" type="PartialMask" /></Policy>
              </Policies>
            </RedactionConfiguration>
            """);
    }

    private void Write(string name, string content) => File.WriteAllText(Path.Combine(_dir, name), content);

    /// <summary>
    /// Builds a new provider from the settings file with no overrides and keeps it in _provider for
    /// Store and Dispose. Configuration errors surface from this method.
    /// </summary>
    private IEventDispatcher Dispatcher()
    {
        var services = new ServiceCollection();
        services.AddSharedServices(Path.Combine(_dir, "settings.xml"), new Dictionary<string, string>());
        // Registered as a factory, so the pipeline configuration is loaded from the path the
        // config service resolved, using the container's logger.
        services.AddSingleton(p => new EventPipelineConfigLoader(p.GetRequiredService<ILogger>())
            .Load(p.GetRequiredService<IConfigService>().EventPipelineConfigPath));
        services.AddEventPipeline();
        _provider = services.BuildServiceProvider();
        return _provider.GetRequiredService<IEventDispatcher>();
    }

    private IEventQueueStore Store() => _provider!.GetRequiredService<IEventQueueStore>();

    private static TcpListener StartTcpListener()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Answers one HTTP request with 200 and returns its body.</summary>
    private static async Task<string> ReceiveHttpBodyAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        var length = 0;
        for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line["Content-Length:".Length..].Trim());
        }

        var body = new char[length];
        await reader.ReadBlockAsync(body, 0, length);
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        return new string(body);
    }

    /// <summary>
    /// Returns the first line sent, or an empty string if the peer closes before sending one.
    /// </summary>
    private static async Task<string> ReadTcpLineAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        return await reader.ReadLineAsync() ?? string.Empty;
    }

    /// <summary>
    /// Gives lowercase hex, to compare against the hashed user name the webhook receives.
    /// </summary>
    private static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private sealed class NullTestLogger : ILogger
    {
        public void LogDebug(string component, string message) { }
        public void LogInfo(string component, string message) { }
        public void LogWarning(string component, string message) { }
        public void LogError(string component, string message) { }
    }
}
