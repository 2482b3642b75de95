/*
 * Builds the printable monthly payroll summary from an IkIcmal. Kur fills a BaskiBelge section by
 * section: employer details, headcount movement by gender, overtime earnings, extra earnings,
 * deductions and taxes, SGK premiums by payroll type, totals by law, optional other deductions and
 * a closing key–value summary. Onizle shows the result in a preview, and Belge returns a
 * PrintDocument for direct printing. Each call builds a new document. Amounts are formatted with
 * ddk (two decimals) and days and hours with ddl (no decimals).
 */
using System;
using ElmeMex.Masaustu.IK;
using System.Linq;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Sekmedeki İcmal sayfası ile birebir aynı içeriğin yazdırılabilir çıktısı — önizleme penceresi
    /// ya da doğrudan yazıcı.</summary>
    public static class IkIcmalYazdir
    {
        public static void Onizle(IkIcmal x) => Kur(x).Onizle(1000, 900);
        public static System.Drawing.Printing.PrintDocument Belge(IkIcmal x) => Kur(x).Belge();

        private static BaskiBelge Kur(IkIcmal x)
        {
            // The period label is the IkUi.Tr month name followed by the year. GetMonthName throws
            // for a month outside 1–13.
            string donem = IkUi.Tr.DateTimeFormat.GetMonthName(x.Ay) + " " + x.Yil;
            var d = new BaskiBelge("Aylık Bordro İcmali", x.IsyeriAdi + "  ·  " + x.DepartmanAdi, donem);
            // The SGK, hazard class and tax office line is printed only when Isyeri is set.
            if (x.Isyeri != null)
                d.Metin("SGK sicil no: " + x.Isyeri.SgkSicilNo + "     Tehlike sınıfı: " + x.Isyeri.TehlikeSinifi
                        + "     Vergi dairesi / no: " + x.Isyeri.VergiDairesi + " " + x.Isyeri.VergiNo).Bosluk(2);

            // Row 0 of Analiz is labelled Bay and row 1 Bayan.
            var cins = new[] { "Bay", "Bayan" };

            d.Bolum("Personel Analizi");
            // Analiz[row, col] holds counts: the two gender rows by the five movement columns. The
            // footer adds both rows per column, so [0,1]=3 and [1,1]=2 print 5 new starters.
            d.Tablo(new[] { new BaskiKolon("", 22), new BaskiKolon("Önceki Aydan Devir", 15, true),
                new BaskiKolon("İşe Başlayan", 15, true), new BaskiKolon("Ay İçinde Çalışan", 16, true),
                new BaskiKolon("İşten Ayrılan", 15, true), new BaskiKolon("Sonraki Aya Devir", 17, true) },
                Enumerable.Range(0, 2).Select(c => new[] { cins[c], x.Analiz[c, 0].ToString(), x.Analiz[c, 1].ToString(),
                    x.Analiz[c, 2].ToString(), x.Analiz[c, 3].ToString(), x.Analiz[c, 4].ToString() }),
                new[] { "Toplam" }.Concat(Enumerable.Range(0, 5).Select(i => (x.Analiz[0, i] + x.Analiz[1, i]).ToString())).ToArray(), 8f);
            d.Bosluk(4);

            d.Bolum("Mesai Kazançları");
            d.Tablo(new[] { new BaskiKolon("Kazanç Türü", 46), new BaskiKolon("Gün", 14, true),
                new BaskiKolon("Saat", 14, true), new BaskiKolon("Kazanç", 26, true) },
                x.Mesailer.Select(m => new[] { m.Ad, m.Gun == 0 ? "" : ddl(m.Gun), m.Saat == 0 ? "" : ddl(m.Saat), ddk(m.Tutar) }),
                new[] { "Toplam", ddl(x.Mesailer.Sum(m => m.Gun)), ddl(x.Mesailer.Sum(m => m.Saat)), ddk(x.Mesailer.Sum(m => m.Tutar)) }, 8f);
            d.Bosluk(4);

            d.Bolum("Ek Kazançlar");
            d.Tablo(new[] { new BaskiKolon("Ek Kazanç", 60), new BaskiKolon("Kişi", 14, true), new BaskiKolon("Tutar", 26, true) },
                x.Ekler.Select(e => new[] { e.Ad, e.Kisi.ToString(), ddk(e.Tutar) }),
                new[] { "Toplam", x.Ekler.Count == 0 ? "" : x.Ekler.Sum(e => e.Kisi).ToString(), ddk(x.Ekler.Sum(e => e.Tutar)) }, 8f);
            d.Bosluk(4);

            d.Bolum("Kesintiler ve Vergiler");
            d.Tablo(new[] { new BaskiKolon("", 20), new BaskiKolon("SGK", 13, true), new BaskiKolon("İşsizlik", 13, true),
                new BaskiKolon("Damga Vergisi", 13, true), new BaskiKolon("GV Hesaplanan", 14, true), new BaskiKolon("GV İstisna", 13, true), new BaskiKolon("GV Beyan", 14, true) },
                new[] { new[] { "Matrah", ddk(x.T("SGKMATRAH")), ddk(x.T("SGKMATRAH")), ddk(x.T("DVMATRAH")), ddk(x.T("GVMATRAH")), "", ddk(x.T("GVMATRAH")) },
                        new[] { "İşçi Kesintisi", ddk(x.T("SGKISCI")), ddk(x.T("ISSIZLIKISCI")), ddk(x.T("DV")), ddk(x.T("GVHESAPLANAN")), ddk(x.T("GVISTISNA")), ddk(x.T("GV")) },
                        new[] { "İşveren Kesintisi", ddk(x.T("SGKISVEREN")), ddk(x.T("ISSIZLIKISVEREN")), "", "", "", "" } },
                new[] { "Toplam Kesinti", ddk(x.T("SGKISCI") + x.T("SGKISVEREN")), ddk(x.T("ISSIZLIKISCI") + x.T("ISSIZLIKISVEREN")), ddk(x.T("DV")), ddk(x.T("GVHESAPLANAN")), ddk(x.T("GVISTISNA")), ddk(x.T("GV")) }, 8f);
            d.Bosluk(4);

            d.Bolum("Bordro Tipine Göre SGK Prim Analizi");
            d.Tablo(new[] { new BaskiKolon("Bordro Tipi", 22), new BaskiKolon("Kişi", 9, true), new BaskiKolon("SGK Gün", 11, true),
                new BaskiKolon("SGK Matrah", 16, true), new BaskiKolon("İşçi Payı", 14, true), new BaskiKolon("İşveren Payı", 14, true), new BaskiKolon("Teşvik", 14, true) },
                x.Tipler.Select(t => new[] { t.Tip, t.Sayi.ToString(), ddl(t.Gun), ddk(t.Matrah), ddk(t.Is), ddk(t.Veren), ddk(t.Tesvik) }),
                new[] { "Toplam", x.Tipler.Sum(t => t.Sayi).ToString(), ddl(x.Tipler.Sum(t => t.Gun)), ddk(x.Tipler.Sum(t => t.Matrah)),
                    ddk(x.Tipler.Sum(t => t.Is)), ddk(x.Tipler.Sum(t => t.Veren)), ddk(x.Tipler.Sum(t => t.Tesvik)) }, 8f);
            d.Bosluk(4);

            d.Bolum("Kanuna Göre Toplamlar");
            d.Tablo(new[] { new BaskiKolon("Kanun", 40), new BaskiKolon("Kişi", 20, true), new BaskiKolon("Teşvik İndirimi", 40, true) },
                x.Kanunlar.Select(k => new[] { k.Kanun == "00000" ? "00000 — teşviksiz" : k.Kanun, k.Sayi.ToString(), ddk(k.Tesvik) }),
                new[] { "Toplam", x.Kanunlar.Sum(k => k.Sayi).ToString(), ddk(x.Kanunlar.Sum(k => k.Tesvik)) }, 8f);
            d.Bosluk(4);

            // The section is printed only when there are other deductions.
            if (x.Kesintiler.Count > 0)
            {
                d.Bolum("Diğer Kesintiler (avans, icra / nafaka, BES, net kesintiler)");
                d.Tablo(new[] { new BaskiKolon("Kesinti Türü", 60), new BaskiKolon("Tutar", 40, true) },
                    x.Kesintiler.Select(k => new[] { k.Ad, ddk(Math.Abs(k.Tutar)) }),
                    new[] { "Toplam", ddk(Math.Abs(x.Kesintiler.Sum(k => k.Tutar))) }, 8f);
                d.Bosluk(4);
            }

            // Worker and employer SGK plus unemployment premiums. This total is printed as the
            // total premium and, after subtracting TESVIK, as the net premium: 10,000 − 1,500 =
            // 8,500.
            decimal sgk = x.T("SGKISCI") + x.T("ISSIZLIKISCI") + x.T("SGKISVEREN") + x.T("ISSIZLIKISVEREN");
            d.Bolum("Genel Özet");
            // The third value is true for gross, net, payable net and employer cost, and false for
            // the other lines. Total deduction adds worker SGK, unemployment, GV, DV and
            // KESINTITOPLAM.
            d.AnahtarDeger(new[]
            {
                ("Toplam Kişi", x.Satirlar.Count.ToString(), false),
                ("Toplam SGK Günü", ddl(x.T("SGKGUN")), false),
                ("Mesai Kazancı (temel ücret + mesai)", ddk(x.T("TEMELUCRET") + x.T("MESAITUTAR")), false),
                ("Ek Kazanç", ddk(x.T("EKODEMETUTAR")), false),
                ("Toplam Kazanç (brüt)", ddk(x.T("TOPLAMBRUT")), true),
                ("Toplam Kesinti (SGK + vergi + ek kesinti)", ddk(x.T("SGKISCI") + x.T("ISSIZLIKISCI") + x.T("GV") + x.T("DV") + x.T("KESINTITOPLAM")), false),
                ("Toplam Net Ücret", ddk(x.T("NET")), true),
                ("Toplam Ek Kesinti", ddk(x.T("KESINTITOPLAM")), false),
                ("Ödenecek Net (ele geçen)", ddk(x.T("ELEGECEN")), true),
                ("Toplam SGK Primi (işçi + işveren)", ddk(sgk), false),
                ("Teşvik İndirimi", ddk(x.T("TESVIK")), false),
                ("Net Prim Tutarı", ddk(sgk - x.T("TESVIK")), false),
                ("Toplam İşveren Maliyeti", ddk(x.T("MALIYET")), true),
            }, 55f);
            return d;
        }

        /// <summary>
        /// Formatting shorthands used by every table above: ddk uses BaskiBelge.N2 and ddl uses
        /// BaskiBelge.N0.
        /// </summary>
        internal static string ddk(decimal d) => BaskiBelge.N2(d);
        internal static string ddl(decimal d) => BaskiBelge.N0(d);
    }
}
