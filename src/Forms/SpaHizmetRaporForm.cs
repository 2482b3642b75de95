/*
 * Lists spa services per staff member and role for a date range and status, fetched from
 * SpaServis.HizmetRaporu. The filter bar stores the dates in _t1/_t2 and the status in _kapandi
 * through callbacks, and Getir reads them on each refresh. It then keeps rows whose staff or
 * service name contains the trimmed search text, ignoring case.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms
{
    public sealed class SpaHizmetRaporForm : BaseListForm<SpaHizmetRaporSatir>
    {
        /// <summary>
        /// Both dates default to the first of the current month through today.
        /// </summary>
        private DateTime _t1 = DateTime.Today.AddDays(1 - DateTime.Today.Day), _t2 = DateTime.Today;
        private bool? _kapandi;
        protected override string EkranBaslik => "Spa Hizmet Raporu";
        protected override string AramaIpucu => "Personel, hizmet ara…";
        protected override bool DurumSekmeleriVar => false; protected override bool BelgeVar => false;
        public SpaHizmetRaporForm() { _t2 = DateTime.Today; _t1 = DateTime.Today.AddDays(1 - DateTime.Today.Day); }

        protected override Control? UstFiltreBar()
        {
            var sag = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTema.Panel };
            sag.Controls.Add(SpaUi.DurumCombo(v => _kapandi = v));
            return EmlakUi.TarihBar(_t1, _t2, d => _t1 = d, d => _t2 = d, Yenile, sag);
        }
        protected override void KolonlariKur()
        {
            Kol("rol", "Rol", 8, DataGridViewContentAlignment.MiddleCenter, varsayilanGizli: false);
            Kol("pers", "Personel", 18, DataGridViewContentAlignment.MiddleLeft); Kol("hizmet", "Hizmet", 22, DataGridViewContentAlignment.MiddleLeft);
            Kol("adet", "İşlem", 6, DataGridViewContentAlignment.MiddleRight, fmt: "0"); Kol("sure", "Süre (dk)", 7, DataGridViewContentAlignment.MiddleRight, fmt: "0");
            Kol("net", "Tutar", 9, DataGridViewContentAlignment.MiddleRight, fmt: "N2"); Kol("dvz", "Dvz", 5, DataGridViewContentAlignment.MiddleCenter); Kol("nettl", "Tutar TL", 10, DataGridViewContentAlignment.MiddleRight, fmt: "N2"); Kol("prim", "Prim TL", 9, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        }
        protected override IEnumerable<SpaHizmetRaporSatir> Getir(GridSorgu sorgu)
        {
            var liste = SpaServis.HizmetRaporu(_t1, _t2, _kapandi);
            var q = sorgu.Arama.Trim();
            if (q.Length > 0) return liste.Where(x => x.Personel.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Hizmet.Contains(q, StringComparison.OrdinalIgnoreCase));
            return liste;
        }
        /// <summary>
        /// There are nine values, one per column in the order of KolonlariKur. Adet and Sure become
        /// decimal for their "0"-formatted columns.
        /// </summary>
        protected override object?[] SatirDegerleri(SpaHizmetRaporSatir x) => new object?[] { x.Rol, x.Personel, x.Hizmet, (decimal)x.Adet, (decimal)x.Sure, x.Net, x.Doviz, x.NetTl, x.PrimTl };
        /// <summary>
        /// The role is matched as an exact string, so only rows whose Rol is exactly "Satışçı" are
        /// drawn bold.
        /// </summary>
        protected override bool SatirKalin(SpaHizmetRaporSatir x) => x.Rol == "Satışçı";
        protected override string OzetMetni(IReadOnlyList<SpaHizmetRaporSatir> k)
        {
            // The operation count and the TL totals use only "Görevli" rows, and "Satışçı" rows
            // feed only the seller commission figure. For example, Görevli rows with Adet 2 and 3
            // give "5 işlem". A row with any other Rol appears in none of the totals.
            var g = k.Where(x => x.Rol == "Görevli").ToList();
            return $"{g.Sum(x => x.Adet)} işlem · {g.Sum(x => x.NetTl):N2} TL · görevli prim {g.Sum(x => x.PrimTl):N2} TL · satışçı prim {k.Where(x => x.Rol == "Satışçı").Sum(x => x.PrimTl):N2} TL";
        }
        protected override string DosyaAdi() => "SpaHizmetRaporu";
    }
}
