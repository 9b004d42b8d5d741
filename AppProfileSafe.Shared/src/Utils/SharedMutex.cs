using System.Security.AccessControl;
using System.Security.Principal;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Named machine-wide mutexes that every authenticated user can open, so CLI, GUI and service
/// processes of different accounts serialise on the same resource.
/// </summary>
public static class SharedMutex
{
    /// <summary>Creates or opens <c>Global\{name}</c>.</summary>
    public static Mutex CreateForAuthenticatedUsers(string name)
    {
        string fullName = "Global\\" + name;
        if (!OperatingSystem.IsWindows())
        {
            return new Mutex(false, fullName);
        }

        var security = new MutexSecurity();
        security.AddAccessRule(new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            MutexRights.Synchronize | MutexRights.Modify,
            AccessControlType.Allow));
        return MutexAcl.Create(false, fullName, out _, security);
    }
}
