/*
 * Draws report and label template elements onto a Graphics surface in millimetres, and builds
 * PrintDocuments for labels, paged A4 lists and single-page thermal receipts. Each document
 * builder owns one Baglam, which carries the current row, page number, record count and column
 * totals. BeginPrint resets that shared state and, for labels, fills a row queue. Each PrintPage
 * then walks the rows, moves the origin to each band or label cell, and calls BantCiz, which hands
 * every element of that band to ElemanCiz. ElemanCiz resolves text through Baglam.Deger and
 * MetinCoz, and Yazdir, YazdirSecerek and Onizle send a finished document to a printer, a dialog
 * or a preview.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// Rapor ve etiket şablonlarının hem ekranda tasarlanan görünümünü hem de
/// yazıcı çıktısını aynı kod yolundan üreten motor (WYSIWYG).
/// PrintDocument bu tasarıma göre boyutlandırılır — önizleme ile çıktı aynıdır.
/// </summary>
public static class RaporMotor
{
    /// <summary>
    /// Fixed culture for every numeric parse and format here, so totals, quantities and printed
    /// values do not depend on the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Matches a brace-wrapped name such as "{#SAYFA}" or "{Tutar}"; group 1 is the bare name that
    /// MetinCoz passes to Deger.
    /// </summary>
    private static readonly Regex YerTutucu = new(@"\{([#\wÇĞİÖŞÜçğıöşü]+)\}", RegexOptions.Compiled);

    /// <summary>Liste sayfasının kenar boşluğu (mm).</summary>
    private const float ListeKenar = 10f;

    /// <summary>mm → PrintDocument yüz-inci'ye (inch) çevrim katsayısı.</summary>
    public static int MmYuzInc(float mm) => (int)Math.Round(mm * 100.0 / 25.4);
    /// <summary>
    /// Inverse of MmYuzInc, e.g. a page height of 1169 gives about 296.9 mm; because MmYuzInc
    /// rounds, 297 mm becomes 1169, so a round trip can lose up to about 0.13 mm.
    /// </summary>
    public static float YuzIncMm(int yuzInc) => (float)(yuzInc * 25.4 / 100.0);

    /// <summary>Bir elemanı verilen grafik yüzeyine çizer.</summary>
    public static void ElemanCiz(Graphics g, RaporEleman e, Baglam bag)
    {
        // Bounds are in the caller's page units; callers set millimetres and translate the origin
        // to the band or label cell, so X and Y are relative to its top-left corner.
        var r = new RectangleF(e.X, e.Y, e.W, e.H);
        Color renk = e.Renk;
        switch (e.Tur)
        {
            // A line runs through the middle of its box along the longer side, e.g. W 50 and H 2
            // draws horizontally at Y+1, and when H exceeds W it is vertical; the 0.1 floor keeps
            // a zero or negative thickness drawable.
            case ElemanTuru.Cizgi:
                using (var kalem = new Pen(renk, Math.Max(0.1f, e.CizgiKalin)))
                {
                    if (e.W >= e.H) g.DrawLine(kalem, r.X, r.Y + r.Height / 2, r.Right, r.Y + r.Height / 2);
                    else g.DrawLine(kalem, r.X + r.Width / 2, r.Y, r.X + r.Width / 2, r.Bottom);
                }
                break;

            case ElemanTuru.Kutu:
                using (var kalem = new Pen(renk, Math.Max(0.1f, e.CizgiKalin)))
                    g.DrawRectangle(kalem, r.X, r.Y, r.Width, r.Height);
                break;

            case ElemanTuru.Resim:
                var resim = e.ResimNesne;
                // A missing image, or Base64 that failed to decode, is drawn as a dashed grey
                // frame with a centred label, so the empty slot stays visible.
                if (resim == null)
                {
                    using var yer = new Pen(Color.FromArgb(148, 163, 184), 0.2f) { DashStyle = DashStyle.Dash };
                    g.DrawRectangle(yer, r.X, r.Y, r.Width, r.Height);
                    using var font = new Font("Segoe UI", 6f, GraphicsUnit.Point);
                    using var firca = new SolidBrush(Color.FromArgb(148, 163, 184));
                    using var bic = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("RESİM", font, firca, r, bic);
                    break;
                }
                // Oran korumalı sığdırma, hizalamaya göre yerleştirme
                float olc = Math.Min(r.Width / resim.Width, r.Height / resim.Height);
                // Example: a 40×20 box and a 200×50 image give olc = min(0.2, 0.4) = 0.2, so the
                // image is drawn 40×10 and centred vertically at Y+5.
                float cw = resim.Width * olc, ch = resim.Height * olc;
                // Hiza 2 aligns right and 0 aligns left; any other value, including 1, centres
                // horizontally, and vertical placement is always centred.
                float cx = e.Hiza switch
                {
                    0 => r.X,
                    2 => r.Right - cw,
                    _ => r.X + (r.Width - cw) / 2,
                };
                // The interpolation mode is restored afterwards, so bicubic scaling applies only
                // to this image and not to later elements on the same Graphics.
                var oncekiIp = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(resim, cx, r.Y + (r.Height - ch) / 2, cw, ch);
                g.InterpolationMode = oncekiIp;
                break;

            case ElemanTuru.Barkod:
                // When Kaynak.Alan finds an entry for Metin, the barcode encodes that field's
                // value; otherwise Metin is treated as text with placeholders. No format string is
                // applied in either case.
                string barkodMetni = bag.Kaynak.Alan(e.Metin) != null ? bag.Deger(e.Metin, "") : bag.MetinCoz(e.Metin, "");
                if (e.Yon == 1)
                {
                    // Vertical barcodes are rotated -90 degrees about the box centre; Save and
                    // Restore bracket the rotation so the caller's band translation survives for
                    // the next elements.
                    var h = g.Save();
                    g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
                    g.RotateTransform(-90);
                    // Width and height swap around the new origin, e.g. a 10 wide, 30 tall box
                    // becomes a 30×10 rectangle from (-15,-5), which covers the original box after
                    // rotation.
                    var s = new RectangleF(-r.Height / 2, -r.Width / 2, r.Height, r.Width);
                    BarkodCiz.Ciz(g, s, barkodMetni, e.Barkod, e.BarkodYazi, renk, e.FontAd);
                    g.Restore(h);
                }
                else BarkodCiz.Ciz(g, r, barkodMetni, e.Barkod, e.BarkodYazi, renk, e.FontAd);
                break;

            default: // Metin + Alan
                // An Alan element is resolved as a single field name, while a Metin element may
                // mix literal text and placeholders; both use the element's Format, and an empty
                // result draws nothing.
                string metin = e.Tur == ElemanTuru.Alan ? bag.Deger(e.Metin, e.Format) : bag.MetinCoz(e.Metin, e.Format);
                if (metin.Length == 0) break;
                FontStyle stil = FontStyle.Regular;
                if (e.Kalin) stil |= FontStyle.Bold;
                if (e.Italik) stil |= FontStyle.Italic;
                // Font size has a 3 pt floor.
                using (var font = new Font(e.FontAd, Math.Max(3f, e.FontPt), stil, GraphicsUnit.Point))
                using (var firca = new SolidBrush(renk))
                using (var bic = new StringFormat
                {
                    Alignment = e.Hiza switch { 1 => StringAlignment.Center, 2 => StringAlignment.Far, _ => StringAlignment.Near },
                    LineAlignment = StringAlignment.Center,
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.LineLimit,
                })
                {
                    // When the box is thinner than about one line (1.15 × line height, measured
                    // across the reading direction), the flags are replaced with NoWrap and
                    // NoClip, so a single line is drawn whole instead of being dropped by
                    // LineLimit. Example: a 3 mm-high box and a 3.2 mm line height give 3 < 3.68,
                    // so wrapping is turned off.
                    if ((e.Yon == 1 ? e.W : e.H) < font.GetHeight(g) * 1.15f)
                        bic.FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                    if (e.Yon == 1)
                    {
                        var h = g.Save();
                        g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
                        g.RotateTransform(-90);
                        var s = new RectangleF(-r.Height / 2, -r.Width / 2, r.Height, r.Width);
                        g.DrawString(metin, font, firca, s, bic);
                        g.Restore(h);
                    }
                    else g.DrawString(metin, font, firca, r, bic);
                }
                break;
        }
    }

    /// <summary>
    /// Evaluation context that a document builder reuses for every band and row; the builder
    /// changes Satir and ToplamModu before each band is drawn.
    /// </summary>
    public sealed class Baglam
    {
        public required RaporVeriKaynak Kaynak { get; init; }
        /// <summary>Geçerli satır — null ise bant başlık/toplam tokenları veya şablon alanı çözülür.</summary>
        public DataRow? Satir { get; set; }
        public int Sayfa { get; set; } = 1;
        public int KayitSayisi { get; set; }
        /// <summary>
        /// Keys ignore case, so Deger finds a total whatever casing the element uses for the field
        /// name.
        /// </summary>
        public Dictionary<string, decimal> Toplamlar { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Bantta sayısal alanlar yerine toplamları gösterilsin mi.</summary>
        public bool ToplamModu { get; set; }

        /// <summary>
        /// Sums each numeric field that exists as a column over all rows. Null and DBNull values
        /// are skipped, and values that Convert.ToDecimal rejects add nothing, e.g. 10, DBNull and
        /// "2,5" total 12.5 under tr-TR. Fields without a column get no entry, which Deger reads as
        /// 0.
        /// </summary>
        public void ToplamlariHesapla()
        {
            // Clearing first means a repeated print run does not keep totals from an earlier run.
            Toplamlar.Clear();
            DataTable? t = Kaynak.Tablo;
            if (t == null) return;
            foreach (RaporAlan a in Kaynak.Alanlar.Where(a => a.Sayisal && t.Columns.Contains(a.Ad)))
            {
                decimal s = 0;
                foreach (DataRow dr in t.Rows)
                {
                    object? v = dr[a.Ad];
                    if (v != null && v != DBNull.Value)
                    {
                        try { s += Convert.ToDecimal(v, Tr); } catch { }
                    }
                }
                Toplamlar[a.Ad] = s;
            }
        }

        /// <summary>Alan için biçimli değer. ToplamModu + sayısal alan → toplam.</summary>
        public string Deger(string ad, string fmt)
        {
            // Sistem tokenları: {#TARIH} {#SAAT} {#SAYFA} {#KAYIT} {#KULLANICI} {#FIRMA}
            if (ad.StartsWith('#'))
            {
                // Tokens match without regard to case, and an unknown token gives an empty string.
                // Date and time are read at each call; without a signed-in user, the user and firm
                // tokens are empty.
                switch (ad.ToUpperInvariant())
                {
                    case "#TARIH": return DateTime.Now.ToString("dd.MM.yyyy");
                    case "#SAAT": return DateTime.Now.ToString("HH:mm");
                    case "#SAYFA": return Sayfa.ToString(Tr);
                    case "#KAYIT": return KayitSayisi.ToString(Tr);
                    case "#KULLANICI": return Oturum.Kullanici?.AdSoyad ?? "";
                    case "#FIRMA": return Oturum.Kullanici?.FirmaKodu ?? "";
                    default: return "";
                }
            }
            var a = Kaynak.Alan(ad);
            // An explicit element format wins; an empty one falls back to the field's own Fmt.
            if (fmt.Length == 0) fmt = a?.Fmt ?? "";
            // Lookup order: a column of the header row first, then the total for a numeric field
            // in total mode, then the current row. With no row, a known field shows its caption in
            // brackets, such as "[Tutar]".
            DataRow? baslik = Kaynak.BaslikSatir;
            if (baslik != null && baslik.Table.Columns.Contains(ad))
            {
                object? hv = baslik[ad];
                return hv == null || hv == DBNull.Value ? "" : Bicimle(hv, fmt);
            }
            if (ToplamModu && a != null && a.Sayisal)
                return Bicimle(Toplamlar.TryGetValue(ad, out decimal s) ? s : 0m, fmt);
            if (Satir == null) return a == null ? "" : $"[{a.Baslik}]";
            // A name that is not a column of the current row gives an empty string.
            if (!Satir.Table.Columns.Contains(ad)) return "";
            object? v = Satir[ad];
            return v == null || v == DBNull.Value ? "" : Bicimle(v, fmt);
        }

        /// <summary>
        /// The format string is applied only to IFormattable values, e.g. 1234.5m with "n2" gives
        /// "1.234,50"; other values are converted with Tr, and the format is ignored.
        /// </summary>
        private static string Bicimle(object v, string fmt) =>
            fmt.Length > 0 && v is IFormattable f ? f.ToString(fmt, Tr) : (Convert.ToString(v, Tr) ?? "");

        /// <summary>Metindeki {#TARIH}, {#SAYFA}, {#AlanAdı} yer tutucularını çözer.</summary>
        public string MetinCoz(string metin, string fmt)
        {
            // Text without a brace skips the regex.
            if (!metin.Contains('{')) return metin;
            // Every placeholder uses the same format, and text outside the braces is kept as
            // written.
            return YerTutucu.Replace(metin, m => Deger(m.Groups[1].Value, fmt));
        }
    }

    // ============================================================
    //  ETİKET
    // ============================================================

    /// <summary>Etiket yazdırma dokümanı. adetKolon varsa her satır o adet kadar basılır.</summary>
    public static PrintDocument EtiketDoc(RaporSablon s, RaporVeriKaynak kaynak, string? adetKolon = null)
    {
        var doc = new PrintDocument { DocumentName = "CyvoDor Etiket — " + s.Ad };
        var bag = new Baglam { Kaynak = kaynak };
        var kuyruk = new List<DataRow>();
        int ix = 0;

        if (!s.SayfaModu)
        {
            // In roll mode the paper holds one row of labels, e.g. KenarSol 2, three 30 mm
            // columns, a 3 mm gap, KenarUst 1 and EtiketH 20 give 100×22 mm, or 394×87 hundredths
            // of an inch.
            float gen = s.KenarSol * 2 + s.Sutun * s.EtiketW + (s.Sutun - 1) * s.SutunAra;
            float yuk = s.KenarUst * 2 + s.EtiketH;
            doc.DefaultPageSettings.PaperSize = new PaperSize("Etiket", MmYuzInc(gen), MmYuzInc(yuk));
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        }

        // The queue is rebuilt on each run, so printing the same document again, such as after a
        // preview, starts from the first label.
        doc.BeginPrint += (_, _) =>
        {
            ix = 0;
            kuyruk.Clear();
            DataTable? t = kaynak.Tablo;
            if (t == null) return;
            // The quantity column is used only when it is named and present. Each row repeats its
            // clamped count, e.g. 0 gives 1, 5 gives 5 and 2500 gives 1000, while null, DBNull or
            // unconvertible values keep 1.
            bool adetVar = adetKolon != null && t.Columns.Contains(adetKolon);
            foreach (DataRow r in t.Rows)
            {
                int adet = 1;
                if (adetVar)
                {
                    object? v = r[adetKolon!];
                    if (v != null && v != DBNull.Value)
                    {
                        try { adet = Math.Clamp(Convert.ToInt32(v, Tr), 1, 1000); } catch { }
                    }
                }
                for (int i = 0; i < adet; i++) kuyruk.Add(r);
            }
            // The record count is the number of copies, so #KAYIT reports the labels printed
            // rather than the distinct rows.
            bag.KayitSayisi = kuyruk.Count;
        };

        doc.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;
            // Tüm koordinatlar mm — PrintPage TranslateTransform pay bırakmaz
            g.PageUnit = GraphicsUnit.Millimeter;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            float sayfaYuk = YuzIncMm(e.PageBounds.Height);
            // Page mode fits as many label rows as the height allows, with at least one, e.g. a
            // 297 mm page with KenarUst 10, SatirAra 2 and EtiketH 35 gives (297-20+2)/37 = 7
            // rows.
            int satirSayisi = s.SayfaModu
                ? Math.Max(1, (int)((sayfaYuk - s.KenarUst * 2 + s.SatirAra) / (s.EtiketH + s.SatirAra)))
                : 1;

            // Labels fill row by row, left to right, stopping mid-page when the queue runs out;
            // the column count has a floor of 1.
            for (int satir = 0; satir < satirSayisi && ix < kuyruk.Count; satir++)
                for (int kolon = 0; kolon < Math.Max(1, s.Sutun) && ix < kuyruk.Count; kolon++)
                {
                    bag.Satir = kuyruk[ix++];
                    g.TranslateTransform(
                        s.KenarSol + kolon * (s.EtiketW + s.SutunAra),
                        s.KenarUst + satir * (s.EtiketH + s.SatirAra));
                    BantCiz(g, s, RaporBant.Detay, bag);
                    // The transform is reset after each cell, so the next cell's translation
                    // starts from the page origin instead of adding to this one.
                    g.ResetTransform();
                    g.PageUnit = GraphicsUnit.Millimeter;
                }
            // ix lives in the closure across PrintPage calls, so each page continues where the
            // previous one stopped.
            e.HasMorePages = ix < kuyruk.Count;
        };
        return doc;
    }

    // ============================================================
    //  LİSTE
    // ============================================================

    /// <summary>
    /// Liste/fiş dokümanı. Termal genişliğe göre çatallaşır: ≤0 → A4 (10 mm kenar), >0 → termal rulo.
    /// </summary>
    public static PrintDocument ListeDoc(RaporSablon s, RaporVeriKaynak kaynak) =>
        s.TermalGenislikMM <= 0 ? ListeDocA4(s, kaynak) : ListeDocTermal(s, kaynak);

    private static PrintDocument ListeDocA4(RaporSablon s, RaporVeriKaynak kaynak)
    {
        var doc = new PrintDocument
        {
            DocumentName = "CyvoDor — " + s.Ad,
            DefaultPageSettings = { Landscape = s.Yatay },
        };
        var bag = new Baglam { Kaynak = kaynak };
        int ix = 0;

        // Totals are computed once over the whole table, so header and footer bands show grand
        // totals on every page.
        doc.BeginPrint += (_, _) =>
        {
            ix = 0;
            bag.Sayfa = 1;
            bag.KayitSayisi = kaynak.Tablo?.Rows.Count ?? 0;
            bag.ToplamlariHesapla();
        };

        doc.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;
            // Tüm koordinatlar mm olarak çizilir — TranslateTransform ile kenar pay bırakmaz
            g.PageUnit = GraphicsUnit.Millimeter;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            float sayfaYuk = YuzIncMm(e.PageBounds.Height);
            // The footer height is reserved on every page, although the footer prints only on the
            // last. Example: A4 portrait gives 296.9 mm; with AltBantH 20 the usable height is
            // 266.9, and with UstBantH 30 and DetayH 6 rows start at y 40, so 37 rows fit.
            float yazilabilirYuk = sayfaYuk - ListeKenar - s.AltBantH;

            DataTable? t = kaynak.Tablo;
            // The header is drawn without a row and in total mode, so numeric fields show grand
            // totals.
            bag.ToplamModu = true;
            bag.Satir = null;
            g.TranslateTransform(ListeKenar, ListeKenar);
            BantCiz(g, s, RaporBant.Ust, bag);
            g.ResetTransform();
            g.PageUnit = GraphicsUnit.Millimeter;
            bag.ToplamModu = false;

            float y = ListeKenar + s.UstBantH;
            // Detail height has a 2 mm floor, so y always advances per row.
            float dh = Math.Max(2f, s.DetayH);
            while (t != null && ix < t.Rows.Count && y + dh <= yazilabilirYuk)
            {
                bag.Satir = t.Rows[ix++];
                g.TranslateTransform(ListeKenar, y);
                BantCiz(g, s, RaporBant.Detay, bag);
                g.ResetTransform();
                g.PageUnit = GraphicsUnit.Millimeter;
                y += dh;
            }

            // The footer is drawn only on the last page, 1 mm below the last row rather than at a
            // fixed bottom position.
            bool son = t == null || ix >= t.Rows.Count;
            if (son)
            {
                bag.ToplamModu = true;
                bag.Satir = null;
                g.TranslateTransform(ListeKenar, y + 1);
                BantCiz(g, s, RaporBant.Alt, bag);
                g.ResetTransform();
                bag.ToplamModu = false;
            }
            e.HasMorePages = !son;
            // The page number rises only when another page follows, so #SAYFA on the next page's
            // bands shows the new number.
            if (!son) bag.Sayfa++;
        };
        return doc;
    }

    /// <summary>Termal rulo fiş: sayfa boyu içerikten dinamik hesaplanır.</summary>
    private static PrintDocument ListeDocTermal(RaporSablon s, RaporVeriKaynak kaynak)
    {
        var doc = new PrintDocument { DocumentName = "CyvoDor — " + s.Ad };
        var bag = new Baglam { Kaynak = kaynak };

        doc.BeginPrint += (_, _) =>
        {
            bag.Sayfa = 1;
            int n = kaynak.Tablo?.Rows.Count ?? 0;
            bag.KayitSayisi = n;
            bag.ToplamlariHesapla();
            // Sayfa boyu = kenar + başlık + detaylar + alt
            float toplamYuk = 4 + s.UstBantH + n * Math.Max(2f, s.DetayH) + s.AltBantH;
            doc.DefaultPageSettings.PaperSize = new PaperSize("Termal", MmYuzInc(s.TermalGenislikMM), MmYuzInc(toplamYuk));
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        };

        doc.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;
            // Tüm koordinatlar mm olarak çizilir — TranslateTransform ile kenar pay bırakmaz
            g.PageUnit = GraphicsUnit.Millimeter;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            DataTable? t = kaynak.Tablo;
            // The 2 mm left and top offset matches the 4 mm of margin counted in the page length.
            float y = 2;
            bag.ToplamModu = true;
            bag.Satir = null;
            g.TranslateTransform(2, y);
            BantCiz(g, s, RaporBant.Ust, bag);
            g.ResetTransform();
            g.PageUnit = GraphicsUnit.Millimeter;
            bag.ToplamModu = false;
            y += s.UstBantH;
            float dh = Math.Max(2f, s.DetayH);
            // Every row goes on the one page without a fit check, and the footer follows directly
            // after the last row.
            if (t != null)
                foreach (DataRow r in t.Rows)
                {
                    bag.Satir = r;
                    g.TranslateTransform(2, y);
                    BantCiz(g, s, RaporBant.Detay, bag);
                    g.ResetTransform();
                    g.PageUnit = GraphicsUnit.Millimeter;
                    y += dh;
                }
            bag.ToplamModu = true;
            bag.Satir = null;
            g.TranslateTransform(2, y);
            BantCiz(g, s, RaporBant.Alt, bag);
            g.ResetTransform();
            bag.ToplamModu = false;
            e.HasMorePages = false;
        };
        return doc;
    }

    /// <summary>Bir bandın elemanlarını çizer (sayfa/etiket çeviri matrisi çağıran tarafta kurulmuş olmalı).</summary>
    public static void BantCiz(Graphics g, RaporSablon s, RaporBant bant, Baglam bag)
    {
        // Elements are drawn in the order BantElemanlari returns them, so later elements paint
        // over earlier ones.
        foreach (RaporEleman el in s.BantElemanlari(bant)) ElemanCiz(g, el, bag);
    }

    // ============================================================
    //  YAZDIRMA / ÖNİZLEME
    // ============================================================

    /// <summary>Doğrudan yazıcıya gönderir; yazıcı boşsa varsayılan yazıcı kullanılır.</summary>
    public static void Yazdir(PrintDocument doc, string? yaziciAdi)
    {
        // A named printer is applied only if PrinterSettings reports it valid; otherwise the
        // document keeps its current printer setting.
        if (!string.IsNullOrWhiteSpace(yaziciAdi))
        {
            if (new PrinterSettings { PrinterName = yaziciAdi }.IsValid) doc.PrinterSettings.PrinterName = yaziciAdi;
        }
        // Özel kağıt boyutunda yazıcının listesinden yakın (yüz-inç cinsinden) eşleşen kayıt seçilir.
        // Bulunamazsa Custom kalır.
        const int tolYuzInc = 12;
        var ps = doc.DefaultPageSettings.PaperSize;
        if (ps.Kind == PaperKind.Custom)
        {
            foreach (PaperSize p in doc.PrinterSettings.PaperSizes)
            {
                // Within 12 hundredths of an inch (about 3 mm) in both directions, the first
                // matching printer paper replaces the custom size, e.g. a custom 394×87 matches
                // 400×90.
                if (Math.Abs(p.Width - ps.Width) <= tolYuzInc && Math.Abs(p.Height - ps.Height) <= tolYuzInc)
                {
                    doc.DefaultPageSettings.PaperSize = p;
                    break;
                }
            }
        }
        doc.Print();
    }

    /// <summary>Seçicili yazdırma — kullanıcı yazıcı seçer.</summary>
    public static bool YazdirSecerek(IWin32Window sahip, PrintDocument doc)
    {
        using var dlg = new PrintDialog { Document = doc, UseEXDialog = true };
        // Cancelling returns false and prints nothing; OK prints on the chosen printer without the
        // paper matching that Yazdir does.
        if (dlg.ShowDialog(sahip) != DialogResult.OK) return false;
        doc.Print();
        return true;
    }

    public static void Onizle(IWin32Window sahip, PrintDocument doc)
    {
        // The preview runs the same BeginPrint and PrintPage handlers as printing, so it shows the
        // same pages.
        using var dlg = new PrintPreviewDialog
        {
            Document = doc,
            UseAntiAlias = true,
            Width = 1000,
            Height = 720,
            StartPosition = FormStartPosition.CenterParent,
        };
        dlg.ShowDialog(sahip);
    }
}
