/*
 * Edits the stored connection URL, admin e-mail and password for the receipt service. Yukle fills
 * the three boxes from the saved settings, Govde lays them out as labelled rows, and Kaydet checks
 * the URL scheme before writing all three back.
 */
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>TalvoVia bağlantı ayarları.</summary>
public sealed class KantinBakiyeAyarForm : BaseKartForm
{
    private readonly TextBox _url, _eposta, _sifre;
    protected override string EkranBaslik => "TalvoVia Bağlantı Ayarları";

    public KantinBakiyeAyarForm()
    {
        _url = Kutu(400);
        _eposta = Kutu(400);
        // Built like the boxes from Kutu, except that typed characters are masked with the system
        // password character.
        _sifre = new TextBox { Size = new Size(400, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin, UseSystemPasswordChar = true };
        ClientSize = new Size(560, 260);
    }

    protected override Control Govde()
    {
        // Rows are 42 pixels apart from a top of 20, so row 0 sits at 20, row 2 at 104, and the
        // hint label below row 3 at 146 + 6 = 152.
        int Y(int r) => 20 + r * 42;
        var kap = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        kap.Controls.Add(Etiket("TalvoVia URL", 16, Y(0))); Yerlestir(kap, _url, 130, Y(0));
        kap.Controls.Add(Etiket("Yönetici E-posta", 16, Y(1))); Yerlestir(kap, _eposta, 130, Y(1));
        kap.Controls.Add(Etiket("Yönetici Şifre", 16, Y(2))); Yerlestir(kap, _sifre, 130, Y(2));
        kap.Controls.Add(new Label
        {
            Text = "Örn: https://kantin.okul.example — dekont görüntüleme için TALVOVIA'e\nyönetici (NOVAUSER e-posta/şifre) girişi gerekir.",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F, FontStyle.Italic),
            Location = new Point(16, Y(3) + 6)
        });
        return kap;
    }

    protected override void Yukle()
    {
        var (url, eposta, sifre) = TalvoViaApiServis.AyarlariOku();
        _url.Text = url;
        _eposta.Text = eposta;
        _sifre.Text = sifre;
    }

    protected override bool Kaydet()
    {
        string url = _url.Text.Trim();
        if (url.Length > 0 && !url.StartsWith("http://") && !url.StartsWith("https://")) { Uyar("URL http:// ya da https:// ile başlamalı.", _url); return false; }
        // The e-mail is trimmed, but the password is stored exactly as typed, so leading or
        // trailing spaces in it are kept.
        TalvoViaApiServis.AyarlariKaydet(url, _eposta.Text.Trim(), _sifre.Text);
        return true;
    }

    private static Label Etiket(string t, int x, int y) => new()
    { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F), Location = new Point(x, y + 4) };
    private static void Yerlestir(Control kap, Control c, int x, int y) { c.Location = new Point(x, y); kap.Controls.Add(c); }
    private static TextBox Kutu(int w) => new()
    { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin };
}
