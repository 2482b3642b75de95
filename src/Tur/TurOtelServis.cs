/*
 * Maps the current firm's hotel rows to TurOtel objects and writes them back. Oteller builds one
 * query whose SIL filter comes from SilKosul and joins in the names of the linked belde, region
 * and account. OtelKaydet inserts or updates a row depending on the id and records a log entry.
 * OtelSil marks a row deleted by setting SIL to -2 rather than removing it. Firm, branch and user
 * ids are read from Oturum.Kullanici on every access, so a session user must exist before any
 * call. TurProgram is a plain field holder for program rows.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

/// <summary>T_OTELLER satır modeli.</summary>
public sealed class TurOtel
{
    /// <summary>OTELLERID.</summary>
    public int Id;

    public string Kodu = "";
    public string OtelAdi = "";
    public string FirmaAdi = "";
    public string Yetkili = "";
    public string Adres = "";
    public string Il = "";
    public string Ilce = "";
    public string Tel = "";
    public string CepTel = "";
    public string Fax = "";
    public double UzaklikKm;
    public int BeldeId;
    public string BeldeAdi = "";
    public int BolgeId;
    public string BolgeAdi = "";
    public int HesapId;
    public string HesapAdi = "";
    public string Doviz = "";
    public int SiraNo;
    public TimeSpan? StdSaat;
    public TimeSpan? OglenSaat;
    public TimeSpan? AksamSaat;
}

/// <summary>Tur otel kayıtları: liste, insert/update/soft-delete.</summary>
public static class TurOtelServis
{
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Builds the SIL condition for a status tab. Aktif matches 0 or NULL, Pasif matches -1, and
    /// any other value matches every remaining code, including the -2 written by OtelSil. With
    /// Pasif and alias "o." the text is "ISNULL(o.SIL,0)=-1".
    /// </summary>
    private static string SilKosul(KayitDurum d, string alias = "")
        => d switch
        {
            KayitDurum.Aktif => $"ISNULL({alias}SIL,0)=0",
            KayitDurum.Pasif => $"ISNULL({alias}SIL,0)=-1",
            _ => $"ISNULL({alias}SIL,0) NOT IN (0,-1)",
        };

    /// <summary>SqlTime→TimeSpan?: NULL ise null döner.</summary>
    private static TimeSpan? Saat(DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? (TimeSpan)r[kolon] : null;

    /// <summary>Oteller listesi (durum sekmesine göre, FirmaId).</summary>
    public static List<TurOtel> Oteller(KayitDurum durum)
    {
        var liste = new List<TurOtel>();
        // The LEFT JOINs keep hotels whose belde, region or account is missing, giving them empty
        // names. Each join also matches FIRMAID, so a name is taken only from the same firm. The
        // three time columns are left without ISNULL so Saat can map NULL to null.
        foreach (DataRow r in SpHelper.SorguTablo(
                     $@"SELECT o.OTELLERID, ISNULL(o.KODU,'') KODU, ISNULL(o.OTELADI,'') OTELADI, ISNULL(o.FIRMAADI,'') FIRMAADI,
                      ISNULL(o.YETKILI,'') YETKILI, ISNULL(o.ADRES,'') ADRES, ISNULL(o.IL,'') IL, ISNULL(o.ILCE,'') ILCE,
                      ISNULL(o.TEL,'') TEL, ISNULL(o.CEPTEL,'') CEPTEL, ISNULL(o.FAX,'') FAX,
                      ISNULL(o.UZAKLIKKM,0) UZAKLIKKM,
                      ISNULL(o.BELDEID,0) BELDEID, ISNULL(b.BELDEADI,'') BELDEADI,
                      ISNULL(o.BOLGEID,0) BOLGEID, ISNULL(g.BOLGE,'') BOLGE,
                      ISNULL(o.HESAPID,0) HESAPID, ISNULL(h.ACIKLAMA,'') HESAPADI,
                      ISNULL(o.DOVIZ,'') DOVIZ, ISNULL(o.SIRANO,0) SIRANO,
                      o.STDSAAT, o.OGLENSAAT, o.AKSAMSAAT
               FROM T_OTELLER o WITH (NOLOCK)
               LEFT JOIN T_BELDE b WITH (NOLOCK) ON b.BELDEID=o.BELDEID AND b.FIRMAID=o.FIRMAID
               LEFT JOIN T_BOLGE g WITH (NOLOCK) ON g.BOLGEID=o.BOLGEID AND g.FIRMAID=o.FIRMAID
               LEFT JOIN MUH_HESAP h WITH (NOLOCK) ON h.HESAPID=o.HESAPID AND h.FIRMAID=o.FIRMAID
               WHERE o.FIRMAID=@F AND {SilKosul(durum, "o.")}
               ORDER BY o.OTELADI",
                     ("@F", FirmaId)).Rows)
        {
            liste.Add(new TurOtel
            {
                Id = r.Tam("OTELLERID"),
                Kodu = r.Str("KODU"),
                OtelAdi = r.Str("OTELADI"),
                FirmaAdi = r.Str("FIRMAADI"),
                Yetkili = r.Str("YETKILI"),
                Adres = r.Str("ADRES"),
                Il = r.Str("IL"),
                Ilce = r.Str("ILCE"),
                Tel = r.Str("TEL"),
                CepTel = r.Str("CEPTEL"),
                Fax = r.Str("FAX"),
                UzaklikKm = (double)r.Ondalik("UZAKLIKKM"),
                BeldeId = r.Tam("BELDEID"),
                BeldeAdi = r.Str("BELDEADI"),
                BolgeId = r.Tam("BOLGEID"),
                BolgeAdi = r.Str("BOLGE"),
                HesapId = r.Tam("HESAPID"),
                HesapAdi = r.Str("HESAPADI"),
                Doviz = r.Str("DOVIZ"),
                SiraNo = r.Tam("SIRANO"),
                StdSaat = Saat(r, "STDSAAT"),
                OglenSaat = Saat(r, "OGLENSAAT"),
                AksamSaat = Saat(r, "AKSAMSAAT"),
            });
        }
        return liste;
    }

    /// <summary>Otel INSERT(Id<=0) / UPDATE (Id>0) + log. Yeni Id döner.</summary>
    public static int OtelKaydet(int id, string kodu, string otelAdi, string firmaAdi, string yetkili,
                                 string adres, string il, string ilce,
                                 string tel, string cepTel, string fax, double uzaklikKm,
                                 int beldeId, int bolgeId, int hesapId, string doviz, int siraNo,
                                 TimeSpan? stdSaat, TimeSpan? oglenSaat, TimeSpan? aksamSaat)
    {
        // The name is trimmed before the check, so an all-space name is rejected too; a null name
        // throws at Trim.
        otelAdi = otelAdi.Trim();
        if (otelAdi.Length == 0) throw new Exception("Otel adı boş olamaz.");

        // An id of zero or less means a new row; any positive id is treated as an existing row to
        // update.
        if (id <= 0)
        {
            // SIL starts at 0, so the new hotel appears under Aktif. SCOPE_IDENTITY in the same
            // batch returns the identity just generated, cast to INT, and this becomes the
            // returned id. A null TimeSpan? boxes to null, so ?? replaces it with DBNull.Value to
            // store SQL NULL.
            id = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO T_OTELLER (FIRMAID, SUBEID, KODU, OTELADI, FIRMAADI, YETKILI, ADRES, IL, ILCE, TEL,
                                           CEPTEL, FAX, UZAKLIKKM, BELDEID, BOLGEID, HESAPID, DOVIZ, SIRANO,
                                           STDSAAT, OGLENSAAT, AKSAMSAAT, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @KODU, @ADI, @FADI, @YETKILI, @ADRES, @IL, @ILCE, @TEL, @CEP, @FAX, @KM,
                          @BELDE, @BOLGE, @HESAP, @DVZ, @SIRA, @STD, @OGLEN, @AKSAM, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", SubeId), ("@KODU", kodu.Trim()), ("@ADI", otelAdi),
                ("@FADI", firmaAdi.Trim()), ("@YETKILI", yetkili.Trim()), ("@ADRES", adres.Trim()),
                ("@IL", il.Trim()), ("@ILCE", ilce.Trim()), ("@TEL", tel.Trim()), ("@CEP", cepTel.Trim()),
                ("@FAX", fax.Trim()), ("@KM", uzaklikKm), ("@BELDE", beldeId), ("@BOLGE", bolgeId),
                ("@HESAP", hesapId), ("@DVZ", doviz), ("@SIRA", siraNo),
                ("@STD", (object?)stdSaat ?? DBNull.Value), ("@OGLEN", (object?)oglenSaat ?? DBNull.Value),
                ("@AKSAM", (object?)aksamSaat ?? DBNull.Value), ("@U", UserId)));
            // The log entry uses the new id, so it is reached only after the insert has returned.
            LogServis.Ekle("T_OTELLER", id, "Tur Oteli Eklendi \\ " + otelAdi);
        }
        else
        {
            // The watcher for this row is obtained before the UPDATE and finished with DuzeltLogla
            // after it, so both calls must stay around the statement.
            var log = LogServis.Izle("T_OTELLER", "OTELLERID", id);
            // FIRMAID and SUBEID are not changed, and the FIRMAID condition limits the update to
            // the current firm's row. If no row matches, nothing changes and the id passed in is
            // still returned.
            SpHelper.SorguCalistir(
                @"UPDATE T_OTELLER SET KODU=@KODU, OTELADI=@ADI, FIRMAADI=@FADI, YETKILI=@YETKILI, ADRES=@ADRES,
                         IL=@IL, ILCE=@ILCE, TEL=@TEL, CEPTEL=@CEP, FAX=@FAX, UZAKLIKKM=@KM, BELDEID=@BELDE,
                         BOLGEID=@BOLGE, HESAPID=@HESAP, DOVIZ=@DVZ, SIRANO=@SIRA, STDSAAT=@STD, OGLENSAAT=@OGLEN,
                         AKSAMSAAT=@AKSAM, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE OTELLERID=@ID AND FIRMAID=@F",
                ("@KODU", kodu.Trim()), ("@ADI", otelAdi), ("@FADI", firmaAdi.Trim()),
                ("@YETKILI", yetkili.Trim()), ("@ADRES", adres.Trim()), ("@IL", il.Trim()),
                ("@ILCE", ilce.Trim()), ("@TEL", tel.Trim()), ("@CEP", cepTel.Trim()), ("@FAX", fax.Trim()),
                ("@KM", uzaklikKm), ("@BELDE", beldeId), ("@BOLGE", bolgeId), ("@HESAP", hesapId),
                ("@DVZ", doviz), ("@SIRA", siraNo),
                ("@STD", (object?)stdSaat ?? DBNull.Value), ("@OGLEN", (object?)oglenSaat ?? DBNull.Value),
                ("@AKSAM", (object?)aksamSaat ?? DBNull.Value),
                ("@U", UserId), ("@ID", id), ("@F", FirmaId));
            log.DuzeltLogla(null);
        }
        return id;
    }

    /// <summary>Otel soft delete (SIL=-2).</summary>
    public static void OtelSil(int id, string otelAdi)
    {
        // SIL=-2 matches neither the Aktif nor the Pasif filter in SilKosul, so the row shows only
        // under the remaining status. The log text uses the name passed by the caller.
        SpHelper.SorguCalistir(
            "UPDATE T_OTELLER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE OTELLERID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("T_OTELLER", id, "Tur Oteli Silindi \\ " + otelAdi);
    }
}

/// <summary>T_PROGRAMLAR satır modeli.</summary>
public sealed class TurProgram
{
    /// <summary>PROGRAMID.</summary>
    public int Id;

    public string ProgramKodu = "";
    public string ProgramAdi = "";
    public decimal AcentaFiyati;
    public decimal MunferitFiyati;
    public decimal AcentaCckFiyati;
    public decimal MunferitCckFiyati;
    public string Dvz = "";
    /// <summary>
    /// Nullable like the hotel times, so a missing start time stays distinct from midnight.
    /// </summary>
    public TimeSpan? BaslamaSaati;
    public string ZamanTuru = "";
    public int GelirHesapId;
    public string GelirHesapAdi = "";
}
