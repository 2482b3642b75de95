using System;
using System.Collections.Generic;
using System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran masa plan ögesinin görsel gösterimi (statü renkleri + şekil). İKİ PARÇA: (1) Masanın GÖVDESİ — statü rengiyle daire/dikdörtgen + masa adı;
/// (2) Masanın ETRAFINDAKİ sandalyeler — statüden bağımsız, sabit koyu lacivert. Sandalye sayısı gövdenin kenar uzunluğundan (2..16) türetilir.
/// Seçili masa ek bir beyaz kalın çerçeveyle çizilir.
/// </summary>
public static class RestoranMasaGorsel
{
    /// <summary>Tek sandalye boyu — masa gövdesinden ileri taşma payı `ToplamAlan`da bunu kullanır.</summary>
    private const int SandalyeBoy = 14;

    /// <summary>Masanın kendi gövdesinin minimum boyutu (px).</summary>
    public const int MinBoyut = 36;

    /// <summary>Masa statüsüne göre üst/alt gradyan renkleri: boş (yeşil), dolu (turuncu), kirli (mor), rezerve (sarı), kullanım dışı (gri).</summary>
    public static (Color Ust, Color Alt) StatuRenkleri(int statu) => statu switch
    {
        1 => (Color.FromArgb(217, 119, 6), Color.FromArgb(180, 95, 6)),    // dolu
        2 => (Color.FromArgb(147, 51, 234), Color.FromArgb(107, 33, 168)),  // kirli
        3 => (Color.FromArgb(202, 138, 4), Color.FromArgb(146, 100, 4)),    // rezerve
        4 => (Color.FromArgb(100, 116, 139), Color.FromArgb(71, 85, 105)),  // kullanım dışı
        _ => (Color.FromArgb(22, 163, 74), Color.FromArgb(21, 128, 61)),    // boş (yeşil) — 0 ve bilinmeyen
    };

    /// <summary>Görsel gövdenin boyutu: yerleşimdeki sabit değer varsa onu, yoksa masa için KişiSayisina göre, nesne için sabit 90×60 kullanır.</summary>
    public static Size Govde(IMasaPlanOgesi oge)
    {
        // A saved size is used only when both dimensions are positive; a single zero falls back to
        // the computed default.
        if (oge.Genislik > 0 && oge.Yukseklik > 0) return new Size(oge.Genislik, oge.Yukseklik);
        if (oge is MasaTanim m)
        {
            // A guest count of zero or less means 4 people. The result is then limited to 2..16,
            // so the size grows by at most 8 steps.
            int kisi = Math.Clamp(m.KisiSayisi <= 0 ? 4 : m.KisiSayisi, 2, 16);
            int gen = (kisi + 1) / 2;
            // Example: 6 people gives gen 3, so a round table is 76×76 and a rectangular one is
            // 110×50; only the width of a rectangle grows.
            return m.Sekil == 1 ? new Size(60 + (gen - 1) * 8, 60 + (gen - 1) * 8) : new Size(50 + (gen - 1) * 30, 50);
        }
        return NesneVarsayilanBoyut;
    }

    /// <summary>Masa+sandalyelerin TOPLAM ALANI (gövde + her tarafta yaklaşık sandalye boyu kadar açıklık) — drag/çarpışma/sınır için kullanılır.</summary>
    public static Size ToplamAlan(IMasaPlanOgesi oge)
    {
        Size g = Govde(oge);
        // The table margin must cover the chair size plus the 4–5 px gap used when drawing. If
        // SandalyeBoy or that gap grows, drag, collision and bounds checks will cut chairs off.
        int pad = (oge is MasaTanim) ? SandalyeBoy + 10 : 10;
        return new Size(g.Width + pad * 2, g.Height + pad * 2);
    }

    /// <summary>
    /// Önce masanın ETRAFINDAKİ sandalyeleri, sonra gövdeyi statü rengiyle (hesabı yazıldıysa kırmızı) daire/dikdörtgen olarak çizer, ÜSTÜNE metni yazar;
    /// SEÇİLİ görünümde kalın beyaz çerçeve. Hesabı yazılan masaya sağ üst köşede yazıcı simgesi eklenir.
    /// </summary>
    public static void Ciz(Graphics g, Rectangle govdeR, MasaTanim m, string ustMetin, bool secili = false, bool hesabiYazildi = false)
    {
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        // Chairs are drawn first so the body covers any overlap with them.
        SandalyeleriCiz(g, govdeR, m.Sekil);
        // A printed bill overrides the status colour entirely, so the red shows even on a table
        // whose status is empty.
        var (ust, alt) = hesabiYazildi ? HesapYazildiRenkleri : StatuRenkleri(m.Statu);
        // The gradient rectangle is inflated by one pixel so the gradient edges sit just outside
        // the filled area; a zero-height or zero-width body would otherwise make the brush
        // constructor fail.
        using var fircaSatir = new Drawing2D.LinearGradientBrush(Sisir(govdeR, 1), ust, alt, 90f);
        using var cerceve = new Pen(secili ? Color.White : Color.FromArgb(30, 41, 59), secili ? 3f : 1.5f);
        if (m.Sekil == 1) { g.FillEllipse(fircaSatir, govdeR); g.DrawEllipse(cerceve, govdeR); }
        else { g.FillRectangle(fircaSatir, govdeR); g.DrawRectangle(cerceve, govdeR); }
        MetniCiz(g, govdeR, ustMetin);
        if (hesabiYazildi)
        {
            // Sağ üst köşeye küçük yazıcı simgesi (PosButton.YaziciSimgesiCiz).
            float ikon = Math.Min(20f, Math.Min(govdeR.Width, govdeR.Height) / 2.5f);
            // On a circle the bounding-box corner lies outside the disc, so a margin of 12% of the
            // width pulls the icon inward.
            float margin = m.Sekil == 1 ? govdeR.Width * 0.12f : 3f;
            PosButton.YaziciSimgesiCiz(g, new RectangleF(govdeR.Right - ikon - margin, govdeR.Top + margin, ikon, ikon));
        }
    }

    /// <summary>Plandaki masa dışı NESNELER için kullanılan varsayılan boyut (90×60).</summary>
    private static readonly Size NesneVarsayilanBoyut = new(90, 60);

    /// <summary>
    /// MASA PLANI NESNESİNİ paletteki rengiyle (yarı saydam) daire/dikdörtgen olarak, kesikli çerçeveyle çizer + metni; SEÇİLİ görünümde kalın beyaz
    /// çerçeve. Etrafında sandalye dizilişi YOK (nesne).
    /// </summary>
    public static void NesneCiz(Graphics g, Rectangle govdeR, RestoranPlanNesne n, bool secili = false)
    {
        g.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
        // Clamping keeps an out-of-range palette index from throwing: negative values fall back to
        // the first colour, too-large values to the last.
        var etiket = NesnePaleti[Math.Clamp(n.Renk, 0, NesnePaleti.Length - 1)];
        using var firca = new SolidBrush(Color.FromArgb(210, etiket.Renk));
        using var cerceve = new Pen(secili ? Color.White : Color.FromArgb(30, 41, 59), secili ? 3f : 1.5f) { DashStyle = Drawing2D.DashStyle.Dash };
        if (n.Sekil == 1) { g.FillEllipse(firca, govdeR); g.DrawEllipse(cerceve, govdeR); }
        else { g.FillRectangle(firca, govdeR); g.DrawRectangle(cerceve, govdeR); }
        // Empty text is skipped. A null Metin would throw here.
        if (n.Metin.Length > 0) MetniCiz(g, govdeR, n.Metin);
    }

    /// <summary>NESNELER için RENK PALETİ (ad + renk).</summary>
    public static readonly (string Ad, Color Renk)[] NesnePaleti =
    {
        ("Gri", Color.FromArgb(100, 116, 139)),
        ("Kahverengi", Color.FromArgb(120, 72, 41)),
        ("Lacivert", Color.FromArgb(30, 58, 138)),
        ("Yeşil", Color.FromArgb(21, 128, 61)),
        ("Turuncu", Color.FromArgb(194, 65, 12)),
        ("Mor", Color.FromArgb(107, 33, 168)),
    };

    private static void MetniCiz(Graphics g, Rectangle r, string metin)
    {
        using var font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        using var yazi = new SolidBrush(Color.White);
        var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(metin, font, yazi, r, sf);
    }

    private static Rectangle Sisir(Rectangle r, int pay) => Rectangle.Inflate(r, pay, pay);

    /// <summary>Masanın üzerine yazılan metin: masa no; doluysa açık tutar, kirli/rezerve/kullanım dışıysa durum adı.</summary>
    public static string Etiket(MasaTanim m, IReadOnlyDictionary<int, decimal> acikTutarlar)
    {
        string ustMetin = m.MasaNo;
        // An occupied table with no amount or a zero amount shows only its number; it does not
        // fall through to a status word.
        if (m.Statu == 1 && acikTutarlar is not null && acikTutarlar.TryGetValue(m.Id, out decimal tutar) && tutar > 0m)
        {
            // The amount is always formatted with tr-TR (thousands dot, decimal comma), whatever
            // the machine culture.
            ustMetin += "\n" + tutar.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " ₺";
        }
        else if (m.Statu is 2 or 3 or 4)
        {
            ustMetin += "\n" + (m.Statu == 2 ? "Kirli" : m.Statu == 3 ? "Rezerve" : "Kullanım Dışı");
        }
        return ustMetin;
    }

    // ==================== Sandalye çizimleri ====================

    /// <summary>
    /// Masanın ETRAFINA koyu lacivert sandalyeler çizer: Daire → çevrede eşit aralıklı daireler; dar/yüksek dikdörtgen → sol ve sağ kenarda dikey sıra;
    /// geniş/kısa ya da kare → üst ve alt kenarda yatay sıra. Renk statüden bağımsızdır.
    /// </summary>
    private static void SandalyeleriCiz(Graphics g, Rectangle r, int sekil)
    {
        using var firca = new SolidBrush(Color.FromArgb(51, 65, 85)); // koyu lacivert
        if (sekil == 1) // Daire — masa çemberinin etrafında eşit aralık
        {
            // A circle has no single side, so the chair count comes from the mean of width and
            // height; a 60×60 body gives (60-40)/32+1 = 1, times 2 = 2 chairs.
            int adet = SandalyeSayisiHesapla((r.Width + r.Height) / 2);
            var merkez = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
            // Separate X and Y radii put the chairs on an ellipse, so they follow an oval body
            // too. Each centre sits half a chair plus 5 px outside the edge.
            float radX = r.Width / 2f + SandalyeBoy / 2f + 5f, radY = r.Height / 2f + SandalyeBoy / 2f + 5f;
            for (int i = 0; i < adet; i++)
            {
                // Subtracting π/2 puts chair 0 at the top; with 4 chairs the angles are -90°, 0°,
                // 90° and 180°, so the order is top, right, bottom, left.
                double aci = (2 * Math.PI * i / adet) - Math.PI / 2; // saat 12'den başla
                float px = merkez.X + (float)(radX * Math.Cos(aci)), py = merkez.Y + (float)(radY * Math.Sin(aci));
                g.FillEllipse(firca, px - SandalyeBoy / 2f, py - SandalyeBoy / 2f, SandalyeBoy, SandalyeBoy);
            }
        }
        else
        {
            // Dikdörtgen / Kare — iki karşılıklı kenarda eşit aralıklı tek sıra.
            if (r.Height > r.Width) // Yan kenarlar — dar/yüksek şekil
            {
                int n = SandalyeSayisiHesapla(r.Height);
                // With an odd count, the extra chair goes to the left column; 5 chairs become 3 on
                // the left and 2 on the right.
                int sol = n / 2 + n % 2, sag = n / 2;
                SandalyeSutunuCiz(g, firca, r.Top, r.Bottom, r.Left - SandalyeBoy - 4, sol);
                SandalyeSutunuCiz(g, firca, r.Top, r.Bottom, r.Right + 4, sag);
            }
            else // Ön + arka — geniş/kısa ya da kare şekil
            {
                int n = SandalyeSayisiHesapla(r.Width);
                // With an odd count, the extra chair goes to the top row. The count from
                // SandalyeSayisiHesapla is always even, so this only matters if that rule changes.
                int ust = n / 2 + n % 2, alt = n / 2;
                SandalyeSirasiCiz(g, firca, r.Left, r.Right, r.Top - SandalyeBoy - 4, ust);
                SandalyeSirasiCiz(g, firca, r.Left, r.Right, r.Bottom + 4, alt);
            }
        }
    }

    /// <summary>
    /// Sandalye adedi kenar uzunluğundan: 40 px'e kadar 2, sonra her 32 px başına +2 (her yanda +1), 2..16 sınırıyla.
    /// </summary>
    private static int SandalyeSayisiHesapla(int kenarUzunlugu) => Math.Clamp(Math.Max(1, (kenarUzunlugu - 40) / 32 + 1) * 2, 2, 16);

    private static void SandalyeSirasiCiz(Graphics g, Brush firca, int x1, int x2, int y, int adet)
    {
        // A zero count draws nothing and also avoids placing chairs for an empty side.
        if (adet <= 0) return;
        // Dividing the span into adet+1 gaps keeps chairs off the corners; a 100 px side with 2
        // chairs puts their centres at 33.3 and 66.7 px.
        float aralik = (x2 - x1) / (adet + 1f);
        for (int i = 1; i <= adet; i++) { float cx = x1 + aralik * i; g.FillRectangle(firca, cx - SandalyeBoy / 2f, y, SandalyeBoy, SandalyeBoy); }
    }

    private static void SandalyeSutunuCiz(Graphics g, Brush firca, int y1, int y2, int x, int adet)
    {
        if (adet <= 0) return;
        float aralik = (y2 - y1) / (adet + 1f);
        for (int i = 1; i <= adet; i++) { float cy = y1 + aralik * i; g.FillRectangle(firca, x, cy - SandalyeBoy / 2f, SandalyeBoy, SandalyeBoy); }
    }

    /// <summary>HESABI YAZILDI durumu için KIRMIZI renk çifti (üst/alt gradyan) — `StatuRenkleri`nden AYRI.</summary>
    public static readonly (Color Ust, Color Alt) HesapYazildiRenkleri = (Color.FromArgb(225, 29, 72), Color.FromArgb(159, 18, 57));
}
