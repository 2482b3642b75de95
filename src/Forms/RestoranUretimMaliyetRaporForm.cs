/*
 * Lists production cost rows for a date range, grouped by material with quantity and amount totals
 * per group. The range lives in two pickers created in the constructor and laid out in
 * UstFiltreBar, and Getir sends only those two dates to RestoranUretimServis.MaliyetRaporu.
 * OzetMetni makes a second service call, RestoranRaporServis.Ozet over the same range, so the
 * summary can set period turnover against production cost. Preset buttons set both pickers and
 * then call Yenile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Üretim Maliyet Raporu (Restoran) — gruplu rapor ekranı.
    /// Verisi restoran üretim servisinin maliyet raporundan gelir.
    /// GrupToplamVar ⇒ malzeme grubu altında Miktar ve Tutar toplam satırları.</summary>
    public sealed class RestoranUretimMaliyetRaporForm : BaseGruplamaliRaporForm<UretimMaliyetSatiri>
    {
        /// <summary>
        /// Shared by the filter bar, Getir and OzetMetni, so all three read one range.
        /// </summary>
        private readonly DateTimePicker _t1, _t2;

        public RestoranUretimMaliyetRaporForm()
        {
            DateTime bugun = DateTime.Today;
            _t1 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110,
                Value = new DateTime(bugun.Year, bugun.Month, 1) };
            _t2 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
        }

        protected override string EkranBaslik => "Üretim Maliyet Raporu";
        protected override bool GrupToplamVar => true;
        protected override bool DurumSekmeleriVar => false;
        protected override string AramaIpucu => "Malzeme ara…";

        protected override void KolonlariKur()
        {
            Kol("TARIH", "Tarih", 10);
            Kol("MALZEME", "Malzeme Adı", 26, DataGridViewContentAlignment.MiddleLeft);
            Kol("DEPO", "Depo", 16, DataGridViewContentAlignment.MiddleLeft);
            Kol("BIRIM", "Birim", 8);
            // Quantity shows up to three decimals without trailing zeros, for example 2.5 rather
            // than 2.500, while the money columns use N2.
            Kol("MIKTAR", "Miktar", 9, DataGridViewContentAlignment.MiddleRight, "0.###");
            Kol("BMALIYET", "Birim Maliyet", 11, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("TUTAR", "Toplam Maliyet", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        }

        protected override IEnumerable<UretimMaliyetSatiri> Getir(GridSorgu sorgu)
            => RestoranUretimServis.MaliyetRaporu(_t1.Value, _t2.Value);

        /// <summary>
        /// Values follow the column order of KolonlariKur; the plain material name is what the
        /// default MALZEME grouping groups on.
        /// </summary>
        protected override object?[] SatirDegerleri(UretimMaliyetSatiri k) =>
            new object?[] { k.Tarih.ToString("dd.MM.yyyy"), k.MalzemeAdi, k.DepoAdi, k.Birim, k.Miktar, k.BirimMaliyet, k.Tutar };

        protected override string OzetMetni(IReadOnlyList<UretimMaliyetSatiri> k)
        {
            // Total cost is the sum of Tutar over every row passed in.
            decimal toplam = k.Sum(x => x.Tutar);
            // Dönem satışı restoran rapor özetinden okunur.
            decimal satis = 0;
            // Any exception from the summary call is caught and leaves turnover at 0, so the
            // summary still shows, and Kâr then equals minus the production cost.
            try { satis = RestoranRaporServis.Ozet(_t1.Value, _t2.Value).Ozet.ToplamCiro; } catch { }
            // Example: turnover 3,000 and cost 1,200 give a profit of 1,800.
            decimal kar = satis - toplam;
            return $"{k.Count} satır   ·   Üretim Maliyeti {toplam.ToString("N2", Tr)}   ·   " +
                   $"Dönem Satışı {satis.ToString("N2", Tr)}   ·   Kâr {kar.ToString("N2", Tr)}";
        }

        /// <summary>Varsayılan gruplama: malzeme bazında.</summary>
        protected override void VarsayilanGruplama()
        {
            // Adds the MALZEME grouping only when none exists, keeping any grouping already in
            // place.
            if (Izgara.GroupColumnDescriptions.Count == 0)
                Izgara.GroupColumnDescriptions.Add(new GroupColumnDescription { ColumnName = "MALZEME" });
        }

        protected override Control? UstFiltreBar()
        {
            var bar = new Panel { Height = 46, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 6) };
            var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
            akis.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, ForeColor = UiTema.Metin,
                Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
                Margin = new Padding(0, 8, 6, 0) });
            _t1.Margin = new Padding(0, 4, 4, 0);
            akis.Controls.Add(_t1);
            akis.Controls.Add(new Label { Text = "—", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(0, 8, 4, 0) });
            _t2.Margin = new Padding(0, 4, 12, 0);
            akis.Controls.Add(_t2);

            void Buton(string t, System.Drawing.Color a, System.Drawing.Color? alt, Action tik, int w)
            {
                var b = new PosButton { Text = t, Renk = a, RenkAlt = alt, Size = new System.Drawing.Size(w, 30),
                    Margin = new Padding(0, 2, 6, 0),
                    Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
                if (alt == null) b.UstMetin = UiTema.Metin;
                b.Click += (_, _) => tik(); akis.Controls.Add(b);
            }
            Buton("Getir", UiTema.Vurgu, UiTema.VurguKoyu, Yenile, 84);
            Buton("Bu Ay", UiTema.GriButon, null, () => Aralik(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 76);
            Buton("Geçen Ay", UiTema.GriButon, null, () =>
            {
                // First day of last month; AddMonths also rolls the year back when the current
                // month is the first of the year.
                DateTime ilk = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
                // One month on minus a day is the last day of that month whatever its length, for
                // example day 28 for a 28-day month.
                Aralik(ilk, ilk.AddMonths(1).AddDays(-1));
            }, 90);
            // Thirty days counting today, so AddDays(-29) on day 30 gives day 1.
            Buton("Son 30 Gün", UiTema.GriButon, null, () => Aralik(DateTime.Today.AddDays(-29), DateTime.Today), 104);
            bar.Controls.Add(akis);
            return bar;
        }

        /// <summary>
        /// The start is set before the end, then the grid is reloaded with the new range.
        /// </summary>
        private void Aralik(DateTime ilk, DateTime son) { _t1.Value = ilk; _t2.Value = son; Yenile(); }
    }
}
