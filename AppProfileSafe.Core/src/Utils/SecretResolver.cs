/*
 * Returns the store's secret for the reference when the store gives a non-empty value. Otherwise
 * it falls back to the inline value, and logs a warning when that inline value is non-empty and a
 * logger is supplied.
 */
using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Utils;

public static class SecretResolver
{
    public static string? Resolve(string? inlineValue, string? credRef, ISecretStore? store, ILogger? logger = null, string? context = null)
    {
        if (!string.IsNullOrEmpty(credRef) && store != null)
        {
            var fromStore = store.GetSecret(credRef);
            if (!string.IsNullOrEmpty(fromStore))
                return fromStore;
        }

        if (!string.IsNullOrEmpty(inlineValue) && logger != null)
        {
            logger.LogWarning("SecretResolver", $"SECURITY: Using inline secret{(context != null ? $" for '{context}'" : "")}. Migrate to credential store reference (credRef) for secure storage.");
        }

        return inlineValue;
    }
}
