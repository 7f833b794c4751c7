/*
 * Remembers a successful login per site in a DPAPI-encrypted marker file and checks it later. Save
 * and Valid build the same text, a fixed version header plus the site URL normalized by
 * CloudflareAuth, so a marker matches only the site it was saved for. Protect does the encryption
 * and decryption for both. When IsolatedTestPath is set, it moves the file out of the per-user
 * application data folder.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class LoginSession
{
    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout of a byte count followed by a pointer, so the field order
    /// must stay as is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int size;
        public IntPtr data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob input, string description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr data);

    /// <summary>
    /// PackageCheck sets this to a temporary file; null means the default location built below.
    /// </summary>
    internal static string IsolatedTestPath;

    private static string FilePath
    {
        get
        {
            return IsolatedTestPath ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syncer", "login-session.bin");
        }
    }

    /// <summary>
    /// Copies the bytes to unmanaged memory, runs DPAPI in the chosen direction and copies the
    /// result back; flag 1 forbids UI prompts. The finally blocks release both buffers even when
    /// the call fails.
    /// </summary>
    private static byte[] Protect(byte[] bytes, bool encrypt)
    {
        Blob input = new Blob { size = bytes.Length, data = Marshal.AllocHGlobal(bytes.Length) };
        try
        {
            Marshal.Copy(bytes, 0, input.data, bytes.Length);
            Blob output;
            bool ok = encrypt
                ? CryptProtectData(ref input, "Syncer login", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out output);
            if (!ok) throw new System.IO.IOException("Windows DPAPI error " + Marshal.GetLastWin32Error());
            try
            {
                byte[] result = new byte[output.size]; Marshal.Copy(output.data, result, 0, result.Length); return result;
            }
            finally { LocalFree(output.data); }
        }
        finally { Marshal.FreeHGlobal(input.data); }
    }

    internal static void Save(string site)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
        System.IO.File.WriteAllBytes(FilePath, Protect(Encoding.UTF8.GetBytes(
            "SyncerSession-v2\n" + CloudflareAuth.NormalizeSiteUrl(site)), true));
    }

    /// <summary>
    /// Any failure is swallowed and reads as false: an unreadable file, one that will not decrypt
    /// for this user, or text from another site.
    /// </summary>
    internal static bool Valid(string site)
    {
        try
        {
            return System.IO.File.Exists(FilePath) && Encoding.UTF8.GetString(Protect(
                System.IO.File.ReadAllBytes(FilePath), false)) ==
                "SyncerSession-v2\n" + CloudflareAuth.NormalizeSiteUrl(site);
        }
        catch { return false; }
    }

    internal static bool RoundTripTest()
    {
        byte[] sample = Encoding.UTF8.GetBytes("isolated-test");
        return Encoding.UTF8.GetString(Protect(Protect(sample, true), false)) == "isolated-test";
    }
}
