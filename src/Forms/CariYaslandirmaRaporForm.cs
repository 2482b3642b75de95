/*
 * Lists buyer and supplier accounts with their open balances, split into overdue and not-yet-due
 * day buckets measured from a chosen reference date. It is built on a generic grouped-report form,
 * which calls KolonlariKur for the columns, Getir for the rows, SatirDegerleri for each row's
 * cells, HucreRengi for cell colours and OzetMetni for the footer. Detay opens a modal list of one
 * account's open items. The filter bar holds the reference date and the account type. Getir reads
 * both each time it runs, so a change applies only on the next Yenile, e.g. after the Getir
 * button.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Yaşlandırma Raporu: alıcı (120) / satıcı (320) hesapların açık kalemleri, referans tarihe göre
/// vadesi geçmiş ve vadesi gelmemiş gün dilimlerinde (CariYaslandirmaServis). Detay: hesabın açık kalemleri.</summary>
public sealed class CariYaslandirmaRaporForm : BaseGruplamaliRaporForm<CariYaslandirmaOzet>
{
    /// <summary>
    /// The picker defaults to today, so the report first opens aged against the current date.
    /// </summary>
    private readonly DateTimePicker _referans = new() { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
    private readonly ComboBox _tip = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };

    protected override string EkranBaslik => "Yaşlandırma Raporu";
    protected override bool PdfVar => true;
    protected override bool DurumSekmeleriVar => false;
    /// <summary>
    /// The period line shows the reference date in day.month.year form.
    /// </summary>
    protected override string? RaporDonem => $"Referans: {_referans.Value:dd.MM.yyyy}";
    protected override string AramaIpucu => "Kodu / ünvan ara…";
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Açık Kalemler";

    protected override void KolonlariKur()
    {
        Kol("tip", "Hesap Tipi", 12);
        Kol("kodu", "Kodu", 10);
        Kol("unvan", "Ünvan", 22);
        Kol("doviz", "Döviz", 6, DataGridViewContentAlignment.MiddleCenter);
        // Overdue buckets run oldest first (90+ down to 1-30), followed by their total, then the
        // not-yet-due buckets nearest first. SatirDegerleri must list its values in this same
        // order.
        Kol("g90", "90+ Gecikmiş", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("g61", "61-90 Gecikmiş", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("g31", "31-60 Gecikmiş", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("g1", "1-30 Gecikmiş", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("gecmis", "Vadesi Geçmiş", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("v0", "0-30 İçinde", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("v31", "31-60 İçinde", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("v61", "61-90 İçinde", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("v90", "90+ Sonra", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("toplam", "Toplam Açık", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("avans", "Avans", 9, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<CariYaslandirmaOzet> Getir(GridSorgu sorgu)
    {
        // The "— Tümü —" entry has Id 0. Both it and an empty selection send null, which means no
        // account-type filter.
        int? tipId = _tip.SelectedItem is HesapTip t && t.Id > 0 ? t.Id : null;
        // The time part is dropped, so ageing is measured from the start of the reference day.
        IEnumerable<CariYaslandirmaOzet> liste = CariYaslandirmaServis.Listele(_referans.Value.Date, tipId);
        var q = sorgu.Arama.Trim();
        // The search runs in memory after the service call and matches code or title, ignoring
        // case. A blank or whitespace-only query keeps every row.
        if (q.Length > 0)
            liste = liste.Where(x => x.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                     x.Unvan.Contains(q, StringComparison.OrdinalIgnoreCase));
        return liste;
    }

    /// <summary>
    /// There are fifteen values, one per column in KolonlariKur order. A mismatch would put data
    /// under the wrong headers.
    /// </summary>
    protected override object?[] SatirDegerleri(CariYaslandirmaOzet o) => new object?[]
    {
        o.HesapTipAdi, o.Kodu, o.Unvan, o.Doviz,
        o.Gun90Uzeri, o.Gun61_90, o.Gun31_60, o.Gun1_30, o.VadesiGecmisToplam,
        o.GelecekGun0_30, o.GelecekGun31_60, o.GelecekGun61_90, o.GelecekGun90Uzeri,
        o.Toplam, o.Avans,
    };

    /// <summary>
    /// Only the overdue columns are checked. The displayed text is parsed back with Tr, e.g.
    /// "1.234,50" gives 1234.50 and the cell turns red, while "0,00" stays uncoloured.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd is "g90" or "g61" or "g31" or "g1" or "gecmis" && decimal.TryParse(metin, System.Globalization.NumberStyles.Any, Tr, out var d) && d > 0
            ? UiTema.Tehlike : null;

    /// <summary>
    /// The footer counts the accounts in the given list and sums its overdue, not-yet-due and total
    /// amounts, each formatted with Tr.
    /// </summary>
    protected override string? OzetMetni(IReadOnlyList<CariYaslandirmaOzet> liste) =>
        $"{liste.Count} hesap   ·   Vadesi Geçmiş {liste.Sum(x => x.VadesiGecmisToplam).ToString("N2", Tr)}   ·   " +
        $"Vadesi Gelmemiş {liste.Sum(x => x.VadesiGelmemis).ToString("N2", Tr)}   ·   Toplam {liste.Sum(x => x.Toplam).ToString("N2", Tr)}";

    /// <summary>Hesabın açık kalemleri: işlem/vade tarihi, belge, gecikme günü, yaş grubu, açık tutar.</summary>
    protected override void Detay(CariYaslandirmaOzet o)
    {
        // The using statement disposes the window and its grid once ShowDialog returns.
        using var f = new Form
        {
            Text = "CyvoDor — Açık Kalemler: " + o.Kodu + " — " + o.Unvan,
            StartPosition = FormStartPosition.CenterParent, Size = new Size(980, 520),
            MinimizeBox = false, ShowInTaskbar = false, BackColor = UiTema.Panel, Font = new Font("Segoe UI", 10f),
        };
        var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        GrafikOrtak.GridBicim(g);
        GrafikOrtak.Kolon(g, "tarih", "İşlem Tarihi", 11);
        GrafikOrtak.Kolon(g, "vade", "Vade", 11);
        GrafikOrtak.Kolon(g, "fistur", "Fiş Türü", 14);
        GrafikOrtak.Kolon(g, "belge", "Belge No", 12);
        GrafikOrtak.Kolon(g, "aciklama", "Açıklama", 24);
        GrafikOrtak.Kolon(g, "gun", "Gecikme Gün", 9, DataGridViewContentAlignment.MiddleRight);
        GrafikOrtak.Kolon(g, "grup", "Yaş Grubu", 14);
        GrafikOrtak.Kolon(g, "tutar", "Açık Tutar", 12, null, "N2");
        // Items are sorted by due date, so the earliest due, and therefore most overdue, come
        // first.
        foreach (var k in o.AcikKalemler.OrderBy(x => x.VadeTarihi))
        {
            int i = g.Rows.Add(k.IslemTarihi.ToString("dd.MM.yyyy"), k.VadeTarihi.ToString("dd.MM.yyyy"), k.FisTuru, k.BelgeNo,
                k.Aciklama, k.GecikmeGun, k.YasGrubu, k.AcikTutar);
            // Items with a positive delay in days are past due and are drawn in red.
            if (k.GecikmeGun > 0) g.Rows[i].DefaultCellStyle.ForeColor = UiTema.Tehlike;
        }
        var alt = new Label { Dock = DockStyle.Bottom, Height = 30, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 12, 0),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin,
            Text = $"{o.AcikKalemler.Count} açık kalem   ·   Toplam {o.Toplam.ToString("N2", Tr)} {o.Doviz}" +
                   (o.Avans > 0 ? $"   ·   Avans {o.Avans.ToString("N2", Tr)}" : "") };
        f.Controls.Add(g);
        f.Controls.Add(alt);
        f.ShowDialog(this);
    }

    protected override Control UstFiltreBar()
    {
        var bar = new Panel { Height = 46, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 6) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        Label Etiket(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(0, 8, 6, 0),
        };

        akis.Controls.Add(Etiket("Referans Tarih:"));
        _referans.Margin = new Padding(0, 4, 14, 0);
        akis.Controls.Add(_referans);

        akis.Controls.Add(Etiket("Hesap Tipi:"));
        // The service reads only alıcı (120) and satıcı (320) accounts, so only those two are offered.
        _tip.Items.Add(new HesapTip(0, "— Tümü —"));
        // If reading the account types throws, the box keeps only the "all" entry and the report
        // runs without a type filter.
        try { foreach (var t in CariServis.HesapTipleri().Where(x => x.Id is 120 or 320)) _tip.Items.Add(t); } catch { }
        // The box starts on "— Tümü —", which Getir turns into a null filter.
        _tip.SelectedIndex = 0;
        _tip.Margin = new Padding(0, 4, 14, 0);
        _tip.Font = new Font("Segoe UI", 9.5F);
        akis.Controls.Add(_tip);

        var getir = new PosButton
        {
            Text = "Getir", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(84, 30),
            Margin = new Padding(0, 2, 6, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        };
        // The button only triggers a refresh; the filters themselves are read inside Getir.
        getir.Click += (_, _) => Yenile();
        akis.Controls.Add(getir);

        bar.Controls.Add(akis);
        return bar;
    }
}
