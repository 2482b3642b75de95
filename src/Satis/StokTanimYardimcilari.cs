/*
 * Plain data classes for the stock form's side definition screens: stock groups, ÖKC sections,
 * units, VAT exemptions, depots, branches and accounting groups. They hold public mutable fields
 * and no logic, except the display text of MuhGrupTanim. Every string field starts as an empty
 * string, so a new instance holds no null text until it is assigned. SubeKayit also carries a
 * branch's SQL connection details, which SubeBaglantiServis.Uzak uses to reach that branch's own
 * server.
 */
using System;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    // Stok formunun yan "tanım" ekranlarının veri sınıfları.

    /// <summary>GRUP — adı, stok sayısı + tanımlı muhasebe hesapları
    /// (5 tip: alış/alış iade/satış/satış iade/sarf).</summary>
    public sealed class StokGrupTanim
    {
        public int Id;
        public string Kodu = "", Adi = "", PosGrubu = "";
        public int StokSayi;
        /// <summary>
        /// Each of the five account ids is nullable, so "no account of this type" stays distinct
        /// from an id of 0.
        /// </summary>
        public int? MuhAlisHesapId, MuhAlisIadeHesapId, MuhSatisHesapId, MuhSatisIadeHesapId, MuhSarfHesapId;
        /// <summary>
        /// Display texts, one for each of the five account id fields above, in the same order.
        /// </summary>
        public string MuhAlisHesapGosterim = "", MuhAlisIadeHesapGosterim = "",
                      MuhSatisHesapGosterim = "", MuhSatisIadeHesapGosterim = "", MuhSarfHesapGosterim = "";
    }

    /// <summary>ÖKC kısım tanımı.</summary>
    public sealed class OkcKisimTanim
    {
        public int Id;
        public string Kodu = "", Adi = "";
        public decimal Kdv;
        public int OkcKdvId;
    }

    public sealed class BirimTanim
    {
        public int Id;
        public string Birim = "", Aciklama = "";
    }

    public sealed class KdvMuafTanim
    {
        public int Id;
        public int Tip;
        public string Kodu = "", Aciklama = "", Oran = "";
    }

    public sealed class DepoKayit
    {
        public int Id;
        public string Kodu = "", Adi = "";
        public bool AnaDepo;
        public bool SubeFiyatKullan;
        public bool MiktarKontrol;
        public int SubeId;
        /// <summary>Deponun bağlı olduğu şubenin adı.</summary>
        public string SubeAdi = "";
    }

    public sealed class SubeKayit
    {
        public int Id;
        public string Kodu = "", Adi = "";

        /// <summary>Şubenin adres, iletişim ve resmî bilgileri.</summary>
        public string Adres1 = "", Adres2 = "", Il = "", Ilce = "", Tel = "", Fax = "", Email = "", Web = "";
        public string YazUnvani = "", SubeVd = "", SubeVdNo = "", TicaretSicilNo = "", MersisNo = "", BankaIban = "";
        /// <summary>
        /// Null means no lock date is set for the branch.
        /// </summary>
        public DateTime? KilitTarihi;

        /// <summary>SQL bağlantı bilgisi + e-fatura altyapısı. <c>IkSubeId</c> o şubenin
        /// KENDİ sunucusundaki SUBELER satırının id'sidir.</summary>
        public int IkSubeId, FirmaId;
        /// <summary>
        /// Uzak passes these four values to DbBaglanti.YerelDizesi to build the remote connection
        /// string.
        /// </summary>
        public string SqlIp = "", SqlUser = "", SqlPass = "", SqlDb = "";
        public string EfaturaAutWsdl = "", EfaturaWsdl = "", EfaturaKullanici = "", EfaturaParola = "",
                      EfaturaPrefiks = "", EfaturaPkutusu = "", EfaturaGonEtiket = "";
        public string EarsivWsdl = "", EarsivKullanici = "", EarsivParola = "", EarsivPrefiks = "";
        public string EirsaliyeWsdl = "", EirsaliyeKullanici = "", EirsaliyeParola = "", EirsaliyePrefiks = "", EirsaliyePkutusu = "";
    }

    /// <summary>
    /// Muhasebe grup tanımı.
    /// </summary>
    public sealed class MuhGrupTanim
    {
        public int Id;
        public string Kodu = "", Adi = "", Aciklama = "", TurAdi = "", AnaGrubu = "", Seri = "";
        public int TipId;
        public string PrimDoviz = "", OkcSifre = "";
        public bool Aktif;
        public int SiraNo;
        public decimal PrimOran;
        /// <summary>
        /// An empty Kodu shows only Adi. Otherwise, Kodu "120" and Adi "Kasa" give "120 — Kasa".
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Kodu) ? Adi : $"{Kodu} — {Adi}";
    }
}
