/*
 * Loaded webhook settings: a master on-off switch plus the endpoints.
 */
using System.Collections.Generic;

namespace AppProfileSafe.Core.Webhook;

public sealed class WebhookConfiguration
{
    public bool Enabled { get; set; }

    public List<WebhookEndpoint> Endpoints { get; set; } = new();
}
