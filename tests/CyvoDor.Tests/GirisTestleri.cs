/*
 * Checks that login is refused, with the program's own messages, when a field is empty, the firm
 * is unknown, the firm's licence blocks entry, or a cashier's password is wrong. The static
 * constructor installs the central database and schema once, before any test runs. GirisDene
 * drives the real LoginForm through reflection on its private controls and its private async login
 * method. The other tests call AuthService directly and read the static Oturum session, which is
 * shared state; the assembly attribute turns off parallel test runs.
 */
using System.Reflection;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElmeMex.Masaustu.Tests;

/// <summary>Giriş ekranı ve AuthService: lisanslı firma olmadan her giriş programın kendi iletisiyle reddedilir.</summary>
public class GirisTestleri
{
    /// <summary>
    /// Runs once, before the first test of this class: it creates the database through the "master"
    /// connection, then installs the schema on the central connection. Every test here depends on
    /// that schema existing.
    /// </summary>
    static GirisTestleri()
    {
        // Giriş merkez veritabanına sorar: yoksa programın kendi kurulum koduyla kurulur.
        YerelKurulumServis.VeritabaniKur(DbBaglanti.MerkezDizesi("master"), Config.Merkez.Database, "sa", "");
        YerelKurulumServis.SemaKur(DbBaglanti.MerkezDizesi());
    }

    /// <summary>
    /// Fills the firm, code and password controls by their private field names, then runs the
    /// form's own login method. It returns the status label text, so the caller can compare it with
    /// the exact message the user would see.
    /// </summary>
    static string GirisDene(string firma, string kod, string sifre)
    {
        using var f = new LoginForm();
        // GetField returns null when a field is renamed, and the null-forgiving operator then
        // turns that into a NullReferenceException.
        T Alan<T>(string ad) => (T)typeof(LoginForm).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
        Alan<ComboBox>("_firma").Text = firma;
        Alan<TextBox>("_kod").Text = kod;
        Alan<TextBox>("_sifre").Text = sifre;
        // Invoke returns the Task produced by GirisYapAsync, so the caller can wait on it.
        var gorev = (Task)typeof(LoginForm).GetMethod("GirisYapAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, null)!;
        // Form kurulunca iş parçacığına WinForms eşitleme bağlamı gelir: devam mesaj döngüsünde çalışır.
        while (!gorev.IsCompleted) Application.DoEvents();
        // By this point the task has completed, so GetResult does not block, but it rethrows any
        // exception from the login instead of leaving it unobserved.
        gorev.GetAwaiter().GetResult();
        // A refused login must never close the dialog with OK.
        Assert.NotEqual(DialogResult.OK, f.DialogResult);
        return Alan<Label>("_durum").Text;
    }

    [Fact]
    public void BosAlanVeBilinmeyenFirmaReddedilir()
    {
        // The empty firm field is rejected before any firm lookup is made.
        Assert.Equal("⚠  Tüm alanlar zorunludur.", GirisDene("", "ADMIN", "1"));
        Assert.Equal("⚠  Firma bulunamadı.", GirisDene("YOKBOYLE", "ADMIN", "1"));
    }

    [Fact]
    public void LisansiPasifFirmaDogruSifreyleDeGiremez()
    {
        // The random six-character suffix keeps the firm code unique across runs against the same
        // database.
        string kod = "PASIF" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        var merkez = DbBaglanti.MerkezDizesi();
        // AKTIF = 0 stores the firm as inactive, and SCOPE_IDENTITY returns the new firm id, which
        // is used for the user row.
        int firmaId = Convert.ToInt32(SpHelper.Skaler(merkez,
            "INSERT INTO FIRMALAR (FIRMAKODU, UNVANI, AKTIF, DBTURU) VALUES (@K, 'Pasif Firma', 0, 1); SELECT CAST(SCOPE_IDENTITY() AS INT)", ("@K", kod)));
        SpHelper.SorguCalistir(merkez, "INSERT INTO NOVAUSER (FIRMAID, KODU, SIFRESI, ADSOYAD) VALUES (@F, 'ADMIN', 'gizli', 'Yönetici')", ("@F", firmaId));

        // The password is correct, but the result is still a failure, and the licence result
        // reports that login is blocked.
        var sonuc = AuthService.GirisYap(kod, "ADMIN", "gizli");
        Assert.False(sonuc.Basarili);
        Assert.True(sonuc.Lisans?.GirisEngelli);
        Assert.Null(Oturum.Kullanici);
    }

    [Fact]
    public void KasiyerDegistirSifreyiDenetler()
    {
        var ortam = new FirmaOrtami();
        int ilk = ortam.KullaniciEkle("KASA1", "1111", true);
        ortam.KullaniciEkle("KASA2", "2222", false);
        ortam.OturumAc(ilk);

        // A wrong password must leave the logged-in user as it was.
        var yanlis = AuthService.KasiyerDegistir("KASA2", "9999");
        Assert.False(yanlis.Basarili);
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", yanlis.Mesaj);
        Assert.Equal(ilk, Oturum.Kullanici!.NovaUserId);

        // The lowercase "kasa2" is accepted, so the code lookup ignores case. The session then
        // switches to KASA2 and is ended so that later tests start without a user.
        var dogru = AuthService.KasiyerDegistir("kasa2", "2222");
        Assert.True(dogru.Basarili, dogru.Mesaj);
        Assert.Equal("KASA2", Oturum.Kullanici!.Kodu);
        Oturum.Bitir();
    }
}
