/*
 * Shows a print preview of payroll slips for a list of payroll rows, either one slip per page,
 * employer and employee copies on one page, a slip with a daily attendance strip, or two employees
 * per page. Onizle collects the shared inputs once: the period text, the workplace, the company
 * title, the per-person item lists and, for the attendance layout only, the attendance grid and
 * codes. Its PrintPage handler then uses a shared row counter to step through the list and pass
 * each row to Ciz. Ciz draws one slip inside a given rectangle. The second Onizle overload looks
 * up the header from the first row and forwards to the two-per-page layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Ücret hesap pusulasının standart çıktısı.</summary>
    public static class IkPusulaYazdir
    {
        /// <summary>Pusula çıktı türleri.</summary>
        public static readonly (int Kod, string Ad)[] Turler =
        {
            (0, "Hesap Pusulası (sayfa başına bir)"),
            (1, "İşveren + Çalışan Nüshası (aynı sayfa)"),
            (2, "Puantajlı Hesap Pusulası"),
            (3, "Sayfa başına iki personel"),
        };

        public static void Onizle(IReadOnlyList<IkBordroSatir> liste, IkBordroBaslik b, IkPusulaTur tur)
        {
            // An empty list stops here with a message. This also keeps the first PrintPage call
            // from indexing liste[0] on an empty list.
            if (liste.Count == 0) { Mesaj.Goster(null, "Yazdırılacak bordro satırı yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The month name is upper-cased with the same culture, so Turkish casing rules apply
            // (i becomes İ), and then the year is added after a slash.
            string donem = $"{IkUi.Tr.DateTimeFormat.GetMonthName(b.Ay).ToUpper(IkUi.Tr)} / {b.Yil}";
            // The lookup searches active workplaces only, so the result is null if the workplace
            // is inactive or unknown. Ciz then prints the company title instead and skips the
            // address and SGK lines.
            var isyeri = IkServis.Isyerleri(KayitDurum.Aktif).FirstOrDefault(i => i.Id == b.IsyeriId);
            string unvan = EkstreRapor.FirmaUnvan();
            // Items are fetched once per distinct BordroId rather than once per row. They are
            // tagged with the personnel id from each item tuple and regrouped into a dictionary
            // keyed by (BordroId, PersonelId), so each page can look up its row's items directly.
            var kalemler = liste.GroupBy(x => x.BordroId)
                .SelectMany(g => IkBordroServis.TumKalemler(g.Key).Select(k => (BordroId: g.Key, PersonelId: k.Item1, Kalem: k.Item2)))
                .GroupBy(k => (k.BordroId, k.PersonelId))
                .ToDictionary(g => g.Key, g => g.Select(k => k.Kalem).ToList());
            // Attendance data stays null for every layout except Puantajli, and Ciz skips the
            // attendance strip when it receives null.
            Dictionary<(int, DateTime), IkPuantajHucre>? puantaj = null;
            List<IkPuantajKod>? kodlar = null;
            if (tur == IkPusulaTur.Puantajli)
            {
                puantaj = IkPuantajServis.Yukle(b.Yil, b.Ay, b.IsyeriId).Gun;
                kodlar = IkPuantajServis.Kodlar();
            }
            // Index of the next row to print. The page handler captures it and advances it, so it
            // is the only state carried between pages.
            int sira = 0;
            var pd = new PrintDocument { DocumentName = "Ücret Pusulası " + donem };
            pd.DefaultPageSettings.Margins = new Margins(36, 36, 30, 30);
            // Resetting on BeginPrint matters because the preview dialog renders the document once
            // for display and again when the user prints. Without the reset, the second run would
            // start past the end of the list.
            pd.BeginPrint += (_, _) => sira = 0;
            pd.PrintPage += (_, e) =>
            {
                Graphics g = e.Graphics!;
                var r = e.MarginBounds;
                switch (tur)
                {
                    case IkPusulaTur.Tek:
                    {
                        // One row fills the whole margin area.
                        var x = liste[sira++];
                        Ciz(g, new RectangleF(r.Left, r.Top, r.Width, r.Height), x, Liste(x), donem, unvan, isyeri, "", null, null);
                        break;
                    }
                    case IkPusulaTur.IsverenCalisan:
                    {
                        var x = liste[sira++];
                        // The page is split into two halves of height h, and each copy gets h -
                        // 14. For a margin height of 780, h is 390, each copy is 376 high (below
                        // the 420 narrow threshold in Ciz), and the dashed separator sits at 386,
                        // inside the gap.
                        float h = r.Height / 2f;
                        Ciz(g, new RectangleF(r.Left, r.Top, r.Width, h - 14f), x, Liste(x), donem, unvan, isyeri, "İşveren Nüshası", null, null);
                        using (var ayrac = new Pen(Color.Gray, 0.6f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                            g.DrawLine(ayrac, r.Left, r.Top + h - 4, r.Right, r.Top + h - 4);
                        // The same row is drawn again as the employee copy. The counter was
                        // advanced only once, so one row still means one page.
                        Ciz(g, new RectangleF(r.Left, r.Top + h, r.Width, h - 14f), x, Liste(x), donem, unvan, isyeri, "Çalışan Nüshası", null, null);
                        break;
                    }
                    case IkPusulaTur.Puantajli:
                    {
                        var x = liste[sira++];
                        Ciz(g, new RectangleF(r.Left, r.Top, r.Width, r.Height), x, Liste(x), donem, unvan, isyeri, "", puantaj, kodlar);
                        break;
                    }
                    // This branch handles IkiKisi and any other value. It takes up to two rows,
                    // and the loop stops early when the list runs out, so with an odd count the
                    // last page holds a single slip. The separator is drawn after the first slip
                    // even when no second slip follows.
                    default:
                    {
                        float h = r.Height / 2f;
                        for (int n = 0; n < 2 && sira < liste.Count; n++)
                        {
                            var x = liste[sira++];
                            Ciz(g, new RectangleF(r.Left, r.Top + n * h, r.Width, h - 14f), x, Liste(x), donem, unvan, isyeri, "", null, null);
                            if (n == 0)
                                using (var ayrac = new Pen(Color.Gray, 0.6f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                                    g.DrawLine(ayrac, r.Left, r.Top + h - 4, r.Right, r.Top + h - 4);
                        }
                        break;
                    }
                }
                // Pages continue while rows remain. For example, five rows in the two-per-page
                // layout give pages of 2, 2 and 1.
                e.HasMorePages = sira < liste.Count;
            };
            // A row with no items gets an empty list, so its slip shows only the totals taken from
            // the row's own fields.
            List<IkBordroKalem> Liste(IkBordroSatir x) => kalemler.TryGetValue((x.BordroId, x.PersonelId), out var k) ? k : [];
            // ShowDialog blocks until the preview is closed, and the using declaration disposes
            // the dialog afterwards.
            using var onizleme = new PrintPreviewDialog { Document = pd, Width = 1000, Height = 900, StartPosition = FormStartPosition.CenterParent };
            onizleme.ShowDialog();
        }

        /// <summary>Eski çağrı noktaları için: sayfa başına iki personel.</summary>
        public static void Onizle(IReadOnlyList<IkBordroSatir> liste, string donem, string isyeri)
        {
            // The header comes from the first row's BordroId only. Period, workplace and
            // attendance for the whole printout are therefore taken from that payroll.
            var b = liste.Count > 0 ? IkBordroServis.BaslikById(liste[0].BordroId) : null;
            // This message covers both an empty list and a first row whose header cannot be found.
            if (b == null) { Mesaj.Goster(null, "Yazdırılacak bordro satırı yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Onizle(liste, b, IkPusulaTur.IkiKisi);
        }

        /// <summary>Kâğıt yarısı veya sayfanın tamamına tek pusula nüshası çizer. nusha: "İşveren Nüshası" / "Çalışan Nüshası" / "".</summary>
        private static void Ciz(Graphics g, RectangleF r, IkBordroSatir x, List<IkBordroKalem> kalemler, string donem, string unvan, IkIsyeri? isyeri, string nusha,
            Dictionary<(int Personel, DateTime Tarih), IkPuantajHucre>? puantaj, List<IkPuantajKod>? kodlar)
        {
            // Rectangles shorter than 420 use smaller fonts and a shorter row height so that a
            // half-page copy fits. A full-page slip uses the larger sizes.
            bool dar = r.Height < 420f;
            float boyut = dar ? 7f : 8f, sh = dar ? 12f : 13.5f;
            using var f = new Font("Segoe UI", boyut);
            using var fb = new Font("Segoe UI", boyut, FontStyle.Bold);
            using var fBaslik = new Font("Segoe UI", dar ? 11f : 13f, FontStyle.Bold);
            using var sinir = new Pen(Color.Gray, 0.5f);
            using var sag = new StringFormat { Alignment = StringAlignment.Far };
            using var ortal = new StringFormat { Alignment = StringAlignment.Center };
            using var kes = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // y is the running vertical cursor for the header and the personal-info block.
            float y = r.Top;
            // The workplace name, or the company title when there is none, goes on the left. The
            // caption goes on the right, with the period and optional copy label beneath it.
            g.DrawString(isyeri?.Adi ?? unvan, fBaslik, Brushes.Black, r.Left, y);
            g.DrawString("Ücret Hesap Pusulası", fBaslik, Brushes.Black, new RectangleF(r.Left, y, r.Width, 18), sag);
            g.DrawString(donem + (nusha.Length > 0 ? " - " + nusha : ""), f, Brushes.DimGray, new RectangleF(r.Left, y + 18, r.Width, 12), sag);
            y += dar ? 30 : 36;
            g.DrawLine(sinir, r.Left, y, r.Right, y);
            y += 4;

            // orta2 marks the start of the right half. Left-side helpers draw from r.Left,
            // right-side helpers from orta2, and each half is w2 wide.
            float orta2 = r.Left + r.Width / 2f, w2 = r.Width / 2f;

            // CiftSatir and BasSatir draw a grey label and a bold right-aligned value in the left
            // or right half at the current y without advancing it. The caller pairs one of each
            // and then adds sh to move to the next row.
            void CiftSatir(string ad, string deger)
            {
                g.DrawString(ad, f, Brushes.DimGray, r.Left + 2, y);
                g.DrawString(deger, fb, Brushes.Black, new RectangleF(r.Left, y, w2 - 10, sh), sag);
            }
            void BasSatir(string ad, string deger)
            {
                g.DrawString(ad, f, Brushes.DimGray, orta2 + 2, y);
                g.DrawString(deger, fb, Brushes.Black, new RectangleF(orta2, y, w2 - 10, sh), sag);
            }
            // Missing dates become empty strings, and the exit date with its dash is shown only
            // when it exists.
            string giris = x.IseGiris?.ToString("dd.MM.yyyy") ?? "";
            string cikis = x.Cikis?.ToString("dd.MM.yyyy") ?? "";
            CiftSatir("Sicil No", x.SicilNo);
            BasSatir("Giriş - Ayrılış", giris + (cikis.Length > 0 ? " - " + cikis : ""));
            y += sh;
            CiftSatir("Adı Soyadı", x.AdSoyad);
            BasSatir("Departman / Görevi", x.Departman + (x.Pozisyon.Length > 0 ? " / " + x.Pozisyon : ""));
            y += sh;
            CiftSatir("TC Kimlik No", x.Tckn);
            BasSatir("Ücret / Tip", $"{x["UCRET"]:N2} / {IkSabit.Ad(IkSabit.UcretTipleri, x.UcretTipi)} {IkSabit.Ad(IkSabit.BrutNet, x.UcretBrutNet)}");
            y += sh;
            // The missing-day count and its code are appended only when EKSIKGUN is greater than
            // zero.
            CiftSatir("SGK Gün / Eksik Gün",
                $"{x["SGKGUN"]:0.##}" + (x["EKSIKGUN"] > 0 ? $" / {x["EKSIKGUN"]:0.##} ({x.EksikGunKodu})" : ""));
            BasSatir("Meslek Kodu / Belge", $"{x.MeslekKodu} / {x.SigortaTuru}" + (x.KanunKodu.Length > 0 ? " / " + x.KanunKodu : ""));
            y += sh + 6;

            // The earnings column (y1) and the deductions column (y2) keep separate cursors so
            // each can grow to its own length. They are merged later by taking the larger one.
            float y1 = y, y2 = y;
            void SolBaslik(string ad)
            {
                g.FillRectangle(Brushes.Gainsboro, r.Left, y1, w2 - 6, sh);
                g.DrawString(ad, fb, Brushes.Black, r.Left + 2, y1 + 1);
                y1 += sh + 1;
            }
            void SagBaslik(string ad)
            {
                g.FillRectangle(Brushes.Gainsboro, orta2, y2, w2 - 6, sh);
                g.DrawString(ad, fb, Brushes.Black, orta2 + 2, y2 + 1);
                y2 += sh + 1;
            }
            // The four left columns take 50%, 12%, 12% and 26% of w2, with 8 removed from the
            // amount column as right padding. For w2 = 380, the name is 190 wide, days start at
            // 190, hours at 235.6, and the amount starts at 281.2 with a width of 90.8.
            void DortKol(string ad, string m1, string m2, decimal tutar, bool kalin = false)
            {
                var fo = kalin ? fb : f;
                g.DrawString(ad, fo, Brushes.Black, new RectangleF(r.Left + 2, y1, w2 * 0.5f, sh), kes);
                g.DrawString(m1, fo, Brushes.Black, new RectangleF(r.Left + w2 * 0.5f, y1, w2 * 0.12f, sh), sag);
                g.DrawString(m2, fo, Brushes.Black, new RectangleF(r.Left + w2 * 0.62f, y1, w2 * 0.12f, sh), sag);
                g.DrawString(tutar.ToString("N2", IkUi.Tr), fo, Brushes.Black, new RectangleF(r.Left + w2 * 0.74f, y1, w2 * 0.26f - 8, sh), sag);
                y1 += sh;
            }
            // The right columns are a name (50%), a base (24%) drawn only when non-zero, and an
            // amount (26% - 8). Passing 0 as the base therefore leaves that cell blank.
            void ÜçKol(string ad, decimal matrah, decimal tutar, bool kalin = false)
            {
                var fo = kalin ? fb : f;
                g.DrawString(ad, fo, Brushes.Black, new RectangleF(orta2 + 2, y2, w2 * 0.5f, sh), kes);
                if (matrah != 0)
                    g.DrawString(matrah.ToString("N2", IkUi.Tr), fo, Brushes.Black, new RectangleF(orta2 + w2 * 0.5f, y2, w2 * 0.24f, sh), sag);
                g.DrawString(tutar.ToString("N2", IkUi.Tr), fo, Brushes.Black, new RectangleF(orta2 + w2 * 0.74f, y2, w2 * 0.26f - 8, sh), sag);
                y2 += sh;
            }

            SolBaslik("KAZANÇLAR");
            g.DrawString("Açıklama", f, Brushes.DimGray, r.Left + 2, y1);
            g.DrawString("Gün", f, Brushes.DimGray, new RectangleF(r.Left + w2 * 0.5f, y1, w2 * 0.12f, sh), sag);
            g.DrawString("Saat", f, Brushes.DimGray, new RectangleF(r.Left + w2 * 0.62f, y1, w2 * 0.12f, sh), sag);
            g.DrawString("Tutar", f, Brushes.DimGray, new RectangleF(r.Left + w2 * 0.74f, y1, w2 * 0.26f - 8, sh), sag);
            y1 += sh;
            // Type 1 quantities go in the Gün column and type 2 quantities in the Saat column.
            var mesaiKalemleri = kalemler.Where(k => k.Tip == 1).ToList();
            var fazlaSaatKalemleri = kalemler.Where(k => k.Tip == 2).ToList();
            foreach (var k in mesaiKalemleri)
                DortKol(k.Adi, k.Miktar.ToString("0.##", IkUi.Tr), "", k.Tutar);
            foreach (var k in fazlaSaatKalemleri)
                DortKol(k.Adi, "", k.Miktar.ToString("0.##", IkUi.Tr), k.Tutar);
            // The bold total amount comes from the row fields TEMELUCRET + MESAITUTAR, not from
            // summing the listed items. Only the day and hour totals are summed from the items.
            DortKol("Toplam Mesai Kazancı", mesaiKalemleri.Sum(k => k.Miktar).ToString("0.##", IkUi.Tr),
                fazlaSaatKalemleri.Sum(k => k.Miktar).ToString("0.##", IkUi.Tr), x["TEMELUCRET"] + x["MESAITUTAR"], true);
            // Types 3 and 4 are listed under extra earnings, and the section appears only when at
            // least one such item exists.
            var ekKazanc = kalemler.Where(k => k.Tip is 3 or 4).ToList();
            if (ekKazanc.Count > 0)
            {
                y1 += 3;
                SolBaslik("EK KAZANÇLAR");
                foreach (var k in ekKazanc)
                    DortKol(k.Adi, "", "", k.Tutar);
                DortKol("Toplam Ek Kazanç", "", "", ekKazanc.Sum(k => k.Tutar), true);
            }

            SagBaslik("KESİNTİLER");
            g.DrawString("Açıklama", f, Brushes.DimGray, orta2 + 2, y2);
            g.DrawString("Matrah", f, Brushes.DimGray, new RectangleF(orta2 + w2 * 0.5f, y2, w2 * 0.24f, sh), sag);
            g.DrawString("Tutar", f, Brushes.DimGray, new RectangleF(orta2 + w2 * 0.74f, y2, w2 * 0.26f - 8, sh), sag);
            y2 += sh;
            // Parameters are read for the slip's month. A zero year falls back to the current year
            // and a zero month to January. A null result is replaced by a default object, so the
            // rate labels can still be formatted.
            var p = IkTanimServis.Parametre(new DateTime(x.Yil > 0 ? x.Yil : DateTime.Today.Year, x.Ay > 0 ? x.Ay : 1, 1)) ?? new IkBordroParametre();
            ÜçKol($"SGK (%{p["SGKISCI"]:0.##})", x["SGKMATRAH"], x["SGKISCI"]);
            ÜçKol($"İşsizlik Sigortası (%{p["ISSIZLIKISCI"]:0.##})", x["SGKMATRAH"], x["ISSIZLIKISCI"]);
            ÜçKol("Gelir Vergisi", x["GVMATRAH"], x["GVHESAPLANAN"]);
            // Exemptions and the incentive discount are shown as negative amounts against the
            // calculated taxes.
            ÜçKol("Gelir Vergisi İstisnası", 0, -x["GVISTISNA"]);
            if (x["GVINDIRIM"] != 0) ÜçKol("GV Teşvik İndirimi", 0, -x["GVINDIRIM"]);
            ÜçKol("Damga Vergisi", x["DVMATRAH"], x["DVHESAPLANAN"]);
            ÜçKol("Damga Vergisi İstisnası", 0, -x["DVISTISNA"]);
            // Every item whose type IkKalemTip.Brut does not treat as gross is listed as a
            // deduction without a base.
            foreach (var k in kalemler.Where(k => !IkKalemTip.Brut(k.Tip)))
                ÜçKol(k.Adi, 0, k.Tutar);
            // The total uses the net taxes GV and DV plus KESINTITOPLAM, not the sum of the
            // displayed lines above it.
            decimal toplamKesinti = x["SGKISCI"] + x["ISSIZLIKISCI"] + x["GV"] + x["DV"] + x["KESINTITOPLAM"];
            ÜçKol("Toplam Kesinti", 0, toplamKesinti, true);
            y2 += 3;
            g.DrawString("Diğer Bilgiler", fb, Brushes.Black, orta2 + 2, y2);
            y2 += sh;
            ÜçKol("Engelli İndirimi Tutarı", 0, x["ENGELLIINDIRIM"]);
            ÜçKol("Kümülatif GV Matrahı", 0, x["KUMGVMATRAH"]);
            // Shown for information only: the employer's SGK and unemployment shares minus the
            // incentive.
            ÜçKol("SGK İşveren Payı (bilgi)", 0, x["SGKISVEREN"] + x["ISSIZLIKISVEREN"] - x["TESVIK"]);

            // The summary starts below whichever column ended lower.
            y = Math.Max(y1, y2) + 6;
            var ozet = new (string Ad, decimal Deger)[]
            {
                ("Brüt Maaş", x["BRUTUCRET"]), ("Toplam Kazanç", x["TOPLAMBRUT"]),
                ("Yasal Kesintiler", x["SGKISCI"] + x["ISSIZLIKISCI"] + x["GV"] + x["DV"]),
                ("Net Kazanç", x["NET"]), ("Avans / Diğer Kes.", x["KESINTITOPLAM"]), ("Net Ödeme", x["ELEGECEN"]),
            };
            // Six boxes share the width minus 10, and each is drawn 4 narrower to leave gaps. For
            // a width of 700, each slot is 115 and each box 111. The last box (Net Ödeme) gets a
            // heavier black border and a TL suffix.
            float palet = (r.Width - 10f) / ozet.Length;
            for (int i = 0; i < ozet.Length; i++)
            {
                var kutu = new RectangleF(r.Left + i * palet, y, palet - 4, sh * 2.2f);
                using var kp = new Pen(i == ozet.Length - 1 ? Color.Black : Color.Gray, i == ozet.Length - 1 ? 1.2f : 0.5f);
                g.DrawRectangle(kp, kutu.X, kutu.Y, kutu.Width, kutu.Height);
                g.DrawString(ozet[i].Ad, f, Brushes.DimGray, new RectangleF(kutu.X, kutu.Y + 2, kutu.Width, sh), ortal);
                g.DrawString(ozet[i].Deger.ToString("N2", IkUi.Tr) + (i == ozet.Length - 1 ? " TL" : ""), fb, Brushes.Black, new RectangleF(kutu.X, kutu.Y + sh + 1, kutu.Width, sh), ortal);
            }
            y += sh * 2.2f + 6;
            // The release statement embeds the period and the amount paid (ELEGECEN).
            string aciklama = donem + " ayına ait yukarıdaki müfredatı yazılı olan istihkakım yekûnundan kesintiler çıktıktan sonra geriye kalan " +
                x["ELEGECEN"].ToString("N2") + " TL'yi nakten / hesaben ve " +
                "tamamen tahsil ettiğimi, hafta tatillerimi ay içerisinde kullandığımı, hiçbir alacağım kalmadığını bildirir, " +
                "işverenimi mezkûr aydan dolayı ibra eder, işbu hesap pusulasının bir nüshasının tarafımdan teslim alındığını kabul ve beyan ederim.";
            // The statement gets a fixed three-row area. DrawString clips text that overflows this
            // rectangle, so nothing beyond three rows is printed.
            var aciklamaAlan = new RectangleF(r.Left, y, r.Width, sh * 3);
            g.DrawString(aciklama, f, Brushes.Black, aciklamaAlan);
            y += sh * 3 + 2;
            g.DrawString(unvan, fb, Brushes.Black, r.Left, y);
            g.DrawString(x.AdSoyad, fb, Brushes.Black, new RectangleF(r.Right - 200, y, 200, sh), ortal);
            y += sh;
            if (isyeri != null)
            {
                // The address joins only the non-empty parts with spaces, which relies on Adres,
                // Ilce and Il being non-null strings.
                g.DrawString(string.Join(" ", new[] { isyeri.Adres, isyeri.Ilce, isyeri.Il }.Where(s => s.Length > 0)), f, Brushes.Black, r.Left, y);
                y += sh;
                g.DrawString("SGK SİCİL NO: " + isyeri.SgkSicilNo, f, Brushes.Black, r.Left, y);
            }
            // The signature line and the İmza label sit under the employee's name at the right.
            // Their height depends on whether the two workplace lines were drawn.
            g.DrawLine(sinir, r.Right - 200, y + sh - 2, r.Right, y + sh - 2);
            g.DrawString("İmza", f, Brushes.DimGray, new RectangleF(r.Right - 200, y + sh, 200, sh), ortal);
            y += sh * 2 + 4;

            // The strip is drawn only when attendance data was passed and more than seven rows of
            // space remain below the cursor. Otherwise it is left out without any notice.
            if (puantaj != null && kodlar != null && y + sh * 7 < r.Bottom) // puantaj şeridi
            {
                g.DrawString("PUANTAJ BİLGİLERİ", fb, Brushes.Black, r.Left, y);
                g.DrawString(donem, fb, Brushes.Black, new RectangleF(r.Left, y, r.Width, sh), sag);
                y += sh + 2;
                // The day count uses the same zero fallbacks for year and month as the parameter
                // lookup.
                int gunSay = DateTime.DaysInMonth(x.Yil > 0 ? x.Yil : DateTime.Today.Year, x.Ay > 0 ? x.Ay : 1);
                // Each day gets an equal share of the width, for example 720 / 30 = 24 per cell.
                float hucre = r.Width / gunSay;
                for (int g2 = 1; g2 <= gunSay; g2++)
                {
                    var gun = new RectangleF(r.Left + (g2 - 1) * hucre, y, hucre, sh);
                    g.FillRectangle(Brushes.Gainsboro, gun);
                    g.DrawRectangle(sinir, gun.X, gun.Y, gun.Width, gun.Height);
                    g.DrawString(g2.ToString(), fb, Brushes.Black, gun, ortal);
                    var alt = new RectangleF(gun.X, y + sh, hucre, sh);
                    g.DrawRectangle(sinir, alt.X, alt.Y, alt.Width, alt.Height);
                    // The cell shows the short code matching the attendance entry, or the raw code
                    // when it is not in the code list, or "-" when that day has no entry.
                    string cap = puantaj.TryGetValue((x.PersonelId, new DateTime(x.Yil, x.Ay, g2)), out var h)
                        ? kodlar.FirstOrDefault(k => k.Kod == h.Kod)?.Kisa ?? h.Kod : "-";
                    g.DrawString(cap, f, Brushes.Black, alt, ortal);
                }
                y += sh * 2 + 4;
                g.DrawString("Kod / Açıklama", fb, Brushes.Black, r.Left, y);
                y += sh;
                // The legend fills three columns row by row: entry s goes to column s % 3 and row
                // s / 3.
                var satirlar = kodlar.Select(k => k.Kisa + " = " + k.Ad).ToList();
                int kolonSay = 3;
                float kolonGenislik = r.Width / kolonSay;
                for (int s = 0; s < satirlar.Count; s++)
                    g.DrawString(satirlar[s], f, Brushes.Black, new RectangleF(r.Left + s % kolonSay * kolonGenislik, y + s / kolonSay * sh, kolonGenislik, sh), kes);
                // The cursor advances by the rounded-up number of legend rows. For example, 7
                // codes give (7 + 2) / 3 = 3 rows.
                y += (satirlar.Count + kolonSay - 1) / kolonSay * sh + 4;
                // The declaration leaves 210 units free on the right for the employee's name drawn
                // beside it.
                g.DrawString("Yukarıda yazılı olan puantajın dağılımının doğru olduğunu kabul ettiğimi ve haftalık izinlerimin tamamını kullandığımı kabul ve beyan ederim.", f, Brushes.Black, new RectangleF(r.Left, y, r.Width - 210, sh * 2));
                g.DrawString(x.AdSoyad, fb, Brushes.Black, new RectangleF(r.Right - 200, y, 200, sh), ortal);
            }
        }
    }
}
