/*
 * Posts each event as JSON to every configured webhook endpoint whose action filter matches,
 * adding signature headers when the endpoint has a shared secret. The sync and async senders share
 * CreateRequest and MatchesEventFilter and call the endpoints one after another. They report
 * success only when no matching endpoint failed. A failure at any endpoint fails the whole sink,
 * so a pipeline retry posts to every matching endpoint again, including those that already
 * accepted the event. The sink is always critical, so the entry's overall state waits on it.
 */
using AppProfileSafe.Core.Events.Pipeline;
using AppProfileSafe.Core.Webhook;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AppProfileSafe.Core.Events.Sinks;

/// <summary>
/// Primary webhook sink adapter. Uses <see cref="WebhookConfiguration.Endpoints"/> plus
/// <see cref="WebhookConfiguration.Enabled"/> and a per-endpoint <c>Events</c> filter.
/// </summary>
public class WebhookEventSink : IEventSink
{
    private readonly WebhookConfiguration _config;
    private readonly WebhookSignatureService _signature;
    private readonly HttpClient _http;

    public string SinkId => "webhook-primary";

    /// <summary>
    /// Off when Enabled is false or the endpoint list is empty.
    /// </summary>
    public bool IsEnabled => _config.Enabled && _config.Endpoints.Count > 0;

    public bool IsCritical => true;

    public WebhookEventSink(WebhookConfiguration config, WebhookSignatureService signature, HttpClient http)
    {
        _config = config;
        _signature = signature;
        _http = http;
    }

    public SinkSendResult TrySend(ProfileSafeEvent evt, int timeoutSeconds)
    {
        // Serialized once, so the signed text and the body posted to every endpoint are the same
        // string.
        var json = JsonSerializer.Serialize(evt);
        string? lastError = null;
        int? lastHttpStatus = null;
        var failures = 0;

        foreach (var endpoint in _config.Endpoints)
        {
            if (!MatchesEventFilter(endpoint, evt))
                continue;

            try
            {
                // Built inside the try, so an exception from EndpointSecurity.Validate counts as
                // this endpoint's failure instead of stopping the loop.
                var request = CreateRequest(endpoint, evt, json);
                using var cts = new CancellationTokenSource(
                    TimeSpan.FromSeconds(endpoint.TimeoutSeconds > 0 ? endpoint.TimeoutSeconds : timeoutSeconds));
                // The endpoint's TimeoutSeconds wins when positive, else the pipeline's value; a
                // timeout cancels Send and is caught below as a failure.
                var response = _http.Send(request, cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    failures++;
                    lastHttpStatus = (int)response.StatusCode;
                    lastError = $"{endpoint.Url}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception ex)
            {
                failures++;
                lastError = $"{endpoint.Url}: {ex.Message}";
            }
        }

        // Only the last failure's text and status are reported; if no endpoint matches the filter,
        // nothing is sent and the result is success.
        return failures == 0
            ? new SinkSendResult { Success = true }
            : new SinkSendResult { Success = false, HttpStatus = lastHttpStatus, Error = lastError };
    }

    public async Task<SinkSendResult> TrySendAsync(
        ProfileSafeEvent evt, int timeoutSeconds, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.Serialize(evt);
        string? lastError = null;
        int? lastHttpStatus = null;
        var failures = 0;

        foreach (var endpoint in _config.Endpoints)
        {
            if (!MatchesEventFilter(endpoint, evt))
                continue;

            try
            {
                var request = CreateRequest(endpoint, evt, json);
                // Linked so that either the caller's token or the per-endpoint timeout cancels the
                // send.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(TimeSpan.FromSeconds(
                    endpoint.TimeoutSeconds > 0 ? endpoint.TimeoutSeconds : timeoutSeconds));

                var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    failures++;
                    lastHttpStatus = (int)response.StatusCode;
                    lastError = $"{endpoint.Url}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller (e.g. graceful host shutdown) asked us to stop, not a sink failure
                return new SinkSendResult { Success = false, Error = "Operation cancelled" };
            }
            catch (Exception ex)
            {
                // A per-endpoint timeout arrives here, because the filter above only takes the
                // caller's cancellation; it counts as a failure and the remaining endpoints are
                // still tried.
                failures++;
                lastError = $"{endpoint.Url}: {ex.Message}";
            }
        }

        return failures == 0
            ? new SinkSendResult { Success = true }
            : new SinkSendResult { Success = false, HttpStatus = lastHttpStatus, Error = lastError };
    }

    private HttpRequestMessage CreateRequest(WebhookEndpoint endpoint, ProfileSafeEvent evt, string json)
    {
        // Auth counts as in use when there is a shared secret or any non-empty header that
        // EndpointSecurity treats as an auth header; Validate gets the URL and that flag before
        // the request is built.
        var usesAuth = !string.IsNullOrEmpty(endpoint.SharedSecret) ||
                       endpoint.Headers.Any(h => !string.IsNullOrEmpty(h.Value) && EndpointSecurity.IsAuthHeaderName(h.Name));
        EndpointSecurity.Validate(endpoint.Url, usesAuth);

        var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        // Every request carries the event and operation ids, whether or not it is signed.
        request.Headers.Add("X-Event-Id", evt.EventId.ToString());
        request.Headers.Add("X-Operation-Id", evt.OperationId.ToString());

        if (!string.IsNullOrEmpty(endpoint.SharedSecret))
        {
            // Signature and timestamp are derived from the serialized body and the endpoint's
            // secret; endpoints without a secret get no signature headers.
            var sigHeaders = _signature.CreateHeaders(json, endpoint.SharedSecret);
            request.Headers.Add("X-Signature", sigHeaders.Signature);
            request.Headers.Add("X-Timestamp", sigHeaders.Timestamp);
        }

        // Custom headers are added after the standard ones and without header validation; entries
        // with an empty name or value are skipped.
        foreach (var header in endpoint.Headers)
        {
            if (!string.IsNullOrEmpty(header.Name) && !string.IsNullOrEmpty(header.Value))
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);
        }

        return request;
    }

    /// <summary>
    /// The filter is an exact case-insensitive match on the action. An
    /// empty filter or "All" matches every event.
    /// </summary>
    private static bool MatchesEventFilter(WebhookEndpoint endpoint, ProfileSafeEvent evt)
    {
        // Example: Events " apply , restore " matches Action "Apply" and "Restore" but not
        // "Remove". A null Action matches only an empty filter or "All", and "All" counts only
        // when it is the whole filter.
        if (string.IsNullOrWhiteSpace(endpoint.Events))
            return true;

        if (string.Equals(endpoint.Events.Trim(), "All", StringComparison.OrdinalIgnoreCase))
            return true;

        var actions = endpoint.Events.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return actions.Any(a => string.Equals(a, evt.Action, StringComparison.OrdinalIgnoreCase));
    }
}
