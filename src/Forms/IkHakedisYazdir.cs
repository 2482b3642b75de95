/*
 * Prints a landscape monthly timesheet through a print preview dialog. Each person gets one row
 * with a cell per day of the month and a total-days column, plus money columns when para is true.
 * The sira counter is captured by both the BeginPrint and PrintPage handlers and carries the next
 * person's index from page to page. Every page redraws the title and the header row, fills rows
 * until the space runs out, and asks for another page while people remain.
 */
using System.Drawing.Printing;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

// Aylık hakediş / puantaj listesinin yazdırma önizlemesi.
public static class IkHakedisYazdir
{
    public static void Onizle(IkHakedisVeri v, IReadOnlyList<IkHakedisKod> kodlar,
        IReadOnlyList<IkProje> projeler, decimal fmKatsayi, bool para)
    {
        // With no people, a message is shown and no preview opens.
        if (v.Personel.Count == 0)
        {
            Mesaj.Goster(null, "Yazdırılacak personel yok.", "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Index of the next person to print; it is shared between pages and with the BeginPrint
        // reset.
        int sira = 0;

        PrintDocument belge = new()
        {
            DocumentName = $"Hakediş {v.Ay:00}-{v.Yil}",
            DefaultPageSettings = { Landscape = true, Margins = new Margins(30, 30, 30, 30) }
        };
        // The counter is reset at the start of each print run, so printing from the preview after
        // it has rendered starts again from the first person.
        belge.BeginPrint += (_, _) => sira = 0;
        belge.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;
            Rectangle sinir = e.MarginBounds;
            using Font baslikF = new("Segoe UI", 11f, FontStyle.Bold);
            using Font hucreF = new("Segoe UI", 6.5f);
            using Font hucreK = new("Segoe UI", 6.5f, FontStyle.Bold);
            using Pen kalem = new(Color.Gray, 0.5f);
            StringFormat mrk = new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            StringFormat srs = new() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            StringFormat sol = new()
            {
                LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };

            // If a project is selected, its title is looked up in projeler and left empty when no
            // match is found; otherwise the title reads all sites.
            string proje = v.ProjeId > 0
                ? projeler.FirstOrDefault(j => j.Id == v.ProjeId)?.ToString() ?? ""
                : "Tüm şantiyeler";
            g.DrawString($"AYLIK HAKEDİŞ / PUANTAJ — {IkUi.Tr.DateTimeFormat.GetMonthName(v.Ay).ToUpper(IkUi.Tr)} " +
                $"{v.Yil} — {proje}", baslikF, Brushes.Black, sinir.Left, sinir.Top);
            g.DrawString(DateTime.Now.ToString("dd.MM.yyyy HH:mm"), hucreF, Brushes.Black,
                sinir.Right - 80, sinir.Top + 4);
            // The table starts 26 units below the top margin, and every row is 13 units high.
            float y = sinir.Top + 26;
            float sh = 13f;

            // Draws one cell at the current y: an optional fill, a gray border, then the text
            // aligned by the given format.
            void Hucre(float x, float w, string s, Font fo, StringFormat sf, Brush? zemin = null)
            {
                RectangleF kutu = new(x, y, w, sh);
                if (zemin != null)
                {
                    g.FillRectangle(zemin, kutu);
                }
                g.DrawRectangle(kalem, x, y, w, sh);
                g.DrawString(s, fo, Brushes.Black, kutu, sf);
            }

            int gun = DateTime.DaysInMonth(v.Yil, v.Ay);
            const float adW = 120f, gorevW = 70f, gunW = 15.5f;
            string[] parSutun = para ? ["Gün", "Hakediş", "Banka", "Elden+Av.", "Kalan"] : ["Gün"];
            // The money columns share the width left after the name, role and day columns. For
            // example, a 1109-wide area with 31 days leaves 1109-120-70-480.5 = 438.5, which gives
            // 87.7 per column over five columns. Without money, the single Gün column is a fixed
            // 40 wide.
            float paraW = para ? (sinir.Width - adW - gorevW - gunW * gun) / parSutun.Length : 40f;

            float x = sinir.Left;
            Hucre(x, adW, "Ad Soyad", hucreK, sol, Brushes.Gainsboro);
            x += adW;
            Hucre(x, gorevW, "Görevi", hucreK, sol, Brushes.Gainsboro);
            x += gorevW;
            for (int z = 1; z <= gun; z++)
            {
                Hucre(x, gunW, z.ToString(), hucreK, mrk, Brushes.Gainsboro);
                x += gunW;
            }
            foreach (string s in parSutun)
            {
                Hucre(x, paraW, s, hucreK, mrk, Brushes.Gainsboro);
                x += paraW;
            }
            y += sh;

            // Rows stop once the next one would come within 20 units of the bottom margin, which
            // keeps room for the legend drawn at the bottom minus 12.
            while (sira < v.Personel.Count && y + sh < sinir.Bottom - 20)
            {
                IkPersonel p = v.Personel[sira++];
                // Totals for the row come from IkHakedisServis.Hesap, using the code list and the
                // overtime factor.
                IkHakedisSatir h = IkHakedisServis.Hesap(v, p, kodlar, fmKatsayi);
                x = sinir.Left;
                Hucre(x, adW, p.AdSoyad, hucreF, sol);
                x += adW;
                // If the person's role is empty, the position name is printed instead.
                Hucre(x, gorevW, p.Gorevi.Length > 0 ? p.Gorevi : p.PozisyonAdi, hucreF, sol);
                x += gorevW;
                for (int gn = 1; gn <= gun; gn++)
                {
                    // Day cells are looked up by person id and date; a missing entry leaves the
                    // cell blank.
                    v.Gun.TryGetValue((p.Id, new DateTime(v.Yil, v.Ay, gn)), out IkHakedisHucre? hk);
                    string kod = hk == null ? "" : hk.Kod + (hk.FmSaat > 0 ? "+" : "");
                    // A cell is shaded when it has a code other than "X"; empty and "X" cells stay
                    // white.
                    Brush? damga = hk != null && hk.Kod.Length > 0 && hk.Kod != "X"
                        ? Brushes.MistyRose
                        : null;
                    Hucre(x, gunW, kod, hucreF, mrk, damga);
                    x += gunW;
                }
                // The day total is always printed. With format 0.# a value of 22.5 keeps one
                // decimal, while 22 prints with none.
                Hucre(x, paraW, h.Gun.ToString("0.#", IkUi.Tr), hucreK, srs);
                x += paraW;
                if (para)
                {
                    Hucre(x, paraW, h.Toplam.ToString("N2", IkUi.Tr), hucreF, srs);
                    x += paraW;
                    Hucre(x, paraW, h.Banka.ToString("N2", IkUi.Tr), hucreF, srs);
                    x += paraW;
                    // Cash and advance payments are added together into one column.
                    Hucre(x, paraW, (h.Elden + h.Avans).ToString("N2", IkUi.Tr), hucreF, srs);
                    x += paraW;
                    Hucre(x, paraW, h.Kalan.ToString("N2", IkUi.Tr), hucreK, srs);
                }
                y += sh;
            }
            g.DrawString(string.Join("   ", kodlar.Select(k => k.Kodu + " = " + k.Adi)) +
                "   (+ = fazla mesai)", hucreF, Brushes.DimGray, sinir.Left, sinir.Bottom - 12);
            // Another page is requested as long as people remain, and the next page goes on from
            // sira.
            e.HasMorePages = sira < v.Personel.Count;
        };
        using PrintPreviewDialog pd = new()
        {
            Document = belge, Width = 1200, Height = 850, StartPosition = FormStartPosition.CenterScreen
        };
        pd.ShowDialog();
    }
}
