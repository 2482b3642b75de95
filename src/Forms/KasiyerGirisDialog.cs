/*
 * Modal dialog that hands the current session to another user. The user enters a code and
 * password, Giris passes them to AuthService.KasiyerDegistir, and the dialog closes with OK only
 * on success. The constructor is private, so Goster is the way to open it; it returns whether the
 * switch happened and repaints the owner on success. Each field has a button that opens one shared
 * on-screen keyboard, created on first use and disposed when the dialog closes.
 */
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kasiyer değiştir: programdan çıkmadan oturumu aynı firmadaki başka bir kullanıcıya devreder
/// (AuthService.KasiyerDegistir).
/// </summary>
public sealed class KasiyerGirisDialog : Form
{
    private readonly TextBox _kod = new() { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12f) };
    private readonly TextBox _sifre = new() { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 12f), UseSystemPasswordChar = true };
    private readonly Label _durum = new() { AutoSize = false, ForeColor = UiTema.Tehlike, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    /// <summary>
    /// Created by whichever keyboard button is pressed first and shared by both fields.
    /// </summary>
    private DokunmatikKlavye? _klavye;

    private KasiyerGirisDialog()
    {
        Text = "Kasiyer Giriş";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(420, 300);
        Font = new Font("Segoe UI", 10F);
        BackColor = UiTema.Panel;
        KeyPreview = true;

        var ust = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTema.Marka };
        var k = Oturum.Kullanici;
        // The header shows the current user's name only when someone is signed in.
        ust.Controls.Add(new Label { Text = "🔑 Kasiyer Giriş" + (k != null ? "   (şu an: " + k.AdSoyad + ")" : ""), ForeColor = Color.White, AutoSize = true, Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), Location = new Point(14, 12) });
        Controls.Add(ust);

        Alan("Kullanıcı Kodu", _kod, 60);
        Alan("Şifre", _sifre, 124);
        _durum.Location = new Point(20, 186); _durum.Size = new Size(380, 36);
        Controls.Add(_durum);

        var giris = new PosButton { Text = "✓ Giriş", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Location = new Point(250, 232), Size = new Size(150, 48), Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        giris.Click += (_, _) => Giris();
        var geri = new PosButton { Text = "Geri (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Location = new Point(110, 232), Size = new Size(130, 48) };
        geri.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(giris); Controls.Add(geri);

        KeyDown += (_, e) =>
        {
            // Enter submits from any field because KeyPreview sends keys to the form first;
            // SuppressKeyPress keeps the key from reaching the text box.
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Giris(); }
            else if (e.KeyCode == Keys.Escape) { e.Handled = true; DialogResult = DialogResult.Cancel; Close(); }
        };
        Shown += (_, _) => _kod.Focus();
        FormClosed += (_, _) => _klavye?.Dispose();
    }

    /// <summary>Diyaloğu açar; kasiyer değiştiyse true.</summary>
    public static bool Goster(IWin32Window sahip)
    {
        // The using declaration disposes the dialog once ShowDialog has returned.
        using var d = new KasiyerGirisDialog();
        bool ok = d.ShowDialog(sahip) == DialogResult.OK;
        // Üst çubuk kullanıcı adını her boyamada Oturum'dan okur.
        if (ok && sahip is Control c) c.Invalidate(true);
        return ok;
    }

    private void Alan(string etiket, TextBox tb, int y)
    {
        Controls.Add(new Label { Text = etiket, AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Location = new Point(20, y) });
        tb.Location = new Point(20, y + 22); tb.Size = new Size(330, 32);
        var klavyeBtn = new Button { Text = "⌨", Font = new Font("Segoe UI Symbol", 14f), Size = new Size(40, 30), Location = new Point(358, y + 22),
            FlatStyle = FlatStyle.Flat, BackColor = UiTema.GriButon, ForeColor = UiTema.Metin, TabStop = false };
        // The keyboard is pointed at the field whose button was pressed.
        klavyeBtn.Click += (_, _) => { _klavye ??= new DokunmatikKlavye(); _klavye.Goster(tb, this); };
        Controls.Add(tb); Controls.Add(klavyeBtn);
    }

    private void Giris()
    {
        // The code must have non-blank text and the password must be non-empty. Focus goes to the
        // first missing field.
        if (_kod.Text.Trim().Length == 0 || _sifre.Text.Length == 0)
        { _durum.Text = "Kullanıcı kodu ve şifre zorunludur."; (_kod.Text.Trim().Length == 0 ? _kod : _sifre).Focus(); return; }
        // The wait cursor is shown only during the service call and is reset by finally. An
        // exception from the call is not caught here and leaves the method.
        UseWaitCursor = true;
        GirisSonuc s;
        try { s = AuthService.KasiyerDegistir(_kod.Text, _sifre.Text); }
        finally { UseWaitCursor = false; }
        // On failure the service's message is shown, and the password is selected so it can be
        // retyped.
        if (!s.Basarili) { _durum.Text = s.Mesaj; _sifre.SelectAll(); _sifre.Focus(); return; }
        Mesaj.Bilgi(this, s.Mesaj, "Kasiyer Giriş");
        DialogResult = DialogResult.OK;
        Close();
    }
}
