/*
 * Edit dialog for one warehouse record. Govde lays out the code, name and branch fields plus three
 * flags. Yukle fills the branch combo from FaturaServis.Subeler, then copies the record's values
 * in, or for a new warehouse picks the first branch. Kaydet checks that a branch is chosen and
 * passes all fields to TanimServis.DepoKaydet. The _d field is null for a new warehouse, and it
 * drives the title, the loading and the id sent on save.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Depo kartı: Depo Kodu, Depo Adı, Şube combo'su, Ana Depo, Şube/Depo Bazlı
/// Fiyat Kullan, Miktar Kontrolü. Şube listesi FaturaServis.Subeler()'dan gelir.
/// </summary>
public sealed class DepoKartForm : BaseKartForm
{
    private readonly DepoKayit? _d;
    protected override string EkranBaslik => _d == null ? "Yeni Depo" : "Depo Düzelt";

    private readonly TextBox _kodu = TanimUi.Kutu(120);
    private readonly TextBox _adi = TanimUi.Kutu(360);
    private readonly ComboBox _sube = TanimUi.Combo(220);
    private readonly CheckBox _anaDepo = new() { Text = "Ana Depo", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10F) };
    private readonly CheckBox _subeFiyat = new() { Text = "Şube/Depo Bazlı Fiyat Kullan (SUBEFIYAT)", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10F) };
    private readonly CheckBox _miktarKontrol = new() { Text = "Miktar Kontrolü", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10F) };

    public DepoKartForm(DepoKayit? d)
    {
        _d = d;
        ClientSize = new Size(620, 400);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(panel, "Depo Kodu", _kodu, 0);
        TanimUi.Satir(panel, "Depo Adı", _adi, 1);
        TanimUi.Satir(panel, "Şube", _sube, 2);
        // The check boxes are placed by hand below the three TanimUi rows, 42 pixels apart
        // starting at y 146.
        _anaDepo.Location = new Point(150, 146);
        _subeFiyat.Location = new Point(150, 188);
        _miktarKontrol.Location = new Point(150, 230);
        panel.Controls.Add(_anaDepo);
        panel.Controls.Add(_subeFiyat);
        panel.Controls.Add(_miktarKontrol);
        panel.Controls.Add(new Label
        {
            Text = "Şube/Depo Bazlı Fiyat: işaretlenirse bu depoda barkod okutma ve stok aramasında\n" +
                   "SUBEFIYAT'taki fiyat/döviz kullanılır (kayıt yoksa genel STOK fiyatına düşülür).",
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5F),
            Location = new Point(150, 272),
        });
        return panel;
    }

    protected override void Yukle()
    {
        foreach (var s in FaturaServis.Subeler()) _sube.Items.Add(s);

        // For a new record, the first branch is selected if any exist, and the other fields stay
        // empty.
        if (_d == null) { if (_sube.Items.Count > 0) _sube.SelectedIndex = 0; return; }
        _kodu.Text = _d.Kodu;
        _adi.Text = _d.Adi;
        // Compares the stored SubeId with each listed branch's Id.
        foreach (FaturaTanim item in _sube.Items)
            if (item.Id == _d.SubeId) { _sube.SelectedItem = item; break; }
        // When SubeId matches no listed branch (for example 0), the first branch is selected
        // instead, so saving assigns the warehouse to that branch.
        if (_sube.SelectedItem == null && _sube.Items.Count > 0) _sube.SelectedIndex = 0;
        _anaDepo.Checked = _d.AnaDepo;
        _subeFiyat.Checked = _d.SubeFiyatKullan;
        _miktarKontrol.Checked = _d.MiktarKontrol;
    }

    protected override bool Kaydet()
    {
        var sube = _sube.SelectedItem as FaturaTanim;
        // Only the branch is checked; code and name are passed as typed, even when empty. It
        // returns false without calling the service.
        if (sube == null) { Uyar("Şube seçiniz.", _sube); return false; }

        // Sends id 0 for a new warehouse and the existing Id otherwise.
        TanimServis.DepoKaydet(_d?.Id ?? 0, _kodu.Text, _adi.Text,
            _anaDepo.Checked, _subeFiyat.Checked, _miktarKontrol.Checked, sube.Id);
        return true;
    }
}
