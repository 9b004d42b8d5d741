/*
 * Holds the result of a license check: validity flags plus license details, which may be null.
 */
using AppProfileSafe.Shared.Models;

namespace AppProfileSafe.Core.Models;

public sealed class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public bool IsGracePeriod { get; set; }
    public bool IsExpiringSoon { get; set; }
    public LicenseInfo? License { get; set; }
}
