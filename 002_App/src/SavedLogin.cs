/*
 * Stores one login under a fixed target in the Windows credential store as a generic credential.
 * The password is kept as a UTF-16 blob. Save writes it, and Load reads it back but returns it
 * only if LoginForm still accepts it. Forget deletes it, and Invalidate does the same while
 * ignoring any failure.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

// "Parolamı Kaydet": the login in the Windows Credential Manager (advapi32). Where there is no such store (Mono on Linux),
// Save raises Win32Exception 1312 (no logon session) and Load/Forget/Invalidate do nothing.
internal static class SavedLogin
{
    const string Target = "WelriNor/Giris";
    /// <summary>
    /// Generic and LocalMachine are the credential type and persistence values. 1168 and 1312 are
    /// the Win32 error codes for "not found" and "no logon session".
    /// </summary>
    internal const int Generic = 1, LocalMachine = 2, NotFound = 1168, NoLogonSession = 1312;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct Credential { public int Flags, Type; public string TargetName, Comment; public long LastWritten; public int BlobSize; public IntPtr Blob; public int Persist, AttributeCount; public IntPtr Attributes; public string TargetAlias, UserName; }
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredWrite(ref Credential c, int flags);
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredRead(string target, int type, int flags, out IntPtr c);
    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CredDelete(string target, int type, int flags);
    [DllImport("advapi32.dll")] static extern void CredFree(IntPtr c);
    static bool Available { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
    public static void Save(string user, string password)
    {
        if (!Available) throw new Win32Exception(NoLogonSession);
        byte[] blob = System.Text.Encoding.Unicode.GetBytes(password ?? "");
        // At least one byte is allocated, so an empty password still gets a valid buffer.
        IntPtr mem = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
        try
        {
            Marshal.Copy(blob, 0, mem, blob.Length);
            var c = new Credential { Type = Generic, TargetName = Target, UserName = user, BlobSize = blob.Length, Blob = mem, Persist = LocalMachine };
            if (!CredWrite(ref c, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { for (int i = 0; i < blob.Length; i++) Marshal.WriteByte(mem, i, 0); Marshal.FreeHGlobal(mem); }
    }
    public static bool Load(out string user, out string password)
    {
        user = password = null;
        if (!Available) return false;
        IntPtr p;
        if (!CredRead(Target, Generic, 0, out p)) return false;
        try
        {
            var c = (Credential)Marshal.PtrToStructure(p, typeof(Credential));
            // BlobSize counts bytes, and UTF-16 uses two per character: a 16-byte blob is read as
            // 8 characters.
            user = c.UserName ?? ""; password = c.BlobSize > 0 ? Marshal.PtrToStringUni(c.Blob, c.BlobSize / 2) : "";
        }
        finally { CredFree(p); }
        // A stored login that no longer authenticates is reported as absent, and both outputs are
        // reset to null.
        if (LoginForm.Authenticate(user, password)) return true;
        user = password = null; return false;
    }
    public static void Forget()
    {
        if (!Available) return;
        // A missing credential is not an error. Any other failure is raised as a Win32Exception.
        if (!CredDelete(Target, Generic, 0)) { int error = Marshal.GetLastWin32Error(); if (error != NotFound) throw new Win32Exception(error); }
    }
    public static void Invalidate() { try { Forget(); } catch { } }
}
