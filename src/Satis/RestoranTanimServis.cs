/*
 * Plain data holders for restaurant setup: departments, tables with floor-plan placement, waiters
 * with permission flags, printers, extra options, discount groups with product lines, and customer
 * accounts. They carry no logic beyond ToString overrides that give a display text.
 */
using System;
using System.Collections.Generic;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

public sealed class DepartmanTanim
{
    /// <summary>
    /// Three depot ids, each paired with a matching *Adi name field.
    /// </summary>
    public int Id, MasaSayi, DepoYId, DepoIId, DepoDId;
    public string Kodu = "", Adi = "", DepoYAdi = "", DepoIAdi = "", DepoDAdi = "";
    /// <summary>
    /// The name is used as the display text, for example in lists.
    /// </summary>
    public override string ToString() => Adi;
}

/// <summary>
/// Floor-plan members are properties so the table can serve as an IMasaPlanOgesi. MasaOner skips
/// tables with Sanal set or a KisiSayisi of 0 or less.
/// </summary>
public sealed class MasaTanim : IMasaPlanOgesi
{
    public int Id { get; set; }
    public int DepartmanId, KisiSayisi, Statu;
    public int XPos { get; set; }
    public int YPos { get; set; }
    public int Sekil { get; set; }
    public int Genislik { get; set; }
    public int Yukseklik { get; set; }
    public bool Sanal;
    public string MasaNo = "", DepartmanAdi = "", MasaGrup = "", Aciklama = "";
}

public sealed class GarsonTanim
{
    public int Id;
    public string Kodu = "", Adi = "", Sifre = "", DepKoduHam = "", DepartmanGosterim = "", Telefon = "";
    public decimal PrimOrani;
    public bool Paketci, Indirim, AdisyonYaz, HesapAl, OdemeSil, OdemeDuzelt, GunSonuAl, Raporlar, MasaAktar, YemekSepeti, YemekSepetiRed, YemekSepetiKabul;
    public bool XRaporu, ZRaporu, Iade, IslemMenu, AdisyonGor, AdisyonDuzelt, AdisyonYazdir, RenkSecenek, UyeCari, AcikSatis, FiyatGuncelle, ResimDegistir, MiktarVeSayim;
    public bool GunKapatma, GunGeriAlma;
    /// <summary>
    /// Shows "Kodu — Adi" when a code exists; otherwise shows only Adi.
    /// </summary>
    public override string ToString() => Kodu.Length > 0 ? Kodu + " — " + Adi : Adi;
}

public sealed class PosYaziciTanim
{
    public int Id;
    public string HedefYeri = "", YaziciAdi = "";
    /// <summary>
    /// Displayed by its target location.
    /// </summary>
    public override string ToString() => HedefYeri;
}

public sealed class DepYaziciTanim
{
    public int Id, DepartmanId, YaziciTipiId, Turu;
    public string DepartmanAdi = "", HedefYeri = "", YaziciAdi = "";
}

public sealed class EkOzellikTanim
{
    public int Id;
    public decimal Fiyat;
    public bool Ikram, Manuel, TumUrunler;
    public int Sure;
    public string Grup = "", Ozellik = "";
}

public sealed class IndirimSatiri
{
    public int Id, StokId;
    public decimal IndOrani, IndTutari;
    public string UrunAdi = "";
}

/// <summary>İndirim grubu (master/detay).</summary>
public sealed class IndirimTanim
{
    public int Id;
    public string Adi = "";
    /// <summary>
    /// Null means the date is not set.
    /// </summary>
    public DateTime? Baslangic, Bitis;
    public decimal IndOrani, IndTutar;
    public int Sira;
    public bool Manuel, Aktif;
    public int SatirSayi;
    /// <summary>
    /// Detail lines of the group, each tied to a product through StokId.
    /// </summary>
    public List<IndirimSatiri> Satirlar = new();
}

public sealed class RestoranCari
{
    public int Id;
    public decimal Klimiti, IndOran;
    public int HesapId;
    public decimal GunlukLimit, HaftalikLimit, AylikLimit;
    public string Kodu = "", Unvan = "", Gsm = "", KartTuru = "", IsTel = "", Email = "",
                  Adres = "", Vd = "", VdNo = "", TcNo = "", KartNo = "", Notlar = "", HesapAdi = "";
    /// <summary>
    /// Nullable, so a missing balance stays distinct from a zero balance.
    /// </summary>
    public decimal? Bakiye;
    /// <summary>
    /// Displayed by title.
    /// </summary>
    public override string ToString() => Unvan;
}
