/*
 * Lists the payroll rows of one year and month, optionally narrowed to one workplace and one
 * department, with text search, a summary line, a print preview and PDF export. IkBordroFiltre
 * owns the filter combos and calls the list's Yenile when any of them changes; Getir then fetches
 * the rows through DonemSatirlari. The grid has nine descriptive columns followed by one column
 * per IkBordroServis.Alanlar entry, and SatirDegerleri must yield its values in exactly that
 * order. Without wage-view permission, no rows are fetched, the summary says so, and the grouping
 * checkbox is replaced. Printing and PDF use the currently visible rows and the grouping choice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Toplu Bordro Raporu — dönem (yıl/ay) ve işyeri/departman bazında listeler,
/// yazdırır ve PDF'e aktarır. "Gruplu" anahtarı yazdırma ve PDF düzenini etkiler. Liste
/// <see cref="IkBordroServis.DonemSatirlari"/>'ndan gelir; yazdırma ve PDF görünen kayıtlardan beslenir.</summary>
public sealed class IkTopluBordroRaporForm : BaseListForm<IkBordroSatir>
{
    private readonly IkBordroFiltre _f = new();
    /// <summary>
    /// Affects only the print and PDF layout, not the grid.
    /// </summary>
    private readonly CheckBox _gruplu = new() { Text = "Departman gruplu (yazdır / PDF)", AutoSize = true, Checked = true, Margin = new Padding(14, 9, 0, 0) };
    /// <summary>
    /// Permission is read once, when the form is created, and gates the fetch, the summary and the
    /// filter bar.
    /// </summary>
    private readonly IkYetki _y = IkYetki.Al();

    protected override string EkranBaslik => "Toplu Bordro Raporu";
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;
    /// <summary>
    /// Built from the filter's display names, so with nothing selected it reads the period followed
    /// by "Tüm işyerleri" and "Tüm departmanlar".
    /// </summary>
    protected override string RaporDonem => $"{_f.DonemAdi} · {_f.IsyeriAdi} · {_f.DepartmanAdi}";
    protected override string AramaIpucu => "Personel, sicil, departman…";
    protected override bool DuzeltVar => false;

    protected override Control? UstFiltreBar()
    {
        _gruplu.ForeColor = UiTema.Metin;
        _gruplu.Font = new Font("Segoe UI", 9F);
        // Without wage-view permission, the control from IkDonemUi.UcretYok takes the checkbox's
        // place in the bar.
        return _f.Kur(Yenile, _y.UcretGor ? _gruplu : IkDonemUi.UcretYok());
    }

    protected override void KolonlariKur()
    {
        Kol("isyeri", "İşyeri", 10, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("dep", "Departman", 10);
        Kol("tc", "TC Kimlik", 9, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("sicil", "Sicil", 6);
        Kol("ad", "Ad Soyad", 14);
        Kol("poz", "Pozisyon", 9, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("tip", "Ücret Tip", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("kanun", "Kanun", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("ekkod", "Eksik Gün Kodu", 6, DataGridViewContentAlignment.MiddleCenter, varsayilanGizli: true);
        // Adds one numeric column per Alanlar entry. Day counts (SGKGUN, EKSIKGUN) use the format
        // 0.## and money fields use N2; entries whose flag is false start hidden.
        foreach (var (kod, baslik, goster) in IkBordroServis.Alanlar)
            Kol(kod, baslik, 8, DataGridViewContentAlignment.MiddleRight,
                fmt: kod is "SGKGUN" or "EKSIKGUN" ? "0.##" : "N2", varsayilanGizli: !goster);
    }

    protected override IEnumerable<IkBordroSatir> Getir(GridSorgu sorgu)
    {
        // Without wage-view permission nothing is fetched, so the grid, print and PDF have no
        // rows.
        if (!_y.UcretGor) return Array.Empty<IkBordroSatir>();
        var liste = IkBordroServis.DonemSatirlari(_f.YilDeger, _f.AyDeger, _f.IsyeriId, _f.DepartmanId, yalnizOnayli: false);
        var q = sorgu.Arama.Trim();
        // An empty or all-space search returns every row. Name and department match
        // case-insensitively in the current culture, while the sicil number uses plain ordinal
        // matching.
        return q.Length == 0 ? liste : liste.Where(x => x.AdSoyad.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || x.SicilNo.Contains(q) || x.Departman.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    protected override object?[] SatirDegerleri(IkBordroSatir x)
    {
        // Must stay in the same order as KolonlariKur: these nine values, then the Alanlar values,
        // so each value lands in its own column.
        var d = new List<object?> { x.IsyeriAdi, x.Departman, x.Tckn, x.SicilNo, x.AdSoyad, x.Pozisyon,
            IkSabit.Ad(IkSabit.BrutNet, x.UcretBrutNet), x.KanunKodu, x.EksikGunKodu };
        foreach (var (kod, _, _) in IkBordroServis.Alanlar) d.Add(x[kod]);
        return d.ToArray();
    }

    /// <summary>
    /// Sums over the rows it is given; for example, two rows with SGKGUN 30 and 15.5 show "SGK gün
    /// 45.5".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkBordroSatir> k) => _y.UcretGor
        ? $"{k.Count} personel  ·  SGK gün {k.Sum(x => x["SGKGUN"]):0.##}  ·  brüt {k.Sum(x => x["TOPLAMBRUT"]):N2}  ·  net {k.Sum(x => x["NET"]):N2}  ·  ele geçen {k.Sum(x => x["ELEGECEN"]):N2}  ·  maliyet {k.Sum(x => x["MALIYET"]):N2}"
        : "Ücret yetkisi yok";

    /// <summary>
    /// Checks print permission before previewing only the rows currently visible.
    /// </summary>
    protected override IEnumerable<(string, Action<PosButton>)>? EkButonlar =>
        [("Döküm Yazdır", _ => { if (YetkiKontrol(EkranYetkisi.Yazdir, "Yazdırma")) IkTopluBordroYazdir.Onizle(GorunenKayitlar, _f.DonemAdi, _f.IsyeriAdi, _gruplu.Checked); })];

    /// <summary>
    /// With no visible rows, no PDF document is built.
    /// </summary>
    protected override System.Drawing.Printing.PrintDocument? OzelPdfBelge() =>
        GorunenKayitlar.Count == 0 ? null : IkTopluBordroYazdir.Belge(GorunenKayitlar, _f.DonemAdi, _f.IsyeriAdi, _gruplu.Checked);
}

/// <summary>Bordro raporunun üst filtresi: dönem (yıl/ay), işyeri, departman.</summary>
internal sealed class IkBordroFiltre
{
    public readonly ComboBox Yil = IkDonemUi.Yil(), Ay = IkDonemUi.Ay();
    public readonly ComboBox Isyeri = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Font = new Font("Segoe UI", 10F), Margin = new Padding(4, 6, 0, 0) };
    public readonly ComboBox Departman = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Font = new Font("Segoe UI", 10F), Margin = new Padding(4, 6, 0, 0) };
    /// <summary>
    /// Stays false until Kur has filled every combo, so the selection changes made while filling do
    /// not trigger refreshes.
    /// </summary>
    private bool _hazir;

    public int YilDeger => IkDonemUi.YilDeger(Yil);
    public int AyDeger => IkDonemUi.AyDeger(Ay);
    public int IsyeriId => IkUi.Id(Isyeri);
    public int DepartmanId => IkUi.Id(Departman);
    public string DonemAdi => IkDonemUi.Ad(YilDeger, AyDeger);
    /// <summary>
    /// An id of 0 or less is the "all" entry placed at index 0 by Kur.
    /// </summary>
    public string IsyeriAdi => IsyeriId <= 0 ? "Tüm işyerleri" : IkUi.Ad(Isyeri);
    public string DepartmanAdi => DepartmanId <= 0 ? "Tüm departmanlar" : IkUi.Ad(Departman);

    /// <summary>Filtre şeridini kurar; ek denetimler (ör. "Ücret yok") sağ tarafa yerleşir.</summary>
    public FlowLayoutPanel Kur(Action yenile, params Control[] ek)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(8, 4, 8, 0),
            BackColor = UiTema.Panel,
            WrapContents = false,
        };
        IkDonemUi.Doldur(Yil, Ay);
        IkUi.Doldur(Isyeri, IkServis.Isyerleri(KayitDurum.Aktif).Select(i => (i.Id, i.Adi)));
        // Overwrites index 0 with an id-0 "all" entry and selects it, so the filter starts
        // unrestricted; this relies on Doldur leaving an item at index 0.
        Isyeri.Items[0] = new IkUi.Secim(0, "— tüm işyerleri —");
        Isyeri.SelectedIndex = 0;
        IkUi.Doldur(Departman, IkServis.Departmanlar(KayitDurum.Aktif).Select(d => (d.Id, d.Adi)));
        Departman.Items[0] = new IkUi.Secim(0, "— tüm departmanlar —");
        Departman.SelectedIndex = 0;
        bar.Controls.Add(SpaUi.BarEtiket("Dönem:"));
        bar.Controls.Add(Yil);
        bar.Controls.Add(Ay);
        bar.Controls.Add(SpaUi.BarEtiket("İşyeri:"));
        bar.Controls.Add(Isyeri);
        bar.Controls.Add(SpaUi.BarEtiket("Departman:"));
        bar.Controls.Add(Departman);
        // Extra controls go at the right end, after the department combo.
        foreach (var c in ek) bar.Controls.Add(c);
        // A change in any of the four combos refreshes the list, but only once _hazir is set.
        foreach (var kutu in new ComboBox[] { Yil, Ay, Isyeri, Departman })
            kutu.SelectedIndexChanged += (_, _) => { if (_hazir) yenile(); };
        _hazir = true;
        return bar;
    }
}
