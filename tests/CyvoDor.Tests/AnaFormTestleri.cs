/*
 * Opens AnaForm twice and reads its menu: first for a full-rights user, then for a restricted one.
 * The menu must follow both the firm's FIRMAMODUL rows and, for the restricted user, the NOVAUSERD
 * rows that carry EKRANAC=1.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Ana pencerenin menüsü: firmada etkin modüller, kullanıcının EKRANAC yetkileri ve sekmede açılan ekran.</summary>
public class AnaFormTestleri
{
    [Fact]
    public void MenuFirmaModulleriniVeYetkileriIzler()
    {
        var ortam = new FirmaOrtami(277, 1);   // Satış ve Muhasebe etkin; Tur Bilet değil
        int yonetici = ortam.KullaniciEkle("YONETICI", "1", true);
        ortam.OturumAc(yonetici);
        using (var ana = new AnaForm())
        {
            var ogeler = ana.MenuOgeleri().ToList();
            Assert.Contains(("Satış", "Kasa Teslim"), ogeler);
            Assert.Contains(("Muhasebe", "Muhasebe Fişleri"), ogeler);
            Assert.Contains(("Genel Tanımlar", "Parametreler"), ogeler);
            Assert.DoesNotContain(ogeler, o => o.Modul == "Tur Bilet");
        }

        // Kısıtlı kullanıcı: yalnız Satış modülü ve onun "Kasa Teslim" ekranı açık.
        int kasiyer = ortam.KullaniciEkle("KASIYER", "1", false);
        foreach (int ekran in new[] { 277, 321 })
            SpHelper.SorguCalistir(ortam.Dize, "INSERT INTO NOVAUSERD (NOVAUSERID, FIRMAID, EKRANID, EKRANAC) VALUES (@U, @F, @E, 1)",
                ("@U", kasiyer), ("@F", ortam.FirmaId), ("@E", ekran));
        // tamYetki must be false here as well, because OturumAc builds the session's Yetki from
        // this argument and not from the TAMYETKI column of the user row.
        ortam.OturumAc(kasiyer, tamYetki: false);
        using (var ana = new AnaForm())
        {
            var ogeler = ana.MenuOgeleri().ToList();
            Assert.Contains(("Satış", "Kasa Teslim"), ogeler);
            Assert.DoesNotContain(("Satış", "Döviz Kuru"), ogeler);
            Assert.DoesNotContain(ogeler, o => o.Modul == "Muhasebe");
            // Ac returns false for a screen outside the grants. For a granted screen it returns
            // true and leaves the opened form in AktifEkran.
            Assert.False(ana.Ac("Muhasebe", "Muhasebe Fişleri"));
            Assert.True(ana.Ac("Satış", "Kasa Teslim"));
            Assert.NotNull(ana.AktifEkran);
        }
        Oturum.Bitir();
    }
}
