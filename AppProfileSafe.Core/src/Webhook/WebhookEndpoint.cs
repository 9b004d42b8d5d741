/*
 * Endpoint and header settings whose defaults match the loader's fallbacks: all events, a
 * 10-second timeout and 3 retries. Each secret can be given inline or as a credential reference.
 */
using System.Collections.Generic;

namespace AppProfileSafe.Core.Webhook;

public sealed class WebhookEndpoint
{
    public string Url { get; set; } = string.Empty;

    public string Events { get; set; } = "All";

    public List<WebhookHeader> Headers { get; set; } = new();

    public string? SharedSecret { get; set; }
    public string? SharedSecretCredRef { get; set; }

    public int TimeoutSeconds { get; set; } = 10;

    public int RetryCount { get; set; } = 3;
}

public sealed class WebhookHeader
{
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public string? ValueCredRef { get; set; }
}
