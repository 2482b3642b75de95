/*
 * Shows a dialog for creating or editing a tour guide, optionally tied to an agency: Yukle fills
 * the agency list and copies the record in, and Kaydet checks the name and passes the fields to
 * TurRehberServis.RehberKaydet, with Id 0 for a new guide.
 */
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

public sealed class TurRehberKartForm : BaseKartForm
{
    private readonly TurRehber? _r;
    protected override string EkranBaslik => _r is null ? "Yeni Tur Rehberi" : "Tur Rehberi Düzelt";

    private readonly ComboBox _acenta = TanimUi.Combo(320);
    private readonly TextBox _adSoyad = TanimUi.Kutu(260);
    private readonly TextBox _adres = TanimUi.Kutu(400);
    private readonly TextBox _telefon = TanimUi.Kutu(180);
    private readonly TextBox _email = TanimUi.Kutu(260);

    public TurRehberKartForm(TurRehber? r)
    {
        _r = r;
        ClientSize = new Size(560, 360);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(panel, "Otel / Acente", _acenta, 0);
        TanimUi.Satir(panel, "Ad Soyad", _adSoyad, 1);
        TanimUi.Satir(panel, "Adres", _adres, 2);
        TanimUi.Satir(panel, "Telefon", _telefon, 3);
        TanimUi.Satir(panel, "E-Posta", _email, 4);
        return panel;
    }

    protected override void Yukle()
    {
        // The Id 0 entry stands for a guide with no agency and is selected before the early
        // return, so new guides and guides whose agency is not in the list both land on it.
        _acenta.Items.Add(new TurLookupServis.AcenteOgesi(0, "(Genel — acenta bağımsız)"));
        foreach (var a in TurLookupServis.Acenteler()) _acenta.Items.Add(a);
        _acenta.SelectedIndex = 0;

        if (_r is null) return;
        _adSoyad.Text = _r.AdSoyad;
        _adres.Text = _r.Adres;
        _telefon.Text = _r.Telefon;
        _email.Text = _r.Email;
        foreach (object? oge in _acenta.Items)
            if (oge is TurLookupServis.AcenteOgesi a && a.Id == _r.AcentaId) { _acenta.SelectedItem = a; break; }
    }

    protected override bool Kaydet()
    {
        string ad = _adSoyad.Text.Trim();
        if (ad.Length == 0) { Uyar("Ad Soyad boş olamaz.", _adSoyad); return false; }
        // Only the name is trimmed and required; address, phone and e-mail go as typed, and an
        // empty agency selection also yields 0.
        int acentaId = (_acenta.SelectedItem as TurLookupServis.AcenteOgesi)?.Id ?? 0;

        try
        {
            TurRehberServis.RehberKaydet(_r?.Id ?? 0, acentaId, ad, _adres.Text, _telefon.Text, _email.Text);
        }
        catch (Exception ex)
        {
            Uyar(ex.Message, _adSoyad);
            return false;
        }

        return true;
    }
}
