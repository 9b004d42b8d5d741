/*
 * Gets identity facts from Windows. The user name comes from the first source that applies, in a
 * fixed order: SAM name when domain-joined, dsregcmd UPN when Azure AD joined, the
 * USERPRINCIPALNAME variable, then Environment.UserName. The tenant id is parsed from dsregcmd
 * /status text. The DNS domain is tried via DsGetDcName, then NetGetJoinInformation, then the IP
 * stack. The Try helpers catch failures and return null or all-false, while the public tenant and
 * domain resolvers throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using AppProfileSafe.Shared.Utils;

namespace AppProfileSafe.Core.Utils;

/// <summary>
/// Resolves the interactive user name, the Azure AD tenant id and the Active Directory DNS domain
/// of the current machine according to its join state.
/// </summary>
public static class UserEnvironmentResolver
{
    /// <summary>
    /// Flag for DsGetDcNameW that asks for the domain name in DNS form rather than as a flat name.
    /// </summary>
    private const uint DS_RETURN_DNS_NAME = 0x40000000;

    public static string ResolveSanitizedUserName()
    {
        return PathUtil.SanitizeUserName(ResolveRawUserNameAccordingToJoinState());
    }

    /// <summary>
    /// Non-Windows systems go straight to Environment.UserName. On Windows the SAM name is used
    /// only when the machine is domain-joined, so other machines fall through to the UPN sources.
    /// Every result is trimmed.
    /// </summary>
    internal static string ResolveRawUserNameAccordingToJoinState()
    {
        if (OperatingSystem.IsWindows())
        {
            var samAccountName = TryGetSamAccountNameFromWindowsIdentity();
            if (!string.IsNullOrWhiteSpace(samAccountName) && IsDomainJoined())
                return samAccountName;
        }

        if (OperatingSystem.IsWindows())
        {
            var dsRegCmdStatus = TryGetDsRegCmdStatus();
            if (dsRegCmdStatus.AzureAdJoined && !string.IsNullOrWhiteSpace(dsRegCmdStatus.UserPrincipalName))
                return dsRegCmdStatus.UserPrincipalName.Trim();

            var userPrincipalName = Environment.GetEnvironmentVariable("USERPRINCIPALNAME");
            if (!string.IsNullOrWhiteSpace(userPrincipalName))
                return userPrincipalName.Trim();
        }

        return (Environment.UserName ?? string.Empty).Trim();
    }

    private static string? TryGetSamAccountNameFromWindowsIdentity()
    {
        try
        {
            var name = WindowsIdentity.GetCurrent()?.Name;
            if (string.IsNullOrWhiteSpace(name))
                return null;

            var separatorIndex = name.IndexOf('\\');
            if (separatorIndex >= 0 && separatorIndex < name.Length - 1)
                return name[(separatorIndex + 1)..].Trim();

            return name.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static bool IsDomainJoined()
    {
        try
        {
            // TryGetJoinDomainName also reports a "workgroup" join name as joined; a machine in
            // that workgroup is not domain-joined.
            var joinName = TryGetJoinDomainName(out var isDomainJoined);
            return isDomainJoined && !string.Equals(joinName, "workgroup", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Runs dsregcmd /status hidden and scrapes its text. Standard output is read to the end before
    /// the wait, so stdout cannot fill while waiting. If the process has not exited within 5
    /// seconds, it is killed along with its child processes. That case, a missing executable, a
    /// failed start and any exception all give an all-false status with no UPN.
    /// </summary>
    private static DsRegCmdStatus TryGetDsRegCmdStatus()
    {
        try
        {
            var dsregPath = SystemExecutable.TryResolve("dsregcmd.exe");
            if (dsregPath is null)
                return new DsRegCmdStatus(false, false, null);

            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = dsregPath,
                Arguments = "/status",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null)
                return new DsRegCmdStatus(false, false, null);

            var output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(entireProcessTree: true); }
                catch { /* best-effort cleanup */ }
                return new DsRegCmdStatus(false, false, null);
            }

            // Matches lines such as "AzureAdJoined : YES" in any letter case, with any spacing
            // around the colon. The UPN is the rest of its line, trimmed.
            var azureAdJoined = Regex.IsMatch(output, @"AzureAdJoined\s*:\s*YES", RegexOptions.IgnoreCase);
            var domainJoined = Regex.IsMatch(output, @"DomainJoined\s*:\s*YES", RegexOptions.IgnoreCase);
            var match = Regex.Match(output, @"UserPrincipalName\s*:\s*(?<upn>[^\r\n]+)", RegexOptions.IgnoreCase);
            var userPrincipalName = match.Success ? match.Groups["upn"].Value.Trim() : null;
            return new DsRegCmdStatus(azureAdJoined, domainJoined, userPrincipalName);
        }
        catch
        {
            return new DsRegCmdStatus(false, false, null);
        }
    }

    /// <summary>
    /// Unlike the status probe, this throws InvalidOperationException when the process cannot start
    /// or no TenantId line is found. The label match is case-sensitive, and the id is the run of
    /// hex digits and hyphens after it, so a GUID-formatted value is captured.
    /// </summary>
    public static string GetTenantIdFromDsRegCmd()
    {
        var psi = new ProcessStartInfo
        {
            FileName = SystemExecutable.Resolve("dsregcmd.exe"),
            Arguments = "/status",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var proc = Process.Start(psi);
        if (proc == null)
            throw new InvalidOperationException("Failed to start dsregcmd.");
        string output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();

        var match = Regex.Match(output, @"TenantId\s*:\s*(?<id>[a-fA-F0-9\-]+)");
        if (!match.Success)
            throw new InvalidOperationException("TenantId not found in dsregcmd output.");

        return match.Groups["id"].Value.Trim();
    }

    /// <summary>
    /// Resolves the machine's Active Directory DNS domain.
    /// </summary>
    public static string ResolveDomainName()
    {
        // Sources are tried in order: the domain controller lookup, then the join name when it is
        // dotted or equals "workgroup", then the IP stack's domain name when it is dotted. A flat
        // join name such as CORP is skipped. Results are normalized, so "corp.example.com."
        // becomes "corp.example.com". Failure throws, with a message that depends on the join
        // state.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("AD DNS domain resolution is supported on Windows only.");

        var domainFromControllerInfo = TryGetDnsDomainViaDsGetDcName();
        if (!string.IsNullOrWhiteSpace(domainFromControllerInfo))
            return NormalizeDnsName(domainFromControllerInfo);

        var joinedDomain = TryGetJoinDomainName(out var isDomainJoined);
        if (isDomainJoined && !string.IsNullOrWhiteSpace(joinedDomain))
        {
            if (LooksLikeDnsName(joinedDomain) || string.Equals(joinedDomain, "workgroup", StringComparison.OrdinalIgnoreCase))
                return NormalizeDnsName(joinedDomain);
        }

        var networkDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        if (!string.IsNullOrWhiteSpace(networkDomain) && LooksLikeDnsName(networkDomain))
            return NormalizeDnsName(networkDomain);

        if (!isDomainJoined)
            throw new InvalidOperationException("AD DNS domain could not be determined because the machine is not domain-joined.");

        throw new InvalidOperationException("AD DNS domain could not be determined on a domain-joined machine.");
    }

    /// <summary>
    /// Trims whitespace and every trailing dot, so " corp.example.com. " becomes
    /// "corp.example.com".
    /// </summary>
    private static string NormalizeDnsName(string value)
    {
        return value.Trim().TrimEnd('.');
    }

    /// <summary>
    /// A rough DNS-name test: corp.example.com passes, while CORP, DOMAIN\x and names with spaces
    /// fail.
    /// </summary>
    private static bool LooksLikeDnsName(string value)
    {
        return value.Contains('.') && !value.Contains('\\') && !value.Contains(' ');
    }

    /// <summary>
    /// Passing null for computer, domain and site asks about the local computer's own domain. The
    /// structure is copied into managed strings before the finally block frees the native buffer,
    /// so that order must be kept. A non-zero result, a null buffer or any exception gives null.
    /// </summary>
    private static string? TryGetDnsDomainViaDsGetDcName()
    {
        var buffer = IntPtr.Zero;
        try
        {
            var result = DsGetDcNameW(null, null, IntPtr.Zero, null, DS_RETURN_DNS_NAME, out buffer);
            if (result != 0 || buffer == IntPtr.Zero)
                return null;

            var info = Marshal.PtrToStructure<DOMAIN_CONTROLLER_INFO>(buffer);
            return info.DomainName;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
                NetApiBufferFree(buffer);
        }
    }

    /// <summary>
    /// isDomainJoined starts false, so every early exit reports not joined. It becomes true for a
    /// domain join status, and also whenever the name is "workgroup". The name is copied before the
    /// buffer is freed.
    /// </summary>
    private static string? TryGetJoinDomainName(out bool isDomainJoined)
    {
        isDomainJoined = false;

        var nameBuffer = IntPtr.Zero;
        try
        {
            var status = NetGetJoinInformation(null, out nameBuffer, out var joinStatus);
            if (status != 0 || nameBuffer == IntPtr.Zero)
                return null;

            isDomainJoined = joinStatus == NetJoinStatus.NetSetupDomainName;
            var name = Marshal.PtrToStringUni(nameBuffer);
            if (string.Equals(name, "workgroup", StringComparison.OrdinalIgnoreCase))
                isDomainJoined = true;
            return name;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (nameBuffer != IntPtr.Zero)
                NetApiBufferFree(nameBuffer);
        }
    }

    /// <summary>
    /// Snapshot of the dsregcmd fields. Every failure path builds it with false, false and null.
    /// </summary>
    private readonly struct DsRegCmdStatus
    {
        public DsRegCmdStatus(bool azureAdJoined, bool domainJoined, string? userPrincipalName)
        {
            AzureAdJoined = azureAdJoined;
            DomainJoined = domainJoined;
            UserPrincipalName = userPrincipalName;
        }

        public bool AzureAdJoined { get; }
        public bool DomainJoined { get; }
        public string? UserPrincipalName { get; }
    }

    /// <summary>
    /// Member order gives the values 0 to 3 that the native join status returns, so reordering or
    /// inserting members would misread the result.
    /// </summary>
    private enum NetJoinStatus
    {
        NetSetupUnknownStatus,
        NetSetupUnjoined,
        NetSetupWorkgroupName,
        NetSetupDomainName
    }

    /// <summary>
    /// Field order and types must match the native structure, because PtrToStructure maps it
    /// sequentially. The Unicode charset reads each string pointer as UTF-16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOMAIN_CONTROLLER_INFO
    {
        public string? DomainControllerName;
        public string? DomainControllerAddress;
        public uint DomainControllerAddressType;
        public Guid DomainGuid;
        public string? DomainName;
        public string? DnsForestName;
        public uint Flags;
        public string? DcSiteName;
        public string? ClientSiteName;
    }

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DsGetDcNameW(
        string? ComputerName,
        string? DomainName,
        nint DomainGuid,
        string? SiteName,
        uint Flags,
        out nint DomainControllerInfo);

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int NetGetJoinInformation(
        string? lpServer,
        out nint lpNameBuffer,
        out NetJoinStatus bufferType);

    [DllImport("Netapi32.dll", SetLastError = true)]
    private static extern int NetApiBufferFree(nint Buffer);
}
