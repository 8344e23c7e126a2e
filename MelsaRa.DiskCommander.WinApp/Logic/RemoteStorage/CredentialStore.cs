using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;

/// <summary>
/// Generic credentials of the current user in the Windows credential store (Credential Manager).
/// </summary>
internal static class CredentialStore
{
    /// <summary>
    /// The values the Win32 credential API uses for a generic credential, for persistence on the
    /// local machine, and for ERROR_NOT_FOUND.
    /// </summary>
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// The field order and widths follow the native CREDENTIALW layout, with LastWritten holding
    /// the FILETIME as one 64-bit value; reordering or retyping a field breaks the marshalling.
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
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    /// <summary>Reads an entry; false when there is none.</summary>
    public static bool TryRead(string target, out string userName, out string secret)
    {
        userName = secret = string.Empty;
        if (!CredRead(target, CredTypeGeneric, 0, out nint pointer))
            return false;
        try
        {
            // The structure is copied out, strings included, before CredFree releases the native
            // buffer in finally.
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            userName = credential.UserName ?? string.Empty;
            // Save stores the secret as UTF-16 with no terminator, so the byte size halves into a
            // character count: 24 bytes give 12 characters.
            secret = credential.CredentialBlobSize > 0
                ? Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2)
                : string.Empty;
            return true;
        }
        finally
        {
            // CredFree runs only after a successful read; a failed CredRead has returned before
            // the try.
            CredFree(pointer);
        }
    }

    /// <summary>Creates or replaces an entry.</summary>
    public static void Save(string target, string userName, string secret)
    {
        // UTF-16 here matches the halving in TryRead; another encoding would read back garbled.
        byte[] blob = Encoding.Unicode.GetBytes(secret);
        // At least one byte is allocated, so an empty secret still has a buffer to point at while
        // its size stays 0.
        nint buffer = Marshal.AllocCoTaskMem(Math.Max(1, blob.Length));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                UserName = userName,
                CredentialBlob = buffer,
                CredentialBlobSize = blob.Length,
                Persist = CredPersistLocalMachine,
            };
            // The last error is taken straight after CredWrite, before any other call can
            // overwrite it.
            if (!CredWrite(ref credential, 0))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            // The blob buffer is freed whether CredWrite succeeded or threw.
            Marshal.FreeCoTaskMem(buffer);
        }
    }

    /// <summary>Removes an entry; a missing one is no error.</summary>
    public static void Delete(string target)
    {
        // Only ERROR_NOT_FOUND is tolerated; any other failure to delete throws.
        if (!CredDelete(target, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() != ErrorNotFound)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
}
