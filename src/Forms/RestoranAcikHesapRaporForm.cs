/*
 * Shows open-account spending as grid rows grouped by account, for a date range held in two
 * pickers that are built in the constructor and placed in the filter bar by UstFiltreBar. Getir
 * passes the picker values and the search text to RestoranRaporServis.AcikHesapHarcamaRapor.
 * SatirDegerleri flattens each returned row into the columns declared in KolonlariKur, and
 * OzetMetni totals the rows for the summary line. Preset buttons rewrite both pickers and then
 * call Yenile, so a range change and a reload always happen together.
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
    /// <summary>Açık Hesap Harcama Raporu (Restoran) — gruplu rapor ekranı.
    /// Kaynak: RestoranRaporServis.AcikHesapHarcamaRapor.
    /// GrupToplamVar ⇒ cari altında Borç (Harcama) ve Alacak (Tahsilat) toplamları.</summary>
    public sealed class RestoranAcikHesapRaporForm : BaseGruplamaliRaporForm<CariHarcamaSatir>
    {
        /// <summary>
        /// Start and end of the report range, created once so the filter bar and Getir work on the
        /// same two instances.
        /// </summary>
        private readonly DateTimePicker _t1, _t2;

        public RestoranAcikHesapRaporForm()
        {
            // The default range is the current month so far, from day 1 of this month to today.
            DateTime bugun = DateTime.Today;
            _t1 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110,
                Value = new DateTime(bugun.Year, bugun.Month, 1) };
            _t2 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
        }

        protected override string EkranBaslik => "Açık Hesap Harcama Raporu";
        protected override bool GrupToplamVar => true;
        protected override bool DurumSekmeleriVar => false;
        protected override string AramaIpucu => "Cari kodu / ünvan ara…";

        protected override void KolonlariKur()
        {
            Kol("CARI", "Cari", 22, DataGridViewContentAlignment.MiddleLeft);
            Kol("TARIH", "Tarih", 11);
            Kol("BELGE", "Belge", 10);
            Kol("FISTURU", "Fiş Türü", 12, DataGridViewContentAlignment.MiddleLeft);
            Kol("ACIKLAMA", "Açıklama", 20, DataGridViewContentAlignment.MiddleLeft);
            Kol("BORC", "Borç (Harcama)", 12, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("ALACAK", "Alacak (Tahsilat)", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        }

        /// <summary>
        /// Picker values are read when this runs, so the range showing at fetch time is used, and
        /// the search text is passed through unchanged.
        /// </summary>
        protected override IEnumerable<CariHarcamaSatir> Getir(GridSorgu sorgu) =>
            RestoranRaporServis.AcikHesapHarcamaRapor(_t1.Value, _t2.Value, sorgu.Arama);

        /// <summary>
        /// Seven values in the same order as the seven columns from KolonlariKur; the account cell
        /// joins code and title, and that joined text is what the default CARI grouping groups on.
        /// </summary>
        protected override object?[] SatirDegerleri(CariHarcamaSatir k) =>
            new object?[] { k.CariKodu + " — " + k.CariUnvan, k.Tarih.ToString("dd.MM.yyyy"), k.Belge,
                k.FisTuru, k.Aciklama, k.Borc, k.Alacak };

        /// <summary>
        /// Counts distinct account codes rather than titles, so 5 rows over 2 codes reads as 5
        /// hareket and 2 cari; the Borç and Alacak sums are formatted with Tr at two decimals.
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<CariHarcamaSatir> k) =>
            $"{k.Count} hareket   ·   {k.Select(x => x.CariKodu).Distinct().Count()} cari   ·   " +
            $"Toplam Harcama {k.Sum(x => x.Borc).ToString("N2", Tr)}   ·   " +
            $"Toplam Tahsilat {k.Sum(x => x.Alacak).ToString("N2", Tr)}";

        /// <summary>Varsayılan gruplama: cari bazında.</summary>
        protected override void VarsayilanGruplama()
        {
            // Adds the CARI grouping only when the grid has none, so an existing grouping is kept
            // and repeated calls add no duplicate.
            if (Izgara.GroupColumnDescriptions.Count == 0)
                Izgara.GroupColumnDescriptions.Add(new GroupColumnDescription { ColumnName = "CARI" });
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

            // Appends one button to the flow panel after the pickers; buttons without a second
            // colour also get UstMetin set to the theme text colour.
            void Buton(string t, System.Drawing.Color a, System.Drawing.Color? alt, Action tik, int w)
            {
                var b = new PosButton { Text = t, Renk = a, RenkAlt = alt, Size = new System.Drawing.Size(w, 30),
                    Margin = new Padding(0, 2, 6, 0),
                    Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
                if (alt == null) b.UstMetin = UiTema.Metin;
                b.Click += (_, _) => tik(); akis.Controls.Add(b);
            }
            Buton("Getir", UiTema.Vurgu, UiTema.VurguKoyu, Yenile, 84);
            Buton("Bugün", UiTema.GriButon, null, () => Aralik(DateTime.Today, DateTime.Today), 76);
            Buton("Bu Ay", UiTema.GriButon, null, () => Aralik(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 76);
            // AddDays(-29) plus today gives thirty days counting both ends, so on day 30 of a
            // month the range starts on day 1.
            Buton("Son 30 Gün", UiTema.GriButon, null, () => Aralik(DateTime.Today.AddDays(-29), DateTime.Today), 104);
            bar.Controls.Add(akis);
            return bar;
        }

        /// <summary>
        /// Sets the start before the end, then reloads with the new range.
        /// </summary>
        private void Aralik(DateTime ilk, DateTime son) { _t1.Value = ilk; _t2.Value = son; Yenile(); }
    }
}
