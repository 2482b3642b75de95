/*
 * Builds the service menu as a scrolling grid of tiles, each of which opens a tool dialog, hands a
 * tab to the host shell, or runs a task in place. Tiles are added to one flow panel in constructor
 * order, so that order is the order shown on screen. Some tiles depend on the session: module 14
 * in the active company's modules, FirmaId 1 versus any other company, and dealer authorization.
 * Slow work goes through Task.Run under a wait cursor, and every outcome is reported with
 * Mesaj.Goster.
 */
using System.Diagnostics;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Updater;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Servis menüsü — dış ihtiyaçlar (uzak DB bakım/veri aktarımı).</summary>
public sealed class ServisForm : Form
{
    /// <summary>null → araçlar ayrı pencere; kabuk içinde sekmeAc verilirse yönetim sekmesi açılır.</summary>
    public ServisForm(Action<string, string, Func<Form>>? sekmeAc = null)
    {
        Text = "CyvoDor — Servis";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);

        FlowLayoutPanel akis = new() { Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 8), BackColor = UiTema.Arkaplan };
        // Each click calls the factory for a fresh form, shows it modally and disposes it on
        // return, so no tool form is reused between clicks.
        void Ekle(string ikon, string ad, string alt, Color renk, Func<Form> uret)
        {
            MenuTile t = new(ikon, ad, alt, renk);
            t.Click += (_, _) => { using Form f = uret(); f.ShowDialog(this); }; // modal
            akis.Controls.Add(t);
        }
        // When the host supplied sekmeAc, the key, title and factory are passed to it and no form
        // is built here; the host decides what to do with them. Without a host it falls back to
        // the same modal behaviour as Ekle.
        void SekmeEkle(string ikon, string ad, string alt, Color renk, string anahtar, Func<Form> uret)
        {
            MenuTile t = new(ikon, ad, alt, renk);
            t.Click += (_, _) =>
            {
                if (sekmeAc != null) { sekmeAc(anahtar, ad, uret); return; }
                using Form f = uret();
                f.ShowDialog(this);
            };
            akis.Controls.Add(t);
        }
        Ekle("🖼", "Stok Resmi Taşıma", "Eski Nova → STOKRESIM tablosu", Color.FromArgb(147, 51, 234),
             () => new ResimTasimaForm());
        Ekle("📥", "Excel'den Stok Aktar", "Excel listesi → STOK + BARKOD", Color.FromArgb(22, 163, 74),
             () => new ExcelStokAktarForm());
        Ekle("📇", "Excelden Cari Aktar", "Excel listesi → MUH_HESAP + açılış bakiyesi", Color.FromArgb(190, 24, 93),
             () => new ExcelCariAktarForm());
        Ekle("🧾", "Cari İşlem Aktar", "Excel listesi → geçmiş hareketler (MUH_FIS)", Color.FromArgb(124, 58, 237),
             () => new CariIslemAktarForm());
        Ekle("💲", "Açık Hesap Fiyat Güncelle", "Veresiye satışları güncel fiyata eşitle", Color.FromArgb(217, 119, 6),
             () => new AcikHesapFiyatForm());
        Ekle("🗄", "DB Bakım", "Tablo/SP script'leri (yerel DB)", Color.FromArgb(37, 99, 235),
             () => new DbBakimForm());
        SekmeEkle("🔀", "Hesap Hareket Aktarımı", "Bir hesabın hareketlerini başka hesaba taşı",
                  Color.FromArgb(161, 98, 7), "hesapaktarim", () => new HareketAktarimForm(false));
        SekmeEkle("🔀", "Stok Hareket Aktarımı", "Bir stok kartının hareketlerini başka karta taşı",
                  Color.FromArgb(234, 88, 12), "stokaktarim", () => new HareketAktarimForm(true));
        // TSM Mobil Cihaz yalnız modül ID=14 kullanan firmalara
        bool tsmVar;
        // Any exception while reading the company modules just hides the TSM tile, so the rest of
        // the menu still builds.
        try { tsmVar = ElmeMex.Masaustu.Auth.KullaniciServis.AktifFirmaModulleri().Contains(14); }
        catch { tsmVar = false; }
        if (tsmVar)
            Ekle("📱", "TSM Mobil Cihaz", "Garson mobil inPOS (TSM) bağlantısı", Color.FromArgb(219, 39, 119),
                 () => new TsmAyarForm());
        MenuTile btnStan = new("📒", "Standart Hesap Planı Oluştur", "Boş hesap planına varsayılan planı yükle",
                               Color.FromArgb(161, 98, 7));
        // Flow: count the existing accounts, stop on a read error, refuse if the plan is not
        // empty, ask for confirmation, then create off the UI thread.
        btnStan.Click += async (_, _) =>
        {
            int mevcut;
            try
            {
                mevcut = StandartHesapPlaniServis.MevcutHesapSayisi();
            }
            catch (Exception oce)
            {
                Mesaj.Goster(this, "Hesap planı okunamadı:\n" + oce.Message, "CyvoDor",
                             MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // For example, mevcut = 3 shows the warning and creates nothing; only a count of 0
            // reaches the confirmation prompt.
            if (mevcut > 0)
            {
                Mesaj.Goster(this, $"Bu firmanın hesap planında zaten {mevcut} hesap var.\n\n" +
                                   "Standart hesap planı yalnız hesap planı BOŞ olan firmaya oluşturulabilir.",
                             "Standart Hesap Planı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (Mesaj.Goster(this, "Firmanın hesap planı boş.\nMerkezdeki standart (varsayılan) hesap planı bu firmaya oluşturulsun mu?",
                             "Standart Hesap Planı", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // The wait cursor is reset in finally, so it is cleared whether creation succeeds or
            // throws.
            UseWaitCursor = true;
            try
            {
                // Olustur runs on a thread pool thread; its return value is the number of accounts
                // added, shown in the success message.
                int eklenen = await Task.Run(StandartHesapPlaniServis.Olustur);
                Mesaj.Goster(this, $"Standart hesap planı oluşturuldu — {eklenen} hesap eklendi.",
                             "Standart Hesap Planı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception oce)
            {
                Mesaj.Goster(this, "Hesap planı oluşturulamadı:\n" + oce.Message, "CyvoDor",
                             MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { UseWaitCursor = false; }
        };
        akis.Controls.Add(btnStan);
        MenuTile btnInd = new("📦", "Stokları Yerele İndir", "Offline satış için tüm katalog + TUS + görseller", Color.FromArgb(8, 145, 178));
        btnInd.Click += async (_, _) =>
        {
            if (Mesaj.Goster(this, "Firmanın TÜM stok kataloğu (fiyat/döviz dahil) + TUS grupları/butonları + TUS ürünlerinin görselleri yerel önbelleğe indirilecek.\nBağlantı hızına ve TUS görsel sayısına göre biraz sürebilir.\n\nDevam edilsin mi?",
                             "Stokları Yerele İndir", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            UseWaitCursor = true;
            try
            {
                // The null-forgiving access assumes a logged-in user; if Kullanici is null, the
                // exception falls into the catch below and shows as a download failure.
                int firmaId = ElmeMex.Masaustu.Auth.Oturum.Kullanici!.FirmaId;
                List<StokBilgi> stoklar = await Task.Run(SatisServis.StokTumunuGetir);
                // The stock cache is written before the TUS fetch starts, so a later failure still
                // leaves the stock cache written and only reports the error.
                YerelStokOnbellek.Basla(firmaId, stoklar);
                var (tusGruplari, tusStok) = await Task.Run(TusServis.TumunuGetir);
                YerelTusOnbellek.Kaydet(firmaId, tusGruplari, tusStok);         // TUS ızgara yerel kopya (offline)
                // Flattens the stock IDs from every TUS group's list and removes duplicates, so a
                // stock placed in two groups is requested only once.
                var tusStokIdler = tusStok.Values.SelectMany(l => l.Select(s => s.StokId)).Distinct().ToList();
                // The returned count covers only newly downloaded images, which is why the message
                // calls them new.
                int yeni = await Task.Run(() => ResimServis.TusResimleriIndir(tusStokIdler));
                Mesaj.Goster(this, $"{stoklar.Count} stok kartı + {tusGruplari.Count} TUS grubu + {yeni} yeni görsel yerel önbelleğe indirildi.",
                             "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception oce) { Mesaj.Goster(this, "İndirme başarısız:\n" + oce.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { UseWaitCursor = false; }
        };
        akis.Controls.Add(btnInd);
        Ekle("☁", "Google Drive Bağlantısı", "Belge saklama + (yerelde) otomatik DB yedekleme", Color.FromArgb(2, 132, 199),
             () => new GoogleDriveYedekForm());
        MenuTile btnCihaz = new("🔗", "Cihaz Eşleştirme", "Yazarkasa gmp3 eşleme aracı", Color.FromArgb(202, 138, 4));
        btnCihaz.Click += (_, _) =>
        {
            // The pairing tool is looked up under the application's base directory, not the
            // current working directory.
            string exe = Path.Combine(AppContext.BaseDirectory, "Ecr", "Gmp3", "inposgmp3.exe");
            if (!File.Exists(exe))
            {
                Mesaj.Goster(this, "Eşleştirme aracı bulunamadı:\n" + exe, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The working directory is set to the tool's own folder, so the tool starts there
            // rather than in this application's directory.
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }); }
            catch (Exception oce) { Mesaj.Goster(this, "Eşleştirme aracı başlatılamadı:\n" + oce.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        akis.Controls.Add(btnCihaz);
        Ekle("📋", "Sürüm Notları", $"v{Common.Surum.No} — yenilikler", Color.FromArgb(13, 148, 136),
             () => new SurumNotlariForm());
        // Sürüm yayınlama (yalnız FirmaId=1) / firma istemcisi güncelleme
        bool novaMiS = ElmeMex.Masaustu.Auth.Oturum.Kullanici?.FirmaId == 1;
        // Only FirmaId 1 gets the publish and tracking tiles. A missing user compares as not 1 and
        // gets the update tile.
        if (novaMiS)
        {
            Ekle("🚀", "Sürüm Yayınla", "Güncellemeyi tüm firmalara duyur", Color.FromArgb(220, 38, 38),
                 () => new SurumYayinlaForm());
            // Firmaların hangi sürümde/bilgisayarda olduğu — Sürüm Yayınla'dan ayrı buton
            Ekle("🖥", "Sürüm Takip", "Hangi firma hangi sürümde/bilgisayarda", Color.FromArgb(8, 145, 178),
                 () => new SurumTakipListForm());
        }
        else
        {
            MenuTile btnGun = new("⬇", "Versiyon Güncelle", "Sunucudaki son paketi kur", Color.FromArgb(234, 88, 12));
            btnGun.Click += async (_, _) =>
            {
                UseWaitCursor = true;
                // SonKayit returning null is treated as the catalog being unreachable; the cursor
                // is reset right after the await.
                var son = await Task.Run(GuncellemeServis.SonKayit);
                UseWaitCursor = false;
                if (son == null)
                {
                    Mesaj.Goster(this, "Sürüm kataloğuna ulaşılamadı.\nİnternet / merkez bağlantısını kontrol edin.",
                                 "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                using GuncellemeDialog dlg = new(son, true);
                // The second constructor argument is passed as true here; the dialog is disposed
                // by using once it closes.
                dlg.ShowDialog(this);
            };
            akis.Controls.Add(btnGun);
        }
        // Bayi yönetimi yalnız bayi yetkili (ana ya da alt bayi) firmalara
        if (BayiServis.Durum.BayiYetkili)
            SekmeEkle("🏢", "Bayi Yönetimi", "Firmalar, lisanslar, ödemeler", Color.FromArgb(79, 70, 229),
                      "bayiyonetimi", () => new BayiFirmaListForm());
        // The back tile is added last, so it always sits at the end of the grid.
        MenuTile btnGeri = new("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        btnGeri.Click += (_, _) => Close();
        akis.Controls.Add(btnGeri);

        // AutoScroll lets the grid scroll when the conditional tiles do not fit the window.
        akis.AutoScroll = true;
        Controls.Add(akis);
        // The title bar is added after the fill panel; WinForms docks later-added controls first,
        // so a docked bar takes its edge before the panel fills the rest.
        Controls.Add(UiTema.BaslikBar(this, "Servis"));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the form and returns true so the key is consumed; every other key goes to
        // the base handling.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
