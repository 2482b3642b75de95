/*
 * Keeps a local list of registered e-invoice and e-despatch taxpayers in EFATURA_FIRMA and keeps
 * it in step with the GİB taxpayer list. Searches, saves and soft deletes run as SQL against the
 * central connection. The GİB methods use one pattern: read the branch's e-invoice credentials,
 * log in for a token, call the web service, and log out in a finally block. Posta Kutusu (PK)
 * values read from GİB are written both to EFATURA_FIRMA and to the matching MUH_HESAP account
 * cards. Most changes end with a LogServis entry.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Efatura;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// E-Fatura firma listesi işlemleri. Merkez tablo:
///  EFATURA_FIRMA (ID, VDNO, KODU, UNVANI, TIPI, FIRMATIPI, KAYITTARIHI, SIL). FIRMATIPI: 0=e-Fatura (INVOICE),
///  1=e-İrsaliye (DESPATCHADVICE).
/// </summary>
public static class EfaturaFirmaServis
{
    /// <summary>
    /// Expression-bodied, so DbBaglanti.MerkezDizesi() runs again on every access rather than being
    /// cached.
    /// </summary>
    static string Merkez => DbBaglanti.MerkezDizesi();

    /// <summary>Arama yalnız rakamsa VKN başı eşleşmesi, değilse unvanda aranan metin geçiyor mu.</summary>
    public static List<EfaturaFirmaKaydi> Ara(string arama, int maxSonuc = 200)
    {
        // A null search becomes empty, and an empty search returns an empty list without querying.
        arama = (arama ?? "").Trim();
        var sonuc = new List<EfaturaFirmaKaydi>();
        if (arama.Length == 0) return sonuc;
        // Digits only selects a VKN prefix match, so "123" matches VDNO "1234567890". Any other
        // text matches anywhere in UNVANI. Only the fixed clause text is spliced into the SQL; the
        // user text always goes in as @A.
        bool digit = arama.All(char.IsDigit);
        string where = digit ? "VDNO LIKE @A + '%'" : "UNVANI LIKE '%' + @A + '%'";
        var dt = SpHelper.SorguTablo(Merkez,
            $@"SELECT TOP (@N) ID, ISNULL(VDNO,'') VDNO, ISNULL(KODU,'') KODU, ISNULL(UNVANI,'') UNVANI,
                      ISNULL(TIPI,'') TIPI, ISNULL(FIRMATIPI,0) FIRMATIPI, KAYITTARIHI
               FROM EFATURA_FIRMA WITH (NOLOCK)
               WHERE ISNULL(SIL,0)=0 AND {where}
               ORDER BY KAYITTARIHI DESC",
            ("@N", maxSonuc), ("@A", arama));
        // Soft-deleted rows are excluded. Rows arrive newest first, capped at maxSonuc. A NULL
        // KAYITTARIHI becomes today's date.
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new EfaturaFirmaKaydi
            {
                Id = DrUzanti.Tam(r, "ID"),
                Vdno = DrUzanti.Str(r, "VDNO"),
                Kodu = DrUzanti.Str(r, "KODU"),
                Unvani = DrUzanti.Str(r, "UNVANI"),
                Tipi = DrUzanti.Str(r, "TIPI"),
                FirmaTipi = DrUzanti.Tam(r, "FIRMATIPI"),
                KayitTarihi = r["KAYITTARIHI"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["KAYITTARIHI"]),
            });
        return sonuc;
    }

    /// <summary>
    /// Same projection and NULL handling as Ara, with no search filter: the newest adet active
    /// rows.
    /// </summary>
    public static List<EfaturaFirmaKaydi> SonKayitlar(int adet = 100)
    {
        var sonuc = new List<EfaturaFirmaKaydi>();
        var dt = SpHelper.SorguTablo(Merkez,
            @"SELECT TOP (@N) ID, ISNULL(VDNO,'') VDNO, ISNULL(KODU,'') KODU, ISNULL(UNVANI,'') UNVANI,
                      ISNULL(TIPI,'') TIPI, ISNULL(FIRMATIPI,0) FIRMATIPI, KAYITTARIHI
               FROM EFATURA_FIRMA WITH (NOLOCK)
               WHERE ISNULL(SIL,0)=0
               ORDER BY KAYITTARIHI DESC", ("@N", adet));
        foreach (DataRow r in dt.Rows)
            sonuc.Add(new EfaturaFirmaKaydi
            {
                Id = DrUzanti.Tam(r, "ID"),
                Vdno = DrUzanti.Str(r, "VDNO"),
                Kodu = DrUzanti.Str(r, "KODU"),
                Unvani = DrUzanti.Str(r, "UNVANI"),
                Tipi = DrUzanti.Str(r, "TIPI"),
                FirmaTipi = DrUzanti.Tam(r, "FIRMATIPI"),
                KayitTarihi = r["KAYITTARIHI"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["KAYITTARIHI"]),
            });
        return sonuc;
    }

    /// <summary>Ekler (Id=0) veya mevcut kaydı günceller (Id&gt;0). Eklenen/değişen her kayıt loglanır.</summary>
    public static int Kaydet(EfaturaFirmaKaydi k)
    {
        // VKN cleaning comes before the empty check, so input that cleans to nothing is rejected.
        // Kodu and Unvani must be non-null, or Trim throws.
        k.Vdno = Vkn.Temizle(k.Vdno);
        k.Kodu = k.Kodu.Trim();
        k.Unvani = k.Unvani.Trim();
        if (k.Vdno.Length == 0) throw new Exception("VKN/TCKN boş olamaz.");
        if (k.Id <= 0)
        {
            // INSERT and SCOPE_IDENTITY run in one batch, so the returned ID is the row this call
            // created. SIL starts at 0, which makes the row visible to the search queries.
            object idSonuc = SpHelper.Skaler(Merkez,
                @"INSERT INTO EFATURA_FIRMA (VDNO, KODU, UNVANI, TIPI, FIRMATIPI, KAYITTARIHI, SIL)
                  VALUES (@VDNO, @KODU, @UNVANI, @TIPI, @FTIPI, @KTARIH, 0);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@VDNO", k.Vdno), ("@KODU", k.Kodu), ("@UNVANI", k.Unvani), ("@TIPI", k.Tipi),
                ("@FTIPI", k.FirmaTipi), ("@KTARIH", k.KayitTarihi));
            // The new ID is written back into k, so the caller's object and the return value
            // agree.
            k.Id = Convert.ToInt32(idSonuc);
            LogServis.Ekle("EFATURA_FIRMA", k.Id, "E-Fatura Firma Eklendi \\ " + k.Vdno + " — " + k.Unvani);
        }
        else
        {
            // Izle is called before the UPDATE and DuzeltLogla after it, so the log call brackets
            // the change; moving either one would misplace the logged state.
            var log = LogServis.Izle("EFATURA_FIRMA", "ID", k.Id);
            SpHelper.SorguCalistir(Merkez,
                @"UPDATE EFATURA_FIRMA SET VDNO=@VDNO, KODU=@KODU, UNVANI=@UNVANI, TIPI=@TIPI,
                         FIRMATIPI=@FTIPI, KAYITTARIHI=@KTARIH
                  WHERE ID=@ID",
                ("@VDNO", k.Vdno), ("@KODU", k.Kodu), ("@UNVANI", k.Unvani), ("@TIPI", k.Tipi),
                ("@FTIPI", k.FirmaTipi), ("@KTARIH", k.KayitTarihi), ("@ID", k.Id));
            log.DuzeltLogla(null);
        }
        return k.Id;
    }

    public static void Sil(int id, string vdno)
    {
        // A soft delete: SIL becomes -2, so every query filtering on ISNULL(SIL,0)=0 stops
        // returning the row. vdno is used only in the log text.
        SpHelper.SorguCalistir(Merkez, "UPDATE EFATURA_FIRMA SET SIL=-2 WHERE ID=@ID", ("@ID", id));
        LogServis.Sil("EFATURA_FIRMA", id, "E-Fatura Firma Silindi \\ " + vdno);
    }

    /// <summary>
    /// Şubenin e-Fatura kimlik bilgileriyle oturum açıp bu VKN'nin GİB mükellef kaydını sorgular.
    /// </summary>
    public static GibMukellefDetay GibdenSorgula(string vkn)
    {
        // An empty cleaned VKN throws before any web-service login is attempted.
        vkn = Vkn.Temizle(vkn);
        if (vkn.Length == 0) throw new Exception("Önce VKN/TCKN girin.");
        // Credentials come from the branch of the logged-in user. The address and user name must
        // be non-empty; the password is not checked here.
        var sube = EfaturaServis.SubeBilgisi(Oturum.Kullanici.SubeId);
        if (sube.EfaturaAutWsdl.Length == 0 || sube.EfaturaKullanici.Length == 0)
            throw new Exception("Şubenizin e-Fatura kimlik bilgileri (Parametreler → Şube) tanımlı değil.");
        string token = IzibizClient.Login(sube.EfaturaAutWsdl, sube.EfaturaKullanici, sube.EfaturaParola);
        // Logout runs in finally, so the token is released even when the lookup throws.
        try
        {
            return IzibizClient.GetGibUserListStreaming(sube.EfaturaAutWsdl, token, vkn);
        }
        finally
        {
            IzibizClient.Logout(sube.EfaturaAutWsdl, token);
        }
    }

    /// <summary>
    /// Yerel tabloda (EFATURA_FIRMA, e-Fatura tipi) bu VKN için kayıtlı en son Posta Kutusu (PK).
    /// Kayıt yoksa PkVar=false.
    /// </summary>
    public static (bool PkVar, string Pk) PkOku(string vkn)
    {
        vkn = Vkn.Temizle(vkn);
        // An empty VKN returns (false, "") without touching the database.
        if (vkn.Length == 0) return (false, "");
        // Only active e-invoice rows (FIRMATIPI 0) count. When several share a VKN, the newest
        // KAYITTARIHI wins, and ID DESC breaks ties.
        DataTable dt = SpHelper.SorguTablo(Merkez,
            @"SELECT TOP 1 ISNULL(KODU,'') KODU FROM EFATURA_FIRMA WITH (NOLOCK)
              WHERE VDNO=@V AND ISNULL(SIL,0)=0 AND ISNULL(FIRMATIPI,0)=0
              ORDER BY KAYITTARIHI DESC, ID DESC", ("@V", vkn));
        if (dt.Rows.Count == 0) return (false, "");
        return (true, DrUzanti.Str(dt.Rows[0], "KODU").Trim());
    }

    /// <summary>
    /// Hata mesajı, kullanıcı bilgisinin bulunamadığını mı söylüyor?
    /// </summary>
    public static bool PkHatasiMi(Exception ex)
    {
        // Lowercasing under tr-TR maps "KULLANICI BİLGİSİ BULUNAMADI" to "kullanıcı bilgisi
        // bulunamadı". The second pattern catches the same text written without Turkish letters.
        string mesaj = ex.Message.ToLower(new System.Globalization.CultureInfo("tr-TR"));
        return mesaj.Contains("kullanıcı bilgisi bulunamadı") || mesaj.Contains("kullanici bilgisi bulunamadi");
    }

    /// <summary>
    /// GİB'den PK'yi yeniden okur ve yerel tabloya yazar (varsa günceller, yoksa ekler); cari kartlara da
    /// yazar. GİB kaydı bulunamazsa ilk değer <c>false</c>.
    /// </summary>
    public static (bool GibBulundu, string EskiPk, string YeniPk) PkGibdenYenile(string vkn)
    {
        vkn = Vkn.Temizle(vkn);
        // The old PK is read before anything is written, so it can be returned and logged against
        // the new value.
        var (_, eskiPk) = PkOku(vkn);

        // Any exception from GibdenSorgula, including an empty VKN, propagates to the caller.
        GibMukellefDetay detay = GibdenSorgula(vkn);
        // When GİB has no record or no PK, nothing is written and the old PK comes back with an
        // empty new PK.
        if (!detay.Bulundu || string.IsNullOrWhiteSpace(detay.Kodu))
            return (false, eskiPk, "");

        string yeniPk = detay.Kodu.Trim();
        // If active e-invoice rows exist, every one of them gets the new PK. UNVANI changes only
        // when GİB supplied a non-empty name. Otherwise one row is inserted, with TIPI defaulting
        // to "ozel" and the date defaulting to today.
        SpHelper.SorguCalistir(Merkez,
            @"IF EXISTS (SELECT 1 FROM EFATURA_FIRMA WHERE VDNO=@V AND ISNULL(SIL,0)=0 AND ISNULL(FIRMATIPI,0)=0)
                UPDATE EFATURA_FIRMA SET KODU=@K, UNVANI=CASE WHEN @U<>'' THEN @U ELSE UNVANI END
                WHERE VDNO=@V AND ISNULL(SIL,0)=0 AND ISNULL(FIRMATIPI,0)=0
              ELSE
                INSERT INTO EFATURA_FIRMA (VDNO, KODU, UNVANI, TIPI, FIRMATIPI, KAYITTARIHI, SIL)
                VALUES (@V, @K, @U, @T, 0, @KT, 0)",
            ("@V", vkn), ("@K", yeniPk), ("@U", detay.Unvani ?? ""), ("@T", detay.Tipi ?? "ozel"),
            ("@KT", detay.KayitTarihi ?? DateTime.Today));
        // The log is written only when the PK really changed, compared case-insensitively. The log
        // row ID is 0 because no single record is meant.
        if (!eskiPk.Equals(yeniPk, StringComparison.OrdinalIgnoreCase))
            LogServis.Ekle("EFATURA_FIRMA", 0, $"Posta Kutusu Güncellendi \\ {vkn} \\ {eskiPk} >> {yeniPk}");
        // Account cards are written even when the PK is unchanged. CariPkYaz itself skips cards
        // that already hold it.
        CariPkYaz(vkn, yeniPk);
        return (true, eskiPk, yeniPk);
    }

    /// <summary>
    /// Bu firmadaki aynı VKN'li cari hesap kartlarına (MUH_HESAP.EFATURAPK) Posta Kutusunu yazar.
    /// </summary>
    public static void CariPkYaz(string vkn, string pk)
    {
        try
        {
            // Uses the SorguCalistir overload without the central connection string, unlike the
            // EFATURA_FIRMA queries. Cards are matched on the current user's FIRMAID and the
            // Vkn.SqlIfade form of VDNO. Cards already holding the PK are not touched. Errors are
            // swallowed, so callers never fail here.
            SpHelper.SorguCalistir(
                @"UPDATE MUH_HESAP SET EFATURAPK=@PK
                  WHERE FIRMAID=@F AND " + Vkn.SqlIfade("VDNO") + @"=@V AND ISNULL(EFATURAPK,'')<>@PK",
                ("@PK", pk), ("@F", Oturum.Kullanici.FirmaId), ("@V", vkn));
        }
        catch { }
    }

    /// <summary>
    /// Bu firmadaki cari hesap kartlarında (MUH_HESAP) geçen VKN'leri GİB e-Fatura mükellef listesiyle
    /// eşleştirir: eksik olanları EFATURA_FIRMA'ya ekler, PK'si değişmiş olanları günceller ve cari
    /// kartlara PK'yi yazar.
    /// </summary>
    public static CariKontrolSonuc CarileriKontrolEt(Action<string>? ilerleme = null)
    {
        // The user is read once, so every later query uses the same FIRMAID and branch.
        Kullanici kullanici = Oturum.Kullanici;
        ilerleme?.Invoke("Cari VKN'leri okunuyor…");

        // The set removes duplicate VKNs across cards. Only values of 10 or 11 digits go on to the
        // lookups.
        var vknler = new HashSet<string>(StringComparer.Ordinal);
        foreach (DataRow c in SpHelper.SorguTablo(
                     "SELECT DISTINCT " + Vkn.SqlIfade("VDNO") + @" AS VDNO FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND HESAPTIPID IN (120,320) AND ISNULL(VDNO,'')<>''", ("@F", kullanici.FirmaId)).Rows)
        {
            string vdno = DrUzanti.Str(c, "VDNO").Trim();
            if ((vdno.Length == 10 || vdno.Length == 11) && vdno.All(char.IsDigit)) // VKN 10, TCKN 11 hane
                vknler.Add(vdno);
        }
        // With no usable VKN, the result is all zeros and no web-service call is made.
        if (vknler.Count == 0)
            return new CariKontrolSonuc(0, 0, 0, 0, 0, 0, new List<string>());

        ilerleme?.Invoke($"{vknler.Count} VKN E-Fatura firma listesinde aranıyor…");
        var mevcut = new Dictionary<string, string>(StringComparer.Ordinal); // VKN → KODU (tabloda zaten kayıtlı olanlar)
        // Lookups go in batches of 500 parameters. For example, 1,200 VKNs give batches of 500,
        // 500 and 200, named @P0 onward within each batch.
        foreach (string[] grup in vknler.Chunk(500))
        {
            var parametreler = grup.Select((v, n) => ("@P" + n, (object)v)).ToArray();
            // ROW_NUMBER keeps only the newest active e-invoice row per VKN, so mevcut holds one
            // PK per VKN.
            foreach (DataRow r in SpHelper.SorguTablo(Merkez,
                         @"SELECT VDNO, KODU FROM (
                     SELECT VDNO, ISNULL(KODU,'') KODU,
                            ROW_NUMBER() OVER (PARTITION BY VDNO ORDER BY KAYITTARIHI DESC, ID DESC) RN
                     FROM EFATURA_FIRMA WITH (NOLOCK)
                     WHERE ISNULL(SIL,0)=0 AND ISNULL(FIRMATIPI,0)=0
                       AND VDNO IN (" + string.Join(",", parametreler.Select(p => p.Item1)) + @")) X
                   WHERE RN=1", parametreler).Rows)
                mevcut[DrUzanti.Str(r, "VDNO").Trim()] = DrUzanti.Str(r, "KODU").Trim();
        }

        var sube = EfaturaServis.SubeBilgisi(kullanici.SubeId);
        if (sube.EfaturaAutWsdl.Length == 0 || sube.EfaturaKullanici.Length == 0)
            throw new Exception("Şubenizin e-Fatura kimlik bilgileri (Parametreler → Şube) tanımlı değil.");

        var gib = new Dictionary<string, List<GibMukellefDetay>>(StringComparer.Ordinal); // VKN → GİB listesindeki tüm kayıtları
        string token = IzibizClient.Login(sube.EfaturaAutWsdl, sube.EfaturaKullanici, sube.EfaturaParola);
        try
        {
            ilerleme?.Invoke("GİB e-Fatura mükellef listesi indiriliyor (birkaç dakika sürebilir)…");
            // A null date downloads the whole INVOICE list. The callback keeps only entries whose
            // VKN is in the set and whose PK is non-empty. One VKN may collect several PKs.
            IzibizClient.GetGibUserListToplu(sube.EfaturaAutWsdl, token, null, "INVOICE", detay =>
            {
                if (!string.IsNullOrWhiteSpace(detay.Vdno) && vknler.Contains(detay.Vdno.Trim()) && !string.IsNullOrWhiteSpace(detay.Kodu))
                {
                    if (!gib.TryGetValue(detay.Vdno.Trim(), out var liste)) { liste = new List<GibMukellefDetay>(); gib[detay.Vdno.Trim()] = liste; }
                    liste.Add(detay);
                }
            }, n => ilerleme?.Invoke($"GİB listesi taranıyor: {n:N0} kullanıcı…"));
        }
        finally { IzibizClient.Logout(sube.EfaturaAutWsdl, token); }

        ilerleme?.Invoke("Kayıtlar yazılıyor…");
        // listedeYoktu is counted before any insert, so it reflects the table as it was at the
        // start.
        int listedeYoktu = vknler.Count(v => !mevcut.ContainsKey(v)); int eklenen = 0, pkGuncellenen = 0, cariPkYazilan = 0; var ornek = new List<string>();
        foreach (var (vkn, liste) in gib)
        {
            // Null dates sort as DateTime.MinValue, so entries without a date lose to any dated
            // one.
            GibMukellefDetay detay = liste.OrderByDescending(a => a.KayitTarihi ?? DateTime.MinValue).First(); // en son açıklanan
            string eskiPk = "";
            bool eskiVar = mevcut.TryGetValue(vkn, out eskiPk!);
            if (eskiVar)  // kayıtlı PK GİB'de hâlâ varsa o kalır, yoksa en son açıklanan yazılır
            {
                // A stored PK that GİB still lists is kept as it is, with no UPDATE. Otherwise
                // every active row for the VKN gets the newest PK.
                GibMukellefDetay? ayni = liste.FirstOrDefault(a => a.Kodu.Trim().Equals(eskiPk, StringComparison.OrdinalIgnoreCase));
                if (ayni is not null) detay = ayni;
                else {
                    SpHelper.SorguCalistir(Merkez, "UPDATE EFATURA_FIRMA SET KODU=@K WHERE VDNO=@V AND ISNULL(SIL,0)=0 AND ISNULL(FIRMATIPI,0)=0", ("@K", detay.Kodu.Trim()), ("@V", vkn));
                    pkGuncellenen++;
                }
            }
            else
            {
                SpHelper.SorguCalistir(Merkez, @"INSERT INTO EFATURA_FIRMA (VDNO, KODU, UNVANI, TIPI, FIRMATIPI, KAYITTARIHI, SIL)
                      VALUES (@V, @K, @U, @T, 0, @KT, 0)",
                    ("@V", vkn), ("@K", detay.Kodu.Trim()), ("@U", detay.Unvani ?? ""), ("@T", detay.Tipi ?? "ozel"),
                    ("@KT", detay.KayitTarihi ?? DateTime.Today));
                eklenen++;
                // Only the first 15 inserted VKNs are kept as examples for the result.
                if (ornek.Count < 15) ornek.Add($"{vkn}  {detay.Unvani}");
            }
            try
            {
                // Adds the number of account cards changed. Errors are swallowed, so one failing
                // VKN does not stop the loop.
                cariPkYazilan += SpHelper.SorguCalistir(
                    @"UPDATE MUH_HESAP SET EFATURAPK=@PK
                      WHERE FIRMAID=@F AND " + Vkn.SqlIfade("VDNO") + @"=@V AND ISNULL(EFATURAPK,'')<>@PK",
                    ("@PK", detay.Kodu.Trim()), ("@F", kullanici.FirmaId), ("@V", vkn));
            }
            catch { }
        }
        LogServis.Ekle("EFATURA_FIRMA", 0, $"Cari Mükellef Kontrolü \\ {vknler.Count} VKN \\ {eklenen} eklendi \\ {pkGuncellenen} PK güncellendi");
        // MukellefDegil is the number of card VKNs with no PK in the GİB list. For example, 100
        // VKNs with 80 found gives 20.
        return new CariKontrolSonuc(vknler.Count, listedeYoktu, eklenen, pkGuncellenen, cariPkYazilan, vknler.Count - gib.Count, ornek);
    }

    /// <summary>e-Fatura kayıtlarındaki en son kayıt tarihi; kayıt yoksa null.</summary>
    public static DateTime? SonKayitTarihi()
    {
        // MAX over no rows gives a database null rather than a DateTime, so the pattern match
        // returns null. Soft-deleted rows are included here.
        object s = SpHelper.Skaler(Merkez,
            "SELECT MAX(KAYITTARIHI) FROM EFATURA_FIRMA WITH (NOLOCK) WHERE FIRMATIPI=0");
        return s is DateTime d ? d : (DateTime?)null;
    }

    /// <summary>
    /// Scanned in this order. Each FirmaTipi value is the one stored in FIRMATIPI for that document
    /// type.
    /// </summary>
    static readonly (string Tip, int FirmaTipi, string Etiket)[] TaranacakTipler =
        [("INVOICE", 0, "e-Fatura"), ("DESPATCHADVICE", 1, "e-İrsaliye")];

    /// <summary>
    /// GİB'den <paramref name="sonTarih"/>'ten sonra açıklanan e-Fatura/e-İrsaliye mükelleflerini
    /// indirip EFATURA_FIRMA'ya ekler (VKN, firma tipi ve kayıt tarihi aynı olan kayıt varsa eklenmez).
    /// Dönüş: işlenen kayıt sayısı.
    /// </summary>
    public static int TopluGuncelle(DateTime sonTarih, Action<string>? ilerlemeBildir = null)
    {
        var sube = EfaturaServis.SubeBilgisi(Oturum.Kullanici.SubeId);
        if (sube.EfaturaAutWsdl.Length == 0 || sube.EfaturaKullanici.Length == 0)
            throw new Exception("Şubenizin e-Fatura kimlik bilgileri (Parametreler → Şube) tanımlı değil.");
        int toplam = 0;
        // One login token is shared by both list scans and released once in finally.
        string token = IzibizClient.Login(sube.EfaturaAutWsdl, sube.EfaturaKullanici, sube.EfaturaParola);
        try
        {
            foreach (var (tip, firmaTipi, etiket) in TaranacakTipler)
            {
                int yazilan = 0;
                IzibizClient.GetGibUserListToplu(sube.EfaturaAutWsdl, token, sonTarih, tip, detay =>
                {
                    // Entries without a VKN are skipped and not counted.
                    if (string.IsNullOrEmpty(detay.Vdno)) return;
                    // The duplicate check keys on VKN, type and date. The same VKN with another
                    // date adds a new row. A missing date falls back to sonTarih.
                    SpHelper.SorguCalistir(Merkez,
                        @"IF NOT EXISTS (SELECT 1 FROM EFATURA_FIRMA WHERE VDNO=@VDNO AND FIRMATIPI=@FTIPI AND KAYITTARIHI=@KTARIH)
                          INSERT INTO EFATURA_FIRMA (VDNO, KODU, UNVANI, TIPI, FIRMATIPI, KAYITTARIHI, SIL)
                          VALUES (@VDNO, @KODU, @UNVANI, @TIPI, @FTIPI, @KTARIH, 0)",
                        ("@VDNO", detay.Vdno), ("@KODU", detay.Kodu ?? ""), ("@UNVANI", detay.Unvani ?? ""),
                        ("@TIPI", detay.Tipi ?? "ozel"), ("@FTIPI", firmaTipi), ("@KTARIH", detay.KayitTarihi ?? sonTarih));
                    // Counts every entry that has a VKN, whether or not the insert actually ran.
                    yazilan++;
                }, tarandi => ilerlemeBildir?.Invoke($"{etiket}: {tarandi:N0} kullanıcı tarandı…"));
                toplam += yazilan;
            }
        }
        finally
        {
            IzibizClient.Logout(sube.EfaturaAutWsdl, token);
        }
        LogServis.Ekle("EFATURA_FIRMA", 0, $"Toplu Güncelleme \\ {sonTarih:dd.MM.yyyy} sonrası \\ {toplam} kayıt yazıldı");
        return toplam;
    }

    /// <summary>
    /// Filled by CarileriKontrolEt. KontrolEdilen is the number of distinct valid card VKNs;
    /// EklenenOrnek holds at most 15 "VKN name" strings.
    /// </summary>
    public sealed record CariKontrolSonuc(int KontrolEdilen, int ListedeYoktu, int Eklenen,
        int PkGuncellenen, int CariPkYazilan, int MukellefDegil, List<string> EklenenOrnek);
}
