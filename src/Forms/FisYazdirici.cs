using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Termal satış fişi. Genişlik "FisKagitMm" ayarından (58/80 mm) alınır.
/// Basım GDI+ ile yapılır: metin, kağıt genişliğine göre ölçeklenir ve
/// gerekirse ortalanır; sayfa dolunca <c>e.HasMorePages = true</c> ile
/// sonraki sayfadan devam edilir.
/// </summary>
public sealed class FisYazdirici
{
    // ---- Fiş Kağıt Genişliği (mm) ----
    private readonly int _gen;          // karakter sayısı satır başına (42/28)
    /// <summary>
    /// In hundredths of an inch, the default GDI+ page unit used by the drawing code.
    /// </summary>
    private readonly float _wMax;       // max basılabilir en (1/100 inç)

    // ---- Çizim durumu ----
    // PrintPage satırları _satirlar'dan okur, _idx ile sayfalar arasında
    // kaldığı yeri tutar; _qr önceden üretilmiş kare kod matrisidir (varsa).
    private readonly List<(string Satir, bool Bold, bool Center, float Olcek)> _satirlar = new();
    /// <summary>
    /// Kept across PrintPage calls so the next page resumes at the right line. It is reset to 0
    /// after the last page and in the error paths, so a new print starts from the top.
    /// </summary>
    private int _idx = 0;
    private bool[,]? _qr;
    /// <summary>
    /// This marker line is drawn as the QR matrix; in the plain-text fallback it appears literally.
    /// </summary>
    private const string QrIsaret = "[[QR-KOD]]";

    /// <summary>Satış fişi: ürün satırları, genel toplam, isteğe bağlı döviz
    /// karşılıkları, KDV dağılımı, ödeme satırları, alınan nakit / para üstü
    /// ve cari (açık hesap) bakiyesi.</summary>
    public FisYazdirici(int fisNo, DateTime tarih, string kasiyer, string firma,
        IEnumerable<(string Ad, decimal Miktar, decimal BirimFiyat, decimal Tutar)> urunler, decimal toplam,
        IEnumerable<(string Odeme, decimal Tutar, string Birim)> odemeler,
        IReadOnlyDictionary<string, decimal>? dovizKurlar = null,
        (string Ad, decimal Bakiye)? cari = null,
        IReadOnlyList<(decimal Oran, decimal Matrah, decimal KdvTutar)>? kdvDagilim = null,
        decimal? alinanNakit = null, decimal? paraUstu = null)
    {
        (_gen, _wMax) = KagitOlcu();
        // Separator line exactly one row wide (_gen dashes).
        void Cizgi() => Ekle(new string('-', _gen));

        var m = Ayarlar.Al("FisMarketAdi");
        Ekle(string.IsNullOrWhiteSpace(m) ? (string.IsNullOrWhiteSpace(firma) ? "CYVODOR" : firma) : m,
            b: true, c: true, o: 1.6f);
        var tel = Ayarlar.Al("FisTelefon");
        if (!string.IsNullOrWhiteSpace(tel)) Ekle("Tel: " + tel, c: true);
        Ekle("SATIŞ FİŞİ", c: true, o: 1.1f);
        Cizgi();
        Ekle($"Fiş No : {fisNo}");
        // A time of exactly midnight is treated as "no time" and only the date is printed.
        Ekle("Tarih  : " + (tarih.TimeOfDay > TimeSpan.Zero
            ? tarih.ToString("dd.MM.yyyy HH:mm") : tarih.ToString("dd.MM.yyyy")));
        Ekle("Kasiyer: " + kasiyer);
        Cizgi();
        foreach (var (ad, miktar, fiyat, tutar) in urunler)
        {
            // Each item takes two lines: "quantity x unit price" with the amount right-aligned,
            // then the name in bold, cut to one row.
            Ekle(IkiYan("  " + Say(miktar) + " x " + fiyat.ToString("N2", Tr),
                tutar.ToString("N2", Tr)));
            Ekle(Kes(ad, _gen), b: true);
        }
        Cizgi();
        Ekle(IkiYan("TOPLAM", toplam.ToString("N2", Tr) + " TL"), b: true);
        // Foreign-currency totals appear only for a positive total and a positive rate, which also
        // rules out division by zero. For example, 100 TL at rate 35 prints 2,86 EUR.
        if (dovizKurlar != null && toplam > 0)
            foreach (var d in new[] { "EUR", "USD" })
                if (dovizKurlar.TryGetValue(d, out var kur) && kur > 0)
                    Ekle(IkiYan("Kur: " + kur.ToString("0.####", Tr),
                        (toplam / kur).ToString("N2", Tr) + " " + d));
        if (kdvDagilim != null && kdvDagilim.Count > 0)
            {
                Cizgi();
                Ekle("KDV Dağılımı", b: true, c: true);
                Ekle(UcYan("KDV%", "Matrah", "Kdv Tutar"), b: true);
                foreach (var (o, mw, kw) in kdvDagilim)
                    Ekle(UcYan("%" + Say(o), mw.ToString("N2", Tr), kw.ToString("N2", Tr)));
            }
        Cizgi();
        foreach (var (isim, tutar, birim) in odemeler)
            Ekle(IkiYan(isim, tutar.ToString("N2", Tr) + " " + (string.IsNullOrEmpty(birim) ? "TL" : birim)));
        // Cash and change lines appear only when cash received is positive. A missing paraUstu
        // prints as 0,00.
        if (alinanNakit.HasValue && alinanNakit.Value > 0m)
        {
            Ekle(IkiYan("Alınan", alinanNakit.Value.ToString("N2", Tr) + " TL"));
            Ekle(IkiYan("Para Üstü", (paraUstu ?? 0m).ToString("N2", Tr) + " TL"));
        }
        Cizgi();
        if (cari != null)
        {
            Ekle(Kes("Cari: " + cari.Value.Ad, _gen), b: true);
            Ekle(IkiYan("Bakiye", cari.Value.Bakiye.ToString("N2", Tr) + " TL"), b: true);
            Cizgi();
        }
        Ekle("Bizi tercih ettiğiniz için", b: true, c: true, o: 1.3f);
        Ekle("teşekkür ederiz.", b: true, c: true, o: 1.3f);
        var alt = Ayarlar.Al("FisAltBilgi");
        if (!string.IsNullOrWhiteSpace(alt))
        {
            Cizgi();
            // Anlam bozulmasın diye sözcük ortasından KESİLMEZ;
            // satıra sığan en fazla kelime koyulur.
            foreach (var satir in Sarmala(alt, _gen)) Ekle(satir, c: true);
        }
    }

    /// <summary>
    /// Fiş kağıt genişliği (mm) ayarından satır başına karakter sayısını ve
    /// basılabilir eni hesaplar.
    /// </summary>
    private static (int Gen, float Wmax) KagitOlcu()
    {
        // Varsayılan 58 mm. 76 mm ve üstünde 42, altında 28 karakter satır başına.
        // Wmax = kağıt eni(mm) − marjin (4 mm / 8 mm), 1/100 inç cinsinden.
        int mm = Ayarlar.Tam("FisKagitMm", 58);
        // For example, 80 mm gives 42 characters and (80-4)/25.4*100 ≈ 299.2. 58 mm gives 28
        // characters and (58-8)/25.4*100 ≈ 196.9. Every width below 76 uses 28 characters.
        return mm >= 76 ? (42, (mm - 4) / 25.4f * 100f) : (28, (mm - 8) / 25.4f * 100f);
    }

    /// <summary>Bekletilen fiş: ürün satırları + TOPLAM + "*** ÖDENMEDİ ***"
    /// işareti. <paramref name="qrMetin"/> doluysa kare kod, metni ve
    /// "Ödeme için kasada okutunuz." satırı en alta basılır.</summary>
    public FisYazdirici(int fisNo, DateTime tarih, string kasiyer, string firma,
        IEnumerable<(string Ad, decimal Miktar, decimal BirimFiyat, decimal Tutar)>? urunler, decimal toplam,
        string? qrMetin)
    {
        (_gen, _wMax) = KagitOlcu();
        void Cizgi() => BekleyenEkle(new string('-', _gen));
        var m = Ayarlar.Al("FisMarketAdi");
        BekleyenEkle(string.IsNullOrWhiteSpace(m) ? (string.IsNullOrWhiteSpace(firma) ? "CYVODOR" : firma) : m,
            b: true, c: true, o: 1.6f);
        BekleyenEkle("BEKLETİLEN FİŞ", b: true, c: true, o: 1.3f);
        BekleyenEkle("*** ÖDENMEDİ ***", b: true, c: true, o: 1.1f);
        Cizgi();
        BekleyenEkle($"Fiş No : {fisNo}");
        BekleyenEkle("Tarih  : " + tarih.ToString("dd.MM.yyyy HH:mm"));
        BekleyenEkle("Kasiyer: " + kasiyer);
        Cizgi();
        if (urunler != null)
        {
            foreach (var (ad, miktar, fiyat, tutar) in urunler)
            {
                BekleyenEkle(IkiYan("  " + Say(miktar) + " x " + fiyat.ToString("N2", Tr), tutar.ToString("N2", Tr)));
                BekleyenEkle(Kes(ad, _gen), b: true);
            }
            Cizgi();
        }
        BekleyenEkle(IkiYan("TOPLAM", toplam.ToString("N2", Tr) + " TL"), b: true, o: 1.2f);
        if (!string.IsNullOrEmpty(qrMetin))
        {
            Cizgi();
            // Kare kod matrisi burada üretilir; "[[QR-KOD]]" satırı
            // PrintPage'de bu matrisle çizilir.
            _qr = Common.QrKod.Uret(qrMetin);
            BekleyenEkle(QrIsaret);
            BekleyenEkle(qrMetin, b: true, c: true);
            BekleyenEkle("Ödeme için kasada okutunuz.", c: true);
        }
    }

    /// <summary>Metni, satır genişliğini aşmayacak şekilde sözcük
    /// ortasından bölmeden satırlara ayırır.</summary>
    private static IEnumerable<string> Sarmala(string metin, int gen)
    {
        var satir = "";
        foreach (var kelime in metin.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var aday = satir.Length == 0 ? kelime : satir + " " + kelime;
            // A single word longer than gen is put on its own line and is not cut.
            if (aday.Length > gen && satir.Length > 0) { yield return satir; satir = kelime; }
            else satir = aday;
        }
        if (satir.Length > 0) yield return satir;
    }

    /// <summary>
    /// Geçerli bir saat metni verilmişse tarihin gün kısmıyla birleştirir;
    /// aksi halde tarihi olduğu gibi döndürür.
    /// </summary>
    public static DateTime TarihBirlestir(DateTime tarih, string? saat)
    {
        // An empty or unparsable time returns the date unchanged, including any time it already
        // has.
        if (string.IsNullOrWhiteSpace(saat) || !TimeSpan.TryParse(saat.Trim(), out var sa))
            return tarih;
        return tarih.Date + sa;
    }

    /// <summary>
    /// "Fiş Döviz Toplamlı" parametresi açıksa kayıtlı döviz kurlarını döndürür;
    /// kapalıysa ya da okunamazsa null.
    /// </summary>
    public static IReadOnlyDictionary<string, decimal>? DovizKurlari()
    {
        if (!Data.ParamServis.Bool("Fiş Döviz Toplamlı", false)) return null;
        // Any error while reading rates yields null, so the receipt is printed without currency
        // lines.
        try { return Satis.SatisServis.KurGetir(); } catch { return null; }
    }

    /// <summary>Her çağrıda yeni PrintDocument üretir; geçerliyse verilen
    /// yazıcıyı seçer.</summary>
    private PrintDocument Belge(string? yaziciAdi)
    {
        var d = new PrintDocument { DocumentName = "Satış Fişi" };
        d.PrintPage += Ciz;
        // An invalid printer name leaves the document on the default printer without any message.
        if (!string.IsNullOrWhiteSpace(yaziciAdi) &&
            new PrinterSettings { PrinterName = yaziciAdi }.IsValid)
            d.PrinterSettings.PrinterName = yaziciAdi;
        return d;
    }

    /// <summary>Fiş önizlemesi (PrintPreviewDialog). Önizleme, baskıyla
    /// aynı çizim yolunu kullanır. Hata olursa fiş metni mesaj olarak
    /// gösterilir.</summary>
    public void Onizle(IWin32Window? sahip = null, string? yaziciAdi = null)
    {
        try
        {
            var doc = Belge(yaziciAdi);
            using var ek = new PrintPreviewDialog { Document = doc, Width = 480, Height = 720,
                StartPosition = FormStartPosition.CenterParent, Text = "Fiş Önizleme" };
            ek.ShowDialog(sahip);
        }
        catch (Exception ex)
        {
            // Rewinds so the next print or preview starts from the first line.
            _idx = 0;
            MetinGoster(sahip, ex.Message);
        }
    }

    /// <summary>Doğrudan yazdırır; yazdırılamazsa uyarı verip önizleme açar.</summary>
    public void Yazdir(string? yaziciAdi = null, IWin32Window? sahip = null)
    {
        // Each call builds a fresh document with Ciz attached. On failure it falls back to the
        // preview.
        try { using var doc = Belge(yaziciAdi); doc.Print(); }
        catch (Exception ex)
        {
            Mesaj.Goster(sahip, "Fiş doğrudan yazdırılamadı, önizleme açılıyor:\n\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _idx = 0;
            Onizle(sahip, yaziciAdi);
        }
    }

    /// <summary>Fiş satırlarını düz metin olarak hata bilgisiyle gösterir.</summary>
    private void MetinGoster(IWin32Window? sahip, string hata)
    {
        var m = string.Join(Environment.NewLine, _satirlar.Select(s => s.Satir));
        Mesaj.Goster(sahip, m + "\n\n(Yazıcı bulunamadı: " + hata + ")", "Fiş",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Ciz(object? s, PrintPageEventArgs e)
    {
        var g = e.Graphics!;
        var alan = e.PageSettings.PrintableArea;
        // Never wider than the printer's printable area minus an 8-unit margin.
        float wMax = Math.Min(_wMax, alan.Width - 8f);
        // Font, kağıt genişliği / karakter adedi dengesi korunacak şekilde
        // ölçeklenir; böylece metin tam gövde genişliğini kullanır ve sola
        // yaslanmak yerine ortalanabilir.
        float fontBoyut;
        using (var ref0 = new Font("Consolas", 9f))
        {
            // Measuring twenty zeros gives the per-character width at 9 pt. The size is scaled so
            // _gen characters fill wMax, then clamped to 6–14 pt. For example, 7 units per
            // character, wMax 196.9 and 28 characters give 9*7.03/7 ≈ 9.04 pt.
            var o1 = g.MeasureString(new string('0', 20), ref0);
            float oran = o1.Width / 20f;
            fontBoyut = oran > 0 ? Math.Clamp(9f * (wMax / _gen) / oran, 6f, 14f) : 9f;
        }
        float x = 4f, y = 8f;
        using var baz = new Font("Consolas", fontBoyut);
        float b = baz.GetHeight(g);
        float alt = b + 1f;
        while (_idx < _satirlar.Count)
        {
            var (satir, bold, center, olcek) = _satirlar[_idx];
            // "[[QR-KOD]]" işareti, matris üretilmişse kare kod olarak çizilir.
            if (satir == QrIsaret && _qr != null)
            {
                int kenar = _qr.GetLength(0);
                float qrEn = Math.Min(wMax * 0.55f, 160f);
                // The 8 extra cells leave a 4-module blank border on every side of the code.
                float hucre = qrEn / (kenar + 8);
                float qrOfsX = 4f + (wMax - qrEn) / 2f;
                float qrOfsY = y;
                // If the code does not fit, it moves to the next page. When y is already at the
                // top, it is drawn anyway, so this cannot loop forever on empty pages.
                if (y + qrEn > alan.Height - 8 && y > 8)
                {
                    e.HasMorePages = true;
                    return;
                }
                for (int satirNo = 0; satirNo < kenar; satirNo++)
                for (int sutun = 0; sutun < kenar; sutun++)
                    if (_qr[satirNo, sutun])
                        g.FillRectangle(Brushes.Black,
                            qrOfsX + (sutun + 4) * hucre, qrOfsY + (satirNo + 4) * hucre,
                            hucre + .15f, hucre + .15f);
                y += qrEn + 2f;
                _idx++;
                continue;
            }
            var stil = bold ? FontStyle.Bold : FontStyle.Regular;
            float boy = fontBoyut * olcek;
            // Büyütülmüş satırlar kağıt genişliğine sığana kadar küçültülür.
            var yaz = new Font("Consolas", boy, stil);
            // Only enlarged lines shrink, in 0.5 pt steps, and never below the base size, even if
            // they still overflow.
            while (olcek > 1f && boy > fontBoyut
                && g.MeasureString(satir, yaz).Width > wMax)
            {
                boy -= .5f;
                yaz.Dispose();
                yaz = new Font("Consolas", boy, stil);
            }
            float dx = x;
            if (center)
            {
                var sz = g.MeasureString(satir, yaz);
                dx = x + Math.Max(0f, (wMax - sz.Width) / 2f);
            }
            g.DrawString(satir, yaz, Brushes.Black, dx, y);
            y += yaz.GetHeight(g) + 1f;
            yaz.Dispose();
            // The line that crosses the bottom limit has already been drawn, so the index advances
            // before the page break.
            if (y > alan.Height - alt - 8f)
            {
                e.HasMorePages = true;
                _idx++;
                return;
            }
            _idx++;
        }
        // The last page is done; the rewind lets the same instance print again.
        e.HasMorePages = false;
        _idx = 0;
    }

    private static string Kes(string? s, int n)
    {
        s ??= "";
        return s.Length > n ? s[..n] : s;
    }
    private static string Say(decimal d) => d.ToString("0.###", Tr);
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private string IkiYan(string sol, string sag)
    {
        int bos = _gen - sol.Length - sag.Length;
        // The left part is cut first so the right-hand amount stays whole and at least one space
        // remains.
        if (bos < 1)                                    // sığmıyorsa sol kısaltılır
        { sol = Kes(sol, _gen - sag.Length - 1); bos = _gen - sol.Length - sag.Length; }
        return sol + new string(' ', Math.Max(1, bos)) + sag;
    }

    /// <summary>KDV dağılımı için 3 sütun: KDV% (sola yaslı, en çok 7 karakter)
    /// + Matrah ve KDV Tutar (sağa yaslı, kalan genişliği paylaşır).</summary>
    private string UcYan(string sol, string orta, string sag)
    {
        // For example, 28 characters give 7 + 10 + 11 and 42 characters give 7 + 17 + 18; the
        // right column takes the odd character.
        int s = Math.Min(7, _gen / 4);
        int g = _gen - s;
        var o = g / 2;
        var d = g - o;
        string a = sol.Length > s ? Kes(sol, s) : sol.PadRight(s);
        string b = orta.Length > o ? Kes(orta, o) : orta.PadLeft(o);
        string c = sag.Length > d ? Kes(sag, d) : sag.PadLeft(d);
        return a + b + c;
    }

    /// <summary>"Fiş KDV Matrah Dağılımı" parametresi açıksa kalemleri KDV
    /// oranına göre gruplar: matrah grubun tutar toplamı, KDV tutarı
    /// matrah × oran / 100 (2 haneye yuvarlanır). Kapalıysa ya da kalem
    /// yoksa null.</summary>
    public static IReadOnlyList<(decimal Oran, decimal Matrah, decimal KdvTutar)>? KdvDagilimHesapla(
        IEnumerable<(decimal Tutar, decimal KdvOrani)> kalemler)
    {
        if (!Data.ParamServis.Bool("Fiş KDV Matrah Dağılımı", false)) return null;
        var liste = kalemler.GroupBy(k => k.KdvOrani).OrderBy(g => g.Key)
            .Select(g =>
            {
                var tutar = g.Sum(k => k.Tutar);
                // The group sum is used as the base, and the tax is computed on it. For example,
                // 118 at 18 % gives 21,24.
                return (Oran: g.Key, Matrah: tutar, KdvTutar: Math.Round(tutar * g.Key / 100, 2));
            }).ToList();
        // Returns null when there are no items, so an empty breakdown is never printed.
        return liste.Count > 0 ? liste : null;
    }

    private void Ekle(string t, bool b = false, bool c = false, float o = 1f)
    {
        _satirlar.Add((t, b, c, o));
    }

    private void BekleyenEkle(string t, bool b = false, bool c = false, float o = 1f)
    {
        _satirlar.Add((t, b, c, o));
    }
}
