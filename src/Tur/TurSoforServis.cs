/*
 * Lists, saves and soft-deletes tour driver rows in T_SOFOR, always limited to the session user's
 * FIRMAID. Soforler filters by record state through the SQL fragment from SilKosul and joins
 * region, town and account names. SoforKaydet validates the input, checks that the code is unique
 * among active drivers, then inserts or updates and writes a log entry. SoforSil marks a row
 * deleted instead of removing it. User values travel as parameters; only the fixed state fragment
 * is spliced into the SQL text.
 */
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>Tur — Şoför kaydı.</summary>
public sealed class TurSofor
{
    public int Id;
    public string Kodu = "", AdiSoyadi = "", Adres = "", Tel = "", CepTel = "";
    public string AracPlaka = "", AracModel = "", AracMarka = "", Aciklama = "";
    public int AracKapasite;
    public bool Calisiyor;
    public int AtananKisi;
    public int BolgeId, BeldeId, HesapId;
    public string BolgeAdi = "", BeldeAdi = "", HesapAdi = "";
    public string Grup = "", KullaniciKodu = "", KullaniciSifre = "";
}

/// <summary>Tur Şoförleri servisi — T_SOFOR tablosu; SIL: 0/NULL=aktif, -1=pasif, -2=silinmiş.</summary>
public static class TurSoforServis
{
    /// <summary>
    /// Expression-bodied, so each access reads the current session user again; nothing is cached
    /// here.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// NULL SIL counts as 0. Any state other than Aktif or Pasif falls to the last arm, which
    /// matches -2 and any other nonzero value. The alias, such as "s.", prefixes the column name.
    /// </summary>
    private static string SilKosul(KayitDurum d, string alias = "") => d switch
    {
        KayitDurum.Aktif => "ISNULL(" + alias + "SIL,0)=0",
        KayitDurum.Pasif => "ISNULL(" + alias + "SIL,0)=-1",
        _ => "ISNULL(" + alias + "SIL,0) NOT IN (0,-1)"
    };

    /// <summary>
    /// Results are ordered by name. ISNULL keeps every mapped column non-null. Joined names become
    /// empty when the linked row is missing or belongs to another FIRMAID.
    /// </summary>
    public static List<TurSofor> Soforler(KayitDurum durum)
    {
        var liste = new List<TurSofor>();
        var dt = SpHelper.SorguTablo(@"SELECT s.SOFORID, ISNULL(s.KODU,'') KODU, ISNULL(s.ADISOYADI,'') ADISOYADI,
                      ISNULL(s.ADRES,'') ADRES, ISNULL(s.TEL,'') TEL, ISNULL(s.CEPTEL,'') CEPTEL,
                      ISNULL(s.ARACPLAKA,'') ARACPLAKA, ISNULL(s.ARACMODEL,'') ARACMODEL, ISNULL(s.ARACMARKA,'') ARACMARKA,
                      ISNULL(s.ACIKLAMA,'') ACIKLAMA, ISNULL(s.ARACKAPASITE,0) ARACKAPASITE,
                      ISNULL(s.CALISIYOR,0) CALISIYOR, ISNULL(s.ATANANKISI,0) ATANANKISI,
                      ISNULL(s.BOLGEID,0) BOLGEID, ISNULL(g.BOLGE,'') BOLGE,
                      ISNULL(s.BELDEID,0) BELDEID, ISNULL(b.BELDEADI,'') BELDEADI,
                      ISNULL(s.HESAPID,0) HESAPID, ISNULL(h.ACIKLAMA,'') HESAPADI,
                      ISNULL(s.GRUP,'') GRUP, ISNULL(s.KULLANICIKODU,'') KULLANICIKODU, ISNULL(s.KULLANICISIFRE,'') KULLANICISIFRE
               FROM T_SOFOR s WITH (NOLOCK)
               LEFT JOIN T_BOLGE g WITH (NOLOCK) ON g.BOLGEID=s.BOLGEID AND g.FIRMAID=s.FIRMAID
               LEFT JOIN T_BELDE b WITH (NOLOCK) ON b.BELDEID=s.BELDEID AND b.FIRMAID=s.FIRMAID
               LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=s.HESAPID AND h.FIRMAID=s.FIRMAID
               WHERE s.FIRMAID=@F AND " + SilKosul(durum, "s.") + @"
               ORDER BY s.ADISOYADI",
            ("@F", FirmaId)).Rows;
        // Fields are read by the SELECT aliases. The account's ACIKLAMA is aliased HESAPADI so it
        // does not clash with the driver's own ACIKLAMA.
        foreach (System.Data.DataRow r in dt)
        {
            liste.Add(new TurSofor
            {
                Id = DrUzanti.Tam(r, "SOFORID"),
                Kodu = DrUzanti.Str(r, "KODU"),
                AdiSoyadi = DrUzanti.Str(r, "ADISOYADI"),
                Adres = DrUzanti.Str(r, "ADRES"),
                Tel = DrUzanti.Str(r, "TEL"),
                CepTel = DrUzanti.Str(r, "CEPTEL"),
                AracPlaka = DrUzanti.Str(r, "ARACPLAKA"),
                AracModel = DrUzanti.Str(r, "ARACMODEL"),
                AracMarka = DrUzanti.Str(r, "ARACMARKA"),
                Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                AracKapasite = DrUzanti.Tam(r, "ARACKAPASITE"),
                Calisiyor = DrUzanti.Bool(r, "CALISIYOR"),
                AtananKisi = DrUzanti.Tam(r, "ATANANKISI"),
                BolgeId = DrUzanti.Tam(r, "BOLGEID"),
                BolgeAdi = DrUzanti.Str(r, "BOLGE"),
                BeldeId = DrUzanti.Tam(r, "BELDEID"),
                BeldeAdi = DrUzanti.Str(r, "BELDEADI"),
                HesapId = DrUzanti.Tam(r, "HESAPID"),
                HesapAdi = DrUzanti.Str(r, "HESAPADI"),
                Grup = DrUzanti.Str(r, "GRUP"),
                KullaniciKodu = DrUzanti.Str(r, "KULLANICIKODU"),
                KullaniciSifre = DrUzanti.Str(r, "KULLANICISIFRE"),
            });
        }
        // Empty when no driver matches the state.
        return liste;
    }

    /// <summary>
    /// Returns the new identity when id &lt;= 0, otherwise the given id. Code and name are trimmed
    /// and required, and the other strings are trimmed on write, so a null string argument throws
    /// at Trim.
    /// </summary>
    public static int SoforKaydet(int id, string kodu, string adiSoyadi, string adres, string tel,
        string cepTel, string aracPlaka, string aracModel, string aracMarka, string aciklama,
        int aracKapasite, bool calisiyor, int bolgeId, int beldeId, int hesapId,
        string grup, string kullaniciKodu, string kullaniciSifre)
    {
        kodu = kodu.Trim();
        if (kodu.Length == 0) throw new Exception("Şoför kodu boş olamaz.");
        adiSoyadi = adiSoyadi.Trim();
        if (adiSoyadi.Length == 0) throw new Exception("Ad Soyad boş olamaz.");

        // Kod çakışması
        if (Convert.ToInt32(SpHelper.Skaler(@"SELECT COUNT(*) FROM T_SOFOR WITH (NOLOCK)
              WHERE FIRMAID=@F AND SOFORID<>@ID AND ISNULL(SIL,0)=0 AND UPPER(KODU)=UPPER(@KODU)",
            ("@F", FirmaId), ("@ID", id), ("@KODU", kodu))) > 0)
            throw new Exception("“" + kodu + "” koduyla bir şoför zaten var.");

        // Reaching here means no active driver in the company has this code, ignoring case and the
        // record itself. Passive (-1) or deleted (-2) drivers do not block reuse of a code.
        if (id <= 0)
        {
            // The insert and SCOPE_IDENTITY run in one batch, so the new id comes back in the same
            // call. SIL starts at 0, making the driver active. SUBEID is written only here;
            // updates leave it unchanged.
            id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO T_SOFOR (FIRMAID, SUBEID, KODU, ADISOYADI, ADRES, TEL, CEPTEL, ARACPLAKA, ARACMODEL,
                                        ARACMARKA, ACIKLAMA, ARACKAPASITE, CALISIYOR, BOLGEID, BELDEID, HESAPID,
                                        GRUP, KULLANICIKODU, KULLANICISIFRE, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @KODU, @AD, @ADRES, @TEL, @CEP, @PLAKA, @MODEL, @MARKA, @ACIK, @KAP, @CALIS,
                          @BOLGE, @BELDE, @HESAP, @GRUP, @KKODU, @KSIFRE, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@KODU", kodu), ("@AD", adiSoyadi),
                ("@ADRES", adres.Trim()), ("@TEL", tel.Trim()), ("@CEP", cepTel.Trim()),
                ("@PLAKA", aracPlaka.Trim()), ("@MODEL", aracModel.Trim()), ("@MARKA", aracMarka.Trim()),
                ("@ACIK", aciklama.Trim()), ("@KAP", aracKapasite), ("@CALIS", calisiyor),
                ("@BOLGE", bolgeId), ("@BELDE", beldeId), ("@HESAP", hesapId),
                ("@GRUP", grup.Trim()), ("@KKODU", kullaniciKodu.Trim()), ("@KSIFRE", kullaniciSifre.Trim()),
                ("@U", UserId)));
            // Logged after the insert because the id exists only from that point.
            LogServis.Ekle("T_SOFOR", id, "Tur Şoförü Eklendi \\ " + kodu + " " + adiSoyadi);
        }
        else
        {
            // Eski hâli önce okunur (log farkı için)
            var log = LogServis.Izle("T_SOFOR", "SOFORID", id);
            // Also filtered by FIRMAID, so an id from another company changes nothing. SIL is not
            // set, which keeps a passive driver passive after editing.
            SpHelper.SorguCalistir(@"UPDATE T_SOFOR SET KODU=@KODU, ADISOYADI=@AD, ADRES=@ADRES, TEL=@TEL, CEPTEL=@CEP,
                         ARACPLAKA=@PLAKA, ARACMODEL=@MODEL, ARACMARKA=@MARKA, ACIKLAMA=@ACIK, ARACKAPASITE=@KAP,
                         CALISIYOR=@CALIS, BOLGEID=@BOLGE, BELDEID=@BELDE, HESAPID=@HESAP, GRUP=@GRUP,
                         KULLANICIKODU=@KKODU, KULLANICISIFRE=@KSIFRE, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE SOFORID=@ID AND FIRMAID=@F",
                ("@KODU", kodu), ("@AD", adiSoyadi), ("@ADRES", adres.Trim()), ("@TEL", tel.Trim()), ("@CEP", cepTel.Trim()),
                ("@PLAKA", aracPlaka.Trim()), ("@MODEL", aracModel.Trim()), ("@MARKA", aracMarka.Trim()),
                ("@ACIK", aciklama.Trim()), ("@KAP", aracKapasite), ("@CALIS", calisiyor),
                ("@BOLGE", bolgeId), ("@BELDE", beldeId), ("@HESAP", hesapId),
                ("@GRUP", grup.Trim()), ("@KKODU", kullaniciKodu.Trim()), ("@KSIFRE", kullaniciSifre.Trim()),
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            // Runs after the UPDATE, pairing with the state captured by Izle before it.
            log.DuzeltLogla();
        }
        return id;
    }

    /// <summary>
    /// The row stays in the table with SIL=-2, so only the default state of Soforler lists it.
    /// adiSoyadi is used only in the log text and is not checked against the row. The log entry is
    /// written whatever number of rows the UPDATE touched.
    /// </summary>
    public static void SoforSil(int id, string adiSoyadi)
    {
        SpHelper.SorguCalistir("UPDATE T_SOFOR SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SOFORID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("T_SOFOR", id, "Tur Şoförü Silindi \\ " + adiSoyadi);
    }
}
