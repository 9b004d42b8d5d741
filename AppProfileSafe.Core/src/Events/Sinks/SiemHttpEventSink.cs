/*
 * Posts each event to a SIEM HTTP endpoint described by SiemConfiguration. CreateRequest resolves
 * the URL, checks it with EndpointSecurity, formats the body with SiemMessageFormatter, adds
 * correlation headers and then authentication according to AuthScheme. The synchronous and
 * asynchronous send paths both turn HTTP status codes and exceptions into a SinkSendResult instead
 * of throwing. The sink keeps no per-call state beyond the configuration and HttpClient it is
 * given.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppProfileSafe.Core.Events;
using AppProfileSafe.Core.Events.Formatters;
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Siem;

namespace AppProfileSafe.Core.Events.Sinks
{
    /// <summary>
    /// Event sink that sends ProfileSafeEvents to a SIEM server via HTTP POST.
    /// </summary>
    public class SiemHttpEventSink : IEventSink
    {
        private readonly SiemConfiguration _config;
        /// <summary>
        /// Supplied by the caller, together with its own Timeout; this class never disposes it.
        /// </summary>
        private readonly HttpClient _http;

        public string SinkId => "siem-http";

        /// <summary>
        /// Same rule the registration factory applies: the connection must be active and its
        /// protocol must contain "HTTP".
        /// </summary>
        public bool IsEnabled => _config.Connection.Active && IsHttpProtocol();

        public bool IsCritical => true;

        public SiemHttpEventSink(SiemConfiguration config, HttpClient http)
        {
            _config = config;
            _http = http;
        }

        /// <summary>
        /// CreateRequest runs inside the try, so an invalid or non-HTTPS endpoint comes back as a
        /// failed result carrying the validation message rather than an exception.
        /// </summary>
        public SinkSendResult TrySend(ProfileSafeEvent evt, int timeoutSeconds)
        {
            try
            {
                var request = CreateRequest(evt);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                // The per-call token and HttpClient.Timeout both apply, and whichever expires
                // first cancels the send.
                var response = _http.Send(request, cts.Token);

                // A non-2xx reply, e.g. 503, gives Success false, HttpStatus 503 and the reason
                // phrase as the error.
                return new SinkSendResult
                {
                    Success = response.IsSuccessStatusCode,
                    HttpStatus = (int)response.StatusCode,
                    Error = response.IsSuccessStatusCode ? null : response.ReasonPhrase
                };
            }
            catch (OperationCanceledException)
            {
                // In the synchronous path the only cancellation source is a timeout, either the
                // token or the client's own, so every cancellation is reported as "Request timed
                // out".
                return new SinkSendResult { Success = false, Error = "Request timed out" };
            }
            catch (Exception ex)
            {
                return new SinkSendResult { Success = false, Error = ex.Message };
            }
        }

        public async Task<SinkSendResult> TrySendAsync(ProfileSafeEvent evt, int timeoutSeconds, CancellationToken cancellationToken = default)
        {
            try
            {
                var request = CreateRequest(evt);
                // Linking lets either the caller's token or the per-call timeout cancel the
                // request; the exception filters below tell the two apart.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);

                return new SinkSendResult
                {
                    Success = response.IsSuccessStatusCode,
                    HttpStatus = (int)response.StatusCode,
                    Error = response.IsSuccessStatusCode ? null : response.ReasonPhrase
                };
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Chosen only when the caller's token was cancelled; any other cancellation falls
                // through to the timeout result.
                return new SinkSendResult { Success = false, Error = "Operation cancelled" };
            }
            catch (OperationCanceledException)
            {
                return new SinkSendResult { Success = false, Error = "Request timed out" };
            }
            catch (Exception ex)
            {
                return new SinkSendResult { Success = false, Error = ex.Message };
            }
        }

        private HttpRequestMessage CreateRequest(ProfileSafeEvent evt)
        {
            // The endpoint is resolved and validated on every request; any configured credential
            // forces the URL to be https.
            var endpointUrl = ResolveEndpointUrl();
            EndpointSecurity.Validate(endpointUrl, HasAuthentication());

            // The body format and its content type both follow the configured format, so the two
            // stay consistent.
            var payload = SiemMessageFormatter.Format(evt, _config.Format);
            var contentType = SiemMessageFormatter.ContentTypeFor(_config.Format);

            var request = new HttpRequestMessage(HttpMethod.Post, endpointUrl)
            {
                Content = new StringContent(payload, Encoding.UTF8, contentType)
            };

            // Event and operation ids travel as headers so the receiver can correlate or
            // deduplicate without parsing the body.
            request.Headers.Add("X-Event-Id", evt.EventId.ToString());
            request.Headers.Add("X-Operation-Id", evt.OperationId.ToString());

            AddAuthentication(request);

            return request;
        }

        private string ResolveEndpointUrl()
        {
            if (!string.IsNullOrWhiteSpace(_config.Connection.EndpointUrl))
            {
                return _config.Connection.EndpointUrl;
            }

            var scheme = _config.Connection.Protocol?.ToUpperInvariant().Contains("HTTPS") == true ? "https" : "http";
            return $"{scheme}://{_config.Connection.Host}:{_config.Connection.Port}";
        }

        /// <summary>
        /// True unless AuthScheme is "NONE" (a null scheme counts as not NONE) and at least one
        /// credential is present; it checks every credential, so a BEARER scheme with only an
        /// ApiKey set still demands https.
        /// </summary>
        private bool HasAuthentication() =>
            _config.Connection.AuthScheme?.Trim().ToUpperInvariant() != "NONE" &&
            (!string.IsNullOrWhiteSpace(_config.Connection.BearerToken) ||
             !string.IsNullOrWhiteSpace(_config.Connection.ApiKey) ||
             (!string.IsNullOrWhiteSpace(_config.Connection.Username) && !string.IsNullOrWhiteSpace(_config.Connection.Password)));

        private void AddAuthentication(HttpRequestMessage request)
        {
            // A null scheme means AUTO; the value is trimmed and upper-cased, so " bearer "
            // selects the BEARER case.
            var scheme = (_config.Connection.AuthScheme?.Trim() ?? "Auto").ToUpperInvariant();

            switch (scheme)
            {
                // Each explicit scheme sends its header only when its own credential is set;
                // otherwise the request goes out with no authentication header.
                case "BEARER":
                    if (!string.IsNullOrWhiteSpace(_config.Connection.BearerToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.Connection.BearerToken);
                    }
                    return;
                case "BASIC":
                    if (!string.IsNullOrWhiteSpace(_config.Connection.Username) && !string.IsNullOrWhiteSpace(_config.Connection.Password))
                    {
                        var basic = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_config.Connection.Username}:{_config.Connection.Password}"));
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
                    }
                    return;
                case "APIKEY":
                    if (!string.IsNullOrWhiteSpace(_config.Connection.ApiKey))
                    {
                        // AuthHeaderName defaults to "X-API-Key"; TryAddWithoutValidation skips
                        // header-format checks so custom header names and values are accepted.
                        var header = _config.Connection.AuthHeaderName ?? "X-API-Key";
                        request.Headers.TryAddWithoutValidation(header, _config.Connection.ApiKey);
                    }
                    return;
                case "SPLUNK":
                    if (!string.IsNullOrWhiteSpace(_config.Connection.ApiKey))
                    {
                        // Produces "Authorization: Splunk <key>", using the ApiKey field as the
                        // token.
                        request.Headers.Authorization = new AuthenticationHeaderValue("Splunk", _config.Connection.ApiKey);
                    }
                    return;
                // Unrecognised schemes are treated as AUTO, which picks the first credential
                // present in the order ApiKey, then Basic username and password, then Bearer
                // token.
                case "AUTO":
                default:
                    if (!string.IsNullOrWhiteSpace(_config.Connection.ApiKey))
                    {
                        request.Headers.TryAddWithoutValidation("X-API-Key", _config.Connection.ApiKey);
                    }
                    else if (!string.IsNullOrWhiteSpace(_config.Connection.Username) && !string.IsNullOrWhiteSpace(_config.Connection.Password))
                    {
                        var fallback = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_config.Connection.Username}:{_config.Connection.Password}"));
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", fallback);
                    }
                    else if (!string.IsNullOrWhiteSpace(_config.Connection.BearerToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.Connection.BearerToken);
                    }
                    return;
                // NONE sends no authentication, and HasAuthentication then also skips the https
                // requirement.
                case "NONE":
                    return;
            }
        }

        private bool IsHttpProtocol()
        {
            var protocol = _config.Connection.Protocol;
            // A null or empty protocol is not HTTP; anything containing "HTTP" after upper-casing,
            // such as "https", is.
            if (string.IsNullOrEmpty(protocol))
            {
                return false;
            }
            return protocol.ToUpperInvariant().Contains("HTTP");
        }
    }
}
