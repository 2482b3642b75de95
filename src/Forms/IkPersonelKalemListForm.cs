/*
 * One abstract list serves two screens, and the two sealed subclasses only fix its Donem flag.
 * With Donem true the header bar gets year and month combos, changing either reloads the grid, and
 * rows come from DonemKalemleri for that month; with Donem false rows come from SabitKalemler and
 * the start and end columns show the date range. Add, edit and duplicate all open
 * IkPersonelKalemKartForm with the same flag, and deletion calls DonemSil or SabitSil accordingly.
 * The screen title and log source also follow the flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Personel ek ödeme / kesinti ortak liste ekranı.
    /// <para>
    /// <b>İki ekranı tek sınıf paylaşır</b>:
    /// <list type="bullet">
    /// <item><b>sabit</b> = tarih aralığındaki her ayın bordrosuna girer
    /// (aile/çocuk yardımı, yol, sabit prim, sendika…);</item>
    /// <item><b>dönem</b> = yalnız seçilen ayın bordrosuna girer.</item>
    /// </list>
    /// </para>
    /// </summary>
    public abstract class IkPersonelKalemListForm : BaseListForm<IkPersonelKalem>
    {
        private readonly IkYetki _y = IkYetki.Al();
        /// <summary>
        /// Period combos exist in both modes but are filled and shown only in period mode; Yeni
        /// still reads their values in either mode.
        /// </summary>
        private readonly ComboBox _yil = IkDonemUi.Yil();
        private readonly ComboBox _ay = IkDonemUi.Ay();

        /// <summary>true = dönem ek ödeme/kesintisi; false = sabit ek ödeme/kesinti.</summary>
        protected abstract bool Donem { get; }

        protected override string EkranBaslik => Donem ? "Dönem Ek Ödeme / Kesinti Girişi" : "Sabit Ek Ödeme / Kesintiler";
        protected override bool EkleVar => true;
        protected override bool DuzeltVar => true;
        protected override bool SilVar => true;
        protected override bool CogaltVar => true;
        protected override bool DurumSekmeleriVar => false;
        protected override string AramaIpucu => "Personel, sicil no, kalem…";
        /// <summary>
        /// Each mode logs under its own source name, so entries from the two screens are kept
        /// apart.
        /// </summary>
        protected override string LogKaynak => Donem ? "IK_BORDRO_DONEMKALEM" : "IK_PERSONEL_SABITKALEM";
        protected override int LogKayitId(IkPersonelKalem x) => x.Id;

        protected override Control UstFiltreBar()
        {
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(8, 4, 8, 0),
                BackColor = UiTema.Panel,
                WrapContents = false,
            };
            if (Donem)
            {
                IkDonemUi.Doldur(_yil, _ay);
                bar.Controls.Add(SpaUi.BarEtiket("Dönem:"));
                bar.Controls.Add(_yil);
                bar.Controls.Add(_ay);
                // Handlers are attached after the combos are filled, and they reload only once
                // _hazir is set at the end of this method.
                foreach (var c in new ComboBox[] { _yil, _ay })
                    c.SelectedIndexChanged += (_, _) => { if (_hazir) Yenile(); };
            }
            bar.Controls.Add(_y.UcretGor
                ? (Control)new Label
                {
                    Text = Donem
                        ? "Yalnız seçilen ayın bordrosuna girer (prim, ikramiye, fazla ödeme, sendika…). Onaylı bordronun dönemi değiştirilemez."
                        : "Tarih aralığındaki HER AYIN bordrosuna otomatik girer (aile / çocuk yardımı, yol, sabit prim, sendika…).",
                    AutoSize = true,
                    ForeColor = UiTema.MetinSoluk,
                    Font = new Font("Segoe UI", 9f),
                    Margin = new Padding(14, 11, 0, 0),
                }
                : IkDonemUi.UcretYok());
            _hazir = true;
            return bar;
        }

        /// <summary>
        /// Set by UstFiltreBar after the bar is built; until then combo changes do not call Yenile.
        /// </summary>
        private bool _hazir;

        protected override void KolonlariKur()
        {
            Kol("sicil", "Sicil", 6, DataGridViewContentAlignment.MiddleLeft);
            Kol("ad", "Personel", 15, DataGridViewContentAlignment.MiddleLeft);
            Kol("tur", "Tür", 7, DataGridViewContentAlignment.MiddleLeft);
            Kol("kod", "Kalem Kodu", 7, DataGridViewContentAlignment.MiddleLeft);
            Kol("kalem", "Kalem", 14, DataGridViewContentAlignment.MiddleLeft);
            Kol("tutar", "Değer", 9, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("birim", "Birim", 9, DataGridViewContentAlignment.MiddleLeft);
            Kol("bas", "Başlangıç", 8, DataGridViewContentAlignment.MiddleCenter);
            Kol("bit", "Bitiş", 8, DataGridViewContentAlignment.MiddleCenter);
            Kol("ack", "Açıklama", 15, DataGridViewContentAlignment.MiddleLeft);
        }

        protected override IEnumerable<IkPersonelKalem> Getir(GridSorgu sorgu)
        {
            // Without wage permission the grid stays empty and the summary shows the no-permission
            // text.
            if (!_y.UcretGor) return [];
            IEnumerable<IkPersonelKalem> liste = Donem
                ? IkBordroServis.DonemKalemleri(IkDonemUi.YilDeger(_yil), IkDonemUi.AyDeger(_ay), false)
                : IkBordroServis.SabitKalemler(0, false);
            var q = sorgu.Arama.Trim();
            if (q.Length > 0)
                liste = liste.Where(x => x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                      || x.SicilNo.Contains(q) || x.KalemAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase));
            return liste;
        }

        /// <summary>
        /// The ten values follow the column order; in period mode the start column shows month and
        /// year, such as Ay 3 giving "03." followed by the year, and the end column is left blank.
        /// </summary>
        protected override object?[] SatirDegerleri(IkPersonelKalem x) =>
            [x.SicilNo, x.PersonelAdi, x.TurAdi, x.KalemKodu, x.KalemAdi, x.Tutar, x.DegerAdi,
             Donem ? $"{x.Ay:00}.{x.Yil}" : IkUi.T(x.Baslangic), Donem ? "" : IkUi.T(x.Bitis), x.Aciklama];

        /// <summary>
        /// Only the type column is coloured: "Kesinti" gets the danger colour and any other type
        /// text green.
        /// </summary>
        protected override Color? HucreRengi(string kolonAd, string metin) =>
            kolonAd == "tur" ? (metin == "Kesinti" ? UiTema.Tehlike : Color.FromArgb(0x16, 0xA3, 0x4A)) : null;

        /// <summary>
        /// Personnel are counted by distinct PersonelId, so four items for two people read "4 kalem
        /// · 2 personel".
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<IkPersonelKalem> k) => _y.UcretGor
            ? $"{k.Count} kalem  ·  {k.Select(x => x.PersonelId).Distinct().Count()} personel"
            : "Ücret yetkisi yok";

        /// <summary>
        /// New records take their year and month from the combos, which the period screen uses as
        /// the target payroll month.
        /// </summary>
        private IkPersonelKalem Yeni() => new() { Yil = IkDonemUi.YilDeger(_yil), Ay = IkDonemUi.AyDeger(_ay) };

        protected override void YeniEkle()
        {
            using var f = new IkPersonelKalemKartForm(Yeni(), Donem);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void Duzenle(IkPersonelKalem x)
        {
            using var f = new IkPersonelKalemKartForm(x, Donem);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void Cogalt(IkPersonelKalem x)
        {
            // The copy keeps item reference, amount, description and date range but takes the
            // period from the current combos; PersonelId is not copied.
            var n = Yeni();
            n.EkOdemeId = x.EkOdemeId;
            n.Tutar = x.Tutar;
            n.Aciklama = x.Aciklama;
            n.Baslangic = x.Baslangic;
            n.Bitis = x.Bitis;
            using var f = new IkPersonelKalemKartForm(n, Donem);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void SilKaydi(IkPersonelKalem x)
        {
            // Deletion needs confirmation; a service error is shown and the list is not reloaded.
            if (!Mesaj.Onay(this, $"{x.PersonelAdi} — {x.KalemAdi} {x.Tutar:N2} silinsin mi?")) return;
            try
            {
                // The flag picks the matching delete call for the record's store.
                if (Donem) IkBordroServis.DonemSil(x);
                else IkBordroServis.SabitSil(x);
                Yenile();
            }
            catch (Exception ex)
            {
                Bilgi(ex.Message);
            }
        }
    }

    /// <summary>Sabit ek ödeme / kesinti ekranı.</summary>
    public sealed class IkSabitKalemListForm : IkPersonelKalemListForm
    {
        protected override bool Donem => false;
    }

    /// <summary>Dönem ek ödeme / kesinti girişi ekranı.</summary>
    public sealed class IkDonemKalemListForm : IkPersonelKalemListForm
    {
        protected override bool Donem => true;
    }
}
