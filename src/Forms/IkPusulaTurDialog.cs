/*
 * Dialog that only lets the user pick a payslip copy type. Its Kaydet saves nothing and returns
 * true.
 */
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Hesap pusulası nüsha türü.</summary>
public sealed class IkPusulaTurDialog : BaseKartForm
{
    private readonly ComboBox _tur = IkUi.Combo(330);

    /// <summary>
    /// The caller reads the choice here, and the selected id is cast straight to IkPusulaTur.
    /// </summary>
    public IkPusulaTur Tur => (IkPusulaTur)IkUi.Id(_tur);

    protected override string EkranBaslik => "Hesap Pusulası";
    protected override string KaydetMetni => "✓  Önizle";

    public IkPusulaTurDialog()
    {
        ClientSize = new Size(540, 220);
    }

    protected override Control Govde()
    {
        var g = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(g, 0, 0, "Nüsha Türü", _tur);
        return g;
    }

    protected override void Yukle() => IkUi.Doldur(_tur, IkPusulaYazdir.Turler, (int)IkPusulaTur.Tek);
    protected override bool Kaydet() => true;   // yalnızca Önizle
}
