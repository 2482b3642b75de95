using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tests;

/// <summary>
/// Girişin arkasından başlayan testlerin ortamı: programın kendi kodu (VeritabaniKur + SemaKur) ile
/// boş bir firma veritabanı kurar, testin istediği satırları (firma, şube, depo, kullanıcı, modüller)
/// ekler ve oturumu AuthService'in başarılı girişten sonra yaptığı gibi açar.
/// </summary>
public sealed class FirmaOrtami
{
    public string Dize { get; }
    public string FirmaKodu { get; }
    public int FirmaId { get; }
    public int SubeId { get; }
    public int DepoId { get; }

    public FirmaOrtami(params int[] moduller)
    {
        string db = "CYVOTEST_" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        YerelKurulumServis.VeritabaniKur(DbBaglanti.MerkezDizesi("master"), db, "sa", "");
        Dize = DbBaglanti.MerkezDizesi(db);
        var (_, hatalar) = YerelKurulumServis.SemaKur(Dize);
        Assert.True(hatalar.Count == 0, string.Join("\n", hatalar));

        FirmaKodu = "T" + db.Substring(9, 6);
        FirmaId = Ekle("INSERT INTO FIRMALAR (FIRMAKODU, UNVANI, AKTIF, DBTURU) VALUES (@K, @U, 1, 1)",
            ("@K", FirmaKodu), ("@U", "Test Firması"));
        SubeId = Ekle("INSERT INTO SUBELER (FIRMAID, SUBEKODU, SUBEADI) VALUES (@F, '01', 'Merkez Şube')", ("@F", FirmaId));
        DepoId = Ekle("INSERT INTO DEPO (FIRMAID, SUBEID, KODU, DEPOADI, ANADEPO) VALUES (@F, @S, '01', 'Ana Depo', 1)",
            ("@F", FirmaId), ("@S", SubeId));
        foreach (int m in moduller)
            SpHelper.SorguCalistir(Dize, "INSERT INTO FIRMAMODUL (FIRMAID, EKRANID, AKTIF) VALUES (@F, @E, 1)", ("@F", FirmaId), ("@E", m));
    }

    /// <summary>Satırı ekler ve kimliğini döner.</summary>
    public int Ekle(string sql, params (string, object?)[] p) =>
        Convert.ToInt32(SpHelper.Skaler(Dize, sql + "; SELECT CAST(SCOPE_IDENTITY() AS INT)", p));

    /// <summary>Kullanıcıyı ekler; tamYetki değilse ekran yetkileri NOVAUSERD'ye ayrıca yazılır.</summary>
    public int KullaniciEkle(string kodu, string sifre, bool tamYetki) =>
        Ekle("INSERT INTO NOVAUSER (FIRMAID, SUBEID, DEPOID, KODU, SIFRESI, ADSOYAD, TAMYETKI) VALUES (@F, @S, @D, @K, @P, @A, @T)",
            ("@F", FirmaId), ("@S", SubeId), ("@D", DepoId), ("@K", kodu), ("@P", sifre), ("@A", kodu + " Ad Soyad"), ("@T", tamYetki));

    /// <summary>AuthService'in başarılı girişten sonra yaptığı gibi oturumu açar.</summary>
    public Kullanici OturumAc(int kullaniciId, bool tamYetki = true)
    {
        var k = new Kullanici
        {
            NovaUserId = kullaniciId, FirmaId = FirmaId, SubeId = SubeId, DepoId = DepoId,
            Kodu = "K" + kullaniciId, AdSoyad = "Test Kullanıcı", FirmaKodu = FirmaKodu,
            Yetki = new Yetki { TamYetki = tamYetki }
        };
        EkranYetkiHaritasi.Temizle();
        ParamServis.CacheBosalt();   // CONFIG önbelleği, yeni süreçteki gibi bu firmadan okunur
        Oturum.Baslat(k, Dize, 1, false);
        return k;
    }
}
