/*
 * Shows the spa cash report for a date range, split by payment type and currency, with an optional
 * per-salesperson breakdown that adds premium amounts. The range and the salesperson switch are
 * kept in fields, and changing either one calls Yenile. Getir passes those fields to
 * SpaServis.KasaRaporu and then filters the result in memory by the search text. SatirDegerleri
 * lays each row out in the column order set by KolonlariKur, and OzetMetni builds the totals line
 * from the rows it is given.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;
using Syncfusion.WinForms.DataGrid;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Spa kasa raporu — tarih aralığında ödeme türü × döviz kırılımı, tahsilat özeti;
/// isteğe bağlı satışçı bazında prim dökümü. Salt okunur.
/// </summary>
public sealed class SpaKasaRaporForm : BaseListForm<SpaKasaSatir>
{
    /// <summary>
    /// Start and end of the report range, both today by default; the date bar callbacks write them
    /// and each Getir call reads them.
    /// </summary>
    DateTime _t1 = DateTime.Today, _t2 = DateTime.Today;
    /// <summary>
    /// When true, the service is asked for the salesperson breakdown and the summary line also
    /// shows the premium total.
    /// </summary>
    bool _satisci;

    protected override string EkranBaslik => "Spa Kasa Raporu";
    protected override string AramaIpucu => "Ödeme türü, döviz, satışçı ara…";
    protected override bool DurumSekmeleriVar => false;
    protected override bool BelgeVar => false;

    protected override Control UstFiltreBar()
    {
        var chk = new CheckBox
        {
            Text = "Satışçı bazında (prim ile)", AutoSize = true,
            ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(12, 10, 0, 0)
        };
        // The flag is set before Yenile is called, so the reload reads the new value.
        chk.CheckedChanged += (_, _) => { _satisci = chk.Checked; Yenile(); };
        return EmlakUi.TarihBar(_t1, _t2, v => _t1 = v, v => _t2 = v, Yenile, chk);
    }

    protected override void KolonlariKur()
    {
        Kol("satisci", "Satışçı", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("tur", "Ödeme Türü", 14, DataGridViewContentAlignment.MiddleLeft);
        Kol("dvz", "Döviz", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("tutar", "Tutar", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kur", "Ort. Kur", 8, DataGridViewContentAlignment.MiddleRight, "N4");
        Kol("tl", "TL Tutar", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("oran", "Prim %", 6, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("prim", "Prim", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("primtl", "Prim TL", 9, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<SpaKasaSatir> Getir(GridSorgu sorgu)
    {
        // The search filter runs only after this call, so every reload fetches the whole range
        // from the service.
        var hepsi = SpaServis.KasaRaporu(_t1, _t2, _satisci);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return hepsi;
        // Case-insensitive substring match: a row stays if its payment type, currency or
        // salesperson contains the trimmed search text.
        return hepsi.Where(x => x.OdemeTuru.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.Doviz.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.Satisci.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The value order must match the nine columns declared in KolonlariKur.
    /// </summary>
    protected override object[] SatirDegerleri(SpaKasaSatir x) =>
        [x.Satisci, x.OdemeTuru, x.Doviz, x.Tutar, x.OrtKur, x.Tl, x.PrimOran, x.Prim, x.PrimTl];

    protected override string OzetMetni(IReadOnlyList<SpaKasaSatir> k)
    {
        var tlPerToplam = k.Sum(x => x.Tl);
        // Rows are grouped by payment type alone, so TL amounts from different currencies add up;
        // for example, cash rows of 100 TL and EUR worth 3500 TL give one cash entry of 3600.
        var turler = k.GroupBy(x => x.OdemeTuru).Select(g => $"{g.Key} {g.Sum(x => x.Tl):N2}");
        // The premium total appears only in salesperson mode; otherwise this part is empty.
        var prim = _satisci ? $"  ·  prim {k.Sum(x => x.PrimTl):N2} TL" : "";
        return $"Toplam tahsilat {tlPerToplam:N2} TL  ·  {string.Join("  ·  ", turler)}{prim}";
    }

    protected override string DosyaAdi() => "SpaKasaRaporu";
}
