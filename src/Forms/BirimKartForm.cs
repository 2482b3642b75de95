/*
 * Edits one unit definition modally. An existing record fills the unit and description boxes, and
 * a null record starts them blank. Saving passes both texts with the record id, or 0 for a new
 * one, to the service.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Birim kartı — Birim + Açıklama.</summary>
public sealed class BirimKartForm : BaseKartForm
{
    private readonly BirimTanim? _b;
    protected override string EkranBaslik => _b == null ? "Yeni Birim" : "Birim Düzelt";

    private readonly TextBox _birim = TanimUi.Kutu(180);
    private readonly TextBox _aciklama = TanimUi.Kutu(360);

    public BirimKartForm(BirimTanim? b) { _b = b; ClientSize = new Size(620, 280); }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Birim", _birim, 0);
        TanimUi.Satir(p, "Açıklama", _aciklama, 1);
        return p;
    }

    protected override void Yukle()
    {
        if (_b == null) return;
        _birim.Text = _b.Birim;
        _aciklama.Text = _b.Aciklama;
    }

    protected override bool Kaydet()
    {
        // No checks come before the call, so Kaydet reports success whenever the service does not
        // throw.
        TanimServis.BirimKaydet(_b?.Id ?? 0, _birim.Text, _aciklama.Text);
        return true;
    }
}
