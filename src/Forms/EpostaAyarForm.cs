/*
 * A modal dialog that edits the outgoing SMTP account, the reconciliation mail template (subject
 * and body) and the reconciliation web address. On Load, Doldur fills every field from MailServis,
 * ParamServis and MutabakatMail. Kaydet and Test both call Oku first, which checks the port, the
 * server and the sender and builds an SmtpAyar, or warns, focuses the bad field and returns null.
 * Kaydet stores all three parts and closes with OK. Test sends a message with the values on
 * screen, whether or not they have been saved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class EpostaAyarForm : Form
{
    /// <summary>
    /// Plain single-line inputs, all made through UretimUi.Kutu; the password box is declared apart
    /// because it is built by hand with a masked character.
    /// </summary>
    private readonly TextBox _sunucu, _port, _kullanici, _gonderen, _gonderenAd, _kopya, _konu, _webAdres;
    private readonly TextBox _sifre;
    private readonly CheckBox _ssl;
    private readonly TextBox _metin;
    private readonly Label _durum;

    public EpostaAyarForm()
    {
        Text = "CyvoDor — E-Posta Ayarları"; StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(720, 640); BackColor = UiTema.Panel; Font = new Font("Segoe UI", 10F);

        var ic = new Panel { Dock = DockStyle.Fill };
        ic.Controls.Add(new Label { Text = "Mutabakat mailleri firmanızın KENDİ e-posta hesabından gönderilir (Gmail/Outlook/Yandex/kurumsal).",
            AutoSize = true, Location = new Point(16, 16), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F) });

        // Maps a row index to a top coordinate: row 0 sits at 60 and each row is 36 pixels lower,
        // so row 3 is at 60 + 3*36 = 168.
        int Y(int r) => 60 + r * 36;
        ic.Controls.Add(UretimUi.Etiket("SMTP Sunucu", 16, Y(0)));
        _sunucu = UretimUi.Kutu(260); UretimUi.Yerlestir(ic, _sunucu, 150, Y(0));
        ic.Controls.Add(UretimUi.Etiket("Port", 430, Y(0)));
        _port = UretimUi.Kutu(70); UretimUi.Yerlestir(ic, _port, 480, Y(0));
        _ssl = new CheckBox { Text = "SSL / STARTTLS", AutoSize = true, Checked = true, Location = new Point(560, Y(0) + 3),
            Font = new Font("Segoe UI", 9.5F), ForeColor = UiTema.Metin };
        ic.Controls.Add(_ssl);

        ic.Controls.Add(UretimUi.Etiket("Kullanıcı", 16, Y(1)));
        _kullanici = UretimUi.Kutu(260); UretimUi.Yerlestir(ic, _kullanici, 150, Y(1));
        ic.Controls.Add(UretimUi.Etiket("Şifre", 430, Y(1)));
        _sifre = new TextBox { Size = new Size(260, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F),
            BackColor = UiTema.KutuZemin, UseSystemPasswordChar = true };
        // The width is narrowed after placement so the box ends at 480 + 220 = 700, inside the
        // 720-pixel client width.
        UretimUi.Yerlestir(ic, _sifre, 480, Y(1)); _sifre.Width = 220;

        ic.Controls.Add(UretimUi.Etiket("Gönderen Adres", 16, Y(2)));
        _gonderen = UretimUi.Kutu(260); UretimUi.Yerlestir(ic, _gonderen, 150, Y(2));
        ic.Controls.Add(UretimUi.Etiket("Gönderen Adı", 430, Y(2)));
        // As with the password box, 530 + 170 = 700 keeps this box inside the dialog's right edge.
        _gonderenAd = UretimUi.Kutu(260); UretimUi.Yerlestir(ic, _gonderenAd, 530, Y(2)); _gonderenAd.Width = 170;

        ic.Controls.Add(UretimUi.Etiket("Gizli Kopya (BCC)", 16, Y(3)));
        _kopya = UretimUi.Kutu(260); UretimUi.Yerlestir(ic, _kopya, 150, Y(3));
        ic.Controls.Add(UretimUi.Etiket("Web Adresi", 430, Y(3)));
        _webAdres = UretimUi.Kutu(260); UretimUi.Yerlestir(ic, _webAdres, 530, Y(3)); _webAdres.Width = 170;

        ic.Controls.Add(new Label { Text = "Port 587 + SSL önerilir (465 desteklenmez). Gmail'de \"Uygulama şifresi\" kullanın.",
            AutoSize = true, Location = new Point(150, Y(4) - 6), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F) });

        ic.Controls.Add(new Label { Text = "MUTABAKAT MAİL ŞABLONU", AutoSize = true, Location = new Point(16, Y(5) - 10),
            ForeColor = UiTema.Vurgu, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
        ic.Controls.Add(UretimUi.Etiket("Konu", 16, Y(5) + 14));
        _konu = UretimUi.Kutu(560); UretimUi.Yerlestir(ic, _konu, 150, Y(5) + 14);
        ic.Controls.Add(UretimUi.Etiket("Üst Yazı", 16, Y(6) + 14));
        _metin = new TextBox { Multiline = true, Size = new Size(560, 170), BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        UretimUi.Yerlestir(ic, _metin, 150, Y(6) + 14);
        ic.Controls.Add(new Label { Text = "Değişkenler: {UNVAN} {KODU} {DONEM} {TARIH1} {TARIH2} {BAKIYE} {YON} {DOVIZ} {FIRMA} · Paragrafları boş satırla ayırın.",
            AutoSize = true, Location = new Point(150, Y(6) + 190), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F) });
        var sablon = new LinkLabel { Text = "Varsayılan şablona dön", AutoSize = true, Location = new Point(150, Y(6) + 210) };
        // Resets only the subject and body boxes to the built-in template; nothing is stored until
        // Kaydet runs.
        sablon.LinkClicked += (_, _) =>
        {
            _konu.Text = "{FIRMA} — Cari Hesap Mutabakatı ({TARIH2})";
            // The template is written with \n and converted to \r\n because a multiline TextBox
            // shows a line break only for CRLF; the blank lines separate paragraphs, as the hint
            // label asks.
            _metin.Text = ("Sayın {UNVAN},\n\nÖncelikle firmamızla olan iş birliğiniz için teşekkür ederiz.\n\n"
                + "{DONEM} dönemine ait cari hesap hareketleriniz kayıtlarımızda incelenmiş olup, {TARIH2} tarihi itibarıyla hesabınız {BAKIYE} {DOVIZ} {YON} bakiyesi vermektedir. Ayrıntılar ekteki mutabakat mektubunda yer almaktadır.\n\n"
                + "Kayıtlarınızla karşılaştırarak aşağıdaki düğmelerden birini kullanıp mutabık olup olmadığınızı bildirmenizi rica ederiz. Mutabık olmamanız halinde açıklama bölümüne kendi kayıtlarınızdaki bakiyeyi yazmanız işlemlerimizi hızlandıracaktır.\n\n"
                + "İlginiz için teşekkür eder, iyi çalışmalar dileriz.").Replace("\n", "\r\n");
        };
        ic.Controls.Add(sablon);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTema.Panel };
        var test = new PosButton { Text = "Test Maili Gönder", Size = new Size(170, 38), Location = new Point(16, 8),
            Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        _durum = new Label { AutoSize = true, Location = new Point(196, 18), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = UiTema.MetinSoluk };
        var kaydet = new PosButton { Text = "Kaydet", Size = new Size(120, 38), Location = new Point(460, 8),
            Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        var kapat = new PosButton { Text = "Kapat", Size = new Size(110, 38), Location = new Point(590, 8), Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin };

        test.Click += (_, _) => Test();
        // The dialog closes with OK only when validation and every save step succeed; otherwise it
        // stays open with the user's input intact.
        kaydet.Click += (_, _) => { if (Kaydet()) { DialogResult = DialogResult.OK; Close(); } };
        kapat.Click += (_, _) => Close();
        alt.Controls.AddRange(new Control[] { test, _durum, kaydet, kapat });

        Controls.Add(ic);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "E-Posta Ayarları", 46, null));
        EnterGecis.Uygula(this, _metin);
        // Fields are filled on Load, so they show the stored settings each time the dialog is
        // opened.
        Load += (_, _) => Doldur();
    }

    private void Doldur()
    {
        var a = MailServis.AyarOku();
        _sunucu.Text = a.Sunucu; _port.Text = a.Port.ToString(); _ssl.Checked = a.Ssl;
        _kullanici.Text = a.Kullanici; _sifre.Text = a.Sifre;
        _gonderen.Text = a.GonderenAdres; _gonderenAd.Text = a.GonderenAd; _kopya.Text = a.KopyaAdres;
        // When no web address is stored, the built-in default is shown; Kaydet stores an empty
        // string for that default, so it is never written as a value.
        _webAdres.Text = ParamServis.Metin("MutabakatWebAdres", "https://app.portal.example");
        var (k, g) = MutabakatMail.SablonOku();
        // The stored body uses \n line breaks and is converted to CRLF so the multiline box shows
        // its paragraphs.
        _konu.Text = k; _metin.Text = g.Replace("\n", "\r\n");
    }

    /// <summary>
    /// Checks run in order (port, server, sender), and the first failure wins. Non-numeric or
    /// non-positive ports such as "abc" or "0" are rejected. The password is the only value not
    /// trimmed, so spaces in it are kept.
    /// </summary>
    private SmtpAyar? Oku()
    {
        if (!int.TryParse(_port.Text.Trim(), out int port) || port <= 0) { Uyar("Port sayı olmalı (genelde 587).", _port); return null; }
        if (_sunucu.Text.Trim().Length == 0) { Uyar("SMTP sunucusunu yazın (ör. smtp.gmail.com).", _sunucu); return null; }
        // The sender field must yield exactly one address from MailServis.Adresler, so zero
        // addresses or several both fail.
        if (MailServis.Adresler(_gonderen.Text).Count != 1) { Uyar("Gönderen adres geçerli bir e-posta olmalı.", _gonderen); return null; }
        return new SmtpAyar
        {
            Sunucu = _sunucu.Text.Trim(), Port = port, Ssl = _ssl.Checked,
            Kullanici = _kullanici.Text.Trim(), Sifre = _sifre.Text,
            GonderenAdres = _gonderen.Text.Trim(), GonderenAd = _gonderenAd.Text.Trim(), KopyaAdres = _kopya.Text.Trim()
        };
    }

    /// <summary>
    /// Writes the SMTP settings, then the template, then the web address. An exception at any step
    /// shows a warning and returns false, and nothing here undoes the steps already written.
    /// </summary>
    private bool Kaydet()
    {
        var a = Oku(); if (a is null) return false;
        try
        {
            MailServis.AyarKaydet(a);
            MutabakatMail.SablonKaydet(_konu.Text, _metin.Text);
            // Trailing slashes are removed so the value compares equal to the default when the
            // user typed it with a slash.
            string web = _webAdres.Text.Trim().TrimEnd('/');
            ParamServis.Kaydet("E-Posta", "MutabakatWebAdres", web == "https://app.portal.example" ? "" : web);
            return true;
        }
        catch (Exception ex) { Uyar("Kaydedilemedi: " + ex.Message); return false; }
    }

    /// <summary>
    /// Sends with the unsaved values from Oku, so settings can be tried before Kaydet.
    /// </summary>
    private void Test()
    {
        var a = Oku(); if (a is null) return;
        // The test goes to the BCC address when one is set, otherwise back to the sender itself.
        string alici = a.KopyaAdres.Length > 0 ? a.KopyaAdres : a.GonderenAdres;
        try
        {
            // DoEvents lets the wait cursor and the "sending" status paint before the blocking
            // send call runs on the UI thread.
            UseWaitCursor = true; _durum.ForeColor = UiTema.MetinSoluk; _durum.Text = "Gönderiliyor…"; Application.DoEvents();
            MailServis.Gonder(a, alici, "CyvoDor — Test Maili", "<p>Bu bir test mailidir. CyvoDor e-posta ayarlarınız çalışıyor.</p>", null);
            _durum.ForeColor = UiTema.Basari; _durum.Text = "Test maili gönderildi: " + alici;
        }
        catch (Exception ex)
        {
            _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Gönderilemedi";
            // The inner exception's message, when present, is added on its own line below the
            // outer message.
            Mesaj.Goster(this, "Test maili gönderilemedi:\n" + ex.Message + (ex.InnerException is { } i ? "\n" + i.Message : ""), "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// This overload also moves focus to the field that failed validation; the other is used for
    /// save errors, which have no field to focus.
    /// </summary>
    private void Uyar(string m, Control c) { Mesaj.Goster(this, m, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); c.Focus(); }

    private void Uyar(string m) { Mesaj.Goster(this, m, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
}
