/*
 * Builds landscape print documents that lay out the rows of a data table as a paginated statement.
 * Each page has a dark title band, column widths weighted per field, zebra or DEVIR row shading
 * and an optional totals row. Belge prints one source, while CokluBelge prints several sections
 * back to back, skips empty ones and restarts page numbers for each section. Row position and page
 * counter live in variables captured by the PrintPage handler and are reset in BeginPrint.
 * PdfKaydet prints a document silently into a PDF file, and the helpers below format, truncate and
 * right-align cell text and look up the company title.
 */
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// RaporVeriKaynak'tan gelen satır setinden sayfalanmış ekstre belgesi üretir.
/// </summary>
public static class EkstreRapor
{
    /// <summary>
    /// Turkish culture used for upper-casing the title and for formatting dates and numbers, so
    /// casing follows Turkish rules (for example 'i' becomes 'İ') and N2 amounts use '.' for
    /// thousands and ',' for decimals.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// PdfKaydet assigns this printer name and then checks PrinterSettings.IsValid, so a machine
    /// without this printer installed gets false instead of an exception.
    /// </summary>
    private const string PdfYazici = "Microsoft Print to PDF";

    /// <summary>
    /// One section for CokluBelge: AltBaslik goes into the yellow strip under the title band, and
    /// Kaynak supplies that section's own fields and table.
    /// </summary>
    public sealed record EkstreBolum(string AltBaslik, RaporVeriKaynak Kaynak);

    /// <summary>
    /// toplaAlanlari names the field columns to sum in the totals row; an empty array means no
    /// totals row and no extra page for it.
    /// </summary>
    public static PrintDocument Belge(string baslik, string altBaslik, string donem, RaporVeriKaynak kaynak, string[] toplaAlanlari)
    {
        // A missing table becomes an empty one, so no rows print, but the header, column titles
        // and a totals row with zero sums still appear.
        var tablo = kaynak.Tablo ?? new DataTable();
        var doc = new PrintDocument
        {
            DocumentName = "CyvoDor — " + baslik,
            DefaultPageSettings = { Landscape = true },
        };
        // The company title is read once when the document is built, not on every page.
        string unvan = FirmaUnvan();
        int satirIx = 0;
        int sayfaNo = 0;
        // Resetting here lets the same document be printed again (for example preview, then print)
        // starting from the first row and page 1.
        doc.BeginPrint += (_, _) => { satirIx = 0; sayfaNo = 0; };
        doc.PrintPage += (_, e) =>
        {
            const float solGr = 10f;                         // mutlak 1 cm sol kenar
            var g = e.Graphics;
            g.PageUnit = GraphicsUnit.Millimeter;            // koordinatlar mm
            // PageBounds is in hundredths of an inch, so multiplying by 0.254 gives millimetres to
            // match PageUnit; a landscape A4 width of 1169 gives about 296.9 mm.
            float sayfaG = e.PageBounds.Width * 0.254f;
            float sayfaY = e.PageBounds.Height * 0.254f;
            float solX = solGr;
            float sagX = sayfaG - 10f;                       // sağ kenar: mutlak 1 cm
            float icGen = sagX - solX;
            sayfaNo++;

            using var baslikFont = new Font("Segoe UI", 14f, FontStyle.Bold);
            using var altFont = new Font("Segoe UI", 10f);
            using var infoFont = new Font("Segoe UI", 7.5f);
            using var donemFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            using var headerFont = new Font("Segoe UI", 8f, FontStyle.Bold);
            using var rowFont = new Font("Segoe UI", 8f);
            using var toplamFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);

            var koyu = Color.FromArgb(26, 58, 92);
            // koyu başlık bandı: firma adı + rapor başlığı, sağda tarih, altta alt başlık ve dönem
            using (var bant = new SolidBrush(koyu))
                g.FillRectangle(bant, 0, 0, sayfaG, 20);
            g.DrawString(unvan, baslikFont, Brushes.White, solX, 2.5f);              // mutlak 1cm sol + üst 0.5cm
            g.DrawString(baslik.ToUpper(Tr), altFont, Brushes.White, solX, 11f);         // 1cm sol
            using (var sub = new SolidBrush(Color.FromArgb(200, 220, 255)))          // sağ üst satır
                Sag(g, "Rapor: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr), infoFont, sub, sagX, 3f);
            using (var sub = new SolidBrush(Color.FromArgb(255, 232, 100)))          // alt şerit
            {
                g.DrawString(altBaslik, donemFont, sub, solX, 21.5f);    // 1cm sol
                Sag(g, "Dönem: " + donem, donemFont, sub, sagX, 21.5f);
            }
            // Column titles start 28 mm down, below the 20 mm band and the strip drawn at 21.5 mm.
            float y = 28f;

            // sütun genişlikleri alan ağırlıklarına göre dağıtılır (en az 4)
            var agirlikToplam = System.Math.Max(1, System.Linq.Enumerable.Sum(kaynak.Alanlar, alan => System.Math.Max(4, alan.Agirlik)));
            // tw holds each column's left x position and th its width, both in mm; columns are
            // laid side by side from the left margin.
            var tw = new float[kaynak.Alanlar.Count];
            var th = new float[kaynak.Alanlar.Count];
            float px = solX;
            for (int i = 0; i < kaynak.Alanlar.Count; i++)
            {
                th[i] = icGen * System.Math.Max(4, kaynak.Alanlar[i].Agirlik) / agirlikToplam;
                tw[i] = px;
                px += th[i];
            }
            using (var hb = new SolidBrush(Color.FromArgb(240, 244, 255)))
                g.FillRectangle(hb, 0, y, sayfaG, 7);
            using (var hb = new SolidBrush(koyu))
                for (int i = 0; i < kaynak.Alanlar.Count; i++)
                {
                    var al = kaynak.Alanlar[i];
                    if (al.Sayisal)
                        Sag(g, al.Baslik, headerFont, hb, tw[i] + th[i] - 1f, y + 1.4f);  // hücre sağı - 1 mm
                    else
                        g.DrawString(al.Baslik, headerFont, hb, tw[i], y + 1.4f);
                }
            // Skips past the 7 mm title background plus a 1 mm gap.
            y += 8f;

            const float cell = 5.4f;                         // satır yüksekliği (mm)
            // The lowest row position leaves 14 mm free at the bottom for the page number drawn at
            // sayfaY - 9.
            float alt = sayfaY - 14;                          // alt kenar + sayfa no bandı
            bool bitti = false;
            // DEVIR satırı (BELGENO=DEVIR) ayrı arka fon ve yazı rengiyle basılır
            while (satirIx < tablo.Rows.Count && y + cell <= alt)
            {
                var r = tablo.Rows[satirIx];
                // A row is a DEVIR row only when a BELGENO column exists and its trimmed value
                // equals DEVIR ignoring case.
                bool devir = tablo.Columns.Contains("BELGENO")
                             && string.Equals(Convert.ToString(r["BELGENO"])?.Trim(), "DEVIR", StringComparison.OrdinalIgnoreCase);
                if (devir)
                    using (var dvFon = new SolidBrush(Color.FromArgb(254, 252, 232)))
                        g.FillRectangle(dvFon, 0, y - 0.7f, sayfaG, cell);
                else if (satirIx % 2 == 0)                    // dönüşümlü arka fon
                    using (var zebra = new SolidBrush(Color.FromArgb(250, 251, 253)))
                        g.FillRectangle(zebra, 0, y - 0.7f, sayfaG, cell);
                using var rowBrush = new SolidBrush(devir ? Color.FromArgb(146, 100, 14) : Color.FromArgb(30, 30, 30));
                for (int i = 0; i < kaynak.Alanlar.Count; i++)
                {
                    var al = kaynak.Alanlar[i];
                    // A field whose column is missing from the table keeps its width but stays
                    // blank.
                    if (!tablo.Columns.Contains(al.Ad)) continue;
                    var s = Metin(r[al.Ad], al);
                    // Empty text (null, DBNull, or a zero amount with a format) leaves the cell
                    // blank.
                    if (s.Length == 0) continue;
                    if (al.Sayisal)
                        Sag(g, s, rowFont, rowBrush, tw[i] + th[i] - 1f, y);          // sağa yaslı tutar
                    else
                        g.DrawString(Kirp(g, s, rowFont, th[i] - 1.5f), rowFont, rowBrush, tw[i], y); // sola yaslı
                }
                y += cell;
                satirIx++;
            }

            // Toplam satırı — yalnız toplanacak alan verildiyse.
            if (satirIx >= tablo.Rows.Count && toplaAlanlari.Length > 0 && y + 8f <= alt + 6f)
            {
                using (var cizgi = new Pen(koyu, 0.3f))
                    g.DrawLine(cizgi, solX, y + 0.6f, sagX, y + 0.6f);
                y += 2f;
                using var tb = new SolidBrush(koyu);
                g.DrawString("TOPLAM  (" + tablo.Rows.Count + " hareket)", toplamFont, tb, solX, y);
                foreach (var ad in toplaAlanlari)
                {
                    // A total is placed under the field with the same name; names that match no
                    // field or no table column are skipped.
                    int ix = kaynak.Alanlar.FindIndex(alan => alan.Ad == ad);
                    if (ix < 0 || !tablo.Columns.Contains(ad)) continue;
                    decimal sum = 0;
                    // Each total covers every row of the table, not just the rows on this page;
                    // DBNull values are left out.
                    foreach (DataRow r in tablo.Rows) if (r[ad] != DBNull.Value) sum += Convert.ToDecimal(r[ad]);
                    Sag(g, sum.ToString("N2", Tr), toplamFont, tb, tw[ix] + th[ix] - 1f, y);
                }
                bitti = true;
            }
            using (var sb = new SolidBrush(Color.FromArgb(148, 163, 184)))
                Sag(g, "Sayfa " + sayfaNo, infoFont, sb, sagX, sayfaY - 9);

            // A further page is needed while rows remain, or when totals were requested and not
            // yet drawn; an empty table never asks for one.
            e.HasMorePages = satirIx < tablo.Rows.Count || (!bitti && toplaAlanlari.Length > 0 && tablo.Rows.Count > 0);
        };
        return doc;
    }

    /// <summary>
    /// Birden çok bölümü (her biri kendi alt başlığı ve veri kaynağıyla) art arda basan belge.
    /// Satırı olmayan bölümler atlanır; her bölümde sayfa numarası yeniden başlar.
    /// </summary>
    public static PrintDocument CokluBelge(string baslik, string donem, List<EkstreBolum> bolumler, string[] toplaAlanlari)
    {
        // Section index, row index and page number are shared across PrintPage calls and reset
        // together in BeginPrint.
        var doc = new PrintDocument
        {
            DocumentName = "CyvoDor — " + baslik,
            DefaultPageSettings = { Landscape = true },
        };
        string unvan = FirmaUnvan();
        int bolumIx = 0;
        int satirIx = 0;
        int sayfaNo = 0;
        doc.BeginPrint += (_, _) => { bolumIx = 0; satirIx = 0; sayfaNo = 0; };
        doc.PrintPage += (_, e) =>
        {
            // At the start of each page, sections with a null or empty table are passed over, and
            // the row and page counters are reset for each one.
            while (bolumIx < bolumler.Count && (bolumler[bolumIx].Kaynak.Tablo?.Rows.Count ?? 0) == 0)
            {
                bolumIx++;                                    // içi boş bölümler atlanır
                satirIx = 0;
                sayfaNo = 0;
            }
            // When no non-empty section remains, printing stops without drawing anything on this
            // page.
            if (bolumIx >= bolumler.Count) { e.HasMorePages = false; return; }
            const float solGr = 10f;                         // mutlak 1 cm sol kenar
            var b = bolumler[bolumIx];
            var k = b.Kaynak;
            var tablo = k.Tablo ?? new DataTable();
            var g = e.Graphics;
            g.PageUnit = GraphicsUnit.Millimeter;            // koordinatlar mm
            float sayfaG = e.PageBounds.Width * 0.254f;
            float sayfaY = e.PageBounds.Height * 0.254f;
            float solX = solGr;
            float sagX = sayfaG - 10f;                       // sağ kenar: mutlak 1 cm
            float icGen = sagX - solX;
            sayfaNo++;

            using var baslikFont = new Font("Segoe UI", 14f, FontStyle.Bold);
            using var altFont = new Font("Segoe UI", 10f);
            using var infoFont = new Font("Segoe UI", 7.5f);
            using var donemFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            using var headerFont = new Font("Segoe UI", 8f, FontStyle.Bold);
            using var rowFont = new Font("Segoe UI", 8f);
            using var toplamFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);

            var koyu = Color.FromArgb(26, 58, 92);
            // koyu başlık bandı: firma adı + rapor başlığı, sağda tarih, altta bölüm alt başlığı ve dönem
            using (var koyuFirsat = new SolidBrush(koyu))
                g.FillRectangle(koyuFirsat, 0, 0, sayfaG, 20);
            g.DrawString(unvan, baslikFont, Brushes.White, solX, 2.5f);              // mutlak 1cm sol + üst 0.5cm
            g.DrawString(baslik.ToUpper(Tr), altFont, Brushes.White, solX, 11f);         // 1cm sol
            using (var sub = new SolidBrush(Color.FromArgb(200, 220, 255)))          // sağ üst satır
                Sag(g, "Rapor: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr), infoFont, sub, sagX, 3f);
            using (var sub = new SolidBrush(Color.FromArgb(255, 232, 100)))          // alt şerit
            {
                g.DrawString(b.AltBaslik, donemFont, sub, solX, 21.5f);   // 1cm sol
                Sag(g, "Dönem: " + donem, donemFont, sub, sagX, 21.5f);
            }
            float y = 28f;

            // sütun genişlikleri alan ağırlıklarına göre dağıtılır (en az 4)
            var agirlikToplam = System.Math.Max(1, System.Linq.Enumerable.Sum(k.Alanlar, alan => System.Math.Max(4, alan.Agirlik)));
            var tw = new float[k.Alanlar.Count];
            var th = new float[k.Alanlar.Count];
            float px = solX;
            for (int i = 0; i < k.Alanlar.Count; i++)
            {
                th[i] = icGen * System.Math.Max(4, k.Alanlar[i].Agirlik) / agirlikToplam;
                tw[i] = px;
                px += th[i];
            }
            using (var hb = new SolidBrush(Color.FromArgb(240, 244, 255)))
                g.FillRectangle(hb, 0, y, sayfaG, 7);
            using (var hb = new SolidBrush(koyu))
                for (int i = 0; i < k.Alanlar.Count; i++)
                {
                    var al = k.Alanlar[i];
                    if (al.Sayisal)
                        Sag(g, al.Baslik, headerFont, hb, tw[i] + th[i] - 1f, y + 1.4f);  // hücre sağı - 1 mm
                    else
                        g.DrawString(al.Baslik, headerFont, hb, tw[i], y + 1.4f);
                }
            y += 8f;

            const float cell = 5.4f;                         // satır yüksekliği (mm)
            float alt = sayfaY - 14;                          // alt kenar + sayfa no bandı
            bool bitti = false;
            // DEVIR satırı (BELGENO=DEVIR) ayrı arka fon ve yazı rengiyle basılır
            while (satirIx < tablo.Rows.Count && y + cell <= alt)
            {
                var r = tablo.Rows[satirIx];
                bool devir = tablo.Columns.Contains("BELGENO")
                             && string.Equals(Convert.ToString(r["BELGENO"])?.Trim(), "DEVIR", StringComparison.OrdinalIgnoreCase);
                if (devir)
                    using (var dvFon = new SolidBrush(Color.FromArgb(254, 252, 232)))
                        g.FillRectangle(dvFon, 0, y - 0.7f, sayfaG, cell);
                else if (satirIx % 2 == 0)                    // dönüşümlü arka fon
                    using (var zebra = new SolidBrush(Color.FromArgb(250, 251, 253)))
                        g.FillRectangle(zebra, 0, y - 0.7f, sayfaG, cell);
                using var rowBrush = new SolidBrush(devir ? Color.FromArgb(146, 100, 14) : Color.FromArgb(30, 30, 30));
                for (int i = 0; i < k.Alanlar.Count; i++)
                {
                    var al = k.Alanlar[i];
                    if (!tablo.Columns.Contains(al.Ad)) continue;
                    var s = Metin(r[al.Ad], al);
                    if (s.Length == 0) continue;
                    if (al.Sayisal)
                        Sag(g, s, rowFont, rowBrush, tw[i] + th[i] - 1f, y);          // sağa yaslı tutar
                    else
                        g.DrawString(Kirp(g, s, rowFont, th[i] - 1.5f), rowFont, rowBrush, tw[i], y); // sola yaslı
                }
                y += cell;
                satirIx++;
            }
            if (satirIx >= tablo.Rows.Count && toplaAlanlari.Length > 0 && y + 8f <= alt + 6f)
            {
                using (var cizgi = new Pen(koyu, 0.3f))
                    g.DrawLine(cizgi, solX, y + 0.6f, sagX, y + 0.6f);
                y += 2f;
                using var tb = new SolidBrush(koyu);
                g.DrawString("TOPLAM  (" + tablo.Rows.Count + " hareket)", toplamFont, tb, solX, y);
                foreach (var ad in toplaAlanlari)
                {
                    int ix = k.Alanlar.FindIndex(alan => alan.Ad == ad);
                    if (ix < 0 || !tablo.Columns.Contains(ad)) continue;
                    decimal sum = 0;
                    foreach (DataRow r in tablo.Rows) if (r[ad] != DBNull.Value) sum += Convert.ToDecimal(r[ad]);
                    Sag(g, sum.ToString("N2", Tr), toplamFont, tb, tw[ix] + th[ix] - 1f, y);
                }
                bitti = true;
            }
            using (var sb = new SolidBrush(Color.FromArgb(148, 163, 184)))
                Sag(g, "Sayfa " + sayfaNo, infoFont, sb, sagX, sayfaY - 9);

            // A section is finished once all its rows are printed and its totals are either not
            // requested or already drawn. The next section then starts on a fresh page with row 0
            // and page 1.
            if (satirIx >= tablo.Rows.Count && (toplaAlanlari.Length == 0 || bitti))
            {
                bolumIx++;
                satirIx = 0;
                sayfaNo = 0;
                e.HasMorePages = bolumIx < bolumler.Count;
            }
            else
                e.HasMorePages = true;
        };
        return doc;
    }

    /// <summary>
    /// Belgeyi "Microsoft Print to PDF" yazıcısıyla, diyalog göstermeden verilen dosyaya basar.
    /// Yazıcı yoksa false döner.
    /// </summary>
    public static bool PdfKaydet(PrintDocument doc, string dosyaYolu)
    {
        // The printer is chosen on the document's own settings, so the caller's document is
        // changed by this call.
        doc.PrinterSettings.PrinterName = PdfYazici;
        if (!doc.PrinterSettings.IsValid) return false;
        // The document name is reduced to ASCII before it is used as the print job name.
        doc.DocumentName = AsciiAd(doc.DocumentName);      // iş adı ASCII'ye indirgenir
        // PrintToFile with PrintFileName makes the output go straight to the given path without a
        // file-save dialog.
        doc.PrinterSettings.PrintToFile = true;
        doc.PrinterSettings.PrintFileName = dosyaYolu;
        // StandardPrintController prints without the page progress dialog that the default
        // controller shows.
        doc.PrintController = new StandardPrintController();   // sessiz baskı
        // Print runs BeginPrint and then PrintPage for every page before returning.
        doc.Print();
        return true;
    }

    /// <summary>
    /// Türkçe harfleri Latin karşılıklarına çevirir, diğer ASCII dışı karakterleri '_' yapar.
    /// </summary>
    internal static string AsciiAd(string s)
    {
        // Maps Turkish letters to Latin ones and dashes and the middle dot to ASCII; any other
        // character at or above 128 becomes '_'. For example "CyvoDor — Şube" becomes "CyvoDor -
        // Sube".
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s)
            sb.Append(ch switch
            {
                'ç' => 'c', 'Ç' => 'C', 'ğ' => 'g', 'Ğ' => 'G', 'ı' => 'i', 'İ' => 'I',
                'ö' => 'o', 'Ö' => 'O', 'ş' => 's', 'Ş' => 'S', 'ü' => 'u', 'Ü' => 'U',
                '–' or '—' => '-', '·' => '.',
                _ => ch < 128 ? ch : '_'
            });
        return sb.ToString();
    }

    private static string Metin(object? v, RaporAlan a)
    {
        // Null and DBNull both produce an empty cell.
        if (v is null || v == DBNull.Value) return "";
        if (!string.IsNullOrEmpty(a.Fmt))
        {
            // The field's format applies only to DateTime values and to numeric fields; other
            // values fall through to plain trimmed text.
            if (v is DateTime d) return d.ToString(a.Fmt, Tr);
            if (a.Sayisal)                      // sıfır değer boş kalır
            {
                // With "N2", a value of 1234.5 prints as "1.234,50" under the Turkish culture, and
                // zero prints as blank. Without a format, a numeric zero prints as "0".
                decimal n = Convert.ToDecimal(v);
                return n == 0 ? "" : n.ToString(a.Fmt, Tr);
            }
        }
        return Convert.ToString(v)?.Trim() ?? "";
    }

    /// <summary>
    /// Metni verilen genişliğe (mm) sığacak şekilde kırpar, kırpılırsa sonuna "…" ekler.
    /// </summary>
    private static string Kirp(Graphics g, string m, Font f, float mmGenislik)
    {
        // Widths are measured in the graphics unit set by the caller, which is millimetres in both
        // print handlers.
        if (g.MeasureString(m, f).Width <= mmGenislik) return m;
        // Characters are removed from the end one at a time until the text plus "…" fits; at least
        // one character is kept even if it still overflows.
        while (m.Length > 1 && g.MeasureString(m + "…", f).Width > mmGenislik)
            m = m[..^1];
        return m + "…";
    }

    /// <summary>
    /// Draws the text so that its measured right edge ends at sagX.
    /// </summary>
    private static void Sag(Graphics g, string m, Font f, Brush b, float sagX, float y) =>
        g.DrawString(m, f, b, sagX - g.MeasureString(m, f).Width, y);

    /// <summary>Oturumdaki firmanın ünvanı (aktif şube öncelikli); bulunamazsa ürün adı.</summary>
    internal static string FirmaUnvan()
    {
        // Picks a non-deleted branch of the session's company, preferring the session's own
        // branch, and uses its YAZUNVANI.
        try
        {
            var k = Oturum.Kullanici;
            var ad = Convert.ToString(SpHelper.Skaler(@"SELECT TOP 1 YAZUNVANI FROM SUBELER WITH (NOLOCK)
                  WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
                  ORDER BY CASE WHEN SUBEID=@S THEN 0 ELSE 1 END",
                ("@F", k.FirmaId), ("@S", k.SubeId)))?.Trim();
            // An empty or whitespace-only title also falls back to the default name.
            if (!string.IsNullOrEmpty(ad)) return ad;
        }
        catch { }
        // Reached when the lookup finds nothing or throws for any reason, since the catch swallows
        // every exception.
        return "CyvoDor";
    }
}
