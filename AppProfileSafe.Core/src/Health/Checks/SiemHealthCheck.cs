/*
 * Probes the configured SIEM endpoint by resolving its host, opening a TCP connection and, when
 * TLS is enabled, completing a client handshake. It reports Skip when inactive and Fail on any
 * error. Latency covers every step.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using AppProfileSafe.Core.Siem;

namespace AppProfileSafe.Core.Health.Checks;

public class SiemHealthCheck : IHealthCheck
{
    private readonly SiemConfiguration _config;

    public string Name => "SIEM";

    public SiemHealthCheck(SiemConfiguration config)
    {
        _config = config;
    }

    public HealthCheckResult Execute()
    {
        if (!_config.Connection.Active)
        {
            return new HealthCheckResult { Name = Name, Status = "Skip", Detail = "SIEM not activated", LatencyMs = 0 };
        }

        var sw = Stopwatch.StartNew();
        try
        {
            string host = _config.Connection.Host;
            int port = _config.Connection.Port;

            // An empty DNS result is reported as its own failure; resolution errors fall through
            // to the catch.
            var addresses = Dns.GetHostAddresses(host);
            if (addresses.Length == 0)
            {
                return Fail("DNS resolution failed", sw);
            }

            using var tcp = new TcpClient();
            tcp.Connect(host, port);

            string detail = $"Connected to {host}:{port}";

            if (_config.Connection.UseTls)
            {
                // The handshake authenticates against the configured host name. Both the stream
                // and the TCP client are disposed on return. The TLS detail replaces the plain
                // connection detail.
                using var ssl = new SslStream(tcp.GetStream());
                ssl.AuthenticateAsClient(host);
                detail = $"TLS {ssl.SslProtocol}, Cert expires {ssl.RemoteCertificate?.GetExpirationDateString()}";
            }

            return new HealthCheckResult
            {
                Name = Name,
                Status = "Ok",
                Detail = detail,
                LatencyMs = sw.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            // Any exception, from DNS, connect or handshake, becomes Fail with its message and the
            // time elapsed so far.
            return Fail(ex.Message, sw);
        }
    }

    private HealthCheckResult Fail(string msg, Stopwatch sw)
    {
        return new HealthCheckResult
        {
            Name = Name,
            Status = "Fail",
            Detail = msg,
            LatencyMs = sw.ElapsedMilliseconds
        };
    }
}
