/*
 * Shows spa sales as one grid row per service line for a date range and an open/closed status
 * choice, with a text search on top. The filter bar writes the range into _t1/_t2 and the status
 * into _kapandi through callbacks, and Getir reads those fields on each refresh and passes them to
 * SpaServis.Analiz. It then narrows the result by the search text. SatirDegerleri turns each row
 * into cell values, and OzetMetni totals the listed rows.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Spa Gelir Analizi — tarih filtresi, satır satır izgara.</summary>
    public sealed class SpaGelirRaporForm : BaseListForm<SpaAnalizSatir>
    {
        /// <summary>
        /// Both dates start at the first of the current month through today. On the 17th, AddDays(1
        /// - 17) steps back 16 days to the 1st.
        /// </summary>
        private DateTime _t1 = DateTime.Today.AddDays(1 - DateTime.Today.Day), _t2 = DateTime.Today;
        private bool? _kapandi;
        protected override string EkranBaslik => "Spa Gelir Analizi";
        protected override string AramaIpucu => "Misafir, hizmet, görevli ara…";
        protected override bool DurumSekmeleriVar => false;
        protected override bool BelgeVar => false;

        public SpaGelirRaporForm() { _t2 = DateTime.Today; _t1 = DateTime.Today.AddDays(1 - DateTime.Today.Day); }

        protected override Control? UstFiltreBar()
        {
            var sag = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTema.Panel };
            sag.Controls.Add(SpaUi.DurumCombo(v => _kapandi = v));
            // The setter lambdas are how picked dates reach _t1 and _t2, and Yenile is passed
            // along with them.
            return EmlakUi.TarihBar(_t1, _t2, d => _t1 = d, d => _t2 = d, Yenile, sag);
        }

        protected override void KolonlariKur()
        {
            Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter, varsayilanGizli: false);
            Kol("fis", "Fiş No", 6, DataGridViewContentAlignment.MiddleRight, fmt: "0");
            Kol("oda", "Oda", 5, DataGridViewContentAlignment.MiddleLeft); Kol("misafir", "Misafir", 13, DataGridViewContentAlignment.MiddleLeft);
            Kol("mekan", "Mekan", 9, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
            Kol("paket", "Paket", 10, DataGridViewContentAlignment.MiddleLeft); Kol("hizmet", "Hizmet", 14, DataGridViewContentAlignment.MiddleLeft);
            Kol("gorevli", "Görevli", 11, DataGridViewContentAlignment.MiddleLeft); Kol("satisci", "Satışçı", 11, DataGridViewContentAlignment.MiddleLeft);
            Kol("sure", "Süre", 5, DataGridViewContentAlignment.MiddleRight, fmt: "0"); Kol("fiyat", "Birim Fiyat", 8, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
            Kol("ind", "İnd %", 5, DataGridViewContentAlignment.MiddleRight, fmt: "N2"); Kol("net", "Net", 8, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
            Kol("dvz", "Dvz", 4, DataGridViewContentAlignment.MiddleCenter); Kol("kur", "Kur", 6, DataGridViewContentAlignment.MiddleRight, fmt: "N4", varsayilanGizli: true);
            Kol("nettl", "Net TL", 9, DataGridViewContentAlignment.MiddleRight, fmt: "N2"); Kol("gprim", "Görevli Prim TL", 8, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
            Kol("sprim", "Satışçı Prim TL", 8, DataGridViewContentAlignment.MiddleRight, fmt: "N2"); Kol("durum", "Durum", 6, DataGridViewContentAlignment.MiddleCenter);
        }

        protected override IEnumerable<SpaAnalizSatir> Getir(GridSorgu sorgu)
        {
            var liste = SpaServis.Analiz(_t1, _t2, _kapandi);
            var q = sorgu.Arama.Trim();
            // An empty or whitespace-only search returns the service list untouched. Otherwise a
            // row stays if the trimmed text occurs, ignoring case, in guest, service, staff,
            // seller or room number.
            if (q.Length > 0) return liste.Where(x => x.Misafir.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Hizmet.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Gorevli.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Satisci.Contains(q, StringComparison.OrdinalIgnoreCase) || x.OdaNo.Contains(q, StringComparison.OrdinalIgnoreCase));
            return liste;
        }

        /// <summary>
        /// The 19 values match the 19 columns of KolonlariKur in the same order, so a new column
        /// needs a value at the same position. FisId and Sure are cast to decimal for their
        /// "0"-formatted columns.
        /// </summary>
        protected override object?[] SatirDegerleri(SpaAnalizSatir x) =>
            new object?[] { x.Tarih.ToString("dd.MM.yyyy"), (decimal)x.FisId, x.OdaNo, x.Misafir, x.Mekan, x.Paket, x.Hizmet,
                x.Gorevli, x.Satisci, (decimal)x.Sure, x.BirimFiyat, x.IndOran, x.Net, x.Doviz, x.Kur, x.NetTl, x.GorevliPrimTl, x.SatisciPrimTl, x.Kapandi ? "Kapandı" : "Açık" };
        /// <summary>
        /// Rows and sales differ because one receipt can span several rows: FisIds 10, 10 and 11
        /// give "3 işlem · 2 satış".
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<SpaAnalizSatir> k) => $"{k.Count} işlem · {k.Select(x => x.FisId).Distinct().Count()} satış · net {k.Sum(x => x.NetTl):N2} TL · görevli prim {k.Sum(x => x.GorevliPrimTl):N2} TL · satışçı prim {k.Sum(x => x.SatisciPrimTl):N2} TL";
        protected override string DosyaAdi() => "SpaGelirAnalizi";
    }
}
