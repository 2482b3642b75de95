/*
 * Builds a printable report as an ordered list of fixed-height drawing blocks, then splits those
 * blocks across pages of a PrintDocument. The fluent methods Bolum, Bosluk, Metin, Tablo and
 * AnahtarDeger each append blocks. Every block carries its height in millimetres and a closure
 * that draws it at a given y, left edge and width. Belge attaches BeginPrint and PrintPage
 * handlers that share a block index and a page counter. Each page draws a header band, repeats a
 * continuing table's header, and then draws blocks until the next one would cross the bottom
 * limit.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// Sade basım belgesi. Tüm çizim tek bir mm ölçeğinde yapılır
/// (Graphics.PageUnit = Millimeter); böylece önizleme ve gerçek çıktı
/// birebir aynı sonucu verir.
/// </summary>
public sealed class BaskiBelge
{
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public static readonly Color Lacivert = Color.FromArgb(26, 58, 92);
    private static readonly Color Yazi = Color.FromArgb(30, 30, 30);
    private static readonly Color Zebra = Color.FromArgb(250, 251, 253);
    private static readonly Color BaslikZemin = Color.FromArgb(240, 244, 255);
    private static readonly Color Soluk = Color.FromArgb(148, 163, 184);
    private static readonly Color Sari = Color.FromArgb(255, 232, 100);
    private static readonly Color Cizgi = Color.FromArgb(203, 213, 225);

    /// <summary>
    /// Static cache shared by every instance, keyed by point size and boldness; the lock in F
    /// guards it because it is static.
    /// </summary>
    private static readonly Dictionary<(float Pt, bool Kalin), Font> _fontlar = new();

    /// <summary>
    /// Returns a shared cached Font, so callers here use it without disposing it.
    /// </summary>
    private static Font F(float pt, bool kalin = false)
    {
        // Aynı boyut/kalınlık birleşimi için tek Font nesnesi önbellekte tutulur.
        lock (_fontlar)
        {
            if (!_fontlar.TryGetValue((pt, kalin), out var f))
            {
                f = new Font("Segoe UI", pt, kalin ? FontStyle.Bold : FontStyle.Regular);
                _fontlar[(pt, kalin)] = f;
            }
            return f;
        }
    }

    /// <summary>
    /// Numbers tables from 1, so a block with Tablo 0 means it is not part of any table; PrintPage
    /// uses the number to find a table's header block.
    /// </summary>
    private int _tabloSayac;

    /// <summary>Çizim bloğu: yükseklik (mm) + çizici (g, y, sol, genişlik).</summary>
    private sealed record Blok(float H, Action<Graphics, float, float, float> Ciz, int Tablo = 0, bool TabloBasligi = false);

    public string Unvan { get; set; }
    public string Baslik { get; set; }
    public string AltBaslik { get; set; }
    public string Donem { get; set; }
    public bool Yatay { get; set; }

    /// <summary>
    /// List order is print order; PrintPage walks it with a running index.
    /// </summary>
    private readonly List<Blok> _bloklar = new();

    public BaskiBelge(string baslik, string altBaslik, string donem, bool yatay = false)
    {
        Unvan = EkstreRapor.FirmaUnvan();
        Baslik = baslik;
        AltBaslik = altBaslik;
        Donem = donem;
        Yatay = yatay;
    }

    public BaskiBelge Bolum(string ad)
    {
        // At 8.5 mm this block meets the H >= 8 test in PrintPage, so it is moved to the next page
        // when the block after it would not also fit.
        _bloklar.Add(new Blok(8.5f, (g, y, sol, w) =>
        {
            using var fb = new SolidBrush(Lacivert);
            using var kalem = new Pen(Lacivert, 0.3f);
            g.DrawString(ad.ToUpper(Tr), F(10f, true), fb, sol, y + 1.2f);
            g.DrawLine(kalem, sol, y + 7.2f, sol + w, y + 7.2f);
        }));
        return this;
    }

    public BaskiBelge Bosluk(float mm = 3f)
    {
        // Draws nothing; it only advances y by the given millimetres.
        _bloklar.Add(new Blok(mm, (_, _, _, _) => { }));
        return this;
    }

    public BaskiBelge Metin(string s, bool kalin = false, bool sag = false)
    {
        // Fixed 5 mm line; right alignment subtracts the measured text width from the right edge.
        _bloklar.Add(new Blok(5f, (g, y, sol, w) =>
        {
            using var fb = new SolidBrush(kalin ? Lacivert : Yazi);
            var f = F(8.5f, kalin);
            if (sag)
                g.DrawString(s, f, fb, sol + w - g.MeasureString(s, f).Width, y);
            else
                g.DrawString(s, f, fb, sol, y);
        }));
        return this;
    }

    /// <summary>Yükseklik/genişlik mm cinsinden; kolon genişlikleri ağırlıklarla oransal, başlıklar '\n' ile birden çok satıra bölünebilir.</summary>
    public BaskiBelge Tablo(BaskiKolon[] kolonlar, IEnumerable<string[]> satirlar,
        string[] toplam = null, float pt = 8f, Func<int, bool> kalinSatir = null, bool basliksiz = false)
    {
        // Pre-increment gives the first table number 1, keeping 0 free for non-table blocks.
        int tabloNo = ++_tabloSayac;
        // For pt 8: lineH = 3.76 mm and satirH = 5.46 mm; with a two-line column title, baslikH =
        // 2 × 3.76 + 2.2 = 9.72 mm.
        float lineH = pt * 0.47f; // mm (font boyuna göre)
        float satirH = lineH + 1.7f; // dikey pay
        int baslikSatir = kolonlar.Max(k => k.Baslik.Split('\n').Length);
        float baslikH = baslikSatir * lineH + 2.2f;
        var fS = F(pt, false);
        var fK = F(pt, true);
        // Header text is capped at 8 pt even when the body font is larger.
        var fH = F(Math.Min(pt, 8f), true);

        if (!basliksiz)
        {
            // Marked with the table number and TabloBasligi so PrintPage can redraw it at the top
            // of a continuation page; 0.8 mm extra gap below the rule.
            _bloklar.Add(new Blok(baslikH + 0.8f, (g, y, sol, w) =>
            {
                var xs = KolonKonumlari(kolonlar, sol, w, out var gws);
                using (var zemin = new SolidBrush(BaslikZemin))
                    g.FillRectangle(zemin, sol, y, w, baslikH);
                using var fb = new SolidBrush(Lacivert);
                using var kalem = new Pen(Lacivert, 0.3f);
                for (int i = 0; i < kolonlar.Length; i++)
                {
                    var satirlarB = kolonlar[i].Baslik.Split('\n');
                    // Bottom-aligns shorter titles: with baslikSatir 2 and a one-line title, the
                    // text starts one lineH lower.
                    float yy = y + 1.1f + (baslikSatir - satirlarB.Length) * lineH;
                    foreach (var ss in satirlarB)
                    {
                        HizaliYaz(g, ss, fH, fb, xs[i], gws[i], yy, kolonlar[i].Sag);
                        yy += lineH;
                    }
                }
                g.DrawLine(kalem, sol, y + baslikH, sol + w, y + baslikH);
            }, tabloNo, true));
        }

        int sira = 0;
        foreach (var satir in satirlar)
        {
            // Per-row copies for the closure; ix is this row's position, used for zebra shading
            // and passed once to kalinSatir.
            var s = satir;
            int ix = sira++;
            bool kalin = kalinSatir != null && kalinSatir(ix);
            _bloklar.Add(new Blok(satirH, (g, y, sol, w) =>
            {
                var xs = KolonKonumlari(kolonlar, sol, w, out var gws);
                // Even-indexed rows (0, 2, 4…) get the light fill.
                if (ix % 2 == 0)
                    using (var zemin = new SolidBrush(Zebra))
                        g.FillRectangle(zemin, sol, y, w, satirH);
                using var fb = new SolidBrush(kalin ? Lacivert : Yazi);
                // Missing cells stay blank, extra cells are ignored and null cells print as empty.
                for (int i = 0; i < kolonlar.Length && i < s.Length; i++)
                    HizaliYaz(g, s[i] ?? "", kalin || kolonlar[i].Kalin ? fK : fS, fb, xs[i], gws[i], y + 0.8f, kolonlar[i].Sag);
                using var kalem = new Pen(Cizgi, 0.15f);
                g.DrawLine(kalem, sol, y + satirH, sol + w, y + satirH);
            }, tabloNo));
        }

        if (toplam != null)
        {
            // Totals font is at least 7.5 pt: pt 8 gives 8.5 pt, pt 6 gives 7.5 pt.
            _bloklar.Add(new Blok(satirH + 1.2f, (g, y, sol, w) =>
            {
                var xs = KolonKonumlari(kolonlar, sol, w, out var gws);
                using var kalem = new Pen(Lacivert, 0.3f);
                g.DrawLine(kalem, sol, y + 0.4f, sol + w, y + 0.4f);
                using var fb = new SolidBrush(Lacivert);
                for (int i = 0; i < kolonlar.Length && i < toplam.Length; i++)
                    HizaliYaz(g, toplam[i] ?? "", F(Math.Max(pt, 7f) + 0.5f, true), fb, xs[i], gws[i], y + 1.6f, kolonlar[i].Sag);
            }, tabloNo));
        }

        return this;
    }

    /// <summary>Anahtar-değer tablosu; 3. eleman satırın kalın yazılmasını ister.</summary>
    public BaskiBelge AnahtarDeger(IEnumerable<(string Ad, string Deger, bool Tutarli)> satirlar, float adOran = 55f)
    {
        // Materialised so the kalinSatir index maps back to the same item and the source is
        // enumerated once.
        var liste = satirlar.ToList();
        // Two headerless columns, the value column right-aligned; with no header block, nothing is
        // repeated on a continuation page.
        return Tablo(new[] { new BaskiKolon("", adOran, false, false), new BaskiKolon("", 100f - adOran, true, false) },
            liste.Select(s => new[] { s.Ad, s.Deger }),
            pt: 8.5f, kalinSatir: i => liste[i].Tutarli, basliksiz: true);
    }

    /// <summary>mm şeridi içinde hizalı metin; sığmıyorsa basım için güvenli kısaltma.</summary>
    internal static void HizaliYaz(Graphics g, string m, Font f, Brush b, float x, float gw, float y, bool sag)
    {
        // Empty text draws nothing.
        if (m.Length == 0) return;
        // Leaves 1.5 mm of padding; the loop trims one character at a time until text plus the
        // ellipsis fits, keeping at least one character.
        if (g.MeasureString(m, f).Width > gw - 1.5f)
        {
            while (m.Length > 1 && g.MeasureString(m + "…", f).Width > gw - 1.5f)
                m = m[..^1];
            m += "…";
        }
        // Right-aligned text ends 1 mm before the column edge; left-aligned text starts 0.6 mm in.
        if (sag)
            g.DrawString(m, f, b, x + gw - 1f - g.MeasureString(m, f).Width, y);
        else
            g.DrawString(m, f, b, x + 0.6f, y);
    }

    /// <summary>Ağırlıklarla oransal kolon genişliği (tablo başlığı, satırlar ve toplam paylaşıyor).</summary>
    private static float[] KolonKonumlari(BaskiKolon[] kolonlar, float sol, float w, out float[] gws)
    {
        // Weights below 1 count as 1. For weights 55 and 45 over w = 190: widths 104.5 and 85.5,
        // with x at sol and sol + 104.5.
        float toplam = Math.Max(1f, kolonlar.Sum(k => Math.Max(1f, k.Agirlik)));
        var x = new float[kolonlar.Length];
        gws = new float[kolonlar.Length];
        float akim = sol;
        for (int i = 0; i < kolonlar.Length; i++)
        {
            gws[i] = w * Math.Max(1f, kolonlar[i].Agirlik) / toplam;
            x[i] = akim;
            akim += gws[i];
        }
        return x;
    }

    /// <summary>Basım/önizleme belgesini üretir (hem önizleme hem yazıcıyla gerçek basım aynı sonucu verir).</summary>
    public PrintDocument Belge()
    {
        // Orientation comes from Yatay at the moment Belge is called.
        var pd = new PrintDocument { DocumentName = "CyvoDor — " + Baslik, DefaultPageSettings = { Landscape = Yatay } };
        int ix = 0, sayfa = 0;
        // Resets the shared counters at the start of each print job, so a second print of the same
        // document starts again from the first block and page 1.
        pd.BeginPrint += (_, _) => { ix = 0; sayfa = 0; };
        pd.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Millimeter;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Each hundredth-inch unit is 0.254 mm, so 827 × 1169 becomes about 210 × 297 mm;
            // content keeps 10 mm margins, giving w = width - 20.
            var sayfaB = e.PageBounds; // yüzde bir inç; 0.254 ile mm'ye çevrilir
            float width = sayfaB.Width * 0.254f, height = sayfaB.Height * 0.254f;
            float sol = 10, w = width - 20;
            sayfa++;
            // Üst şerit (lacivert) + başlık + tarih
            using (var fill = new SolidBrush(Lacivert))
                g.FillRectangle(fill, 0, 0, width, 20);
            g.DrawString(Unvan, F(14f, true), Brushes.White, sol, 2.5f);
            g.DrawString(Baslik.ToUpper(Tr), F(10f), Brushes.White, sol, 11f);
            // Taken from the clock on every page, so pages printed across a minute boundary can
            // show different times.
            string tarih = "Rapor: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr);
            using (var beyaz = new SolidBrush(Color.FromArgb(200, 220, 255)))
                g.DrawString(tarih, F(7.5f), beyaz, width - 10 - g.MeasureString(tarih, F(7.5f)).Width, 3f);
            using (var sari = new SolidBrush(Sari))
            {
                g.DrawString(AltBaslik, F(8.5f, true), sari, sol, 21.5f);
                var cari = "Dönem: " + Donem;
                g.DrawString(cari, F(8.5f, true), sari, width - 10 - g.MeasureString(cari, F(8.5f, true)).Width, 21.5f);
            }
            // Content starts below the 20 mm band and the subtitle line; altY leaves 14 mm at the
            // bottom, and the page number is drawn 9 mm above the edge.
            float y = 29f, altY = height - 14;

            // Sayfa üstüne devam: önceki sayfadaki tablonun satırları bu sayfaya
            // taşıyorsa o tablonun başlığı sayfanın tepesinde yinelenir.
            if (ix < _bloklar.Count && _bloklar[ix].Tablo > 0 && !_bloklar[ix].TabloBasligi)
            {
                // LastOrDefault finds the header block of the same table; a headerless table
                // yields null and nothing is repeated.
                var baslik = _bloklar.LastOrDefault(b => b.Tablo == _bloklar[ix].Tablo && b.TabloBasligi);
                if (baslik != null)
                {
                    baslik.Ciz(g, y, sol, w);
                    y += baslik.H;
                }
            }

            // Only whole blocks are drawn; a block that would pass altY waits for the next page.
            while (ix < _bloklar.Count && y + _bloklar[ix].H <= altY)
            {
                var b = _bloklar[ix];
                // Bölüm başlığı, ardından gelen blokla aynı sayfada kalsın: sonraki
                // blok bu sayfaya sığmıyorsa başlık da bir sonraki sayfaya geçer.
                if (b.Tablo == 0 && b.H >= 8f && ix + 1 < _bloklar.Count && y + b.H + _bloklar[ix + 1].H > altY)
                    break;
                b.Ciz(g, y, sol, w);
                y += b.H;
                ix++;
            }
            using (var soluk = new SolidBrush(Soluk))
            {
                string alt = "Sayfa " + sayfa;
                g.DrawString(alt, F(7.5f), soluk, width - 10 - g.MeasureString(alt, F(7.5f)).Width, height - 9f);
            }
            // Requests another page while blocks remain; ix and sayfa keep their values into the
            // next PrintPage call.
            e.HasMorePages = ix < _bloklar.Count;
        };
        return pd;
    }

    public void Onizle(int genislik = 1100, int yukseklik = 900)
    {
        // The dialog is modal, so both objects are disposed only after the preview window closes.
        using var pd = Belge();
        using var onizle = new PrintPreviewDialog
        {
            Document = pd,
            Width = genislik,
            Height = yukseklik,
            StartPosition = FormStartPosition.CenterScreen,
            UseAntiAlias = true
        };
        onizle.ShowDialog();
    }

    /// <summary>
    /// Two decimals with Turkish separators: 1234.5 becomes "1.234,50".
    /// </summary>
    public static string N2(decimal d) => d.ToString("N2", Tr);
    /// <summary>
    /// Up to two decimals, no grouping: 1234.5 becomes "1234,5" and 12 becomes "12".
    /// </summary>
    public static string N0(decimal d) => d.ToString("0.##", Tr);
}
