/*
 * Checks every configured webhook endpoint in turn with a HEAD request and summarizes the results
 * as Ok, Warn or Fail. It reports Skip when webhooks are off or the endpoint list is empty.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using AppProfileSafe.Core.Events.Sinks;
using AppProfileSafe.Core.Webhook;

namespace AppProfileSafe.Core.Health.Checks;

public class WebhookHealthCheck : IHealthCheck
{
    private readonly WebhookConfiguration _config;

    public string Name => "Webhook";

    public WebhookHealthCheck(WebhookConfiguration config)
    {
        _config = config;
    }

    public HealthCheckResult Execute()
    {
        if (!_config.Enabled || _config.Endpoints.Count == 0)
        {
            return new HealthCheckResult { Name = Name, Status = "Skip", Detail = "Webhooks disabled or no endpoints configured", LatencyMs = 0 };
        }

        var sw = Stopwatch.StartNew();
        int failed = 0;
        string detail = string.Empty;

        foreach (var endpoint in _config.Endpoints)
        {
            try
            {
                // Validation runs before any request. If it throws, the endpoint counts as failed
                // and no request is sent.
                EndpointSecurity.Validate(endpoint.Url, carriesCredentials: false);

                // Each endpoint gets its own client with a 5-second timeout. Requests run one
                // after another, so LatencyMs is the total for all endpoints.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var req = new HttpRequestMessage(HttpMethod.Head, endpoint.Url);
                var res = http.Send(req);
                
                if (!res.IsSuccessStatusCode)
                {
                    failed++;
                    // Detail is overwritten on each failure, so only the last failing endpoint is
                    // reported.
                    detail = $"{endpoint.Url}: HTTP {(int)res.StatusCode}";
                }
            }
            catch (Exception ex)
            {
                failed++;
                detail = $"{endpoint.Url}: {ex.Message}";
            }
        }

        int total = _config.Endpoints.Count;
        if (failed == 0)
        {
            return new HealthCheckResult { Name = Name, Status = "Ok", Detail = $"{total} endpoint(s) reachable", LatencyMs = sw.ElapsedMilliseconds };
        }
        
        // All failing gives Fail; some failing gives Warn. For example, 1 failure out of 3 reports
        // Warn with '1/3 endpoint(s) failed'.
        return new HealthCheckResult { 
            Name = Name, 
            Status = failed == total ? "Fail" : "Warn", 
            Detail = $"{failed}/{total} endpoint(s) failed. Last: {detail}", 
            LatencyMs = sw.ElapsedMilliseconds 
        };
    }
}
