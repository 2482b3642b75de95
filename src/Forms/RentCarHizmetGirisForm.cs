/*
 * Dialog that asks for one extra service line on a rental card, a description and an amount, and
 * on success exposes them through the read-only Aciklama and Tutar properties for the caller to
 * read.
 */
namespace ElmeMex.Masaustu.Forms;

/// <summary>Kiralama kartına ek hizmet satırı girişi: açıklama + tutar.</summary>
public sealed class RentCarHizmetGirisForm : BaseKartForm
{
    protected override string EkranBaslik => "Ek Hizmet";
    protected override string KaydetMetni => "✓  F5 Ekle";

    private readonly TextBox _aciklama = TanimUi.Kutu(320);
    private readonly TextBox _tutar = TanimUi.Kutu(140);

    public string Aciklama { get; private set; } = "";
    public decimal Tutar { get; private set; }

    public RentCarHizmetGirisForm()
    {
        ClientSize = new Size(500, 220);
    }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(govde, "Açıklama", _aciklama, 0);
        TanimUi.Satir(govde, "Tutar", _tutar, 1);
        return govde;
    }

    protected override bool Kaydet()
    {
        var aciklama = _aciklama.Text.Trim();
        if (aciklama.Length == 0) { Uyar("Hizmet açıklaması boş olamaz.", _aciklama); return false; }
        // An amount that fails to parse, is zero or is negative all keep the dialog open.
        if (!UretimUi.Sayi(_tutar.Text, out var tutar) || tutar <= 0) { Uyar("Geçerli bir tutar giriniz.", _tutar); return false; }
        Aciklama = aciklama;
        // Rounded away from zero to two places, so 12.345 becomes 12.35 and not 12.34.
        Tutar = Math.Round(tutar, 2, MidpointRounding.AwayFromZero);
        return true;
    }
}
