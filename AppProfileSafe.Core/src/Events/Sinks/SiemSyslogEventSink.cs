/*
 * Sends events to a syslog collector as RFC 5424-style lines over UDP, plain TCP or TCP with TLS,
 * chosen by the configured protocol string. The protocol also sets the sink's role. A protocol
 * containing "HTTP" turns the sink off, one containing "TCP" makes it critical, and anything else
 * goes out as a UDP datagram. Failures come back as results with an error message and no HTTP
 * status, so the pipeline classifies them by that text.
 */
using AppProfileSafe.Core.Events.Formatters;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Siem;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace AppProfileSafe.Core.Events.Sinks;

/// <summary>
/// SIEM syslog sink adapter. Uses <see cref="SiemConfiguration.Connection"/> and
/// <see cref="SiemConfiguration.Format"/>.
/// </summary>
public class SiemSyslogEventSink : IEventSink
{
    private readonly SiemConfiguration _config;

    public string SinkId => "siem-syslog";

    public bool IsEnabled => _config.Connection.Active && !IsHttpProtocol();

    /// <summary>
    /// A UDP sink is non-critical, so its outcome never holds back the entry's overall state.
    /// </summary>
    public bool IsCritical => IsTcpProtocol();

    public SiemSyslogEventSink(SiemConfiguration config)
    {
        _config = config;
    }

    public SinkSendResult TrySend(ProfileSafeEvent evt, int timeoutSeconds)
    {
        var message = FormatSyslog(evt);

        try
        {
            if (IsTcpProtocol())
                return SendTcp(message, timeoutSeconds);

            // Syslog UDP has no transport security; never downgrade silently when TLS was requested
            if (_config.Connection.UseTls)
            {
                // The error text contains "TLS", so the pipeline classifies it as permanent and
                // closes this sink's state after one attempt.
                return new SinkSendResult
                {
                    Success = false,
                    Error = $"SIEM configuration requests TLS but protocol '{_config.Connection.Protocol}' is datagram-based; " +
                            $"use SyslogTcp (or an HTTPS endpoint) for encrypted delivery."
                };
            }

            // Success only means the datagram was handed to the socket; UDP gives no delivery
            // acknowledgement.
            return SendUdp(message);
        }
        catch (Exception ex)
        {
            return new SinkSendResult { Success = false, Error = ex.Message };
        }
    }

    private SinkSendResult SendUdp(string message)
    {
        using var client = new UdpClient();
        var data = Encoding.UTF8.GetBytes(message);
        client.Send(data, data.Length, _config.Connection.Host, _config.Connection.Port);
        return new SinkSendResult { Success = true };
    }

    private SinkSendResult SendTcp(string message, int timeoutSeconds)
    {
        // The pipeline's timeout (3s by default) wins when positive; otherwise the connection's
        // own TimeoutSeconds applies, and the same span bounds connect, send and receive.
        var overall = TimeSpan.FromSeconds(timeoutSeconds > 0
            ? timeoutSeconds
            : _config.Connection.TimeoutSeconds);
        using var client = new TcpClient();
        client.SendTimeout = (int)overall.TotalMilliseconds;
        client.ReceiveTimeout = (int)overall.TotalMilliseconds;

        // Bounded connect; a stalled SIEM must not block the apply / sender loop indefinitely
        if (!client.ConnectAsync(_config.Connection.Host, _config.Connection.Port).Wait(overall))
        {
            // The "timed out" text makes this failure transient; a refused or failed connect
            // instead makes Wait throw, which TrySend turns into a failure result.
            return new SinkSendResult
            {
                Success = false,
                Error = $"TCP connect to {_config.Connection.Host}:{_config.Connection.Port} timed out " +
                        $"after {overall.TotalSeconds:0}s"
            };
        }

        Stream stream = client.GetStream();
        SslStream? ssl = null;
        try
        {
            if (_config.Connection.UseTls)
            {
                ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                // The server certificate is checked against the configured host name; a failed
                // handshake throws and ends as a failure result in TrySend.
                ssl.AuthenticateAsClient(_config.Connection.Host);
                stream = ssl;
            }

            // Octet-counting framing over TLS, newline-terminated framing otherwise
            var data = _config.Connection.UseTls
                ? Encoding.UTF8.GetBytes($"{Encoding.UTF8.GetByteCount(message)} {message}")
                : Encoding.UTF8.GetBytes(message + "\n");
            // Example: message "abc" is written as "3 abc" over TLS and as "abc" plus a newline
            // over plain TCP; the count is in UTF-8 bytes, not characters.
            stream.Write(data, 0, data.Length);
            stream.Flush();
            return new SinkSendResult { Success = true };
        }
        finally
        {
            // Disposing the SslStream also closes the network stream because leaveInnerStreamOpen
            // is false; the TcpClient itself is disposed by its using.
            ssl?.Dispose();
        }
    }

    private string FormatSyslog(ProfileSafeEvent evt)
    {
        var severity = MapSeverity(evt.Severity);
        var facility = _config.Format.SyslogFacility;
        // Example: facility 16 with an Error event gives priority 16 * 8 + 3 = 131.
        if (facility < 0 || facility > 23) facility = 16; // local0
        var priority = (facility * 8) + severity;

        var appName = string.IsNullOrWhiteSpace(_config.Format.ApplicationName)
            ? SiemMessageFormatter.DefaultProduct
            : _config.Format.ApplicationName;

        var body = SiemMessageFormatter.Format(evt, _config.Format);
        // Fields in order are priority with version 1, round-trip timestamp, machine name, app
        // name, nil process id, event id as message id, nil structured data, then the formatted
        // body; Invariant keeps the formatting independent of culture.
        return FormattableString.Invariant(
            $"<{priority}>1 {evt.TimestampUtc:o} {evt.Context.MachineName} {appName} - {evt.EventId} - {body}");
    }

    /// <summary>
    /// Syslog severity codes are 2 critical, 3 error, 4 warning, and 6 informational for every
    /// other level.
    /// </summary>
    private static int MapSeverity(Audit.EventSeverity severity) => severity switch
    {
        Audit.EventSeverity.Critical => 2,
        Audit.EventSeverity.Error => 3,
        Audit.EventSeverity.Warning => 4,
        _ => 6 // informational
    };

    private bool IsTcpProtocol()
    {
        var protocol = _config.Connection.Protocol;
        // Case-insensitive, so "SyslogTcp" matches, while any string containing HTTP is never
        // treated as TCP.
        return !string.IsNullOrEmpty(protocol) &&
               !IsHttpProtocol() &&
               protocol.Contains("TCP", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsHttpProtocol()
    {
        var protocol = _config.Connection.Protocol;
        if (string.IsNullOrEmpty(protocol)) return false;
        return protocol.ToUpperInvariant().Contains("HTTP");
    }
}
