/*
 * Tests the general-definition services, directly and through their forms. It covers the unit,
 * colour and size dictionaries (soft delete and usage counts), parameters kept in the server
 * CONFIG table and in per-machine settings, and user screen permissions. It also covers documents
 * attached to records and stored in Drive folders. Every test calls Ortam to build a fresh firm
 * database and open a full-rights ADMIN session, and Dispose ends it. Helpers read private form
 * fields by reflection and wait on async tasks while pumping WinForms messages.
 */
using System.Reflection;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Satis;
using GoogleDrive;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// Genel Tanımlar: birim/renk/beden sözlükleri (TanimServis), parametreler (sunucu CONFIG ve makine ayarı),
/// kullanıcı ve ekran yetkileri (KullaniciServis), kayıtlara eklenen belgeler (BelgeServis).
/// </summary>
public class GenelTanimTestleri : IDisposable
{
    public void Dispose() => Oturum.Bitir();

    /// <summary>
    /// Module ids are passed to FirmaOrtami, which stores them as enabled FIRMAMODUL rows.
    /// </summary>
    static FirmaOrtami Ortam(params int[] moduller)
    {
        var o = new FirmaOrtami(moduller);
        o.OturumAc(o.KullaniciEkle("ADMIN", "1", true));
        return o;
    }

    /// <summary>
    /// Returns the message of whatever exception the action throws. The test fails if nothing is
    /// thrown.
    /// </summary>
    static string Hata(Action a) => Assert.ThrowsAny<Exception>(a).Message;

    /// <summary>Form kurulunca iş parçacığında WinForms eşitleme bağlamı olabilir: görev mesaj döngüsü dönerken beklenir.</summary>
    static void Bekle(Task gorev)
    {
        while (!gorev.IsCompleted) Application.DoEvents();
        // DoEvents lets continuations posted to the WinForms context run on this thread while the
        // task finishes. A blocking Wait could deadlock instead. GetResult rethrows the task's own
        // exception rather than an AggregateException, so assertions see the service's message.
        gorev.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Reads a private instance field by name and casts it to T.
    /// </summary>
    static T Alan<T>(object nesne, string ad) =>
        (T)nesne.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(nesne)!;

    [Fact]
    public void BirimRenkBedenKaydedilirSilinirKullanimSayilir()
    {
        Ortam();
        // Surrounding spaces are trimmed, so " Adet " is stored as Adet.
        TanimServis.BirimKaydet(0, " Adet ", "Tane");
        int koli = TanimServis.BirimKaydet(0, "Koli", "12'li");
        // A non-zero id updates that row, so Koli keeps a single row with the description "24'lü".
        TanimServis.BirimKaydet(koli, "Koli", "24'lü");                        // kartta düzelt
        int kirmizi = TanimServis.RenkKaydet(0, "01", "Kırmızı"), mavi = TanimServis.RenkKaydet(0, "02", "Mavi");
        int orta = TanimServis.BedenKaydet(0, "M", "Orta"), buyuk = TanimServis.BedenKaydet(0, "L", "Büyük");
        Assert.Equal(new[] { ("Adet", "Tane"), ("Koli", "24'lü") }, TanimServis.Birimler(KayitDurum.Aktif).Select(b => (b.Birim, b.Aciklama)));

        // Silme uyarısının sayısı: renk ve bedene bağlı aktif barkod varyantları (stok kartının barkod sekmesi).
        int stok = StokKartServis.Ekle(new YeniStok { Adi = "Tişört", Barkod = "8690000100017", SFiyat1 = 100 });
        // Only this variant barcode carries a colour and a size, so Kırmızı and M are each used
        // once and Mavi and L are not used.
        BarkodServis.Ekle(new BarkodSatir { StokId = stok, Barkod = "8690000100024", RenkId = kirmizi, BedenId = orta });
        Assert.Equal((1, 0, 1, 0), (TanimServis.RenkKullanan(kirmizi), TanimServis.RenkKullanan(mavi),
            TanimServis.BedenKullanan(orta), TanimServis.BedenKullanan(buyuk)));

        // Silme yumuşaktır: kayıt Aktif listeden Silinen listesine geçer (geri alma o listeden yapılır).
        TanimServis.BirimSil(koli, "Koli");
        TanimServis.RenkSil(kirmizi, "Kırmızı");
        TanimServis.BedenSil(buyuk, "L");
        Assert.Equal(new[] { "Adet" }, TanimServis.Birimler(KayitDurum.Aktif).Select(b => b.Birim));
        Assert.Equal(new[] { "Mavi" }, TanimServis.Renkler(KayitDurum.Aktif).Select(r => r.Ad));
        Assert.Equal(new[] { "M" }, TanimServis.Bedenler(KayitDurum.Aktif).Select(b => b.Kod));
        // Each deleted record shows up in its Silinen list under its original id.
        Assert.Equal((koli, kirmizi, buyuk), (TanimServis.Birimler(KayitDurum.Silinen).Single().Id,
            TanimServis.Renkler(KayitDurum.Silinen).Single().Id, TanimServis.Bedenler(KayitDurum.Silinen).Single().Id));
    }

    [Fact]
    public void TanimAdiBosVeTekrarReddedilirSilinenAdYenidenKullanilir()
    {
        Ortam();
        int adet = TanimServis.BirimKaydet(0, "Adet", "");
        TanimServis.RenkKaydet(0, "01", "Kırmızı");
        Assert.Equal("Birim adı boş olamaz.", Hata(() => TanimServis.BirimKaydet(0, "  ", "x")));
        // The uniqueness check ignores case: "ADET" clashes with Adet and "kırmızı" with Kırmızı.
        // The message quotes the text as typed.
        Assert.Equal("“ADET” birimi zaten tanımlı.", Hata(() => TanimServis.BirimKaydet(0, "ADET", "")));
        Assert.Equal("“kırmızı” adında bir renk zaten var.", Hata(() => TanimServis.RenkKaydet(0, "09", "kırmızı")));
        Assert.Equal("Beden boş olamaz.", Hata(() => TanimServis.BedenKaydet(0, "", "Orta")));
        // Kendi adıyla düzeltme çakışma sayılmaz; silinenin adı yeni kayıtta kullanılabilir.
        Assert.Equal(adet, TanimServis.BirimKaydet(adet, "adet", "Tane"));
        TanimServis.BirimSil(adet, "adet");
        // After the soft delete the name is free again, so a new row with a new id is created.
        Assert.NotEqual(adet, TanimServis.BirimKaydet(0, "Adet", ""));
    }

    [Fact]
    public void ParametreVeMakineAyariKaydedilirYenidenAcilistaOkunur()
    {
        Ortam();
        using (var ana = new AnaForm())
        {
            Assert.True(ana.Ac(AnaForm.GenelTanimlar, "Parametreler"));
            var form = Assert.IsType<ParametrelerForm>(ana.AktifEkran);
            // _kontrol maps each parameter key to its editor. The same Kaydet writes the CONFIG
            // keys and the per-machine FisKagitMm key.
            var kontrol = Alan<Dictionary<string, Control>>(form, "_kontrol");
            ((CheckBox)kontrol["Barkod Yoksa Yeni Stok Sor"]).Checked = true;   // sunucu (CONFIG)
            kontrol["İndirim Limiti %"].Text = "15";
            ((ComboBox)kontrol["FisKagitMm"]).SelectedIndex = 1;                  // makine (Ayarlar): 80 mm
            typeof(ParametrelerForm).GetMethod("Kaydet", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
            // A successful save leaves "✓ Kaydedildi" in _durum.
            Assert.Equal("✓ Kaydedildi", Alan<Label>(form, "_durum").Text);
        }
        // FisKagitMm lives in the settings file, not in the throwaway database, so finally removes
        // it whether or not the assertions pass.
        try
        {
            // Programın yeniden açılışı: CONFIG önbelleği ve ayar dosyası baştan okunur.
            ParamServis.CacheBosalt();
            // Clearing the static _map in Ayarlar makes the next Al reload the settings file.
            typeof(Ayarlar).GetField("_map", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            // Combo index 1 is stored as "80", and "15" is read back as the number 15.
            Assert.Equal((true, 15m, "80"), (ParamServis.Bool("Barkod Yoksa Yeni Stok Sor"), ParamServis.Sayi("İndirim Limiti %"), Ayarlar.Al("FisKagitMm")));
            using var yeni = new ParametrelerForm();
            var kontrol = Alan<Dictionary<string, Control>>(yeni, "_kontrol");
            Assert.True(((CheckBox)kontrol["Barkod Yoksa Yeni Stok Sor"]).Checked);
            Assert.Equal(("15", 1), (kontrol["İndirim Limiti %"].Text, ((ComboBox)kontrol["FisKagitMm"]).SelectedIndex));
        }
        finally { Ayarlar.Sil("FisKagitMm"); }
    }

    [Fact]
    public void ParametreDegerleriYorumlanir()
    {
        Ortam();
        // "evet" reads as true. "0" reads as false even with a default of true, and so does
        // "Açık". "1,5" gives 1.5 with a comma decimal. "1.234,5" is not accepted and returns the
        // default 7. A missing key returns its default.
        foreach (var (anahtar, deger) in new[] { ("A", "evet"), ("B", "0"), ("C", "Açık"), ("D", "1,5"), ("E", "1.234,5") })
            ParamServis.Kaydet("Genel", anahtar, deger);
        // Clearing the cache sends the reads below to the rows just saved.
        ParamServis.CacheBosalt();
        Assert.Equal((true, false, false), (ParamServis.Bool("A"), ParamServis.Bool("B", true), ParamServis.Bool("C", true)));
        Assert.Equal((1.5m, 7m, true), (ParamServis.Sayi("D"), ParamServis.Sayi("E", 7), ParamServis.Bool("YOK", true)));
    }

    [Fact]
    public void KisitliKullaniciYalnizYetkiliEkraniAcar()
    {
        var o = Ortam(14);
        // KullaniciKartForm.Kaydet'in kurduğu kart (Tam Yetki işaretsiz), ardından YetkiMatrisiForm'un hücre yazımları:
        // Restoran POS modülü ve yalnız "Departman / Salon" ekranı açık.
        var kart = new KullaniciServis.Kart { Kodu = "GARSON1", AdSoyad = "Ayşe Yılmaz", SubeId = o.SubeId, DepoId = o.DepoId };
        // With TAMYETKI off the user depends on EKRANAC grants. The two grants written next cover
        // module 14, enabled for the firm above, and screen 111.
        kart.Yetki["TAMYETKI"] = false;
        int id = KullaniciServis.Ekle(kart, "4321");
        KullaniciServis.YetkiYaz(id, 14, "EKRANAC", true);
        KullaniciServis.YetkiYaz(id, 111, "EKRANAC", true);
        Assert.True(KullaniciServis.KodVar("GARSON1"));
        Assert.False(KullaniciServis.Getir(id).Yetki["TAMYETKI"]);

        // The session is opened with tamYetki false to match the stored card, so the menu must use
        // the grants.
        o.OturumAc(id, tamYetki: false);
        using var ana = new AnaForm();
        var ogeler = ana.MenuOgeleri().ToList();
        Assert.Contains(("Restoran POS", "Departman / Salon"), ogeler);
        Assert.DoesNotContain(("Restoran POS", "Masa Tanımları"), ogeler);
        Assert.DoesNotContain(("Genel Tanımlar", "Kullanıcı Tanımları"), ogeler);
        Assert.False(ana.Ac("Restoran POS", "Masa Tanımları"));
        Assert.True(ana.Ac("Restoran POS", "Departman / Salon"));
        // Opening the granted screen puts a DepartmanListForm in the tab.
        Assert.IsType<DepartmanListForm>(ana.AktifEkran);
    }

    [Fact]
    public void KullaniciKendiniSilemezBilinmeyenYetkiYazilmaz()
    {
        var o = Ortam();
        int admin = o.KullaniciEkle("YONETICI", "1", true);
        o.OturumAc(admin);
        // The user of the current session cannot delete itself.
        Assert.Equal("Kendi kullanıcınızı silemezsiniz.", Hata(() => KullaniciServis.Sil(admin, "YONETICI")));
        // YetkiYaz accepts only known permission column names, so this column text is refused. The
        // empty matrix below shows that no permission row was written.
        Assert.StartsWith("Bilinmeyen yetki kolonu", Hata(() => KullaniciServis.YetkiYaz(admin, 14, "EKRANAC=1;--", true)));
        Assert.Empty(KullaniciServis.YetkiMatrisi(admin));
    }

    [Fact]
    public void BelgeEklenirListelenirSilinir()
    {
        string kok = Path.Combine(Path.GetTempPath(), "cyvodor-drive-" + Guid.NewGuid().ToString("N"));
        // The Drive folder variable is set to a new temp directory before the firm is built.
        // Sample files go into its yerel subfolder.
        Environment.SetEnvironmentVariable("GOOGLEDRIVE_KLASOR", kok);
        var o = Ortam();
        int renk = TanimServis.RenkKaydet(0, "01", "Kırmızı");
        string dizin = Directory.CreateDirectory(Path.Combine(kok, "yerel")).FullName;
        string Dosya(string ad) { var yol = Path.Combine(dizin, ad); File.WriteAllText(yol, "içerik " + ad); return yol; }
        // Disconnecting first makes the next add fail with the not-connected message, and
        // BaglanAsync connects afterwards.
        DriveIstemci.BaglantiyiKes();

        Assert.StartsWith("Google Drive bağlı değil", Assert.ThrowsAny<Exception>(() => Bekle(BelgeServis.EkleAsync("RENKLER", renk, Dosya("fatura.pdf"), ""))).Message);
        Bekle(DriveIstemci.BaglanAsync());   // Servis → Google Drive Bağlantısı
        // After connecting, an .exe file is refused by its type.
        Assert.Equal("Bu dosya türü desteklenmiyor: kur.exe", Assert.ThrowsAny<Exception>(() => Bekle(BelgeServis.EkleAsync("RENKLER", renk, Dosya("kur.exe"), ""))).Message);
        Bekle(BelgeServis.EkleAsync("RENKLER", renk, Dosya("fatura.pdf"), ""));         // BelgeDialog → Ekle
        Bekle(BelgeServis.EkleAsync("RENKLER", renk, Dosya("not.txt"), "Tarayıcıdan eklendi"));

        // Documents come back in the order added, each with its name, its extension as BelgeTuru
        // and the description given.
        var belgeler = BelgeServis.Liste("RENKLER", renk);
        Assert.Equal(new[] { ("fatura.pdf", "pdf", ""), ("not.txt", "txt", "Tarayıcıdan eklendi") },
            belgeler.Select(b => (b.BelgeAdi, b.BelgeTuru, b.BelgeAciklama)));
        // Sil hides only the row. The listing under the firm code and table folder still holds
        // both files.
        BelgeServis.Sil(belgeler[0].BelgelerId);
        Assert.Equal(new[] { "not.txt" }, BelgeServis.Liste("RENKLER", renk).Select(b => b.BelgeAdi));
        // Silme yalnız satırı gizler: iki dosya da Drive'daki firma/tablo klasöründe durur.
        Assert.Equal(new[] { "fatura.pdf", "not.txt" },
            DriveIstemci.Listele("CyvoDor/Belgeler/" + o.FirmaKodu + "/RENKLER").Select(d => d.Ad).OrderBy(a => a));
    }

    [Fact]
    public void YetkiMatrisiKatalogdakiModulVeEkranlariListeler()
    {
        // Modules 277 and 6 are enabled. Moduller returns their EKRANADI values from the schema's
        // EKRANLAR catalogue, and the screens of 277 include Döviz Kuru with id 412.
        Ortam(277, 6);
        // YetkiMatrisiForm'un sol listesi (firmada açık modüller) ve bir modülün ekran satırları: şema betiğinin EKRANLAR kataloğu.
        Assert.Equal(new[] { "Satış", "Stok" }, KullaniciServis.Moduller().Rows.Cast<System.Data.DataRow>().Select(r => Convert.ToString(r["EKRANADI"])));
        Assert.Contains(("Döviz Kuru", 412), KullaniciServis.ModulEkranlari(277).Rows.Cast<System.Data.DataRow>()
            .Select(r => (Convert.ToString(r["EKRANADI"]), Convert.ToInt32(r["EKRANID"]))));
    }
}
