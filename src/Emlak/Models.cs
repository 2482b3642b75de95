/*
 * Data shapes for a real-estate module, with no I/O or logic beyond display text and a few derived
 * totals. Groups, sub-accounts and accounts are immutable records whose ToString picks a fallback
 * when a text field is empty. The other types are mutable classes with public fields, linked to
 * each other only by int ids. EmlakKira owns its rent instalments, and EmlakSatis owns its
 * instalments, commissions and apartment lines. Strings start empty, dates start at today, and
 * lists start empty, so a fresh object has no null strings or lists.
 */
using System;
using System.Collections.Generic;

namespace ElmeMex.Masaustu.Emlak;

/// <summary>Emlak grubu.</summary>
public sealed record EmlakGrup(int Id, string Kodu, string Adi, int AnaGrupId, string Durum = "")
{
    /// <summary>
    /// Shows the name, or the code when the name is empty; for example Adi "" and Kodu "G01" gives
    /// "G01".
    /// </summary>
    public override string ToString() => Adi.Length > 0 ? Adi : Kodu;
}

/// <summary>Alt cari hesabı.</summary>
public sealed record EmlakAltCari(int Id, int HesapId, string Kodu, string Unvani)
{
    /// <summary>
    /// With a title it gives the title, two spaces and the code in parentheses, so Unvani "ABC" and
    /// Kodu "120" gives "ABC  (120)"; with an empty title it gives the code alone.
    /// </summary>
    public override string ToString() => Unvani.Length > 0 ? $"{Unvani}  ({Kodu})" : Kodu;
}

/// <summary>Emlak hesabı.</summary>
public sealed record EmlakHesap(int Id, string Kodu, string Adi, string Adres, string Gsm, string Email)
{
    /// <summary>
    /// With a code it gives the code, an em dash and the name, so Kodu "K1" and Adi "Ev" gives "K1
    /// — Ev"; with an empty code it gives the name alone.
    /// </summary>
    public override string ToString() => Kodu.Length > 0 ? $"{Kodu} — {Adi}" : Adi;
}

/// <summary>Emlak türü.</summary>
public sealed class EmlakTip
{
    public int Id;
    public string Turu = "";
    public string Aciklama = "";
    public decimal Aidat;
    public string ADoviz = "";
    /// <summary>
    /// Display text is only the type name, so two types with the same Turu look the same in a list.
    /// </summary>
    public override string ToString() => Turu;
}

/// <summary>Satış temsilcisi.</summary>
public sealed class SatisTemsilci
{
    public int Id;
    public string AdSoyad = "";
    public decimal KomOrani;
    public string Tel = "";
    public string Email = "";
    public string Gorev = "";
    public string Adres = "";
    public string Tipi = "";
    public override string ToString() => AdSoyad;
}

/// <summary>Projesine bağlı Blok.</summary>
public sealed class ProjeBlok
{
    /// <summary>
    /// All four ints start at zero; nothing here checks that the counts are positive.
    /// </summary>
    public int Id, ProjeId, DaireSayisi, KatSayisi;
    public string ProjeAdi = "", BlokAdi = "", Aciklama = "";
}

/// <summary>Proje × işlem grubu × emlak tipi.</summary>
public sealed class ProjeEmlakTip
{
    /// <summary>
    /// Links a project, an operation group and a property type through three ids; the name fields
    /// beside them are separate text and are not tied to those ids.
    /// </summary>
    public int Id, ProjeId, IslemGrupId, EmlakTipId;
    public decimal Aidat;
    public string ProjeAdi = "", IslemGrupAdi = "", EmlakTuru = "", Dvz = "";
}

/// <summary>Emlak görüşmesi başlığı.</summary>
public sealed class EmlakGorusme
{
    public int Id;
    /// <summary>
    /// DateTime.Today is read once when the object is built, giving that date at midnight.
    /// </summary>
    public DateTime Tarih = DateTime.Today;
    public int ArayanMusteriId;
    public string ArayanMusteri = "", Telefon = "", Email = "", Ulke = "", Sehir = "";
    public int ProjeId;
    public int DaireId;
    public string Daire = "";
    public int IlgiliPersonelId;
    public string IlgiliPersonel = "";
    public int IlgiliEmlakciId;
    public string IlgiliEmlakci = "";
    public bool TransferVarMi, KonaklamaVarMi, VipMusteri;
    /// <summary>
    /// Nullable, so a record with no time set stays distinct from one set to midnight.
    /// </summary>
    public TimeSpan? Saat;
    /// <summary>
    /// Stored values only; nothing in this class computes NetToplam or KomisyonTutar from the list
    /// price, discount or rate.
    /// </summary>
    public decimal ListeFiyati, IndirimYuzde, NetToplam, KomisyonOran, KomisyonTutar;
    public string Doviz = "";
    public string MusteriNotu = "", EmlakciNotu = "", GenelNot = "";
    public string ProjeAdi = "";
}

/// <summary>Kira taksiti.</summary>
public sealed class EmlakKiraTaksit
{
    public int Id;
    public DateTime Tarih = DateTime.Today;
    public decimal Tutar, OdenenTutar;
    public bool Odendi;
    public bool SmsGitti;
    public int OnceHatirlat;
    public string OdemeTuru = "", Aciklama = "", Doviz = "";
}

/// <summary>Emlak kira sözleşmesi.</summary>
public sealed class EmlakKira
{
    public int Id;
    public int ProjeId;
    public int DaireId;
    public int KvId;
    public int KiraciId;
    public int SureAy;
    public decimal AylikKira, YillikKira, Kapora, EmlakKomisyon;
    public string TapuDairesi = "", Mahalle = "", CaddeSokak = "", DaireNo = "", Kiralanan = "";
    public string KvAdSoyad = "", KvTcNo = "", KvAdres = "", KvTelefon = "";
    public string KiraciAdSoyad = "", KiraciTcNo = "", KiraciAdres = "", KiraciTelefon = "";
    /// <summary>
    /// Start and end dates can be missing; neither this pair nor SureAy is kept in step with the
    /// others.
    /// </summary>
    public DateTime? KiraBaslangic, KiraBitis;
    public DateTime Tarih = DateTime.Today;
    public string KiraDoviz = "", OdemeSekli = "", KullanimAmaci = "", Durumu = "";
    public string Demirbaslar = "", SozlesmeDurumu = "", Aciklamalar = "";
    public string ProjeAdi = "", DaireAdi = "";
    /// <summary>
    /// Starts empty, so instalments can be added without a null check; each contract has its own
    /// list.
    /// </summary>
    public List<EmlakKiraTaksit> Taksitler = new();
}

/// <summary>Satış taksiti.</summary>
public sealed class EmlakTaksit
{
    public int Id;
    public int OdemeHesapId;
    public decimal Tutar;
    public decimal Kur;
    public bool Odendi;
    public DateTime Tarih = DateTime.Today;
    public string OdemeHesapAdi = "";
    /// <summary>
    /// A new instalment is typed "TAKSİT" unless set otherwise.
    /// </summary>
    public string Tur = "TAKSİT";
    public string Aciklama = "";
    public string Doviz = "";
}

/// <summary>Satış komisyoncusu.</summary>
public sealed class EmlakSatisKom
{
    public int Id;
    public int KomisyoncuId;
    public string KomisyoncuAdi = "";
    public decimal Oran;
    public decimal Tutar;
    public string Aciklama = "";
}

/// <summary>Satışın daire satırı.</summary>
public sealed class EmlakDaire
{
    public int Id;
    public int ProjeId;
    public int DaireId;
    public int SaticiHesapId;
    public int SaticiAltCariId;
    public string ProjeAdi = "";
    public string DaireAdi = "";
    public string DaireKodu = "";
    public string SaticiHesapAdi = "";
    public decimal ListeFiyati, ReelFiyati;
    public string Aciklama = "";
    public string Doviz = "";
    public decimal Kur;
    public decimal KomisyonOran, KomisyonTutar;
}

/// <summary>Emlak satışı başlık.</summary>
public sealed class EmlakSatis
{
    public int Id;
    public int SubeId;
    public DateTime Tarih = DateTime.Today;
    /// <summary>
    /// Read through Iptal below, where only -3 means cancelled.
    /// </summary>
    public int Sil;
    public bool KendiMulkumuz;
    public bool KomDahil;

    public int SaticiHesapId;
    public int SaticiAltCariId;
    public string SaticiAdSoyad = "", SaticiAdres = "", SaticiTel = "", SaticiEmail = "";
    public string SaticiHesapAdi = "";

    public int AliciHesapId;
    public int AliciAltCariId;
    public string AliciAdSoyad = "", AliciAdres = "", AliciTel = "", AliciEmail = "";
    public string AliciVatNo = "", AliciAnneAdi = "", AliciBabaAdi = "";
    public DateTime? AliciDogumTarihi;
    public string AliciHesapAdi = "";

    /// <summary>
    /// DaireId, DaireId2 and DaireId3 hold up to three apartments as single fields, next to the
    /// DaireSatirlari list.
    /// </summary>
    public int IslemGrupId1;
    public int ProjeId;
    public int DaireId;
    public int DaireId2;
    public int DaireId3;
    public int SatisTemsilciId;
    public int AcentaHesapId;
    public int EmlakFirmaHesapId;

    public DateTime? TapuTarih, SonTaksitVade, IlkTaksitVade;
    public DateTime? IptalTarih;

    public decimal ListeFiyati, Indirim, ReelFiyat;
    public decimal KomisyonOran, KomisyonTutar;
    public decimal Kur;
    public string Doviz = "";
    public decimal BiletFiyati;

    public decimal IlkTaksitTutar;
    public int TaksitSayisi;

    public string ProjeMah = "", ProjeAdaNo = "", ProjeParsel = "";
    public string BagimsizBolum = "", Kat = "", GmAcikAdres = "";

    public string SatisTemsilci = "";
    public string SirketYetkilisi = "";
    public string SatisNotlari = "";
    public string Daireler = "";
    public string EmlakFirmaHesapAdi = "";
    public string AraciFirmaSahis = "";

    public string BeyazEsya = "", EkstraTalep = "", Transfer = "", TapuIskanEs = "";
    public string TapudakiAd = "", ElektrikAbonesi = "", SigortaPolicesi = "";

    public int Muhasebelesti;
    public int MuhFisId;
    public int IptalFisId;
    /// <summary>
    /// True only when Sil is exactly -3; zero and any other value read as not cancelled.
    /// </summary>
    public bool Iptal => Sil == -3;
    public string TaksitAciklama = "";
    public string IptalAciklama = "";

    public string ProjeAdi = "";
    public string DaireAdi = "", DaireAdi2 = "", DaireAdi3 = "";

    public string IslemGrupAdi = "";
    public string Ekleyen = "";

    /// <summary>
    /// The three lists start empty and belong to this sale, so adding to one changes no other sale.
    /// </summary>
    public List<EmlakTaksit> Taksitler = new();
    public List<EmlakSatisKom> Komisyonlar = new();
    public List<EmlakDaire> DaireSatirlari = new();
}

/// <summary>Emlak durum listesi satırı.</summary>
public sealed class EmlakDurumSatir
{
    public int ProjeId;
    public string Proje = "";
    public int ToplamDaire, Satilan, Kalan;
    public decimal ListeFiyati, NetFiyat, Komisyon, KomOdemeleri, AliciBorc, Tahsilat;
    /// <summary>
    /// Worked out on each read and not stored; ListeFiyati 100000 and NetFiyat 90000 give a
    /// discount of 10000.
    /// </summary>
    public decimal Indirim  => ListeFiyati - NetFiyat;
    /// <summary>
    /// Continuing the example, a Komisyon of 3000 gives a net of 87000 after commission.
    /// </summary>
    public decimal KomHaricNet => NetFiyat - Komisyon;
    /// <summary>
    /// With AliciBorc 90000 and Tahsilat 60000 this gives 30000 still to collect; it turns negative
    /// when collections exceed the debt.
    /// </summary>
    public decimal KalanTahsilat => AliciBorc - Tahsilat;
}

/// <summary>Eski belge kaydı.</summary>
public sealed class EmlakEskiBelge
{
    public int Id;
    /// <summary>
    /// Nullable, so a record can have no time of addition.
    /// </summary>
    public DateTime? EklemeZamani;
    public string DosyaAdi = "";
    public string Turu = "";
}
