/*
 * A WinForms dialog that sets up SQL Express on this machine, or reuses an instance already on it,
 * then prepares a database for the selected BayiFirma and records its connection details in
 * FirmaKartBilgi. The constructor builds the controls and Kur lays them out, wires events and
 * fills defaults. SecimDegisti and SaAlaniGuncelle keep the fields consistent as the user edits
 * them. Baslat validates the inputs, copies them off the controls and runs eight steps on a
 * background task. Log and Bildir marshal progress back to the UI thread. _calisiyor blocks
 * closing during a run, and _tamamlandi decides the dialog result.
 */
using System.Text.RegularExpressions;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Müşterinin kendi sunucusuna CyvoDor SQL kurar (tam otomatik).
/// Kasalar ve masaüstü bu SQL'e bağlanır.
/// </summary>
internal sealed class YerelSunucuKurForm : Form
{
    /// <summary>
    /// Sentinel item added to _ornek beside the SqlOrnek entries; code everywhere checks the
    /// new-install case by comparing SelectedItem to this string with Equals.
    /// </summary>
    private const string YeniKurSecenek = "— YENİ SQL EXPRESS 2022 KUR (önerilen) —";

    private readonly BayiFirma _f;
    private readonly FirmaKartBilgi _kart;

    private readonly ComboBox _ornek;
    private readonly TextBox _installer, _instance;
    private readonly PosButton _gozat, _indir;
    private readonly TextBox _saSifre, _sunucu, _dbAdi, _kullanici, _sifre;
    private readonly ComboBox _sablon;
    private readonly TextBox _log;
    private readonly Label _durum;
    private readonly PosButton _baslat, _kapat;

    /// <summary>
    /// _calisiyor is true only while the background run is active. _tamamlandi becomes true only
    /// after all eight steps finish, and Kapat then returns OK instead of Cancel.
    /// </summary>
    private bool _calisiyor, _tamamlandi;

    public YerelSunucuKurForm(BayiFirma f, FirmaKartBilgi kart)
    {
        _f = f; _kart = kart;
        Text = "CyvoDor — Yerel Sunucu Kur: " + f.Kodu;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(940, 676);
        BackColor = UiTema.Panel; Font = new Font("Segoe UI", 10);
        // Cancelling the close while _calisiyor is set stops the form from being disposed under
        // the background task, whose BeginInvoke calls would otherwise target a closed form.
        FormClosing += (_, e) =>
        {
            if (_calisiyor) { Mesaj.Goster(this, "Kurulum sürüyor — bitmeden kapatılamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); e.Cancel = true; }
        };
        _ornek = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10), Width = 380 };
        _installer = Kutu(300); _instance = Kutu(200);
        _gozat = new PosButton { Text = "Gözat…", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(76, 28), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        _indir = new PosButton { Text = "Siteden İndir", Renk = Color.FromArgb(14, 165, 233), RenkAlt = Color.FromArgb(3, 105, 161), Size = new Size(120, 28), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        _saSifre = Kutu(200); _sunucu = Kutu(280); _dbAdi = Kutu(180); _kullanici = Kutu(160); _sifre = Kutu(160);
        _sablon = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10), Width = 380 };
        _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(134, 239, 172), BorderStyle = BorderStyle.FixedSingle };
        _durum = new Label { AutoSize = false, Height = 26, Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.MetinSoluk, Padding = new Padding(12, 0, 0, 0) };
        _baslat = new PosButton { Text = "KURULUMU BAŞLAT", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(220, 44), Font = new Font("Segoe UI", 11, FontStyle.Bold) };
        _kapat = new PosButton { Text = "Kapat", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(120, 44), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        Kur();
    }

    private void Kur()
    {
        var baslik = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
        baslik.Controls.Add(new Label { Text = "Yerel Sunucu Kurulumu — " + _f.Kodu + " · " + _f.Unvan, ForeColor = Color.White, AutoSize = true, Location = new Point(14, 11), Font = new Font("Segoe UI", 12, FontStyle.Bold) });
        Controls.Add(baslik);

        int y = 58;
        // Places a label at x=16 and the control at x=190 on row y, puts an optional extra control
        // 8 px to the right of it, then moves y down 36 px for the next row.
        void Satir(string etiket, Control c, Control? ek = null)
        {
            Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(16, y + 4), Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin });
            c.Location = new Point(190, y); Controls.Add(c);
            if (ek != null) { ek.Location = new Point(190 + c.Width + 8, y - 1); Controls.Add(ek); }
            y += 36;
        }
        Satir("SQL Kaynağı", _ornek);
        Satir("SQL Express installer", _installer, _gozat);
        // Satir has already set _gozat's location, so the download button sits 8 px to its right
        // on the installer row.
        _indir.Location = new Point(_gozat.Right + 8, _gozat.Top);
        Controls.Add(_indir);
        UiTema.Ipucu(_instance, "boş = varsayılan (önerilen)");
        Satir("Yeni Instance Adı", _instance);
        Satir("sa Şifresi", _saSifre);
        Satir("Sunucu Adresi (kasalar)", _sunucu);
        Satir("Veritabanı Adı", _dbAdi);
        Satir("Kullanıcı", _kullanici);
        // Satir has already advanced y, so the password box takes _kullanici.Top and shares the
        // user row instead of getting its own.
        _sifre.Location = new Point(190 + _kullanici.Width + 8, _kullanici.Top); Controls.Add(_sifre);
        Satir("Hazır Stok Aktarımı", _sablon);

        _baslat.Location = new Point(190, y + 4);
        _kapat.Location = new Point(190 + 232, y + 4);
        Controls.Add(_baslat); Controls.Add(_kapat);
        _kapat.Click += (_, _) => { DialogResult = _tamamlandi ? DialogResult.OK : DialogResult.Cancel; Close(); };
        _baslat.Click += (_, _) => Baslat();

        _log.Location = new Point(16, y + 60);
        // Eight Satir rows move y from 58 to 346. The buttons go at 350, and the log starts at 406
        // with a size of 908 by 234 (676 - 406 - 36), which leaves room for the 26 px status label
        // docked below.
        _log.Size = new Size(ClientSize.Width - 32, ClientSize.Height - (y + 60) - 36);
        Controls.Add(_log);
        Controls.Add(_durum);

        _gozat.Click += (_, _) =>
        {
            using var d = new OpenFileDialog { Title = "SQL Express kurulum dosyası (SQLEXPR_x64...exe)", Filter = "Kurulum dosyası|*.exe" };
            if (d.ShowDialog(this) == DialogResult.OK) _installer.Text = d.FileName;
        };
        _indir.Click += async (_, _) => await InstallerIndirAsync();
        _ornek.SelectedIndexChanged += (_, _) => SecimDegisti();
        // While the new-install option is selected, each edit to the instance name rebuilds the
        // server address.
        _instance.TextChanged += (_, _) => { if (Equals(_ornek.SelectedItem, YeniKurSecenek)) SecimDegisti(); };
        _kullanici.TextChanged += (_, _) => SaAlaniGuncelle();
        _sifre.TextChanged += (_, _) => SaAlaniGuncelle();

        foreach (var o in YerelKurulumServis.Ornekler()) _ornek.Items.Add(o);
        _ornek.Items.Add(YeniKurSecenek);
        // If a default instance already exists, a new one cannot also be default, so a name is
        // prefilled. This runs before the selection below so that SecimDegisti builds the address
        // from it.
        if (VarsayilanDolu()) _instance.Text = "NOVASQL";
        // Setting SelectedItem fires SecimDegisti. It picks the first suitable existing instance,
        // or the new-install option when no instance is suitable.
        _ornek.SelectedItem = _ornek.Items.OfType<SqlOrnek>().FirstOrDefault(o => o.Uygun) ?? (object)YeniKurSecenek;
        _dbAdi.Text = _kart.YerelDb.Length > 0 ? _kart.YerelDb : "NOVADB";
        _kullanici.Text = _kart.YerelUser.Length > 0 ? _kart.YerelUser : "novauser";
        // These assignments fire SaAlaniGuncelle. If the stored user is sa, the sa field mirrors
        // the password and is disabled.
        _sifre.Text = _kart.YerelPass.Length > 0 ? _kart.YerelPass : YerelKurulumServis.SifreUret();

        _sablon.Items.Add("— Hazır stok yüklenmesin —");
        // If the template list cannot be loaded, only the "no stock" entry at index 0 stays, and
        // step 6 is skipped.
        try { foreach (var (firma, stok, grup) in BayiServis.SablonListe()) _sablon.Items.Add(new SablonOge(firma, stok, grup)); } catch { }
        _sablon.SelectedIndex = 0;

        // Without the schema script, Start stays disabled and the status label explains why.
        if (!YerelKurulumServis.ScriptVar)
        {
            _baslat.Enabled = false;
            _durum.Text = "⚠ dbscript\\dbscript.sql bulunamadı — kurulum paketi eksik.";
        }
        else _durum.Text = "Hazır. Bu ekran MÜŞTERİ SUNUCUSUNDA çalıştırılmalıdır.";
    }

    // ---------- arayüz durumu ----------

    private async Task InstallerIndirAsync()
    {
        try
        {
            // All three buttons stay disabled during the download, so neither a second download
            // nor a setup can start meanwhile.
            _indir.Enabled = _gozat.Enabled = _baslat.Enabled = false;
            Log("SQL Express siteden indiriliyor (kurulum.example/indir)…");
            string yol = await YerelKurulumServis.InstallerIndir(
                p => Bildir($"SQL Express indiriliyor… %{p}", true),
                s => Log("   " + s));
            // Integer division by 1,048,576 gives whole MB. For example, a 6,291,456-byte file
            // reports 6 MB and fails the 104,857,600-byte minimum below, so it is rejected.
            long mb = new FileInfo(yol).Length / 1048576;
            if (new FileInfo(yol).Length < 100L * 1024 * 1024)
                throw new InvalidOperationException(
                    $"İnen dosya yalnız {mb} MB — bu OFFLINE kurulum medyası değil (6 MB'lık bootstrapper" +
                    " yayınlanmış olabilir). Siteye SQLEXPR_x64_ENU.exe (~260 MB) yüklenmeli.");
            _installer.Text = yol;
            Log($"İndirildi ({mb} MB): {yol}");
            Bildir("Kurulum dosyası hazır.", true);
        }
        catch (Exception ex)
        {
            Log("İndirme hatası: " + ex.Message);
            Bildir("İndirme başarısız — dosyayı Gözat ile elle seçebilirsiniz.", false);
        }
        finally
        {
            _baslat.Enabled = YerelKurulumServis.ScriptVar;
            // The download and browse buttons come back only when a new install is selected,
            // matching what SecimDegisti would set.
            _indir.Enabled = _gozat.Enabled = Equals(_ornek.SelectedItem, YeniKurSecenek);
        }
    }

    /// <summary>
    /// An empty name maps to MSSQLSERVER, which the rest of the code treats as the default, unnamed
    /// instance.
    /// </summary>
    private string YeniInstance()
    {
        var ad = _instance.Text.Trim();
        return ad.Length > 0 ? ad : "MSSQLSERVER";
    }

    private bool VarsayilanDolu() =>
        _ornek.Items.OfType<SqlOrnek>().Any(o => o.Ad.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase));

    private void SecimDegisti()
    {
        bool kur = Equals(_ornek.SelectedItem, YeniKurSecenek);
        _installer.Enabled = _gozat.Enabled = _instance.Enabled = _indir.Enabled = kur;
        // An sa password is generated only for a new install, and only when the field is editable
        // and empty, so a typed or mirrored value is kept.
        if (kur && _saSifre.Enabled && _saSifre.Text.Trim().Length == 0) _saSifre.Text = YerelKurulumServis.SifreUret();
        string ad = kur ? YeniInstance() : (_ornek.SelectedItem as SqlOrnek)?.Ad ?? "";
        // The default instance is addressed by machine name alone. A named one becomes
        // machine\instance, for example NOVASQL on KASA1 gives "KASA1\NOVASQL".
        _sunucu.Text = ad.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? Environment.MachineName
            : Environment.MachineName + "\\" + ad;
    }

    /// <summary>NovaUser = sa olunca ayrı sa şifresine gerek yok.</summary>
    private void SaAlaniGuncelle()
    {
        // When the user is sa, the sa field mirrors the password and is locked. Switching away
        // clears it and unlocks it only if it was locked, so a hand-typed sa password survives
        // other edits.
        if (_kullanici.Text.Trim().Equals("sa", StringComparison.OrdinalIgnoreCase))
        {
            _saSifre.Text = _sifre.Text; _saSifre.Enabled = false;
        }
        else if (!_saSifre.Enabled) { _saSifre.Enabled = true; _saSifre.Text = ""; }
    }

    // ---------- kurulum ----------

    private void Baslat()
    {
        bool yeni = Equals(_ornek.SelectedItem, YeniKurSecenek);
        if (yeni && !File.Exists(_installer.Text.Trim()))
        { Mesaj.Goster(this, "SQL Express kurulum dosyasını seçin (Siteden İndir ya da Gözat).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (yeni && new FileInfo(_installer.Text.Trim()).Length < 100L * 1024 * 1024)
        { Mesaj.Goster(this, "Seçilen dosya OFFLINE kurulum medyası değil (100 MB'tan küçük — muhtemelen indirme sihirbazı/bootstrapper).\n\nSQLEXPR_x64_ENU.exe (~260 MB) gerekli: \"Siteden İndir\" butonunu kullanın.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The type pattern matches only an existing SqlOrnek flagged unsuitable. The new-install
        // string never matches it.
        if ((_ornek.SelectedItem as SqlOrnek) is { Uygun: false })
        { Mesaj.Goster(this, "Seçilen SQL sürümü çok eski (en az 2016 SP1). Yeni SQL Express kurun.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        string yeniInstance = YeniInstance();
        bool varsayilanKurulum = yeniInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase);
        // Asking for a default instance where one already exists is refused before anything is
        // installed.
        if (yeni && varsayilanKurulum && VarsayilanDolu())
        { Mesaj.Goster(this, "Bu makinede varsayılan (adsız) SQL instance zaten kurulu.\n\n\"Yeni Instance Adı\" kutusuna bir ad girin (ör. NOVASQL).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The name must start with a letter, followed by up to 15 letters, digits or underscores,
        // for at most 16 characters. This check applies only to named new instances.
        if (yeni && !varsayilanKurulum && !Regex.IsMatch(yeniInstance, @"^[A-Za-z][A-Za-z0-9_]{0,15}$"))
        { Mesaj.Goster(this, "Instance adı harfle başlamalı, en çok 16 karakter olmalı ve yalnız harf/rakam/alt çizgi içermelidir.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The 8-character minimum applies even when an existing instance is reused, because step 3
        // logs in as sa.
        if (_saSifre.Text.Trim().Length < 8)
        { Mesaj.Goster(this, "sa şifresi en az 8 karakter olmalı.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (_sunucu.Text.Trim().Length == 0 || _dbAdi.Text.Trim().Length == 0 || _kullanici.Text.Trim().Length == 0 || _sifre.Text.Trim().Length == 0)
        { Mesaj.Goster(this, "Sunucu adresi, veritabanı adı ve nova kullanıcı/şifre boş olamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this,
                "Kurulum bu makinede yapılacak:\n\n" +
                (yeni ? "• SQL EXPRESS 2022 kurulacak (" + (varsayilanKurulum ? "VARSAYILAN instance" : "instance: " + yeniInstance) + ", 5-10 dk)\n" : "• Mevcut SQL kullanılacak\n") +
                "• Veritabanı: " + _dbAdi.Text.Trim() + " (Turkish_CI_AS)\n" +
                "• Kasaların bağlanacağı adres: " + _sunucu.Text.Trim() +
                "\n\nDevam edilsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        _calisiyor = true;
        _baslat.Enabled = _kapat.Enabled = _gozat.Enabled = _indir.Enabled = false;
        // Every input was added directly to the form, so this loop disables them all. The log is
        // also a TextBox, so it is turned back on next.
        foreach (Control c in Controls) if (c is TextBox or ComboBox) c.Enabled = false;
        _log.Enabled = true;

        string installer = _installer.Text.Trim();
        // The values are read here on the UI thread, because the background task must not touch
        // the controls. The password is not trimmed, unlike the other fields.
        string saSifre = _saSifre.Text.Trim(), sunucu = _sunucu.Text.Trim(), db = _dbAdi.Text.Trim(), user = _kullanici.Text.Trim(), pass = _sifre.Text;
        // The index 0 string entry is not a SablonOge, so it gives null and skips step 6.
        int? kaynakFirmaId = (_sablon.SelectedItem as SablonOge)?.Firma.FirmaId;
        // When no new install is chosen, the selection can only be a SqlOrnek, so the
        // null-forgiving cast holds.
        string yerelInstance = yeni ? yeniInstance : (_ornek.SelectedItem as SqlOrnek)!.Ad;
        // Setup connections go through localhost, while _sunucu holds the address stored for the
        // registers.
        string kurulumSunucu = yerelInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "localhost" : "localhost\\" + yerelInstance;

        Task.Run(() =>
        {
            try
            {
                // 1) SQL Express kurulumu (yeni kuruluyorsa)
                if (yeni)
                {
                    Log($"1/8 SQL Express 2022 sessiz kurulum başlıyor ({(varsayilanKurulum ? "varsayılan instance" : "instance: " + yerelInstance)}; UAC onayı verin; 5-10 dk sürebilir)…");
                    int cikis = YerelKurulumServis.ExpressKur(installer, yerelInstance, saSifre);
                    // Exit code 3010 is treated as a finished install that wants a restart. Any
                    // other non-zero code stops the run.
                    if (cikis == 3010) Log("   Kurulum TAMAM — Windows yeniden başlatma istiyor (kuruluma devam ediliyor; işiniz bitince makineyi yeniden başlatın).");
                    else if (cikis != 0)
                        throw new InvalidOperationException($"SQL Express kurulumu hata kodu {cikis} ile bitti. Ayrıntı: %ProgramFiles%\\Microsoft SQL Server\\160\\Setup Bootstrap\\Log\\Summary.txt");
                    else Log("   SQL Express kuruldu.");
                    // The TCP port is pinned only for a default instance. A failure here is logged
                    // and does not stop the run.
                    if (varsayilanKurulum)
                    {
                        Log("   TCP port 1433'e sabitleniyor (UAC onayı verin)…");
                        try { YerelKurulumServis.PortSabitle("MSSQLSERVER"); Log("   Port 1433 sabitlendi, servis yeniden başlatıldı."); }
                        catch (Exception pex) { Log("   ⚠ Port sabitlenemedi — kasalar ağdan bağlanamazsa SQL Configuration Manager'dan TCP portu 1433 yapın: " + pex.Message); }
                    }
                }
                else Log("1/8 Mevcut SQL instance kullanılıyor: " + yerelInstance);

                // 2) Firewall (TCP 1433 + UDP 1434)
                Log("2/8 Firewall kuralları ekleniyor (TCP 1433 + UDP 1434)…");
                // A firewall failure is only logged, and the run continues.
                try
                {
                    YerelKurulumServis.FirewallAc();
                    Log("   Firewall tamam.");
                }
                catch (Exception fex) { Log("   ⚠ Firewall eklenemedi (elle açılabilir): " + fex.Message); }

                // 3) Veritabanı + kullanıcı
                Log("3/8 Veritabanı ve kullanıcı kuruluyor…");
                // The database and login are created through master as sa. Every later step uses
                // the new user's connection to the new database.
                YerelKurulumServis.VeritabaniKur(DbBaglanti.YerelDizesi(kurulumSunucu, "master", "sa", saSifre), db, user, pass);
                Log($"   {db} (Turkish_CI_AS) + {user} hazır.");

                // 4) Şema script'i
                Log("4/8 Şema script'i akıtılıyor (~4.700 parça — birkaç dakika)…");
                string yerelBaglanti = DbBaglanti.YerelDizesi(kurulumSunucu, db, user, pass);
                // Schema parts that fail are collected instead of thrown. Progress is logged every
                // 500th part, and only the first 10 errors are listed.
                var (akis, hatalar) = YerelKurulumServis.SemaKur(yerelBaglanti, (i, t) => { if (i % 500 == 0) Log($"   … {i}/{t}"); });
                Log($"   Şema tamam: {akis} parça, {hatalar.Count} hatalı.");
                foreach (var x in hatalar.Take(10)) Log("   ⚠ " + x);
                if (hatalar.Count > 10) Log($"   ⚠ (+{hatalar.Count - 10} hata daha)");

                // 5) Merkezden firma/şube/depo/kullanıcı/tanım seed'i
                Log("5/8 Merkezden firma bilgileri kopyalanıyor (firma, şube, depo, kullanıcılar, tanımlar)…");
                // Steps 5 to 8 have no try of their own, so an exception there jumps to the catch
                // and leaves _tamamlandi false.
                var seed = YerelKurulumServis.SeedAktar(DbBaglanti.MerkezDizesi(), yerelBaglanti, _f.FirmaId);
                foreach (var sonuc in seed) Log("   " + sonuc);

                // 6) Hazır stok aktarımı (şablon firmadan)
                if (kaynakFirmaId is int srcId)
                {
                    Log("6/8 Şablon firmadan hazır stok aktarılıyor (grup/kart/resim/barkod/tuş)…");
                    foreach (var sonuc in YerelKurulumServis.SablonAktar(
                                 DbBaglanti.MerkezDizesi(), yerelBaglanti, srcId, _f.FirmaId))
                        Log("   " + sonuc);
                }
                else Log("6/8 Hazır stok aktarımı seçilmedi — atlandı.");

                // 7) Bakım script'leri
                Log("7/8 CyvoDor bakım script'leri akıtılıyor…");
                // Maintenance errors are reported through the callback as they occur, and their
                // count is logged afterwards.
                var (okP, hataP) = YerelKurulumServis.BakimAkit(yerelBaglanti, m => Log("   ⚠ " + m));
                Log($"   Bakım: {okP} script tamam, {hataP} hatalı.");

                // 8) FIRMALAR'a yerel bağlantı bilgisini yaz
                Log("8/8 Merkeze bağlantı bilgisi yazılıyor…");
                _kart.Bulut = false;                       // yeni politika: müşteri yerel sunucu
                // The stored address is the user-entered _sunucu, not the localhost name used for
                // setup.
                _kart.YerelSql = sunucu; _kart.YerelDb = db; _kart.YerelUser = user; _kart.YerelPass = pass;
                BayiServis.KartGuncelle(_f.FirmaId, _kart, true);
                Log($"   FIRMALAR güncellendi: {sunucu} / {db}");

                _tamamlandi = true;
                Log("");
                Log("KURULUM TAMAMLANDI ✔  Müşteri artık \"" + _f.Kodu + "\" koduyla yerel giriş yapabilir.");
                Log("sa şifresini güvenli bir yere not edin: " + saSifre);
                Bildir("Kurulum tamamlandı.", true);
            }
            catch (Exception ex)
            {
                Log(""); Log("HATA: " + ex.Message);
                Bildir("Kurulum HATALI bitti — log'u inceleyin.", false);
            }
            finally
            {
                _calisiyor = false;
                // Only Close is re-enabled after the run. The inputs stay disabled, so a second
                // run needs the dialog reopened.
                BeginInvoke(() => _kapat.Enabled = true);
            }
        });
    }

    /// <summary>
    /// BeginInvoke posts the append to the UI thread without waiting, so the background task keeps
    /// going, and lines keep their posting order.
    /// </summary>
    private void Log(string satir) =>
        BeginInvoke(() => { _log.AppendText(satir + Environment.NewLine); });

    private void Bildir(string mesaj, bool basarili) =>
        BeginInvoke(() => { _durum.Text = mesaj; _durum.ForeColor = basarili ? UiTema.Basari : UiTema.Tehlike; });

    /// <summary>
    /// Builds a single-line input box of width w and fixed 26 px height in the shared style.
    /// </summary>
    private static TextBox Kutu(int w) => new() { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10), BackColor = UiTema.KutuZemin };

    /// <summary>
    /// Template entry for _sablon. ToString supplies the combo text with the firm code, its title
    /// and the stock and group counts.
    /// </summary>
    private sealed record SablonOge(ElmeMex.Masaustu.Satis.BayiSecim Firma, int Stok, int Grup)
    {
        public override string ToString() => $"{Firma.Kodu} — {Firma.Unvan}  ({Stok} stok / {Grup} grup)";
    }
}
