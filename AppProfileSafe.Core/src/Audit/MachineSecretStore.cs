using AppProfileSafe.Shared.Logging;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Audit;

/// <summary>
/// Machine-wide secrets that only administrators can read: one file per secret under
/// <c>&lt;CommonApplicationData&gt;/IT-Consulting Brabenia/AppProfileSafe/Secrets</c>, written with the
/// restricted permissions of <see cref="FileAclHelper.WriteAllTextRestricted"/> (administrators,
/// SYSTEM and the writing account). Holds the audit HMAC key.
/// </summary>
public sealed class MachineSecretStore : ISecretStore
{
    private readonly ILogger _logger;
    private readonly string _folder;

    public MachineSecretStore(ILogger logger)
        : this(logger, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IT-Consulting Brabenia",
            "AppProfileSafe",
            "Secrets"))
    {
    }

    /// <summary>Keeps the secrets in <paramref name="folder"/> instead of the machine data folder.</summary>
    internal MachineSecretStore(ILogger logger, string folder)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
    }

    /// <summary>
    /// Null when the secret was never stored; a secret that exists but cannot be read throws
    /// (e.g. <see cref="UnauthorizedAccessException"/> for a non-administrator).
    /// </summary>
    public string? GetSecret(string credRef)
    {
        string path = PathFor(credRef);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    /// <summary>Throws when the secret cannot be written with restricted permissions.</summary>
    public void SetSecret(string credRef, string value)
    {
        if (!FileAclHelper.WriteAllTextRestricted(PathFor(credRef), value, _logger))
        {
            throw new UnauthorizedAccessException($"Secret '{credRef}' could not be stored with restricted permissions in '{_folder}'.");
        }
    }

    public void DeleteSecret(string credRef)
    {
        string path = PathFor(credRef);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private string PathFor(string credRef)
    {
        // The reference becomes a file name, so it may not name another folder.
        if (string.IsNullOrWhiteSpace(credRef) || credRef is "." or ".." ||
            credRef.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || credRef.Contains('\\'))
        {
            throw new ArgumentException($"Invalid secret reference '{credRef}'.", nameof(credRef));
        }

        return Path.Combine(_folder, credRef);
    }
}
