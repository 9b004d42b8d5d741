namespace AppProfileSafe.Shared.Utils;

/// <summary>Stores and retrieves secrets by credential reference.</summary>
public interface ISecretStore
{
    /// <summary>
    /// Returns null when nothing is stored under the given reference.
    /// </summary>
    string? GetSecret(string credRef);
    void SetSecret(string credRef, string value);
    void DeleteSecret(string credRef);
}
