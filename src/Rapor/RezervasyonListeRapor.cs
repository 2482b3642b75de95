/*
 * Builds a landscape print document that lists restaurant reservations grouped by clock hour.
 * Belge sorts the reservations and flattens them into one list of hour-header and row items. The
 * PrintPage handler walks that list with an index shared across pages. Each page gets a title band
 * and column headings, page one also gets summary boxes, and then as many items as fit above the
 * footer. Helpers draw trimmed cells, status badges, rounded paths and right-aligned text, and
 * EnYogunSaat finds the busiest 30-minute slice. BeginPrint resets the index and page counter so
 * the same document can be printed or previewed again.
 */
namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// Restoran rezervasyon listesi. Rezervasyonlar saat gruplarıyla, tarih filtresi ve
/// salon bilgisiyle yatay sayfaya basılır; ilk sayfada özet kutuları (en yoğun saat dahil) yer alır.
/// </summary>
public static class RezervasyonListeRapor
{
    /// <summary>
    /// Turkish culture used for the weekday names in hour headers and for the report timestamp.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    static readonly System.Drawing.Color Lacivert = System.Drawing.Color.FromArgb(26, 58, 92);

    /// <summary>
    /// Agirlik is a relative width: the weights below sum to 117, and each column gets genislik *
    /// Agirlik / 117 millimetres.
    /// </summary>
    sealed record Kolon(string Baslik, float Agirlik, bool Orta = false);

    /// <summary>
    /// Row drawing addresses columns by position 0 to 8, so reordering or inserting entries changes
    /// which value lands under which heading.
    /// </summary>
    static readonly Kolon[] Kolonlar =
    {
        new("Saat", 11f, true),
        new("Ad Soyad", 22f, false),
        new("Kişi", 6f, true),
        new("Masa", 13f, false),
        new("Salon", 11f, false),
        new("Telefon", 13f, false),
        new("Durum", 10f, true),
        new("Not", 24f, false),
        new("Kontrol", 7f, true),
    };

    /// <summary>Belgede ya saat başlığı ya rezervasyon satırı gelir; sayfaları doğru yerden
    /// kırabilmek için liste düz tutulur.</summary>
    sealed record Oge(bool Grup, string GrupMetin, ElmeMex.Masaustu.Satis.RestoranRezervasyon? Rez);

    public static System.Drawing.Printing.PrintDocument Belge(
        string baslikTarih, string salon, IReadOnlyList<ElmeMex.Masaustu.Satis.RestoranRezervasyon> rezler)
    {
        var belge = new System.Drawing.Printing.PrintDocument { DocumentName = "CyvoDor — Rezervasyon Listesi" };
        belge.DefaultPageSettings.Landscape = true;

        var ogeler = new List<Oge>();
        // The key truncates the start time to the hour, so 19:45 falls in the 19:00 group; sorting
        // first keeps groups chronological and rows inside a group ordered by start time, then
        // name.
        foreach (var saat in rezler.OrderBy(r => r.Baslangic).ThenBy(r => r.AdSoyad)
                                   .GroupBy(r => new DateTime(r.Baslangic.Year, r.Baslangic.Month, r.Baslangic.Day, r.Baslangic.Hour, 0, 0)))
        {
            // Header totals count only active reservations, while every row, cancelled or not, is
            // still listed beneath it.
            var aktifSaat = saat.Where(Aktif).ToList();
            // True when the reservations span more than one calendar date; the headers then get a
            // day-month and short weekday prefix.
            var gunlu = rezler.Select(r => r.Baslangic.Date).Distinct().Count() > 1;
            var gg = gunlu ? saat.Key.ToString("dd.MM ddd ", Tr) : "";
            // Example: a 19:00 group with two active reservations of 2 and 4 people gives "19:00 –
            // 20:00     2 rezervasyon  •  6 kişi".
            ogeler.Add(new Oge(true, $"{gg}{saat.Key:HH:mm} – {saat.Key.AddHours(1):HH:mm}     {aktifSaat.Count} rezervasyon  •  {aktifSaat.Sum(r => r.Kisi)} kişi", null));
            foreach (var sira in saat) ogeler.Add(new Oge(false, "", sira));
        }

        // The firm title is read once when the document is built, not on every page.
        var unvan = EkstreRapor.FirmaUnvan();
        // ix is the next list item to print; the page handler captures it and it carries over
        // between PrintPage calls, which is how each page continues where the last stopped.
        int ix = 0;
        int sayfaNo = 0;
        belge.BeginPrint += delegate { ix = 0; sayfaNo = 0; };
        belge.PrintPage += delegate(object? _, System.Drawing.Printing.PrintPageEventArgs e)
        {
            var g = e.Graphics;
            g.PageUnit = System.Drawing.GraphicsUnit.Millimeter;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // PageBounds is in hundredths of an inch and one hundredth is 0.254 mm, matching the
            // millimetre PageUnit; a width of 1169 becomes about 296.9 mm.
            float w = e.PageBounds.Width * 0.254f;
            float h = e.PageBounds.Height * 0.254f;
            const float mar = 10f;
            float sag = w - mar;
            float genislik = sag - mar;

            using var t = new System.Drawing.Font("Segoe UI", 14f, System.Drawing.FontStyle.Bold);
            using var bas = new System.Drawing.Font("Segoe UI", 10f);
            using var kucuk = new System.Drawing.Font("Segoe UI", 7.5f);
            using var satirF = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            using var deger = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold);
            using var etiketF = new System.Drawing.Font("Segoe UI", 7.5f, System.Drawing.FontStyle.Bold);
            using var kolonF = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Bold);
            using var grupF = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            using var normalF = new System.Drawing.Font("Segoe UI", 9f);
            using var kalinF = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold);
            using var notF = new System.Drawing.Font("Segoe UI", 8f, System.Drawing.FontStyle.Italic);
            using var durumF = new System.Drawing.Font("Segoe UI", 7.5f, System.Drawing.FontStyle.Bold);
            float y;
            {
                // Incremented at the start of each page; it decides whether the summary boxes
                // appear and is printed in the footer.
                sayfaNo++;
                using (var ust = new System.Drawing.SolidBrush(Lacivert))
                    g.FillRectangle(ust, 0f, 0f, w, 20f);
                g.DrawString(unvan, t, System.Drawing.Brushes.White, mar, 2.5f);
                g.DrawString("REZERVASYON LİSTESİ", bas, System.Drawing.Brushes.White, mar, 11f);
                using (var sol = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 220, 255)))
                { Sag(g, "Rapor: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm", Tr), kucuk, sol, sag, 3f); }

                using (var sol = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(146, 100, 4)))
                {
                    g.DrawString(baslikTarih, satirF, sol, mar, 22f);
                    // Right-aligned by subtracting the measured text width from the right margin.
                    g.DrawString("Salon: " + salon, satirF, sol, sag - g.MeasureString("Salon: " + salon, satirF).Width, 22f);
                }
                y = 29f;

                // Özet kutuları yalnızca ilk sayfada; iptal/gelmedi ayrı bir kutuda sayılır.
                if (sayfaNo == 1)
                {
                var aktifler = rezler.Where(Aktif).ToList();
                // An empty active list shows "—" in the busiest-hour box because its count is 0.
                var combo = aktifler.Count == 0
                    ? (DateTime.MinValue, 0)
                    : EnYogunSaat(aktifler);
                var kutular = new (string Etiket, string Deger, System.Drawing.Color Renk)[]
                {
                    ("REZERVASYON", aktifler.Count.ToString(), System.Drawing.Color.FromArgb(37, 99, 235)),
                    ("BEKLENEN KİŞİ", aktifler.Sum(r => r.Kisi).ToString(), System.Drawing.Color.FromArgb(124, 58, 237)),
                    ("GELDİ", rezler.Count(r => r.Durum == 1).ToString(), System.Drawing.Color.FromArgb(22, 163, 74)),
                    ("İPTAL / GELMEDİ", rezler.Count(r => r.Durum is 2 or 3).ToString(), System.Drawing.Color.FromArgb(100, 116, 139)),
                    ("EN YOĞUN SAAT", combo.Item2 > 0 ? $"{combo.Item1:HH:mm}  ({combo.Item2} kişi)" : "—", System.Drawing.Color.FromArgb(217, 119, 6)),
                };
                float bosluk = 4f;
                // Five boxes share the width minus four 4 mm gaps; with genislik 276.9 each box is
                // (276.9 - 16) / 5 ≈ 52.2 mm wide.
                float kutuW = (genislik - bosluk * (kutular.Length - 1)) / kutular.Length, kutuH = 16f;
                for (int i = 0; i < kutular.Length; i++)
                {
                    var kr = new System.Drawing.RectangleF(mar + i * (kutuW + bosluk), y, kutuW, kutuH);
                    using (var yol = Yuvarlak(kr, 2.5f))
                    {
                        using (var arka = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(246, 248, 252)))
                        using (var kenar = new System.Drawing.Pen(System.Drawing.Color.FromArgb(220, 226, 236), 0.3f))
                        { g.FillPath(arka, yol); g.DrawPath(kenar, yol); }
                    }
                    using (var seri = new System.Drawing.SolidBrush(kutular[i].Renk))
                    {
                        // Coloured bar down the left edge of the box, inset 2 mm top and bottom.
                        g.FillRectangle(seri, kr.X, kr.Y + 2f, 1.2f, kr.Height - 4f);
                        g.DrawString(kutular[i].Deger, deger, seri, kr.X + 4f, kr.Y + 5.5f);
                    }
                    using var etiket = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(100, 116, 139));
                    g.DrawString(kutular[i].Etiket, etiketF, etiket, kr.X + 4f, kr.Y + 1.5f);
                }
                // Rows on page one therefore start below the boxes plus a 5 mm gap.
                y += kutuH + 5f;
                }

                // Sütun başlıkları her sayfada basılır.
                var adres = new float[Kolonlar.Length]; var sut = new float[Kolonlar.Length];
                float toplam = Kolonlar.Sum(k => k.Agirlik), x = mar;
                // Each column's left edge is the running sum of the widths before it.
                for (int i = 0; i < Kolonlar.Length; i++) { sut[i] = genislik * Kolonlar[i].Agirlik / toplam; adres[i] = x; x += sut[i]; }
                using (var baslik = new System.Drawing.SolidBrush(Lacivert))
                    g.FillRectangle(baslik, mar, y, genislik, 7f);
                for (int i = 0; i < Kolonlar.Length; i++)
                    Hucre(g, Kolonlar[i].Baslik, kolonF, System.Drawing.Brushes.White, adres[i], y, sut[i], 7f, Kolonlar[i].Orta);
                y += 7f;

                // Leaves 12 mm at the bottom for the footer drawn at h - 8.
                float altLimit = h - 12f;
                // Counts rows since the last hour header for zebra shading; reset at each header.
                int sayacStr = 0;
                using var cizgi = new System.Drawing.Pen(System.Drawing.Color.FromArgb(226, 232, 240), 0.2f);
                while (ix < ogeler.Count)
                {
                    var o = ogeler[ix];
                    float satirH = o.Grup ? 7f : 8.5f;
                    // A header needs room for itself and one 8.5 mm row, so it is never stranded
                    // at the page bottom. Example: y 190 and limit 198 gives 190 + 7 + 8.5 =
                    // 205.5, so the loop breaks with ix unchanged and the next page starts at that
                    // header.
                    if (y + satirH + (o.Grup ? 8.5f : 0) > altLimit) break;
                    if (o.Grup)
                    {
                        using var gr = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(254, 243, 199));
                        g.FillRectangle(gr, mar, y + 1, genislik, 6f);
                        using var serit = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(217, 119, 6));
                        g.FillRectangle(serit, mar, y + 1, 1.2f, 6f);
                        using var gm = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(120, 53, 15));
                        g.DrawString(o.GrupMetin, grupF, gm, mar + 3f, y + 1.6f);
                        y += 7f; sayacStr = 0; ix++; continue;
                    }
                    // Non-header items always carry a reservation because they are created that
                    // way when the list is built.
                    var r = o.Rez!;
                    bool silinmis = r.Durum is 2 or 3;
                    // Post-increment means the first row after a header (counter 0) stays plain
                    // and every second row is shaded.
                    if (sayacStr++ % 2 == 1)
                        using (var serit = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(248, 250, 252)))
                            g.FillRectangle(serit, mar, y, genislik, 8.5f);
                    using var renk = new System.Drawing.SolidBrush(silinmis ? System.Drawing.Color.FromArgb(148, 163, 184) : System.Drawing.Color.FromArgb(30, 41, 59));
                    using var gri = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(100, 116, 139));
                    Hucre(g, $"{r.Baslangic:HH:mm}-{r.Bitis:HH:mm}", kalinF, renk, adres[0], y, sut[0], 8.5f, true);
                    Hucre(g, r.AdSoyad, kalinF, renk, adres[1], y, sut[1], 8.5f, false);
                    Hucre(g, r.Kisi.ToString(), kalinF, renk, adres[2], y, sut[2], 8.5f, true);
                    Hucre(g, r.MasaNolar, normalF, renk, adres[3], y, sut[3], 8.5f, false);
                    Hucre(g, r.DepAdi, normalF, renk, adres[4], y, sut[4], 8.5f, false);
                    Hucre(g, TelefonBicim(r.Telefon), normalF, renk, adres[5], y, sut[5], 8.5f, false);
                    DurumEtiketi(g, r, durumF, adres[6], y, sut[6], 8.5f);
                    Hucre(g, r.Aciklama, notF, gri, adres[7], y, sut[7], 8.5f, false);
                    // Kontrol kutucuğu; gelen misafirde içine onay işareti çizilir.
                    float kut = 4.2f;
                    using (var kutu = new System.Drawing.Pen(System.Drawing.Color.FromArgb(100, 116, 139), 0.35f))
                        g.DrawRectangle(kutu, adres[8] + (sut[8] - kut) / 2f, y + (8.5f - kut) / 2f, kut, kut);
                    if (r.Durum == 1)
                        using (var onay = new System.Drawing.Pen(System.Drawing.Color.FromArgb(22, 163, 74), 0.6f))
                        {
                            float ok = adres[8] + (sut[8] - kut) / 2f, on = y + (8.5f - kut) / 2f;
                            // Three-point tick drawn inside the same box origin computed above.
                            g.DrawLines(onay, new[] { new System.Drawing.PointF(ok + 0.8f, on + 2.2f), new System.Drawing.PointF(ok + 1.8f, on + 3.3f), new System.Drawing.PointF(ok + 3.5f, on + 0.9f) });
                        }
                    // İptal/gelmedi satırlarında adın üstü çizilir.
                    if (silinmis)
                        using (var orta = new System.Drawing.Pen(System.Drawing.Color.FromArgb(148, 163, 184), 0.25f))
                            g.DrawLine(orta, adres[1] + 1f, y + 4.25f, adres[1] + Math.Min(sut[1] - 2f, g.MeasureString(r.AdSoyad, kalinF).Width), y + 4.25f);
                    g.DrawLine(cizgi, mar, y + 8.5f, sag, y + 8.5f);
                    y += 8.5f; ix++;
                }

                // Only shown when there are no items at all; the loop then prints nothing and this
                // is the sole page.
                if (ogeler.Count == 0)
                    using (var bos = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(100, 116, 139)))
                        g.DrawString("Bu gün için rezervasyon yok.", bas, bos, mar, y + 4);

                // Alt bilgi ve sayfa numarası.
                using (var gri2 = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(148, 163, 184)))
                { g.DrawString("CyvoDor — Restoran Rezervasyon", kucuk, gri2, mar, h - 8f); g.DrawString($"Sayfa {sayfaNo}", kucuk, gri2, sag - g.MeasureString($"Sayfa {sayfaNo}", kucuk).Width, h - 8f); }
            }
            // While items remain, another PrintPage call follows and resumes from ix.
            e.HasMorePages = ix < ogeler.Count;
        };
        return belge;
    }

    /// <summary>Bekleyen ve gelen rezervasyonlar aktif sayılır.</summary>
    static bool Aktif(ElmeMex.Masaustu.Satis.RestoranRezervasyon r) => r.Durum is 0 or 1;

    /// <summary>En çok kişinin bulunduğu 30 dakikalık dilim ve o dilimdeki kişi sayısı.</summary>
    static (DateTime Saat, int Kisi) EnYogunSaat(List<ElmeMex.Masaustu.Satis.RestoranRezervasyon> aktif)
    {
        if (aktif.Count == 0) return (DateTime.MinValue, 0);
        var ilk = aktif.Min(r => r.Baslangic);
        // Rounds the earliest start down to a half hour, so 18:47 becomes 18:30.
        ilk = new DateTime(ilk.Year, ilk.Month, ilk.Day, ilk.Hour, ilk.Minute < 30 ? 0 : 30, 0);
        var son = aktif.Max(r => r.Bitis);
        var enIyi = (ilk, 0);
        for (var dilim = ilk; dilim < son; dilim = dilim.AddMinutes(30))
        {
            var bit = dilim;
            // A reservation counts when it starts before the slice ends and ends after it starts.
            // Example: 19:00–21:00 for 4 and 20:00–21:00 for 2 give 6 people in the 20:00 slice.
            int kisi = aktif.Where(r => r.Baslangic < bit.AddMinutes(30) && r.Bitis > bit).Sum(r => r.Kisi);
            // Strict comparison keeps the earliest slice on ties.
            if (kisi > enIyi.Item2) enIyi = (bit, kisi);
        }
        return enIyi;
    }

    /// <summary>11 haneli numarayı 0XXX XXX XX XX biçimine getirir.</summary>
    static string TelefonBicim(string tel) =>
        tel.Length == 11 && tel.All(char.IsDigit) ? $"{tel[..4]} {tel[4..7]} {tel[7..9]} {tel[9..]}" : tel;

    /// <summary>Durum kolonunu duruma göre renkli bir rozet olarak çizer; gecikenler kırmızı.</summary>
    static void DurumEtiketi(System.Drawing.Graphics g, ElmeMex.Masaustu.Satis.RestoranRezervasyon r, System.Drawing.Font f, float x, float y, float w, float h)
    {
        // Lateness overrides both the status label and its colour.
        string ad = r.Gecikti ? "Gecikti" : r.DurumAdi;
        var renk = r.Gecikti ? System.Drawing.Color.FromArgb(220, 38, 38) : r.Durum switch
        {
            1 => System.Drawing.Color.FromArgb(22, 163, 74),
            2 => System.Drawing.Color.FromArgb(100, 116, 139),
            3 => System.Drawing.Color.FromArgb(148, 163, 184),
            _ => System.Drawing.Color.FromArgb(37, 99, 235),
        };
        // Badge is the text width plus 4 mm, but never wider than the column minus 2 mm.
        float metinW = Math.Min(w - 2f, g.MeasureString(ad, f).Width + 4f), etiketH = 4.8f;
        // Centres the 4.8 mm high badge horizontally and vertically in the cell.
        var r2 = new System.Drawing.RectangleF(x + (w - metinW) / 2f, y + (h - etiketH) / 2f, metinW, etiketH);
        using (var yol = Yuvarlak(r2, 2.2f))
        using (var arka = new System.Drawing.SolidBrush(renk))
            g.FillPath(arka, yol);
        using var sf = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
        g.DrawString(ad, f, System.Drawing.Brushes.White, r2, sf);
    }

    /// <summary>Ad/not gibi uzun metinler satıra sığmazsa "…" ile kesilir.</summary>
    static void Hucre(System.Drawing.Graphics g, string metin, System.Drawing.Font f, System.Drawing.Brush b, float x, float y, float w, float h, bool orta = false)
    {
        using var sf = new System.Drawing.StringFormat
        {
            Alignment = orta ? System.Drawing.StringAlignment.Center : System.Drawing.StringAlignment.Near,
            LineAlignment = System.Drawing.StringAlignment.Center,
            Trimming = System.Drawing.StringTrimming.EllipsisCharacter,
            FormatFlags = System.Drawing.StringFormatFlags.NoWrap,
        };
        // Keeps 1.2 mm padding on each side; null text is drawn as empty.
        g.DrawString(metin ?? "", f, b, new System.Drawing.RectangleF(x + 1.2f, y, w - 2.4f, h), sf);
    }

    /// <summary>
    /// Right-aligns text so it ends at sagX.
    /// </summary>
    static void Sag(System.Drawing.Graphics g, string m, System.Drawing.Font f, System.Drawing.Brush b, float sagX, float y) =>
        g.DrawString(m, f, b, sagX - g.MeasureString(m, f).Width, y);

    /// <summary>Yuvarlak köşeli dikdörtgen yolu.</summary>
    static System.Drawing.Drawing2D.GraphicsPath Yuvarlak(System.Drawing.RectangleF r, float yc)
    {
        var p = new System.Drawing.Drawing2D.GraphicsPath();
        // Arcs go clockwise from the top-left corner at 180°, 270°, 0° and 90°; CloseFigure adds
        // the final straight edge, and AddArc joins the others.
        float cap = yc * 2f;
        p.AddArc(r.X, r.Y, cap, cap, 180f, 90f); p.AddArc(r.Right - cap, r.Y, cap, cap, 270f, 90f);
        p.AddArc(r.Right - cap, r.Bottom - cap, cap, cap, 0f, 90f); p.AddArc(r.X, r.Bottom - cap, cap, cap, 90f, 90f);
        p.CloseFigure(); return p;
    }
}
