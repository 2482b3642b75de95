/*
 * Keeps restaurant tables and their orders (ADISYON headers, ADSSATIR lines, ADSODEME payments) in
 * step in the database for the current firm: opening, reading, moving, merging, discounting,
 * paying and cancelling. Every operation is one or more SQL batches through SpHelper, often inside
 * BEGIN TRAN/COMMIT. Most write paths end by calling ToplamSenkronize or ToplamSenkronizeByCounter
 * so the header TOPLAM/STOPLAM match the live lines. Line state is carried in SIL codes: 0 live,
 * -2 cancelled or abandoned, -5 merged away, -6 cancelled with a closed fiş. A table with no
 * MASALAR row is addressed by the negative of its FISCOUNTER. The only in-memory state is the
 * cache of the HESAPYAZZAMAN column check, keyed by Oturum.Dize.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Masa Düzeni'nin (Restoran panosu) adisyon/masa iş kuralları.
/// Masa/adisyon sorgularında <c>FIRMAID</c> filtresi kullanılır (kiracı izolasyonu). Yazma işlemlerinden sonra
/// ADISYON.TOPLAM/STOPLAM başlık alanları açık kodla SENKRONİZE EDİLİR (Tahsilat/aktarma ekranları bu alanları okur).
/// </summary>
public static class AdisyonServis
{
    /// <summary>Adisyonda beklet işaretli satırda görünür etiket.</summary>
    public const string BekletEtiket = "***Beklet***";
    /// <summary>Beklet serbest bırakıldığında açıklamaya yazılan etiket.</summary>
    private const string HazirlansinEtiket = "Hazırlansın";
    /// <summary>Üst adisyondan iptal edildi marker'ı: fiş iptal edildiğinde canlı satırları SIL=-6'ya çekilir;
    /// -5 (masa birleştirme) ile karışmaz.</summary>
    public const int IptalSatirSil = -6;
    /// <summary>MASALAR'da karşılığı olmayan (sanal) açık adisyon koşulu.</summary>
    private const string SanalKosul = "NOT EXISTS (SELECT 1 FROM MASALAR M2 WITH (NOLOCK)\n                       WHERE M2.FIRMAID=A.FIRMAID AND M2.MASANO=A.MASANO AND M2.DEPID=A.DEPID AND ISNULL(M2.SIL,0)=0)";
    /// <summary>
    /// Both ids are read from the logged-in session on every access, so each query is filtered by
    /// whoever is logged in when the call runs, not when the class was first used.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;

    /// <summary>
    /// Cuts a string to at most n characters to fit a column width; for example Kirp("abcdef", 3)
    /// gives "abc" and shorter strings come back unchanged. The argument must not be null, so
    /// callers pass trimmed or ?? "" values.
    /// </summary>
    private static string Kirp(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>ADISYON.TOPLAM/STOPLAM başlık alanlarını canlı satırlardan yeniden hesaplar.
    /// STOPLAM indirimsiz brüttür: stok fiyatı (yoksa satırın BIRIMFIYAT'ı) × adet + ek fiyat.</summary>
    private static void ToplamSenkronize(int fisCounter)
    {
        // Both sums look only at lines with SIL 0, so cancelled, merged or -6 lines drop out of
        // the header. STOPLAM is the undiscounted gross: a line with ADET 2, catalog SFIYAT1 50
        // and EKFIYAT 5 adds 2×50+5 = 105 even if its BIRIMFIYAT was discounted to 40. When the
        // STOK row is missing the LEFT JOIN yields NULL and the line's own BIRIMFIYAT is used.
        // With no live lines both fields become 0.
        SpHelper.SorguCalistir(
            """
            UPDATE ADISYON SET
                  TOPLAM=ISNULL((SELECT SUM(TUTAR) FROM ADSSATIR WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0),0),
                  STOPLAM=ISNULL((SELECT SUM(ISNULL(S.ADET,0)*ISNULL(ST.SFIYAT1,S.BIRIMFIYAT)+ISNULL(S.EKFIYAT,0))
                                    FROM ADSSATIR S LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
                                   WHERE S.FISCOUNTER=@F AND ISNULL(S.SIL,0)=0),0)
              WHERE FISCOUNTER=@F
            """,
            ("@F", fisCounter), ("@FIRMA", FirmaId));
    }

    /// <summary>Satırın COUNTER'ından fiş no bulup toplamı senkronize eder (satır düzenle/sil yolları için).</summary>
    private static void ToplamSenkronizeByCounter(int counter)
    {
        // Same arithmetic as ToplamSenkronize, but the fiş is found from the line's COUNTER and
        // the firm filter for STOK comes from the ADISYON row itself. The line's SIL is not
        // checked when finding the fiş, so a line just cancelled still points at the header to
        // recompute. If the counter does not exist the subquery is NULL and no header is updated.
        SpHelper.SorguCalistir(
            """
            UPDATE ADISYON
              SET TOPLAM=ISNULL((SELECT SUM(S.TUTAR) FROM ADSSATIR S WHERE S.FISCOUNTER=ADISYON.FISCOUNTER AND ISNULL(S.SIL,0)=0),0),
                  STOPLAM=ISNULL((SELECT SUM(ISNULL(S2.ADET,0)*ISNULL(ST.SFIYAT1,S2.BIRIMFIYAT)+ISNULL(S2.EKFIYAT,0))
                                    FROM ADSSATIR S2 LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S2.STOKID AND ST.FIRMAID=ADISYON.FIRMAID
                                   WHERE S2.FISCOUNTER=ADISYON.FISCOUNTER AND ISNULL(S2.SIL,0)=0),0)
              WHERE FISCOUNTER=(SELECT TOP 1 FISCOUNTER FROM ADSSATIR WHERE COUNTER=@C)
            """,
            ("@C", counter));
    }

    /// <summary>Masa adı + dep id/kodu (masaId negatif ise adisyon-karşılığı sanal masa: -fisCounter).</summary>
    public static (string MasaNo, int DepId, string DepKodu)? MasaBilgisi(int masaId)
    {
        // Adisyon-karşılığı sanal masa (masaId = -fisCounter): MASALAR'dan değil ADISYON'dan oku.
        if (masaId < 0)
        {
            // A negative id stands for a header without a MASALAR row, so -masaId is its
            // FISCOUNTER; the name, department id and code are read straight from that header and
            // stay within the current firm.
            var t0 = SpHelper.SorguTablo(
                """
                SELECT ISNULL(MASANO,'') MASANO, ISNULL(DEPID,0) DEPID, ISNULL(DEPKODU,'') DEPKODU
                  FROM ADISYON WITH (NOLOCK) WHERE FISCOUNTER=@FC AND FIRMAID=@F
                """,
                ("@FC", -masaId), ("@F", FirmaId));
            // No matching header gives null, which callers such as AdisyonAc turn into a "not
            // found" error.
            return t0.Rows.Count == 0 ? null
                : (DrUzanti.Str(t0.Rows[0], "MASANO", ""), DrUzanti.Tam(t0.Rows[0], "DEPID"), DrUzanti.Str(t0.Rows[0], "DEPKODU", ""));
        }
        // Real tables take the department code from DEPART through a LEFT JOIN, so a table whose
        // department row is missing still resolves, with an empty code.
        var t = SpHelper.SorguTablo(
            """
            SELECT ISNULL(M.MASANO,'') MASANO, ISNULL(M.DEPID,0) DEPID, ISNULL(D.KODU,'') DEPKODU
              FROM MASALAR M WITH (NOLOCK)
              LEFT JOIN DEPART D WITH (NOLOCK) ON M.DEPID = D.DEPARTMANID AND D.FIRMAID = M.FIRMAID
              WHERE M.MASAID=@M AND M.FIRMAID=@F
            """,
            ("@M", masaId), ("@F", FirmaId));
        return t.Rows.Count == 0 ? null
            : (DrUzanti.Str(t.Rows[0], "MASANO", ""), DrUzanti.Tam(t.Rows[0], "DEPID"), DrUzanti.Str(t.Rows[0], "DEPKODU", ""));
    }

    /// <summary>Masanın açık (kapanmamış, silinmemiş) en yeni adisyonu — yoksa null.</summary>
    public static AdisyonBaslik? AcikAdisyonGetir(int masaId)
    {
        // Id 0 names neither a real table nor a header, so it is answered without a query.
        if (masaId == 0) return null;
        string masaNo; int depId;
        if (masaId > 0)
        {
            // An unknown or other-firm table id ends the lookup with null instead of searching
            // headers by empty name.
            var masa = MasaBilgisi(masaId);
            if (masa == null) return null;
            masaNo = masa.Value.MasaNo; depId = masa.Value.DepId;
        }
        else { masaNo = ""; depId = 0; } // adisyon-karşılığı sanal masa: FISCOUNTER ile bul
        // Real tables are matched by name and department, headers without a table by FISCOUNTER;
        // the parameters for the branch not chosen are still passed but are not referenced by the
        // query text.
        var where = masaId < 0 ? "FISCOUNTER=@FC" : "MASANO=@MASANO AND DEPID=@DEP";
        // Only headers that are not closed (KSAATI NULL) and not deleted count, and ORDER BY
        // FISCOUNTER DESC with TOP 1 picks the newest one when several are open on the same table.
        var t = SpHelper.SorguTablo(
            $"""
            SELECT TOP 1 FISCOUNTER, ISNULL(MASANO,'') MASANO, ISNULL(DEPID,0) DEPID, ISNULL(KISI,0) KISI,
                     ISNULL(ACIKLAMA,'') ACIKLAMA, ASAATI, ISNULL(GARSONID,0) GARSONID, ISNULL(GARSONKODU,'') GARSONKODU,
                     ISNULL(KASIYERID,0) KASIYERID, ISNULL(KASIYER,'') KASIYER, ISNULL(TOPLAM,0) TOPLAM
              FROM ADISYON WITH (NOLOCK)
              WHERE FIRMAID=@F AND {where} AND KSAATI IS NULL AND ISNULL(SIL,0)=0
              ORDER BY FISCOUNTER DESC
            """,
            ("@F", FirmaId), ("@FC", -masaId), ("@MASANO", masaNo), ("@DEP", depId));
        if (t.Rows.Count == 0) return null;
        var r = t.Rows[0];
        // A NULL ASAATI is shown as the current time rather than failing the conversion.
        return new AdisyonBaslik
        {
            FisCounter = DrUzanti.Tam(r, "FISCOUNTER"), MasaNo = DrUzanti.Str(r, "MASANO", ""),
            DepId = DrUzanti.Tam(r, "DEPID"), Kisi = DrUzanti.Tam(r, "KISI"),
            Notu = DrUzanti.Str(r, "ACIKLAMA", ""), AcilisSaati = r["ASAATI"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["ASAATI"]),
            GarsonId = DrUzanti.Tam(r, "GARSONID"), GarsonKodu = DrUzanti.Str(r, "GARSONKODU", ""),
            KasiyerId = DrUzanti.Tam(r, "KASIYERID"), Kasiyer = DrUzanti.Str(r, "KASIYER", ""),
            Toplam = DrUzanti.Ondalik(r, "TOPLAM"),
        };
    }

    /// <summary>Adisyonun canlı satırları (SIL=0), ekleme sırasıyla.</summary>
    public static List<AdisyonSatir> AdisyonSatirlariGetir(int fisCounter) => AdisyonSatirlariGetir(fisCounter, 0);

    /// <summary>Adisyonun verilen SIL koduna sahip satırları, ekleme sırasıyla. ILAVELER = STRING_AGG ile tek sorguda.</summary>
    public static List<AdisyonSatir> AdisyonSatirlariGetir(int fisCounter, int silKodu)
    {
        // Shares its SELECT shape with AdisyonSatirlariToplu; a column added here usually has to
        // be added there too so both paths fill AdisyonSatir the same way.
        var satirlar = new List<AdisyonSatir>();
        const string sql =
            """
            SELECT S.COUNTER, S.FISCOUNTER, ISNULL(S.STOKID,0) STOKID,
                     ISNULL(ST.ADI,'(silinmiş ürün)') URUNADI, ISNULL(S.ACIKLAMA,'') NOT_,
                     ISNULL(S.ADET,0) ADET, ISNULL(S.BIRIMFIYAT,0) BIRIMFIYAT, ISNULL(S.TUTAR,0) TUTAR,
                     ISNULL(S.BARKOD,'') BARKOD, ISNULL(S.EKFIYAT,0) EKFIYAT, ISNULL(S.GONDERILDI,0) GONDERILDI,
                     ISNULL(S.H,0) H, ISNULL(S.ODENENADET,0) ODENENADET, ISNULL(S.ODENENTUTAR,0) ODENENTUTAR,
                     ISNULL(S.ZAYII,0) ZAYII, ISNULL(S.BEKLET,0) BEKLET,
                     ISNULL((SELECT STRING_AGG(E.OZELLIK, ', ') FROM ADSSATIRILAVE I WITH (NOLOCK)
                              JOIN EKOZELLIK E WITH (NOLOCK) ON E.EKOZELLIKID=I.EKOZELLIKID
                              WHERE I.ADSSATIRUUID=S.ADSSATIRUUID),'') ILAVELER
              FROM ADSSATIR S WITH (NOLOCK)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.FISCOUNTER=@F AND ISNULL(S.SIL,0)=@SIL
              ORDER BY S.COUNTER
            """;
        // The SIL filter compares exactly with silKodu, so passing IptalSatirSil (-6) lists the
        // lines cancelled together with a closed fiş and 0 lists live lines. Lines whose STOK row
        // is missing come back named "(silinmiş ürün)", and ILAVELER holds the extras joined with
        // ", " or an empty string.
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(sql, ("@F", fisCounter), ("@FIRMA", FirmaId), ("@SIL", silKodu)).Rows)
            satirlar.Add(new AdisyonSatir
            {
                Counter = DrUzanti.Tam(r, "COUNTER"), FisCounter = DrUzanti.Tam(r, "FISCOUNTER"),
                StokId = DrUzanti.Tam(r, "STOKID"), UrunAdi = DrUzanti.Str(r, "URUNADI", ""),
                Adet = DrUzanti.Ondalik(r, "ADET"), BirimFiyat = DrUzanti.Ondalik(r, "BIRIMFIYAT"),
                Tutar = DrUzanti.Ondalik(r, "TUTAR"), Barkod = DrUzanti.Str(r, "BARKOD", ""),
                Not = DrUzanti.Str(r, "NOT_", ""),
                EkFiyat = DrUzanti.Ondalik(r, "EKFIYAT"), Gonderildi = DrUzanti.Bool(r, "GONDERILDI"),
                Ilaveler = DrUzanti.Str(r, "ILAVELER", ""),
                KisiNo = DrUzanti.Tam(r, "H"),
                OdenenAdet = DrUzanti.Ondalik(r, "ODENENADET"),
                OdenenTutar = DrUzanti.Ondalik(r, "ODENENTUTAR"),
                Zayi = DrUzanti.Bool(r, "ZAYII"), Beklet = DrUzanti.Bool(r, "BEKLET")
            });
        return satirlar;
    }

    /// <summary>Açık adisyonların başlıkları TEK sorguda; (masa no, dep id) başına en yeni adisyon.</summary>
    public static Dictionary<(string MasaNo, int DepId), AdisyonBaslik> AcikAdisyonlarToplu()
    {
        // The key is (name, department id), so headers with and without a MASALAR row are both
        // included as long as they are open.
        var sonuc = new Dictionary<(string, int), AdisyonBaslik>();
        const string sql =
            """
            SELECT FISCOUNTER, ISNULL(MASANO,'') MASANO, ISNULL(DEPID,0) DEPID, ISNULL(KISI,0) KISI,
                     ISNULL(ACIKLAMA,'') ACIKLAMA, ASAATI, ISNULL(GARSONID,0) GARSONID, ISNULL(GARSONKODU,'') GARSONKODU,
                     ISNULL(KASIYERID,0) KASIYERID, ISNULL(KASIYER,'') KASIYER, ISNULL(TOPLAM,0) TOPLAM
              FROM ADISYON WITH (NOLOCK)
              WHERE FIRMAID=@F AND KSAATI IS NULL AND ISNULL(SIL,0)=0
              ORDER BY FISCOUNTER DESC
            """;
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(sql, ("@F", FirmaId)).Rows)
        {
            // Rows arrive newest FISCOUNTER first, so the first row seen for a key is the newest
            // open header.
            var key = (DrUzanti.Str(r, "MASANO", ""), DrUzanti.Tam(r, "DEPID"));
            // Older open headers for the same (name, department) are skipped here, matching what
            // AcikAdisyonGetir would pick for one table.
            if (sonuc.ContainsKey(key)) continue;
            sonuc[key] = new AdisyonBaslik
            {
                FisCounter = DrUzanti.Tam(r, "FISCOUNTER"), MasaNo = DrUzanti.Str(r, "MASANO", ""),
                DepId = DrUzanti.Tam(r, "DEPID"), Kisi = DrUzanti.Tam(r, "KISI"),
                Notu = DrUzanti.Str(r, "ACIKLAMA", ""), AcilisSaati = r["ASAATI"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["ASAATI"]),
                GarsonId = DrUzanti.Tam(r, "GARSONID"), GarsonKodu = DrUzanti.Str(r, "GARSONKODU", ""),
                KasiyerId = DrUzanti.Tam(r, "KASIYERID"), Kasiyer = DrUzanti.Str(r, "KASIYER", ""),
                Toplam = DrUzanti.Ondalik(r, "TOPLAM"),
            };
        }
        return sonuc;
    }

    /// <summary>İlgili adisyonların satırlarını TEK sorguda getirir (fiş no bazında gruplu döner).</summary>
    public static Dictionary<int, List<AdisyonSatir>> AdisyonSatirlariToplu(IEnumerable<int> fisCounterlar)
    {
        var sonuc = new Dictionary<int, List<AdisyonSatir>>();
        // Duplicate fiş numbers are removed before building the IN list, so repeated ids in the
        // input cost nothing.
        var idListesi = fisCounterlar.Distinct().ToList();
        // An empty input returns an empty dictionary without a query, since an empty IN () would
        // not be valid SQL.
        if (idListesi.Count == 0) return sonuc;

        // MSSQL parametre limiti (2100) nedeniyle IN listesi tam sayı olarak satır içine yazılır (parametre değil).
        string inClause = string.Join(",", idListesi);
        string sql =
            $"""
            SELECT S.COUNTER, S.FISCOUNTER, ISNULL(S.STOKID,0) STOKID,
                     ISNULL(ST.ADI,'(silinmiş ürün)') URUNADI, ISNULL(S.ACIKLAMA,'') NOT_,
                     ISNULL(S.ADET,0) ADET, ISNULL(S.BIRIMFIYAT,0) BIRIMFIYAT, ISNULL(S.TUTAR,0) TUTAR,
                     ISNULL(S.BARKOD,'') BARKOD, ISNULL(S.EKFIYAT,0) EKFIYAT, ISNULL(S.GONDERILDI,0) GONDERILDI,
                     ISNULL(S.H,0) H, ISNULL(S.ODENENADET,0) ODENENADET, ISNULL(S.ODENENTUTAR,0) ODENENTUTAR,
                     ISNULL(S.ZAYII,0) ZAYII, ISNULL(S.BEKLET,0) BEKLET,
                     ISNULL((SELECT STRING_AGG(E.OZELLIK, ', ') FROM ADSSATIRILAVE I WITH (NOLOCK)
                              JOIN EKOZELLIK E WITH (NOLOCK) ON E.EKOZELLIKID=I.EKOZELLIKID
                              WHERE I.ADSSATIRUUID=S.ADSSATIRUUID),'') ILAVELER
              FROM ADSSATIR S WITH (NOLOCK)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.FISCOUNTER IN ({inClause}) AND ISNULL(S.SIL,0)=0
              ORDER BY S.FISCOUNTER, S.COUNTER
            """;
        // Rows are sorted by fiş then COUNTER, so each list ends up in insertion order.
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(sql, ("@FIRMA", FirmaId)).Rows)
        {
            int fis = DrUzanti.Tam(r, "FISCOUNTER");
            // A fiş gets an entry only when it has at least one live line; callers must use
            // TryGetValue rather than the indexer for fiş numbers that may have no lines.
            if (!sonuc.TryGetValue(fis, out var liste))
                sonuc[fis] = liste = new List<AdisyonSatir>();
            liste.Add(new AdisyonSatir
            {
                Counter = DrUzanti.Tam(r, "COUNTER"), FisCounter = fis,
                StokId = DrUzanti.Tam(r, "STOKID"), UrunAdi = DrUzanti.Str(r, "URUNADI", ""),
                Adet = DrUzanti.Ondalik(r, "ADET"), BirimFiyat = DrUzanti.Ondalik(r, "BIRIMFIYAT"),
                Tutar = DrUzanti.Ondalik(r, "TUTAR"), Barkod = DrUzanti.Str(r, "BARKOD", ""),
                Not = DrUzanti.Str(r, "NOT_", ""),
                EkFiyat = DrUzanti.Ondalik(r, "EKFIYAT"), Gonderildi = DrUzanti.Bool(r, "GONDERILDI"),
                Ilaveler = DrUzanti.Str(r, "ILAVELER", ""),
                KisiNo = DrUzanti.Tam(r, "H"),
                OdenenAdet = DrUzanti.Ondalik(r, "ODENENADET"),
                OdenenTutar = DrUzanti.Ondalik(r, "ODENENTUTAR"),
                Zayi = DrUzanti.Bool(r, "ZAYII"), Beklet = DrUzanti.Bool(r, "BEKLET")
            });
        }
        return sonuc;
    }

    /// <summary>Bir adisyonun ödeme hareketleri (ADSODEME — zaman sırasıyla).</summary>
    public static List<AdisyonOdemeSatiri> AdisyonOdemeleriGetir(int fisCounter)
    {
        var sonuc = new List<AdisyonOdemeSatiri>();
        // ZAMAN is the first sort key and ADSODEMEID breaks ties, which matters because
        // KismiOdemeAl and OdemeAl write every item of one payment with the same @ZAMAN.
        var t = SpHelper.SorguTablo(
            """
            SELECT ADSODEMEID, ISNULL(ODEMETURU,'') ODEMETURU, ISNULL(TUTAR,0) TUTAR,
                     ISNULL(DOVIZ,'TL') DOVIZ, ISNULL(KUR,1) KUR, ZAMAN, ISNULL(KASIYER,'') KASIYER,
                     ISNULL(ACIKLAMA,'') ACIKLAMA, ISNULL(ISLEMTIPI,0) ISLEMTIPI
              FROM ADSODEME WITH (NOLOCK)
              WHERE FISCOUNTER=@F
              ORDER BY ZAMAN, ADSODEMEID
            """,
            ("@F", fisCounter));
        foreach (System.Data.DataRow r in t.Rows)
            sonuc.Add(new AdisyonOdemeSatiri
            {
                Id = DrUzanti.Tam(r, "ADSODEMEID"),
                OdemeTuru = DrUzanti.Str(r, "ODEMETURU", ""),
                Tutar = DrUzanti.Ondalik(r, "TUTAR"),
                Doviz = DrUzanti.Str(r, "DOVIZ", ""),
                Kur = DrUzanti.Ondalik(r, "KUR"),
                Zaman = r["ZAMAN"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["ZAMAN"]),
                Kasiyer = DrUzanti.Str(r, "KASIYER", ""),
                Aciklama = DrUzanti.Str(r, "ACIKLAMA", ""),
                IslemTipi = DrUzanti.Tam(r, "ISLEMTIPI"),
            });
        return sonuc;
    }

    /// <summary>Masaya yeni adisyon açar. Döner: yeni FISCOUNTER.</summary>
    /// <param name="milliyet">Tur/milliyet (ADISYON.ODERNO'ya yazılır).</param>
    public static int AdisyonAc(int masaId, int kisiSayisi, string notu, string milliyet = "")
    {
        // The table must resolve through MasaBilgisi first, because its name, department id and
        // code are copied onto the new header.
        var masa = MasaBilgisi(masaId) ?? throw new Exception("Masa bulunamadı.");
        int id = AdisyonAcYaz(masa.MasaNo, masa.DepId, masa.DepKodu, kisiSayisi, notu, milliyet);
        // The table is marked occupied only after the header insert succeeded, so a failed insert
        // leaves STATU untouched.
        SpHelper.SorguCalistir("UPDATE MASALAR SET STATU=1 WHERE MASAID=@M AND FIRMAID=@F", ("@M", masaId), ("@F", FirmaId));
        return id;
    }

    /// <summary>Adisyon-karşılığı sanal masa açar: MASALAR'a kayıt eklenmez, yalnız ADISYON açılır.
    /// Geriye yeni adisyonun FISCOUNTER'ı döner.</summary>
    public static int AdisyonAcSanal(string masaNo, int depId, int kisiSayisi, string notu, string milliyet = "")
    {
        masaNo = (masaNo ?? "").Trim();
        if (masaNo.Length == 0) throw new Exception("Masa adı boş olamaz.");
        // Sert denetim: MASALAR VEYA aktif ADISYON'da aynı ada sahip masa varken YENİ adisyon AÇMA.
        var cakisma = Convert.ToInt32(SpHelper.Skaler(
            """
            SELECT CASE
                WHEN EXISTS (SELECT 1 FROM MASALAR WITH (NOLOCK) WHERE FIRMAID=@F AND DEPID=@D
                              AND ISNULL(SIL,0)=0 AND UPPER(MASANO)=UPPER(@NO)) THEN 1
                WHEN EXISTS (SELECT 1 FROM ADISYON WITH (NOLOCK) WHERE FIRMAID=@F AND DEPID=@D
                              AND KSAATI IS NULL AND ISNULL(SIL,0)=0 AND UPPER(MASANO)=UPPER(@NO)) THEN 2
                ELSE 0 END
            """,
            ("@F", FirmaId), ("@D", depId), ("@NO", masaNo)));
        // Code 1 means a MASALAR table and 2 an open header already uses the name in this
        // department; both are compared upper-cased, so "bahçe 1" and "BAHÇE 1" clash.
        if (cakisma != 0) throw new Exception($"Bu salonda “{masaNo}” adında bir masa zaten var (başka bir terminal açmış olabilir) — masa listesini yenileyin.");
        // The department code is looked up separately because there is no MASALAR row to join
        // through; a missing DEPART row gives a null result, which Convert.ToString turns into an
        // empty code.
        var dep = SpHelper.Skaler("SELECT ISNULL(KODU,'') FROM DEPART WITH (NOLOCK) WHERE DEPARTMANID=@D AND FIRMAID=@F", ("@D", depId), ("@F", FirmaId));
        // Unlike AdisyonAc, no MASALAR STATU is touched because there is no table row; the
        // returned FISCOUNTER, negated, is the id this table is addressed by elsewhere.
        return AdisyonAcYaz(masaNo, depId, Convert.ToString(dep) ?? "", kisiSayisi, notu, milliyet);
    }

    private static int AdisyonAcYaz(string masaNo, int depId, string depKodu, int kisiSayisi, string notu, string milliyet)
    {
        // Opening needs a logged-in waiter, whose id and code are stored on the header.
        var g = RestoranOturum.AktifGarson ?? throw new Exception("Garson girişi yapılmadı.");
        // The note is trimmed and cut to 50 characters, the same limit AdisyonNotGuncelle applies
        // later.
        notu = Kirp((notu ?? "").Trim(), 50);
        // ADISYON.ODERNO = tur/milliyet.
        milliyet = Kirp((milliyet ?? "").Trim(), 10);
        // Fiş numarası (ADISYONNO): şubenin o GÜNKÜ en büyük sayısal adisyon no + 1 (TRY_CAST sayısal
        // olmayan eski girdileri atlar). UPDLOCK+HOLDLOCK: eşzamanlı açılışların aynı numarayı almasını engeller.
        int id = Convert.ToInt32(SpHelper.Skaler(
            """
            SET XACT_ABORT ON;
            BEGIN TRAN;
            DECLARE @ADSNO INT =
                (SELECT ISNULL(MAX(TRY_CAST(ADISYONNO AS INT)), 0) + 1 FROM ADISYON WITH (UPDLOCK, HOLDLOCK)
                  WHERE FIRMAID=@F AND SUBEID=@S AND TARIH >= @TARIH AND TARIH < DATEADD(DAY, 1, @TARIH));
            INSERT INTO ADISYON (FIRMAID, SUBEID, DEPID, DEPKODU, MASANO, TARIH, ASAATI, KISI, ACIKLAMA,
                                    GARSONID, GARSONKODU, TUR, ODERNO, ADISYONNO, TOPLAM, SIL)
            VALUES (@F, @S, @DEP, @DEPKODU, @MASANO, @TARIH, GETDATE(), @KISI, @NOT,
                      @GARSONID, @GARSONKODU, 'SATIS', @MILLIYET, CAST(@ADSNO AS NVARCHAR(15)), 0, 0);
            DECLARE @YENI INT = CAST(SCOPE_IDENTITY() AS INT);
            COMMIT;
            SELECT @YENI
            """,
            ("@F", FirmaId), ("@S", SubeId), ("@DEP", depId), ("@DEPKODU", Kirp(depKodu, 15)),
            ("@MASANO", masaNo), ("@TARIH", RestoranGunSonuServis.ProgramTarihi().Date), ("@KISI", kisiSayisi),
            ("@NOT", notu), ("@GARSONID", g.Id), ("@GARSONKODU", Kirp(g.Kodu, 15)),
            ("@MILLIYET", milliyet)));
        // The returned id is the new FISCOUNTER taken from SCOPE_IDENTITY inside the transaction.
        // ADISYONNO counts per firm, branch and program date, so if the day's highest numeric
        // value is 41 the new header gets "42"; XACT_ABORT rolls back the whole batch on any
        // error.
        LogServis.Ekle("ADISYON", id, $"Adisyon Açıldı \\ Masa {masaNo} \\ Garson {g.Adi}");
        return id;
    }

    public static void AdisyonNotGuncelle(int fisCounter, string notu)
    {
        // Only ACIKLAMA changes; the header totals do not depend on it, so no sync is needed.
        notu = Kirp((notu ?? "").Trim(), 50);
        SpHelper.SorguCalistir("UPDATE ADISYON SET ACIKLAMA=@N WHERE FISCOUNTER=@F", ("@N", notu), ("@F", fisCounter));
    }

    /// <summary>Masayı (sipariş girmeden vazgeçip) boşaltır: açık adisyon SIL=-2, canlı satırlar SIL=-2,
    /// masa boş (STATU=0) kalır.</summary>
    public static void AdisyonVazgec(int fisCounter, int masaId)
    {
        // Header, live lines and table state change in one transaction. Lines that already had a
        // non-zero SIL keep their code, and the table is set empty even though no other header on
        // it is checked.
        SpHelper.SorguCalistir(
            """
            BEGIN TRAN;
            UPDATE ADISYON SET SIL=-2 WHERE FISCOUNTER=@F;
            UPDATE ADSSATIR SET SIL=-2 WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0;
            UPDATE MASALAR SET STATU=0 WHERE MASAID=@M;
            COMMIT;
            """,
            ("@F", fisCounter), ("@M", masaId));
        // Logged through LogServis.Sil rather than Ekle, since the header leaves the live set.
        LogServis.Sil("ADISYON", fisCounter, "Adisyon İptal Edildi (Vazgeç)");
    }

    /// <summary>Adisyona ürün ekler — fiyat stoktan; tam sayı adetlerde aynı ürün+aynı fiyat+aynı kişi tek satırda
    /// toplanır. Yalnızca ADSSATIR yazılır. Döner: yeni/toplanan satır COUNTER.</summary>
    public static int SatirEkle(int fisCounter, int stokId, decimal adet, bool ikram = false, bool zayi = false, int? kisiNo = null)
    {
        // The waiter may be null here; the insert below then stores an empty code and id 0.
        var g = RestoranOturum.AktifGarson;
        var stok = SpHelper.SorguTablo(
            """
            SELECT ISNULL(SFIYAT1,0) SFIYAT1, ISNULL(BARKOD,'') BARKOD,
                     ISNULL(YARIMFIYAT,0) YARIMFIYAT, ISNULL(DUBLEFIYAT,0) DUBLEFIYAT
              FROM STOK WHERE STOKID=@S AND FIRMAID=@F
            """,
            ("@S", stokId), ("@F", FirmaId));
        // The product must exist for the current firm; otherwise no line is written.
        if (stok.Rows.Count == 0) throw new Exception("Ürün bulunamadı.");
        var r = stok.Rows[0];
        // Ikram and zayi lines are priced 0 from the start, so their TUTAR is 0 whatever the
        // quantity.
        decimal birimFiyat = ikram || zayi ? 0 : DrUzanti.Ondalik(r, "SFIYAT1");
        // Yarım (0.5) / duble (1.5) porsiyonda stoktaki porsiyon fiyatı birim fiyata çevrilir
        // (birim × adet = porsiyon fiyatı).
        bool iade = adet < 0;
        if (!ikram && !zayi)
        {
            // The sign is ignored so that returns of half or double portions get the same unit
            // price. Example: YARIMFIYAT 60 with adet 0.5 gives unit 120 and TUTAR 60; DUBLEFIYAT
            // 150 with adet 1.5 gives unit 100 and TUTAR 150. When the special price is 0, SFIYAT1
            // stays the unit price.
            decimal mAdet = Math.Abs(adet);
            if (mAdet == 0.5m && DrUzanti.Ondalik(r, "YARIMFIYAT") > 0)
                birimFiyat = DrUzanti.Ondalik(r, "YARIMFIYAT") / 0.5m;
            else if (mAdet == 1.5m && DrUzanti.Ondalik(r, "DUBLEFIYAT") > 0)
                birimFiyat = DrUzanti.Ondalik(r, "DUBLEFIYAT") / 1.5m;
        }

        // Yalnız tam sayı adetler mevcut (gönderilmemiş, ilavesiz, notsuz) aynı satıra toplanır.
        var var_ = adet != Math.Truncate(adet) ? null : SpHelper.SorguTablo(
            """
            SELECT TOP 1 COUNTER, ISNULL(ADET,0) ADET FROM ADSSATIR WITH (NOLOCK)
              WHERE FISCOUNTER=@F AND STOKID=@STOK AND BIRIMFIYAT=@FIYAT AND ISNULL(SIL,0)=0
                AND ISNULL(GONDERILDI,0)=0 AND ISNULL(EKFIYAT,0)=0 AND ISNULL(ACIKLAMA,'')=''
                AND SIGN(ISNULL(ADET,0))=SIGN(@ADET) AND ISNULL(H,0)=ISNULL(@KISI,0)
                AND ISNULL(IKRAM,0)=@IKRAM AND ISNULL(ZAYII,0)=@ZAYI
                AND ISNULL(ADET,0)=FLOOR(ISNULL(ADET,0))
                AND NOT EXISTS (SELECT 1 FROM ADSSATIRILAVE I WHERE I.ADSSATIRUUID=ADSSATIR.ADSSATIRUUID)
            """,
            ("@F", fisCounter), ("@STOK", stokId), ("@FIYAT", birimFiyat), ("@ADET", adet),
            ("@KISI", kisiNo), ("@IKRAM", ikram ? 1 : 0), ("@ZAYI", zayi ? 1 : 0));

        // Merging needs a whole-number quantity and an existing line with the same product, unit
        // price, sign, person number (NULL treated as 0), ikram and zayi flags, whole-number ADET,
        // no extras, no note, no EKFIYAT and not yet sent. Adding 1 to such a line with ADET 2
        // makes it 3 rather than creating a new line.
        if (var_ != null && var_.Rows.Count > 0)
        {
            int yeriId = DrUzanti.Tam(var_.Rows[0], "COUNTER");
            // SatirAdetGuncelle recomputes TUTAR from the new quantity and syncs the header by
            // counter, so no extra ToplamSenkronize is needed on this path.
            SatirAdetGuncelle(yeriId, DrUzanti.Ondalik(var_.Rows[0], "ADET") + adet);
            return yeriId;
        }

        // A negative quantity is stored as IADE=1 with the positive stock price, so TUTAR is
        // negative (adet -1 at 50 gives -50). A fresh NEWID() gives the line the UUID that extras
        // later hang on.
        var sonuc = SpHelper.Skaler(
            """
            INSERT INTO ADSSATIR (FISCOUNTER, STOKID, ACIKLAMA, ADET, BIRIMFIYAT, TUTAR, GARSONKODU, GARSONID, BARKOD, SAAT, ADSSATIRUUID, H, IKRAM, IADE, ZAYII, SIL)
              VALUES (@F, @STOK, '', @ADET, @FIYAT, @TUTAR, @GKODU, @GID, @BARKOD, GETDATE(), NEWID(), @KISI, @IKRAM, @IADE, @ZAYI, 0);
              SELECT CAST(SCOPE_IDENTITY() AS INT)
            """,
            ("@F", fisCounter), ("@STOK", stokId), ("@ADET", adet), ("@FIYAT", birimFiyat),
            ("@TUTAR", birimFiyat * adet), ("@GKODU", Kirp(g?.Kodu ?? "", 15)), ("@GID", g?.Id ?? 0),
            ("@BARKOD", Kirp(DrUzanti.Str(r, "BARKOD", ""), 50)), ("@KISI", kisiNo),
            ("@IKRAM", ikram ? 1 : 0), ("@IADE", iade ? 1 : 0), ("@ZAYI", zayi ? 1 : 0));
        // The header is synced after the insert so TOPLAM/STOPLAM include the new line before its
        // COUNTER is returned.
        ToplamSenkronize(fisCounter);
        return Convert.ToInt32(sonuc);
    }

    /// <summary>Taslak satırları TEK BİR transaction'da yazar. Adisyon ZATEN açık olmalı.
    /// Başlık TOPLAM senkronu TEK KEZ (tüm ekleme bitince).</summary>
    public static void TaslakSatirlariKaydet(int fisCounter, IReadOnlyList<AdisyonSatir> taslak)
    {
        // An empty draft returns before any SQL runs, so no empty transaction and no log entry are
        // produced.
        if (taslak.Count == 0) return;
        var g = RestoranOturum.AktifGarson;
        var sb = new System.Text.StringBuilder();
        // Waiter code and id are shared by every row of the batch, so they are added once, ahead
        // of the per-line parameters.
        var pars = new List<(string, object?)> { ("@F", fisCounter), ("@GKODU", Kirp(g?.Kodu ?? "", 15)), ("@GID", g?.Id ?? 0) };
        sb.AppendLine("BEGIN TRAN;");
        for (int i = 0; i < taslak.Count; i++)
        {
            var s = taslak[i];
            // The UUID is made on the client so the extras inserted in the same batch can point at
            // the line before its identity value is known.
            var uuid = Guid.NewGuid();
            sb.AppendLine(
                $"""
                INSERT INTO ADSSATIR (FISCOUNTER, STOKID, ACIKLAMA, ADET, BIRIMFIYAT, TUTAR, EKFIYAT, GARSONKODU, GARSONID, BARKOD, SAAT, ADSSATIRUUID, H, IKRAM, IADE, ZAYII, BEKLET, SIL)
                   VALUES (@F, @STOK{i}, @NOT{i}, @ADET{i}, @FIYAT{i}, @TUTAR{i}, @EK{i}, @GKODU, @GID, @BARKOD{i}, GETDATE(), @UUID{i}, @KISI{i}, @IKRAM{i}, @IADE{i}, @ZAYI{i}, @BEKLET{i}, 0);
                """);
            // Every line gets its own parameter names suffixed with its index i, so one batch can
            // carry any number of lines without clashes.
            pars.Add(($"@STOK{i}", s.StokId));
            pars.Add(($"@NOT{i}", Kirp(s.Not, 100)));
            pars.Add(($"@ADET{i}", s.Adet));
            pars.Add(($"@FIYAT{i}", s.BirimFiyat));
            // TUTAR is taken from the draft as given; the batch does not recompute it from
            // quantity and price.
            pars.Add(($"@TUTAR{i}", s.Tutar));
            pars.Add(($"@EK{i}", s.EkFiyat));
            pars.Add(($"@BARKOD{i}", Kirp(s.Barkod, 50)));
            pars.Add(($"@UUID{i}", uuid));
            // A person number of 0 or less is stored as NULL; this later reads back as 0, which is
            // also what SatirEkle's merge comparison treats as equal.
            pars.Add(($"@KISI{i}", s.KisiNo > 0 ? (object)s.KisiNo : DBNull.Value));
            pars.Add(($"@IKRAM{i}", s.Ikram ? 1 : 0));
            // Negative draft quantities are flagged as returns, the same rule SatirEkle uses.
            pars.Add(($"@IADE{i}", s.Adet < 0 ? 1 : 0));
            pars.Add(($"@ZAYI{i}", s.Zayi ? 1 : 0));
            pars.Add(($"@BEKLET{i}", s.Beklet ? 1 : 0));
            if (s.TaslakIlaveIds.Count > 0)
            {
                for (int k = 0; k < s.TaslakIlaveIds.Count; k++)
                {
                    // Extra rows use the index pair i_k in their parameter names so each extra of
                    // each line is unique within the batch.
                    sb.AppendLine($"INSERT INTO ADSSATIRILAVE (FISCOUNTER, ADSSATIRUUID, EKOZELLIKID) VALUES (@F, @UUID{i}, @EKID{i}_{k});");
                    pars.Add(($"@EKID{i}_{k}", s.TaslakIlaveIds[k]));
                }
            }
        }
        sb.AppendLine("COMMIT;");
        // All lines and extras are committed together, so a failure leaves none of the draft
        // written.
        SpHelper.SorguCalistir(sb.ToString(), pars.ToArray());
        // The header is recomputed once after the whole batch rather than per line.
        ToplamSenkronize(fisCounter);
        LogServis.Ekle("ADISYON", fisCounter, $"Taslak Sipariş Kaydedildi \\ {taslak.Count} satır \\ {g?.Adi}");
    }

    public static void SatirAdetGuncelle(int counter, decimal yeniAdet)
    {
        // TUTAR is quantity × unit price plus EKFIYAT, where EKFIYAT is added once per line, not
        // per unit: ADET 3, BIRIMFIYAT 20, EKFIYAT 5 gives 65.
        SpHelper.SorguCalistir("UPDATE ADSSATIR SET ADET=@A, TUTAR=@A*ISNULL(BIRIMFIYAT,0)+ISNULL(EKFIYAT,0) WHERE COUNTER=@C",
            ("@A", yeniAdet), ("@C", counter));
        // The header of the fiş that owns the counter is recomputed, which is why callers on this
        // path do not sync themselves.
        ToplamSenkronizeByCounter(counter);
    }

    /// <summary>Masa satırını iptal eder (SIL=-2) ve başlık toplamını senkronize eder.</summary>
    public static void SatirSil(int counter)
    {
        // The line is soft-deleted with SIL -2, so ToplamSenkronizeByCounter can still find its
        // fiş and drop it from the sums.
        SpHelper.SorguCalistir("UPDATE ADSSATIR SET SIL=-2 WHERE COUNTER=@C", ("@C", counter));
        ToplamSenkronizeByCounter(counter);
    }

    /// <summary>Satırın verilen miktarını İkram / Zayi'ye çevirir. Miktar satırın tamamını karşılıyorsa satır
    /// bayraklanır + fiyat 0; aksi halde satırın adedi azaltılıp ikram/zayi işaretli YENİ satır eklenir
    /// (kişi no orijinalden miras alınır). İade (negatif adetli) satırlar reddedilir.
    /// Çağıran `RestoranOturum.Izin` kontrolünü yapar.</summary>
    public static void SatirIkramZayiUygula(int counter, decimal miktar, bool zayi)
    {
        // Quantity, product and person number come from the stored line, so the caller only
        // supplies the counter and the amount.
        var t = SpHelper.SorguTablo("SELECT FISCOUNTER, STOKID, ISNULL(ADET,0) ADET, ISNULL(H,0) H FROM ADSSATIR WHERE COUNTER=@C", ("@C", counter));
        if (t.Rows.Count == 0) throw new Exception("Satır bulunamadı.");
        var r = t.Rows[0];
        decimal adet = DrUzanti.Ondalik(r, "ADET");
        // Zero and negative quantities are rejected before any change, so only positive sale lines
        // can become ikram or zayi.
        if (adet <= 0) throw new Exception("İade satırları İkram/Zayi yapılamaz.");
        // A stored H of 0 or less is passed on as null, so the new line's person number matches
        // how SatirEkle stores an unassigned person.
        int? kisiNo = DrUzanti.Tam(r, "H") > 0 ? DrUzanti.Tam(r, "H") : null;
        // The amount is taken as an absolute value and capped at the line quantity; asking for 5
        // on a line of 3 converts all 3.
        decimal hedef = Math.Min(Math.Abs(miktar), adet);
        if (hedef <= 0) return;
        // Covering the whole quantity flips the line in place: price and TUTAR become 0 and only
        // one of the IKRAM or ZAYII columns is set.
        if (hedef >= adet)
        {
            string kol = zayi ? "ZAYII" : "IKRAM";
            // The column name comes from a fixed choice of two literals, not from input.
            SpHelper.SorguCalistir($"UPDATE ADSSATIR SET BIRIMFIYAT=0, TUTAR=0, {kol}=1 WHERE COUNTER=@C", ("@C", counter));
            ToplamSenkronizeByCounter(counter);
            return;
        }
        // Kısmi: mevcut satırdan `hedef` kadarını düş + İkram/Zayi olarak YENİ satır ekle.
        SatirAdetGuncelle(counter, adet - hedef);
        // Partial case: a line of 3 with miktar 1 drops to 2 through SatirAdetGuncelle, then
        // SatirEkle adds 1 with the flag set and price 0; that new line can merge into an existing
        // matching ikram/zayi line on the same fiş.
        SatirEkle(DrUzanti.Tam(r, "FISCOUNTER"), DrUzanti.Tam(r, "STOKID"), hedef, !zayi, zayi, kisiNo);
    }

    /// <summary>Açık adisyona iade satırı ekler: satırın BIRIMFIYAT'ıyla −miktar adetli YENİ satır;
    /// kişi notunu (H) miras alır. Başlık toplamı yeniden hesaplanır.</summary>
    public static void SatirIadeEkle(int counter, decimal miktar)
    {
        // Price, barcode, product and person number are copied from the source line so the return
        // mirrors it.
        var t = SpHelper.SorguTablo(
            "SELECT FISCOUNTER, STOKID, ISNULL(BARKOD,'') BARKOD, ISNULL(BIRIMFIYAT,0) BIRIMFIYAT, ISNULL(H,0) H "
            + "FROM ADSSATIR WHERE COUNTER=@C", ("@C", counter));
        if (t.Rows.Count == 0) throw new Exception("Satır bulunamadı.");
        var r = t.Rows[0];
        // Sign is normalized so both 2 and -2 return two units; 0 writes nothing.
        decimal miktarMutlak = Math.Abs(miktar);
        if (miktarMutlak <= 0) return;
        var g = RestoranOturum.AktifGarson;
        // The person number is inherited as NULL when the source had none.
        object? hObj = DrUzanti.Tam(r, "H") > 0 ? DrUzanti.Tam(r, "H") : (object?)null;
        // The new line has IADE=1, negative ADET and negative TUTAR: returning 2 of a 30 line adds
        // -2 and -60. No waiter check is made, so a missing waiter stores an empty code and 0.
        SpHelper.SorguCalistir(
            """
            INSERT INTO ADSSATIR (FISCOUNTER, STOKID, ACIKLAMA, ADET, BIRIMFIYAT, TUTAR, GARSONKODU, GARSONID, BARKOD, SAAT, ADSSATIRUUID, H, IKRAM, IADE, ZAYII, SIL)
              VALUES (@F, @STOK, '', @ADET, @FIYAT, @TUTAR, @GKODU, @GID, @BARKOD, GETDATE(), NEWID(), @KISI, 0, 1, 0, 0)
            """,
            ("@F", DrUzanti.Tam(r, "FISCOUNTER")), ("@STOK", DrUzanti.Tam(r, "STOKID")),
            ("@ADET", -miktarMutlak), ("@FIYAT", DrUzanti.Ondalik(r, "BIRIMFIYAT")),
            ("@TUTAR", -miktarMutlak * DrUzanti.Ondalik(r, "BIRIMFIYAT")),
            ("@GKODU", Kirp(g?.Kodu ?? "", 15)), ("@GID", g?.Id ?? 0),
            ("@BARKOD", DrUzanti.Str(r, "BARKOD", "")), ("@KISI", hObj));
        // The source line's counter is enough to find the fiş, because the return line was written
        // to the same fiş.
        ToplamSenkronizeByCounter(counter);
    }

    /// <summary>Satırın İLAVE (ek özellik) id'leri.</summary>
    public static List<int> SatirIlaveleriGetir(int counter)
    {
        // A line without a UUID cannot have extras, so it yields an empty list.
        var liste = new List<int>();
        var t = SpHelper.SorguTablo(
            """
            SELECT I.EKOZELLIKID FROM ADSSATIR S WITH (NOLOCK)
              JOIN ADSSATIRILAVE I WITH (NOLOCK) ON I.ADSSATIRUUID=S.ADSSATIRUUID
              WHERE S.COUNTER=@C AND S.ADSSATIRUUID IS NOT NULL
            """,
            ("@C", counter));
        foreach (System.Data.DataRow r in t.Rows) liste.Add(DrUzanti.Tam(r, "EKOZELLIKID"));
        return liste;
    }

    /// <summary>Masa satırının özel notunu ve İLAVE (ek özellik) seçimlerini günceller. Ek fiyatlar
    /// (ürüne özel fiyat, yoksa EKOZELLIK.FIYAT; ikram ilaveler hariç) satır tutarına EKLENİR.
    /// ADSSATIR.ADSSATIRUUID yoksa üretilir; ADSSATIRILAVE seçimden yeniden kurulur. TOPLAM senkronize edilir.</summary>
    public static void SatirIlaveNotGuncelle(int counter, string not, IReadOnlyList<int> ekOzellikIds)
    {
        // The note is trimmed and cut to 100 characters, the same width the draft insert uses.
        not = Kirp((not ?? "").Trim(), 100);
        var t = SpHelper.SorguTablo(
            "SELECT ADSSATIRUUID, ISNULL(ADET,0) ADET, ISNULL(BIRIMFIYAT,0) BIRIMFIYAT FROM ADSSATIR WHERE COUNTER=@C",
            ("@C", counter));
        if (t.Rows.Count == 0) throw new Exception("Satır bulunamadı.");
        var r = t.Rows[0];
        decimal adet = DrUzanti.Ondalik(r, "ADET");
        decimal bFiyat = DrUzanti.Ondalik(r, "BIRIMFIYAT");
        // A line without a UUID gets a new one here, which the batch below writes back before
        // inserting extras.
        var uuid = r["ADSSATIRUUID"] == DBNull.Value ? Guid.NewGuid() : (Guid)r["ADSSATIRUUID"];
        decimal ekTutar = 0;
        if (ekOzellikIds.Count > 0)
        {
            // The extra ids are integers written inline into IN, like the id list in
            // AdisyonSatirlariToplu.
            string inClause = string.Join(",", ekOzellikIds);
            // For each chosen extra the product-specific URUNEKOZELLIK.FIYAT wins, otherwise
            // EKOZELLIK.FIYAT is used; extras flagged IKRAM add nothing to the price but are still
            // recorded below. An empty selection leaves the extra price at 0.
            ekTutar = DrUzanti.Ondalik(SpHelper.SorguTablo(
                "SELECT ISNULL(SUM(ISNULL(U.FIYAT, ISNULL(E.FIYAT,0))),0) TOPLAM "
                + "FROM EKOZELLIK E LEFT JOIN URUNEKOZELLIK U ON U.EKOZELLIKID=E.EKOZELLIKID "
                + $"AND U.STOKID=(SELECT TOP 1 STOKID FROM ADSSATIR WHERE COUNTER=@C) WHERE E.EKOZELLIKID IN ({inClause}) AND ISNULL(E.IKRAM,0)=0",
                ("@C", counter)).Rows[0], "TOPLAM");
        }
        var sql = new System.Text.StringBuilder();
        var pars = new List<(string, object?)>
        {
            ("@U", uuid), ("@C", counter), ("@NOT", not), ("@EK", ekTutar), ("@ADET", adet), ("@BFIYAT", bFiyat)
        };
        sql.AppendLine("BEGIN TRAN;");
        // The UUID is written only when the line had none, so an existing UUID and its links are
        // kept.
        sql.AppendLine("UPDATE ADSSATIR SET ADSSATIRUUID=@U WHERE COUNTER=@C AND ADSSATIRUUID IS NULL;");
        // Old extras are removed and the selection is inserted again, so the stored set always
        // equals the list passed in, duplicates included.
        sql.AppendLine("DELETE FROM ADSSATIRILAVE WHERE ADSSATIRUUID=@U;");
        for (int i = 0; i < ekOzellikIds.Count; i++)
        {
            // FISCOUNTER is copied from the line itself, so the extra rows belong to the same fiş
            // as the line.
            sql.AppendLine($"INSERT INTO ADSSATIRILAVE (FISCOUNTER, ADSSATIRUUID, EKOZELLIKID) SELECT FISCOUNTER, @U, @EK{i} FROM ADSSATIR WHERE COUNTER=@C;");
            pars.Add(($"@EK{i}", ekOzellikIds[i]));
        }
        // The extra price is added once per line: ADET 2 at 40 with extras worth 10 gives TUTAR
        // 90.
        sql.AppendLine("UPDATE ADSSATIR SET ACIKLAMA=@NOT, EKFIYAT=@EK, TUTAR=@ADET*@BFIYAT+@EK WHERE COUNTER=@C;");
        // Only TOPLAM is recomputed inside this batch, so the new TUTAR and the header change
        // commit together.
        sql.AppendLine(
            """
            UPDATE ADISYON
              SET TOPLAM=ISNULL((SELECT SUM(S.TUTAR) FROM ADSSATIR S WHERE S.FISCOUNTER=ADISYON.FISCOUNTER AND ISNULL(S.SIL,0)=0),0)
              WHERE FISCOUNTER=(SELECT TOP 1 FISCOUNTER FROM ADSSATIR WHERE COUNTER=@C);
            """);
        sql.AppendLine("COMMIT;");
        SpHelper.SorguCalistir(sql.ToString(), pars.ToArray());
    }

    /// <summary>Satırın BİRİM FİYATINI doğrudan değiştirir: tutar = yeni fiyat × adet + ek fiyat.
    /// Başlık toplamı senkronize edilir.</summary>
    public static void SatirFiyatGuncelle(int counter, decimal yeniFiyat)
    {
        // Replaces the unit price directly: new price 45 on ADET 2 with EKFIYAT 3 gives TUTAR 93.
        // INDORAN is not touched.
        SpHelper.SorguCalistir(
            "UPDATE ADSSATIR SET BIRIMFIYAT=@F, TUTAR=@F*ISNULL(ADET,0)+ISNULL(EKFIYAT,0) WHERE COUNTER=@C",
            ("@F", yeniFiyat), ("@C", counter));
        ToplamSenkronizeByCounter(counter);
    }

    /// <summary>Adisyonları tarih aralığına göre getirir — Rapor sekmesi ve Adisyon Ara formu kullanır.
    /// iptaller=false: canlı (SIL=0), true: yalnız kapanmış olup iptal edilenler (SIL=-2 + KSAATI dolu).</summary>
    public static List<AdisyonBaslik> AdisyonAra(DateTime bas, DateTime bit, bool iptaller = false)
    {
        // Live mode takes SIL 0 only; cancel mode takes SIL -2 headers that were closed, which
        // leaves out abandoned open tables (SIL -2 without KSAATI) and merged headers (SIL -5) in
        // both modes.
        string silKosulu = iptaller ? "A.SIL=-2 AND A.KSAATI IS NOT NULL" : "ISNULL(A.SIL,0)=0";
        // The end date is inclusive: @BIT is the day after bit, so asking from 3rd to 3rd reads
        // [3rd 00:00, 4th 00:00). Closed headers show their stored TOPLAM, open ones the sum of
        // TUTAR minus ODENENTUTAR of live lines.
        var t = SpHelper.SorguTablo(
            $"""
            SELECT A.FISCOUNTER, ISNULL(A.MASANO,'') MASANO, ISNULL(A.DEPID,0) DEPID,
                     ISNULL(D.ADI,'') DEPADI, ISNULL(A.KISI,0) KISI, ISNULL(A.ACIKLAMA,'') ACIKLAMA,
                     A.ASAATI, A.TARIH, A.KSAATI, ISNULL(A.GARSONID,0) GARSONID, ISNULL(A.GARSONKODU,'') GARSONKODU,
                     ISNULL(A.KASIYERID,0) KASIYERID, ISNULL(A.KASIYER,'') KASIYER,
                     ISNULL(A.ONAKIT,0) ONAKIT, ISNULL(A.OKK,0) OKK, ISNULL(A.OACIK,0) OACIK,
                     ISNULL(A.MUSTERIADI,'') MUSTERIADI, ISNULL(CAST(A.ADISYONNO AS NVARCHAR(15)),'') ADISYONNO,
                     ISNULL(CAST(A.OKCFISNO AS NVARCHAR(30)),'') OKCFISNO,
                     -- Kapalı adisyonda A.TOPLAM güvenilir (ödeme anında yazılır); açıkta hep
                     -- 0'dır — o durumda satırlardan canlı KALAN (ödenen düşülmüş, kullanıcı
                     -- 2026-08-09) toplanır (AcikAdisyonlar ile aynı ilke).
                     CASE WHEN A.KSAATI IS NOT NULL THEN ISNULL(A.TOPLAM,0)
                          ELSE ISNULL((SELECT SUM(S.TUTAR-ISNULL(S.ODENENTUTAR,0)) FROM ADSSATIR S WITH (NOLOCK)
                                       WHERE S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0), 0) END AS TOPLAM
              FROM ADISYON A WITH (NOLOCK)
              LEFT JOIN DEPART D WITH (NOLOCK) ON D.DEPARTMANID=A.DEPID AND D.FIRMAID=A.FIRMAID
              WHERE A.FIRMAID=@F AND {silKosulu} AND A.TARIH>=@BAS AND A.TARIH<@BIT
              ORDER BY A.FISCOUNTER DESC
            """,
            ("@F", FirmaId), ("@BAS", bas.Date), ("@BIT", bit.Date.AddDays(1)));
        var sonuc = new List<AdisyonBaslik>();
        // KapanisSaati stays null for open headers, which is how callers tell open from closed
        // rows in the result.
        foreach (System.Data.DataRow r in t.Rows)
            sonuc.Add(new AdisyonBaslik
            {
                FisCounter = DrUzanti.Tam(r, "FISCOUNTER"), MasaNo = DrUzanti.Str(r, "MASANO", ""),
                DepId = DrUzanti.Tam(r, "DEPID"), DepAdi = DrUzanti.Str(r, "DEPADI", ""), Kisi = DrUzanti.Tam(r, "KISI"),
                Notu = DrUzanti.Str(r, "ACIKLAMA", ""), AcilisSaati = r["ASAATI"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["ASAATI"]),
                Tarih = r["TARIH"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["TARIH"]),
                KapanisSaati = r["KSAATI"] == DBNull.Value ? null : Convert.ToDateTime(r["KSAATI"]),
                GarsonId = DrUzanti.Tam(r, "GARSONID"), GarsonKodu = DrUzanti.Str(r, "GARSONKODU", ""),
                KasiyerId = DrUzanti.Tam(r, "KASIYERID"), Kasiyer = DrUzanti.Str(r, "KASIYER", ""),
                Toplam = DrUzanti.Ondalik(r, "TOPLAM"),
                Nakit = DrUzanti.Ondalik(r, "ONAKIT"), Kart = DrUzanti.Ondalik(r, "OKK"), Acik = DrUzanti.Ondalik(r, "OACIK"),
                MusteriAdi = DrUzanti.Str(r, "MUSTERIADI", ""),
                AdisyonNo = DrUzanti.Str(r, "ADISYONNO", ""),
                OkcFisNo = DrUzanti.Str(r, "OKCFISNO", "").Trim(),
            });
        return sonuc;
    }

    /// <summary>Kapanmış adisyonun YETKİ + "yalnız bugün" ön koşullarını doğrular: AdisyonDuzelt yetkisi
    /// zorunlu, adisyon BUGÜN kapanmış olmalı. Mevcut toplam da döner.</summary>
    private static void KapaliAdisyonYetkiVeGunDogrula(int fisCounter, out GarsonTanim g, out decimal mevcutToplam)
    {
        // A logged-in waiter with AdisyonDuzelt permission is required before any lookup.
        g = RestoranOturum.AktifGarson ?? throw new Exception("Garson girişi yapılmadı.");
        if (!g.AdisyonDuzelt) throw new Exception("Kapanmış adisyon düzeltme/iptal yetkiniz yok (Garson Tanım'dan tanımlanır).");
        // Only non-deleted headers qualify, so an already cancelled fiş fails as not found.
        var t = SpHelper.SorguTablo("SELECT KSAATI, ISNULL(TOPLAM,0) TOPLAM FROM ADISYON WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0", ("@F", fisCounter));
        if (t.Rows.Count == 0) throw new Exception("Adisyon bulunamadı.");
        if (t.Rows[0]["KSAATI"] == DBNull.Value) throw new Exception("Bu adisyon henüz kapanmamış.");
        // The day is compared with DateTime.Today from the local clock, so a fiş closed yesterday
        // evening is refused after midnight.
        if (Convert.ToDateTime(t.Rows[0]["KSAATI"]).Date != DateTime.Today)
            throw new Exception("Yalnız BUGÜN kapanmış adisyonlar düzeltilebilir/iptal edilebilir.");
        // The stored TOPLAM is returned so callers can validate against it and log it.
        mevcutToplam = DrUzanti.Ondalik(t.Rows[0], "TOPLAM");
    }

    /// <summary>Kapanmış adisyonda tahsilat türü düzeltme (nakit+kart+açık hesap). Toplam adisyon toplamıyla
    /// EŞLEŞMEK ZORUNDA (yalnız tahsilat dağılımı değişir); ADSODEME yeniden yazılır, ONAKIT/OKK/OACIK +
    /// açık hesap müşterisi damgalanır.</summary>
    public static void KapaliAdisyonOdemeDuzelt(int fisCounter, decimal nakit, decimal kart, decimal acik, int acikCariId, string acikCariAdi)
    {
        // A non-positive fiş number ends the call silently before any permission check.
        if (fisCounter <= 0) return;
        if (nakit < 0 || kart < 0 || acik < 0) throw new Exception("Tutarlar negatif olamaz.");
        // An open-account amount needs a customer, since the customer is stamped on the header
        // below.
        if (acik > 0 && acikCariId <= 0) throw new Exception("Açık Hesap tutarı girildiyse bir cari seçilmeli.");
        KapaliAdisyonYetkiVeGunDogrula(fisCounter, out var g, out var mevcutToplam);
        decimal toplam = nakit + kart + acik;
        // A tolerance of 0.01 absorbs rounding: for a fiş total of 250.00, nakit 100 and kart 150
        // passes, while 100 and 149.98 fails.
        if (Math.Abs(toplam - mevcutToplam) > 0.01m)
            throw new Exception($"Girilen tutarların toplamı ({toplam:N2}) fiş toplamıyla ({mevcutToplam:N2}) eşleşmiyor.");
        string kas = Kirp(g.Kodu, 15);
        var sql = new System.Text.StringBuilder();
        var pars = new List<(string, object?)>
        {
            ("@F", fisCounter), ("@GARSONID", g.Id), ("@KASKODU", kas), ("@ZAMAN", DateTime.Now),
            ("@NAKIT", nakit), ("@KART", kart), ("@ACIK", acik), ("@ACARI", acik > 0 ? acikCariId : 0), ("@ACARIADI", acik > 0 ? Kirp(acikCariAdi, 100) : ""),
        };
        // The old payment rows are deleted and at most one row per type is written, all with the
        // same time and a fixed note, in one transaction.
        sql.AppendLine("BEGIN TRAN;");
        sql.AppendLine("DELETE FROM ADSODEME WHERE FISCOUNTER=@F;");
        if (nakit > 0)
            sql.AppendLine(
                """
                INSERT INTO ADSODEME (FISCOUNTER,ODEMETURID,ODEMETURU,TUTAR,KUR,DOVIZ,ALINANPARA,PARAUSTU,KASIYER,CARIID,ZAMAN,ACIKLAMA,YETKILIID,ISLEMTIPI)
                  VALUES (@F,1,N'Nakit',@NAKIT,1,N'TL',0,0,@KASKODU,0,@ZAMAN,N'Ödeme Türü Düzeltmesi',@GARSONID,1);
                """);
        if (kart > 0)
            sql.AppendLine(
                """
                INSERT INTO ADSODEME (FISCOUNTER,ODEMETURID,ODEMETURU,TUTAR,KUR,DOVIZ,ALINANPARA,PARAUSTU,KASIYER,CARIID,ZAMAN,ACIKLAMA,YETKILIID,ISLEMTIPI)
                  VALUES (@F,2,N'Kredi Kartı',@KART,1,N'TL',0,0,@KASKODU,0,@ZAMAN,N'Ödeme Türü Düzeltmesi',@GARSONID,2);
                """);
        if (acik > 0)
            sql.AppendLine(
                """
                INSERT INTO ADSODEME (FISCOUNTER,ODEMETURID,ODEMETURU,TUTAR,KUR,DOVIZ,ALINANPARA,PARAUSTU,KASIYER,CARIID,ZAMAN,ACIKLAMA,YETKILIID,ISLEMTIPI)
                  VALUES (@F,3,N'Açık Hesap',@ACIK,1,N'TL',0,0,@KASKODU,@ACARI,@ZAMAN,N'Ödeme Türü Düzeltmesi',@GARSONID,3);
                """);
        // Header split fields are overwritten, not added to; when acik is 0 the customer fields
        // are cleared to 0 and an empty name.
        sql.AppendLine(
            """
            UPDATE ADISYON SET ONAKIT=@NAKIT, OKK=@KART, OACIK=@ACIK,
                     MKNO=@ACARI, MUSTERIID=@ACARI, MUSTERIADI=@ACARIADI
              WHERE FISCOUNTER=@F;
            """);
        sql.AppendLine("COMMIT;");
        SpHelper.SorguCalistir(sql.ToString(), pars.ToArray());
        LogServis.Ekle("ADISYON", fisCounter, $"Kapanmış Adisyon Ödeme Türü Düzeltildi \\ Nakit {nakit:N2} / Kart {kart:N2} / Açık {acik:N2} TL \\ {g.Adi}");
    }

    /// <summary>Kapanmış adisyonu TAM İPTAL eder: adisyon SIL=-2, canlı satırları SIL=<see cref="IptalSatirSil"/>.
    /// Önkoşullar: AdisyonDuzelt yetkisi + bugün kapanmış adisyon. Yazarkasada (ÖKC) fiş kesilmişse iptal reddedilir.</summary>
    public static void KapaliAdisyonIptal(int fisCounter)
    {
        // A non-positive fiş number returns before any check.
        if (fisCounter <= 0) return;
        KapaliAdisyonYetkiVeGunDogrula(fisCounter, out var g, out var toplam);
        // ÖKC fiş no boş/"0" ise yazarkasadan fiş kesilmemiştir — iptal serbest; aksi halde durdurulur.
        string okcNo = (Convert.ToString(SpHelper.Skaler("SELECT ISNULL(CAST(OKCFISNO AS NVARCHAR(30)),'') FROM ADISYON WHERE FISCOUNTER=@F", ("@F", fisCounter))) ?? "").Trim();
        // An empty OKC number or "0" means no fiscal receipt was printed; any other value stops
        // the cancel and is logged as a warning before the exception.
        if (okcNo.Length > 0 && okcNo != "0")
        {
            LogServis.Yaz("ADISYON", "UYARI", $"Kapanmış Adisyon İptali ENGELLENDİ — ÖKC fişi kesilmiş (ÖKC Fiş No {okcNo}) \\ Toplam {toplam:N2} TL \\ {g.Adi}", fisCounter);
            throw new Exception($"Bu adisyon için yazarkasada fiş kesilmiş (ÖKC Fiş No {okcNo}) — iptal edilemez.");
        }
        // The header goes to SIL -2 and only its live lines to -6, so KapaliAdisyonIptalGeriAl can
        // later tell these lines from lines cancelled earlier for other reasons.
        SpHelper.SorguCalistir(
            $"""
            BEGIN TRAN;
              UPDATE ADISYON SET SIL=-2 WHERE FISCOUNTER=@F;
              UPDATE ADSSATIR SET SIL={IptalSatirSil} WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0;
              COMMIT;
            """,
            ("@F", fisCounter));
        // The total logged is the one read by KapaliAdisyonYetkiVeGunDogrula before the update.
        LogServis.Sil("ADISYON", fisCounter, $"Kapanmış Adisyon İptal Edildi \\ Toplam {toplam:N2} TL \\ {g.Adi}");
    }

    /// <summary>Kapanmış adisyonun iptalini GERİ ALIR: SIL=-2'deki ADISYON ve iptalle SIL=<see cref="IptalSatirSil"/>
    /// olmuş satırlar canlıya döner. İptal satır işareti olmayan (eski sürümde iptal edilmiş) tutarlı fişler reddedilir.</summary>
    public static void KapaliAdisyonIptalGeriAl(int fisCounter)
    {
        if (fisCounter <= 0) return;
        var g = RestoranOturum.AktifGarson ?? throw new Exception("Garson girişi yapılmadı.");
        // Undo needs the same AdisyonDuzelt permission as cancel, but no same-day check is made.
        if (!g.AdisyonDuzelt) throw new Exception("İptal geri alma yetkiniz yok (Garson Tanım → \"Kapanmış Adisyon Düzeltebilir\").");
        // Only a closed header of this firm with SIL -2 qualifies, and the count of -6 lines shows
        // whether the cancel marked its lines.
        var t = SpHelper.SorguTablo(
            $"""
            SELECT ISNULL(TOPLAM,0) TOPLAM,
                      (SELECT COUNT(*) FROM ADSSATIR WHERE FISCOUNTER=@F AND SIL={IptalSatirSil}) SATIRSAY
               FROM ADISYON WHERE FISCOUNTER=@F AND FIRMAID=@FIRMA AND SIL=-2 AND KSAATI IS NOT NULL
            """,
            ("@F", fisCounter), ("@FIRMA", FirmaId));
        if (t.Rows.Count == 0) throw new Exception("İptal edilmiş kapalı adisyon bulunamadı.");
        decimal toplam = DrUzanti.Ondalik(t.Rows[0], "TOPLAM");
        // With no -6 lines and a non-zero total the cancelled lines cannot be told apart, so the
        // undo is refused; with total 0 there is nothing to restore and the header alone is
        // revived.
        if (DrUzanti.Tam(t.Rows[0], "SATIRSAY") == 0 && toplam != 0)
            throw new Exception("Bu adisyon eski sürümde iptal edilmiş — iptalle silinen satırlar ayırt edilemediğinden geri alınamaz.");
        // Lines return before the header in one transaction, so readers never see the header live
        // with its lines still cancelled.
        SpHelper.SorguCalistir(
            $"""
            BEGIN TRAN;
              UPDATE ADSSATIR SET SIL=0 WHERE FISCOUNTER=@F AND SIL={IptalSatirSil};
              UPDATE ADISYON SET SIL=0 WHERE FISCOUNTER=@F;
              COMMIT;
            """,
            ("@F", fisCounter));
        LogServis.Yaz("ADISYON", "GERIAL", $"Kapanmış Adisyon İptali Geri Alındı \\ Toplam {toplam:N2} TL \\ {g.Adi}", fisCounter);
    }

    /// <summary>Adisyon tarihini düzeltir (yalnız TAM YETKİLİ kullanıcı). Ödeme zamanları (ADSODEME.ZAMAN)
    /// saatleri korunarak aynı güne kaydırılır.</summary>
    public static void TarihDuzelt(int fisCounter, DateTime yeniTarih)
    {
        // The TamYetki check runs before anything else, even for an invalid fiş number.
        if (!Oturum.Yetki.TamYetki) throw new Exception("Adisyon tarihini yalnız TAM YETKİLİ kullanıcı değiştirebilir.");
        if (fisCounter <= 0) return;
        // Skaler yields null when no non-deleted header matches and DBNull when the header has no
        // TARIH.
        var eski = SpHelper.Skaler("SELECT TARIH FROM ADISYON WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0", ("@F", fisCounter));
        if (eski == null) throw new Exception("Adisyon bulunamadı.");
        // The old date is formatted only for the log text.
        string eskiStr = eski is DBNull ? "(boş)" : Convert.ToDateTime(eski).ToString("dd.MM.yyyy");
        // Payment times keep their clock time and move by whole days: a 14:35 payment moves to
        // 14:35 on the new date.
        SpHelper.SorguCalistir(
            """
            BEGIN TRAN;
              UPDATE ADISYON SET TARIH=@T WHERE FISCOUNTER=@F;
              UPDATE ADSODEME SET ZAMAN = DATEADD(day, DATEDIFF(day, CAST(ZAMAN AS DATE), @T), ZAMAN)
                WHERE FISCOUNTER=@F;
              COMMIT;
            """,
            ("@T", yeniTarih.Date), ("@F", fisCounter));
        LogServis.Ekle("ADISYON", fisCounter, $"Adisyon Tarihi Düzeltildi (tahsilat tarihi dahil) \\ {eskiStr} -> {yeniTarih:dd.MM.yyyy} \\ {Oturum.Kullanici?.AdSoyad}");
    }

    /// <summary>Masayı hedef boş masaya taşır: adisyon FISCOUNTER'ı kalır — satırlar/ödemeler bağlı kalır,
    /// yalnız MASANO + DEPID değişir. Hedef masada satırlı adisyon varsa reddedilir. Masa STATU'ları güncellenir.</summary>
    public static void MasaTransferi(int kaynakMasaId, int hedefMasaId)
    {
        // Same id on both sides is refused before any lookup.
        if (kaynakMasaId == hedefMasaId) throw new Exception("Kaynak ve hedef masa aynı olamaz.");
        var kaynak = AcikAdisyonGetir(kaynakMasaId) ?? throw new Exception("Kaynak masada açık adisyon yok.");
        var hedef = AcikAdisyonGetir(hedefMasaId);
        // A target header with no live lines is treated as empty: it is abandoned through
        // AdisyonVazgec so the table keeps one open header; any live line makes the move fail
        // instead.
        if (hedef != null)
        {
            // Hedef BOŞ olmalı — satırsız açık adisyon "dolu" sayılmaz.
            if (SpHelper.Skaler("SELECT TOP 1 1 FROM ADSSATIR WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0", ("@F", hedef.FisCounter)) != null)
                throw new Exception("Hedef masa dolu — önce boşaltılmalı ya da \"Masa Birleştir\" kullanılmalı.");
            // Satırsız açık adisyon iptal edilir (masa başına tek açık adisyon).
            AdisyonVazgec(hedef.FisCounter, hedefMasaId);
        }
        // The target table's name, department and code are written onto the moving header, which
        // keeps its FISCOUNTER, lines and payments.
        var masa = MasaBilgisi(hedefMasaId) ?? throw new Exception("Hedef masa bulunamadı.");
        // ILKMASANO records the source table name, cut to 40 characters, and both table statuses
        // switch in the same transaction as the header move.
        SpHelper.SorguCalistir(
            """
            BEGIN TRAN;
              UPDATE ADISYON SET MASANO=@MASANO, DEPID=@DEP, DEPKODU=@DEPKODU, ILKMASANO=@ESKIMASANO WHERE FISCOUNTER=@F;
              UPDATE MASALAR SET STATU=0 WHERE MASAID=@KAYNAKMASA;
              UPDATE MASALAR SET STATU=1 WHERE MASAID=@HEDEFMASA;
              COMMIT;
            """,
            ("@MASANO", masa.MasaNo), ("@DEP", masa.DepId), ("@DEPKODU", Kirp(masa.DepKodu, 15)),
            ("@ESKIMASANO", Kirp(kaynak.MasaNo, 40)),
            ("@F", kaynak.FisCounter), ("@KAYNAKMASA", kaynakMasaId), ("@HEDEFMASA", hedefMasaId));
        LogServis.Ekle("ADISYON", kaynak.FisCounter, $"Masa Aktarıldı \\ {kaynak.MasaNo} -> {masa.MasaNo}");
    }

    /// <summary>Kaynak masanın canlı satırlarını hedef masanın açık adisyonuna taşır (ILKFISCOUNTER izi
    /// tutulur); kaynak adisyon SIL=-5/AKTARILDI=1/MCOUNTER=hedef ile kapanır, kaynak masa boşalır.</summary>
    public static void MasaBirlestir(int kaynakMasaId, int hedefMasaId)
    {
        // Merging requires open headers on both tables; the target's absence is reported with a
        // hint to use the move instead.
        if (kaynakMasaId == hedefMasaId) throw new Exception("Kaynak ve hedef masa aynı olamaz.");
        var g = RestoranOturum.AktifGarson ?? throw new Exception("Garson girişi yapılmadı.");
        var kaynak = AcikAdisyonGetir(kaynakMasaId) ?? throw new Exception("Kaynak masada açık adisyon yok.");
        var hedef = AcikAdisyonGetir(hedefMasaId) ?? throw new Exception("Hedef masada açık adisyon yok — boş bir masaya \"Masa Aktar\" kullanın.");
        // In the UPDATE, ILKFISCOUNTER takes the pre-update FISCOUNTER, so every moved line
        // remembers the source fiş that MasaBirlestirmeGeriAl uses. Only live lines move;
        // cancelled ones stay on the source header, which is marked SIL -5, AKTARILDI 1, MCOUNTER
        // target.
        SpHelper.SorguCalistir(
            """
            BEGIN TRAN;
              UPDATE ADSSATIR SET ILKFISCOUNTER=FISCOUNTER, FISCOUNTER=@HEDEF WHERE FISCOUNTER=@KAYNAK AND ISNULL(SIL,0)=0;
              UPDATE ADISYON SET MCOUNTER=@HEDEF, AKTARILDI=1, SIL=-5 WHERE FISCOUNTER=@KAYNAK;
              UPDATE MASALAR SET STATU=0 WHERE MASAID=@KAYNAKMASA;
              COMMIT;
            """,
            ("@KAYNAK", kaynak.FisCounter), ("@HEDEF", hedef.FisCounter), ("@KAYNAKMASA", kaynakMasaId));
        // Only the target header is synced; the source header leaves the live set with SIL -5.
        ToplamSenkronize(hedef.FisCounter);
        // Both fiş numbers get a log entry, the target as an addition and the source as a removal.
        LogServis.Ekle("ADISYON", hedef.FisCounter, $"Masa Birleştirildi \\ {kaynak.MasaNo} (Fiş #{kaynak.FisCounter}) buraya birleşti \\ {g.Adi}");
        LogServis.Sil("ADISYON", kaynak.FisCounter, $"Masa Birleştirme ile Kapatıldı \\ {hedef.MasaNo}'ya (Fiş #{hedef.FisCounter}) birleşti \\ {g.Adi}");
    }

    /// <summary>Birleştirilmiş masayı GERİ ALIR — YALNIZ ILKFISCOUNTER izi kaynak olan satırlar kaynağa döner
    /// (birleştirmeden önce hedefte olan satırlar yerinde kalır). Kaynak adisyon yeniden açılır, kaynak masa dolu
    /// işaretlenir. Kaynak masada bu arada başka adisyon açıldıysa reddedilir.</summary>
    public static void MasaBirlestirmeGeriAl(int kaynakFisCounter)
    {
        // Only headers closed by a merge (SIL -5 with AKTARILDI 1) qualify, and MCOUNTER gives the
        // fiş the lines went to.
        var t = SpHelper.SorguTablo(
            """
            SELECT ISNULL(MASANO,'') MASANO, ISNULL(DEPID,0) DEPID, ISNULL(MCOUNTER,0) MCOUNTER
              FROM ADISYON WHERE FISCOUNTER=@F AND SIL=-5 AND ISNULL(AKTARILDI,0)=1
            """,
            ("@F", kaynakFisCounter));
        if (t.Rows.Count == 0) throw new Exception("Geri alınacak bir masa birleştirme kaydı bulunamadı.");
        var r = t.Rows[0];
        string masaNo = DrUzanti.Str(r, "MASANO", "");
        int depId = DrUzanti.Tam(r, "DEPID");
        int hedefFis = DrUzanti.Tam(r, "MCOUNTER");
        // A zero or missing MCOUNTER means the header was not closed by merging, so there is
        // nowhere to take lines from.
        if (hedefFis <= 0) throw new Exception("Bu kayıt bir masa birleştirmesi değil.");
        // The source table is looked up by name and department; a header without a MASALAR row
        // resolves to 0, and the STATU update below then matches no table.
        object? masaIdObj = SpHelper.Skaler("SELECT TOP 1 MASAID FROM MASALAR WHERE FIRMAID=@F AND MASANO=@M AND DEPID=@D AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@M", masaNo), ("@D", depId));
        int masaId = masaIdObj == null || masaIdObj == DBNull.Value ? 0 : Convert.ToInt32(masaIdObj);
        // Kaynak masada bu arada yeni adisyon açıldıysa geri alma engellenir.
        if (SpHelper.Skaler(
            "SELECT TOP 1 1 FROM ADISYON WITH (NOLOCK) WHERE FIRMAID=@F AND MASANO=@M AND DEPID=@D AND KSAATI IS NULL AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@M", masaNo), ("@D", depId)) != null)
            throw new Exception("Kaynak masada bu arada başka bir adisyon açılmış — birleştirme geri alınamıyor.");
        // The waiter check happens after the data checks, just before writing, since the waiter is
        // only needed for the log.
        var g = RestoranOturum.AktifGarson ?? throw new Exception("Garson girişi yapılmadı.");
        // Only lines whose ILKFISCOUNTER equals this source go back, and their trace is cleared;
        // lines the target had before the merge stay put. The source header is revived and the
        // table marked occupied in the same transaction.
        SpHelper.SorguCalistir(
            """
            BEGIN TRAN;
              UPDATE ADSSATIR SET FISCOUNTER=@KAYNAK, ILKFISCOUNTER=NULL
                WHERE FISCOUNTER=@HEDEF AND ILKFISCOUNTER=@KAYNAK;
              UPDATE ADISYON SET SIL=0, AKTARILDI=0, MCOUNTER=NULL WHERE FISCOUNTER=@KAYNAK;
              UPDATE MASALAR SET STATU=1 WHERE MASAID=@MASAID;
              COMMIT;
            """,
            ("@KAYNAK", kaynakFisCounter), ("@HEDEF", hedefFis), ("@MASAID", masaId));
        // Both headers are recomputed, since lines left one and joined the other.
        ToplamSenkronize(hedefFis);
        ToplamSenkronize(kaynakFisCounter);
        LogServis.Ekle("ADISYON", kaynakFisCounter, $"Masa Birleştirme Geri Alındı \\ {masaNo} yeniden açıldı \\ {g.Adi}");
    }

    /// <summary>Tek satırı hedef adisyona taşır. `miktar` null => satırın ödenmemiş kalanı; verilirse
    /// o kadarı (kalanla sınırlı). Ödemesiz satırın tamamı taşınıyorsa satır doğrudan hedefe geçer; aksi halde
    /// kaynaktan düşülüp hedefte yeni satır açılır (ilaveli/ek ücretli satırlarda kısmi aktarım yok).</summary>
    public static void UrunTransferi(int satirCounter, int hedefFisCounter, decimal? miktar = null)
    {
        // Only a live line can be moved; ILAVESAYISI counts its extras to decide whether a partial
        // move is allowed.
        var t = SpHelper.SorguTablo(
            """
            SELECT S.FISCOUNTER, S.STOKID, ISNULL(S.ADET,0) ADET, ISNULL(S.BIRIMFIYAT,0) BIRIMFIYAT,
                     ISNULL(S.ACIKLAMA,'') ACIKLAMA, ISNULL(S.BARKOD,'') BARKOD, ISNULL(S.EKFIYAT,0) EKFIYAT,
                     ISNULL(S.GONDERILDI,0) GONDERILDI, ISNULL(S.ODENENADET,0) ODENENADET,
                     ISNULL(S.IKRAM,0) IKRAM, ISNULL(S.IADE,0) IADE, ISNULL(S.ZAYII,0) ZAYII,
                     (SELECT COUNT(*) FROM ADSSATIRILAVE I WHERE I.ADSSATIRUUID=S.ADSSATIRUUID) ILAVESAYISI
              FROM ADSSATIR S WITH (NOLOCK) WHERE S.COUNTER=@C AND ISNULL(S.SIL,0)=0
            """,
            ("@C", satirCounter));
        if (t.Rows.Count == 0) throw new Exception("Kaynak satır bulunamadı.");
        var r = t.Rows[0];
        int kaynakFis = DrUzanti.Tam(r, "FISCOUNTER");
        decimal adet = DrUzanti.Ondalik(r, "ADET");
        decimal odenenAdet = DrUzanti.Ondalik(r, "ODENENADET");
        decimal kalanAdet = adet - odenenAdet;
        // The amount is clamped to the unpaid rest: ADET 3 with ODENENADET 1 leaves 2, so null or
        // anything above 2 moves 2 and a negative request moves 0.
        decimal tasinacak = Math.Clamp(miktar ?? kalanAdet, 0, kalanAdet);
        // A fully paid line or a zero request stops here with an error.
        if (tasinacak <= 0) throw new Exception("Aktarılacak miktar yok (satır tamamen ödenmiş olabilir).");
        // Tam aktarım — ödemesiz satır: FISCOUNTER'ı hedefe çevir.
        if ((odenenAdet <= 0) && tasinacak >= adet - 0.0001m)
        {
            // The whole unpaid line changes owner in place, keeping its COUNTER, UUID, extras and
            // person number; the 0.0001 tolerance absorbs decimal noise.
            SpHelper.SorguCalistir("UPDATE ADSSATIR SET FISCOUNTER=@HEDEF WHERE COUNTER=@C", ("@HEDEF", hedefFisCounter), ("@C", satirCounter));
            ToplamSenkronize(hedefFisCounter);
            ToplamSenkronize(kaynakFis);
        }
        // Kısmi: kaynaktan miktar düş + hedefte yeni satır (tahsilat alanlarını miras almaz).
        else
        {
            // A partial move copies only quantity × unit price, so lines carrying extras or
            // EKFIYAT are refused rather than splitting them.
            if (DrUzanti.Tam(r, "ILAVESAYISI") > 0 || DrUzanti.Ondalik(r, "EKFIYAT") != 0)
                throw new Exception("İlave/ek ücretli satırlarda kısmi aktarım desteklenmiyor — önce satırın tamamını taşıyın.");
            decimal birimFiyat = DrUzanti.Ondalik(r, "BIRIMFIYAT");
            // The new target line copies note, barcode, sent and ikram/iade/zayi flags but starts
            // with H 0 and no paid amounts.
            SpHelper.SorguCalistir(
                """
                INSERT INTO ADSSATIR (FISCOUNTER, STOKID, ACIKLAMA, ADET, BIRIMFIYAT, TUTAR, BARKOD, SAAT, ADSSATIRUUID, H, GONDERILDI, IKRAM, IADE, ZAYII, SIL)
                  VALUES (@F, @STOK, @NOT, @ADET, @FIYAT, @TUTAR, @BARKOD, GETDATE(), NEWID(), 0, @GONDERILDI, @IKRAM, @IADE, @ZAYI, 0)
                """,
                ("@F", hedefFisCounter), ("@STOK", DrUzanti.Tam(r, "STOKID")), ("@NOT", DrUzanti.Str(r, "ACIKLAMA", "")),
                ("@ADET", tasinacak), ("@FIYAT", birimFiyat), ("@TUTAR", tasinacak * birimFiyat),
                ("@BARKOD", DrUzanti.Str(r, "BARKOD", "")), ("@GONDERILDI", DrUzanti.Tam(r, "GONDERILDI")),
                ("@IKRAM", DrUzanti.Tam(r, "IKRAM")), ("@IADE", DrUzanti.Tam(r, "IADE")), ("@ZAYI", DrUzanti.Tam(r, "ZAYII")));
            // The source keeps the rest: ADET 3 with 1 paid moves 2 and drops to 1.
            // SatirAdetGuncelle also syncs the source header, so only the target needs syncing
            // below.
            SatirAdetGuncelle(satirCounter, adet - tasinacak);
            ToplamSenkronize(hedefFisCounter);
        }
        LogServis.Ekle("ADISYON", hedefFisCounter, $"Ürün Aktarıldı \\ Satır #{satirCounter} \\ {tasinacak:0.##} adet");
    }

    /// <summary>Açık adisyonların masa id → ödenmemiş tutar sözlüğü; sanal masalar -FISCOUNTER anahtarıyla.
    /// depId = -1: tüm salonlar.</summary>
    public static Dictionary<int, decimal> AcikTutarlar(int depId)
    {
        // depId -1 takes every department. Real tables are keyed by MASAID; headers without a
        // MASALAR row are keyed by -FISCOUNTER, and SanalKosul keeps them out of the first half so
        // no header is counted under both keys. Values are the sum of TUTAR minus ODENENTUTAR over
        // live lines, 0 when there are none.
        var sonuc = new Dictionary<int, decimal>();
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(
            $"""
            SELECT M.MASAID, ISNULL(SUM(S.TUTAR-ISNULL(S.ODENENTUTAR,0)),0) TUTAR
              FROM MASALAR M WITH (NOLOCK)
              JOIN ADISYON A WITH (NOLOCK) ON A.FIRMAID=M.FIRMAID AND A.MASANO=M.MASANO AND A.DEPID=M.DEPID
                                           AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
              LEFT JOIN ADSSATIR S WITH (NOLOCK) ON S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0
              WHERE M.FIRMAID=@F AND (@DEP = -1 OR M.DEPID=@DEP)
              GROUP BY M.MASAID
              UNION ALL
              SELECT -A.FISCOUNTER, ISNULL(SUM(S.TUTAR-ISNULL(S.ODENENTUTAR,0)),0)
              FROM ADISYON A WITH (NOLOCK)
              LEFT JOIN ADSSATIR S WITH (NOLOCK) ON S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0
              WHERE A.FIRMAID=@F AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0 AND (@DEP = -1 OR A.DEPID=@DEP)
                AND {SanalKosul}
              GROUP BY A.FISCOUNTER
            """,
            ("@F", FirmaId), ("@DEP", depId)).Rows)
            sonuc[DrUzanti.Tam(r, "MASAID")] = DrUzanti.Ondalik(r, "TUTAR");
        return sonuc;
    }

    /// <summary>
    /// Last result of the HESAPYAZZAMAN column check.
    /// </summary>
    private static bool _hesapYazKolonuVar;
    /// <summary>
    /// The Oturum.Dize value the cached result belongs to; a different value forces a new check.
    /// </summary>
    private static string? _hesapYazKontrolDize;
    /// <summary>
    /// Time of the last check, used to retry a negative result after ten minutes.
    /// </summary>
    private static DateTime _hesapYazKontrolZamani = DateTime.MinValue;

    /// <summary>Masa Planı kullanır: açık adisyonların ödenmemiş tutarı + "hesap yazdırıldı" kümesi
    /// (ADISYON.HESAPYAZZAMAN dolu ve son satır işlemi ondan önce). HESAPYAZZAMAN kolonu yoksa yalnız tutarlar.</summary>
    public static (Dictionary<int, decimal> Tutarlar, HashSet<int> Yazildi) AcikMasaDurumlari(int depId)
    {
        // Keys follow AcikTutarlar: MASAID for real tables and -FISCOUNTER for the others.
        var tutarlar = new Dictionary<int, decimal>();
        var yazildi = new HashSet<int>();
        // Without the column only amounts are returned, and the printed set stays empty.
        if (!HesapYazKolonuVar()) return (AcikTutarlar(depId), yazildi);
        // A key counts as printed when HESAPYAZZAMAN is set and no live line has a later SAAT; a
        // header with no live lines compares against 1900-01-01 and so counts as printed once
        // stamped. A line added after printing clears the mark until HesapYazIsaretle runs again.
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(
            $"""
            SELECT M.MASAID, ISNULL(SUM(S.TUTAR-ISNULL(S.ODENENTUTAR,0)),0) TUTAR,
                     CASE WHEN MAX(A.HESAPYAZZAMAN) IS NOT NULL
                           AND ISNULL(MAX(S.SAAT), '19000101') <= MAX(A.HESAPYAZZAMAN) THEN 1 ELSE 0 END YAZILDI
              FROM MASALAR M WITH (NOLOCK)
              JOIN ADISYON A WITH (NOLOCK) ON A.FIRMAID=M.FIRMAID AND A.MASANO=M.MASANO AND A.DEPID=M.DEPID
                                           AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
              LEFT JOIN ADSSATIR S WITH (NOLOCK) ON S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0
              WHERE M.FIRMAID=@F AND (@DEP = -1 OR M.DEPID=@DEP)
              GROUP BY M.MASAID
              UNION ALL
              SELECT -A.FISCOUNTER, ISNULL(SUM(S.TUTAR-ISNULL(S.ODENENTUTAR,0)),0),
                     CASE WHEN MAX(A.HESAPYAZZAMAN) IS NOT NULL
                           AND ISNULL(MAX(S.SAAT), '19000101') <= MAX(A.HESAPYAZZAMAN) THEN 1 ELSE 0 END
              FROM ADISYON A WITH (NOLOCK)
              LEFT JOIN ADSSATIR S WITH (NOLOCK) ON S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0
              WHERE A.FIRMAID=@F AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0 AND (@DEP = -1 OR A.DEPID=@DEP)
                AND {SanalKosul}
              GROUP BY A.FISCOUNTER
            """,
            ("@F", FirmaId), ("@DEP", depId)).Rows)
        {
            int masa = DrUzanti.Tam(r, "MASAID");
            tutarlar[masa] = DrUzanti.Ondalik(r, "TUTAR");
            if (DrUzanti.Tam(r, "YAZILDI") == 1) yazildi.Add(masa);
        }
        return (tutarlar, yazildi);
    }

    /// <summary>ADISYON.HESAPYAZZAMAN kolonunun varlığını bağlantı dizesi başına önbelleğe alarak denetler;
    /// yokluk sonucu 10 dakikada bir yeniden denenir.</summary>
    private static bool HesapYazKolonuVar()
    {
        // The cache is keyed by Oturum.Dize so switching to another database rechecks the column.
        var dize = Oturum.Dize;
        bool ayniDize = dize == _hesapYazKontrolDize;
        // A found column is cached with no expiry while the Oturum.Dize value is unchanged.
        if (ayniDize && _hesapYazKolonuVar) return true;
        // A missing column is trusted for ten minutes: a false result at 12:00 is reused at 12:05
        // and rechecked at 12:11.
        if (ayniDize && DateTime.Now - _hesapYazKontrolZamani < TimeSpan.FromMinutes(10)) return false;
        try
        {
            // COL_LENGTH returns NULL when the column does not exist, which arrives here as null
            // or DBNull.
            var sonuc = SpHelper.Skaler("SELECT COL_LENGTH('dbo.ADISYON','HESAPYAZZAMAN')");
            _hesapYazKolonuVar = sonuc != null && sonuc != DBNull.Value;
        }
        catch { _hesapYazKolonuVar = false; }
        // The key and time are stored after both success and failure, so a failed query also waits
        // ten minutes before retrying.
        _hesapYazKontrolDize = dize;
        _hesapYazKontrolZamani = DateTime.Now;
        return _hesapYazKolonuVar;
    }

    /// <summary>Adisyona "hesap yazdırıldı" damgası (ADISYON.HESAPYAZZAMAN) basar.</summary>
    public static void HesapYazIsaretle(int fisCounter)
    {
        // Stamps the server time, which AcikMasaDurumlari compares with line SAAT values; any SQL
        // error is swallowed.
        try { SpHelper.SorguCalistir("UPDATE ADISYON SET HESAPYAZZAMAN=GETDATE() WHERE FISCOUNTER=@F", ("@F", fisCounter)); }
        catch { /* Kolon eski şemada yoksa sessiz düş — takip akışını asla durdurmaz. */ }
    }

    /// <summary>Siparis Takip (Adisyon Takibi) kullanır: canlı satırı olan tüm açık adisyonlar (masa şartı yok).</summary>
    public static List<AdisyonBaslik> AcikAdisyonlar()
    {
        var sonuc = new List<AdisyonBaslik>();
        // Only open, non-deleted headers that still have at least one live line appear, ordered by
        // opening time, whether or not they have a MASALAR row.
        const string sql =
            """
            SELECT A.FISCOUNTER, ISNULL(A.MASANO,'') MASANO, ISNULL(A.DEPID,0) DEPID,
                     ISNULL(D.ADI,'') DEPADI, ISNULL(A.KISI,0) KISI, ISNULL(A.ACIKLAMA,'') ACIKLAMA,
                     A.ASAATI, ISNULL(A.GARSONID,0) GARSONID, ISNULL(A.GARSONKODU,'') GARSONKODU,
                     ISNULL(A.TOPLAM,0) TOPLAM,
                     ISNULL((SELECT SUM(S.TUTAR-ISNULL(S.ODENENTUTAR,0)) FROM ADSSATIR S WITH (NOLOCK)
                             WHERE S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0), 0) CANLITOPLAM
              FROM ADISYON A WITH (NOLOCK)
              LEFT JOIN DEPART D WITH (NOLOCK) ON D.DEPARTMANID=A.DEPID AND D.FIRMAID=A.FIRMAID
              WHERE A.FIRMAID=@F AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
                AND EXISTS (SELECT 1 FROM ADSSATIR S WITH (NOLOCK)
                            WHERE S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0)
              ORDER BY A.ASAATI
            """;
        // Toplam is filled from CANLITOPLAM, the unpaid remainder of live lines, not from the
        // stored header TOPLAM.
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(sql, ("@F", FirmaId)).Rows)
            sonuc.Add(new AdisyonBaslik
            {
                FisCounter = DrUzanti.Tam(r, "FISCOUNTER"), MasaNo = DrUzanti.Str(r, "MASANO", ""),
                DepId = DrUzanti.Tam(r, "DEPID"), DepAdi = DrUzanti.Str(r, "DEPADI", ""), Kisi = DrUzanti.Tam(r, "KISI"),
                Notu = DrUzanti.Str(r, "ACIKLAMA", ""), AcilisSaati = r["ASAATI"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["ASAATI"]),
                GarsonId = DrUzanti.Tam(r, "GARSONID"), GarsonKodu = DrUzanti.Str(r, "GARSONKODU", ""),
                Toplam = DrUzanti.Ondalik(r, "CANLITOPLAM"),
            });
        return sonuc;
    }

    /// <summary>Masa Planı "Bekletilen" sanal masaları: beklet işaretli (BEKLET=1) canlı satır taşıyan açık adisyonlar.</summary>
    public static List<AdisyonBaslik> BekletilenMasalar()
    {
        var sonuc = new List<AdisyonBaslik>();
        // Same shape as AcikAdisyonlar but a header qualifies only if a live line carries BEKLET
        // 1; lines released with BEKLET -1 no longer count.
        const string sql =
            """
            SELECT A.FISCOUNTER, ISNULL(A.MASANO,'') MASANO, ISNULL(A.DEPID,0) DEPID,
                     ISNULL(D.ADI,'') DEPADI, ISNULL(A.KISI,0) KISI, ISNULL(A.ACIKLAMA,'') ACIKLAMA,
                     A.ASAATI, ISNULL(A.GARSONID,0) GARSONID, ISNULL(A.GARSONKODU,'') GARSONKODU,
                     ISNULL(A.TOPLAM,0) TOPLAM,
                     ISNULL((SELECT SUM(S.TUTAR-ISNULL(S.ODENENTUTAR,0)) FROM ADSSATIR S WITH (NOLOCK)
                             WHERE S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0), 0) CANLITOPLAM
              FROM ADISYON A WITH (NOLOCK)
              LEFT JOIN DEPART D WITH (NOLOCK) ON D.DEPARTMANID=A.DEPID AND D.FIRMAID=A.FIRMAID
              WHERE A.FIRMAID=@F AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
                AND EXISTS (SELECT 1 FROM ADSSATIR S WITH (NOLOCK)
                            WHERE S.FISCOUNTER=A.FISCOUNTER AND ISNULL(S.SIL,0)=0 AND ISNULL(S.BEKLET,0)=1)
              ORDER BY A.ASAATI
            """;
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(sql, ("@F", FirmaId)).Rows)
            sonuc.Add(new AdisyonBaslik
            {
                FisCounter = DrUzanti.Tam(r, "FISCOUNTER"), MasaNo = DrUzanti.Str(r, "MASANO", ""),
                DepId = DrUzanti.Tam(r, "DEPID"), DepAdi = DrUzanti.Str(r, "DEPADI", ""), Kisi = DrUzanti.Tam(r, "KISI"),
                Notu = DrUzanti.Str(r, "ACIKLAMA", ""), AcilisSaati = r["ASAATI"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(r["ASAATI"]),
                GarsonId = DrUzanti.Tam(r, "GARSONID"), GarsonKodu = DrUzanti.Str(r, "GARSONKODU", ""),
                Toplam = DrUzanti.Ondalik(r, "CANLITOPLAM"),
            });
        return sonuc;
    }

    /// <summary>Adisyonun henüz gönderilmemiş canlı satırlarını YAZ=1/GONDERILDI=1 olarak işaretler;
    /// daha önce gönderilmiş satırlara dokunulmaz.</summary>
    public static void AdisyonYazIsaretle(int fisCounter)
    {
        // Only live, unsent lines are marked, so calling it twice changes nothing the second time;
        // lines released by BekleyenleriSerbestBirak are unsent again and get marked on the next
        // call.
        SpHelper.SorguCalistir(
            "UPDATE ADSSATIR SET YAZ=1, GONDERILDI=1 WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0 AND ISNULL(GONDERILDI,0)=0",
            ("@F", fisCounter));
    }

    /// <summary>Satırı beklemeye alır: BEKLET=1 ve açıklamaya beklet etiketi (yoksa) eklenir,
    /// varsa "Hazırlansın" etiketi kaldırılır.</summary>
    public static void BekletUygula(int counter)
    {
        // If the hold label is already in the note it stays as is, which makes repeat calls
        // harmless. Otherwise "Hazırlansın" is removed and the label appended: a note of just
        // "Hazırlansın" becomes "***Beklet***" after trimming. The result is cut to 100
        // characters.
        SpHelper.SorguCalistir(
            $"""
            UPDATE ADSSATIR
               SET BEKLET = 1,
                   ACIKLAMA = LEFT(LTRIM(RTRIM(
                       CASE WHEN CHARINDEX('{BekletEtiket}', ISNULL(ACIKLAMA,'')) > 0 THEN ACIKLAMA
                            ELSE REPLACE(ISNULL(ACIKLAMA,''), '{HazirlansinEtiket}', '') + ' {BekletEtiket}' END)), 100)
               WHERE COUNTER=@C AND ISNULL(SIL,0)=0
            """,
            ("@C", counter));
    }

    /// <summary>Adisyondaki bekleyen satırları serbest bırakır: BEKLET=-1, GONDERILDI=0 ve beklet etiketi
    /// "Hazırlansın" ile değiştirilir. Döner: etkilenen satır sayısı.</summary>
    public static int BekleyenleriSerbestBirak(int fisCounter)
    {
        // BEKLET becomes -1 rather than 0, so released lines stay distinguishable from lines never
        // held, and GONDERILDI 0 queues them to be sent again. The returned value is the row count
        // from SorguCalistir.
        return SpHelper.SorguCalistir(
            $"""
            UPDATE ADSSATIR
               SET BEKLET = -1, GONDERILDI = 0,
                   ACIKLAMA = LEFT(LTRIM(RTRIM(REPLACE(ISNULL(ACIKLAMA,''), '{BekletEtiket}', '{HazirlansinEtiket}'))), 100)
               WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0 AND ISNULL(BEKLET,0)=1
            """,
            ("@F", fisCounter));
    }

    /// <summary>Adisyonun ödenmemiş kalan tutarı (canlı satırlar).</summary>
    public static decimal KalanTutar(int fisCounter)
    {
        // Returns 0 when there are no live lines; OdemeAl uses this to decide whether a close
        // without payment items is allowed.
        return Convert.ToDecimal(SpHelper.Skaler(
            "SELECT ISNULL(SUM(ISNULL(TUTAR,0)-ISNULL(ODENENTUTAR,0)),0) FROM ADSSATIR WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0",
            ("@F", fisCounter)));
    }

    /// <summary>Cari indirim oranını adisyonun ödenmemiş canlı satırlarının birim fiyatına uygular.</summary>
    public static void CariIndirimUygula(int fisCounter, decimal indOran)
    {
        // A non-positive fiş or rate does nothing.
        if (fisCounter <= 0 || indOran <= 0) return;
        // The rate is applied to the current BIRIMFIYAT, so it compounds on an already discounted
        // price: 80 with 10 gives 72. Only lines with nothing paid change, and INDORAN is not set.
        SpHelper.SorguCalistir(
            """
            UPDATE ADSSATIR
              SET BIRIMFIYAT = ROUND(ISNULL(BIRIMFIYAT,0) * (100-@ORAN) / 100, 2),
                  TUTAR = ROUND(ISNULL(BIRIMFIYAT,0) * (100-@ORAN) / 100, 2) * ISNULL(ADET,0) + ISNULL(EKFIYAT,0)
              WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0 AND ISNULL(ODENENADET,0)=0
            """,
            ("@ORAN", indOran), ("@F", fisCounter));
        // The header is synced even when no line matched.
        ToplamSenkronize(fisCounter);
    }

    /// <summary>Tek satıra yüzde indirim: katalog fiyatından (yoksa satır fiyatından) hesaplanır, satıra ve
    /// adisyon başlığına INDORAN yazılır. Ödenmiş satırlara dokunulmaz.</summary>
    public static void SatirIndirimUygula(int counter, decimal indOran)
    {
        // A non-positive counter or rate does nothing.
        if (counter <= 0 || indOran <= 0) return;
        // The discount starts from the catalog SFIYAT1 (line price when there is no STOK row), so
        // applying it again replaces rather than compounds: SFIYAT1 50 at 20 gives 40, and ADET 2
        // with EKFIYAT 5 gives TUTAR 85. Paid lines are left alone.
        SpHelper.SorguCalistir(
            """
            UPDATE S
              SET S.BIRIMFIYAT = ROUND(ISNULL(ST.SFIYAT1,S.BIRIMFIYAT) * (100-@ORAN) / 100, 2),
                  S.TUTAR = ROUND(ISNULL(ST.SFIYAT1,S.BIRIMFIYAT) * (100-@ORAN) / 100, 2) * ISNULL(S.ADET,0) + ISNULL(S.EKFIYAT,0),
                  S.INDORAN = @ORAN
              FROM ADSSATIR S
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.COUNTER=@C AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ODENENADET,0)=0
            """,
            ("@ORAN", indOran), ("@C", counter), ("@FIRMA", FirmaId));
        // The header INDORAN is written whether or not the line matched the update above.
        SpHelper.SorguCalistir(
            "UPDATE ADISYON SET INDORAN=@ORAN WHERE FISCOUNTER=(SELECT TOP 1 FISCOUNTER FROM ADSSATIR WHERE COUNTER=@C)",
            ("@ORAN", indOran), ("@C", counter));
        ToplamSenkronizeByCounter(counter);
    }

    /// <summary>Satırın son tutarını hedefe çeker: indirimsiz brüte göre gereken yüzde hesaplanıp uygulanır.</summary>
    public static void SatirSonTutarUygula(int counter, decimal hedefTutar)
    {
        // A negative target is ignored.
        if (counter <= 0 || hedefTutar < 0) return;
        var t = SpHelper.SorguTablo(
            """
            SELECT ISNULL(S.ADET,0) ADET, ISNULL(S.EKFIYAT,0) EKFIYAT, ISNULL(ST.SFIYAT1,S.BIRIMFIYAT) SFIYAT1
              FROM ADSSATIR S WITH (NOLOCK)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.COUNTER=@C
            """,
            ("@C", counter), ("@FIRMA", FirmaId));
        if (t.Rows.Count == 0) throw new Exception("Satır bulunamadı.");
        var r = t.Rows[0];
        // Gross uses the catalog price, like the discount itself, so the target is measured
        // against the undiscounted amount.
        decimal brut = DrUzanti.Ondalik(r, "SFIYAT1") * DrUzanti.Ondalik(r, "ADET") + DrUzanti.Ondalik(r, "EKFIYAT");
        // A zero gross would make the rate undefined, so it is reported as an error.
        if (brut <= 0) throw new Exception("İndirimsiz tutar hesaplanamadı (katalog fiyatı 0).");
        // The needed rate is derived from the target: gross 100 with target 75 gives 25. Targets
        // above gross clamp to 0 and targets of 0 to 100.
        decimal oran = Math.Clamp((1 - hedefTutar / brut) * 100, 0, 100);
        SatirIndirimUygula(counter, oran);
    }

    /// <summary>Satıra tutarsal indirim: indirimsiz brütten tutar düşülerek son tutar uygulanır.</summary>
    public static void SatirTutarsalIndirimUygula(int counter, decimal indirimTutari)
    {
        // A non-positive discount amount does nothing.
        if (counter <= 0 || indirimTutari <= 0) return;
        var t = SpHelper.SorguTablo(
            """
            SELECT ISNULL(S.ADET,0) ADET, ISNULL(S.EKFIYAT,0) EKFIYAT, ISNULL(ST.SFIYAT1,S.BIRIMFIYAT) SFIYAT1
              FROM ADSSATIR S WITH (NOLOCK)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.COUNTER=@C
            """,
            ("@C", counter), ("@FIRMA", FirmaId));
        if (t.Rows.Count == 0) throw new Exception("Satır bulunamadı.");
        var r = t.Rows[0];
        // Gross is computed the same way as in SatirSonTutarUygula, then the amount is subtracted
        // with a floor of 0: gross 100 and discount 30 gives target 70, and discount 150 gives 0.
        decimal brut = DrUzanti.Ondalik(r, "SFIYAT1") * DrUzanti.Ondalik(r, "ADET") + DrUzanti.Ondalik(r, "EKFIYAT");
        SatirSonTutarUygula(counter, Math.Max(0, brut - indirimTutari));
    }

    /// <summary>Adisyona yüzde indirim: ödenmemiş, ikram/zayi olmayan, pozitif adetli canlı satırlara uygulanır.
    /// Döner: etkilenen satır sayısı.</summary>
    public static int AdisyonIndirimUygula(int fisCounter, decimal indOran)
    {
        // Returns 0 without any SQL for non-positive input.
        if (fisCounter <= 0 || indOran <= 0) return 0;
        // Only unpaid, non-ikram, non-zayi lines with positive quantity are discounted; returns
        // keep their price. Each price is rounded to two decimals before multiplying by quantity.
        int etkilenen = SpHelper.SorguCalistir(
            """
            UPDATE S
              SET S.BIRIMFIYAT = ROUND(ISNULL(ST.SFIYAT1,S.BIRIMFIYAT) * (100-@ORAN) / 100, 2),
                  S.TUTAR = ROUND(ISNULL(ST.SFIYAT1,S.BIRIMFIYAT) * (100-@ORAN) / 100, 2) * ISNULL(S.ADET,0) + ISNULL(S.EKFIYAT,0),
                  S.INDORAN = @ORAN
              FROM ADSSATIR S
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.FISCOUNTER=@F AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ODENENADET,0)=0
                AND ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0 AND ISNULL(S.ADET,0)>0
            """,
            ("@ORAN", indOran), ("@F", fisCounter), ("@FIRMA", FirmaId));
        // The header rate is written only if some line changed.
        if (etkilenen > 0)
            SpHelper.SorguCalistir("UPDATE ADISYON SET INDORAN=@ORAN WHERE FISCOUNTER=@F", ("@ORAN", indOran), ("@F", fisCounter));
        // The header is synced even when nothing changed.
        ToplamSenkronize(fisCounter);
        return etkilenen;
    }

    /// <summary>İndirim ekranı bilgisi: satırın ürün adı ve indirimsiz brütü, satır indirimli mi,
    /// adisyonun indirime uygun brütü, adisyonda indirimli satır var mı.</summary>
    public static (string UrunAdi, decimal SatirBrut, bool SatirIndirimli, decimal AdisyonBrut, bool AdisyonIndirimli) IndirimBilgi(int fisCounter, int counter)
    {
        // A SELECT without FROM returns exactly one row, so Rows[0] is always present; missing
        // lines show up as an empty name and zero amounts.
        var r = SpHelper.SorguTablo(
            """
            SELECT
                ISNULL((SELECT TOP 1 ISNULL(ST.ADI,'') FROM ADSSATIR S WITH (NOLOCK)
                        LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
                        WHERE S.COUNTER=@C),'') URUNADI,
                ISNULL((SELECT ISNULL(S.ADET,0)*ISNULL(ST.SFIYAT1,S.BIRIMFIYAT)+ISNULL(S.EKFIYAT,0)
                        FROM ADSSATIR S WITH (NOLOCK)
                        LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
                        WHERE S.COUNTER=@C),0) SATIRBRUT,
                ISNULL((SELECT ISNULL(S.INDORAN,0) FROM ADSSATIR S WITH (NOLOCK) WHERE S.COUNTER=@C),0) SATIRIND,
                ISNULL((SELECT SUM(ISNULL(S.ADET,0)*ISNULL(ST.SFIYAT1,S.BIRIMFIYAT)+ISNULL(S.EKFIYAT,0))
                        FROM ADSSATIR S WITH (NOLOCK)
                        LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
                        WHERE S.FISCOUNTER=@F AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ODENENADET,0)=0
                          AND ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0 AND ISNULL(S.ADET,0)>0),0) ADISYONBRUT,
                (SELECT COUNT(*) FROM ADSSATIR S WITH (NOLOCK)
                  WHERE S.FISCOUNTER=@F AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ODENENADET,0)=0
                    AND ISNULL(S.INDORAN,0)>0) ADISYONIND
            """,
            ("@C", counter), ("@F", fisCounter), ("@FIRMA", FirmaId)).Rows[0];
        // SatirIndirimli and AdisyonIndirimli are true when INDORAN is above 0, for the single
        // line and for any unpaid live line respectively.
        return (DrUzanti.Str(r, "URUNADI", ""), DrUzanti.Ondalik(r, "SATIRBRUT"), DrUzanti.Ondalik(r, "SATIRIND") > 0,
            DrUzanti.Ondalik(r, "ADISYONBRUT"), DrUzanti.Tam(r, "ADISYONIND") > 0);
    }

    /// <summary>İndirimi kaldırır: counter > 0 ise yalnız o satır, aksi halde adisyonun tüm ödenmemiş indirimli
    /// satırları katalog fiyatına döner. Döner: etkilenen satır sayısı.</summary>
    public static int IndirimKaldir(int fisCounter, int counter = 0)
    {
        // Without a valid counter or fiş there is nothing to undo.
        if (fisCounter <= 0 && counter <= 0) return 0;
        // A positive counter wins: only that line is reset, even if a fiş number is also passed.
        string kosul = counter > 0 ? "S.COUNTER=@C" : "S.FISCOUNTER=@F";
        // Only unpaid, discounted live lines return to catalog price (line price when there is no
        // STOK row) with INDORAN 0.
        int etkilenen = SpHelper.SorguCalistir(
            $"""
            UPDATE S
               SET S.BIRIMFIYAT = ISNULL(ST.SFIYAT1,S.BIRIMFIYAT),
                   S.TUTAR = ISNULL(ST.SFIYAT1,S.BIRIMFIYAT) * ISNULL(S.ADET,0) + ISNULL(S.EKFIYAT,0),
                   S.INDORAN = 0
               FROM ADSSATIR S
               LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
               WHERE {kosul}
                 AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ODENENADET,0)=0 AND ISNULL(S.INDORAN,0)>0
            """,
            ("@C", counter), ("@F", fisCounter), ("@FIRMA", FirmaId));
        if (counter > 0)
        {
            // In the single-line case the header rate is cleared only when no other live line on
            // the fiş still has a discount.
            if (etkilenen > 0)
                SpHelper.SorguCalistir(
                    """
                    UPDATE A SET INDORAN=0 FROM ADISYON A
                      WHERE A.FISCOUNTER=(SELECT TOP 1 FISCOUNTER FROM ADSSATIR WHERE COUNTER=@C)
                        AND NOT EXISTS (SELECT 1 FROM ADSSATIR X WHERE X.FISCOUNTER=A.FISCOUNTER
                                        AND ISNULL(X.SIL,0)=0 AND ISNULL(X.INDORAN,0)>0)
                    """,
                    ("@C", counter));
            ToplamSenkronizeByCounter(counter);
        }
        else
        {
            // In the whole-fiş case the header rate is cleared whenever any line was reset.
            if (etkilenen > 0)
                SpHelper.SorguCalistir("UPDATE ADISYON SET INDORAN=0 WHERE FISCOUNTER=@F", ("@F", fisCounter));
            ToplamSenkronize(fisCounter);
        }
        return etkilenen;
    }

    /// <summary>Adisyonun indirime uygun satırlarının son tutarını hedefe çeker: gereken yüzde uygulanır,
    /// yuvarlama farkı en büyük satıra yazılır. Döner: etkilenen satır sayısı.</summary>
    public static int AdisyonSonTutarUygula(int fisCounter, decimal hedefTutar)
    {
        // A negative target returns 0 without changes.
        if (fisCounter <= 0 || hedefTutar < 0) return 0;
        // The gross uses the same eligibility rules as AdisyonIndirimUygula, so the rate is
        // computed over exactly the lines that will be discounted.
        var brutObj = SpHelper.Skaler(
            """
            SELECT SUM(ISNULL(S.ADET,0)*ISNULL(ST.SFIYAT1,S.BIRIMFIYAT)+ISNULL(S.EKFIYAT,0))
              FROM ADSSATIR S WITH (NOLOCK)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.FISCOUNTER=@F AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ODENENADET,0)=0
                AND ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0 AND ISNULL(S.ADET,0)>0
            """,
            ("@F", fisCounter), ("@FIRMA", FirmaId));
        decimal brut = brutObj == null || brutObj == DBNull.Value ? 0 : Convert.ToDecimal(brutObj);
        // No eligible lines means there is nothing to discount, which is reported as an error.
        if (brut <= 0) throw new Exception("İndirimsiz toplam hesaplanamadı (indirime uygun satır yok).");
        // Gross 300 with target 250 gives about 16.67 %, clamped to 0..100.
        decimal oran = Math.Clamp((1 - hedefTutar / brut) * 100, 0, 100);
        int etkilenen = AdisyonIndirimUygula(fisCounter, oran);
        // Per-line rounding can miss the target by cents, so the difference is corrected only when
        // some line was actually discounted.
        if (etkilenen > 0) SonTutarKurusDuzelt(fisCounter, hedefTutar);
        return etkilenen;
    }

    /// <summary>
    /// Moves the rounding difference left after a percentage discount onto one line so the eligible
    /// total matches the target exactly.
    /// </summary>
    private static void SonTutarKurusDuzelt(int fisCounter, decimal hedefTutar)
    {
        var toplamObj = SpHelper.Skaler(
            """
            SELECT SUM(ISNULL(TUTAR,0)) FROM ADSSATIR
              WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0 AND ISNULL(ODENENADET,0)=0
                AND ISNULL(IKRAM,0)=0 AND ISNULL(ZAYII,0)=0 AND ISNULL(ADET,0)>0
            """,
            ("@F", fisCounter));
        decimal toplam = toplamObj == null || toplamObj == DBNull.Value ? 0 : Convert.ToDecimal(toplamObj);
        // Target 250 with lines summing to 249.98 gives a difference of 0.02; a zero difference
        // ends here.
        decimal fark = Math.Round(hedefTutar - toplam, 2);
        if (fark == 0) return;
        // The difference goes to the eligible line with the largest TUTAR, the lowest COUNTER
        // breaking ties. Only TUTAR changes, so on that line TUTAR no longer equals ADET ×
        // BIRIMFIYAT + EKFIYAT.
        SpHelper.SorguCalistir(
            """
            UPDATE ADSSATIR SET TUTAR = ISNULL(TUTAR,0) + @FARK
              WHERE COUNTER = (
                  SELECT TOP 1 COUNTER FROM ADSSATIR
                  WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0 AND ISNULL(ODENENADET,0)=0
                    AND ISNULL(IKRAM,0)=0 AND ISNULL(ZAYII,0)=0 AND ISNULL(ADET,0)>0
                  ORDER BY TUTAR DESC, COUNTER)
            """,
            ("@FARK", fark), ("@F", fisCounter));
        ToplamSenkronize(fisCounter);
    }

    /// <summary>Adisyona tutarsal indirim: indirime uygun brütten tutar düşülerek son tutar uygulanır.</summary>
    public static int AdisyonTutarsalIndirimUygula(int fisCounter, decimal indirimTutari)
    {
        // A non-positive discount amount returns 0.
        if (fisCounter <= 0 || indirimTutari <= 0) return 0;
        var brutObj = SpHelper.Skaler(
            """
            SELECT SUM(ISNULL(S.ADET,0)*ISNULL(ST.SFIYAT1,S.BIRIMFIYAT)+ISNULL(S.EKFIYAT,0))
              FROM ADSSATIR S WITH (NOLOCK)
              LEFT JOIN STOK ST WITH (NOLOCK) ON ST.STOKID=S.STOKID AND ST.FIRMAID=@FIRMA
              WHERE S.FISCOUNTER=@F AND ISNULL(S.SIL,0)=0 AND ISNULL(S.ODENENADET,0)=0
                AND ISNULL(S.IKRAM,0)=0 AND ISNULL(S.ZAYII,0)=0 AND ISNULL(S.ADET,0)>0
            """,
            ("@F", fisCounter), ("@FIRMA", FirmaId));
        decimal brut = brutObj == null || brutObj == DBNull.Value ? 0 : Convert.ToDecimal(brutObj);
        if (brut <= 0) throw new Exception("İndirimsiz toplam hesaplanamadı (indirime uygun satır yok).");
        // Gross 300 with a 50 discount targets 250; a discount larger than gross targets 0.
        return AdisyonSonTutarUygula(fisCounter, Math.Max(0, brut - indirimTutari));
    }

    /// <summary>Ara ödeme tutarını ödenmemiş satırlara kalanları oranında dağıtır (son satır yuvarlama farkını alır).
    /// Döner: satır COUNTER → (ödenen adet, ödenen tutar).</summary>
    public static Dictionary<int, (decimal Adet, decimal Tutar)> KismiTutarDagit(IReadOnlyList<AdisyonSatir> satirlar, decimal tutar)
    {
        // Lines with 0.005 or less unpaid are left out, and the rest are sorted by unpaid amount
        // ascending, so the largest unpaid line comes last and absorbs rounding.
        var liste = satirlar.Where(s => s.Tutar - s.OdenenTutar > 0.005m).OrderBy(s => s.Tutar - s.OdenenTutar).ToList();
        // The sum is over the filtered lines only, so the shares below add up against it.
        decimal kalanToplam = liste.Sum(s => s.Tutar - s.OdenenTutar);
        if (kalanToplam <= 0 || tutar <= 0) throw new Exception("Dağıtılacak ödenmemiş tutar yok.");
        // The amount is rounded to cents and capped at the unpaid total, so overpaying distributes
        // only what is owed.
        tutar = Math.Min(Math.Round(tutar, 2), kalanToplam);
        var sonuc = new Dictionary<int, (decimal Adet, decimal Tutar)>();
        decimal dagitilan = 0;
        for (int i = 0; i < liste.Count; i++)
        {
            var s = liste[i];
            decimal kalan = s.Tutar - s.OdenenTutar;
            // Each share is proportional to the line's unpaid amount: with unpaid 20, 30, 50 and
            // amount 45, the first two get 9.00 and 13.50 and the last gets 45 − 22.50 = 22.50.
            decimal pay = i == liste.Count - 1 ? tutar - dagitilan : Math.Round(tutar * kalan / kalanToplam, 2, MidpointRounding.AwayFromZero);
            // A share is kept between 0 and the line's unpaid amount; zero shares are skipped and
            // do not appear in the result.
            pay = Math.Clamp(pay, 0, kalan);
            if (pay <= 0) continue;
            dagitilan += pay;
            decimal kalanAdet = Math.Max(0, s.Adet - s.OdenenAdet);
            // The paid quantity follows the share's fraction of the unpaid amount, rounded to four
            // places: unpaid 50 over 2 units with a share of 22.50 gives 0.9 units.
            decimal payAdet = kalan > 0 ? Math.Round(kalanAdet * pay / kalan, 4) : 0;
            sonuc[s.Counter] = (payAdet, pay);
        }
        return sonuc;
    }

    /// <summary>Ara (kısmi) ödeme alır: satırların ödenen adet/tutarı artırılır, ödeme kalemleri ADSODEME'ye
    /// yazılır, açık hesap ve nakit/kart toplamları başlığa işlenir. Adisyon açık kalır.</summary>
    public static void KismiOdemeAl(int fisCounter, IReadOnlyDictionary<int, (decimal Adet, decimal Tutar)> satirOdemeleri, IReadOnlyList<SatisOdemeRow> kalemler)
    {
        // Nothing happens without a fiş, line payments and payment items; the header stays open
        // either way.
        if (fisCounter <= 0 || satirOdemeleri.Count == 0 || kalemler.Count == 0) return;
        var g = RestoranOturum.AktifGarson ?? throw new Exception("Garson girişi yapılmadı.");
        string kas = Kirp(g.Kodu, 15);
        // The total is only used for the log text.
        decimal toplam = kalemler.Sum(k => k.Tutar);
        var sql = new System.Text.StringBuilder();
        var pars = new List<(string, object?)>
        {
            ("@F", fisCounter), ("@GARSONID", g.Id), ("@KASKODU", kas), ("@ZAMAN", DateTime.Now)
        };
        sql.AppendLine("BEGIN TRAN;");
        int i = 0;
        // Each line's paid quantity and amount are increased, not set, so several partial payments
        // add up.
        foreach (var (counter, odeme) in satirOdemeleri)
        {
            sql.AppendLine($"UPDATE ADSSATIR SET ODENENADET=ISNULL(ODENENADET,0)+@SA{i}, ODENENTUTAR=ISNULL(ODENENTUTAR,0)+@ST{i} WHERE COUNTER=@SC{i};");
            pars.Add(($"@SA{i}", odeme.Adet));
            pars.Add(($"@ST{i}", odeme.Tutar));
            pars.Add(($"@SC{i}", counter));
            i++;
        }
        // Each item is written to ADSODEME with the same time and cashier; kalem.IslemTipi goes
        // into both ODEMETURID and ISLEMTIPI.
        for (int k = 0; k < kalemler.Count; k++)
        {
            var kalem = kalemler[k];
            string tur = Kirp(kalem.OdemeTuru ?? "", 20);
            string doviz = Kirp(kalem.Doviz ?? "TL", 5);
            string aciklama = Kirp(kalem.Aciklama ?? "Ara Tahsilat", 30);
            sql.AppendLine(
                $"""
                INSERT INTO ADSODEME
                     (FISCOUNTER,ODEMETURID,ODEMETURU,TUTAR,KUR,DOVIZ,ALINANPARA,PARAUSTU,
                      KASIYER,CARIID,ZAMAN,ACIKLAMA,YETKILIID,ISLEMTIPI)
                   VALUES
                     (@F,@TID{k},@TUR{k},@TUT{k},@KUR{k},@DOV{k},0,0,
                      @KASKODU,@CARI{k},@ZAMAN,@ACK{k},@GARSONID,@IT{k});
                """);
            pars.Add(($"@TID{k}", kalem.IslemTipi));
            pars.Add(($"@TUR{k}", tur));
            pars.Add(($"@TUT{k}", kalem.Tutar));
            pars.Add(($"@KUR{k}", kalem.Kur));
            pars.Add(($"@DOV{k}", doviz));
            pars.Add(($"@CARI{k}", kalem.CariId));
            pars.Add(($"@ACK{k}", aciklama));
            pars.Add(($"@IT{k}", kalem.IslemTipi));
        }
        // Both helpers append to the same transaction and use fixed parameter names, so each may
        // be called only once per batch.
        AcikHesapBorcEkle(sql, pars, fisCounter, kalemler);
        NakitKartToplaminiGuncelle(sql, pars, kalemler);
        sql.AppendLine("COMMIT;");
        SpHelper.SorguCalistir(sql.ToString(), pars.ToArray());
        LogServis.Ekle("ADISYON", fisCounter, $"Ara Ödeme Alındı \\ Tutar {toplam:N2} TL \\ Kasiyer {g.Adi}");
    }

    /// <summary>Açık hesap (ISLEMTIPI=3, cari seçili) kalemlerini başlığa yazar: müşteri damgası + OACIK artışı.</summary>
    private static void AcikHesapBorcEkle(System.Text.StringBuilder sql, List<(string, object?)> pars, int fisCounter, IReadOnlyList<SatisOdemeRow> kalemler)
    {
        // Only items of type 3 with a customer count as open-account; type 3 without a customer
        // adds nothing here.
        var acikKalemler = kalemler.Where(k => k.IslemTipi == 3 && k.CariId > 0).ToList();
        if (acikKalemler.Count == 0) return;
        decimal acikTutar = acikKalemler.Sum(k => k.Tutar);
        // If several items name different customers, the first item's customer is stamped, while
        // OACIK grows by the sum of all of them.
        int cariId = acikKalemler[0].CariId;
        // MUSTERIADI keeps its old value when CARIKART has no matching row.
        sql.AppendLine(
            """
            UPDATE ADISYON SET MKNO=@ACARI, MUSTERIID=@ACARI,
                     MUSTERIADI=ISNULL((SELECT UNVANI FROM CARIKART WHERE CARIID=@ACARI), MUSTERIADI),
                     OACIK=ISNULL(OACIK,0)+@ATUTAR
              WHERE FISCOUNTER=@F;
            """);
        pars.Add(("@ACARI", cariId));
        pars.Add(("@ATUTAR", acikTutar));
    }

    /// <summary>Nakit (ISLEMTIPI=1) ve kart (ISLEMTIPI=2) kalem toplamlarını başlığın ONAKIT/OKK alanlarına ekler.</summary>
    private static void NakitKartToplaminiGuncelle(System.Text.StringBuilder sql, List<(string, object?)> pars, IReadOnlyList<SatisOdemeRow> kalemler)
    {
        // Items of types other than 1 and 2 are ignored here.
        decimal nakit = kalemler.Where(k => k.IslemTipi == 1).Sum(k => k.Tutar);
        decimal kart = kalemler.Where(k => k.IslemTipi == 2).Sum(k => k.Tutar);
        // With neither cash nor card nothing is appended; otherwise both fields are increased, one
        // possibly by 0.
        if (nakit == 0 && kart == 0) return;
        sql.AppendLine("UPDATE ADISYON SET ONAKIT=ISNULL(ONAKIT,0)+@NAKIT, OKK=ISNULL(OKK,0)+@KART WHERE FISCOUNTER=@F;");
        pars.Add(("@NAKIT", nakit));
        pars.Add(("@KART", kart));
    }

    /// <summary>Ödemeyi alıp adisyonu kapatır: tüm canlı satırlar ödenmiş sayılır, kalemler ADSODEME'ye yazılır,
    /// başlık (KSAATI, TARIH, TOPLAM, kasiyer, tür) güncellenir ve masa boşalır. Kalan varken kalemsiz kapatma reddedilir.</summary>
    public static void OdemeAl(int fisCounter, int masaId, IReadOnlyList<SatisOdemeRow> kalemler, string adisyonTuru = "SATIS", GarsonTanim? kasiyer = null)
    {
        if (fisCounter <= 0) return;
        // An explicit cashier takes precedence over the logged-in waiter.
        var g = kasiyer ?? RestoranOturum.AktifGarson ?? throw new Exception("Garson girişi yapılmadı.");
        string kas = Kirp(g.Kodu, 15);
        // Blank types become "SATIS"; others are trimmed, upper-cased and cut to 10 characters, so
        // " paket " becomes "PAKET".
        adisyonTuru = Kirp(string.IsNullOrWhiteSpace(adisyonTuru) ? "SATIS" : adisyonTuru.Trim().ToUpperInvariant(), 10);
        // The closing total is the sum of all live TUTAR values, including parts already paid
        // through KismiOdemeAl.
        decimal toplam = Convert.ToDecimal(SpHelper.Skaler(
            "SELECT ISNULL(SUM(ISNULL(TUTAR,0)),0) FROM ADSSATIR WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0",
            ("@F", fisCounter)));
        // Only the unpaid part decides whether items are required, so a fiş already paid in full
        // through partial payments can close without items.
        decimal kalan = KalanTutar(fisCounter);
        // The 0.005 tolerance lets sub-cent leftovers close without an item.
        if (kalemler.Count == 0 && kalan > 0.005m)
            throw new Exception($"Ödenecek {kalan:N2} TL kaldı — ödeme kalemi olmadan masa kapatılamaz.");
        var sql = new System.Text.StringBuilder();
        var pars = new List<(string, object?)>
        {
            ("@F", fisCounter), ("@MASAID", masaId), ("@GARSONID", g.Id), ("@KASKODU", kas), ("@TOPLAM", toplam),
            ("@ZAMAN", DateTime.Now), ("@ADISTUR", adisyonTuru), ("@TARIH", RestoranGunSonuServis.ProgramTarihi().Date)
        };
        sql.AppendLine("BEGIN TRAN;");
        // Every live line is marked fully paid, whatever the items add up to.
        sql.AppendLine("UPDATE ADSSATIR SET ODENENADET=ISNULL(ADET,0), ODENENTUTAR=ISNULL(TUTAR,0) WHERE FISCOUNTER=@F AND ISNULL(SIL,0)=0;");
        for (int i = 0; i < kalemler.Count; i++)
        {
            var kalem = kalemler[i];
            string tur = Kirp(kalem.OdemeTuru ?? "", 20);
            string doviz = Kirp(kalem.Doviz ?? "TL", 5);
            string aciklama = Kirp(kalem.Aciklama ?? "Tahsilat", 30);
            sql.AppendLine(
                $"""
                INSERT INTO ADSODEME
                     (FISCOUNTER,ODEMETURID,ODEMETURU,TUTAR,KUR,DOVIZ,ALINANPARA,PARAUSTU,
                      KASIYER,CARIID,ZAMAN,ACIKLAMA,YETKILIID,ISLEMTIPI)
                   VALUES
                     (@F,@TID{i},@TUR{i},@TUT{i},@KUR{i},@DOV{i},0,0,
                      @KASKODU,@CARI{i},@ZAMAN,@ACK{i},@GARSONID,@IT{i});
                """);
            pars.Add(($"@TID{i}", kalem.IslemTipi));
            pars.Add(($"@TUR{i}", tur));
            pars.Add(($"@TUT{i}", kalem.Tutar));
            pars.Add(($"@KUR{i}", kalem.Kur));
            pars.Add(($"@DOV{i}", doviz));
            pars.Add(($"@CARI{i}", kalem.CariId));
            pars.Add(($"@ACK{i}", aciklama));
            pars.Add(($"@IT{i}", kalem.IslemTipi));
        }
        // Closing sets KSAATI, moves TARIH to the program date, and writes the total and cashier.
        sql.AppendLine("UPDATE ADISYON SET KSAATI=@ZAMAN, TARIH=@TARIH, TOPLAM=@TOPLAM, KASIYERID=@GARSONID, KASIYER=@KASKODU, TUR=@ADISTUR WHERE FISCOUNTER=@F;");
        sql.AppendLine("UPDATE MASALAR SET STATU=0 WHERE MASAID=@MASAID;");
        // The open-account and cash/card helpers add to the fields, so amounts from earlier
        // partial payments remain included.
        AcikHesapBorcEkle(sql, pars, fisCounter, kalemler);
        NakitKartToplaminiGuncelle(sql, pars, kalemler);
        sql.AppendLine("COMMIT;");
        SpHelper.SorguCalistir(sql.ToString(), pars.ToArray());
        LogServis.Ekle("ADISYON", fisCounter, $"Ödeme Alındı / Adisyon Kapatıldı \\ Genel Toplam {toplam:N2} TL \\ Kasiyer {g.Adi}");
    }

    /// <summary>Yazarkasa (ÖKC) fiş numarasını adisyona yazar; değişiklik loglanır.</summary>
    public static void OkcFisNoYaz(int fisCounter, uint okcFisNo)
    {
        // Zero is the value meaning no receipt, so it is never written.
        if (fisCounter <= 0 || okcFisNo == 0) return;
        // The watcher is created before the update so it can capture the state to compare against
        // after the change.
        var izle = LogServis.Izle("ADISYON", "FISCOUNTER", fisCounter);
        SpHelper.SorguCalistir("UPDATE ADISYON SET OKCFISNO=@NO WHERE FISCOUNTER=@F AND FIRMAID=@FIRMA",
            ("@NO", okcFisNo.ToString()), ("@F", fisCounter), ("@FIRMA", FirmaId));
        // Called after the update so the logged difference includes the new OKCFISNO.
        izle.DuzeltLogla(null);
    }

    /// <summary>Adisyonun tek ödeme hareketi (ADSODEME satırı).</summary>
    public sealed class AdisyonOdemeSatiri
    {
        /// <summary>
        /// ADSODEMEID of the payment row.
        /// </summary>
        public int Id;
        public decimal Tutar;
        public decimal Kur;
        /// <summary>
        /// DateTime.MinValue when the stored time is NULL.
        /// </summary>
        public DateTime Zaman;
        public int IslemTipi;
        public string OdemeTuru = "";
        public string Doviz = "";
        public string Kasiyer = "";
        public string Aciklama = "";
    }
}
