using System;

namespace AppProfileSafe.Core.Events.Sinks
{
    /// <summary>
    /// Shared outbound-endpoint guardrails for event sinks.
    /// </summary>
    public static class EndpointSecurity
    {
        /// <summary>
        /// Throws InvalidOperationException if the URL is malformed, not http/https, or — when the
        /// request will carry credentials — not https. Credentials (API key, bearer token, basic auth)
        /// must never traverse a plaintext channel.
        /// </summary>
        public static void Validate(string url, bool carriesCredentials)
        {
            // Relative URLs are rejected, so a bare host name without a scheme fails here.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                throw new InvalidOperationException($"Invalid endpoint URL: '{url}'.");
            }

            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException($"Endpoint must use http or https, not '{uri.Scheme}': '{url}'.");
            }

            // Plain HTTP is allowed only when no credentials are sent; checked before any auth
            // header is added.
            if (carriesCredentials && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidOperationException($"Refusing to send credentials to a non-HTTPS endpoint: '{url}'. Use https://.");
            }
        }

        /// <summary>
        /// True if the header name is an auth-bearing header. Used for secret masking in displayed configs / diagnostic logs.
        /// </summary>
        public static bool IsAuthHeaderName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Substring match, so names like "X-Auth-Token" or "client_secret" count as auth
            // headers, as may unrelated names containing "token".
            var n = name.ToLowerInvariant();
            return n.Contains("authorization") ||
                   n.Contains("bearer") ||
                   n.Contains("token") ||
                   n.Contains("secret") ||
                   n.Contains("password") ||
                   n.Contains("apikey") ||
                   n.Contains("api-key");
        }
    }
}
