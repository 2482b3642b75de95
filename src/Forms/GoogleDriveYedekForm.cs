/*
 * Shows a Google Drive connection dialog and, when automatic database backup is available for this
 * company, lets the user edit and save a backup schedule, remove the scheduled task or run a
 * backup now. The constructor reads YedeklemeServis.KullanilabilirMi once into _yedeklemeVar. That
 * flag sets the dialog height, decides whether Govde builds the schedule controls, and decides
 * which handlers are wired. On Load, Yukle fills the fields from the saved settings, then
 * DurumTazele redraws the connection, task and last-run labels from the service. Each handler that
 * reaches the service calls DurumTazele afterwards. The two async handlers disable their button
 * and run the shared spinner around the awaited call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElmeMex.Masaustu.Yedekleme;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Google Drive otomatik yedekleme — tek butonlu kurulum. Bağlan → ayarla →
/// "Şimdi Yedekle" / "Zamanlamayı İptal Et"; son durum ve çıktı burada. Zamanlanan
/// iş bu ekran kapansa da arka planda düzenli çalışmaya devam eder.</summary>
public sealed class GoogleDriveYedekForm : Form
{
    /// <summary>
    /// Read only once, in the constructor, and every later branch checks this copy. If availability
    /// changes while the dialog is open, the dialog does not notice until it is reopened.
    /// </summary>
    private readonly bool _yedeklemeVar;   // bu firma için otomatik veritabanı yedekleme kullanılabilir mi

    private readonly Label _durumDrive = new() { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    private readonly PosButton _baglanBtn = new()
    {
        Text = "Google Drive'a Bağlan", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
        Size = new Size(220, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };

    /// <summary>
    /// The default is 02:00 today. Yukle, OnizlemeGuncelle and KaydetTik only ever read TimeOfDay,
    /// so the date part never matters.
    /// </summary>
    private readonly DateTimePicker _saat = new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
        Width = 90, Value = DateTime.Today.AddHours(2),
    };
    /// <summary>
    /// Valid range is 1 to 24 hours. Yukle clamps stored values into this range, and
    /// OnizlemeGuncelle treats 24 as a single run per day.
    /// </summary>
    private readonly NumericUpDown _araSaat = new() { Minimum = 1, Maximum = 24, Value = 8, Width = 70 };
    private readonly Label _onizleme = new() { AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) };
    /// <summary>
    /// Retention is 1 to 365 days. Yukle clamps the stored value to these bounds before assigning
    /// it.
    /// </summary>
    private readonly NumericUpDown _saklamaGun = new() { Minimum = 1, Maximum = 365, Value = 14, Width = 70 };
    private readonly TextBox _klasor = new() { Width = 340, Font = new Font("Segoe UI", 9.5f) };

    private readonly PosButton _kaydetBtn = new()
    {
        Text = "Kaydet", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
        Size = new Size(140, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };
    private readonly PosButton _simdiBtn = new()
    {
        Text = "Şimdi Yedekle", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
        Size = new Size(140, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };
    private readonly PosButton _iptalBtn = new()
    {
        Text = "Zamanlamayı İptal Et", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu,
        Size = new Size(180, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };
    private readonly Label _gorevDurum = new() { AutoSize = true, Font = new Font("Segoe UI", 9f) };
    private readonly Label _sonDurum = new() { AutoSize = true, Font = new Font("Segoe UI", 9.5f) };
    private readonly TextBox _cikti = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 170,
        Font = new Font("Consolas", 8.5f), BackColor = Color.White,
    };
    /// <summary>
    /// The connect and backup operations share this one spinner, started and stopped by BaglanTik
    /// and SimdiYedekleTik.
    /// </summary>
    private readonly NovaSpinner _spinner = new("Yedekleniyor…", 96);

    public GoogleDriveYedekForm()
    {
        _yedeklemeVar = YedeklemeServis.KullanilabilirMi;

        Text = "CyvoDor — Google Drive Bağlantısı";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        // The full schedule UI needs 652 pixels of height; without backup, only the info text and
        // the connection row are shown, so 200 is enough.
        ClientSize = new Size(560, _yedeklemeVar ? 652 : 200);
        BackColor = UiTema.Arkaplan; Font = new Font("Segoe UI", 10f);

        Controls.Add(Govde());
        Controls.Add(UiTema.BaslikBar(this, "Google Drive Bağlantısı", 48, null));
        Controls.Add(_spinner);

        _baglanBtn.Click += async (_, _) => await BaglanTik();
        if (_yedeklemeVar)
        {
            // Schedule handlers are wired only when the controls exist. Without backup, only the
            // connect button responds.
            _kaydetBtn.Click += (_, _) => KaydetTik();
            _simdiBtn.Click += async (_, _) => await SimdiYedekleTik();
            _iptalBtn.Click += (_, _) => IptalTik();
            // Any change to the start time or interval rebuilds the preview line, which KaydetTik
            // later quotes back in its message.
            _saat.ValueChanged += (_, _) => OnizlemeGuncelle();
            _araSaat.ValueChanged += (_, _) => OnizlemeGuncelle();
        }
        // Yukle runs on Load, not in the constructor, so the saved values are applied after all
        // controls are built.
        Load += (_, _) => Yukle();
    }

    private Panel Govde()
    {
        var g = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 16), BackColor = UiTema.Arkaplan };

        // The info text and its height depend on the flag, because the no-backup text is longer
        // and needs more room.
        var bilgi = new Label
        {
            Dock = DockStyle.Top, Height = _yedeklemeVar ? 44 : 56, AutoSize = false,
            Text = _yedeklemeVar
                ? "Yerel veritabanınız düzenli aralıklarla, KENDİ Google Drive hesabınıza "
                + "yedeklenir (yalnız bu uygulamanın oluşturduğu dosyalar görünür — Drive'ın geri kalanına erişilmez)."
                : "Google Drive hesabınıza bağlanın — liste ekranlarındaki \"Belge\" özelliği eklediğiniz dosyaları burada saklar (yalnız bu uygulamanın oluşturduğu dosyalar görünür). Otomatik veritabanı yedeklemesi bu firma için kullanılamaz (merkez veritabanınız zaten otomatik yedekleniyor).",
            ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f),
        };
        g.Controls.Add(bilgi);

        var durumSatir = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, BackColor = UiTema.Arkaplan };
        _durumDrive.Margin = new Padding(0, 8, 16, 0); durumSatir.Controls.Add(_durumDrive);
        _baglanBtn.Margin = new Padding(0, 2, 0, 0); durumSatir.Controls.Add(_baglanBtn);
        g.Controls.Add(durumSatir);

        g.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });

        if (!_yedeklemeVar)
            // Otomatik veritabanı yedekleme bu firma için kullanılmıyor — yalnız Google Drive
            // bağlantısı gösterilir; zamanlama alanları ve "Şimdi Yedekle"/"İptal" eklenmez.
            return g;

        var zaman = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = UiTema.Arkaplan };
        zaman.Controls.Add(new Label { Text = "Başlangıç Saati:", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin, Margin = new Padding(0, 8, 8, 0) });
        _saat.Margin = new Padding(0, 5, 16, 0); zaman.Controls.Add(_saat);
        zaman.Controls.Add(new Label { Text = "Her Kaç Saatte Bir:", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin, Margin = new Padding(0, 8, 8, 0) });
        _araSaat.Margin = new Padding(0, 5, 0, 0); zaman.Controls.Add(_araSaat);
        g.Controls.Add(zaman);

        _onizleme.Dock = DockStyle.Top;
        g.Controls.Add(_onizleme);

        g.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });

        var saklama = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = UiTema.Arkaplan };
        saklama.Controls.Add(new Label { Text = "Saklama Süresi (gün):", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin, Margin = new Padding(0, 8, 8, 0) });
        _saklamaGun.Margin = new Padding(0, 5, 0, 0); saklama.Controls.Add(_saklamaGun);
        saklama.Controls.Add(new Label { Text = "gün geçmiş yedekler Drive'dan otomatik silinir.", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(8, 8, 0, 0) });
        g.Controls.Add(saklama);

        g.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });

        var klasor = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = UiTema.Arkaplan };
        klasor.Controls.Add(new Label { Text = "Hedef Klasör (Drive):", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin, Margin = new Padding(0, 8, 8, 0) });
        _klasor.Margin = new Padding(0, 5, 0, 0); klasor.Controls.Add(_klasor);
        g.Controls.Add(klasor);

        g.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });

        var butonlar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, WrapContents = false, BackColor = UiTema.Arkaplan };
        butonlar.Controls.Add(_kaydetBtn);
        _simdiBtn.Margin = new Padding(8, 0, 0, 0); butonlar.Controls.Add(_simdiBtn);
        _iptalBtn.Margin = new Padding(8, 0, 0, 0); butonlar.Controls.Add(_iptalBtn);
        g.Controls.Add(butonlar);

        g.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
        _gorevDurum.Dock = DockStyle.Top; g.Controls.Add(_gorevDurum);

        g.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8 });
        _sonDurum.Dock = DockStyle.Top; g.Controls.Add(_sonDurum);

        g.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6 });
        _cikti.Dock = DockStyle.Fill;
        g.Controls.Add(_cikti);
        return g;
    }

    private void Yukle()
    {
        if (_yedeklemeVar)
        {
            // A null result means nothing has been saved yet. In that case only the folder gets a
            // value, from VarsayilanKlasor, and the other fields keep their defaults of 02:00,
            // every 8 hours and 14 days.
            YedeklemeServis.Ayarlar? s = YedeklemeServis.AyarlariOku();
            if (s != null)
            {
                _saat.Value = DateTime.Today.Add(s.BaslangicSaati);
                // NumericUpDown.Value throws if given a value outside Minimum..Maximum. Clamping
                // turns a stored 48 into 24 and a stored 0 into 1 instead.
                _araSaat.Value = Math.Clamp(s.AraSaat, (int)_araSaat.Minimum, (int)_araSaat.Maximum);
                _saklamaGun.Value = Math.Clamp(s.SaklamaGun, (int)_saklamaGun.Minimum, (int)_saklamaGun.Maximum);
                _klasor.Text = s.DriveKlasor;
            }
            else
                _klasor.Text = YedeklemeServis.VarsayilanKlasor();
            // Called explicitly because the assignments above may not change any value, and in the
            // null case they do not touch the time controls, so no ValueChanged event would build
            // the preview.
            OnizlemeGuncelle();
        }
        // Runs in both modes; the method itself decides how much to refresh.
        DurumTazele();
    }

    /// <summary>Başlangıç saati + her N saatte bir ile bir gün içinde çalışacak saatleri önizler.</summary>
    private void OnizlemeGuncelle()
    {
        TimeSpan baslangic = _saat.Value.TimeOfDay;
        int aralik = (int)_araSaat.Value;

        var saatler = new List<string>();
        if (aralik >= 24)
            saatler.Add(baslangic.ToString(@"hh\:mm"));
        else
        {
            // Gives ceil(24 / interval) runs per day. For an interval of 8: 1439/480 = 2, plus 1 =
            // 3 runs. For 7: 1439/420 = 3, plus 1 = 4 runs. For 1: 23 + 1 = 24 runs. Using 1439
            // rather than 1440 stops an exact divisor such as 8 from adding a fourth run that
            // would land on the start time again.
            int adet = 1439 / (aralik * 60) + 1;   // bir günde kaç çalışmanın sığdığı
            for (int i = 0; i < adet; i++)
            {
                // The modulo wraps times past midnight. With a start of 22:00 and an interval of
                // 5, there are 5 runs: 22:00, 03:00, 08:00, 13:00, 18:00.
                TimeSpan calisma = TimeSpan.FromHours((baslangic.TotalHours + i * aralik) % 24);
                saatler.Add(calisma.ToString(@"hh\:mm"));
            }
        }
        _onizleme.Text = "Çalışma saatleri: " + string.Join(", ", saatler);
    }

    private void DurumTazele()
    {
        // The connection state is read fresh from the service on each refresh; it is not cached in
        // the form.
        bool bagli = YedeklemeServis.DriveBagliMi;
        _durumDrive.Text = bagli ? "✓ Google Drive'a bağlı" : "✗ Google Drive'a bağlı değil";
        _durumDrive.ForeColor = bagli ? Color.FromArgb(16, 185, 129) : UiTema.Tehlike;
        _baglanBtn.Text = bagli ? "Yeniden Bağlan" : "Google Drive'a Bağlan";

        if (!_yedeklemeVar)
            // Bu firma için otomatik veritabanı yedekleme kullanılmıyor — yalnız Drive
            // bağlantısı durumu gösterilir (yukarıdaki _durumDrive). Zamanlama/son-durum
            // satırları atlanır.
            return;

        // Task existence is queried from the service each time, so the label reflects removals
        // made outside this dialog too.
        bool gorev = YedeklemeServis.GorevVarMi();
        _gorevDurum.Text = gorev
            ? "✓ Zamanlanmış görev AKTİF — otomatik çalışır."
            : "✗ Zamanlanmış görev yok (iptal edilmiş ya da hiç kaydedilmemiş).";
        _gorevDurum.ForeColor = gorev ? Color.FromArgb(16, 185, 129) : UiTema.MetinSoluk;
        // Cancel can only be clicked when there is a scheduled task to remove.
        _iptalBtn.Enabled = gorev;

        YedeklemeServis.Durum? d = YedeklemeServis.SonDurum();
        // A null status means no backup has run yet; the label falls back to a muted notice.
        if (d == null) { _sonDurum.Text = "Henüz hiç yedekleme çalışmadı."; _sonDurum.ForeColor = UiTema.MetinSoluk; }
        else
        {
            _sonDurum.Text = (d.Basarili ? "✓ " : "✗ ") + $"Son yedekleme: {d.Zaman:dd.MM.yyyy HH:mm} — {d.Mesaj}";
            _sonDurum.ForeColor = d.Basarili ? Color.FromArgb(16, 185, 129) : UiTema.Tehlike;
        }
    }

    private async Task BaglanTik()
    {
        // The button is disabled before the await so it cannot start a second connection while the
        // browser consent is still pending.
        _baglanBtn.Enabled = false;
        _durumDrive.Text = "Tarayıcıda Google hesabınızla giriş yapıp izin verin…";
        _durumDrive.ForeColor = UiTema.MetinSoluk;
        _spinner.Baslat("Tarayıcı bekleniyor…");
        (bool ok, string mesaj) = await YedeklemeServis.DriveyeBaglanAsync();
        _spinner.Bitir();
        _baglanBtn.Enabled = true;
        // The labels are refreshed before the message box opens, so the dialog behind it already
        // shows the new connection state.
        DurumTazele();
        Mesaj.Goster(this, mesaj, "CyvoDor", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void KaydetTik()
    {
        // Saving is refused until Drive is connected. Nothing is stored, and no refresh is done,
        // on this path.
        if (!YedeklemeServis.DriveBagliMi)
        {
            Mesaj.Goster(this, "Önce Google Drive'a bağlanın.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        TimeSpan baslangic = _saat.Value.TimeOfDay;
        int aralik = (int)_araSaat.Value;
        // Values are read straight from the controls. The folder text is passed as typed, with no
        // trimming or validation here.
        bool ok = YedeklemeServis.AyarlariKaydet((int)_saklamaGun.Value, baslangic, aralik, _klasor.Text);

        Mesaj.Goster(this,
            ok ? "Ayarlar kaydedildi. " + _onizleme.Text + " (her gün)."
               : "Ayarlar kaydedildi ama zamanlanmış görev kurulamadı — Windows Görev Zamanlayıcı yetkilerini kontrol edin.",
            "CyvoDor", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        // Refreshes the labels so the task label and the Cancel button reflect whether the task
        // was created.
        DurumTazele();
    }

    private void IptalTik()
    {
        // Any answer other than Yes returns at once and leaves the scheduled task untouched.
        if (Mesaj.Goster(this,
                "Zamanlanmış görev kaldırılsın mı? Otomatik/tekrarlayan yedekleme durur.\n\n" +
                "Ayarlar ve Google Drive bağlantısı SAKLANIR — \"Şimdi Yedekle\" ile elle test edebilir, " +
                "\"Kaydet\" ile istediğiniz zaman yeniden zamanlayabilirsiniz.",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Only the scheduled task is removed. The message tells the user that the settings and the
        // Drive connection stay, so Save can schedule again later.
        bool ok = YedeklemeServis.GorevSil();
        Mesaj.Goster(this,
            ok ? "Zamanlanmış görev kaldırıldı — otomatik yedekleme durdu." : "Görev kaldırılamadı — Windows Görev Zamanlayıcı yetkilerini kontrol edin.",
            "CyvoDor", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        DurumTazele();
    }

    private async Task SimdiYedekleTik()
    {
        _simdiBtn.Enabled = false;
        // The placeholder stays in the output box until the awaited backup returns and overwrites
        // it.
        _cikti.Text = "Yedekleme başlatıldı, bekleyin (büyük veritabanlarında birkaç dakika sürebilir)…";
        _spinner.Baslat(null);
        (bool ok, string mesaj) = await YedeklemeServis.SimdiYedekleAsync();
        _spinner.Bitir();
        _simdiBtn.Enabled = true;
        // The service message is written to the output box on success and on failure alike. The
        // failure dialog points the user to this box for details.
        _cikti.Text = mesaj;
        // Refreshed before the message box opens, so the last-run label already shows this
        // backup's result.
        DurumTazele();
        Mesaj.Goster(this, ok ? "Yedekleme başarılı." : "Yedekleme başarısız — ayrıntı için aşağıdaki çıktıya bakın.", "CyvoDor", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
