/*
 * Encrypts and decrypts strings with Windows DPAPI through crypt32 P/Invoke. Koru and Coz convert
 * between text, UTF-8 bytes and base64, and both delegate to Calistir, which copies the bytes into
 * unmanaged memory, calls the matching DPAPI function and frees both buffers.
 */
using System.Runtime.InteropServices;

namespace ElmeMex.Masaustu.Data;

/// <summary>Windows DPAPI sarmalayicisi. Anahtar makineye ve Windows
/// kullanicisina bagli: baska makinede/kullanicida cozulmez.</summary>
public static class KorumaliVeri
{
    /// <summary>
    /// This flag makes DPAPI fail rather than show any prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x01;

    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string? szDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>Verilen duz metin icin base64 sifreli blob uretir.</summary>
    public static string Koru(string duz)
    {
        // Empty input returns "" without calling DPAPI, while a DPAPI failure here throws, unlike
        // in Coz.
        if (string.IsNullOrEmpty(duz)) return "";
        byte[] giris = System.Text.Encoding.UTF8.GetBytes(duz);
        byte[] cikis = Calistir(giris, koru: true);
        return Convert.ToBase64String(cikis);
    }

    /// <summary>Verilen base64 sifreli blob'u (Koru ile uretilmis) duz metne cevirir.
    /// Hatali/bos girdi -> "".</summary>
    public static string Coz(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return "";
        // Bad base64, a blob from another user or machine, or any other error all end up as "".
        try { return System.Text.Encoding.UTF8.GetString(Calistir(Convert.FromBase64String(base64), koru: false)); }
        catch { return ""; }
    }

    private static byte[] Calistir(byte[] giris, bool koru)
    {
        var ga = new DATA_BLOB();
        var gc = new DATA_BLOB();
        // At least one byte is allocated so that an empty array still gets a valid pointer.
        IntPtr gp = Marshal.AllocHGlobal(giris.Length == 0 ? 1 : giris.Length);
        try
        {
            Marshal.Copy(giris, 0, gp, giris.Length);
            ga.cbData = giris.Length;
            ga.pbData = gp;

            bool basari = koru
                ? CryptProtectData(ref ga, "CyvoDor", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref gc)
                : CryptUnprotectData(ref ga, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref gc);
            if (!basari)
                throw new InvalidOperationException("DPAPI hatası (kod " + Marshal.GetLastWin32Error() + ").");

            var sonuc = new byte[gc.cbData];
            Marshal.Copy(gc.pbData, sonuc, 0, gc.cbData);
            return sonuc;
        }
        finally
        {
            Marshal.FreeHGlobal(gp);
            // The input buffer came from AllocHGlobal and is freed with FreeHGlobal. DPAPI
            // allocates the output itself, and it is released with LocalFree only when the call
            // produced one.
            if (gc.pbData != IntPtr.Zero) LocalFree(gc.pbData);
        }
    }
}
