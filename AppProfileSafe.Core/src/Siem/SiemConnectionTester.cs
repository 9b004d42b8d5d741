/*
 * Checks whether the SIEM endpoint described by a SiemConfiguration can be reached, choosing a
 * UDP, TCP (optionally TLS) or HTTP probe from the Protocol string. TestConnection blocks on
 * TestConnectionAsync, which dispatches to one private probe. Each probe logs its own outcome and
 * turns any exception into false instead of throwing. A disabled connection or an unrecognised
 * protocol yields true, so false always means a probe was attempted and failed. Host, Port,
 * TimeoutSeconds and UseTls are read from the configuration, and every call opens a fresh socket
 * or client.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Core.Events.Sinks;

namespace AppProfileSafe.Core.Siem
{
    /// <summary>
    /// Tests connectivity to SIEM servers.
    /// </summary>
    public sealed class SiemConnectionTester
    {
        private readonly ILogger _logger;
        private readonly SiemConfiguration _config;

        /// <summary>
        /// Both dependencies are required; a null logger or config throws ArgumentNullException.
        /// </summary>
        public SiemConnectionTester(ILogger logger, SiemConfiguration config)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// Tests SIEM connection (synchronous wrapper for compatibility).
        /// </summary>
        public bool TestConnection()
        {
            // Running the async test on the thread pool before blocking keeps the wait from
            // depending on the caller's synchronization context.
            return Task.Run(async () => await TestConnectionAsync()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Tests SIEM connection by attempting to connect to the configured server.
        /// Supports TCP, UDP, TLS, and HTTP/HTTPS protocols.
        /// </summary>
        public async Task<bool> TestConnectionAsync()
        {
            // A disabled SIEM is reported as success, so it never counts as a failed test.
            if (!_config.Connection.Active)
            {
                _logger.LogInfo(nameof(SiemConnectionTester), "SIEM forwarding disabled - skipping connection test");
                return true;
            }

            _logger.LogInfo(nameof(SiemConnectionTester),
                $"Testing SIEM connection: {_config.Connection.Protocol} -> {_config.Connection.Host}:{_config.Connection.Port}");

            // Upper-casing makes the substring checks below case-insensitive.
            var protocol = _config.Connection.Protocol.ToUpperInvariant();

            try
            {
                // Order matters: "SyslogUdp" becomes "SYSLOGUDP", which also contains "SYSLOG",
                // but the UDP check runs first and wins.
                if (protocol.Contains("UDP"))
                {
                    return TestUdpConnection();
                }
                else if (protocol.Contains("TCP") || protocol.Contains("SYSLOG"))
                {
                    // "SyslogTcp" and "SyslogTcpTls" land here, as does any name containing
                    // "SYSLOG" without "UDP".
                    return TestTcpConnection();
                }
                else if (protocol.Contains("HTTP"))
                {
                    return await TestHttpConnectionAsync().ConfigureAwait(false);
                }
                else
                {
                    _logger.LogWarning(nameof(SiemConnectionTester), $"Unknown protocol: {_config.Connection.Protocol}");
                    return true; // Don't block startup for unknown protocols
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(SiemConnectionTester), $"SIEM connection test FAILED: {ex.Message}");
                return false;
            }
        }

        private bool TestUdpConnection()
        {
            try
            {
                using (var udpClient = new UdpClient())
                {
                    // Connect on a UdpClient only resolves the host and fixes the default remote
                    // endpoint. No datagram is sent, so success does not show that anything is
                    // listening.
                    udpClient.Connect(_config.Connection.Host, _config.Connection.Port);
                    _logger.LogInfo(nameof(SiemConnectionTester), 
                        $"✓ SIEM connection test OK (UDP): {_config.Connection.Host}:{_config.Connection.Port}");
                    return true; // UDP is connectionless, success means we can send packets
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(SiemConnectionTester), $"✖ SIEM UDP test failed: {ex.Message}");
                return false;
            }
        }

        private bool TestTcpConnection()
        {
            TcpClient? tcpClient = null;
            SslStream? sslStream = null;
            
            try
            {
                tcpClient = new TcpClient();
                // Socket timeouts are in milliseconds: TimeoutSeconds 5 gives 5000.
                tcpClient.SendTimeout    = _config.Connection.TimeoutSeconds * 1000;
                tcpClient.ReceiveTimeout = _config.Connection.TimeoutSeconds * 1000;
                
                // Wait bounds the connect to TimeoutSeconds. A refused connection surfaces from
                // Wait wrapped in AggregateException and is logged by the general catch below.
                if (!tcpClient.ConnectAsync(_config.Connection.Host, _config.Connection.Port).Wait(TimeSpan.FromSeconds(_config.Connection.TimeoutSeconds)))
                {
                    _logger.LogError(nameof(SiemConnectionTester), 
                        $"✖ SIEM TCP connection failed: timeout after {_config.Connection.TimeoutSeconds}s " +
                        $"connecting to {_config.Connection.Host}:{_config.Connection.Port}");
                    return false;
                }

                // Whether a TLS handshake happens depends only on UseTls, not on the protocol
                // name, so "SyslogTcpTls" with UseTls false is tested as plain TCP.
                if (_config.Connection.UseTls)
                {
                    // With leaveInnerStreamOpen false, disposing the SslStream also closes the
                    // network stream; the handshake validates the certificate against Host as the
                    // target name.
                    sslStream = new SslStream(tcpClient.GetStream(), leaveInnerStreamOpen: false);
                    sslStream.AuthenticateAsClient(_config.Connection.Host);
                    _logger.LogInfo(nameof(SiemConnectionTester), 
                        $"✓ SIEM connection test OK (TCP+TLS): {_config.Connection.Host}:{_config.Connection.Port}");
                }
                else
                {
                    _logger.LogInfo(nameof(SiemConnectionTester), 
                        $"✓ SIEM connection test OK (TCP): {_config.Connection.Host}:{_config.Connection.Port}");
                }
                return true;
            }
            catch (SocketException ex)
            {
                _logger.LogError(nameof(SiemConnectionTester), 
                    $"✖ SIEM TCP connection failed: {ex.Message} (Error: {ex.SocketErrorCode})");
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(nameof(SiemConnectionTester), $"✖ SIEM TCP test failed: {ex.Message}");
                return false;
            }
            finally
            {
                // Runs on every path, including the timeout return, releasing the TLS stream
                // before the underlying client.
                sslStream?.Dispose();
                tcpClient?.Dispose();
            }
        }

        private async Task<bool> TestHttpConnectionAsync()
        {
                try
                {
                    using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(_config.Connection.TimeoutSeconds) };
                    var scheme = _config.Connection.Protocol.ToUpperInvariant().Contains("HTTPS") ? "https" : "http";
                    var url = $"{scheme}://{_config.Connection.Host}:{_config.Connection.Port}";
                    // Any exception thrown by this check is caught below, and the test returns
                    // false without sending a request.
                    EndpointSecurity.Validate(url, false);
                    // GetAsync does not throw on error status codes, so any HTTP response,
                    // including 401 or 500, counts as reachable; only transport errors and
                    // timeouts fail.
                    var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                    _logger.LogInfo(nameof(SiemConnectionTester),
                        $"✓ SIEM connection test OK (HTTP): {url} - Status: {response.StatusCode}");
                    return true;
                }
            catch (Exception ex)
            {
                _logger.LogError(nameof(SiemConnectionTester), $"✖ SIEM HTTP test failed: {ex.Message}");
                return false;
            }
        }
    }
}
