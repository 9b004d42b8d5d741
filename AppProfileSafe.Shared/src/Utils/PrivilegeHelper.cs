using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Detects Administrator privileges (cached once per process) and exposes the
/// correct <see cref="AccessControlSections"/> for raw-filesystem enumeration.
/// </summary>
/// <remarks>
/// Standard users lack <c>SeSecurityPrivilege</c>, which is required to read
/// SACL content (directory Audit section). Requesting it raw throws
/// <see cref="System.UnauthorizedAccessException"/> — so standard users must
/// request only the Access and Owner sections.
/// </remarks>
public static class PrivilegeHelper
{
    /// <summary>
    /// Evaluated once when the type initializes; a token change later in the process is not
    /// reflected.
    /// </summary>
    private static readonly bool _isAdmin = DetectAdmin();

    /// <summary>True when the current process is running with Administrator token.</summary>
    public static bool IsAdmin => _isAdmin;

    /// <summary>
    /// The appropriate ACL sections to request when reading raw NTFS directories.
    /// Standard users must use Access|Owner only (SACL reads need SeSecurityPrivilege).
    /// </summary>
    public static AccessControlSections AclSections
        => _isAdmin
            ? AccessControlSections.Audit | AccessControlSections.Access | AccessControlSections.Owner
            : AccessControlSections.Access | AccessControlSections.Owner;

    private static bool DetectAdmin()
    {
        try
        {
            // Returning false off Windows makes AclSections fall back to Access|Owner, which is
            // the request a standard user can make.
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure while querying the token counts as non-admin, so the Audit section is
            // never requested on an uncertain result.
            return false;
        }
    }
}
