/*
 * Card dialog for creating or editing a title record. Yukle fills the four boxes from the record
 * it was given, or leaves them empty when that record is null. Kaydet checks the name and passes a
 * new IkUnvan to IkTanimServis.UnvanKaydet.
 */
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Ünvan kartı: Kodu, Adı, Sırası ve Açıklama alınır.
/// </summary>
public sealed class IkUnvanKartForm : BaseKartForm
{
    private readonly IkUnvan? _duzelt;
    protected override string EkranBaslik => _duzelt == null ? "Yeni Ünvan" : "Ünvan Düzelt";
    private readonly TextBox _kod = IkUi.Kutu(120), _ad = IkUi.Kutu(320), _sira = IkUi.Kutu(80),
        _ack = IkUi.Kutu(320);

    public IkUnvanKartForm(IkUnvan? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new System.Drawing.Size(520, 300);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(p, 0, 0, "Kodu", _kod, 0);
        IkUi.Alan(p, 0, 1, "Ünvan", _ad, 0);
        IkUi.Alan(p, 0, 2, "Sıra", _sira, 0);
        IkUi.Alan(p, 0, 3, "Açıklama", _ack, 0);
        p.Controls.Add(IkUi.Not(
            "Ünvan kişinin sıfatıdır (Uzman, Kıdemli, Müdür Yardımcısı…). Kadro / görev tanımı ve SGK meslek kodu Pozisyonlar ekranındadır.",
            14, IkUi.Y(4), 470, 40));
        return p;
    }

    protected override void Yukle()
    {
        var x = _duzelt; if (x is null) return;
        _kod.Text = x.Kodu; _ad.Text = x.Adi;
        // A zero or negative order is shown as an empty box, which Kaydet reads back as 0.
        _sira.Text = x.Sira > 0 ? x.Sira.ToString() : "";
        _ack.Text = x.Aciklama;
    }

    protected override bool Kaydet()
    {
        if (_ad.Text.Trim().Length == 0) { Uyar("Ünvan adını girin.", _ad); return false; }
        // Empty or non-numeric text, or a value outside the short range, leaves sira as 0.
        short.TryParse(_sira.Text.Trim(), out var sira);
        // Id 0 marks a new record, while editing reuses the existing record's Id.
        var id = _duzelt?.Id ?? 0;
        IkTanimServis.UnvanKaydet(new IkUnvan
        {
            Id = id,
            Kodu = _kod.Text,
            Adi = _ad.Text,
            Sira = sira,
            Aciklama = _ack.Text,
        });
        return true;
    }
}
