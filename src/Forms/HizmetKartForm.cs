/*
 * A WinForms card for creating, editing or duplicating a service record, including package
 * services whose contents are a list of sub-items. Govde lays out the fields and the package grid.
 * Yukle fills the group list and defaults, then loads the record when an id is given. The grid
 * rows and the _icerik list are matched by index: IcerikOku copies grid edits back into the list
 * before totals are shown and before saving. Kaydet validates the inputs and hands a Hizmet built
 * from the controls to SpaServis.HizmetKaydet. Yukle enables the grid through _pGrid.Parent, so it
 * depends on Govde having already placed the grid in its group box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Ana Modül → Tanımlar → Hizmetler (F-HizmetKart) — paket hizmet tanımı dahil.</summary>
public sealed class HizmetKartForm : BaseKartForm
{
    /// <summary>
    /// A null _id means a new record. With _cogalt set, the loaded record is only a template and is
    /// saved with Id 0.
    /// </summary>
    private readonly int? _id;
    private readonly bool _cogalt;
    /// <summary>
    /// When _id is null the title is "Yeni Hizmet" whatever _cogalt says; otherwise _cogalt chooses
    /// between the duplicate and edit titles.
    /// </summary>
    protected override string EkranBaslik => _id == null ? "Yeni Hizmet" : _cogalt ? "Hizmet Çoğalt" : "Hizmet Düzelt";

    private readonly ComboBox _grup = UretimUi.Combo(330);
    private readonly TextBox _kodu = UretimUi.Kutu(140), _adi = UretimUi.Kutu(330), _sure = UretimUi.Kutu(60),
                             _maliyet = UretimUi.Kutu(90), _komOran = UretimUi.Kutu(70), _komTutar = UretimUi.Kutu(80),
                             _maxInd = UretimUi.Kutu(90), _barkod = UretimUi.Kutu(140);
    /// <summary>
    /// The five price boxes pair by number with the currency combos _d1 to _d5 below.
    /// </summary>
    private readonly TextBox _f1 = UretimUi.Kutu(90), _f2 = UretimUi.Kutu(90), _f3 = UretimUi.Kutu(90), _f4 = UretimUi.Kutu(90), _f5 = UretimUi.Kutu(90);
    private readonly ComboBox _d1 = SpaUi.DovizCombo(70), _d2 = SpaUi.DovizCombo(70), _d3 = SpaUi.DovizCombo(70),
                              _d4 = SpaUi.DovizCombo(70), _d5 = SpaUi.DovizCombo(70), _komDvz = SpaUi.DovizCombo(70);
    private readonly ComboBox _birim = EmlakUi.SecenekCombo(140, new[] { "Adet", "Seans", "Saat", "Kişi", "Paket" });
    private readonly CheckBox _kdv = new() { Text = "Kdv Dahil", AutoSize = true, Checked = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _indV = new() { Text = "İndirim Verilebilir", AutoSize = true, Checked = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _satis = new() { Text = "Satış Aktif", AutoSize = true, Checked = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _kkaldir = new() { Text = "Kullanımdan Kaldır", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _paket = new() { Text = "Paket Hizmet", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly DataGridView _pGrid = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Row i of _pGrid describes _icerik[i]. Every add and delete touches both at the same index,
    /// so their order must stay identical.
    /// </summary>
    private readonly List<HizmetPaketSatir> _icerik = new();
    private List<HizmetGrup> _gruplar = new();

    public HizmetKartForm(int? id, bool cogalt)
    {
        _id = id;
        _cogalt = cogalt;
        ClientSize = new Size(1000, 640);
    }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        // ── Üst kart alanları ──
        var ust = EmlakUi.Grup("Hizmet Bilgileri", 8, 6, 980, 224);
        EmlakUi.Alan(ust, "Hizmet Grubu", 12, _grup, 120, 26);
        EmlakUi.Alan(ust, "Hizmet Kodu", 690, _kodu, 790, 26);
        EmlakUi.Alan(ust, "Hizmet Adı", 12, _adi, 120, 60);
        EmlakUi.Alan(ust, "Süre (dk)", 470, _sure, 540, 60);
        EmlakUi.Alan(ust, "Satış Fiyatı", 610, _f1, 700, 60);
        _d1.Location = new Point(794, 60); ust.Controls.Add(_d1);
        _kdv.Location = new Point(872, 62); ust.Controls.Add(_kdv);

        EmlakUi.Alan(ust, "Maliyeti", 12, _maliyet, 120, 94);
        EmlakUi.Alan(ust, "Komisyon%", 220, _komOran, 300, 94);
        EmlakUi.Alan(ust, "Komisyon Tutar", 380, _komTutar, 484, 94);
        _komDvz.Location = new Point(568, 94); ust.Controls.Add(_komDvz);
        EmlakUi.Alan(ust, "Ana Birimi", 690, _birim, 790, 94);

        EmlakUi.Alan(ust, "Satış Fiyatı 2", 12, _f2, 120, 128);
        _d2.Location = new Point(214, 128); ust.Controls.Add(_d2);
        EmlakUi.Alan(ust, "Fiyat 3", 300, _f3, 356, 128);
        _d3.Location = new Point(450, 128); ust.Controls.Add(_d3);
        EmlakUi.Alan(ust, "Fiyat 4", 536, _f4, 592, 128);
        _d4.Location = new Point(686, 128); ust.Controls.Add(_d4);
        EmlakUi.Alan(ust, "Fiyat 5", 768, _f5, 824, 128);
        _d5.Location = new Point(918, 128); _d5.Width = 56; ust.Controls.Add(_d5);

        EmlakUi.Alan(ust, "Max.İnd%", 12, _maxInd, 120, 162);
        _indV.Location = new Point(222, 164); ust.Controls.Add(_indV);
        _satis.Location = new Point(372, 164); ust.Controls.Add(_satis);
        _kkaldir.Location = new Point(478, 164); ust.Controls.Add(_kkaldir);
        _paket.Location = new Point(630, 164); ust.Controls.Add(_paket);
        EmlakUi.Alan(ust, "Barkod", 734, _barkod, 790, 162);
        govde.Controls.Add(ust);

        // ── Paket içeriği (yalnız Paket Hizmet) ──
        var pk = EmlakUi.Grup("Paket İçeriği (yalnız Paket Hizmet)", 8, 236, 980, 330);
        pk.Padding = new Padding(8, 20, 8, 8);
        EmlakUi.GridHazirla(_pGrid, true);
        // Without the user's empty new-row, the grid's row count equals _icerik.Count. An extra
        // placeholder row would break the index mapping.
        _pGrid.AllowUserToAddRows = false;
        UretimUi.Kol(_pGrid, "adi", "Hizmet / Stok", 26, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_pGrid, "mik", "Miktar", 7, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_pGrid, "birim", "Birim", 7, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_pGrid, "sure", "Süre", 6, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_pGrid, "f1", "Fiyat", 8, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_pGrid, "d1", "Dvz", 5, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_pGrid, "f2", "Fiyat 2", 8, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_pGrid, "d2", "Dvz 2", 5, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_pGrid, "f3", "Fiyat 3", 8, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_pGrid, "d3", "Dvz 3", 5, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_pGrid, "f4", "Fiyat 4", 8, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_pGrid, "d4", "Dvz 4", 5, false, DataGridViewContentAlignment.MiddleCenter);
        // F1 inside the grid does the same as the Ekle button.
        _pGrid.KeyDown += (_, e) => { if (e.KeyCode == Keys.F1) { e.Handled = true; IcerikEkle(); } };
        var ipBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, BackColor = UiTema.Panel, Padding = new Padding(0, 4, 0, 0) };
        var iEkle = new PosButton { Text = "Ekle (F1)", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(120, 34) };
        var iSil = new PosButton { Text = "Satır Sil", Renk = Color.FromArgb(220, 38, 38), RenkAlt = Color.FromArgb(185, 28, 28), Size = new Size(110, 34) };
        var paketTop = new Label { AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f), Margin = new Padding(16, 10, 0, 0) };
        iEkle.Click += (_, _) => IcerikEkle();
        iSil.Click += (_, _) =>
        {
            var r = _pGrid.CurrentRow;
            // The index check stops a delete on a grid row that has no matching list entry.
            if (r == null || r.Index >= _icerik.Count) return;
            // The row is removed from the list and the grid at the same index to keep them
            // aligned.
            _icerik.RemoveAt(r.Index); _pGrid.Rows.RemoveAt(r.Index);
            PaketToplamYaz(paketTop);
        };
        // Each finished cell edit refreshes the summary label, which also syncs the edited values
        // into _icerik.
        _pGrid.CellEndEdit += (_, _) => PaketToplamYaz(paketTop);
        ipBar.Controls.Add(iEkle);
        ipBar.Controls.Add(iSil);
        ipBar.Controls.Add(paketTop);
        pk.Controls.Add(_pGrid);
        pk.Controls.Add(ipBar);
        govde.Controls.Add(pk);

        // Paket işareti kapalıyken içerik ızgarası kilitli
        _paket.CheckedChanged += (_, _) =>
            pk.Enabled = _paket.Checked;

        // Hizmet grubu seçilince kod boşsa yeni kod üretilir; barkod da boşsa koddan doldurulur.
        _grup.SelectedIndexChanged += (_, _) =>
        {
            // The placeholder entry is a string, not a HizmetGrup, so it never triggers this. Any
            // error from the generator is swallowed and leaves the code empty.
            if (_grup.SelectedItem is HizmetGrup && _kodu.Text.Trim().Length == 0)
                try
                {
                    _kodu.Text = Satis.StokKartServis.YeniBarkod();
                    if (_barkod.Text.Trim().Length == 0) _barkod.Text = _kodu.Text;
                }
                catch { /* sessiz */ }
        };

        return govde;
    }

    // ── Paket içeriği ──
    private void PaketToplamYaz(Label l)
    {
        // The grid is read first so the totals reflect unsaved cell edits.
        IcerikOku();
        // Only the first price of each line is summed; Miktar is not multiplied in.
        decimal toplam = _icerik.Sum(x => x.Fiyat);
        decimal paket = EmlakUi.Sayi(_f1);
        l.Text = _icerik.Count == 0
            ? ""
            : $"İçerik toplamı {toplam:N2}  ·  paket fiyatı {paket:N2}  ·  satışta alt hizmetlere %{(toplam != 0 ? (100 - paket / toplam * 100) : 0):0.##} indirim dağıtılır";
    }

    private void IcerikEkle()
    {
        if (!_paket.Checked)
        {
            // Items can only be added while the package box is checked.
            Mesaj.Bilgi(this, "Önce “Paket Hizmet” işaretleyin.", "CyvoDor");
            return;
        }
        var sec = SpaStokSecDialog.Sec(this);
        // A null result means the picker closed without a choice.
        if (sec == null) return;
        // A new line starts at quantity 1 with the picked item's first four prices and currencies.
        // The selection's Fiyat and Doviz arrays need at least four entries, or the indexer
        // throws.
        var s = new HizmetPaketSatir
        {
            SecStokId = sec.StokId, Kodu = sec.Kodu, Adi = sec.Adi, Birim = sec.Birim, Sure = sec.Sure, Miktar = 1,
            Fiyat = sec.Fiyat[0], Fiyat2 = sec.Fiyat[1], Fiyat3 = sec.Fiyat[2], Fiyat4 = sec.Fiyat[3],
            Doviz = sec.Doviz[0], Doviz2 = sec.Doviz[1], Doviz3 = sec.Doviz[2], Doviz4 = sec.Doviz[3]
        };
        _icerik.Add(s);
        SatirEkle(s);
    }

    /// <summary>
    /// The value order must match the column order defined with UretimUi.Kol in Govde.
    /// </summary>
    private void SatirEkle(HizmetPaketSatir x) => _pGrid.Rows.Add(
        x.Adi, x.Miktar, x.Birim, x.Sure, x.Fiyat, x.Doviz, x.Fiyat2, x.Doviz2, x.Fiyat3, x.Doviz3, x.Fiyat4, x.Doviz4);

    private void IcerikOku()
    {
        // The loop stops at the shorter of the list and the grid, so a mismatch is never read out
        // of range.
        for (int i = 0; i < _icerik.Count && i < _pGrid.Rows.Count; i++)
        {
            var r = _pGrid.Rows[i];
            // D parses the cell text as Turkish-culture numbers and yields 0 when parsing fails.
            // Sure takes the truncated integer part.
            decimal D(string k) => UretimUi.Sayi(Convert.ToString(r.Cells[k].Value, System.Globalization.CultureInfo.GetCultureInfo("tr-TR")), out var d) ? d : 0;
            // S turns a null cell into an empty string.
            string S(string k) => Convert.ToString(r.Cells[k].Value)?.Trim() ?? "";
            var s = _icerik[i];
            s.Miktar = D("mik"); s.Birim = S("birim"); s.Sure = (int)D("sure");
            s.Fiyat = D("f1"); s.Doviz = S("d1");
            s.Fiyat2 = D("f2"); s.Doviz2 = S("d2");
            s.Fiyat3 = D("f3"); s.Doviz3 = S("d3");
            s.Fiyat4 = D("f4"); s.Doviz4 = S("d4");
        }
    }

    protected override void Yukle()
    {
        _gruplar = SpaServis.HizmetGruplari(Common.KayitDurum.Aktif);
        // The placeholder string at index 0 is what Kaydet rejects when no real group is chosen.
        _grup.Items.Add("— seçilmedi —");
        foreach (var g in _gruplar) _grup.Items.Add(g);
        _grup.SelectedIndex = 0;
        _d1.Text = "EURO";
        _komDvz.Text = "EURO";
        _birim.Text = "Adet";
        _maxInd.Text = "100";

        // A new record starts with the package off and the content group disabled.
        if (_id == null) { _paket.Checked = false; _pGrid.Parent.Enabled = false; return; }
        var h = SpaServis.HizmetGetir(_id.Value);
        // When the record is not found, the form falls back to the same empty state as a new
        // record.
        if (h == null) { _paket.Checked = false; _pGrid.Parent.Enabled = false; return; }

        // The group is matched by Id. If it is not among the active groups, the placeholder stays
        // selected and Kaydet will ask for a group.
        foreach (var g in _grup.Items)
            if (g is HizmetGrup hg && hg.Id == h.GrupId) { _grup.SelectedItem = g; break; }
        // A duplicate clears the code and barcode. Choosing a group then generates new ones, as
        // the status message notes.
        _kodu.Text = _cogalt ? "" : h.Kodu;
        _adi.Text = h.Adi;
        // A duration of zero or less is shown as blank.
        _sure.Text = h.Sure > 0 ? h.Sure.ToString() : "";
        _maliyet.Text = EmlakUi.SayiYaz(h.Maliyet);
        _komOran.Text = EmlakUi.SayiYaz(h.KomOran);
        _komTutar.Text = EmlakUi.SayiYaz(h.KomTutar);
        _komDvz.Text = h.KomDoviz;
        _birim.Text = h.Birim;
        _maxInd.Text = EmlakUi.SayiYaz(h.MaxInd);
        _barkod.Text = _cogalt ? "" : h.Barkod;
        _f1.Text = EmlakUi.SayiYaz(h.Fiyat1); _f2.Text = EmlakUi.SayiYaz(h.Fiyat2);
        _f3.Text = EmlakUi.SayiYaz(h.Fiyat3); _f4.Text = EmlakUi.SayiYaz(h.Fiyat4);
        _f5.Text = EmlakUi.SayiYaz(h.Fiyat5);
        _d1.Text = h.Doviz1; _d2.Text = h.Doviz2; _d3.Text = h.Doviz3; _d4.Text = h.Doviz4; _d5.Text = h.Doviz5;
        _kdv.Checked = h.KdvDahil;
        _indV.Checked = h.IndVerilir;
        _satis.Checked = h.SatisAktif;
        _kkaldir.Checked = h.KullanimdanKaldir;
        _paket.Checked = h.Paket;
        _pGrid.Parent.Enabled = h.Paket;
        // Loaded lines go into the list and the grid in the same order to set up the index
        // pairing.
        foreach (var p in h.PaketIcerik) { _icerik.Add(p); SatirEkle(p); }
        if (_cogalt) DurumYaz("Çoğaltılan kayıt — kod boş bırakılırsa otomatik verilir.");
    }

    protected override bool Kaydet()
    {
        // A group is required. The placeholder string fails the type pattern here.
        if (_grup.SelectedItem is not HizmetGrup g) { Uyar("Hizmet grubu seçmek zorunlu.", _grup); return false; }
        if (_adi.Text.Trim().Length == 0) { Uyar("Hizmet adı girin.", _adi); return false; }
        IcerikOku();
        // Text that does not parse leaves sure at 0.
        int.TryParse(_sure.Text.Trim(), out int sure);
        SpaServis.HizmetKaydet(new Hizmet
        {
            Id = _cogalt ? 0 : _id ?? 0,
            GrupId = g.Id,
            Kodu = _kodu.Text,
            Adi = _adi.Text,
            Sure = sure,
            Birim = _birim.Text,
            Barkod = _barkod.Text,
            Maliyet = EmlakUi.Sayi(_maliyet),
            KomOran = EmlakUi.Sayi(_komOran),
            KomTutar = EmlakUi.Sayi(_komTutar),
            KomDoviz = _komDvz.Text.Trim(),
            MaxInd = EmlakUi.Sayi(_maxInd),
            Fiyat1 = EmlakUi.Sayi(_f1), Fiyat2 = EmlakUi.Sayi(_f2), Fiyat3 = EmlakUi.Sayi(_f3), Fiyat4 = EmlakUi.Sayi(_f4), Fiyat5 = EmlakUi.Sayi(_f5),
            Doviz1 = _d1.Text.Trim(), Doviz2 = _d2.Text.Trim(), Doviz3 = _d3.Text.Trim(), Doviz4 = _d4.Text.Trim(), Doviz5 = _d5.Text.Trim(),
            KdvDahil = _kdv.Checked,
            IndVerilir = _indV.Checked,
            SatisAktif = _satis.Checked,
            KullanimdanKaldir = _kkaldir.Checked,
            Paket = _paket.Checked,
            PaketIcerik = _icerik.ToList()
        });
        // The method returns true once HizmetKaydet returns. An exception from the save is not
        // caught here.
        return true;
    }
}
