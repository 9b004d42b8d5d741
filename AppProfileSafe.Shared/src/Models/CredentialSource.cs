namespace AppProfileSafe.Shared.Models;

/// <summary>Where did we get this credential?</summary>
public enum CredentialSource
{
    /// <summary>
    /// None means no credential has been obtained yet.
    /// </summary>
    None,
    CommandLine,
    CredentialManager,
    GuiSession,
    CurrentSession
}
