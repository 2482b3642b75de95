/*
 * Reads and settles parent balance top-up requests in TALVOVIA_BAKIYE_TALEP for the firm of the
 * logged-in user. Listele returns the requests of one status, Planlandi by default, oldest first,
 * with student and account names joined in. Onayla takes a single Planlandi request and sets its
 * voucher's FISDURUMID to 0. It then writes a BANKAYA TAHSİLAT row to KASAMUH, marks the request
 * Onaylandi, and logs it. Reddet marks a Planlandi request Reddedildi with a reason. Both paths
 * record the acting user and time.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Velinin bakiye yükleme talebi — Planlandi durumu onay bekliyor demek.</summary>
public sealed class KantinBakiyeTalep
{
    public int TalepId;
    public decimal Tutar;
    public string Notu = "", Durum = "", DekontDosya = "";
    public DateTime Tarih;
    public int CariId, HesapId, FisId;
    public string OgrenciAdi = "", OgrenciKodu = "", VeliAdi = "", RedNedeni = "";
}

public static class KantinBakiyeTalepServis
{
    /// <summary>
    /// Read from the session on every access.
    /// </summary>
    static int FirmaId => Oturum.Kullanici.FirmaId;

    public static List<KantinBakiyeTalep> Listele(string durum = "Planlandi")
    {
        var liste = new List<KantinBakiyeTalep>();
        // The LEFT JOINs keep requests whose card or account row is missing, and ISNULL turns
        // those names into empty strings.
        var dt = SpHelper.SorguTablo(@"SELECT t.TALEPID, t.TUTAR, ISNULL(t.NOTU,'') NOTU, t.DURUM, t.TARIH,
                     ISNULL(t.DEKONT_DOSYA,'') DEKONT_DOSYA, ISNULL(t.RED_NEDENI,'') RED_NEDENI,
                     t.CARIID, t.HESAPID, t.FISID,
                     ISNULL(c.UNVANI,'') OGRENCI_ADI, ISNULL(c.KODU,'') OGRENCI_KODU,
                     ISNULL(h.ACIKLAMA,'') VELI_ADI
              FROM TALVOVIA_BAKIYE_TALEP t WITH (NOLOCK)
              LEFT JOIN CARIKART c WITH (NOLOCK) ON c.CARIID=t.CARIID
              LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=t.HESAPID
              WHERE t.FIRMAID=@F AND t.DURUM=@DURUM
              ORDER BY t.TARIH ASC",
            ("@F", FirmaId), ("@DURUM", durum));
        foreach (DataRow r in dt.Rows)
        {
            liste.Add(new KantinBakiyeTalep
            {
                TalepId = DrUzanti.Tam(r, "TALEPID"),
                Tutar = DrUzanti.Ondalik(r, "TUTAR"),
                Notu = DrUzanti.Str(r, "NOTU"),
                Durum = DrUzanti.Str(r, "DURUM"),
                Tarih = r["TARIH"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["TARIH"]),
                DekontDosya = DrUzanti.Str(r, "DEKONT_DOSYA"),
                RedNedeni = DrUzanti.Str(r, "RED_NEDENI"),
                CariId = DrUzanti.Tam(r, "CARIID"),
                HesapId = DrUzanti.Tam(r, "HESAPID"),
                FisId = DrUzanti.Tam(r, "FISID"),
                OgrenciAdi = DrUzanti.Str(r, "OGRENCI_ADI"),
                OgrenciKodu = DrUzanti.Str(r, "OGRENCI_KODU"),
                VeliAdi = DrUzanti.Str(r, "VELI_ADI"),
            });
        }
        return liste;
    }

    /// <summary>Hesap tipi 102 olan ilk banka hesabı (noktalı kodlar önce); yoksa 0.</summary>
    static int BankaHesapId()
    {
        // Codes containing a dot sort before those without, then by code text, so "102.01" comes
        // before "102". Rows with SIL set are skipped, and a NULL SIL counts as not deleted.
        var v = SpHelper.Skaler(@"SELECT TOP 1 HESAPID FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND HESAPTIPID=102 AND ISNULL(SIL,0)=0
              ORDER BY CASE WHEN CHARINDEX('.', KODU) > 0 THEN 0 ELSE 1 END, KODU", ("@F", FirmaId));
        return v == null ? 0 : Convert.ToInt32(v);
    }

    /// <summary>Fişin durumu 0 yapılır (FISDURUMID=0), KASAMUH'a BANKAYA TAHSİLAT girilir, talep Onaylandi olur.</summary>
    public static void Onayla(int talepId)
    {
        var k = Oturum.Kullanici;
        var dt = SpHelper.SorguTablo(@"SELECT t.TALEPID, t.FISID, t.CARIID, t.HESAPID, t.TUTAR, ISNULL(t.NOTU,'') NOTU, t.DURUM,
                     ISNULL(c.SUBEID,0) SUBEID
              FROM TALVOVIA_BAKIYE_TALEP t WITH (NOLOCK)
              LEFT JOIN CARIKART c WITH (NOLOCK) ON c.CARIID=t.CARIID
              WHERE t.TALEPID=@ID AND t.FIRMAID=@F", ("@ID", talepId), ("@F", k.FirmaId));
        if (dt.Rows.Count == 0) throw new Exception("Talep bulunamadı.");
        var r = dt.Rows[0];
        // Only Planlandi requests can be approved; any other status stops the method before any
        // write.
        if (DrUzanti.Str(r, "DURUM") != "Planlandi") throw new Exception("Bu talep zaten işleme alınmış.");
        int fisId = DrUzanti.Tam(r, "FISID"), cariId = DrUzanti.Tam(r, "CARIID"), hesapId = DrUzanti.Tam(r, "HESAPID");
        int subeId = DrUzanti.Tam(r, "SUBEID");
        decimal tutar = DrUzanti.Ondalik(r, "TUTAR");
        string notu = DrUzanti.Str(r, "NOTU");
        // An empty note falls back to a default text, and the description is cut to 200
        // characters.
        string aciklama = notu.Length > 0 ? notu : "TalvoVia bakiye yükleme";
        if (aciklama.Length > 200) aciklama = aciklama.Substring(0, 200);
        int bankaHesapId = BankaHesapId();

        SpHelper.SorguCalistir("UPDATE MUH_FIS SET FISDURUMID=0 WHERE FISID=@ID", ("@ID", fisId));
        // The amount is written in TL at a rate of 1, so both amount columns are equal. ENO holds
        // the voucher id as text, and KHESAPID is NULL when no bank account was found.
        SpHelper.SorguCalistir(@"INSERT INTO KASAMUH (FIRMAID, SUBEID, TARIH, SAAT, DOVIZKODU, DOVIZTUTAR, DOVIZKURU,
                                    TLTUTAR, ENO, ACIKLAMA, ISLEMTURU, CARIID, ISLEMTIP, MHESAPID, KHESAPID)
              VALUES (@F, @S, GETDATE(), GETDATE(), 'TL', @TUTAR, 1,
                      @TUTAR, @ENO, @ACIKLAMA, 'BANKAYA TAHSİLAT', @CARIID, 'A', @MHESAPID, @KHESAPID)",
            ("@F", k.FirmaId), ("@S", subeId), ("@TUTAR", tutar), ("@ENO", fisId.ToString()), ("@ACIKLAMA", aciklama),
            ("@CARIID", cariId),
            ("@MHESAPID", hesapId), ("@KHESAPID", bankaHesapId > 0 ? bankaHesapId : (object)DBNull.Value));
        // The earlier select already checked the firm and the Planlandi status, so this update
        // filters by id only.
        SpHelper.SorguCalistir(@"UPDATE TALVOVIA_BAKIYE_TALEP SET DURUM='Onaylandi', ONAY_USERID=@USERID, ONAY_TARIH=GETDATE()
              WHERE TALEPID=@ID", ("@USERID", k.NovaUserId), ("@ID", talepId));
        LogServis.Ekle("TALVOVIA_BAKIYE_TALEP", talepId, $"Bakiye Yükleme Onaylandı \\ {tutar:N2} TL");
    }

    public static void Reddet(int talepId, string neden)
    {
        var k = Oturum.Kullanici;
        // The status condition sits in the WHERE clause, so a request that was already processed
        // updates no rows and n is 0. A blank reason is stored as NULL, but the log below uses the
        // raw text.
        int n = SpHelper.SorguCalistir(@"UPDATE TALVOVIA_BAKIYE_TALEP SET DURUM='Reddedildi', RED_NEDENI=@NEDEN,
                     ONAY_USERID=@USERID, ONAY_TARIH=GETDATE()
              WHERE TALEPID=@ID AND FIRMAID=@F AND DURUM='Planlandi'",
            ("@NEDEN", string.IsNullOrWhiteSpace(neden) ? (object)DBNull.Value : neden.Trim()), ("@USERID", k.NovaUserId), ("@ID", talepId), ("@F", k.FirmaId));
        if (n == 0) throw new Exception("Talep bulunamadı veya zaten işleme alınmış.");
        LogServis.Ekle("TALVOVIA_BAKIYE_TALEP", talepId, "Bakiye Yükleme Reddedildi \\ " + neden);
    }
}
