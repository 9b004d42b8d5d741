namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// <see cref="ISecretStore"/> over generic credentials in the Windows Credential Manager; the
/// credential reference is the target name. Off Windows nothing is stored and nothing is found.
/// </summary>
public sealed class CredentialManagerSecretStore : ISecretStore
{
    public string? GetSecret(string credRef) =>
        CredentialManagerHelper.ReadCredential(credRef, out _, out string secret) ? secret : null;

    public void SetSecret(string credRef, string value) =>
        CredentialManagerHelper.WriteCredential(credRef, "AppProfileSafe", value);

    public void DeleteSecret(string credRef) => CredentialManagerHelper.DeleteCredential(credRef);
}
