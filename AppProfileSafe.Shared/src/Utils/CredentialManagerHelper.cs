/*
 * Wraps the Win32 credential functions for generic credentials. Reads copy the stored user name
 * and the UTF-16 secret into managed strings, then free the native buffer. Writes pass the secret
 * through unmanaged memory that is zeroed afterwards. Off Windows, reads find nothing, writes
 * throw, and deletes do nothing.
 */
using System.Runtime.InteropServices;

namespace AppProfileSafe.Shared.Utils;

/// <summary>
/// Reads and writes generic credentials in the Windows Credential Manager. Off Windows no
/// credential store is available and every lookup finds nothing.
/// </summary>
public static class CredentialManagerHelper
{
    /// <summary>
    /// Win32 CRED_TYPE_GENERIC.
    /// </summary>
    private const int CredTypeGeneric = 1;
    /// <summary>
    /// Win32 CRED_PERSIST_LOCAL_MACHINE: the credential survives logoff on this computer.
    /// </summary>
    private const int CredPersistLocalMachine = 2;

    /// <summary>Credential target for a UNC share root, as stored by <c>cmdkey /generic:</c>.</summary>
    public static string BuildTargetName(string shareRoot) => shareRoot.TrimEnd('\\', '/');

    /// <summary>Reads user name and password stored under the target; false when none is stored.</summary>
    public static bool ReadCredential(string targetName, out string username, out string password)
    {
        // Defaults the outputs so they are empty whenever false is returned.
        username = string.Empty;
        password = string.Empty;
        // The Windows check comes first, so advapi32 is never called on other systems.
        if (!OperatingSystem.IsWindows() || !CredReadW(targetName, CredTypeGeneric, 0, out IntPtr credPtr))
        {
            return false;
        }

        try
        {
            var cred = Marshal.PtrToStructure<Credential>(credPtr);
            username = cred.UserName ?? string.Empty;
            // The blob size is in bytes and each UTF-16 char is two bytes; a stored "abc" has size
            // 6 and reads back as 3 chars.
            password = cred.CredentialBlobSize > 0
                ? Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2)
                : string.Empty;
            return true;
        }
        finally
        {
            // Frees the buffer CredRead allocated, even if copying it fails.
            CredFree(credPtr);
        }
    }

    /// <summary>Stores a secret under the target, replacing an existing one.</summary>
    public static void WriteCredential(string targetName, string username, string secret)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("The Windows Credential Manager is not available on this system.");
        }

        // Copies the secret into unmanaged UTF-16 memory for the native call.
        IntPtr blob = Marshal.StringToCoTaskMemUni(secret);
        try
        {
            var cred = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = targetName,
                UserName = username,
                CredentialBlob = blob,
                CredentialBlobSize = (uint)(secret.Length * 2),
                Persist = CredPersistLocalMachine
            };
            if (!CredWriteW(ref cred, 0))
            {
                // Reads the error code that SetLastError captured for the failed call.
                throw new InvalidOperationException($"CredWrite failed (error {Marshal.GetLastWin32Error()}).");
            }
        }
        finally
        {
            // Zeroes the unmanaged copy before freeing it, whether or not the write succeeded.
            Marshal.ZeroFreeCoTaskMemUnicode(blob);
        }
    }

    /// <summary>Deletes the credential; nothing happens when none is stored.</summary>
    public static void DeleteCredential(string targetName)
    {
        if (OperatingSystem.IsWindows())
        {
            CredDeleteW(targetName, CredTypeGeneric, 0);
        }
    }

    /// <summary>
    /// Sequential layout with Unicode strings, mirroring the native CREDENTIALW structure field by
    /// field, so field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        /// <summary>
        /// Holds the native FILETIME's 64 bits as one value.
        /// </summary>
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// Returns false when no credential exists under the target and type.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredReadW(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWriteW(ref Credential credential, int flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDeleteW(string target, int type, int flags);

    /// <summary>
    /// Releases buffers that CredRead returned.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
