using System.Drawing;
using System.Drawing.Imaging;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Stok resmi okuma — resmi TEK SEFER okur, süreç içi önbellekte tutar;
/// önce disk önbelleğine, yoksa SQL'e bakar.
///
/// Cache per-process static; firma değiştirirse temizlenir.
/// </summary>
public static class ResimServis
{
    /// <summary>
    /// Entries are keyed by stock id alone, not by company, so the cache must be cleared when the
    /// company changes. A stored null means "no image" and is returned without any disk or SQL
    /// read.
    /// </summary>
    static readonly Dictionary<int, Image?> _cache = new();
    static readonly object _kilit = new();

    /** Ürün menüsü resmi: 1024 kenar, JPEG 85. */
    public const int MenuMaxKenar = 1024;
    public const long MenuKalite = 85L;

    /// <summary>
    /// One folder per company, so the same stock id in another company never reads this file. The
    /// file holds the bytes exactly as read from the table.
    /// </summary>
    static string DiskYolu(int firmaId, int stokid) => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyvoDor", "resim_onbellek", firmaId.ToString(), $"{stokid}.jpg");

    /// <summary>
    /// Stok resmini döner; kayıt yoksa null. Hata durumunda sessiz null — resim
    /// opsiyonel metaveri, formu çökertmemeli.
    /// </summary>
    public static Image? Getir(int stokid)
    {
        // Zero and negative ids are never looked up and never cached.
        if (stokid <= 0) return null;

        lock (_kilit)
        {
            // A cached null is also returned here, so a missing, failed or offline lookup is not
            // retried until the entry is removed or the cache is cleared.
            if (_cache.TryGetValue(stokid, out var cached)) return cached;
        }

        // Without a session user, company 0 is used for both the disk path and the query.
        int firmaId = Oturum.Kullanici?.FirmaId ?? 0;

        // 1) önce DİSK; önbellekte varsa SQL'e hiç gitmez.
        var diskten = DiskOku(firmaId, stokid);
        if (diskten is not null)
        {
            // The lock is not held across the load, so two threads can both read the same id. The
            // later store replaces the earlier one.
            lock (_kilit) { _cache[stokid] = diskten; }
            return diskten;
        }

        // Çevrimdışıyken SQL denemek her gösterimde takılma demekti; bilerek boş
        // önbelleğe alınır ki sonraki ziyaretler de hızlı olsun.
        if (OfflineSenkronServis.Cevrimdisi)
        {
            // This null stays cached after the connection returns, until Kaydet removes the entry
            // or CacheBosalt clears the cache.
            lock (_kilit) { _cache[stokid] = null; }
            return null;
        }

        Image? bulunan = null;

        try
        {
            var bay = SpHelper.Skaler(
                @"SELECT TOP 1 RESIM FROM STOKRESIM WITH (NOLOCK)
                  WHERE FIRMAID=@F AND STOKID=@S AND ISNULL(SIL,0)<>-2",
                ("@F", firmaId), ("@S", stokid));
            // Any query that completes marks the app online, even when no row came back.
            OfflineSenkronServis.CevrimiciIsaretle();

            // Null, DBNull or empty bytes leave bulunan null, and that null is cached below.
            if (bay is byte[] ham && ham.Length > 0)
            {
                // MemoryStream kapatılırsa Image da kapatılır — Bitmap stream'e
                // bağlı kalmasın diye kopyayı Bitmap'e al, stream'i serbest bırak.
                using var ms = new MemoryStream(ham);
                using var img = Image.FromStream(ms);
                bulunan = new Bitmap(img);

                // Bir sonraki girişte de hızlı olsun diye ham baytı diske yaz.
                // Yazma hatası uygulamayı engellemesin — sessiz geçilir.
                DiskYaz(firmaId, stokid, ham);
            }
        }
        catch
        {
            // An exception from decoding the bytes also lands here and marks the app offline, the
            // same as a query failure.
            OfflineSenkronServis.CevrimdisiIsaretle();
            bulunan = null;
        }

        lock (_kilit)
        {
            // Every caller gets this same instance until the entry is replaced.
            _cache[stokid] = bulunan;
        }
        return bulunan;
    }

    /** Diskten okur; yoksa/hatalıysa null (sessiz — SQL'e düşülür). */
    static Image? DiskOku(int firmaId, int stokid)
    {
        try
        {
            var yol = DiskYolu(firmaId, stokid);
            if (!System.IO.File.Exists(yol)) return null;

            using var ms = new MemoryStream(System.IO.File.ReadAllBytes(yol));
            using var img = Image.FromStream(ms);
            return new Bitmap(img); // ms serbest kalınca Image yaşamasın
        }
        catch { return null; } // bozuk/eksik dosya = yok say, SQL'e düş
    }

    static void DiskYaz(int firmaId, int stokid, byte[] bayt)
    {
        try
        {
            var yol = DiskYolu(firmaId, stokid);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(yol)!);
            System.IO.File.WriteAllBytes(yol, bayt); // disk hatası asla UI'ı engellemez
        }
        catch { }
    }

    /// <summary>
    /// Verilen stokların diskte olmayan resimlerini 20'şerlik gruplar halinde
    /// SQL'den okuyup diske yazar.
    ///
    /// DÖNÜŞ: indirilen resim sayısı.
    /// </summary>
    public static int TusResimleriIndir(IEnumerable<int> stokIdler)
    {
        var k = Oturum.Kullanici!;

        // Zaten diskte olanları atla; sayfalı gelsin (20/sayfa).
        var eksik = stokIdler.Where(x => x > 0)
                             .Distinct()
                             .Where(x => !System.IO.File.Exists(DiskYolu(k.FirmaId, x)))
                             .ToList();

        int sayac = 0;
        const int sayfa = 20;
        for (int i = 0; i < eksik.Count; i += sayfa)
        {
            // Example: 45 missing ids give batches of 20, 20 and 5.
            var grup = eksik.Skip(i).Take(sayfa).ToList();
            try
            {
                // The ids are ints, so the joined list holds only numbers, for example "IN
                // (3,7,12)".
                foreach (System.Data.DataRow r in SpHelper.SorguTablo(
                    @"SELECT STOKID, RESIM FROM STOKRESIM WITH (NOLOCK)
                        WHERE FIRMAID=@F AND ISNULL(SIL,0)<>-2 AND STOKID IN (" +
                        string.Join(",", grup) + ")", ("@F", k.FirmaId)).Rows)
                {
                    if (r["RESIM"] is not byte[] ham || ham.Length == 0) continue;
                    DiskYaz(k.FirmaId, r.Tam("STOKID", 0), ham);
                    // DiskYaz swallows its own failures, so this counts rows that had bytes, not
                    // files confirmed on disk. The memory cache is not updated.
                    sayac++;
                }
            }
            catch { break; } // hata olursa kalan gruplar denenmez
        }
        return sayac;
    }

    /** Dosyadan okuyup küçültür (varsayılan 200 kenar, JPEG 72). */
    public static (byte[] Bayt, int Genislik, int Yukseklik) DosyadanKucult(
        string yol, int maxKenar = 200, long kalite = 72L)
    {
        using var img = Image.FromFile(yol);
        return Kucult(img, maxKenar, kalite);
    }

    public static (byte[] Bayt, int Genislik, int Yukseklik) Kucult(
        Image kaynak, int maxKenar = 200, long kalite = 72L)
    {
        // Only shrinks. A 3000x2000 image with maxKenar 200 gives 200/3000 and ends up 200x133. An
        // 800x600 image with maxKenar 1024 keeps a ratio of 1.
        double oran = Math.Min(1.0, maxKenar / (double)Math.Max(kaynak.Width, kaynak.Height));
        // A 5000x10 image would round to height 0, so Max(1, …) keeps it at 1 pixel.
        int genislik = Math.Max(1, (int)Math.Round(kaynak.Width * oran));
        int yukseklik = Math.Max(1, (int)Math.Round(kaynak.Height * oran));

        using var hedef = new Bitmap(genislik, yukseklik);
        using (var g = Graphics.FromImage(hedef))
        {
            // Yüksek kaliteli bikübik yeniden boyutlandırma; yukarı ölçeklenmez.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            // JPEG has no alpha channel, so transparent areas come out white instead of black.
            g.Clear(Color.White);
            g.DrawImage(kaynak, 0, 0, genislik, yukseklik);
        }

        using var ms = new MemoryStream();
        // First throws if no JPEG encoder is installed.
        var jpegCodec = ImageCodecInfo.GetImageEncoders()
                                       .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using (var sizeEnc = new EncoderParameters(1))
        {
            sizeEnc.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, kalite);
            hedef.Save(ms, jpegCodec, sizeEnc);
        }
        return (ms.ToArray(), genislik, yukseklik);
    }

    /// <summary>STOKID-bazlı upsert; önbellek ve disk kopyası düşürülür.</summary>
    public static void Kaydet(int stokid, byte[] bayt, int w, int h)
    {
        var k = Oturum.Kullanici!;
        SpHelper.SorguCalistir(
            @"IF EXISTS (SELECT 1 FROM STOKRESIM WHERE FIRMAID=@F AND STOKID=@S AND ISNULL(SIL,0)<>-2)
                UPDATE STOKRESIM SET RESIM=@R, UZANTI='jpg', GENISLIK=@W, YUKSEKLIK=@H,
                       EDIT_DATE=GETDATE(), EDIT_USERID=@U
                WHERE FIRMAID=@F AND STOKID=@S AND ISNULL(SIL,0)<>-2;
              ELSE
                INSERT INTO STOKRESIM (FIRMAID, SUBEID, STOKID, RESIM, UZANTI, GENISLIK, YUKSEKLIK, SIL, ADD_DATE, ADD_USERID)
                VALUES (@F, @SUBE, @S, @R, 'jpg', @W, @H, 0, GETDATE(), @U);",
            ("@F", k.FirmaId), ("@SUBE", k.SubeId), ("@S", stokid),
            ("@R", bayt), ("@W", w), ("@H", h), ("@U", k.NovaUserId));

        // Removing the entry, rather than storing null, makes the next Getir read the new image
        // again.
        lock (_kilit) { _cache.Remove(stokid); }

        // Disk önbelleğini de sil — yenisi gelsin. Dosya yoksa sessiz.
        try { System.IO.File.Delete(DiskYolu(k.FirmaId, stokid)); } catch { }
    }

    /// <summary>Soft-delete (SIL=-2 + DEL audit).</summary>
    public static void Sil(int stokid)
    {
        var k = Oturum.Kullanici!;
        SpHelper.SorguCalistir(
            @"UPDATE STOKRESIM SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE FIRMAID=@F AND STOKID=@S AND ISNULL(SIL,0)<>-2",
            ("@F", k.FirmaId), ("@S", stokid), ("@U", k.NovaUserId));

        // Storing null makes Getir return "no image" at once, without touching disk or SQL.
        lock (_kilit) { _cache[stokid] = null; }

        // Disk önbelleğini de sil. Dosya yoksa sessiz.
        try { System.IO.File.Delete(DiskYolu(k.FirmaId, stokid)); } catch { }
    }

    /// <summary>Firma değişince cache'i sıfırla — formlar tekrar okur.</summary>
    public static void CacheBosalt()
    {
        // Disk files are left in place. They sit in per-company folders.
        lock (_kilit) { _cache.Clear(); }
    }
}
