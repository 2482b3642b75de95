/*
 * Shows commission per staff member and role for a date range and status, taken from
 * SpaServis.PrimRaporu. The filter bar stores the dates in _t1/_t2 and the status in _kapandi
 * through callbacks, and Getir reads them on each refresh. It then keeps rows whose staff name
 * contains the trimmed search text, ignoring case. OzetMetni splits the commission total by role.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms
{
    public sealed class SpaPrimRaporForm : BaseListForm<SpaPrimRaporSatir>
    {
        /// <summary>
        /// Both dates default to the first of the current month through today.
        /// </summary>
        private DateTime _t1 = DateTime.Today.AddDays(1 - DateTime.Today.Day), _t2 = DateTime.Today;
        private bool? _kapandi;
        protected override string EkranBaslik => "Spa Komisyon (Prim) Raporu";
        protected override string AramaIpucu => "Personel ara…";
        protected override bool DurumSekmeleriVar => false; protected override bool BelgeVar => false;
        public SpaPrimRaporForm() { _t2 = DateTime.Today; _t1 = DateTime.Today.AddDays(1 - DateTime.Today.Day); }

        protected override Control? UstFiltreBar()
        {
            var sag = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTema.Panel };
            sag.Controls.Add(SpaUi.DurumCombo(v => _kapandi = v));
            return EmlakUi.TarihBar(_t1, _t2, d => _t1 = d, d => _t2 = d, Yenile, sag);
        }
        protected override void KolonlariKur()
        {
            Kol("rol", "Rol", 8, DataGridViewContentAlignment.MiddleCenter, varsayilanGizli: false);
            Kol("pers", "Personel", 22, DataGridViewContentAlignment.MiddleLeft);
            Kol("adet", "İşlem", 6, DataGridViewContentAlignment.MiddleRight, fmt: "0"); Kol("sure", "Süre (dk)", 7, DataGridViewContentAlignment.MiddleRight, fmt: "0"); Kol("brut", "Toplam TL", 11, DataGridViewContentAlignment.MiddleRight, fmt: "N2"); Kol("ind", "İndirim TL", 9, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
            Kol("net", "Satış Toplam TL", 11, DataGridViewContentAlignment.MiddleRight, fmt: "N2"); Kol("prim", "Prim TL", 10, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        }
        protected override IEnumerable<SpaPrimRaporSatir> Getir(GridSorgu sorgu)
        {
            var liste = SpaServis.PrimRaporu(_t1, _t2, _kapandi);
            var q = sorgu.Arama.Trim();
            // An empty or whitespace-only search leaves the list unfiltered.
            if (q.Length > 0) return liste.Where(x => x.Personel.Contains(q, StringComparison.OrdinalIgnoreCase));
            return liste;
        }
        /// <summary>
        /// The eight values follow the column order of KolonlariKur. Gross, discount and net TL
        /// fill the Toplam, İndirim and Satış Toplam columns.
        /// </summary>
        protected override object?[] SatirDegerleri(SpaPrimRaporSatir x) => new object?[] { x.Rol, x.Personel, (decimal)x.Adet, (decimal)x.Sure, x.BrutTl, x.IndTl, x.NetTl, x.PrimTl };
        protected override bool SatirKalin(SpaPrimRaporSatir x) => x.Rol == "Satışçı";
        /// <summary>
        /// The sales total sums NetTl of "Görevli" rows only, so "Satışçı" rows do not add to it.
        /// Roles are matched as exact strings, and a row with another Rol is left out of all three
        /// figures.
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<SpaPrimRaporSatir> k) =>
            $"Satışçı primi {k.Where(x => x.Rol == "Satışçı").Sum(x => x.PrimTl):N2} TL · görevli primi {k.Where(x => x.Rol == "Görevli").Sum(x => x.PrimTl):N2} TL · satış {k.Where(x => x.Rol == "Görevli").Sum(x => x.NetTl):N2} TL";
        protected override string DosyaAdi() => "SpaPrimRaporu";
    }
}
