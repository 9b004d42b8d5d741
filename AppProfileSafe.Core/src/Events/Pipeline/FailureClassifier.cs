/*
 * Decides whether a failed send is worth retrying, judging by the HTTP status or else the error
 * text, and when the next try is due, using exponential backoff with jitter. BackoffPolicy
 * supplies the delay bounds.
 */
using System;

namespace AppProfileSafe.Core.Events.Pipeline;

public static class FailureClassifier
{
    /// <summary>Classify an HTTP response code (or exception message when there is none).</summary>
    public static FailureClass Classify(int? httpStatus, string? error)
    {
        // A status, when present, decides alone and the error text is ignored; any code not
        // listed, including 2xx and 3xx, counts as transient.
        if (httpStatus is int code)
        {
            return code switch
            {
                >= 500 and <= 599 => FailureClass.Transient,
                400 or 401 or 403 or 404 or 405 or 409 or 422 => FailureClass.Permanent,
                402 or 406 or 407 or 408 or 429 => FailureClass.Transient, // yes, 429 and 408 are transient
                _ => FailureClass.Transient
            };
        }

        if (string.IsNullOrEmpty(error))
            return FailureClass.Transient;

        // Checks run in order and the first match wins: "TLS handshake timed out" is transient
        // because the timeout test comes first.
        var lower = error.ToLowerInvariant();
        if (lower.Contains("timeout") || lower.Contains("timed out"))
            return FailureClass.Transient;
        if (lower.Contains("dns") || lower.Contains("name resolution"))
            return FailureClass.Transient;
        if (lower.Contains("connection refused") || lower.Contains("unreachable"))
            return FailureClass.Transient;
        if (lower.Contains("certificate") || lower.Contains("ssl") || lower.Contains("tls"))
            return FailureClass.Permanent;
        if (lower.Contains("authentication") || lower.Contains("unauthorized"))
            return FailureClass.Permanent;

        return FailureClass.Transient;
    }

    /// <summary>Compute the next attempt time after the given attempt number (1-based).</summary>
    public static DateTime ComputeNextAttemptUtc(int attemptCount, BackoffPolicy? policy = null)
    {
        // A null policy falls back to a fresh default with a 5s base and a 600s cap.
        var p = policy ?? BackoffPolicy.Default;

        // Exponential delay capped at MaxSeconds
        var exponential = Math.Min(p.BaseSeconds * Math.Pow(2, Math.Min(attemptCount, 10)), p.MaxSeconds);

        // ±25% jitter to avoid synchronized retries across sinks
        var jitter = exponential * 0.25 * (Random.Shared.NextDouble() * 2 - 1);
        // With the defaults, attempts 1 to 6 give 10, 20, 40, 80, 160 and 320 seconds before
        // jitter, and attempt 7 hits the 600s cap. The exponent stops at 10, and jitter is added
        // after the cap, so a delay can reach 750s; the floor keeps every delay at BaseSeconds or
        // more.
        var delaySeconds = Math.Max(p.BaseSeconds, exponential + jitter);

        return DateTime.UtcNow.AddSeconds(delaySeconds);
    }
}

public class BackoffPolicy
{
    /// <summary>
    /// Each access returns a new instance, so changing one policy never changes the default.
    /// </summary>
    public static BackoffPolicy Default => new();

    public double BaseSeconds { get; set; } = 5;

    public double MaxSeconds { get; set; } = 600; // 10 minutes
}
