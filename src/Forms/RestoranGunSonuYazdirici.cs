/*
 * Builds a restaurant day-end report once, in the constructor, as a list of fixed-width text
 * lines, then draws those lines on receipt paper through a PrintDocument page handler. Each line
 * carries a bold flag, a centring flag and a size factor. The paper width setting gives the column
 * count and the maximum drawing width. If direct printing fails, a preview opens instead, and if
 * the preview fails, the plain text appears in a message box. All renders share the index _idx,
 * which is reset to 0 after a full pass and before each fallback so the next render starts from
 * the first line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class RestoranGunSonuYazdirici
{
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Oran multiplies the base point size computed in Ciz; 1 means normal size.
    /// </summary>
    readonly List<(string Metin, bool Kalin, bool Ortala, float Oran)> _satirlar = new();
    readonly int _gen;
    /// <summary>
    /// Held in hundredths of an inch, the unit PrintDocument graphics use by default.
    /// </summary>
    readonly float _wMax;
    /// <summary>
    /// Persists across PrintPage calls so that each new page continues from the first line not yet
    /// drawn.
    /// </summary>
    int _idx;

    void duy(string t, bool b = false, bool c = false, float o = 1f) => _satirlar.Add((t, b, c, o));

    public RestoranGunSonuYazdirici(string firma, RestoranGunSonuRaporu r)
    {
        // Worked example: 58 mm paper gives 28 columns and (58-8)/25.4*100 ≈ 196.9, while 80 mm
        // gives 42 columns and (80-4)/25.4*100 ≈ 299.2.
        int w = Data.Ayarlar.Tam("FisKagitMm", 58);
        _gen = w >= 76 ? 42 : 28;
        _wMax = (w >= 76 ? w - 4f : w - 8f) / 25.4f * 100f;

        duy(string.IsNullOrWhiteSpace(firma) ? "CYVODOR" : firma, true, true, 1.4f);
        duy("RESTORAN GÜN SONU RAPORU", true, true, 1.1f);
        duy(r.Tarih.ToString("dd.MM.yyyy dddd", Tr), false, true);
        Cizgi();
        duy("CİRO DAĞILIMI", true);
        duy(IkiYan("Adisyon Adedi", r.Ozet.AdisyonAdedi.ToString(Tr)));
        duy(IkiYan("TOPLAM CİRO", r.Ozet.Ciro.ToString("N2", Tr) + " TL"), true);
        duy(IkiYan("Nakit", r.Ozet.Nakit.ToString("N2", Tr) + " TL"));
        duy(IkiYan("Kredi Kartı", r.Ozet.Kart.ToString("N2", Tr) + " TL"));
        duy(IkiYan("Açık Masa", r.Ozet.AcikMasa.ToString("N2", Tr) + " TL"));
        duy(IkiYan("Açık Hesap", r.Ozet.Acik.ToString("N2", Tr) + " TL"));
        Cizgi();
        duy("SALON BAZINDA", true);
        // An empty section gets a placeholder line so its heading is not left standing alone.
        if (r.Salonlar.Count == 0) duy("  (kayıt yok)");
        foreach (var h in r.Salonlar)
            duy(IkiYan(Kes(h.SalonAdi, _gen - 14), h.Tutar.ToString("N2", Tr) + " TL"));
        Cizgi();
        duy("GARSON BAZINDA", true);
        if (r.Garsonlar.Count == 0) duy("  (kayıt yok)");
        foreach (var x in r.Garsonlar)
            duy(IkiYan(Kes(x.GarsonAdi, _gen - 14), x.Tutar.ToString("N2", Tr) + " TL"));
        Cizgi();
        duy("GRUP BAZINDA", true);
        if (r.Gruplar.Count == 0) duy("  (kayıt yok)");
        foreach (var g in r.Gruplar)
            duy(IkiYan(Kes(g.GrupAdi, _gen - 14), g.Tutar.ToString("N2", Tr) + " TL"));
        Cizgi();
        duy($"ÜRÜN BAZINDA ({r.Urunler.Count} kalem)", true);
        foreach (var u in r.Urunler)
        {
            duy(Kes(u.Adi, _gen));
            duy(IkiYan("  " + u.Miktar.ToString("0.###", Tr) + " adet",
                u.Tutar.ToString("N2", Tr) + " TL"));
        }
        Cizgi();
        // Open checks are grouped by department name, with empty names collected under one label,
        // and the groups are sorted by total in descending order; the heading counts checks, not
        // groups.
        var acik = r.AcikAdisyonlar
            .GroupBy(a => a.DepAdi.Length > 0 ? a.DepAdi : "(Salonsuz)")
            .Select(g => (Salon: g.Key, Adet: g.Count(), Tutar: g.Sum(x => x.Toplam)))
            .OrderByDescending(x => x.Tutar).ToList();
        duy($"AÇIK ADİSYONLAR ({r.AcikAdisyonlar.Count})", true);
        if (acik.Count == 0) duy("  (açık masa yok)");
        foreach (var (Salon, Adet, Tutar) in acik)
            duy(IkiYan($"{Kes(Salon, _gen - 14)} ({Adet})", Tutar.ToString("N2", Tr) + " TL"));
        Cizgi();
        // The timestamp is taken when the report object is built, not when a page is drawn.
        duy(DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr) + " yazdırıldı", false, true);
    }

    void Cizgi() => duy(new string('-', _gen));

    static string Kes(string s, int n)
    {
        s ??= "";
        return s.Length > n ? s[..n] : s;
    }

    string IkiYan(string sol, string sag)
    {
        // Worked example: with 28 columns, "Nakit" (5) and "1.234,50 TL" (11) leave 12 spaces
        // between them. When the two parts do not fit, the left part is cut so that one space
        // remains.
        int bosluk = _gen - sol.Length - sag.Length;
        if (bosluk < 1) { sol = Kes(sol, _gen - sag.Length - 1); bosluk = _gen - sol.Length - sag.Length; }
        return sol + new string(' ', Math.Max(1, bosluk)) + sag;
    }

    PrintDocument Belge(string? yaziciAdi)
    {
        var doc = new PrintDocument { DocumentName = "Restoran Gün Sonu Raporu" };
        doc.PrintPage += Ciz;
        // The requested printer is used only if PrinterSettings reports it as valid; otherwise the
        // document keeps the default printer.
        if (!string.IsNullOrWhiteSpace(yaziciAdi) && new PrinterSettings { PrinterName = yaziciAdi }.IsValid)
            doc.PrinterSettings.PrinterName = yaziciAdi;
        return doc;
    }

    public void Onizle(IWin32Window? sahip = null, string? yaziciAdi = null)
    {
        try
        {
            var belge = Belge(yaziciAdi);
            using var p = new PrintPreviewDialog
            {
                Document = belge, Width = 480, Height = 720,
                StartPosition = FormStartPosition.CenterParent,
                Text = "Restoran Gün Sonu Raporu Önizleme"
            };
            p.ShowDialog(sahip);
        }
        catch (Exception ex)
        {
            // Resets the index so the text fallback and any later render start from the first
            // line.
            _idx = 0;
            MetinGoster(sahip, ex.Message);
        }
    }

    public void Yazdir(string? yaziciAdi = null, IWin32Window? sahip = null)
    {
        try { using var belge = Belge(yaziciAdi); belge.Print(); }
        catch (Exception ex)
        {
            Mesaj.Goster(sahip, "Rapor doğrudan yazdırılamadı, önizleme açılıyor:\n\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // A failed print may have stopped partway through the lines, so the preview has to
            // start again from the first line.
            _idx = 0;
            Onizle(sahip, yaziciAdi);
        }
    }

    void MetinGoster(IWin32Window? sahip, string hata)
    {
        string metin = string.Join(Environment.NewLine, _satirlar.Select(s => s.Metin));
        Mesaj.Goster(sahip, metin + "\n\n(Yazıcı bulunamadı: " + hata + ")",
            "Restoran Gün Sonu Raporu", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void Ciz(object? s, PrintPageEventArgs e)
    {
        var g = e.Graphics;
        RectangleF din = e.PageSettings.PrintableArea;
        // W is capped by both the configured paper width and the printable area minus an 8-unit
        // margin.
        float W = Math.Min(_wMax, din.Width - 8f);
        float punto;
        using (var font = new Font("Consolas", 9f))
        {
            // The font is scaled so that _gen characters fill W. For example, if a 9 pt character
            // measures 7 units and W/_gen is 7.03, punto comes out near 9.04. The result is
            // clamped to between 6 and 14.
            var o = g.MeasureString(new string('0', 20), font);
            float enOrt = o.Width / 20f;
            punto = enOrt > 0 ? Math.Clamp(9f * (W / _gen) / enOrt, 6f, 14f) : 9f;
        }
        using var normal = new Font("Consolas", punto);
        float sol = 4f, y = 8f;
        float satirY = normal.GetHeight(g) + 1f;
        while (_idx < _satirlar.Count)
        {
            var (metin, kalin, ortala, oran) = _satirlar[_idx];
            FontStyle stil = kalin ? FontStyle.Bold : FontStyle.Regular;
            float punta = punto * oran;
            var font = new Font("Consolas", punta, stil);
            // Only enlarged lines are shrunk, in 0.5-point steps, until they fit W or return to
            // the base size.
            while (oran > 1f && punta > punto && g.MeasureString(metin, font).Width > W)
            { punta -= 0.5f; font.Dispose(); font = new Font("Consolas", punta, stil); }
            float xa = sol;
            if (ortala)
            {
                var os = g.MeasureString(metin, font);
                xa = sol + Math.Max(0f, (W - os.Width) / 2f);
            }
            g.DrawString(metin, font, Brushes.Black, xa, y);
            y += font.GetHeight(g) + 1f;
            font.Dispose();
            // When the next line would cross the bottom margin, HasMorePages makes the handler run
            // again, and _idx carries the position over to the new page.
            if (y > din.Height - satirY - 8f)
            {
                e.HasMorePages = true;
                _idx++;
                return;
            }
            _idx++;
        }
        e.HasMorePages = false;
        // Resetting here lets the preview re-render or print the report from the start.
        _idx = 0;
    }
}
