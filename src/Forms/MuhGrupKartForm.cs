/*
 * Card for adding or editing one accounting group. Govde lays out the fields, and Yukle fills the
 * type combo from TanimServis and then copies the given group's values into the controls. Kaydet
 * builds a MuhGrupTanim from the controls and hands it to TanimServis.MuhGrupKaydet. A null group
 * means a new record, which is saved with Id 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Muhasebe grubu ekle/düzelt — Kodu, Adi, Aciklama, Türü, AnaGrubu, Aktif, Seri, SiraNo,
/// PrimOran, PrimDoviz, OkcSifre alanları. Türler okunamazsa liste boş kalır ve kayıt için tür istenir.</summary>
public sealed class MuhGrupKartForm : BaseKartForm
{
    /// <summary>
    /// Null for a new group; otherwise the record being edited, whose Id is reused on save.
    /// </summary>
    private readonly MuhGrupTanim? _g;
    protected override string EkranBaslik => _g is null ? "Yeni Muhasebe Grubu" : "Muhasebe Grubu Düzelt";

    private readonly TextBox _kodu = TanimUi.Kutu(180);
    private readonly TextBox _adi = TanimUi.Kutu(360);
    private readonly TextBox _aciklama = TanimUi.Kutu(360);
    private readonly ComboBox _tur = TanimUi.Combo(240);
    private readonly TextBox _anaGrubu = TanimUi.Kutu(180);
    private readonly CheckBox _aktif = new() { Text = "Aktif", AutoSize = true, ForeColor = UiTema.Metin, Font = new("Segoe UI", 10) };
    private readonly TextBox _seri = TanimUi.Kutu(80);
    private readonly NumericUpDown _siraNo = new() { Size = new(120, 26), Maximum = 999999, Font = new("Segoe UI", 10) };
    private readonly NumericUpDown _primOran = new() { Size = new(120, 26), Maximum = 999999, DecimalPlaces = 2, Font = new("Segoe UI", 10) };
    private readonly TextBox _primDoviz = TanimUi.Kutu(80);
    private readonly TextBox _okcSifre = TanimUi.Kutu(140);

    public MuhGrupKartForm(MuhGrupTanim? g)
    {
        _g = g;
        this.ClientSize = new(620, 600);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Grup Kodu", _kodu, 0);
        TanimUi.Satir(p, "Grup Adı", _adi, 1);
        TanimUi.Satir(p, "Açıklama", _aciklama, 2);
        TanimUi.Satir(p, "Türü", _tur, 3);
        TanimUi.Satir(p, "AnaGrubu", _anaGrubu, 4);
        // The Aktif checkbox is added directly instead of through Satir, which is why the row
        // indices jump from 4 to 6.
        _aktif.Location = new(150, 230); p.Controls.Add(_aktif);
        TanimUi.Satir(p, "Seri", _seri, 6);
        TanimUi.Satir(p, "Sıra No", _siraNo, 7);
        TanimUi.Satir(p, "Prim Oran", _primOran, 8);
        TanimUi.Satir(p, "Prim Döviz", _primDoviz, 9);
        TanimUi.Satir(p, "OKC Şifre", _okcSifre, 10);
        return p;
    }

    protected override void Yukle()
    {
        // Types must be loaded before TipId is matched below. If reading them fails, the combo
        // stays empty and Kaydet refuses to save, because no type can be chosen.
        try { foreach (var mg in TanimServis.MuhGrupTipleri()) _tur.Items.Add(mg); }
        catch { /* türler okunamazsa liste boş kalır */ }
        if (_g is not null)
            foreach (MuhGrupTipi mg in _tur.Items)
                if (mg.Id == _g.TipId) { _tur.SelectedItem = mg; break; }
        // When nothing matched, the first type is selected. A group whose TipId is not among the
        // loaded types is therefore saved with the first type unless the user changes it.
        if (_tur.SelectedIndex < 0 && _tur.Items.Count > 0) _tur.SelectedIndex = 0;
        if (_g is null) return;
        _kodu.Text = _g.Kodu;
        _adi.Text = _g.Adi;
        _aciklama.Text = _g.Aciklama;
        _anaGrubu.Text = _g.AnaGrubu;
        _aktif.Checked = _g.Aktif;
        _seri.Text = _g.Seri;
        // Stored values are clamped to the control's range before they are assigned, so a SiraNo
        // of 1500000 shows as 999999 and a negative one as 0.
        _siraNo.Value = Math.Clamp(_g.SiraNo, 0, (int)_siraNo.Maximum);
        _primOran.Value = Math.Clamp(_g.PrimOran, 0m, _primOran.Maximum);
        _primDoviz.Text = _g.PrimDoviz;
        _okcSifre.Text = _g.OkcSifre;
    }

    protected override bool Kaydet()
    {
        // Returning false reports the save as not done, and the warning points the user at the
        // type combo.
        if (_tur.SelectedItem is not MuhGrupTipi mg) { Uyar("Tür seçiniz.", _tur); return false; }
        TanimServis.MuhGrupKaydet(new MuhGrupTanim
        {
            Id = _g?.Id ?? 0,
            Kodu = _kodu.Text,
            Adi = _adi.Text,
            Aciklama = _aciklama.Text,
            TipId = mg.Id,
            AnaGrubu = _anaGrubu.Text,
            Aktif = _aktif.Checked,
            Seri = _seri.Text,
            SiraNo = (int)_siraNo.Value,
            PrimOran = _primOran.Value,
            PrimDoviz = _primDoviz.Text,
            OkcSifre = _okcSifre.Text,
        });
        return true;
    }
}
