using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Yerel stok önbelleğinin otomatik tazelenmesi.
    ///
    /// İŞ KURALLARI:
    ///   • Günde en çok 1 kez (“StokOnbellekSonTarih” ayarı).
    ///   • Yalnızca “Stokları Otomatik Yerele Aktar” parametresi AÇIKSA.
    ///   • Yalnızca oturum açılmışsa.
    /// </summary>
    public static class StokOnbellekOtomatik
    {
        /// <summary>
        /// A page shorter than this ends the download, so a full page always costs one more
        /// request. For example, 1000 cards come as 500, 500 and then an empty page.
        /// </summary>
        private const int SayfaBoyutu = 500;
        /// <summary>
        /// Pause between full pages. No delay follows the last page.
        /// </summary>
        private static readonly TimeSpan SayfaAraGecikme = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Parametre açıksa, oturum varsa ve bugün henüz tamamlanmadıysa stokları
        /// sayfa sayfa indirip yerel önbelleğe yazar. Her koşulda tanı kaydı düşer:
        /// %AppData%\CyvoDor\stok_onbellek_log.txt
        /// </summary>
        public static async Task GunlukDene()
        {
            try
            {
                if (!ElmeMex.Masaustu.Data.ParamServis.Bool("Stokları Otomatik Yerele Aktar", false))
                {
                    TanilaYaz("Atlandı — parametre kapalı.");
                    return;
                }

                if (!Oturum.GirisYapildi)
                {
                    TanilaYaz("Atlandı — oturum girişi yok.");
                    return;
                }

                string bugun = DateTime.Today.ToString("yyyy-MM-dd");
                if (Ayarlar.Al("StokOnbellekSonTarih") == bugun)
                {
                    TanilaYaz("Atlandı — bugün zaten tamamlanmış.");
                    return; // günde 1 kez
                }

                // Her denemede tanı dosyası en baştan kurulur.
                TanilaSifirla("Başladı.");

                int firmaId = Oturum.Kullanici.FirmaId;
                // This is the cursor for the next page request. After each page it holds the
                // StokId of that page's last card. It starts at 0 for the first page.
                int sonId = 0;
                int toplam = 0;
                int sayfaNo = 0;
                while (true)
                {
                    List<StokBilgi> kartlar = SatisServis.StokSayfaGetir(sonId, SayfaBoyutu);
                    sayfaNo++;
                    if (kartlar.Count == 0)
                    {
                        TanilaYaz($"Sayfa {sayfaNo}: 0 kart döndü, indirme bitti (toplam {toplam}).");
                        break;
                    }

                    // Cards are only gathered in memory here. An exception before Kaydet leaves
                    // the disk cache as it was.
                    YerelStokOnbellek.EkleTopluBellek(firmaId, kartlar);
                    sonId = kartlar[^1].StokId;
                    toplam += kartlar.Count;
                    TanilaYaz($"Sayfa {sayfaNo}: {kartlar.Count} kart indi (toplam {toplam}, son STOKID {sonId}).");

                    // Sayfa tam dolmadıysa son sayfadır.
                    if (kartlar.Count < SayfaBoyutu) break;

                    await Task.Delay(SayfaAraGecikme);
                }

                // Bellekteki önbelleği diske yaz.
                YerelStokOnbellek.Kaydet(firmaId);
                TanilaYaz($"Stok önbelleği diske yazıldı — {toplam} kart.");

                // TUS/görseller — stokla birlikte. Best-effort: buradaki bir hata
                // stok indirmesini GERİ ALMAZ; tanıya düşer.
                int tusGrupSay = 0, yeniGorselSay = 0;
                // This try has its own catch, so a TUS or image failure still marks the day as
                // done. TUS and images are then not retried until the next day.
                try
                {
                    (List<TusGrup> tp, Dictionary<int, List<StokBilgi>> tk) tus = TusServis.TumunuGetir();
                    YerelTusOnbellek.Kaydet(firmaId, tus.tp, tus.tk);
                    tusGrupSay = tus.tp.Count;
                    // The same stock can sit in several groups, so ids are de-duplicated before
                    // images are fetched.
                    yeniGorselSay = ResimServis.TusResimleriIndir(
                        tus.tk.Values.SelectMany(l => l.Select(s => s.StokId)).Distinct().ToList());
                }
                catch (Exception exTus)
                {
                    TanilaYaz($"TUS/görsel güncellemesi BAŞARISIZ — {exTus.GetType().Name}: {exTus.Message} (stok önbelleği yine de güncel kaldı).");
                }

                Ayarlar.Yaz("StokOnbellekSonTarih", bugun);
                TanilaYaz($"Tamamlandı — {toplam} kart, {tusGrupSay} TUS grubu, {yeniGorselSay} yeni görsel. \"Bugün tamamlandı\" işaretlendi.");
                // Arka plan güncellemesi log kaydına da düşer.
                if (toplam > 0 || tusGrupSay > 0 || yeniGorselSay > 0)
                {
                    // Written only when something arrived, so an empty run leaves no log entry.
                    ElmeMex.Masaustu.Data.LogServis.Yaz("STOK", "UYARI",
                        $"Stok önbelleği otomatik güncellendi ({toplam} kart, {tusGrupSay} TUS grubu, {yeniGorselSay} yeni görsel)", 0);
                }
            }
            catch (Exception ex)
            {
                TanilaYaz("BAŞARISIZ (yarıda kesildi, hiçbir şey diske yazılmadı) — " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Tanı dosyası: %AppData% altında uygulama klasörü.
        static readonly string TanilaYol = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CyvoDor", "stok_onbellek_log.txt");

        /// <summary>
        /// Errors are swallowed so a failed diagnostic write never stops the refresh.
        /// </summary>
        static void TanilaYaz(string mesaj)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TanilaYol)!);
                // Tek dosya + zaman damgası.
                System.IO.File.AppendAllText(TanilaYol, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — {mesaj}{Environment.NewLine}");
            }
            catch { /* tanı yazılamasa da akışı durdurmaz */ }
        }

        // Her deneme tanı dosyasını SIFIRDAN kurar.
        static void TanilaSifirla(string ilkMesaj)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TanilaYol)!);
                // This overwrites the file. The early "skipped" lines come before this reset, so
                // they are appended to the previous attempt's file.
                System.IO.File.WriteAllText(TanilaYol, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — {ilkMesaj}{Environment.NewLine}");
            }
            catch { /* tanı yazılamasa da akış durmaz */ }
        }
    }
}
