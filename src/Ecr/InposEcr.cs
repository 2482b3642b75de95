/*
 * Wraps the native In-Pos ECR library with a static API that turns Turkish-named calls into raw
 * native calls and casts their integer results to EcrHata and related enums. Connection settings
 * are read from Ayarlar on every property access, so configuration changes are seen without
 * restarting. The class has no fields, so any connection or sale state lives in the native library
 * between calls. The file groups the calls as connecting (Baglan/Kapat), then status and session
 * calls, then the sale flow from SatisBaslat through items and payments to SatisBitir or
 * SatisIptal.
 */
using System.Runtime.InteropServices;
using System.Text;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Ecr;

/// <summary>
/// In-Pos ECR sarmalayıcısı (<c>inposext.dll</c>).
/// </summary>
public static class InposEcr
{
    /// <summary>
    /// Library name shared by every DllImport in N.
    /// </summary>
    private const string Dll = "inposext.dll";

    /// <summary>Ayarlar'daki <c>EcrAktif=1</c> ise true.</summary>
    public static bool Aktif => Ayarlar.Al("EcrAktif") == "1";

    /// <summary>
    /// A null setting becomes an empty string; Baglan rejects any value whose trimmed length is not
    /// exactly 12.
    /// </summary>
    public static string Sicil => (Ayarlar.Al("EcrSicil") ?? "").Trim();

    public static string Ip => (Ayarlar.Al("EcrIp") ?? "").Trim();

    /// <summary>
    /// Baglan casts this to ushort, so only values from 0 to 65535 reach the native call unchanged.
    /// </summary>
    public static int Port => Ayarlar.Tam("EcrPort", 4242);

    /// <summary>
    /// Math.Max runs before the uint cast, so a configured 0 or -5 becomes 1 instead of wrapping to
    /// a huge unsigned number.
    /// </summary>
    public static uint AppNo =>
        (uint)Math.Max(1, Ayarlar.Tam("EcrAppNo", 60982));

    /// <summary>
    /// Appends a NUL byte so the native side receives a zero-terminated UTF-8 string.
    /// </summary>
    private static byte[] U8(string s) => Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>char[97] ad alanını doldur (null-padded).</summary>
    public static byte[] Ad97(string ad)
    {
        // The buffer is always 97 bytes, and at most 96 are copied, so the last byte stays zero as
        // a terminator.
        var b = new byte[97];
        var bytes = Encoding.UTF8.GetBytes(ad ?? "");
        // Truncation counts bytes, not characters: 50 two-byte characters give 100 bytes, and only
        // the first 96 are kept.
        Array.Copy(bytes, b, Math.Min(bytes.Length, 96));
        return b;
    }

    private static string Ad97Coz(byte[] name)
    {
        // Reads up to the first zero byte, or the whole array if there is none, which reverses
        // Ad97's padding.
        var z = Array.IndexOf(name, (byte)0);
        if (z < 0) z = name.Length;
        return Encoding.UTF8.GetString(name, 0, z);
    }

    /// <summary>inposext.dll build damgası.</summary>
    public static string Surum()
    {
        // Any exception, such as a missing DLL, yields an empty string; a null pointer also yields
        // "".
        try { var p = N.inposext_version(); return p != IntPtr.Zero ? Marshal.PtrToStringAnsi(p) ?? "" : ""; }
        catch { return ""; }
    }

    /// <summary>DLL'in son hata detay kodu.</summary>
    public static int HataDetay()
    {
        // Returns 0 when the native call throws.
        try { return N.inposext_error_detail(); } catch { return 0; }
    }

    /// <summary>ECR'ye bağlan; bağlantı hatasında en fazla <paramref name="denemeSayisi"/> kez dener.</summary>
    public static EcrHata Baglan(int denemeSayisi = 30, uint timeout = 700)
    {
        // Validation order matters: a disabled ECR reports NotInitialized even if the serial
        // number is also invalid.
        if (!Aktif) return EcrHata.NotInitialized;
        if (Sicil.Length != 12) return EcrHata.InvalidArgument;
        // Both buffers are built once and reused by every retry.
        var sicil = U8(Sicil);
        var ip = U8(string.IsNullOrEmpty(Ip) ? "0.0.0.0" : Ip);
        // If denemeSayisi is 0 or negative, the loop never runs and Connection is returned.
        var sonKod = EcrHata.Connection;
        for (var i = 0; i < denemeSayisi; i++)
        {
            sonKod = (EcrHata)N.inposext_initialize(AppNo, sicil, ip, (ushort)Port, timeout);
            // Only a Connection result triggers another attempt; Ok and every other code end the
            // loop at once. With the defaults, that allows up to 30 attempts with a 700 timeout
            // each.
            if (sonKod != EcrHata.Connection) return sonKod;
        }
        return sonKod;
    }

    /// <summary>Açık bağlantıyı kapat.</summary>
    public static void Kapat()
    {
        // Exceptions are swallowed, so closing is callable even when the DLL could not be loaded.
        try { N.inposext_close(); } catch { }
    }

    /// <summary>Aynı processin her soketini kapat.</summary>
    public static void HepsiniKapat()
    {
        // Like Kapat, this ignores any exception from the native call.
        try { N.inposext_close_all(); } catch { }
    }

    // ---------------------------------------------------------------
    // Durum / oturum
    // ---------------------------------------------------------------

    /// <summary>ECR + satış durumu.</summary>
    public static EcrHata Durum(out EcrDurum ecr, out SatisDurum satis, uint timeout = 3000)
    {
        // The raw ints are cast to the enums without range checks, and the out values are set even
        // when rc reports failure.
        int e = 0, s = 0;
        int rc = N.inposext_ecr_sale_state(timeout, out e, out s);
        ecr = (EcrDurum)e;
        satis = (SatisDurum)s;
        return (EcrHata)rc;
    }

    /// <summary>Sadece ECR durumu.</summary>
    public static EcrHata EcrDurumu(out EcrDurum ecr, uint timeout = 3000)
    {
        int e = 0;
        int rc = N.inposext_ecr_state(timeout, out e);
        ecr = (EcrDurum)e;
        return (EcrHata)rc;
    }

    /// <summary>Kasiyer oturumunu aç (<c>inposext_login</c>); kapanışta <see cref="Logout"/>.</summary>
    public static EcrHata Login(uint timeout = 5000) => (EcrHata)N.inposext_login(timeout);

    public static EcrHata Logout(uint timeout = 5000) => (EcrHata)N.inposext_logout(timeout);

    /// <summary>
    /// The name goes through U8, so it is sent as a plain zero-terminated string with no 96-byte
    /// limit, unlike Ad97.
    /// </summary>
    public static EcrHata KasiyerAdi(string ad, uint timeout = 3000) => (EcrHata)N.inposext_set_cashier_name(timeout, U8(ad));

    /// <summary>ECR tuşlarını kilitle (<c>inposext_block_ecr_keys</c>); açmak için <see cref="TuslariAc"/>.</summary>
    public static EcrHata TuslariKilitle()
    {
        // Unlike Login or SatisBaslat, a thrown exception here is mapped to NotInitialized instead
        // of propagating.
        try { return (EcrHata)N.inposext_block_ecr_keys(); } catch { return EcrHata.NotInitialized; }
    }

    /// <summary>ECR tuşlarını tekrar aç.</summary>
    public static EcrHata TuslariAc()
    {
        try { return (EcrHata)N.inposext_unblock_ecr_keys(); } catch { return EcrHata.NotInitialized; }
    }

    // ---------------------------------------------------------------
    // Satış akışı
    // ---------------------------------------------------------------

    public static EcrHata SatisBaslat(uint timeout = 5000) => (EcrHata)N.inposext_start_sale(timeout);

    public static EcrHata SatisIptal(uint timeout = 5000) => (EcrHata)N.inposext_cancel_sale(timeout);

    /// <summary>Satır ekleme (<c>inposext_add_sale_item</c>).</summary>
    public static EcrHata KalemEkle(ref EcrKalem kalem, out EcrToplam toplam, uint timeout = 5000)
    {
        // The totals start zeroed and are passed by ref for the native side to fill; kalem is also
        // by ref, so the caller's item can come back changed.
        toplam = new EcrToplam();
        return (EcrHata)N.inposext_add_sale_item(timeout, ref kalem, ref toplam);
    }

    /// <summary>
    /// No timeout is passed for payments or for ending a sale, unlike most other sale calls.
    /// </summary>
    public static EcrHata OdemeEkle(EcrOdemeTipi tip, ulong tutarKurus) =>
        (EcrHata)N.inposext_add_payment((int)tip, tutarKurus);

    public static EcrHata SatisBitir(EcrOdemeTipi tip) => (EcrHata)N.inposext_end_sale((int)tip);

    public static EcrHata SatisDurumu(out SatisDurum satis, out EcrToplam toplam, out EcrFisNo fis, uint timeout = 5000)
    {
        int s = 0;
        // Both structs are zeroed first so that ref marshaling has defined contents for the native
        // side to overwrite.
        toplam = new EcrToplam();
        fis = new EcrFisNo();
        int rc = N.inposext_sale_state(timeout, out s, ref toplam, ref fis);
        satis = (SatisDurum)s;
        return (EcrHata)rc;
    }

    /// <summary>Fiş verisi — <c>inposext_receipt_data</c>.</summary>
    public static EcrHata FisVerisi(ref EcrFisNo fis, out EcrToplam toplam, uint timeout = 5000)
    {
        // The caller fills fis to pick the receipt; totals come back in the fresh toplam.
        toplam = new EcrToplam();
        return (EcrHata)N.inposext_receipt_data(timeout, ref fis, ref toplam);
    }

    /// <summary>8 oran kolonu KDV — <c>inposext_vat_data_of_sale</c>.</summary>
    public static EcrHata KdvVerisi(out EcrKdvVeri veri, uint timeout = 5000)
    {
        // Each of the three arrays gets eight entries before the struct is passed by ref, matching
        // the eight rate columns named in the summary.
        veri = new EcrKdvVeri
        {
            vatRates = new uint[8],
            vatAmounts = new ulong[8],
            amounts = new ulong[8],
        };
        return (EcrHata)N.inposext_vat_data_of_sale(timeout, ref veri);
    }

    /// <summary>Kısım adı ve KDV oranı — <c>inposext_section_data</c>.</summary>
    public static EcrHata KisimBilgi(byte section, out string ad, out int kdvOran, uint timeout = 3000)
    {
        // Reuses the item struct as a query: only section and a 97-byte name buffer are set before
        // the call.
        var kalem = new EcrKalem { name = new byte[97], section = section };
        var rc = (EcrHata)N.inposext_section_data(timeout, ref kalem);
        ad = rc == EcrHata.Ok ? Ad97Coz(kalem.name) : "";
        // The KDV rate is read from the multiplier field; on failure the method returns an empty
        // name and 0.
        kdvOran = rc == EcrHata.Ok ? (int)kalem.multiplier : 0;
        return rc;
    }

    public static EcrHata SatisLimiti(out ulong limitKurus, uint timeout = 3000)
    {
        limitKurus = 0;
        ulong l = 0;
        // The limit is copied out whatever rc is, so on failure it is whatever the native call
        // left in l.
        var rc = N.inposext_sale_limit(timeout, ref l);
        limitKurus = l;
        return (EcrHata)rc;
    }

    public static EcrHata KagitKontrol(uint timeout = 3000) =>
        (EcrHata)N.inposext_check_printer_paper(timeout);

    // ---------------------------------------------------------------
    // Low-level DllImport'lar
    // ---------------------------------------------------------------

    private static class N
    {
        /// <summary>
        /// Raw cdecl imports; every int result is cast to EcrHata by a wrapper, and byte[]
        /// arguments carry U8 or Ad97 buffers.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr inposext_version();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_initialize(uint applicationNo, byte[] ecrSerialNo, byte[] address, ushort port, uint timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void inposext_close();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void inposext_close_all();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_login(uint timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_logout(uint timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_set_cashier_name(uint timeout, byte[] name);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_ecr_state(uint timeout, out int ecrState);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_ecr_sale_state(uint timeout, out int ecrState, out int saleState);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_start_sale(uint timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_add_sale_item(uint timeout, ref EcrKalem item, ref EcrToplam totals);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_add_payment(int paymentType, ulong amount);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_end_sale(int paymentType);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_cancel_sale(uint timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_sale_state(uint timeout, out int saleState, ref EcrToplam totals, ref EcrFisNo receipt);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_receipt_data(uint timeout, ref EcrFisNo receipt, ref EcrToplam totals);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_vat_data_of_sale(uint timeout, ref EcrKdvVeri vatData);

        /// <summary>
        /// Used by KisimBilgi, which reads back name and multiplier from the same struct.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_section_data(uint timeout, ref EcrKalem item);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_block_ecr_keys();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_unblock_ecr_keys();

        /// <summary>
        /// The limit is passed by ref, so SatisLimiti's local l is both its input and its result.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_sale_limit(uint timeout, ref ulong limit);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_check_printer_paper(uint timeout);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int inposext_error_detail();
    }
}
