/*
 * Lists, saves and soft-deletes T_ACENTALAR rows of the firm in the current session. Firm, branch
 * and user ids are read from Auth.Oturum on every access. Listing filters on the SIL column
 * through SilKosul. Saving inserts or updates depending on the id and writes a LogServis entry.
 * Deleting sets SIL to -2, which moves the row out of the Aktif and Pasif lists into the third
 * filter branch.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>
/// Holds one T_ACENTALAR row together with texts from joined rows: the UNVANI of the row its
/// ANAACENTAID points to, BELDEADI and the MUH_HESAP ACIKLAMA. Strings start as "" and ids as 0,
/// the same defaults Acenteler gets from ISNULL.
/// </summary>
public sealed class TurAcente
{
    public int Id, AnaAcentaId, BeldeId, HesapId;
    public string AnaAcentaUnvani = "", OzelKod = "", Kodu = "", Unvani = "", Yetkili = "",
        Adres = "", Adres2 = "", Tel = "", CepTel = "", Fax = "", Il = "", Ilce = "", BeldeAdi = "", HesapAdi = "",
        Vd = "", VdNo = "", Email = "", Web = "", Dvz = "", OdemeYontemi = "",
        Rehber = "", KullaniciKodu = "", KullaniciSifre = "";
    public bool PrFiyatiKullan, CariIsle, FaturaKesme, KurTarihi, Aktif;
}

public static class TurAcenteServis
{
    /// <summary>
    /// These are read from the session on each access and are not cached, so every query uses the
    /// values current at call time.
    /// </summary>
    private static int FirmaId => Auth.Oturum.Kullanici.FirmaId;
    private static int SubeId => Auth.Oturum.Kullanici.SubeId;
    private static int UserId => Auth.Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Builds a WHERE fragment in which a NULL SIL counts as 0. Aktif keeps SIL 0 and Pasif keeps
    /// -1. Any other KayitDurum keeps every other value, such as the -2 set by AcenteSil. The alias
    /// must include its dot, as in "a.".
    /// </summary>
    private static string SilKosul(KayitDurum d, string alias = "") => d switch
    {
        KayitDurum.Aktif => $"ISNULL({alias}SIL,0)=0",
        KayitDurum.Pasif => $"ISNULL({alias}SIL,0)=-1",
        _ => $"ISNULL({alias}SIL,0) NOT IN (0,-1)",
    };

    /// <summary>
    /// The self-join on ANAACENTAID and the BELDE and MUH_HESAP joins all require the same FIRMAID.
    /// A referenced row that is missing or belongs to another firm therefore yields an empty name
    /// and 0-defaulted columns stay 0.
    /// </summary>
    public static List<TurAcente> Acenteler(KayitDurum durum)
    {
        var liste = new List<TurAcente>();
        // Only the SilKosul fragment is interpolated into the text. The firm id goes in as the @F
        // parameter.
        foreach (System.Data.DataRow r in SpHelper.SorguTablo(
                     $@"SELECT a.ACENTALARID, ISNULL(a.ANAACENTAID,0) ANAACENTAID, ISNULL(aa.UNVANI,'') ANAUNVANI,
                      ISNULL(a.OZELKOD,'') OZELKOD, ISNULL(a.KODU,'') KODU, ISNULL(a.UNVANI,'') UNVANI,
                      ISNULL(a.YETKILI,'') YETKILI, ISNULL(a.ADRES,'') ADRES, ISNULL(a.ADRES2,'') ADRES2,
                      ISNULL(a.TEL,'') TEL, ISNULL(a.CEPTEL,'') CEPTEL, ISNULL(a.FAX,'') FAX,
                      ISNULL(a.IL,'') IL, ISNULL(a.ILCE,'') ILCE,
                      ISNULL(a.BELDEID,0) BELDEID, ISNULL(b.BELDEADI,'') BELDEADI,
                      ISNULL(a.HESAPID,0) HESAPID, ISNULL(h.ACIKLAMA,'') HESAPADI,
                      ISNULL(a.VD,'') VD, ISNULL(a.VDNO,'') VDNO, ISNULL(a.EMAIL,'') EMAIL, ISNULL(a.WEB,'') WEB,
                      ISNULL(a.DVZ,'') DVZ, ISNULL(a.ODEMEYONTEMI,'') ODEMEYONTEMI,
                      ISNULL(a.PRFIYATIKULLAN,0) PRFIYATIKULLAN, ISNULL(a.CARIISLE,0) CARIISLE,
                      ISNULL(a.FATURAKESME,0) FATURAKESME, ISNULL(a.KURTARIHI,0) KURTARIHI,
                      ISNULL(a.REHBER,'') REHBER, ISNULL(a.KULLANICIKODU,'') KULLANICIKODU,
                      ISNULL(a.KULLANICISIFRE,'') KULLANICISIFRE, ISNULL(a.AKTIF,0) AKTIF
               FROM T_ACENTALAR a WITH (NOLOCK)
               LEFT JOIN T_ACENTALAR aa WITH (NOLOCK) ON aa.ACENTALARID=a.ANAACENTAID AND aa.FIRMAID=a.FIRMAID
               LEFT JOIN T_BELDE b WITH (NOLOCK) ON b.BELDEID=a.BELDEID AND b.FIRMAID=a.FIRMAID
               LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=a.HESAPID AND h.FIRMAID=a.FIRMAID
               WHERE a.FIRMAID=@F AND {SilKosul(durum, "a.")}
               ORDER BY a.UNVANI", ("@F", FirmaId)).Rows)
        {
            liste.Add(new TurAcente
            {
                Id = DrUzanti.Tam(r, "ACENTALARID"),
                AnaAcentaId = DrUzanti.Tam(r, "ANAACENTAID"),
                AnaAcentaUnvani = DrUzanti.Str(r, "ANAUNVANI"),
                OzelKod = DrUzanti.Str(r, "OZELKOD"), Kodu = DrUzanti.Str(r, "KODU"),
                Unvani = DrUzanti.Str(r, "UNVANI"), Yetkili = DrUzanti.Str(r, "YETKILI"),
                Adres = DrUzanti.Str(r, "ADRES"), Adres2 = DrUzanti.Str(r, "ADRES2"),
                Tel = DrUzanti.Str(r, "TEL"), CepTel = DrUzanti.Str(r, "CEPTEL"), Fax = DrUzanti.Str(r, "FAX"),
                Il = DrUzanti.Str(r, "IL"), Ilce = DrUzanti.Str(r, "ILCE"),
                BeldeId = DrUzanti.Tam(r, "BELDEID"), BeldeAdi = DrUzanti.Str(r, "BELDEADI"),
                HesapId = DrUzanti.Tam(r, "HESAPID"), HesapAdi = DrUzanti.Str(r, "HESAPADI"),
                Vd = DrUzanti.Str(r, "VD"), VdNo = DrUzanti.Str(r, "VDNO"),
                Email = DrUzanti.Str(r, "EMAIL"), Web = DrUzanti.Str(r, "WEB"),
                Dvz = DrUzanti.Str(r, "DVZ"), OdemeYontemi = DrUzanti.Str(r, "ODEMEYONTEMI"),
                PrFiyatiKullan = DrUzanti.Bool(r, "PRFIYATIKULLAN"), CariIsle = DrUzanti.Bool(r, "CARIISLE"),
                FaturaKesme = DrUzanti.Bool(r, "FATURAKESME"), KurTarihi = DrUzanti.Bool(r, "KURTARIHI"),
                Rehber = DrUzanti.Str(r, "REHBER"), KullaniciKodu = DrUzanti.Str(r, "KULLANICIKODU"),
                KullaniciSifre = DrUzanti.Str(r, "KULLANICISIFRE"), Aktif = DrUzanti.Bool(r, "AKTIF"),
            });
        }
        return liste;
    }

    /// <summary>
    /// Trims most texts and passes vdNo through Vkn.Temizle. dvz and odemeYontemi are stored as
    /// given. A non-positive id inserts a new row with SIL=0 and the add date and user, then
    /// returns the new identity. Any other id updates the row within the current firm and returns
    /// that same id.
    /// </summary>
    public static int AcenteKaydet(int id, int anaAcentaId, string ozelKod, string kodu, string unvani,
        string yetkili, string adres, string adres2, string tel, string cepTel, string fax, string il, string ilce,
        int beldeId, int hesapId, string vd, string vdNo, string email, string web, string dvz,
        string odemeYontemi, bool prFiyatiKullan, bool cariIsle, bool faturaKesme, bool kurTarihi,
        string rehber, string kullaniciKodu, string kullaniciSifre, bool aktif)
    {
        // Trimming comes before the check, so a title of only spaces is rejected. The exception is
        // thrown before any database call.
        unvani = unvani.Trim();
        if (unvani.Length == 0) throw new Exception("Ünvan boş olamaz.");
        if (id <= 0)
        {
            // SCOPE_IDENTITY in the same batch returns the identity of this INSERT. The id is
            // needed for the log entry below.
            id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO T_ACENTALAR (FIRMAID, SUBEID, ANAACENTAID, OZELKOD, KODU, UNVANI, YETKILI, ADRES,
                                             ADRES2, TEL, CEPTEL, FAX, IL, ILCE, BELDEID, HESAPID, VD, VDNO, EMAIL,
                                             WEB, DVZ, ODEMEYONTEMI, PRFIYATIKULLAN, CARIISLE, FATURAKESME, KURTARIHI,
                                             REHBER, KULLANICIKODU, KULLANICISIFRE, AKTIF, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @ANA, @OZEL, @KODU, @UNVAN, @YETKILI, @ADRES, @ADRES2, @TEL, @CEP, @FAX, @IL,
                          @ILCE, @BELDE, @HESAP, @VD, @VDNO, @EMAIL, @WEB, @DVZ, @ODEME, @PRF, @CARI, @FATKES, @KURT,
                          @REHBER, @KKODU, @KSIFRE, @AKTIF, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@ANA", anaAcentaId),
                ("@OZEL", ozelKod.Trim()), ("@KODU", kodu.Trim()), ("@UNVAN", unvani), ("@YETKILI", yetkili.Trim()),
                ("@ADRES", adres.Trim()), ("@ADRES2", adres2.Trim()), ("@TEL", tel.Trim()), ("@CEP", cepTel.Trim()),
                ("@FAX", fax.Trim()), ("@IL", il.Trim()), ("@ILCE", ilce.Trim()), ("@BELDE", beldeId), ("@HESAP", hesapId),
                ("@VD", vd.Trim()), ("@VDNO", Vkn.Temizle(vdNo)), ("@EMAIL", email.Trim()), ("@WEB", web.Trim()),
                ("@DVZ", dvz), ("@ODEME", odemeYontemi), ("@PRF", prFiyatiKullan), ("@CARI", cariIsle),
                ("@FATKES", faturaKesme), ("@KURT", kurTarihi), ("@REHBER", rehber.Trim()),
                ("@KKODU", kullaniciKodu.Trim()), ("@KSIFRE", kullaniciSifre.Trim()), ("@AKTIF", aktif), ("@U", UserId)));
            // The log entry is written only after the insert has produced the id, with the trimmed
            // title appended to the text.
            LogServis.Ekle("T_ACENTALAR", id, "Tur Acentesi Eklendi \\ " + unvani);
        }
        else
        {
            // The tracker is created before the UPDATE, and DuzeltLogla is called after it. Keep
            // that order around the statement.
            var izle = LogServis.Izle("T_ACENTALAR", "ACENTALARID", id);
            // The UPDATE leaves FIRMAID, SUBEID, SIL and the ADD_ columns unchanged. Because it
            // also matches FIRMAID, an id from another firm updates nothing, yet the log calls
            // still run and the id is still returned.
            SpHelper.SorguCalistir(
                @"UPDATE T_ACENTALAR SET ANAACENTAID=@ANA, OZELKOD=@OZEL, KODU=@KODU, UNVANI=@UNVAN, YETKILI=@YETKILI,
                         ADRES=@ADRES, ADRES2=@ADRES2, TEL=@TEL, CEPTEL=@CEP, FAX=@FAX, IL=@IL, ILCE=@ILCE,
                         BELDEID=@BELDE, HESAPID=@HESAP, VD=@VD, VDNO=@VDNO, EMAIL=@EMAIL, WEB=@WEB, DVZ=@DVZ,
                         ODEMEYONTEMI=@ODEME, PRFIYATIKULLAN=@PRF, CARIISLE=@CARI, FATURAKESME=@FATKES, KURTARIHI=@KURT,
                         REHBER=@REHBER, KULLANICIKODU=@KKODU, KULLANICISIFRE=@KSIFRE, AKTIF=@AKTIF,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE ACENTALARID=@ID AND FIRMAID=@F",
                ("@ANA", anaAcentaId), ("@OZEL", ozelKod.Trim()), ("@KODU", kodu.Trim()), ("@UNVAN", unvani),
                ("@YETKILI", yetkili.Trim()), ("@ADRES", adres.Trim()), ("@ADRES2", adres2.Trim()),
                ("@TEL", tel.Trim()), ("@CEP", cepTel.Trim()), ("@FAX", fax.Trim()), ("@IL", il.Trim()),
                ("@ILCE", ilce.Trim()), ("@BELDE", beldeId), ("@HESAP", hesapId), ("@VD", vd.Trim()),
                ("@VDNO", Vkn.Temizle(vdNo)), ("@EMAIL", email.Trim()), ("@WEB", web.Trim()), ("@DVZ", dvz),
                ("@ODEME", odemeYontemi), ("@PRF", prFiyatiKullan), ("@CARI", cariIsle), ("@FATKES", faturaKesme),
                ("@KURT", kurTarihi), ("@REHBER", rehber.Trim()), ("@KKODU", kullaniciKodu.Trim()),
                ("@KSIFRE", kullaniciSifre.Trim()), ("@AKTIF", aktif), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            // This runs after the UPDATE has finished, so it sees the row as saved.
            izle.DuzeltLogla();
        }
        return id;
    }

    /// <summary>Soft-delete: SIL=-2.</summary>
    public static void AcenteSil(int id, string unvani)
    {
        // The row stays in the table and only matches the default SilKosul branch from now on.
        // unvani is used only for the log text, and the WHERE also requires the current firm.
        SpHelper.SorguCalistir("UPDATE T_ACENTALAR SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE ACENTALARID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("T_ACENTALAR", id, "Tur Acentesi Silindi \\ " + unvani);
    }
}
