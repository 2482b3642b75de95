/*
 * Builds a per-stock sales report for a date range and warehouse, shown in a grid grouped by group
 * name, with group totals and a summary line. Getir sends the two dates, the search text, the
 * sales screen's official-only flag and the selected warehouse id to RaporServis, and
 * SatirDegerleri maps each row onto the columns set up in KolonlariKur. KapsamBoya paints the
 * scope dot and records the flag it used in _sonResmi. When the form becomes visible again and
 * that flag has changed elsewhere, the dot is repainted and the list reloads. Clicking the dot
 * toggles the scope itself, but only while the cash register and the battery parameter are both
 * on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid.Enums;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Ecr;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Stok Satış Raporu. Stok bazında Miktar/Ort. Fiyat/Toplam Satış/Toplam Maliyet/Kâr;
/// Grup Adı gruplama sütunu. Depo filtresi, ÖKC pil ve grup toplamları.
/// </summary>
public sealed class StokSatisRaporForm : BaseGruplamaliRaporForm<StokSatisRaporSatir>
{
    protected override string EkranBaslik => "Stok Satış Raporu";
    protected override bool GrupToplamVar => true;
    protected override bool PdfVar => true;
    /// <summary>
    /// Period text for the report header, built from both pickers in dd.MM.yyyy form.
    /// </summary>
    protected override string RaporDonem => $"{_t1.Value:dd.MM.yyyy} — {_t2.Value:dd.MM.yyyy}";

    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    /// <summary>
    /// The end date defaults to today; the constructor sets the start date to the first of the
    /// month, so the default range is month-to-date.
    /// </summary>
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
    private readonly ComboBox _depo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly Label _kapsam = new();
    private readonly ToolTip _ipucu = new();
    /// <summary>
    /// Stays null until KapsamBoya first runs, so the VisibleChanged check does nothing before the
    /// form has loaded.
    /// </summary>
    private bool? _sonResmi;

    public StokSatisRaporForm()
    {
        _t1.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    }

    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Stok adı / barkod ara…";

    /// <summary>
    /// The average-price column summarises as an average of the per-stock averages; every other
    /// column is summed.
    /// </summary>
    protected override string OzetAgregat(string kolonAd) => kolonAd == "ORTFIYAT" ? "Average" : "Sum";

    protected override void KolonlariKur()
    {
        // SatirDegerleri returns its values in this same column order.
        Kol("GRUP", "Grup Adı", 16, DataGridViewContentAlignment.MiddleLeft);
        Kol("ADI", "Stok Adı", 30, DataGridViewContentAlignment.MiddleLeft);
        Kol("BIRIM", "Birim", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("MIKTAR", "Miktar", 9, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("ORTFIYAT", "Ort. Fiyat", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("SATIS", "Toplam Satış", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("MALIYET", "Toplam Maliyet", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("KAR", "Kâr", 12, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<StokSatisRaporSatir> Getir(GridSorgu sorgu) =>
        RaporServis.StokSatisRapor(_t1.Value, _t2.Value, sorgu.Arama, SatisForm.ResmiGorunum,
            (_depo.SelectedItem as DepoOgesi)?.Id ?? 0);

    protected override object[] SatirDegerleri(StokSatisRaporSatir k) =>
        new object[] { k.Grup, k.StokAdi, k.Birim, k.Miktar, k.OrtFiyat, k.NetToplam, k.Maliyet, k.Kar };

    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "KAR" && metin.StartsWith('-') ? UiTema.Tehlike : null;

    protected override string OzetMetni(IReadOnlyList<StokSatisRaporSatir> k) =>
        $"{k.Count} stok   ·   Satış {k.Sum(x => x.NetToplam).ToString("N2", Tr)}   ·   " +
        $"Maliyet {k.Sum(x => x.Maliyet).ToString("N2", Tr)}   ·   Kâr {k.Sum(x => x.Kar).ToString("N2", Tr)}";

    protected override void VarsayilanGruplama()
    {
        // Grouping by GRUP is added only when no grouping exists, so a grouping the user already
        // chose is kept.
        if (Izgara.GroupColumnDescriptions.Count == 0) Izgara.GroupColumnDescriptions.Add(new() { ColumnName = "GRUP" });
    }

    protected override void OnLoad(EventArgs e)
    {
        // Runs before base.OnLoad, so the combo already has its items, a selection and its change
        // handler when base loading runs.
        DepoDoldur();
        base.OnLoad(e);
        // Sets _sonResmi, which turns on the visibility check below.
        KapsamBoya();
        // Kapsam başka ekranda değiştiyse dönüşte gösterge hizalanır + liste yenilenir.
        VisibleChanged += (_, _) =>
        {
            if (Visible && _sonResmi.HasValue && _sonResmi != SatisForm.ResmiGorunum)
            { KapsamBoya(); Yenile(); }
        };
    }

    /// <summary>Depo filtresi: tam yetki → Tüm Depolar + her depo;
    /// değilse kullanıcının bağlı deposu.</summary>
    private void DepoDoldur()
    {
        // A full-permission user can choose any warehouse; any other user only sees the warehouse
        // linked to their account.
        var tam = Oturum.Yetki.TamYetki;
        var k = Oturum.Kullanici;
        _depo.Items.Clear();
        try
        {
            // The all-warehouses entry uses id 0 and appears only for full-permission users.
            if (tam) _depo.Items.Add(new DepoOgesi(0, "Tüm Depolar"));
            foreach (System.Data.DataRow r in KullaniciServis.Depolar().Rows)
            {
                var id = Convert.ToInt32(r["DEPOID"]);
                // A user without full permission gets only the row whose DEPOID equals their own
                // DepoId.
                if (tam || id == k.DepoId) _depo.Items.Add(new DepoOgesi(id, r["DEPOADI"].ToString() ?? ""));
            }
        }
        catch { }
        // Selects the first item, which is the all-warehouses entry for full-permission users.
        if (_depo.Items.Count > 0) _depo.SelectedIndex = 0;
        // Users without full permission cannot change the warehouse.
        _depo.Enabled = tam;
        // The handler is attached after SelectedIndex is set, so filling the combo does not
        // trigger a reload.
        _depo.SelectedIndexChanged += (_, _) => Yenile();
    }

    /// <summary>Resmi/tümü rozeti: yeşil = yalnız resmi satışlar, kırmızı = tüm satışlar.</summary>
    private void KapsamBoya()
    {
        var resmi = SatisForm.ResmiGorunum;
        // Remembering the painted scope lets VisibleChanged tell whether another screen changed
        // it.
        _sonResmi = resmi;
        _kapsam.Text = "●";
        _kapsam.ForeColor = resmi ? Color.FromArgb(16, 185, 129) : Color.FromArgb(239, 68, 68);
    }

    protected override Control UstFiltreBar()
    {
        var bar = new Panel { Height = 46, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 6) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        akis.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 8, 6, 0) });
        _t1.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_t1);
        akis.Controls.Add(new Label { Text = "—", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(0, 8, 4, 0) });
        _t2.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_t2);
        akis.Controls.Add(new Label { Text = "Depo:", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 8, 6, 0) });
        _depo.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_depo);

        // Local helper that adds one button to the flow panel. Passing null for the second colour
        // gives a grey button with the normal text colour.
        void Buton(string t, Color a, Color? alt, Action tik, int w)
        {
            var b = new PosButton { Text = t, Renk = a, RenkAlt = alt, Size = new Size(w, 30), Margin = new Padding(0, 2, 6, 0), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            if (alt == null) b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            akis.Controls.Add(b);
        }
        Buton("Getir", UiTema.Vurgu, UiTema.VurguKoyu, Yenile, 84);
        Buton("Bugün", UiTema.GriButon, null, () => Aralik(DateTime.Today, DateTime.Today), 76);
        Buton("Bu Ay", UiTema.GriButon, null, () => Aralik(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 76);
        // AddDays(-29) plus today itself gives a 30-day range that includes both ends.
        Buton("Son 30 Gün", UiTema.GriButon, null, () => Aralik(DateTime.Today.AddDays(-29), DateTime.Today), 104);

        // Resmi/tümü göstergesi (yalnız pil aktifken) — tıklayınca kapsamı değiştirir.
        _kapsam.AutoSize = true;
        _kapsam.Margin = new Padding(10, 2, 0, 0);
        _kapsam.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        _kapsam.Cursor = Cursors.Hand;
        _kapsam.Click += (_, _) =>
        {
            // Clicks do nothing unless the cash register is active and the battery parameter is
            // true.
            if (!Yazarkasa.Aktif || !ParamServis.Bool("Pil Kullanım Aktif", false)) return;
            // A false result means the user lacks permission, so a warning is shown and the scope
            // stays as it was.
            if (!SatisForm.EcrGonderDegistir())
            { Mesaj.Goster(this, "Yazarkasa gönderimini kapatma yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Repaint the dot and reload the rows with the new scope.
            KapsamBoya();
            Yenile();
        };
        _ipucu.SetToolTip(_kapsam, "ÖKC pili: yeşil = yalnız resmi (OKCFISNO dolu) satışlar, kırmızı = TÜM satışlar. Tıklayınca değişir.");
        akis.Controls.Add(_kapsam);

        bar.Controls.Add(akis);
        return bar;
    }

    /// <summary>
    /// Sets both dates before a single reload.
    /// </summary>
    private void Aralik(DateTime a, DateTime b) { _t1.Value = a; _t2.Value = b; Yenile(); }

    /// <summary>Depo filtresi seçeneği (DEPOID 0 = Tüm Depolar).</summary>
    private sealed record DepoOgesi(int Id, string Ad)
    {
        /// <summary>
        /// Gives the combo its display text.
        /// </summary>
        public override string ToString() => Ad;
    }
}
