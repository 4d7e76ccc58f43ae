/*
 * Keeps the list of profile links encrypted on disk with the Windows data protection API
 * (CryptProtectData/CryptUnprotectData), which by default ties the data to the current user. Save
 * serializes the links to JSON, encrypts the UTF-8 bytes with Transform and overwrites the file.
 * Load reverses those steps and returns an empty list on any failure.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace NORRORIO.VPN;

static class SecretStore
{
    /// <summary>
    /// Tells the API never to show a prompt. If one would be needed, the call fails instead.
    /// </summary>
    const int UiForbidden = 1;

    [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    static extern nint LocalFree(nint memory);

    /// <summary>
    /// Copies the bytes into unmanaged memory, calls the API, copies the output back, then frees
    /// the output with LocalFree, as the API requires, and the input with FreeHGlobal. A failed
    /// call throws InvalidOperationException.
    /// </summary>
    internal static byte[] Transform(byte[] bytes, bool encrypt)
    {
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            Blob output;
            var ok = encrypt
                ? CryptProtectData(ref input, "NORRORIO VPN", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
            if (!ok) throw new InvalidOperationException("protected_store_unavailable");
            try
            {
                var result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, result.Length);
                return result;
            }
            finally
            {
                LocalFree(output.Data);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
        }
    }

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORRORIO", "VPN", "profiles.bin");

    /// <summary>
    /// The file is overwritten directly. An exception from Transform leaves the previous file
    /// untouched.
    /// </summary>
    public static void Save(string[] links)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllBytes(FilePath, Transform(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(links)), true));
    }

    public static string[] Load()
    {
        try
        {
            // A missing file, data encrypted by another user, or malformed JSON all land in the
            // catch below and produce an empty list.
            return JsonSerializer.Deserialize<string[]>(Encoding.UTF8.GetString(Transform(File.ReadAllBytes(FilePath), false))) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Its layout matches the native DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    struct Blob
    {
        public int Size;
        public nint Data;
    }
}
