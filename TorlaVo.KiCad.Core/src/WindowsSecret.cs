using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Generic credentials in the Windows Credential Manager, where Git Credential Manager and
/// wincred look up a remote's user name and secret. Failures become a PluginException.
/// </summary>
internal static class WindowsSecret
{
    /// <summary>
    /// CRED_TYPE_GENERIC, CRED_PERSIST_LOCAL_MACHINE (kept across logon sessions on this machine)
    /// and ERROR_NOT_FOUND.
    /// </summary>
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// The field order and types must match the Win32 CREDENTIALW layout exactly. LastWritten
    /// stands in for the 64-bit FILETIME.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    public static void Write(string target, string userName, byte[] secret)
    {
        // At least one byte is allocated, so an empty secret still has a valid buffer while its
        // blob size stays 0.
        var blob = Marshal.AllocHGlobal(Math.Max(1, secret.Length));
        try
        {
            Marshal.Copy(secret, 0, blob, secret.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = secret.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = userName,
            };
            if (!CredWrite(ref credential, 0))
                throw new PluginException("Windows Credential Manager is unavailable. Use a session-only connection.",
                    innerMessage: new Win32Exception(Marshal.GetLastWin32Error()).Message);
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// Deleting a credential that is not there does nothing.
    /// </summary>
    public static void Delete(string target)
    {
        // The error is read immediately after the call. A missing credential (1168) is ignored,
        // and any other error throws.
        if (!CredDelete(target, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() is var error && error != ErrorNotFound)
            throw new PluginException("Windows Credential Manager is unavailable. Use a session-only connection.",
                innerMessage: new Win32Exception(error).Message);
    }
}
