/*
 * Edits one additional-payment or deduction definition (`IkEkOdemeTanim`) through the three
 * overrides of `BaseKartForm`. `Govde` lays out the controls on a grid of rows and columns.
 * `Yukle` copies the record's fields into those controls. `Kaydet` validates the input, writes the
 * values back into the same record object and saves it with `IkTanimServis.EkOdemeKaydet`. The
 * caller's instance is therefore changed in place.
 */
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Ek ödeme / kesinti tanımı — tutar, hesap şekli, bordroda eklenip eklenmeyeceği ve
/// brüt/vergi tarafındaki SGK / Gelir Vergisi / Damga Vergisi dahil etme bayraklarını düzenler.
/// </summary>
public sealed class IkEkOdemeKartForm : BaseKartForm
{
    /// <summary>
    /// An `Id` of 0 marks a record that has not been saved yet; otherwise the title shows its code.
    /// </summary>
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni Ek Ödeme / Kesinti" : "Ek Ödeme / Kesinti — " + _x.Kodu;

    /// <summary>
    /// This is the caller's own record object; `Kaydet` overwrites its fields directly rather than
    /// building a new record.
    /// </summary>
    private readonly IkEkOdemeTanim _x;
    /// <summary>
    /// These controls are created by field initializers, so they already exist when `Govde` places
    /// them and when `Yukle` fills them.
    /// </summary>
    private readonly TextBox _kod = IkUi.Kutu(120), _ad = IkUi.Kutu(260), _tutar = IkBtUi.SayiKutu(140), _muh = IkUi.Kutu(160), _sira = IkUi.Kutu(80), _ack = IkUi.Kutu(676);
    private readonly ComboBox _tur = IkUi.Combo(260), _hs = IkUi.Combo(260), _hes = IkUi.Combo(260), _ist = IkUi.Combo(260);
    private readonly CheckBox _sgk = IkUi.Kutucuk("SGK primine tabi"), _gv = IkUi.Kutucuk("Gelir vergisine tabi"), _dv = IkUi.Kutucuk("Damga vergisine tabi");

    public IkEkOdemeKartForm(IkEkOdemeTanim x)
    {
        _x = x;
        ClientSize = new Size(860, 440);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(p, 0, 0, "Kodu", _kod, 0);
        IkUi.Alan(p, 1, 0, "Adı", _ad, 260);
        IkUi.Alan(p, 0, 1, "Türü", _tur, 260);
        IkUi.Alan(p, 1, 1, "Brüt / Net", _hs, 260);
        IkUi.Alan(p, 0, 2, "Hesaplama", _hes, 260);
        IkUi.Alan(p, 1, 2, "Vergi İstisnası", _ist, 260);
        IkUi.Alan(p, 0, 3, "Varsayılan Tutar / %", _tutar, 0);
        IkUi.Alan(p, 1, 3, "Muhasebe Hesabı", _muh, 0);
        // The three tax and premium checkboxes share row 4 and are placed by hand at fixed x
        // positions, because `IkUi.Alan` places one labelled control per cell.
        _sgk.Location = new Point(150, IkUi.Y(4) + 2);
        p.Controls.Add(_sgk);
        _gv.Location = new Point(350, IkUi.Y(4) + 2);
        p.Controls.Add(_gv);
        _dv.Location = new Point(570, IkUi.Y(4) + 2);
        p.Controls.Add(_dv);
        IkUi.Alan(p, 0, 5, "Sıra", _sira, 0);
        IkUi.Alan(p, 0, 6, "Açıklama", _ack, 0);
        p.Controls.Add(IkUi.Not("Net ek ödeme bordroda brüte tamamlanır. Yemek / yol istisnası günlük tutarı Bordro Parametreleri'nden gelir. " +
                                "Kesintiler (BES, sendika, icra, avans) net ücretten düşülür. Varsayılan tutar ve muhasebe hesabı firmaya özeldir.",
            14, IkUi.Y(7), 820, 44));
        return p;
    }

    protected override void Yukle()
    {
        IkUi.Doldur(_tur, IkTanimServis.EkOdemeTurleri, _x.Tur);
        IkUi.Doldur(_hs, IkTanimServis.HesapSekilleri, _x.HesapSekli);
        IkUi.Doldur(_hes, IkTanimServis.HesaplamaTurleri, _x.Hesaplama);
        IkUi.Doldur(_ist, IkTanimServis.IstisnaTurleri, _x.IstisnaTuru);
        _kod.Text = _x.Kodu;
        _ad.Text = _x.Adi;
        // The default amount is shown with 2 decimals.
        _tutar.Text = IkBtUi.Sayi(_x.VarsayilanTutar, 2);
        _muh.Text = _x.MuhHesapKodu;
        // A `Sira` of 0 or less is shown as an empty box, not as "0".
        _sira.Text = _x.Sira > 0 ? _x.Sira.ToString() : "";
        _ack.Text = _x.Aciklama;
        _sgk.Checked = _x.SgkTabi; _gv.Checked = _x.GvTabi; _dv.Checked = _x.DvTabi;
        // `MerkezId > 0` means the record came from the central catalogue; the status line warns
        // the user about how later central updates treat it.
        if (_x.MerkezId > 0)
            DurumYaz("Merkezden geldi — tutar / hesap dışındaki değişiklikte merkez güncellemesi bu kaydı artık ezmez.");
    }

    protected override bool Kaydet()
    {
        // Only emptiness is checked, after trimming; a failed check warns, focuses the field and
        // returns `false` before any field of the record is touched.
        if (_kod.Text.Trim().Length == 0) { Uyar("Kodu girin.", _kod); return false; }
        if (_ad.Text.Trim().Length == 0) { Uyar("Adı girin.", _ad); return false; }
        // If `TryParse` fails, `sira` is left at 0. So an empty box, "abc" or "40000" (beyond the
        // range of `short`) is all saved as 0, which `Yukle` later shows as empty.
        short.TryParse(_sira.Text.Trim(), out var sira);
        _x.Kodu = _kod.Text; _x.Adi = _ad.Text;
        // The four type fields are read back from the combos that `Yukle` filled from the
        // `IkTanimServis` lists.
        _x.Tur = IkUi.Id(_tur); _x.HesapSekli = IkUi.Id(_hs); _x.Hesaplama = IkUi.Id(_hes); _x.IstisnaTuru = IkUi.Id(_ist);
        _x.VarsayilanTutar = IkBtUi.Oku(_tutar); _x.MuhHesapKodu = _muh.Text; _x.Sira = sira; _x.Aciklama = _ack.Text;
        _x.SgkTabi = _sgk.Checked; _x.GvTabi = _gv.Checked; _x.DvTabi = _dv.Checked;
        // The record is saved only after every field has been assigned; `true` reports a
        // successful save to the base form.
        IkTanimServis.EkOdemeKaydet(_x);
        return true;
    }
}
