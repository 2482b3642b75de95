/*
 * Edits one colour definition modally. An existing record fills the code and name boxes from Kod
 * and Ad, and a null record starts them empty. Saving passes both texts and the record id, or 0
 * for a new colour, to the service.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Renk kartı — Renk Kodu + Renk Adı.</summary>
public sealed class RenkKartForm : BaseKartForm
{
    private readonly RenkTanim? _r;
    protected override string EkranBaslik => _r == null ? "Yeni Renk" : "Renk Düzelt";

    private readonly TextBox _kodu = TanimUi.Kutu(140);
    private readonly TextBox _adi = TanimUi.Kutu(300);

    public RenkKartForm(RenkTanim? r) { _r = r; ClientSize = new Size(620, 280); }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Renk Kodu", _kodu, 0);
        TanimUi.Satir(p, "Renk Adı", _adi, 1);
        return p;
    }

    protected override void Yukle()
    {
        if (_r == null) return;
        _kodu.Text = _r.Kod;
        _adi.Text = _r.Ad;
    }

    protected override bool Kaydet()
    {
        // Nothing is validated here, so Kaydet returns true whenever the service call does not
        // throw.
        TanimServis.RenkKaydet(_r?.Id ?? 0, _kodu.Text, _adi.Text);
        return true;
    }
}
