/*
 * Sets up licensing, Turkish culture, error handling and a message filter, migrates one setting,
 * then shows the login dialog. An offline login opens a single POS dialog with a one-minute
 * background sync timer, then ends the session and restarts the application back to login. An
 * online login runs the main form instead.
 */
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;
using Syncfusion.Licensing;

namespace ElmeMex.Masaustu;

static class Program
{
    const string SyncfusionAnahtar = "YOUR_SYNCFUSION_LICENSE_KEY";
    /// <summary>Pencere ve mesaj başlıklarındaki program adı.</summary>
    internal const string Baslik = "CyvoDor";

    [STAThread]
    static void Main()
    {
        // The stored SyncfusionKey setting wins; the constant is only the fallback, and
        // registration is skipped when both are blank.
        string lk = Ayarlar.Al("SyncfusionKey");
        if (string.IsNullOrWhiteSpace(lk)) lk = SyncfusionAnahtar;
        if (!string.IsNullOrWhiteSpace(lk)) SyncfusionLicenseProvider.RegisterLicense(lk);

        // Setting both the thread defaults and the current thread makes tr-TR apply to the UI
        // thread and to threads started later, such as the sync tasks.
        var kult = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = kult;
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = kult;
        System.Globalization.CultureInfo.CurrentUICulture = kult;
        System.Globalization.CultureInfo.CurrentCulture = kult;

        ApplicationConfiguration.Initialize();
        HataYakalayici.Kur();
        System.Windows.Forms.Application.AddMessageFilter(new TarihGecisFiltre());

        // Eski "pasif" ayarı bir kez "aktif" ayarına taşınır.
        string yb = Ayarlar.Al("YazdirBaslangicPasif");
        // Only a stored "0" becomes YazdirBaslangicAktif=1; any other value is simply dropped
        // along with the old key.
        if (yb != null)
        {
            if (yb == "0") Ayarlar.Yaz("YazdirBaslangicAktif", "1");
            Ayarlar.Sil("YazdirBaslangicPasif");
        }

        using var giris = new LoginForm();
        // Any result other than OK ends Main without opening a form.
        if (giris.ShowDialog() != DialogResult.OK) return;

        if (ElmeMex.Masaustu.Auth.Oturum.OfflineGirisMi)
        {
            // Hem Satış hem Restoran POS yetkisi varsa hangisinin açılacağını sor.
            bool satisYetkili = ElmeMex.Masaustu.Auth.Oturum.OfflineAktifModuller.Contains(277);
            // Restaurant mode needs module 14, and when 277 is also active the user must confirm.
            // With only 14 there is no prompt, and answering No opens the sales form.
            bool restoran = ElmeMex.Masaustu.Auth.Oturum.OfflineAktifModuller.Contains(14)
                            && (!satisYetkili || Mesaj.Onay(null, "Bu firmada hem Satış hem Restoran POS aktif.\n\nRestoran POS ekranına mı geçilsin?\n(Hayır = Satış ekranı)", "CyvoDor — Offline Mod"));
            Mesaj.Goster("OFFLİNE MOD aktif — internet/sunucuya ulaşılamıyor.\n\nYalnız " + (restoran ? "Restoran POS" : "Satış")
                + " ekranı çalışacak; diğer ekranlar bu oturumda kullanılamaz. Yaptığınız işlemler yerel olarak saklanacak, bağlantı geri gelince otomatik gönderilecek.",
                "CyvoDor — Offline Mod", MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // Çevrimdışı durumu işaretle
            ElmeMex.Masaustu.Satis.OfflineSenkronServis.CevrimdisiIsaretle();
            // Offline modda da her dakika otomatik senkron dene (bağlantı geri gelince kendiliğinden gönderir) — hem satış hem restoran.
            using var senTm = new System.Windows.Forms.Timer();
            senTm.Interval = 60000;
            // Work runs on a thread-pool task so the modal POS dialog's UI thread stays
            // responsive; each tick tries both queues.
            senTm.Tick += (_, _) => System.Threading.Tasks.Task.Run(() =>
            {
                ElmeMex.Masaustu.Satis.OfflineSenkronServis.SenkronDene();
                ElmeMex.Masaustu.Satis.RestoranOfflineServis.SenkronDene();
            });
            senTm.Start();

            // Tek pencere: seçilen POS kendi kapanana kadar çalışır
            if (restoran) { using var r = new RestoranPosForm(true); r.ShowDialog(); }
            else          { using var sf = new SatisForm(0, true); sf.ShowDialog(); }

            // Stopping here means no new ticks fire once the POS dialog has closed.
            senTm.Stop();

            // Oturumu kapat
            ElmeMex.Masaustu.Auth.Oturum.Bitir();

            // Her kapanışta uygulamayı baştan aç (login'e geri)
            System.Windows.Forms.Application.Restart();
            // Return keeps AnaForm from running in offline mode.
            return;
        }

        Application.Run(new AnaForm());
    }
}
