/*
 * Builds a rental contract for a thermal receipt printer and prints it or shows a preview. The
 * constructor reads the paper width setting, works out the characters per line and the printable
 * width, and fills `_satirlar` with pre-formatted rows: header, renter, vehicle, dates, amounts,
 * terms and a signature block. `Ciz` draws rows starting at `_idx` and moves it forward, so each
 * PrintPage call carries on where the previous page stopped. `_idx` is set back to 0 after the
 * last page and on failure, so the same instance can be printed again. If direct printing throws,
 * `Yazdir` falls back to `Onizle`.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.RentCar;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kiralama sözleşmesini termal FİŞ yazıcısına (58/80mm) basar:
/// kiracı + araç + tarih/tutar özeti + genel şartlar + imza satırı (ya da dijital imza görseli).
/// </summary>
public sealed class RentCarSozlesmeYazdirici
{
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Each row holds its text, bold flag, centred flag, font scale relative to the base size, and
    /// an optional image. A row with a Bitmap is drawn as a picture and its text is ignored.
    /// </summary>
    private readonly List<(string Metin, bool Kalın, bool Ortalı, float Oran, Bitmap? Gorsel)> _satirlar = new();
    /// <summary>
    /// Index of the next row to draw, shared across PrintPage calls so pages continue the list.
    /// </summary>
    private int _idx;
    private readonly int _gen;     // satır başına düşen karakter (sığsın diye)
    private readonly float _wMax;  // en geniş basılabilir alan (1/100 inç)

    public RentCarSozlesmeYazdirici(RentCarKiralama k, RentCarMusteri musteri, Bitmap? imza)
    {
        // Paper width in millimetres from settings, 58 if unset.
        int kagitMm = Ayarlar.Tam("FisKagitMm", 58);
        // 58mm kağıt → 28 karakter, 80mm kağıt → 42 karakter
        _gen  = kagitMm >= 76 ? 42 : 28;
        // Converts millimetres to hundredths of an inch after subtracting a margin: 58 mm gives
        // (58-8)/25.4*100 ≈ 196.9, and 80 mm gives (80-4)/25.4*100 ≈ 299.2.
        _wMax = (kagitMm >= 76 ? kagitMm - 4f : kagitMm - 8f) / 25.4f * 100f;

        string baslik = Ayarlar.Al("FisMarketAdi") ?? "";
        // Prefers the TC number, then the passport number, else a dash placeholder; the fields
        // must not be null because `.Length` is read directly.
        string kimlik = musteri.TcKimlikNo.Length > 0 ? "TC: " + musteri.TcKimlikNo
                      : musteri.PasaportNo.Length > 0 ? "Pasaport: " + musteri.PasaportNo : "Kimlik No: —";

        // A blank or whitespace shop name falls back to fixed text; scale 1.4 makes this the
        // largest row.
        Satir(string.IsNullOrWhiteSpace(baslik) ? "CYVODOR" : baslik, kalin: true, ortali: true, oran: 1.4f);
        Satir("ARAÇ KİRALAMA SÖZLEŞMESİ", kalin: true, ortali: true, oran: 1.1f);
        Satir($"Tarih: {DateTime.Now:dd.MM.yyyy HH:mm}", ortali: true);
        Cizgi();
        Satir("KİRACI (MÜŞTERİ)", kalin: true);
        Satir(musteri.AdSoyad, kalin: true);
        Satir(kimlik);
        if (musteri.Telefon.Length > 0) Satir("Tel: " + musteri.Telefon);
        // Only the address and the terms are word-wrapped to `_gen`; other rows are added as a
        // single line.
        if (musteri.Adres.Length > 0)
            foreach (var p in Sarmala("Adres: " + musteri.Adres, _gen)) Satir(p);
        if (musteri.EhliyetNo.Length > 0) Satir("Ehliyet No: " + musteri.EhliyetNo);
        Cizgi();
        Satir("ARAÇ", kalin: true);
        Satir(IkiYan("Plaka", k.AracPlaka));
        Satir(IkiYan("Araç", k.AracAdi));
        Cizgi();
        Satir("KİRALAMA BİLGİLERİ", kalin: true);
        Satir(IkiYan("Teslim", k.BasTarihi.ToString("dd.MM.yyyy HH:mm")));
        Satir(IkiYan("Dönüş", k.BitTarihi.ToString("dd.MM.yyyy HH:mm")));
        if (k.TeslimYeri.Length > 0) Satir(IkiYan("Teslim Yeri", k.TeslimYeri));
        if (k.IadeYeri.Length > 0)   Satir(IkiYan("İade Yeri", k.IadeYeri));
        if (k.OtelAdi.Length > 0)    Satir(IkiYan("Otel", k.OtelAdi + (k.OdaNo.Length > 0 ? " (Oda " + k.OdaNo + ")" : "")));
        Cizgi();
        Satir("ÜCRET", kalin: true);
        // Turkish culture with N2 groups thousands with dots and uses a decimal comma, e.g. 1234.5
        // → "1.234,50".
        Satir(IkiYan("Günlük Ücret", k.GunlukUcret.ToString("N2", Tr) + " " + k.Dvz));
        Satir(IkiYan("Gün Sayısı", k.GunSayisi.ToString("N0", Tr)));
        Satir(IkiYan("Kira Tutarı", k.KiraTutari.ToString("N2", Tr) + " " + k.Dvz));
        if (k.HizmetTutari > 0) Satir(IkiYan("Ek Hizmet", k.HizmetTutari.ToString("N2", Tr) + " " + k.Dvz));
        Satir(IkiYan("TOPLAM", k.ToplamTutar.ToString("N2", Tr) + " " + k.Dvz), kalin: true);
        if (k.Kapora > 0) Satir(IkiYan("Kapora", k.Kapora.ToString("N2", Tr) + " " + k.Dvz));
        if (k.Odenen > 0) Satir(IkiYan("Ödenen", k.Odenen.ToString("N2", Tr) + " " + k.Dvz));
        Satir(IkiYan("Kalan", k.Kalan.ToString("N2", Tr) + " " + k.Dvz), kalin: true);
        Cizgi();
        Satir("GENEL ŞARTLAR", kalin: true, ortali: true);
        string[] sartlar =
        {
            "1) Kiracı, aracı sözleşmede belirtilen tarihte ve aynı durumda iade etmeyi kabul eder.",
            "2) Trafik/otoyol cezaları ve kusurundan doğan hasar bedelleri kiracıya aittir.",
            "3) Geç iadede her gün için günlük ücret ayrıca tahsil edilir.",
            "4) Araç üçüncü şahıslara devredilemez, sözleşme dışı kullanılamaz."
        };
        foreach (var s in sartlar) foreach (var p in Sarmala(s, _gen)) Satir(p);
        Cizgi();
        // When a signature image is given, an image row replaces the blank signature lines.
        if (imza is not null)
        {
            Satir("MÜŞTERİ İMZASI", kalin: true, ortali: true);
            Gorsel(imza);
        }
        else
        {
            Satir("");
            Satir("Kiralayan: ______________");
            Satir("Kiracı   : ______________");
        }

        void Cizgi() => Satir(new string('-', _gen));

        void Gorsel(Bitmap bmp) => _satirlar.Add(("", false, true, 1f, bmp));

        // Pads between label and value so the value ends at column `_gen`, e.g. with 28 columns
        // "Plaka" (5) and an 8-character plate get 15 spaces. The value is never shortened: a
        // 30-character value empties the label and still gets one space, giving 31 characters.
        string IkiYan(string sol, string sag)
        {
            int d = _gen - sol.Length - sag.Length;
            if (d < 1)
            {
                sol = sol.Length > _gen - sag.Length - 1 ? sol.Substring(0, Math.Max(0, _gen - sag.Length - 1)) : sol;
                d = _gen - sol.Length - sag.Length;
            }
            return sol + new string(' ', Math.Max(1, d)) + sag;
        }
    }

    // ====== satırlar ======

    /// <summary>
    /// Metni sözcük bütünlerini koruyup SARAR — satır <paramref name="gen"/> karakteri geçemez.
    /// </summary>
    private static IEnumerable<string> Sarmala(string metin, int gen)
    {
        // Greedy wrap: words are appended while the candidate fits, and the current line is
        // emitted once the next word would overflow. For example, with width 10, "ab cde fghij"
        // gives "ab cde" then "fghij". A single word longer than `gen` stays unbroken on its own
        // line, repeated spaces collapse, and empty text yields no lines.
        var cur = "";
        foreach (var word in metin.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string aday = cur.Length == 0 ? word : cur + " " + word;
            if (aday.Length > gen && cur.Length > 0) { yield return cur; cur = word; }
            else { cur = aday; }
        }
        if (cur.Length > 0) yield return cur;
    }

    private PrintDocument Belge(string? yaziciAdi)
    {
        // Each call builds a fresh document wired to `Ciz`; all pages share the instance's `_idx`.
        var pd = new PrintDocument { DocumentName = "Kiralama Sözleşmesi" };
        pd.PrintPage += Ciz;
        // The requested printer is used only if PrinterSettings reports it valid; otherwise the
        // document keeps the default printer.
        if (!string.IsNullOrWhiteSpace(yaziciAdi))
        {
            var ps = new PrinterSettings { PrinterName = yaziciAdi };
            if (ps.IsValid) pd.PrinterSettings.PrinterName = yaziciAdi;
        }
        return pd;
    }

    public void Onizle(System.Windows.Forms.IWin32Window? sahip = null, string? yaziciAdi = null)
    {
        try
        {
            var pd = Belge(yaziciAdi);
            using var dlg = new PrintPreviewDialog
            {
                Document = pd,
                Width = 480,
                Height = 720,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                Text = "Sözleşme Önizleme"
            };
            dlg.ShowDialog(sahip);
        }
        catch (Exception ex)
        {
            // A failed preview may stop mid-list, so the counter is reset for the next attempt.
            _idx = 0; // sayaç sonraki basıda hatalı kalmasın diye
            Mesaj.Goster(sahip, "Sözleşme önizlemesi açılamadı:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    public void Yazdir(string? yaziciAdi = null, System.Windows.Forms.IWin32Window? sahip = null)
    {
        try
        {
            using var pd = Belge(yaziciAdi);
            pd.Print();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(sahip, "Sözleşme doğrudan yazdırılamadı, önizleme açılıyor:\n\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Reset before falling back, since the failed print may have left `_idx` partway
            // through the rows.
            _idx = 0;
            Onizle(sahip, yaziciAdi);
        }
    }

    private void Ciz(object? s, PrintPageEventArgs e)
    {
        var g = e.Graphics!;
        RectangleF pa = e.PageSettings.PrintableArea;
        // Drawing width is the smaller of the paper-derived maximum and the printable area minus a
        // margin.
        float w = Math.Min(_wMax, pa.Width - 8f);

        // Punto, satırdaki karakter sayısı kağıt genişliğine sığacak şekilde ölçülerek bulunur.
        float d;
        using (var tmp = new Font("Consolas", 9f))
        {
            // Averages the width of one Consolas character at 9 pt over 20 digits, then scales 9
            // pt so `_gen` characters span `w`. For example, with w=196.9 and 28 columns a
            // character may take 7.03 units, so if it measured 7.0 the base size is about 9.04 pt.
            // The result is clamped to 6–14 pt.
            var m = g.MeasureString(new string('0', 20), tmp);            float olcuk = m.Width / 20f;
            d = olcuk > 0 ? Math.Clamp(9f * (w / _gen) / olcuk, 6f, 14f) : 9f;
        }
        using var font = new Font("Consolas", d);
        float x0 = 4f, y = 8f;
        // Base line height plus one, used as the room needed for another line at the bottom.
        float satir = font.GetHeight(g) + 1;

        while (_idx < _satirlar.Count)
        {
            var (metin, kalin, ortali, oran, gorsel) = _satirlar[_idx];

            // ---- imza görseli satırı
            if (gorsel is not null)
            {
                // Images are only scaled down to fit the width, never enlarged, and are centred.
                float scale = Math.Min(1f, w / gorsel.Width);
                float gw = gorsel.Width * scale, gh = gorsel.Height * scale;
                // If the image does not fit on this page, the page ends without advancing `_idx`,
                // so the image goes at the top of the next page.
                if (y + gh > pa.Height - 8f) { e.HasMorePages = true; return; }
                g.DrawImage(gorsel, x0 + (w - gw) / 2f, y, gw, gh);
                y += gh + 4f;
                _idx++;
                continue;
            }

            // ---- metin satırı
            var stil = kalin ? FontStyle.Bold : FontStyle.Regular;
            float punto = d * oran;
            var fk = new Font("Consolas", punto, stil);
            // Enlarged rows (scale > 1) shrink in 0.5 pt steps while wider than `w`, but never
            // below the base size.
            while (oran > 1f && punto > d && g.MeasureString(metin, fk).Width > w) { punto -= 0.5f; fk.Dispose(); fk = new Font("Consolas", punto, stil); }
            float yatay = x0;
            // The centring offset is clamped at zero, so text wider than `w` starts at the left
            // margin.
            if (ortali) { var boyut = g.MeasureString(metin, fk); yatay = x0 + Math.Max(0, (w - boyut.Width) / 2f); }
            g.DrawString(metin, fk, Brushes.Black, yatay, y);
            y += fk.GetHeight(g) + 1f;
            fk.Dispose();

            // This row is already drawn, so `_idx` advances before the page ends when no room is
            // left for another base line.
            if (y > pa.Height - satir - 8f) { e.HasMorePages = true; _idx++; return; }
            _idx++;
        }
        e.HasMorePages = false;
        // All rows are printed; rewinding lets a later preview or print start from the top.
        _idx = 0;
    }

    private void Satir(string t, bool kalin = false, bool ortali = false, float oran = 1f)
        => _satirlar.Add((t, kalin, ortali, oran, null));
}
