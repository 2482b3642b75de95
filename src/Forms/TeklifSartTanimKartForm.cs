/*
 * Card for adding or editing one quotation term: a sequence number in a text box and a multi-line
 * term text. They are saved through TeklifServis.SartTanimKaydet, with Id 0 for a new term.
 * Service errors are shown on the card, and the save is reported as not done.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class TeklifSartTanimKartForm : BaseKartForm
{
    private readonly TeklifSartTanim? _t;
    protected override string EkranBaslik => _t is null ? "Yeni Teklif Şartı" : "Teklif Şartı Düzelt";

    private readonly TextBox _sira = TanimUi.Kutu(80);
    private readonly TextBox _metin = new()
    {
        Size = new Size(430, 90),
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 10),
        BackColor = UiTema.KutuZemin,
    };

    public TeklifSartTanimKartForm(TeklifSartTanim? t)
    {
        _t = t;
        ClientSize = new Size(620, 300);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(panel, "Sıra", _sira, 0);
        TanimUi.Satir(panel, "Şart Metni", _metin, 1);
        return panel;
    }

    protected override void Yukle()
    {
        // A new term starts with sequence 0 in the box.
        if (_t is null) { _sira.Text = "0"; return; }
        _sira.Text = _t.Sira.ToString();
        _metin.Text = _t.Metin;
    }

    protected override bool Kaydet()
    {
        // Non-numeric input falls back to 0, so "3" saves as 3 while "abc" or an empty box saves
        // as 0.
        if (!int.TryParse(_sira.Text.Trim(), out var sira)) sira = 0;
        try
        {
            TeklifServis.SartTanimKaydet(_t?.Id ?? 0, _metin.Text, sira);
            return true;
        }
        catch (System.Exception ex)
        {
            // The exception message is shown next to the text box, and false reports the save as
            // failed.
            Uyar(ex.Message, _metin);
            return false;
        }
    }
}
