/*
 * Drives the account and stock screens through the program's own services and forms. The Kayit
 * helpers create accounts, stock groups, stocks and stock-in slips as the cards do. They also open
 * card and list forms, set private controls by reflection and invoke private Kaydet, SilKaydi or
 * GeriAlKaydi. Each test builds a fresh firm database with FirmaOrtami and opens a full-rights
 * session before any service call, and Dispose ends the session. Assertions read results back
 * through the services, so they check stored data rather than what a form displays.
 */
using System.Reflection;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Satis;
using Syncfusion.XlsIO;

namespace ElmeMex.Masaustu.Tests;

/// <summary>Testlerin kayıtları, programın kendi servisleriyle (kartların ve fişlerin çağırdığı gibi).</summary>
static class Kayit
{
    /// <summary>
    /// With kod left blank, CariServis.YeniKod supplies the next code for the hesap tipi. In a
    /// fresh database the first type-120 account becomes 120.0001, and later assertions depend on
    /// that.
    /// </summary>
    public static int Cari(string ad, int tip = 120, string kod = "") => CariServis.Ekle(new CariSatir
        { Kodu = kod.Length > 0 ? kod : CariServis.YeniKod(tip), Unvan = ad, Aciklama = ad, HesapTipId = tip, Aktif = true, Doviz = "TL" });

    /// <summary>
    /// Each call inserts a new SGRUP row, so every stock made by Stok gets its own group. The id
    /// comes back through SCOPE_IDENTITY in FirmaOrtami.Ekle.
    /// </summary>
    public static int Grup(FirmaOrtami o) =>
        o.Ekle("INSERT INTO SGRUP (FIRMAID, GRUPADI, GRUPTURU, SIL) VALUES (@F, 'Gıda', 'STOK', 0)", ("@F", o.FirmaId));

    /// <summary>
    /// Creates a group first so that YeniStok always carries a valid GrupId.
    /// </summary>
    public static int Stok(FirmaOrtami o, string ad, string barkod, decimal fiyat) =>
        StokKartServis.Ekle(new YeniStok { Adi = ad, Barkod = barkod, GrupId = Grup(o), SFiyat1 = fiyat });

    /// <summary>Stok giriş fişi (Depo Fişleri → SAYIM), DepoTransferFisKartForm'un kaydettiği gibi.</summary>
    public static int Gir(FirmaOrtami o, int depoId, params (int StokId, decimal Miktar)[] satirlar) =>
        DepoTransferFisServis.Ekle(new DepoTransferBaslik { Islem = "SAYIM", GSubeId = o.SubeId, GDepoId = depoId },
            satirlar.Select(s => new DepoTransferKalem { StokId = s.StokId, Miktar = s.Miktar, BirimFiyat = 10 }).ToList());

    /// <summary>Kart formu ekranda açılır (modal değil), alanları doldurulur ve F5'in çağırdığı Kaydet çalışır.</summary>
    public static (bool Kaydedildi, string Durum) KartKaydet(BaseKartForm f, params (string Alan, string Deger)[] alanlar)
    {
        // Showing the form and pumping messages lets its load-time code finish before the test
        // overwrites any control, so the typed values are the ones Kaydet sees.
        f.Show();
        Application.DoEvents();
        // Each pair names a private instance field that holds a Control. Its Text is set as a user
        // would type it, so values such as "12,5" or "otuz" go through the form's own parsing.
        foreach (var (alan, deger) in alanlar)
            ((Control)f.GetType().GetField(alan, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!).Text = deger;
        // Kaydet is the private method behind F5. Its bool result is returned together with the
        // text it leaves in the base class's Durum label, so a refusal can be checked by its exact
        // message.
        bool sonuc = (bool)f.GetType().GetMethod("Kaydet", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(f, null)!;
        var durum = (Label)typeof(BaseKartForm).GetField("Durum", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f)!;
        return (sonuc, durum.Text);
    }

    /// <summary>Listenin Sil / Geri Al eylemini çalıştırır; açılan onay sorusu (MessageBox) "Yes" ile yanıtlanır.</summary>
    public static void Onayla<T>(BaseListForm<T> liste, string eylem, T kayit) where T : class
    {
        // The reflected call does not return while the confirmation MessageBox is open. A WinForms
        // timer still ticks inside that modal loop, so every 100 ms it clicks a "Yes" button on
        // any open form other than the list.
        using var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(f => f != liste)
            .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == "Yes")?.PerformClick();
        t.Start();
        liste.GetType().GetMethod(eylem, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(liste, new object[] { kayit });
        // Stopping right after the call keeps the timer from answering a later dialog; the using
        // block then disposes it.
        t.Stop();
    }
}

/// <summary>Cari ve stok kartları, depo fişi, sayım ve Excel'den cari aktarımı.</summary>
public class CariStokTestleri : IDisposable
{
    public void Dispose() => Auth.Oturum.Bitir();

    [Fact]
    public void CariKartiEklenirDuzeltilirBosAdReddedilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));

        using var yeni = new CariKartForm();
        // Only Aciklama and GSM are typed. The assertion below expects the card to fill the code
        // itself (120.0001, the first in this database) and to copy the typed Aciklama into Unvan.
        Assert.True(Kayit.KartKaydet(yeni, ("_aciklama", "Ay Market"), ("_gsm", "05551112233")).Kaydedildi);
        int id = yeni.SonHesapId;
        Assert.Equal(("120.0001", "Ay Market"), (CariServis.Getir(id)!.Kodu, CariServis.Getir(id)!.Unvan));

        // Passing an id opens the existing account for editing. The GSM typed on the first save
        // must survive this edit, as the tuple check below shows.
        using (var duzelt = new CariKartForm(id))
            Assert.True(Kayit.KartKaydet(duzelt, ("_unvan", "Ay Market Ltd. Şti."), ("_vadeGun", "30")).Kaydedildi);
        var c = CariServis.Getir(id)!;
        Assert.Equal(("Ay Market Ltd. Şti.", (int?)30, "05551112233"), (c.UnvaniHam, c.VadeGun, c.Gsm));

        // Refused saves return false plus the Durum message. A whitespace-only Aciklama counts as
        // empty, and a Vade Gün that is not a number is rejected.
        using var bos = new CariKartForm();
        Assert.Equal((false, "Açıklama (kısa ad) zorunlu."), Kayit.KartKaydet(bos, ("_aciklama", " "), ("_unvan", "")));
        using var sayiDegil = new CariKartForm();
        Assert.Equal((false, "Vade Gün sayı olmalı."), Kayit.KartKaydet(sayiDegil, ("_aciklama", "Yıldız"), ("_vadeGun", "otuz")));
        // Exactly one account exists, which shows that neither refused card wrote a row.
        Assert.Single(CariServis.Listele(new GridSorgu()));
    }

    [Fact]
    public void StokKartiEklenirDuzeltilirBosAdReddedilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        Kayit.Grup(ortam);

        using var yeni = new StokKartForm();
        // No code is typed, and the assertion expects Kodu to take the barcode value.
        Assert.True(Kayit.KartKaydet(yeni, ("_barkod", "8690001"), ("_adi", "Çay 1 kg")).Kaydedildi);
        int id = yeni.SonStokId;
        var s = StokKartServis.Getir(id)!;
        Assert.Equal(("Çay 1 kg", "8690001", "8690001"), (s.Adi, s.Barkod, s.Kodu));

        using (var duzelt = new StokKartForm(id))
            Assert.True(Kayit.KartKaydet(duzelt, ("_adi", "Çay 500 g"), ("_alisFiyat", "12,5")).Kaydedildi);
        s = StokKartServis.Getir(id)!;
        Assert.Equal(("Çay 500 g", 12.5m), (s.Adi, s.AlisFiyat));

        using var bos = new StokKartForm();
        // The refused card must leave no stock behind, so the sales barcode lookup finds nothing
        // for its barcode.
        Assert.Equal((false, "Stok adı zorunlu."), Kayit.KartKaydet(bos, ("_barkod", "8690002"), ("_adi", "  ")));
        Assert.Null(SatisServis.BarkodAra("8690002"));
    }

    [Fact]
    public void CariVeStokListesiSuzulurPasifVeSilinenAyrilirGeriAlinir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        // Güneş Ltd is created as type 320, so its code is 320.0001 while Ay Market's is 120.0001.
        // Cariler returns the codes on one KayitDurum tab with optional search text. Searching
        // "GÜNEŞ" finds "Güneş Ltd", so the search ignores case.
        int ay = Kayit.Cari("Ay Market"), gunes = Kayit.Cari("Güneş Ltd", 320);
        List<string> Cariler(KayitDurum d, string ara = "") =>
            CariServis.Listele(new GridSorgu { Durum = d, Arama = ara }).Select(c => c.Kodu).ToList();
        Assert.Equal(new[] { "320.0001" }, Cariler(KayitDurum.Aktif, "GÜNEŞ"));

        // Kartta "Hesap Aktif" kapatılan cari Aktif'ten çıkar, Pasif sekmesinde görünür.
        using (var kart = new CariKartForm(gunes))
        {
            kart.Show();
            Application.DoEvents();
            ((CheckBox)typeof(CariKartForm).GetField("_aktif", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(kart)!).Checked = false;
            // Called with no fields, KartKaydet only runs Kaydet on the checkbox change.
            Assert.True(Kayit.KartKaydet(kart).Kaydedildi);
        }
        Assert.Equal(new[] { "120.0001" }, Cariler(KayitDurum.Aktif));
        Assert.Equal(new[] { "320.0001" }, Cariler(KayitDurum.Pasif));

        using var cariListe = new CariListForm();
        cariListe.Show();
        // Deleting is soft: the account moves to the Silinen tab and its code gets an X prefix
        // (120.0001 becomes X120.0001). GeriAlKaydi restores both the tab and the original code.
        Kayit.Onayla(cariListe, "SilKaydi", CariServis.Getir(ay)!);
        Assert.Equal(new[] { "X120.0001" }, Cariler(KayitDurum.Silinen));
        Kayit.Onayla(cariListe, "GeriAlKaydi", CariServis.Getir(ay)!);
        Assert.Equal(new[] { "120.0001" }, Cariler(KayitDurum.Aktif));
        Assert.Empty(Cariler(KayitDurum.Silinen));

        int cay = Kayit.Stok(ortam, "Çay 1 kg", "8690001", 65), seker = Kayit.Stok(ortam, "Şeker 5 kg", "8690002", 199.9m);
        // "ŞEKER" matches "Şeker 5 kg", so stock search also ignores case.
        Assert.Equal(new[] { seker }, StokFiyatServis.Liste(new GridSorgu { Arama = "ŞEKER" }).Select(s => s.StokId));
        using var stokListe = new StokListForm();
        stokListe.Show();
        // Single() also asserts that "Çay" matches exactly one stock.
        Kayit.Onayla(stokListe, "SilKaydi", StokFiyatServis.Liste(new GridSorgu { Arama = "Çay" }).Single());
        var silinen = StokFiyatServis.Liste(new GridSorgu { Durum = KayitDurum.Silinen }).Single();
        Assert.Equal(cay, silinen.StokId);
        // A GridSorgu without Durum leaves the deleted stock out, so only seker is listed.
        Assert.Equal(new[] { seker }, StokFiyatServis.Liste(new GridSorgu()).Select(s => s.StokId));
        // Silinen sekmesindeki "Geri Al": BaseListForm.GeriAlKaydi, StokListForm'un GeriAlHedef'i (STOK, STOKID) ile.
        Kayit.Onayla(stokListe, "GeriAlKaydi", silinen);
        // Sorted by id because only membership is being compared.
        Assert.Equal(new[] { cay, seker }, StokFiyatServis.Liste(new GridSorgu()).Select(s => s.StokId).OrderBy(i => i));
    }

    [Fact]
    public void CariEkstresiHareketleriVeBakiyeyiGosterir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        // A type-100 account must exist so the collection form has a kasa account preselected. It
        // appears as KARSIHESAP on the collection line of the statement.
        Kayit.Cari("Merkez Kasa", 100);
        var cari = CariServis.Getir(Kayit.Cari("Ay Market"))!;

        // Cari listesinin "İşlem" seçimi: 5 = Borç Dekontu, 1 = Kasaya Tahsilat (kasa hesabı kutuda seçili gelir).
        using (var bos = new CariIslemForm(cari, 1, false))
            Assert.Equal((false, "Tutar girin."), Kayit.KartKaydet(bos, ("_tutar", "")));
        // The empty-amount attempt above is refused before anything is written, so the statement
        // holds only the debit and the collection.
        using (var borc = new CariIslemForm(cari, 5, false))
            Assert.True(Kayit.KartKaydet(borc, ("_tutar", "1500")).Kaydedildi);
        using (var tahsilat = new CariIslemForm(cari, 1, false))
            Assert.True(Kayit.KartKaydet(tahsilat, ("_tutar", "400"), ("_belgeNo", "MKB-1")).Kaydedildi);

        // "Ekstre" (CariListForm.Detay): devirli, tüm şubeler.
        var ekstre = CariServis.Ekstre(cari.HesapId, new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today);
        // The statement opens with a Devir row for the balance before the range (0 here) and then
        // keeps a running BAKIYE of debit minus credit. After the debit it is 0 + 1500 = 1500, and
        // after the collection 1500 − 400 = 1100.
        Assert.Equal(new[]
        {
            ("Devir", 0m, 0m, 0m, ""),
            ("Borç Dekontu", 1500m, 0m, 1500m, ""),
            ("Kasaya Tahsilat", 0m, 400m, 1100m, "Merkez Kasa"),
        }, ekstre.Rows.Cast<DataRow>().Select(r => (r["FISTURADI"].ToString(), Convert.ToDecimal(r["BORC"]),
            Convert.ToDecimal(r["ALACAK"]), (decimal)r["BAKIYE"], r["KARSIHESAP"].ToString())));
    }

    [Fact]
    public void DepoFisiStokTasirBakiyeListedeGorunur()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        // A second depot in the same branch, used as the receiving side of the transfer.
        int ikinci = ortam.Ekle("INSERT INTO DEPO (FIRMAID, SUBEID, KODU, DEPOADI) VALUES (@F, @S, '02', 'Şube Depo')",
            ("@F", ortam.FirmaId), ("@S", ortam.SubeId));
        int stok = Kayit.Stok(ortam, "Un", "8690010", 40);

        // The SAYIM slip brings 10 into the main depot. The next header sets both CDepoId and
        // GDepoId, so it moves 4 units from the main depot to the second one.
        Kayit.Gir(ortam, ortam.DepoId, (stok, 10));
        DepoTransferFisServis.Ekle(new DepoTransferBaslik
            { CSubeId = ortam.SubeId, CDepoId = ortam.DepoId, GSubeId = ortam.SubeId, GDepoId = ikinci },
            new[] { new DepoTransferKalem { StokId = stok, Miktar = 4 } });

        var bakiye = DepoFisServis.DepoBakiyeleri(stok);
        // The main depot holds 10 − 4 = 6 and the second depot holds 4.
        Assert.Equal((6m, 4m), (bakiye[ortam.DepoId], bakiye[ikinci]));
        // Stok listesi (StokListForm.Getir): depo seçiliyse yalnız o deponun giren/çıkan/kalanı.
        var liste = StokFiyatServis.Liste(new GridSorgu());
        // With a depot given, BakiyeDoldur fills Giren, Cikan and Kalan for that depot only: 10
        // in, 4 out, 6 left.
        DepoFisServis.BakiyeDoldur(liste, ortam.DepoId);
        Assert.Equal((10m, 4m, 6m), (liste.Single().Giren, liste.Single().Cikan, liste.Single().Kalan));
        // Bakiye without a depot covers every depot, so the transfer nets out and the total stays
        // 10.
        Assert.Equal(10m, DepoFisServis.Bakiye(stok));
    }

    [Fact]
    public void SayimFarkiDepoFisiOlarakDevredilir()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        int stok = Kayit.Stok(ortam, "Şeker", "8690020", 30);
        Kayit.Gir(ortam, ortam.DepoId, (stok, 10));

        // StokBul finds the stock by its barcode.
        var bulunan = SayimServis.StokBul("8690020")!;
        SayimServis.Ekle(bulunan, ortam.SubeId, ortam.DepoId, DateTime.Today, 5, "ADET");
        SayimServis.Ekle(bulunan, ortam.SubeId, ortam.DepoId, DateTime.Today, 2, "ADET");   // aynı stok: satıra eklenir
        // Two counts of one stock merge into one row. Sayim is 5 + 2 = 7, Kalan is the depot
        // balance of 10, and Fark is 7 − 10 = −3.
        var satir = SayimServis.Listele(ortam.DepoId).Single();
        Assert.Equal((7m, 10m, -3m), (satir.Sayim, satir.Kalan, satir.Fark));

        // Devret posts a slip that brings the depot to the counted 7, empties the open count list
        // and archives the rows under the returned slip id. A second Devret with nothing open
        // throws.
        int fis = SayimServis.Devret(ortam.SubeId, ortam.DepoId, DateTime.Today);
        Assert.Equal(7m, DepoFisServis.Bakiye(stok));
        Assert.Empty(SayimServis.Listele(ortam.DepoId));
        Assert.Equal(-3m, SayimServis.ArsivSatirlari(fis).Single().Fark);
        Assert.Equal("Devredilecek sayım satırı yok.",
            Assert.Throws<InvalidOperationException>(() => SayimServis.Devret(ortam.SubeId, ortam.DepoId, DateTime.Today)).Message);
    }

    [Fact]
    public void ExcelCariAktarimiDosyayiOkurVeSatirlariDenetler()
    {
        var ortam = new FirmaOrtami();
        ortam.OturumAc(ortam.KullaniciEkle("ADMIN", "1", true));
        Kayit.Cari("Kayıtlı Cari", kod: "120.0050");

        // A GUID file name keeps parallel or repeated runs from sharing one workbook.
        string yol = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        using (var excel = new ExcelEngine())
        {
            var wb = excel.Excel.Workbooks.Create(1);
            var ws = wb.Worksheets[0];
            // Header row first, then a valid row, a code repeated within the file, a code already
            // in the firm, and a row with an empty title.
            string[][] hucre =
            {
                new[] { "Cari Kod", "Ünvan", "Telefon", "Bakiye" },
                new[] { "M1", "Ay Market", "0555 111", "1.500,50" },
                new[] { "M1", "Ay Market Kopya", "", "" },
                new[] { "120.0050", "Kayıtlı Cari", "", "" },
                new[] { "M2", "", "0555 222", "" },
            };
            for (int r = 0; r < hucre.Length; r++)
                for (int c = 0; c < 4; c++) ws.Range[r + 1, c + 1].Text = hucre[r][c];
            // Row 6 is written separately, with no code and a numeric Bakiye cell of −250 instead
            // of text, so both cell kinds must be read.
            ws.Range[6, 2].Text = "Güneş Ltd"; ws.Range[6, 4].Number = -250;
            wb.SaveAs(yol);
            wb.Close();
        }

        // The form type is looked up by name and created with its non-public constructor allowed.
        // Oku, EslemeDoldur and Onizle are called in that order: read the file, fill the column
        // mapping, then build the preview rows in _satirlar.
        var tur = typeof(AnaForm).Assembly.GetType("ElmeMex.Masaustu.Forms.ExcelCariAktarForm")!;
        using var form = (Form)Activator.CreateInstance(tur, true)!;
        void Cagir(string ad, params object[] a) => tur.GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, a);
        Cagir("Oku", yol);
        Cagir("EslemeDoldur");
        Cagir("Onizle");
        var satirlar = ((System.Collections.IEnumerable)tur.GetField("_satirlar", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!)
            .Cast<object>().Select(s => (Oku<string>(s, "Unvan"), Oku<decimal>(s, "Bakiye"), Oku<string>(s, "Durum"))).ToList();
        // The text "1.500,50" becomes 1500.50 and an empty Bakiye gives 0. The second M1 is
        // flagged as a duplicate in the file, 120.0050 as already in the firm, and the empty title
        // is flagged. The codeless row 6 passes.
        Assert.Equal(new[]
        {
            ("Ay Market", 1500.50m, ""),
            ("Ay Market Kopya", 0m, "Mükerrer kod (dosyada tekrar)"),
            ("Kayıtlı Cari", 0m, "Mükerrer kod (firmada kayıtlı)"),
            ("", 0m, "Ünvan boş"),
            ("Güneş Ltd", -250m, ""),
        }, satirlar);
        File.Delete(yol);

        // Reads a public field of a preview row by its name.
        static T Oku<T>(object o, string alan) => (T)o.GetType().GetField(alan)!.GetValue(o)!;
    }
}
