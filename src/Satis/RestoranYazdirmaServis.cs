/*
 * Prints restaurant kitchen/bar order slips and customer bills through list templates. For an
 * order, the header and the unsent, unheld lines are read. Routing is loaded from the database
 * into the same snapshot shape the offline cache uses, and each line gets its printer list from
 * OfflineSiparisHedefleri. SiparisBas then prints one slip per distinct printer. After that, the
 * lines are marked as sent. For a bill, the header, lines and payments are read, the salon's bill
 * printer is looked up, totals and foreign-currency equivalents go into a single header row, and
 * the bill is printed and stamped. The data-source builders also run with empty values to give
 * template designers the field list.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Restoran POS baskıları: mutfak/bar SİPARİŞ fişi ve müşteri ADİSYON (hesap) fişi. Şablon: «RESTORAN_SIPARIS» /
/// «RESTORAN_ADISYON» kaynağının ilk liste şablonu (yoksa standart termal şablon). Yönlendirme: ürün kartındaki
/// 1./2. sipariş yazıcısı noktası (salonda o nokta için Departman Yazıcısı tanımlıysa o yazıcı), yoksa salonun
/// üretim (TURU 0) Departman Yazıcısı; adisyon salonun Adisyon (TURU 1) Departman Yazıcısına basılır.
/// "Çıktılar Önizlemeli Basılsın" açıkken her fiş önce önizlemede açılır.
/// </summary>
public static class RestoranYazdirmaServis
{
    /// <summary>
    /// The two keys both select templates in SablonDepo and become the data source's Anahtar, so a
    /// template designed against a source is the one found when printing.
    /// </summary>
    private const string SiparisKaynak = "RESTORAN_SIPARIS";
    private const string AdisyonKaynak = "RESTORAN_ADISYON";
    /// <summary>
    /// Pseudo-target for lines with no printer. It only appears in preview, since without preview
    /// SiparisBas throws first. Bas receives null in its place.
    /// </summary>
    private const string YaziciTanimsiz = "(yazıcı tanımsız)";

    /// <summary>
    /// Read anew on every access, so a change of the parameter applies to the next print.
    /// </summary>
    private static bool Onizlemeli => ParamServis.Bool("Çıktılar Önizlemeli Basılsın");

    /// <summary>Offline sipariş fişinin bir satırı (hedef yazıcılarıyla).</summary>
    public sealed class OfflineSiparisSatiri
    {
        public string UrunAdi = "";
        public decimal Adet;
        public string Not = "";
        public string Ilaveler = "";
        /// <summary>
        /// Printer names without duplicates when built by OfflineSiparisHedefleri. An empty list
        /// means no printer was found.
        /// </summary>
        public List<string> Hedefler = new();
    }

    // ================= Şablon tasarım kaynakları =================

    public static RaporVeriKaynak SiparisTasarimKaynagi() => SiparisKaynakKur("", "", "", 0, 0, new List<OfflineSiparisSatiri>());

    /// <summary>
    /// Empty values and null rates still create every field, including the four currency columns,
    /// whose values are then "".
    /// </summary>
    public static RaporVeriKaynak AdisyonTasarimKaynagi() =>
        AdisyonKaynakKur("", "", "", 0, 0, "", 0, 0, 0, 0, 0, new List<(decimal, string, decimal, decimal, string, string)>(), null);

    // ================= Sipariş (mutfak/bar) =================

    /// <summary>Adisyonun henüz gönderilmemiş (bekletilmeyen) satırlarını hedef yazıcılarına basar ve
    /// satırları gönderildi olarak işaretler.</summary>
    public static void SiparisYazdir(IWin32Window sahip, int fisCounter)
    {
        // Throws for an unknown fiş before anything is printed or marked.
        var b = BaslikOku(fisCounter);
        // Held lines (Beklet) are skipped and stay unsent for a later send.
        var satirlar = AdisyonServis.AdisyonSatirlariGetir(fisCounter).Where(s => !s.Gonderildi && !s.Beklet).ToList();
        if (satirlar.Count > 0)
        {
            // Routing is built only for the stock ids being printed now.
            var yonlendirme = YonlendirmeOku(b.DepId, satirlar.Select(s => s.StokId));
            // The hold marker is stripped from the note so it does not print on the kitchen slip.
            var yazilacak = satirlar.Select(s => new OfflineSiparisSatiri
            {
                UrunAdi = s.UrunAdi, Adet = s.Adet, Not = s.Not.Replace(AdisyonServis.BekletEtiket, "").Trim(),
                Ilaveler = s.Ilaveler, Hedefler = OfflineSiparisHedefleri(yonlendirme, s.StokId, b.DepId),
            }).ToList();
            // The first list template of the order source, or else the default built from the
            // empty design source.
            var sablon = SablonDepo.Listele(SiparisKaynak, SablonTuru.Liste).FirstOrDefault()
                         ?? RaporSablon.VarsayilanSiparisFisi(SiparisTasarimKaynagi());
            // The waiter signed in at the terminal takes precedence over the waiter stored on the
            // bill.
            SiparisBas(sahip, b.MasaNo, b.Salon, RestoranOturum.AktifGarson?.Adi ?? b.Garson, b.Kisi, fisCounter, yazilacak, sablon);
        }
        // Reached only if printing did not throw. Lines that hit a missing printer or a print
        // error stay unsent and can be sent again.
        AdisyonServis.AdisyonYazIsaretle(fisCounter);
    }

    /// <summary>Offline sipariş fişi: satırlar önbellekteki yönlendirmeyle (Hedefler) basılır.</summary>
    public static void SiparisYazdirOffline(IWin32Window sahip, string masaNo, string depAdi, string garson, int kisi, int fisCounter,
        List<OfflineSiparisSatiri> satirlar, RaporSablon sablon) =>
        SiparisBas(sahip, masaNo, depAdi, garson, kisi, fisCounter, satirlar, sablon);

    /// <summary>Ürünün sipariş yazıcıları: ürünün yazıcı noktaları (salonda o noktaya özel Departman Yazıcısı varsa o),
    /// hiç yoksa salonun üretim (TURU 0) Departman Yazıcısı.</summary>
    public static List<string> OfflineSiparisHedefleri(YerelRestoranSnapshot snap, int stokId, int depId)
    {
        // Priority: the product's own printer points first, then UrunYaziciHedefleri (which
        // YonlendirmeOku does not fill), then the salon's first production printer.
        var hedefler = new List<string>();
        if (snap.UrunYaziciNoktalari.TryGetValue(stokId, out var noktalar))
            foreach (var nokta in noktalar)
            {
                // A salon-specific printer for the point wins over the point's own printer.
                // Example: salon 2, point 3 with a salon printer "BAR2" under key "2|3" gives
                // "BAR2"; point 5 with no salon entry falls back to NoktaYaziciAdlari[5]. Empty
                // names are dropped.
                var hedef = snap.DepNoktaHedefleri.GetValueOrDefault($"{depId}|{nokta}") ?? snap.NoktaYaziciAdlari.GetValueOrDefault(nokta) ?? "";
                if (hedef.Length > 0 && !hedefler.Contains(hedef)) hedefler.Add(hedef);
            }
        if (hedefler.Count == 0 && snap.UrunYaziciHedefleri.TryGetValue(stokId, out var urunYazicilari))
            hedefler.AddRange(urunYazicilari.Distinct());
        // Only the first TURU 0 printer is used; online, that is the one with the lowest
        // DEPYAZICIID.
        if (hedefler.Count == 0 && snap.DepYaziciHedefleri.GetValueOrDefault($"{depId}|0")?.FirstOrDefault() is { Length: > 0 } dep)
            hedefler.Add(dep);
        return hedefler;
    }

    private static void SiparisBas(IWin32Window sahip, string masaNo, string depAdi, string garson, int kisi, int fisCounter,
        List<OfflineSiparisSatiri> satirlar, RaporSablon sablon)
    {
        // With no lines, nothing is printed and no preview opens.
        if (satirlar.Count == 0) return;
        // Read once so the missing-printer check and the prints use the same setting.
        bool onizle = Onizlemeli;
        var yazicisiz = satirlar.Where(s => s.Hedefler.Count == 0).Select(s => s.UrunAdi).Distinct().ToList();
        // Yazıcısı olmayan ürün varken hiçbir şey basılmaz (mutfak eksik fiş almasın); önizlemede tanımsız olarak gösterilir.
        if (yazicisiz.Count > 0 && !onizle)
            throw new Exception("Şu ürünler için sipariş yazıcısı tanımlı değil (ürün kartı 1./2. sipariş yazıcısı ya da salonun Departman Yazıcısı):\n"
                                + string.Join(", ", yazicisiz));
        // One slip per distinct target, and a line appears on every slip it targets. Example
        // (preview): A→[Mutfak], B→[Mutfak, Bar], C→[]. The slips are Mutfak: A, B; Bar: B;
        // tanımsız: C.
        var hedefler = satirlar.SelectMany(s => s.Hedefler.Count > 0 ? s.Hedefler : new List<string> { YaziciTanimsiz }).Distinct().ToList();
        foreach (var hedef in hedefler)
        {
            var grup = satirlar.Where(s => s.Hedefler.Contains(hedef) || (hedef == YaziciTanimsiz && s.Hedefler.Count == 0)).ToList();
            // Each slip gets its own data source holding only its lines, under the same header.
            var kaynak = SiparisKaynakKur(masaNo, depAdi, garson, kisi, fisCounter, grup);
            Bas(sahip, RaporMotor.ListeDoc(sablon, kaynak), hedef == YaziciTanimsiz ? null : hedef, onizle);
        }
    }

    private static RaporVeriKaynak SiparisKaynakKur(string masaNo, string depAdi, string garson, int kisi, int fisCounter,
        List<OfflineSiparisSatiri> satirlar)
    {
        var tablo = new DataTable();
        tablo.Columns.Add("ADET", typeof(decimal));
        tablo.Columns.Add("URUNADI", typeof(string));
        tablo.Columns.Add("NOT", typeof(string));
        tablo.Columns.Add("ILAVELER", typeof(string));
        foreach (var s in satirlar)
            tablo.Rows.Add(s.Adet, s.UrunAdi, s.Not.Length > 0 ? "Not: " + s.Not : "", s.Ilaveler.Length > 0 ? "+ " + s.Ilaveler : "");
        // The single header row becomes BaslikSatir. The line rows go to the table.
        var baslik = BaslikTablosu(masaNo, depAdi, garson, kisi, fisCounter);
        return new RaporVeriKaynak
        {
            Anahtar = SiparisKaynak,
            Baslik = "Restoran Sipariş Fişi",
            Alanlar = new()
            {
                new RaporAlan { Ad = "MASANO", Baslik = "Masa" },
                new RaporAlan { Ad = "SALON", Baslik = "Salon" },
                new RaporAlan { Ad = "GARSON", Baslik = "Garson" },
                new RaporAlan { Ad = "KISI", Baslik = "Kişi", Sayisal = true },
                new RaporAlan { Ad = "FISNO", Baslik = "Fiş No", Sayisal = true },
                new RaporAlan { Ad = "ADET", Baslik = "Adet", Sayisal = true, Fmt = "0.##" },
                new RaporAlan { Ad = "URUNADI", Baslik = "Ürün" },
                new RaporAlan { Ad = "NOT", Baslik = "Not" },
                new RaporAlan { Ad = "ILAVELER", Baslik = "İlaveler" },
            },
            Tablo = tablo, BaslikSatir = baslik.Rows[0],
        };
    }

    // ================= Adisyon (hesap) =================

    /// <summary>Adisyonun hesap fişini salonun Adisyon yazıcısına basar ve "hesap yazıldı" damgası vurur.</summary>
    public static void AdisyonYazdir(IWin32Window sahip, int fisCounter)
    {
        var b = BaslikOku(fisCounter);
        var satirlar = AdisyonServis.AdisyonSatirlariGetir(fisCounter);
        var odemeler = AdisyonServis.AdisyonOdemeleriGetir(fisCounter);
        // Picks the salon's first undeleted TURU 1 printer by DEPYAZICIID. The salon entry's own
        // name wins over the printer type's name when it is not empty.
        string? yazici = Convert.ToString(SpHelper.Skaler(
            @"SELECT TOP 1 ISNULL(NULLIF(DY.YAZICIADI,''), P.YAZICIADI)
                FROM DEPYAZICI DY WITH (NOLOCK)
                LEFT JOIN POSYAZICITIP P WITH (NOLOCK) ON P.POSYAZICITIPID=DY.YAZICITIPID AND P.FIRMAID=DY.FIRMAID
               WHERE DY.FIRMAID=@F AND DY.DEPID=@D AND ISNULL(DY.TURU,0)=1 AND ISNULL(DY.SIL,0)=0
               ORDER BY DY.DEPYAZICIID",
            ("@F", Oturum.Kullanici.FirmaId), ("@D", b.DepId)));
        // Without preview, a missing bill printer throws before printing or stamping. With
        // preview, the bill is still shown.
        if (string.IsNullOrWhiteSpace(yazici) && !Onizlemeli)
            throw new Exception("Bu salon için Adisyon (hesap) yazıcısı tanımlı değil — Restoran POS → Departman Yazıcı'dan Tür: Adisyon tanımlayın.");
        Dictionary<string, decimal>? kurlar = null;
        // A failed rate lookup leaves kurlar null, so the currency lines print empty instead of
        // stopping the bill.
        try { kurlar = SatisServis.KurGetir(); } catch { }
        var rows = satirlar.Select(s => (s.Adet, s.UrunAdi, s.BirimFiyat, s.Tutar, s.Not.Replace(AdisyonServis.BekletEtiket, "").Trim(), s.Ilaveler)).ToList();
        decimal toplam = satirlar.Sum(s => s.Tutar);
        // Sums payments by IslemTipi, matching OdemeSekli: 1 cash, 2 card, 3 open account.
        decimal Odenen(int tip) => odemeler.Where(o => o.IslemTipi == tip).Sum(o => o.Tutar);
        // Kalan is the total minus what the lines record as paid, not minus the payment rows.
        // Example: total 500 with 200 paid on lines gives 300.
        var kaynak = AdisyonKaynakKur(b.MasaNo, b.Salon, RestoranOturum.AktifGarson?.Adi ?? b.Garson, b.Kisi, fisCounter, b.Musteri,
            toplam, Odenen(1), Odenen(2), Odenen(3), toplam - satirlar.Sum(s => s.OdenenTutar), rows, kurlar);
        // Unlike the order slip, the default template here is built from the real source.
        var sablon = SablonDepo.Listele(AdisyonKaynak, SablonTuru.Liste).FirstOrDefault() ?? RaporSablon.VarsayilanAdisyonFisi(kaynak);
        Bas(sahip, RaporMotor.ListeDoc(sablon, kaynak), yazici, Onizlemeli);
        // The stamp is set only after Bas returns without throwing.
        AdisyonServis.HesapYazIsaretle(fisCounter);
    }

    /// <summary>Offline hesap fişi: önbellekteki satırlar ve verilen yazıcı.</summary>
    public static void AdisyonYazdirOffline(IWin32Window sahip, string masaNo, string depAdi, string garson, int kisi, int fisCounter,
        string musteriAdi, decimal toplam, decimal nakit, decimal kart, decimal acik,
        List<(decimal Adet, string UrunAdi, decimal BirimFiyat, decimal Tutar)> satirlar, string yazici, RaporSablon sablon)
    {
        // Offline lines carry no note or extras, so both columns are empty.
        var rows = satirlar.Select(s => (s.Adet, s.UrunAdi, s.BirimFiyat, s.Tutar, "", "")).ToList();
        // Here kalan comes from the payments: 500 − 200 − 100 − 0 = 200. No rates are given, so
        // the currency lines are empty.
        var kaynak = AdisyonKaynakKur(masaNo, depAdi, garson, kisi, fisCounter, musteriAdi, toplam, nakit, kart, acik,
            toplam - nakit - kart - acik, rows, null);
        // The given printer name is used as is, without the missing-printer check of the online
        // bill.
        Bas(sahip, RaporMotor.ListeDoc(sablon, kaynak), yazici, Onizlemeli);
    }

    private static RaporVeriKaynak AdisyonKaynakKur(string masaNo, string depAdi, string garson, int kisi, int fisCounter,
        string musteriAdi, decimal toplam, decimal nakit, decimal kart, decimal acik, decimal kalan,
        List<(decimal Adet, string UrunAdi, decimal BirimFiyat, decimal Tutar, string Not, string Ilaveler)> satirlar,
        Dictionary<string, decimal>? kurlar)
    {
        var tablo = new DataTable();
        tablo.Columns.Add("ADET", typeof(decimal));
        tablo.Columns.Add("URUNADI", typeof(string));
        tablo.Columns.Add("FIYAT", typeof(decimal));
        tablo.Columns.Add("TUTAR", typeof(decimal));
        tablo.Columns.Add("NOT", typeof(string));
        tablo.Columns.Add("ILAVELER", typeof(string));
        foreach (var s in satirlar)
            tablo.Rows.Add(s.Adet, s.UrunAdi, s.BirimFiyat, s.Tutar, s.Not, s.Ilaveler.Length > 0 ? "+ " + s.Ilaveler : "");

        var baslik = BaslikTablosu(masaNo, depAdi, garson, kisi, fisCounter);
        // Amounts in the currency lines use Turkish formatting: 1234.5 becomes "1.234,50".
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        baslik.Columns.Add("MUSTERIADI", typeof(string));
        // The bill header extends the shared header table with customer and total columns on the
        // same single row.
        foreach (var k in new[] { "TOPLAM", "NAKIT", "KART", "ACIK", "KALAN" }) baslik.Columns.Add(k, typeof(decimal));
        var r = baslik.Rows[0];
        r["MUSTERIADI"] = musteriAdi; r["TOPLAM"] = toplam; r["NAKIT"] = nakit; r["KART"] = kart; r["ACIK"] = acik; r["KALAN"] = kalan;
        var alanlar = new List<RaporAlan>
        {
            new() { Ad = "MASANO", Baslik = "Masa" }, new() { Ad = "SALON", Baslik = "Salon" },
            new() { Ad = "GARSON", Baslik = "Garson" }, new() { Ad = "KISI", Baslik = "Kişi", Sayisal = true },
            new() { Ad = "FISNO", Baslik = "Fiş No", Sayisal = true }, new() { Ad = "MUSTERIADI", Baslik = "Cari" },
            new() { Ad = "ADET", Baslik = "Adet", Sayisal = true, Fmt = "0.##" }, new() { Ad = "URUNADI", Baslik = "Ürün" },
            new() { Ad = "FIYAT", Baslik = "Fiyat", Sayisal = true, Fmt = "N2" }, new() { Ad = "TUTAR", Baslik = "Tutar", Sayisal = true, Fmt = "N2" },
            new() { Ad = "NOT", Baslik = "Not" }, new() { Ad = "ILAVELER", Baslik = "İlaveler" },
            new() { Ad = "TOPLAM", Baslik = "Toplam", Sayisal = true, Fmt = "N2" }, new() { Ad = "NAKIT", Baslik = "Nakit", Sayisal = true, Fmt = "N2" },
            new() { Ad = "KART", Baslik = "Kredi Kartı", Sayisal = true, Fmt = "N2" }, new() { Ad = "ACIK", Baslik = "Açık Hesap", Sayisal = true, Fmt = "N2" },
            new() { Ad = "KALAN", Baslik = "Kalan", Sayisal = true, Fmt = "N2" },
        };
        // Döviz karşılıkları: kalan tutarın güncel kurla karşılığı (kur yoksa boş).
        foreach (var (doviz, simge) in new[] { ("EUR", "€"), ("USD", "$"), ("GBP", "£"), ("RUB", "₽") })
        {
            string kol = doviz + "KARSILIK";
            baslik.Columns.Add(kol, typeof(string));
            // A line is written only when rates exist, kalan is positive and the rate is positive.
            // Example: kalan 300 and rate 30 give "EUR karşılığı: €10,00"; otherwise the value is
            // "".
            r[kol] = kurlar != null && kalan > 0 && kurlar.TryGetValue(doviz, out var kur) && kur > 0
                ? $"{doviz} karşılığı: {simge}{(kalan / kur).ToString("N2", tr)}" : "";
            // Each currency column is also registered as a field, so templates can place it.
            alanlar.Add(new RaporAlan { Ad = kol, Baslik = doviz + " Karşılığı" });
        }
        return new RaporVeriKaynak
        {
            Anahtar = AdisyonKaynak, Baslik = "Restoran Adisyon Fişi", Alanlar = alanlar, Tablo = tablo, BaslikSatir = r,
        };
    }

    // ================= ortak =================

    private static DataTable BaslikTablosu(string masaNo, string depAdi, string garson, int kisi, int fisCounter)
    {
        // Exactly one row is added. Callers take Rows[0] as the header row, and the bill adds its
        // columns to it.
        var t = new DataTable();
        t.Columns.Add("MASANO", typeof(string));
        t.Columns.Add("SALON", typeof(string));
        t.Columns.Add("GARSON", typeof(string));
        t.Columns.Add("KISI", typeof(int));
        t.Columns.Add("FISNO", typeof(int));
        t.Rows.Add(masaNo, depAdi, garson, kisi, fisCounter);
        return t;
    }

    /// <summary>
    /// Preview adds " → printer" to the document name so the preview shows where the slip would go.
    /// Without preview, the document goes straight to the named printer.
    /// </summary>
    private static void Bas(IWin32Window sahip, System.Drawing.Printing.PrintDocument doc, string? yazici, bool onizle)
    {
        if (onizle)
        {
            doc.DocumentName += yazici is { Length: > 0 } ? " → " + yazici : "";
            RaporMotor.Onizle(sahip, doc);
        }
        else RaporMotor.Yazdir(doc, yazici);
    }

    private sealed record AdisyonBilgi(string MasaNo, int DepId, string Salon, int Kisi, string Garson, string Musteri);

    /// <summary>
    /// Looks up the bill by FISCOUNTER within the session firm. Salon and waiter come from left
    /// joins, and the waiter's name falls back to the stored waiter code.
    /// </summary>
    private static AdisyonBilgi BaslikOku(int fisCounter)
    {
        var t = SpHelper.SorguTablo(
            @"SELECT ISNULL(A.MASANO,'') MASANO, ISNULL(A.DEPID,0) DEPID, ISNULL(D.ADI,'') SALON, ISNULL(A.KISI,0) KISI,
                     ISNULL(G.GADI, ISNULL(A.GARSONKODU,'')) GARSON, ISNULL(A.MUSTERIADI,'') MUSTERIADI
                FROM ADISYON A WITH (NOLOCK)
                LEFT JOIN DEPART D WITH (NOLOCK) ON D.DEPARTMANID=A.DEPID AND D.FIRMAID=A.FIRMAID
                LEFT JOIN GARSON G WITH (NOLOCK) ON G.GARSONID=A.GARSONID AND G.FIRMAID=A.FIRMAID
               WHERE A.FISCOUNTER=@FC AND A.FIRMAID=@F",
            ("@FC", fisCounter), ("@F", Oturum.Kullanici.FirmaId));
        // Zero rows throws, so callers never build a slip without a header.
        if (t.Rows.Count == 0) throw new Exception($"Adisyon bulunamadı (Fiş #{fisCounter}).");
        var r = t.Rows[0];
        return new AdisyonBilgi(r.Str("MASANO"), r.Tam("DEPID"), r.Str("SALON"), r.Tam("KISI"), r.Str("GARSON"), r.Str("MUSTERIADI"));
    }

    /// <summary>Çevrimiçi yönlendirme: verilen ürünlerin yazıcı noktaları ve salonun Departman Yazıcıları, offline
    /// önbellekteki biçimde (OfflineSiparisHedefleri aynı kuralı işletir).</summary>
    private static YerelRestoranSnapshot YonlendirmeOku(int depId, IEnumerable<int> stokIdler)
    {
        var snap = new YerelRestoranSnapshot();
        int firma = Oturum.Kullanici.FirmaId;
        // Ids are made distinct and positive, then joined into the IN list. If none remain, the
        // product query is skipped and only the salon printers load.
        string idler = string.Join(",", stokIdler.Distinct().Where(i => i > 0));
        if (idler.Length > 0)
            foreach (DataRow r in SpHelper.SorguTablo(
                $@"SELECT ST.STOKID, ISNULL(P1.YAZICIADI,'') Y1, ISNULL(P2.YAZICIADI,'') Y2,
                          ISNULL(P1.POSYAZICITIPID,0) N1, ISNULL(P2.POSYAZICITIPID,0) N2
                     FROM STOK ST WITH (NOLOCK)
                     LEFT JOIN POSYAZICITIP P1 WITH (NOLOCK) ON P1.POSYAZICITIPID=ST.POSYAZICIID1 AND P1.FIRMAID=ST.FIRMAID
                     LEFT JOIN POSYAZICITIP P2 WITH (NOLOCK) ON P2.POSYAZICITIPID=ST.POSYAZICIID2 AND P2.FIRMAID=ST.FIRMAID
                    WHERE ST.FIRMAID=@F AND ST.STOKID IN ({idler})",
                ("@F", firma)).Rows)
            {
                var noktalar = new List<int>();
                // Records each product's printer points with their printer names; a point id of 0
                // is ignored.
                if (r.Tam("N1") > 0) { noktalar.Add(r.Tam("N1")); snap.NoktaYaziciAdlari[r.Tam("N1")] = r.Str("Y1"); }
                if (r.Tam("N2") > 0) { noktalar.Add(r.Tam("N2")); snap.NoktaYaziciAdlari[r.Tam("N2")] = r.Str("Y2"); }
                // Only products with at least one point get an entry, so the rest fall through to
                // the later rules.
                if (noktalar.Count > 0) snap.UrunYaziciNoktalari[r.Tam("STOKID")] = noktalar;
            }
        foreach (DataRow r in SpHelper.SorguTablo(
            @"SELECT ISNULL(DY.TURU,0) TURU, ISNULL(DY.YAZICITIPID,0) NOKTA, ISNULL(NULLIF(DY.YAZICIADI,''),P.YAZICIADI) HEDEF
                FROM DEPYAZICI DY WITH (NOLOCK)
                LEFT JOIN POSYAZICITIP P WITH (NOLOCK) ON P.POSYAZICITIPID=DY.YAZICITIPID AND P.FIRMAID=DY.FIRMAID
               WHERE DY.FIRMAID=@F AND DY.DEPID=@D AND ISNULL(DY.SIL,0)=0
               ORDER BY DY.DEPYAZICIID",
            ("@F", firma), ("@D", depId)).Rows)
        {
            var hedef = r.Str("HEDEF");
            // Salon printers without a resolvable name are skipped.
            if (hedef.Length == 0) continue;
            // Keyed "salon|TURU"; each list keeps DEPYAZICIID order.
            var anahtar = $"{depId}|{r.Tam("TURU")}";
            if (!snap.DepYaziciHedefleri.TryGetValue(anahtar, out var liste)) snap.DepYaziciHedefleri[anahtar] = liste = new();
            liste.Add(hedef);
            // Only production rows that name a point override that point. TryAdd keeps the first
            // such printer per point.
            if (r.Tam("TURU") == 0 && r.Tam("NOKTA") > 0) snap.DepNoktaHedefleri.TryAdd($"{depId}|{r.Tam("NOKTA")}", hedef);
        }
        return snap;
    }
}
