using System.Data;
using System.Drawing;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Sipariş fişi basımı. «Sipariş Fişi Yazdırılsın» parametresi açıksa sepetteki «Sipariş
/// Yazıcısı» işaretli ürünler sipariş fişi olarak Sipariş Yazıcısı'na basılır. Fiş şablonu:
/// «SATIS_SIPARIS» kaynağının ilk liste şablonu (yoksa anlık varsayılan). Yazıcı tanımlı
/// değilse hata verilir.
/// </summary>
public static class SatisSiparisYazdirmaServis
{
    private const string SiparisKaynak = "SATIS_SIPARIS";
    public static bool AktifParametre => ParamServis.Bool("Sipariş Fişi Yazdırılsın");

    /// <summary>
    /// Parametre açıksa ve işaretli satır varsa basar; yoksa sessizce döner (yazıcı seçili olsa
    /// bile). Basılacak satır varken yazıcı tanımlı değilse hata fırlatır.
    /// </summary>
    public static void SiparisFisiBasVarsa(int depofisid, IReadOnlyList<SepetSatir> sepet)
    {
        // An empty basket or a switched-off parameter returns before the printer setting is read,
        // so a missing printer only raises an error when there is something to print.
        if (!AktifParametre || sepet.Count == 0) return;
        var isaretli = SatisServis.SiparisYazicisiHaritasi(sepet.Select(s => s.StokId));
        if (isaretli.Count == 0) return;            // işaretli ürün yok
        // Keeps basket order and keeps every line of a flagged product, so a product entered twice
        // prints as two slip rows.
        var fazla = sepet.Where(s => isaretli.Contains(s.StokId)).ToList();
        if (fazla.Count == 0) return;

        // A null setting is treated like a blank one and goes to the same error, not to a default
        // printer.
        string yazici = Ayarlar.Al("SiparisYazici") ?? "";
        if (string.IsNullOrWhiteSpace(yazici))
            throw new Exception("Sipariş Fişi Yazıcısı tanımlı değil — Parametreler → Yazıcı bölümünden seçin.");

        var kaynak = KaynakKur(depofisid, fazla);
        // Only the first list template saved under this source is used; any others are ignored.
        var dok = RaporMotor.ListeDoc(SablonDepo.Listele(SiparisKaynak, SablonTuru.Liste).FirstOrDefault()
                  ?? VarsayilanSablon(kaynak), kaynak);
        RaporMotor.Yazdir(dok, yazici);
    }

    /// <summary>Fiş satırlarını (adet+ürün) ve üst bilgiyi (FISNO) rapor kaynağına verir.</summary>
    private static RaporVeriKaynak KaynakKur(int depofisid, IReadOnlyList<SepetSatir> satirlar)
    {
        var tablo = new DataTable();
        tablo.Columns.Add("ADET", typeof(decimal));
        tablo.Columns.Add("URUNADI", typeof(string));
        // The absolute quantity is printed, so a negative basket line (such as a return) shows a
        // positive count on the slip.
        foreach (var r in satirlar) tablo.Rows.Add(Math.Abs(r.Miktar), r.Adi);

        // The header table has exactly one row, which carries the slip number and the cashier for
        // the header band.
        var baslik = new DataTable { Columns = { { "FISNO", typeof(int) }, { "KASIYER", typeof(string) } } };
        var sm = baslik.NewRow();
        sm["FISNO"] = depofisid;
        // With no signed-in user the cashier prints as empty text, not as an error.
        sm["KASIYER"] = Oturum.Kullanici?.AdSoyad ?? "";
        baslik.Rows.Add(sm);

        return new RaporVeriKaynak
        {
            Anahtar = SiparisKaynak,
            Baslik = "Sipariş Fişi",
            Alanlar = new()
            {
                new RaporAlan { Ad = "FISNO", Baslik = "Fiş No", Sayisal = true },
                new RaporAlan { Ad = "KASIYER", Baslik = "Kasiyer" },
                new RaporAlan { Ad = "ADET", Baslik = "Adet", Sayisal = true, Fmt = "0.##" },
                new RaporAlan { Ad = "URUNADI", Baslik = "Ürün" },
            },
            Tablo = tablo, BaslikSatir = sm,
        };
    }

    /// <summary>«SATIS_SIPARIS» kaynağı için şablon yoksa kullanılan
    /// standart sipariş fişi düzeni (72 mm termal, ADET ve ürün adı iri).</summary>
    private static RaporSablon VarsayilanSablon(RaporVeriKaynak kaynak)
    {
        // The band heights are in millimetres and follow the element positions: the header line
        // sits at Y 15 inside the 16 mm header band.
        var s = new RaporSablon
        {
            Ad = "Standart Sipariş Fişi (Satış)", Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar, TermalGenislikMM = 72f,
            UstBantH = 16f, DetayH = 8f, AltBantH = 4f,
        };
        int gri = Color.FromArgb(100, 116, 139).ToArgb();
        int lacivert = Color.FromArgb(30, 41, 59).ToArgb();
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "SİPARİŞ", X = 0, Y = 0, W = 72f, H = 5.5f, FontPt = 13f, Kalin = true, Hiza = 1 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Fiş No: {FISNO}   Kasiyer: {KASIYER}", X = 0, Y = 6f, W = 72f, H = 4.2f, FontPt = 8f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "{#TARIH} {#SAAT}", X = 0, Y = 10.3f, W = 72f, H = 4f, FontPt = 8f, RenkArgb = gri });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust, X = 0, Y = 15f, W = 72f, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = lacivert });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "ADET", Format = "0.##", X = 0, Y = 0, W = 12f, H = 6f, FontPt = 11f, Kalin = true });
        // The quantity box spans X 0–12 and the name box starts at 13, leaving a 1 mm gap; 13 + 59
        // fills the 72 mm paper width exactly.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "URUNADI", X = 13f, Y = 0, W = 59f, H = 6f, FontPt = 11f, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt, X = 0, Y = 0.4f, W = 72f, H = 0.3f, CizgiKalin = 0.3f, RenkArgb = gri });
        return s;
    }
}
