/*
 * A modal dialog whose constructor builds a fixed layout comparing the installed and server
 * versions and showing the release notes. The update button runs GuncelleAsync, which downloads
 * and unpacks through GuncellemeServis.IndirVeAc while reporting progress. It then asks for
 * confirmation, passes Staging to GuncellemeServis.GuncellemeyiUygula and exits the application.
 * The click handler and FormClosing share the _calisiyor flag.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;

namespace ElmeMex.Masaustu.Updater;

/// <summary>
/// Sunucudaki sürümü (NOVA_SURUM) gösterir; "Güncelle" ile paketi indirir, SHA-256 özetini denetler,
/// açar (GuncellemeServis.IndirVeAc) ve güncelleyici script'i başlatıp uygulamayı kapatır.
/// elle=true: Servis menüsünden açıldı (sürüm aynıysa da yeniden kurulabilir);
/// elle=false: açılışta yeni sürüm bulundu (zorunlu sürüm ertelenemez).
/// </summary>
public sealed class GuncellemeDialog : Form
{
    private readonly SurumKaydi _s;
    private readonly bool _elle;
    private readonly ProgressBar _bar = new() { Dock = DockStyle.Bottom, Height = 18, Minimum = 0, Maximum = 100 };
    private readonly Label _durum = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTema.MetinSoluk };
    private readonly PosButton _guncelle = new() { Text = "İndir ve Güncelle", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 190, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
    private readonly PosButton _sonra = new() { Text = "Daha Sonra", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 140, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
    /// <summary>
    /// True while the download runs; FormClosing cancels any close while it is set, and
    /// GuncelleAsync returns at once if it is already set.
    /// </summary>
    private bool _calisiyor;

    /// <summary>İndirilip açılan paketin klasörü (başarılı indirmeden sonra dolu).</summary>
    public string? Staging { get; private set; }

    public GuncellemeDialog(SurumKaydi s, bool elle)
    {
        _s = s; _elle = elle;
        Text = "CyvoDor — Versiyon Güncelle";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(560, 420);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);

        // yeni is true only when both version strings parse and the server's value is greater. A
        // parse failure on either side counts as not newer, so the text offers a reinstall.
        bool yeni = GuncellemeServis.SurumAyristir(s.Surum) is { } a && GuncellemeServis.SurumAyristir(Surum.No) is { } b && a > b;
        var ozet = new Label
        {
            Dock = DockStyle.Top, Height = 64, Padding = new Padding(14, 10, 14, 0), ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Text = $"Kurulu sürüm: v{Surum.No}    ·    Sunucudaki sürüm: v{s.Surum}{(s.Zorunlu ? "  (ZORUNLU)" : "")}\n" +
                   (yeni ? "Yeni sürüm kurulmaya hazır." : "Zaten son sürümü kullanıyorsunuz — yine de yeniden kurabilirsiniz."),
        };
        // CRLF is turned into LF first and then LF into the platform newline, so notes with mixed
        // line endings show each line once without doubling CRLF pairs.
        var notlar = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White, Font = new Font("Segoe UI", 9.5f),
            Text = s.Notlar.Length > 0 ? s.Notlar.Replace("\r\n", "\n").Replace("\n", Environment.NewLine) : "(sürüm notu yok)",
        };
        var govde = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 4, 14, 4), BackColor = UiTema.Panel };
        govde.Controls.Add(notlar);
        govde.Controls.Add(_durum);
        govde.Controls.Add(_bar);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(14, 8, 14, 10), BackColor = UiTema.Panel };
        alt.Controls.Add(_guncelle);
        alt.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
        alt.Controls.Add(_sonra);
        // Açılışta bulunan zorunlu sürüm ertelenemez; Servis menüsünden açıldıysa her zaman kapatılabilir.
        _sonra.Visible = _elle || !s.Zorunlu;

        // Docked controls are laid out in reverse of the order they are added. The title bar,
        // added last, takes the top edge first, ozet sits below it, alt takes the bottom, and
        // govde fills what is left.
        Controls.Add(govde);
        Controls.Add(alt);
        Controls.Add(ozet);
        Controls.Add(UiTema.BaslikBar(this, "Versiyon Güncelle"));

        _sonra.Click += (_, _) => Close();
        _guncelle.Click += async (_, _) => await GuncelleAsync();
        FormClosing += (_, e) => { if (_calisiyor) e.Cancel = true; };
    }

    private async Task GuncelleAsync()
    {
        if (_calisiyor) return;
        _calisiyor = true;
        // Both buttons are disabled before the await so a second click cannot start another
        // download. Each failure path below enables them again and makes Daha Sonra visible, even
        // for a mandatory update.
        _guncelle.Enabled = _sonra.Enabled = false;
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Text = "İndiriliyor…";
        try
        {
            // The Progress<int> is created on the UI thread, so its callback runs there. The value
            // is clamped to 0–100 because ProgressBar.Value throws outside its range; the label
            // shows the raw percentage.
            var ilerleme = new Progress<int>(p => { _bar.Value = Math.Max(0, Math.Min(100, p)); _durum.Text = $"İndiriliyor… %{p}"; });
            Staging = await GuncellemeServis.IndirVeAc(_s, ilerleme);
            _bar.Value = 100;
            _durum.Text = "Paket indirildi, doğrulandı ve açıldı: " + Staging;
        }
        catch (Exception ex)
        {
            _calisiyor = false;
            _guncelle.Enabled = _sonra.Enabled = true;
            _sonra.Visible = true;
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Güncelleme indirilemedi.";
            Mesaj.Goster(this, "Güncelleme indirilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Cleared before the confirmation so the dialog can be closed if the user declines;
        // pressing the button again runs the whole download once more.
        _calisiyor = false;
        if (Mesaj.Goster(this, $"v{_s.Surum} hazır. Uygulama kapanıp güncellenecek ve yeniden açılacak.\nDevam edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            _guncelle.Enabled = _sonra.Enabled = true;
            _sonra.Visible = true;
            return;
        }
        try
        {
            GuncellemeServis.GuncellemeyiUygula(Staging);
        }
        catch (Exception ex)
        {
            _guncelle.Enabled = _sonra.Enabled = true;
            _sonra.Visible = true;
            Mesaj.Goster(this, "Güncelleyici başlatılamadı:\n" + ex.Message + "\n\nAçılan paket: " + Staging,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        DialogResult = DialogResult.OK;
        // Application.Exit raises FormClosing on open forms; _calisiyor is already false here, so
        // this dialog does not cancel the exit.
        Application.Exit();
    }
}
