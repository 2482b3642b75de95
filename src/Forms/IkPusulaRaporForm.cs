/*
 * Lists the payroll rows of the selected period, filtered by search text, and previews payslips
 * from them in the chosen copy type, one preview per payroll. The BaseListForm overrides supply
 * the columns, rows, cell values and summary line. The base print and Excel actions are switched
 * off in favour of two buttons that print either the visible rows or the selected ones. Without
 * wage permission the list stays empty.
 */
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Hesap pusulaları raporu — dönem satırlarından seçili nüsha türünde pusula önizler.</summary>
public sealed class IkPusulaRaporForm : Forms.BaseListForm<IkBordroSatir>
{
    private readonly IkBordroFiltre _f = new();
    private readonly ComboBox _tur = new()
    { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = new Font("Segoe UI", 10f), Margin = new Padding(4, 6, 0, 0) };
    private readonly IkYetki _y = IkYetki.Al();

    protected override string EkranBaslik => "Hesap Pusulası Raporu";
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override bool ExcelVar => false;
    protected override bool YazdirVar => false;     // Kendi iki düğmesi var (Tümünü/Seçilileri)
    protected override string AramaIpucu => "Personel, sicil, departman…";

    protected override Control UstFiltreBar()
    {
        IkUi.Doldur(_tur, IkPusulaYazdir.Turler, 0);
        // Yenile is passed as the change callback, so any filter change reloads the list.
        return _f.Kur(Yenile, SpaUi.BarEtiket("Nüsha:"), _tur,
            _y.UcretGor ? new Label() : IkDonemUi.UcretYok());
    }

    /// <summary>
    /// Column order must match the value order returned by SatirDegerleri.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("isyeri", "İşyeri", 10);
        Kol("dep", "Departman", 10);
        Kol("sicil", "Sicil", 6);
        Kol("ad", "Ad Soyad", 14);
        Kol("poz", "Pozisyon", 9);
        Kol("gun", "SGK Gün", 6, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("brut", "Toplam Brüt", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("net", "Net", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ele", "Net Ödeme", 9, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<IkBordroSatir> Getir(GridSorgu sorgu)
    {
        if (!_y.UcretGor) return Array.Empty<IkBordroSatir>();
        var satirlar = IkBordroServis.DonemSatirlari(_f.YilDeger, _f.AyDeger, _f.IsyeriId, _f.DepartmanId, false);
        // A blank or whitespace-only query returns every row. Name and department match
        // case-insensitively in the current culture; the registry number uses a plain
        // case-sensitive Contains.
        var q = sorgu.Arama.Trim();
        return q.Length == 0
            ? satirlar
            : satirlar.Where(x => x.AdSoyad.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                             || x.SicilNo.Contains(q)
                             || x.Departman.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Amounts come from the row indexer by code, in the same order as the columns from
    /// KolonlariKur.
    /// </summary>
    protected override object?[] SatirDegerleri(IkBordroSatir x)
        => new object?[] { x.IsyeriAdi, x.Departman, x.SicilNo, x.AdSoyad, x.Pozisyon,
            x["SGKGUN"], x["TOPLAMBRUT"], x["NET"], x["ELEGECEN"] };

    /// <summary>
    /// The net payment total is summed over the list the base passes in, not over the selection.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkBordroSatir> k)
        => $"{k.Count} personel  ·  net ödeme {k.Sum(x => x["ELEGECEN"]):N2}   |   Seçili satırlar ya da listenin tamamı yazdırılır";

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar => new (string, Action<PosButton>)[]
    {
        ("Tümünü Yazdır", _ => Yazdir(GorunenKayitlar)),
        ("Seçilileri Yazdır", _ => Yazdir(SeciliKayitlar)),
    };

    private void Yazdir(IReadOnlyList<IkBordroSatir> liste)
    {
        // Permission is checked before the empty-list check, so an unauthorised user never sees
        // the "no rows" message.
        if (!YetkiKontrol(EkranYetkisi.Yazdir, "Yazdırma")) return;
        if (liste.Count == 0) { Bilgi("Yazdırılacak satır yok."); return; }
        // The selected combo id is cast straight to the copy-type enum.
        var tur = (IkPusulaTur)IkUi.Id(_tur);
        // One preview opens per payroll header; a group whose header is not found is skipped
        // without notice.
        foreach (var grp in liste.GroupBy(x => x.BordroId))      // bordro başına pusula
        {
            var b = IkBordroServis.BaslikById(grp.Key);
            if (b != null) IkPusulaYazdir.Onizle(grp.ToList(), b, tur);
        }
    }
}
