/*
 * Builds a printable current-account reconciliation letter with one page per detail record. Belge
 * wraps a PrintDocument whose PrintPage handler draws each page through Sayfa, stepping a counter
 * that BeginPrint resets. PdfKaydet builds a one-page document and passes it to
 * EkstreRapor.PdfKaydet. Sayfa draws, in order, a header band, the recipient block, the body
 * paragraph, a four-cell summary table, two reply boxes drawn by Kutu, an optional online-reply
 * line and a footer, moving a running y coordinate down the page. Fonts, brushes and pens are
 * created for each page and disposed when it is done.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// Cari Hesap Mutabakat Mektubu — SAYFALI kurumsal belge. Her cari kart
/// ayrı bir sayfa olarak basılır.
/// </summary>
public static class MutabakatRapor
{
    static readonly Color Lacivert = Color.FromArgb(15, 23, 42);
    static readonly Color Vurgu = Color.FromArgb(2, 132, 199);
    /// <summary>
    /// The culture is fixed so amounts always use Turkish group and decimal separators, whatever
    /// the machine's culture is.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Formats with two decimals and digit grouping, so 1234567.5 becomes "1.234.567,50".
    /// </summary>
    public static string Tutar(decimal d) => d.ToString("#,##0.00", Tr);

    /// <summary>
    /// The caller owns the returned document and must dispose it. detaylar is read only while
    /// printing, so the list must not change until printing ends.
    /// </summary>
    public static PrintDocument Belge(MutabakatBaslik b,
        IReadOnlyList<MutabakatDetay> detaylar, MutabakatServis.FirmaBilgi f)
    {
        var pd = new PrintDocument
        {
            DocumentName = "CyvoDor — Mutabakat",
            DefaultPageSettings = { Landscape = false, Margins = new Margins(0, 0, 0, 0) },
        };
        // Both handlers capture this counter, which holds the index of the next detail to print.
        int i = 0;
        // Resetting at each print start lets the same document be printed again, for example after
        // a preview, starting from the first record.
        pd.BeginPrint += (_, _) => i = 0;
        pd.PrintPage += (_, e) =>
        {
            // With no details, the one PrintPage call ends the job without drawing, which gives a
            // single blank page.
            if (detaylar.Count == 0) { e.HasMorePages = false; return; }
            Sayfa(e.Graphics, e.PageBounds, b, detaylar[i], f);
            i++;
            // With 3 details, i reaches 3 after the third page, so HasMorePages becomes false and
            // printing stops.
            e.HasMorePages = i < detaylar.Count;
        };
        return pd;
    }

    public static bool PdfKaydet(MutabakatBaslik b, MutabakatDetay d,
        MutabakatServis.FirmaBilgi f, string yol)
    {
        // A one-element array makes the exported document exactly one page. The using disposes the
        // document after export.
        using var pd = Belge(b, new[] { d }, f);
        return EkstreRapor.PdfKaydet(pd, yol);
    }

    static void Sayfa(Graphics g, Rectangle sayfa, MutabakatBaslik b,
        MutabakatDetay d, MutabakatServis.FirmaBilgi f)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        const float marj = 60f;
        // The margin is 60 units on each side, so gen is the usable width between them.
        float sag = sayfa.Width - marj, gen = sag - marj;

        using var fBaslik  = new Font("Segoe UI", 16f, FontStyle.Bold);
        using var fAltBlk  = new Font("Segoe UI", 8.5f);
        using var fGovde   = new Font("Segoe UI", 10f);
        using var fGovdeKalin = new Font("Segoe UI", 10f, FontStyle.Bold);
        using var fKutuBas = new Font("Segoe UI", 13f, FontStyle.Bold);
        using var fKucuk   = new Font("Segoe UI", 8f);
        using var bBeyaz   = new SolidBrush(Color.White);
        using var bKoyu    = new SolidBrush(Lacivert);
        using var bGri     = new SolidBrush(Color.FromArgb(100, 116, 139));
        using var bVurgu   = new SolidBrush(Vurgu);
        using var pCizgi   = new Pen(Color.FromArgb(203, 213, 225), 1f);

        // üst şerit
        using (var bant = new LinearGradientBrush(new RectangleF(0, 0, sayfa.Width, 96),
            Lacivert, Color.FromArgb(30, 64, 120), 0f))
            g.FillRectangle(bant, 0, 0, sayfa.Width, 96);
        // The title width is gen-200, which keeps the right-hand 200 units free for the
        // right-aligned letter heading.
        g.DrawString(f.Unvan, fBaslik, bBeyaz, new RectangleF(marj, 16, gen - 200, 30));
        // Blank parts are removed so no empty separators appear. Every field here must be a
        // non-null string because Length is read on each.
        var altSatir = string.Join("   ", new[] {
            f.Adres, f.Tel.Length > 0 ? "Tel: " + f.Tel : "",
            f.Email,
            f.VdNo.Length > 0 ? "VD: " + f.Vd + " " + f.VdNo : ""}
            .Where(x => x.Length > 0));
        g.DrawString(altSatir, fAltBlk, bBeyaz, new RectangleF(marj, 50, gen - 200, 40));
        var sagMetin = new StringFormat { Alignment = StringAlignment.Far };
        g.DrawString("CARİ HESAP\nMUTABAKAT MEKTUBU", fGovdeKalin, bBeyaz,
            new RectangleF(sag - 200, 22, 200, 50), sagMetin);

        // y is the vertical cursor, and each block below adds its own height to it.
        float y = 120;
        g.DrawString($"Tarih: {DateTime.Today:dd.MM.yyyy}", fGovde, bKoyu,
            new RectangleF(sag - 220, y, 220, 18), sagMetin);
        g.DrawString($"Mutabakat No: {b.Id}-{d.DetayId}", fKucuk, bGri,
            new RectangleF(sag - 220, y + 18, 220, 16), sagMetin);

        g.DrawString("Sayın", fGovde, bKoyu, marj, y);
        y += 20;
        var alici = new RectangleF(marj, y, gen - 240, 40);
        g.DrawString(d.Ad, fKutuBas, bKoyu, alici);
        // The name is measured at the same wrapping width it was drawn with, so a name that wraps
        // to two lines pushes the rest of the page down.
        y += g.MeasureString(d.Ad, fKutuBas, (int)alici.Width).Height + 2;
        var altAlici = string.Join("   ", new[] {
            "Cari Kodu: " + d.Kodu,
            d.VdNo.Length > 0 ? "VD: " + d.Vd + " " + d.VdNo : "",
            d.Yetkili.Length > 0 ? "İlgili: " + d.Yetkili : "" }
            .Where(x => x.Length > 0));
        g.DrawString(altAlici, fAltBlk, bGri, marj, y);
        y += 34;

        // An empty BakiyeYon is treated as a zero balance. Otherwise the sentence uses the
        // absolute balance together with the direction text.
        string metin = $"{b.Tarih1:dd.MM.yyyy} – {b.Tarih2:dd.MM.yyyy} dönemine ait cari hesap " +
            $"hareketleriniz kayıtlarımızda aşağıdaki şekilde yer almaktadır. Kayıtlarımıza göre " +
            $"{b.Tarih2:dd.MM.yyyy} tarihi itibarıyla hesabınız " +
            (d.BakiyeYon.Length > 0
                ? $"{Tutar(d.MutlakBakiye)} {d.Doviz} {d.YonMetni} bakiyesi vermektedir."
                : "sıfır (0,00) bakiye vermektedir.") +
            "\n\nKayıtlarınızla karşılaştırarak mutabık olup olmadığınızı aşağıdaki bölümü " +
            "doldurup imzalayarak ya da e-postadaki bağlantıdan bildirmenizi rica ederiz. " +
            "Mutabık olmamanız halinde kendi kayıtlarınızdaki bakiyeyi ve hesap ekstrenizi " +
            "tarafımıza iletmenizi rica ederiz.";
        var metRect = new RectangleF(marj, y, gen, 200);
        g.DrawString(metin, fGovde, bKoyu, metRect);
        // Drawing is clipped to a 200-unit-high rectangle, but y moves by the measured height of
        // the paragraph plus 22.
        y += g.MeasureString(metin, fGovde, (int)gen).Height + 22;

        // özet tablosu
        var hucreler = new[] {
            ("Devir Bakiye", Tutar(d.Devir)),
            ("Dönem Borç", Tutar(d.DonemBorc)),
            ("Dönem Alacak", Tutar(d.DonemAlacak)),
            ($"Bakiye ({b.Tarih2:dd.MM.yyyy})",
                d.BakiyeYon.Length > 0 ? Tutar(d.MutlakBakiye) + " " +
                    (d.BakiyeYon == "B" ? "(B)" : "(A)") : "0,00")};
        // The four cells share the width equally, so hw = gen / 4.
        float hw = gen / hucreler.Length;
        using (var bZem = new SolidBrush(Color.FromArgb(241, 245, 249)))
            g.FillRectangle(bZem, marj, y, gen, 26);
        var sfOrta = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        for (int hi = 0; hi < hucreler.Length; hi++)
        {
            g.DrawString(hucreler[hi].Item1, fGovdeKalin, bKoyu,
                new RectangleF(marj + hi * hw, y, hw, 26), sfOrta);
            // The last cell, the closing balance, is drawn larger and in the accent colour.
            g.DrawString(hucreler[hi].Item2, hi == hucreler.Length - 1 ? fKutuBas : fGovde,
                hi == hucreler.Length - 1 ? bVurgu : bKoyu,
                new RectangleF(marj + hi * hw, y + 26, hw, 34), sfOrta);
        }
        // The table is 60 units high: a 26-unit header row and a 34-unit value row. The later y +=
        // 66 leaves a 6-unit gap.
        g.DrawRectangle(pCizgi, marj, y, gen, 60);
        for (int hi = 1; hi < hucreler.Length; hi++)
            g.DrawLine(pCizgi, marj + hi * hw, y, marj + hi * hw, y + 60);
        g.DrawLine(pCizgi, marj, y + 26, sag, y + 26);
        y += 66;
        g.DrawString("Tutarlar " + d.Doviz + " cinsindendir. (B) Borç: firmamıza borçlusunuz · " +
            "(A) Alacak: firmamızdan alacaklısınız.", fKucuk, bGri, marj, y);
        y += 36;

        // iki evet/hayır kutusu
        float kw = (gen - 20) / 2;
        Kutu(g, marj, y, kw, "MUTABIKIZ", Color.FromArgb(22, 163, 74),
            fGovdeKalin, fKucuk, bKoyu, bGri);
        Kutu(g, marj + kw + 20, y, kw, "MUTABIK DEĞİLİZ", Color.FromArgb(220, 38, 38),
            fGovdeKalin, fKucuk, bKoyu, bGri, ekSatir: "Kayıtlarımızdaki bakiye: ...................................... ");
        // Each box is 132 units high, so a step of 150 leaves 18 units of spacing.
        y += 150;

        // The online reply line is drawn only when the record has a non-empty token.
        if (d.Token != Guid.Empty)
        {
            g.DrawString("Cevabınızı çevrimiçi olarak da iletebilirsiniz:", fAltBlk, bGri, marj, y);
            g.DrawString(MutabakatServis.CevapLinki(d.Token), fGovdeKalin, bVurgu, marj, y + 15);
            y += 44;
        }
        // The footer is placed from the page height, not from y, so it always sits 60 units above
        // the bottom edge.
        g.DrawLine(pCizgi, marj, sayfa.Height - 60, sag, sayfa.Height - 60);
        g.DrawString(f.Unvan +
            " — bu mutabakat mektubu CyvoDor ile hazırlanmıştır. 6102 sayılı TTK gereği " +
            "kayıtlarınızla karşılaştırmanız rica olunur.", fKucuk, bGri,
            new RectangleF(marj, sayfa.Height - 54, gen, 30));
    }

    /// <summary>
    /// Draws a fixed 132-unit-high reply box. Its name, date and signature lines start 40 units
    /// below the top.
    /// </summary>
    static void Kutu(Graphics g, float x, float y, float w, string baslik, Color renk,
        Font fKalin, Font fKucuk, Brush koyu, Brush gri, string? ekSatir = null)
    {
        using var p = new Pen(renk, 1.6f);
        using var b = new SolidBrush(renk);
        g.DrawRectangle(p, x, y, w, 132);
        g.DrawRectangle(p, x + 12, y + 12, 16, 16); // işaretleme karesi (elle işaretlenir)
        g.DrawString(baslik, fKalin, b, x + 36, y + 10);
        float satirY = y + 40;
        // When an extra line is given, it takes the first row and moves the name and date lines
        // down by 22.
        if (ekSatir != null) { g.DrawString(ekSatir, fKucuk, koyu, x + 12, satirY); satirY += 22; }
        g.DrawString("Ad Soyad: ..............................................................",
            fKucuk, koyu, x + 12, satirY);
        g.DrawString("Tarih: ...................   İmza / Kaşe:", fKucuk, koyu,
            x + 12, satirY + 22);
    }
}
