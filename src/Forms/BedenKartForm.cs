/*
 * Edits one size definition in a modal card. An existing record fills the two boxes from its Kod
 * and Ad, and a null record starts them empty. On save, both texts go to the service together with
 * the record id.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Beden kartı — Beden + Açıklama.</summary>
public sealed class BedenKartForm : BaseKartForm
{
    private readonly BedenTanim? _b;
    protected override string EkranBaslik => _b == null ? "Yeni Beden" : "Beden Düzelt";

    private readonly TextBox _beden = TanimUi.Kutu(140);
    private readonly TextBox _aciklama = TanimUi.Kutu(300);

    /// <summary>
    /// A null record means a new entry. The same form covers both cases through the title and the
    /// id passed on save.
    /// </summary>
    public BedenKartForm(BedenTanim? b) { _b = b; ClientSize = new Size(620, 280); }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Beden", _beden, 0);
        TanimUi.Satir(p, "Açıklama", _aciklama, 1);
        return p;
    }

    protected override void Yukle()
    {
        if (_b == null) return;
        _beden.Text = _b.Kod;
        _aciklama.Text = _b.Ad;
    }

    protected override bool Kaydet()
    {
        // Id 0 marks a new record for the service. Nothing is checked here, so Kaydet returns true
        // whenever the service call does not throw.
        TanimServis.BedenKaydet(_b?.Id ?? 0, _beden.Text, _aciklama.Text);
        return true;
    }
}
