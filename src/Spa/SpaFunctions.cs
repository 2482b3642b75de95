using System;
using System.Collections.Generic;

namespace ElmeMex.Masaustu.Spa;

/// <summary>Spa mekânı (masaj salonu / hamam). DEPO + SPAMEKAN.</summary>
public sealed class SpaMekan
{
    public int    Id;
    public int    DepoId;
    public string Adi = "";
    public string DepoAdi = "";
    public string Sorumlusu = "";
    public TimeSpan? Acilis, Kapanis;
    public int    Kapasite;
    public bool   Aktif = true;

    public override string ToString() => Adi;
}

/// <summary>Spa görevlisi (Terapist / Masajist / Berber). CARI + SPAPERSONEL.</summary>
public sealed class SpaGorevli
{
    public int    Id;
    public int    MekanId;            // CARI.CariOzel10 — Mekan.Id
    public int    Sira;               // CARI.CariOzel11
    public string Adi = "";           // CARIHESAPKODU
    public string Tel = "";           // TELEFONLAR
    public string MekanAdi = "";      // CARIOZEL3
    public bool   SureyeGorePrim;     // SPAPERSONEL.PrimDurum = 1  → AKTIFPASIF
    public TimeSpan? Baslangic, Bitis; // Ajandadaki satır rengi için
    public decimal PrimOran;          // yüzde — SPAPERSONEL.PrimOran
    public decimal PrimTutar;         // süre/adet başı — SPAPERSONEL.PrimTutar
    public string  Doviz = "";        // SPAPERSONEL.Doviz
    public decimal PrimSure;          // dakika eşiği — SPAPERSONEL.PrimSure
    public bool   Aktif = true;
    public bool   AjandaGoster = true;  // PROCESSTIME 0 → gizle

    public override string ToString() => Adi;
}

/// <summary>Hizmet grubu. STOKGRUP + HESAPLAR.</summary>
public sealed class HizmetGrup
{
    public int    Id;
    public string Kodu = "";
    public string Adi = "";
    public string AnaGrupAdi = "";
    public int    HizmetSayi;
    public bool   PosAktif;
    public int    MuhAlis, MuhAlisIsk, MuhAlisIade;   // Standart muhasebe kod ID'leri

    /// <summary>0=Alış 1=Alış İsk 2=Alış İade 3=Satış 4=Satış İsk 5=Satış İade 6=Sarf — ComboBox sırası.</summary>
    public int    MuhSatis, MuhSatisIsk, MuhSatisIade, MuhSarf;

    public override string ToString() => Adi;
}

/// <summary>Spa hizmeti (Solide = STOKHAR). Normal / Paket / Ürün.</summary>
public sealed class Hizmet
{
    public int    Id;
    public int    GrupId;
    public string Kodu = "";
    public string Adi = "";
    public string GrupAdi = "";
    public string Birim = "Adet";
    public string Barkod = "";
    public int    Sure;               // SAATSURE — dakika
    public decimal Fiyat1, Fiyat2, Fiyat3, Fiyat4, Fiyat5;
    public string Doviz1 = "", Doviz2 = "", Doviz3 = "", Doviz4 = "", Doviz5 = "";
    public decimal Maliyet;
    public decimal KomOran;           // HESAP_KOMISYON · MIS_NOR_KOMORAN
    public decimal KomTutar;          // HESAP_KOMISYON · MIS_NOR_KOMTUTAR
    public string KomDoviz = "";      //                  HESAP_KOMISYON · CHR_NOR_KOMDOVIZ
    /// <summary>
    /// 100 means the POS lets the full price be discounted.
    /// </summary>
    public decimal MaxInd = 100;      // POS maks. indirim
    public bool KdvDahil = true;
    public bool IndVerilir = true;
    public bool KullanimdanKaldir;
    public bool Paket;        // STOKNITELIK 0476 = 1
    public bool SatisAktif = true;  // SATISAKTIF = 1

    /// <summary>Paket hizmetinin içindeki kalemler (STOKPAKET).</summary>
    public List<HizmetPaketSatir> PaketIcerik = new();

    public override string ToString() => Adi;
}

/// <summary>Bir paket hizmetinin içindeki kalem. STOKPAKET + STOK.</summary>
public sealed class HizmetPaketSatir
{
    public int    Id;
    public int    SecStokId;   // STOKPAKET.SecStok
    public string Kodu = "";
    public string Adi = "";
    public string Birim = "";
    /// <summary>
    /// Defaults to 1 so that a package line added without a quantity still counts once.
    /// </summary>
    public decimal Miktar = 1;
    public int    Sure;        // SPAISLEM.SecPakDakika
    public decimal Fiyat, Fiyat2, Fiyat3, Fiyat4;
    public string Doviz = "", Doviz2 = "", Doviz3 = "", Doviz4 = "";
}

/// <summary>Spa stoğu (STOK). Hizmetlerle birlikte SPAISLEM.SpaStokId'ye bağlanır.</summary>
public sealed class SpaStok
{
    public int    StokId;
    public int    GrupId;            // STOK.StokGrupId
    public string Kodu = "";
    public string Adi = "";
    public string Birim = "";
    public int    Sure;              // STOKHAR.Sure
    public bool   Paket;             // STOKNITELIK.SpaPaket = 1
    /// <summary>
    /// Price levels 1 to 4 are held at indexes 0 to 3. Doviz at the same index gives the currency
    /// for each level, so the two arrays must stay the same length.
    /// </summary>
    public decimal[] Fiyat = new decimal[4]; // 0476 MUH_SATIS1..4
    public string[]  Doviz = ["", "", "", ""]; // 0477 DOVMUHSATIS1..4
    public decimal KomOran;             // HESAP_KOMISYON.MIS_NOR_KOMORAN
    public decimal KomTutar;            // HESAP_KOMISYON.MIS_NOR_KOMTUTAR
    public string  KomDoviz = "";       // HESAP_KOMISYON.CHR_NOR_KOMDOVIZ

    /// <summary>
    /// Falls back to the name alone when there is no code, so the combo text never starts with a
    /// dash.
    /// </summary>
    public override string ToString() => Kodu.Length > 0 ? $"{Kodu} — {Adi}" : Adi;
}

/// <summary>Açık giriş. Fiş her zaman açık başlar; kapatılınca <see cref="Kapandi"/> işaretlenir.</summary>
public sealed class SpaFis
{
    public int      Id;
    public int      MekanId;
    public int      SatisciId;
    public int      OtelId;          // SPAFIS.CariBilgi (CARIHESAP.CariOzel11)
    public int      CariId;
    /// <summary>
    /// At least one guest is assumed when a ticket is opened.
    /// </summary>
    public int      Kisi = 1;
    public DateTime Tarih = DateTime.Today;
    /// <summary>
    /// Saat and Tarih are both filled when the object is created, so a new ticket carries the
    /// creation moment unless they are overwritten.
    /// </summary>
    public DateTime Saat  = DateTime.Now;
    public string   OdaNo = "", Misafir = "", Aciklama = "", Tel = "", Doviz = "";
    public string   MekanAdi = "", SatisciAdi = "", OtelAdi = "", CariAdi = "";
    public decimal  Tutar, IndOran, IndTutar, NetTutar;
    /// <summary>
    /// Defaults to 1 so that a local-currency ticket converts to TL unchanged.
    /// </summary>
    public decimal  Kur = 1;
    public bool     ServisVar;
    public bool     Kapandi;         // SPAFIS.CHR_KAPANDIMI = 1
    public int      Sil;             // SPAFIS.SIL — -2 iptal, -3 birleşme kaynağı, -4 birleşme hedefi
    /// <summary>
    /// Only -2 counts as cancelled. Merge source (-3) and merge target (-4) tickets are not
    /// reported as cancelled.
    /// </summary>
    public bool     Iptal => Sil == -2;
    public decimal  Nakit, KKarti, Ticket;   // POS payı
    public decimal  Acik;                    // SPAFIS.CARICARBAKIYE

    /// <summary>Kapanışta kasa defterine geçen net tutar (<see cref="SpaIslem.NetTl"/> toplamı).
    /// Kapanmamış fişlerde sıfır — ajanda/rapor <see cref="SpaIslem.NetTl"/>'ı doğrudan kullanır.</summary>
    public decimal  NetTl;
}

/// <summary>Fişin altındaki tedavi. SPAISLEM.</summary>
public sealed class SpaIslem
{
    public int      Id;
    public int      SpaFisId;
    public int      StokId;
    public string   HizmetAdi = "", PaketAdi = "";
    public string   Aciklama = "";
    public string   Doviz = "";
    public int      Sure;                 // dakika — SAATSURE
    public int      LabelColor;
    /// <summary>
    /// The value 0 means untimed, and such a line never appears on the agenda.
    /// </summary>
    public int      GorevliId;            // 0 = zamansız
    public string   GorevliAdi = "";
    public int      MekanId, State;
    public DateTime? Baslangic, Bitis;    // State 0/1
    public decimal  BirimFiyat, IndOran;
    /// <summary>
    /// Defaults to 1, so NetTl equals Net until a rate is set.
    /// </summary>
    public decimal  Kur = 1;
    public string   Caption = "";
    public string   OdaNo = "", Misafir = "";   // sağ tıkla kalem düzenlerken dolu gelir
    public int      AnaStokId;
    /// <summary>
    /// When this is null, analysis falls back to the ticket date.
    /// </summary>
    public DateTime? SatisTarihi;         // kalemin fiili satış tarihi — analizde FISTARIH'in yerini alır, atanana kadar null
    public bool     FisKapandi;           // F.CHR_KAPANDIMI

    /// <summary>İndirim sonrası tutar — kardirmek gereken asıl tutar.</summary>
    public decimal Net => Math.Round(BirimFiyat * (100 - IndOran) / 100, 4);
    /// <summary>
    /// Computed as a difference so that Net plus IndTutar always equals BirimFiyat exactly, even
    /// after rounding.
    /// </summary>
    public decimal IndTutar => BirimFiyat - Net;
    public decimal TlFiyat => BirimFiyat * Kur;
    /// <summary>
    /// NetTl uses the rounded Net but is not rounded again after multiplying by Kur. Example:
    /// 131.25 net at Kur 1.5 gives 196.875.
    /// </summary>
    public decimal NetTl => Net * Kur;

    /// <summary>Planlı mı, zamansız mı? Ajandaya yalnız planlılar düşer.</summary>
    public bool Zamanli => GorevliId > 0 && Baslangic.HasValue;
}

/// <summary>Fiş özet satırı.</summary>
public sealed class SpaFisOzet
{
    public int      Id;
    public DateTime Tarih;
    public DateTime? Saat;
    public int      Kisi;
    public int      Sil;
    public decimal  Tutar, IndOran, Net;
    public decimal  Kur;
    public decimal  NetTl;
    public decimal  Nakit, KKarti, Ticket, Acik;
    public bool     Kapandi;
    public string   Mekan = "", Satisci = "", OdaNo = "", Misafir = "", Aciklama = "", Doviz = "", Cari = "", Otel = "";
    /// <summary>
    /// Same rule as SpaFis.Iptal: only Sil == -2 marks a summary row as cancelled.
    /// </summary>
    public bool     Iptal => Sil == -2;
}

/// <summary>İşlem bazında analiz satırı — SPAISLEM + SPAFIS + TERMINAL join.</summary>
public sealed class SpaAnalizSatir
{
    public int      IslemId;
    public int      FisId;
    public int      Sure;
    public DateTime Tarih;
    public bool     Kapandi;   // SPAFIS.CHR_KAPANDIMI
    public decimal  BirimFiyat, IndOran, Kur, Net, NetTl, IndTl, BrutTl;
    public decimal  GorevliPrim, GorevliPrimTl, SatisciPrim, SatisciPrimTl;
    public string   Misafir = "", OdaNo = "", Mekan = "", Paket = "", Hizmet = "", Doviz = "";
    public string   Gorevli = "", Satisci = "";
    public string   GorevliPrimDoviz = "", SatisciPrimDoviz = "";
}

/// <summary>Hizmet/Paket kırılımı — ROLE × PERSONEL × HİZMET/PAKET grubu ağacı.</summary>
public sealed class SpaHizmetRaporSatir
{
    public string Rol = "", Personel = "", Hizmet = "", Doviz = "";
    public int Adet, Sure;
    public decimal Net, NetTl, PrimTl;
}

/// <summary>Prim raporu — ROLE × PERSONEL tek-düzey.</summary>
public sealed class SpaPrimRaporSatir
{
    public string Rol = "", Personel = "";
    public int Adet, Sure;
    public decimal BrutTl, IndTl, NetTl, PrimTl;
}

/// <summary>Satışçı Adına Göre Kasa Giriş — satışçı × ödeme türü.</summary>
public sealed class SpaKasaSatir
{
    public string Satisci = "", OdemeTuru = "", Doviz = "";
    public decimal Tutar, OrtKur, Tl, PrimOran, Prim, PrimTl;
}

/// <summary>Seans sırasında tüketilen ödeme. SPAODEMESEANS + KASA + ODEMEKASA + CARIHESAP.</summary>
public sealed class SpaOdeme
{
    public int      Id;
    /// <summary>
    /// The default value 1 means a new payment is recorded as a collection.
    /// </summary>
    public int      IslemTipi = 1;        // 1 tahsilat
    public int      TurId;                // ODEMEKASA.ID
    public string   Tur = "";             // ODEMEKASA.CHR_KASADI
    public string   Doviz = "";
    public decimal  Tutar;                // dövizdeki tutar
    /// <summary>
    /// Defaults to 1, so Tl equals Tutar for a local-currency payment.
    /// </summary>
    public decimal  Kur = 1;
    public int      CariId;               // KASA.CARIID
    public string   Kasiyer = "";         // KULLANICI.KULLANICIADI
    public string   Aciklama = "";
    public DateTime Zaman = DateTime.Now; // KASA.ZAMAN

    /// <summary>
    /// No rounding is applied. Example: 100 at Kur 1.2345 gives 123.45.
    /// </summary>
    public decimal  Tl => Tutar * Kur;
}
