using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Translation;

/// <summary>
/// Secrets kept in the Windows Credential Manager as generic credentials of the current user. An
/// absent credential reads as an empty string, and saving an empty string deletes it.
/// </summary>
internal static class CredentialStore
{
    /// <summary>
    /// Targets are per-user generic credential names. Reads, writes and deletes all use
    /// GenericType, so a credential of another type under the same name is never touched.
    /// </summary>
    private const string ProxyPasswordTarget = "FoxTranslate/ProxyPassword";
    private const string FoxMtKeyTarget = "FoxTranslate/FoxMtKey";
    private const string ObsoleteTranslatorTarget = "FoxTranslate/DeepLApiKey";
    private const uint GenericType = 1;
    private const uint PersistLocalMachine = 2;
    /// <summary>
    /// Win32 error for a target that has no credential. Read maps it to an empty string, and Remove
    /// ignores it.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Field order and types must match the native CREDENTIALW layout. CredRead output is
    /// marshalled into this struct, and CredWrite reads it back the same way.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    /// <summary>
    /// Removes the credential of the translator the program no longer offers.
    /// </summary>
    public static void Delete() => Remove(ObsoleteTranslatorTarget);

    public static string LoadProxyPassword() => Read(ProxyPasswordTarget);

    public static void SaveProxyPassword(string password) => Write(ProxyPasswordTarget, password);

    public static string LoadFoxMtKey() => Read(FoxMtKeyTarget);

    public static void SaveFoxMtKey(string key) => Write(FoxMtKeyTarget, key);

    public static void DeleteFoxMtKey() => Remove(FoxMtKeyTarget);

    /// <summary>
    /// Reads both secrets in turn. A Win32Exception from either read aborts the snapshot.
    /// </summary>
    public static CredentialSnapshot LoadSnapshot() => new(LoadFoxMtKey(), LoadProxyPassword());

    private static string Read(string target)
    {
        if (!CredRead(target, GenericType, 0, out var pointer))
        {
            var error = Marshal.GetLastPInvokeError();
            // Any failure other than a missing credential is raised, not hidden as an empty
            // secret.
            return error == ErrorNotFound ? string.Empty : throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            return credential.CredentialBlobSize == 0
                ? string.Empty
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            // The buffer belongs to CredRead and must go back through CredFree, even when
            // marshalling throws.
            CredFree(pointer);
        }
    }

    private static void Write(string target, string secret)
    {
        // Null or empty means "no secret", so the credential is deleted and the next Load returns
        // an empty string.
        if (string.IsNullOrEmpty(secret))
        {
            Remove(target);
            return;
        }
        var blob = Encoding.Unicode.GetBytes(secret);
        // CredentialBlob is a raw pointer, so the bytes go to unmanaged memory. They are released
        // in finally whether or not CredWrite succeeds.
        var buffer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = GenericType,
                TargetName = target,
                CredentialBlobSize = (uint)blob.Length,
                CredentialBlob = buffer,
                Persist = PersistLocalMachine,
                UserName = Environment.UserName
            };
            // An existing credential with the same target and type is replaced.
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static void Remove(string target)
    {
        // A missing credential counts as already deleted, so removing twice never throws.
        if (!CredDelete(target, GenericType, 0) && Marshal.GetLastPInvokeError() is var error and not ErrorNotFound)
        {
            throw new Win32Exception(error);
        }
    }
}
