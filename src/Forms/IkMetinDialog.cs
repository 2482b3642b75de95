/*
 * Dialog with one multi-line text box, built on BaseKartForm, which supplies the title, the
 * confirm button text and the body panel. The caller reads the entered text from Metin.
 */
namespace ElmeMex.Masaustu.Forms;

// Tek metin kutulu basit diyalog; sonuç Metin üzerinden okunur.
public sealed class IkMetinDialog : BaseKartForm
{
    private readonly string _baslik;
    private readonly string _etiket;
    private readonly bool _zorunlu;
    private readonly TextBox _metin = IkUi.CokSatir(330, 80);

    /// <summary>
    /// Returns the text with surrounding spaces trimmed, so input made only of spaces reads as
    /// empty.
    /// </summary>
    public string Metin => _metin.Text.Trim();
    protected override string EkranBaslik => _baslik;
    protected override string KaydetMetni => "✓  Tamam";

    public IkMetinDialog(string baslik, string etiket, bool zorunlu)
    {
        _baslik = baslik;
        _etiket = etiket;
        _zorunlu = zorunlu;
        ClientSize = new Size(520, 260);
    }

    protected override Control Govde()
    {
        Panel kok = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(kok, 0, 0, _etiket, _metin, 0);
        return kok;
    }

    /// <summary>
    /// When input is required and Metin is empty, a warning is shown, focus moves to the box, and
    /// false is returned; otherwise it returns true.
    /// </summary>
    protected override bool Kaydet()
    {
        if (_zorunlu && Metin.Length == 0)
        {
            Uyar("Açıklama yazın.", _metin);
            return false;
        }
        return true;
    }
}
