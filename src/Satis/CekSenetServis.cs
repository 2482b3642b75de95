/*
 * Keeps cheque and promissory-note records in CEKLER for the session user's firm and ties each one
 * to accounting vouchers. A new record first gets a one-line voucher from MuhasebeFisServis, and
 * that voucher's id is stored as both the first and the last voucher. TahsilatOdeme posts a
 * further voucher and moves only the "last" columns (account, status, voucher). Kaydet uses the
 * gap between first and last voucher to block later entry-status changes. Every read goes through
 * Kolonlar, Joinler and Oku, so a column added to one must be added to the other two. Every update
 * of an existing row is wrapped by LogServis.Izle before and DuzeltLogla after.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using static ElmeMex.Masaustu.Data.DrUzanti;

namespace ElmeMex.Masaustu.Satis;

// Çek/Senet kartı (CEKLER tablosu). Giriş, değişiklik ve tahsil/ödeme işlemleri
// MUH_FIS'e muhasebe fişi olarak yazılır.
public static class CekSenetServis
{
    /// <summary>
    /// Read from the session on every use, so a user must be logged in. Every query filters on
    /// FIRMAID, so records of other firms can never be read or changed through this class.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>
    /// ISNULL gives Oku 0 or '' instead of DBNull for most columns, and DOVIZ defaults to 'TL'.
    /// VADE, TARIH, CEKNOID, ILKFISID and SONFISID stay nullable and are checked in Oku. Account
    /// names fall back from ACIKLAMA to UNVANI. Only H1 and H2 supply a code; the two "last"
    /// accounts supply only a name.
    /// </summary>
    private const string Kolonlar = @"C.CEKID, ISNULL(C.CEKTURID,0) AS CEKTURID,
          ISNULL(C.HESAPID,0) AS HESAPID, LTRIM(RTRIM(ISNULL(H1.KODU,''))) AS HESAPKODU,
          ISNULL(H1.ACIKLAMA, ISNULL(H1.UNVANI,'')) AS HESAPADI,
          C.VADE, ISNULL(C.CEKNO,'') AS CEKNO, ISNULL(C.BANKA,'') AS BANKA,
          ISNULL(C.SUBE,'') AS SUBE, ISNULL(C.SEHIR,'') AS SEHIR,
          ISNULL(C.DTUTAR,0) AS TUTAR, LTRIM(RTRIM(ISNULL(C.DOVIZ,'TL'))) AS DOVIZ, ISNULL(C.TLTUTAR,0) AS TLTUTAR,
          ISNULL(C.CEKDURUMID,0) AS CEKDURUMID, ISNULL(C.SONCEKDURUMID,0) AS SONCEKDURUMID,
          ISNULL(C.ILKSAHIBI,'') AS ILKSAHIBI, ISNULL(C.NOTLAR,'') AS NOTLAR,
          ISNULL(C.TESLIMEDEN,'') AS TESLIMEDEN, ISNULL(C.TESLIMALAN,'') AS TESLIMALAN, C.TARIH,
          ISNULL(C.CEKHESAPID,0) AS CEKHESAPID, LTRIM(RTRIM(ISNULL(H2.KODU,''))) AS CEKHESAPKODU,
          ISNULL(H2.ACIKLAMA, ISNULL(H2.UNVANI,'')) AS CEKHESAPADI,
          ISNULL(C.SONHESAPID,0) AS SONHESAPID, ISNULL(H3.ACIKLAMA, ISNULL(H3.UNVANI,'')) AS SONHESAPADI,
          ISNULL(C.SONCEKHESAPID,0) AS SONCEKHESAPID, ISNULL(H4.ACIKLAMA, ISNULL(H4.UNVANI,'')) AS SONCEKHESAPADI,
          ISNULL(C.SUBEID,0) AS SUBEID, ISNULL(C.MASMERID,0) AS MASMERID, ISNULL(C.PROJEID,0) AS PROJEID,
          C.CEKNOID, C.ILKFISID, C.SONFISID";

    /// <summary>
    /// The same MUH_HESAP table is joined four times, once per account column. The joins are LEFT
    /// so that a cheque whose account id is 0 or missing still comes back, with an empty code and
    /// name.
    /// </summary>
    private const string Joinler =
        @"FROM CEKLER C WITH (NOLOCK)
          LEFT JOIN MUH_HESAP H1 WITH (NOLOCK) ON H1.HESAPID = C.HESAPID
          LEFT JOIN MUH_HESAP H2 WITH (NOLOCK) ON H2.HESAPID = C.CEKHESAPID
          LEFT JOIN MUH_HESAP H3 WITH (NOLOCK) ON H3.HESAPID = C.SONHESAPID
          LEFT JOIN MUH_HESAP H4 WITH (NOLOCK) ON H4.HESAPID = C.SONCEKHESAPID";

    /// <summary>
    /// A null VADE or TARIH becomes today's date. A DOVIZ that is an empty string (not caught by
    /// the SQL ISNULL) becomes "TL". A null link id stays null rather than 0, so Kaydet's
    /// first-versus-last voucher comparison treats two nulls as equal.
    /// </summary>
    private static CekKayit Oku(DataRow r) => new()
    {
        CekId = Tam(r, "CEKID"), CekTurId = Tam(r, "CEKTURID"),
        HesapId = Tam(r, "HESAPID"), HesapKodu = Str(r, "HESAPKODU"), HesapAdi = Str(r, "HESAPADI").Trim(),
        Vade = r["VADE"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["VADE"]),
        CekNo = Str(r, "CEKNO"), Banka = Str(r, "BANKA"), BankaSube = Str(r, "SUBE"), Sehir = Str(r, "SEHIR"),
        Tutar = Ondalik(r, "TUTAR"), Doviz = Str(r, "DOVIZ") is { Length: > 0 } d ? d : "TL", TlTutar = Ondalik(r, "TLTUTAR"),
        CekDurumId = Tam(r, "CEKDURUMID"), SonCekDurumId = Tam(r, "SONCEKDURUMID"),
        IlkSahibi = Str(r, "ILKSAHIBI"), Notlar = Str(r, "NOTLAR"), TeslimEden = Str(r, "TESLIMEDEN"), TeslimAlan = Str(r, "TESLIMALAN"),
        TeslimTarihi = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
        CekHesapId = Tam(r, "CEKHESAPID"), CekHesapKodu = Str(r, "CEKHESAPKODU"), CekHesapAdi = Str(r, "CEKHESAPADI").Trim(),
        SonHesapId = Tam(r, "SONHESAPID"), SonHesapAdi = Str(r, "SONHESAPADI").Trim(), SonCekHesapId = Tam(r, "SONCEKHESAPID"), SonCekHesapAdi = Str(r, "SONCEKHESAPADI").Trim(),
        SubeId = Tam(r, "SUBEID"), MasMerId = Tam(r, "MASMERID"), ProjeId = Tam(r, "PROJEID"),
        CekNoId = r["CEKNOID"] == DBNull.Value ? null : Tam(r, "CEKNOID"),
        IlkFisId = r["ILKFISID"] == DBNull.Value ? null : Tam(r, "ILKFISID"),
        SonFisId = r["SONFISID"] == DBNull.Value ? null : Tam(r, "SONFISID"),
    };

    /// <summary>
    /// Both bounds are truncated to their date, and BETWEEN includes both ends.
    /// TanimServis.SilKosul adds the deleted-state filter chosen by durum. Only 2000 rows come
    /// back, latest due date first, so anything beyond that is left out without notice.
    /// </summary>
    public static List<CekKayit> Listele(KayitDurum durum, DateTime vade1, DateTime vade2)
    {
        var t = SpHelper.SorguTablo(
            $@"SELECT TOP 2000 {Kolonlar} {Joinler}
               WHERE C.FIRMAID=@F AND C.VADE BETWEEN @T1 AND @T2 AND {TanimServis.SilKosul(durum, "C")}
               ORDER BY C.VADE DESC, C.CEKID DESC",
            ("@F", FirmaId), ("@T1", vade1.Date), ("@T2", vade2.Date));
        var list = new List<CekKayit>();
        foreach (DataRow r in t.Rows) list.Add(Oku(r));
        return list;
    }

    /// <summary>
    /// Returns null both when the id does not exist and when it belongs to another firm.
    /// </summary>
    public static CekKayit? Getir(int cekId)
    {
        var t = SpHelper.SorguTablo($@"SELECT {Kolonlar} {Joinler} WHERE C.CEKID=@ID AND C.FIRMAID=@F", ("@ID", cekId), ("@F", FirmaId));
        return t.Rows.Count == 0 ? null : Oku(t.Rows[0]);
    }

    /// <summary>Bir fiş Id'si CEKLER.ILKFISID/SONFISID olarak taranır
    /// (ilk giriş fişi de son durum fişi de bir çeke bağlı olabilir).</summary>
    public static CekKayit? BulFisIle(int fisId)
    {
        // TOP 1 has no ORDER BY, so if several cheques share the voucher id, SQL does not define
        // which one is returned.
        var t = SpHelper.SorguTablo(
            $@"SELECT TOP 1 {Kolonlar} {Joinler}
               WHERE (C.ILKFISID=@ID OR C.SONFISID=@ID) AND C.FIRMAID=@F", ("@ID", fisId), ("@F", FirmaId));
        return t.Rows.Count == 0 ? null : Oku(t.Rows[0]);
    }

    /// <summary>Yalnız tutar/döviz/TL değeri güncellenir; bağlı fişe dokunulmaz.</summary>
    public static void TutarGuncelle(int cekId, decimal dtutar, string doviz, decimal tlTutar)
    {
        var k = Oturum.Kullanici;
        // The tracker is created before the UPDATE so that DuzeltLogla can log the change as an
        // edit.
        var log = LogServis.Izle("CEKLER", "CEKID", cekId);
        SpHelper.SorguCalistir(
            @"UPDATE CEKLER SET DTUTAR=@DT, DOVIZ=@DV, TLTUTAR=@TL, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE CEKID=@ID AND FIRMAID=@F",
            ("@DT", dtutar), ("@DV", doviz), ("@TL", tlTutar), ("@U", k.NovaUserId), ("@ID", cekId), ("@F", FirmaId));
        log.DuzeltLogla();
    }

    public static int Kaydet(CekKayit c)
    {
        // The cheque's status id doubles as the voucher type id, so a status unknown to
        // MuhasebeFisTuruKatalogu is rejected here. All checks run before any write, and the
        // messages are meant for the user.
        var tur = MuhasebeFisTuruKatalogu.Bul(c.CekDurumId)
                  ?? throw new Exception("Geçersiz çek durumu.");
        if (c.HesapId <= 0) throw new Exception("Hesap seçin.");
        if (c.CekHesapId <= 0) throw new Exception("Çek Hesabı (AltcariÇek/Hesabı) seçin.");
        if (c.TlTutar <= 0) throw new Exception("Tutar girin.");
        var k = Oturum.Kullanici;

        // CekId 0 or below means a new record; any positive id is treated as an edit of an
        // existing row.
        if (c.CekId <= 0)
        {
            // With no collection or payment yet, the "last" account, cheque account and status
            // equal the entry values. TahsilatOdeme later reads SonCekDurumId to decide what it
            // allows.
            c.SonHesapId = c.HesapId; c.SonHesapAdi = c.HesapAdi;
            c.SonCekHesapId = c.CekHesapId; c.SonCekHesapAdi = c.CekHesapAdi;
            c.SonCekDurumId = c.CekDurumId;

            // Kur is TL amount divided by the foreign amount: 1000 USD with TlTutar 32000 gives
            // 32. TL, or an amount of 0 or less, gives 1 and so never divides by zero. Trimming
            // spaces and dashes leaves only the type name when CekNo is empty. A branch of 0 falls
            // back to the user's branch.
            var baslik = new MuhasebeFisBaslik
            {
                FisTurId = c.CekDurumId, FisNo = FisServis.YeniFisNo(), Tarih = c.TeslimTarihi,
                FisHesapId = c.HesapId, FisHesapKodu = c.HesapKodu, FisHesapAdi = c.HesapAdi,
                BelgeNo = c.CekNo, Aciklama = (tur.Adi + " — " + c.CekNo).Trim(' ', '—'),
                Doviz = c.Doviz, Kur = c.Doviz == "TL" || c.Tutar <= 0 ? 1m : c.TlTutar / c.Tutar,
                SubeId = c.SubeId > 0 ? c.SubeId : k.SubeId, Vade = c.Vade,
                FisDurumId = 0, MasMerId = c.MasMerId, ProjeId = c.ProjeId,
                Satirlar = { new MuhasebeFisSatir
                {
                    // The single line books the TL amount on the cheque account. The type's
                    // SatirAlacakMi flag chooses the side: credit when true, debit otherwise.
                    HesapId = c.CekHesapId,
                    Aciklama = $"{c.Vade:dd.MM.yyyy} vadeli {c.CekNo} nolu {tur.Adi}",
                    Doviz = c.Doviz, Kur = c.Doviz == "TL" || c.Tutar <= 0 ? 1m : c.TlTutar / c.Tutar,
                    Borc = tur.SatirAlacakMi ? 0 : c.TlTutar, Alacak = tur.SatirAlacakMi ? c.TlTutar : 0,
                } },
            };
            // The voucher is saved first so that its id can go into the INSERT. The same id as
            // first and last voucher marks "no collection or payment yet".
            int fisId = MuhasebeFisServis.Kaydet(baslik);
            c.IlkFisId = fisId; c.SonFisId = fisId;

            // The INSERT and SCOPE_IDENTITY run in one batch and return the new CEKID. HESAPNO is
            // written empty, SIL 0 marks the row active, and a branch-office or project id of 0 is
            // stored as NULL.
            object? sonuc = SpHelper.Skaler(
                @"INSERT INTO CEKLER (FIRMAID, SUBEID, CEKTURID, HESAPID, VADE, BANKA, SUBE, HESAPNO, CEKNO,
                         ILKSAHIBI, SEHIR, NOTLAR, DTUTAR, DOVIZ, TLTUTAR, TESLIMEDEN, TESLIMALAN,
                         CEKDURUMID, MASMERID, TARIH, ILKFISID, SONFISID, CEKHESAPID, SONHESAPID,
                         SONCEKHESAPID, SONCEKDURUMID, PROJEID, CEKNOID, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @TUR, @HESAP, @VADE, @BANKA, @BSUBE, '', @CEKNO,
                          @ILKSAHIBI, @SEHIR, @NOTLAR, @TUTAR, @DOVIZ, @TLTUTAR, @TESLIMEDEN, @TESLIMALAN,
                          @DURUM, @MM, @TARIH, @IFID, @SFID, @CHESAP, @SHESAP,
                          @SCHESAP, @SDURUM, @PJ, @CNOID, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", c.SubeId > 0 ? c.SubeId : k.SubeId), ("@TUR", c.CekTurId), ("@HESAP", c.HesapId),
                ("@VADE", c.Vade.Date), ("@BANKA", c.Banka), ("@BSUBE", c.BankaSube), ("@CEKNO", c.CekNo),
                ("@ILKSAHIBI", c.IlkSahibi), ("@SEHIR", c.Sehir), ("@NOTLAR", c.Notlar),
                ("@TUTAR", c.Tutar), ("@DOVIZ", c.Doviz), ("@TLTUTAR", c.TlTutar), ("@TESLIMEDEN", c.TeslimEden), ("@TESLIMALAN", c.TeslimAlan),
                ("@DURUM", c.CekDurumId), ("@MM", c.MasMerId > 0 ? c.MasMerId : null), ("@TARIH", c.TeslimTarihi.Date),
                ("@IFID", c.IlkFisId), ("@SFID", c.SonFisId),
                ("@CHESAP", c.CekHesapId), ("@SHESAP", c.SonHesapId), ("@SCHESAP", c.SonCekHesapId), ("@SDURUM", c.SonCekDurumId),
                ("@PJ", c.ProjeId > 0 ? c.ProjeId : null), ("@CNOID", c.CekNoId), ("@U", k.NovaUserId));
            c.CekId = Convert.ToInt32(sonuc);
            // A cheque-book serial is bound only after the new CekId exists, together with the
            // entry status.
            if (c.CekNoId is > 0) CekKarneServis.SeriBagla(c.CekNoId.Value, c.CekId, c.CekDurumId);
            LogServis.Ekle("CEKLER", c.CekId, $"Çek/Senet Girişi \\ {c.CekTurAdi} \\ {c.CekNo} \\ {tur.Adi} \\ {c.TlTutar:N2} TL");
        }
        else
        {
            // Çek bir tahsilat/ödeme işlemine bağlıyken giriş durumu değiştirilemez.
            var onceki = Getir(c.CekId) ?? throw new Exception("Çek/senet bulunamadı.");
            // Compares against the stored row, not against the caller's copy, to see whether the
            // entry status was changed.
            bool girisDegisti = c.CekDurumId != onceki.CekDurumId;
            // Example: first voucher 10 and last voucher 10 allows the change; last voucher 15
            // (set by TahsilatOdeme) throws. When both are null they are equal, so the change is
            // allowed.
            if (girisDegisti && onceki.SonFisId != onceki.IlkFisId)
                throw new Exception("Bu çek/senet zaten bir tahsilat/ödeme işlemine bağlı — giriş durumu artık değiştirilemez.");

            // These start from the stored values, so the UPDATE writes them back unchanged unless
            // the status changed. Any "last" values on c are ignored in an edit.
            int? ilkFisId = onceki.IlkFisId, sonFisId = onceki.SonFisId;
            int sonHesapId = onceki.SonHesapId, sonCekHesapId = onceki.SonCekHesapId;
            int sonCekDurumId = onceki.SonCekDurumId;
            if (girisDegisti)
            {
                // The old entry voucher is soft-deleted with SIL=-2 and logged as a deletion. It
                // is never hard-deleted.
                if (onceki.IlkFisId is > 0)
                {
                    SpHelper.SorguCalistir(
                        "UPDATE MUH_FIS SET SIL=-2, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FISID=@ID AND FIRMAID=@F",
                        ("@U", k.NovaUserId), ("@ID", onceki.IlkFisId.Value), ("@F", FirmaId));
                    LogServis.Sil("MUH_FIS", onceki.IlkFisId.Value,
                        $"Çek/Senet Durumu Değiştirildi ({onceki.CekDurumAdi} → {tur.Adi}) — eski fiş otomatik silindi (Çek {c.CekNo})");
                }
                // The voucher is rebuilt exactly as for a new record. When the status is unchanged
                // no voucher is touched, so edits to amount, account or dates do not reach the
                // existing voucher.
                var baslik = new MuhasebeFisBaslik
                {
                    FisTurId = c.CekDurumId, FisNo = FisServis.YeniFisNo(), Tarih = c.TeslimTarihi,
                    FisHesapId = c.HesapId, FisHesapKodu = c.HesapKodu, FisHesapAdi = c.HesapAdi,
                    BelgeNo = c.CekNo, Aciklama = (tur.Adi + " — " + c.CekNo).Trim(' ', '—'),
                    Doviz = c.Doviz, Kur = c.Doviz == "TL" || c.Tutar <= 0 ? 1m : c.TlTutar / c.Tutar,
                    SubeId = c.SubeId > 0 ? c.SubeId : k.SubeId, Vade = c.Vade,
                    FisDurumId = 0, MasMerId = c.MasMerId, ProjeId = c.ProjeId,
                    Satirlar = { new MuhasebeFisSatir
                    {
                        HesapId = c.CekHesapId,
                        Aciklama = $"{c.Vade:dd.MM.yyyy} vadeli {c.CekNo} nolu {tur.Adi}",
                        Doviz = c.Doviz, Kur = c.Doviz == "TL" || c.Tutar <= 0 ? 1m : c.TlTutar / c.Tutar,
                        Borc = tur.SatirAlacakMi ? 0 : c.TlTutar, Alacak = tur.SatirAlacakMi ? c.TlTutar : 0,
                    } },
                };
                int fisId = MuhasebeFisServis.Kaydet(baslik);
                // The new entry voucher restarts the chain as both first and last, and the "last"
                // fields go back to the current entry values.
                ilkFisId = fisId; sonFisId = fisId;
                sonHesapId = c.HesapId; sonCekHesapId = c.CekHesapId; sonCekDurumId = c.CekDurumId;
            }

            var log = LogServis.Izle("CEKLER", "CEKID", c.CekId);
            SpHelper.SorguCalistir(
                @"UPDATE CEKLER SET CEKTURID=@TUR, HESAPID=@HESAP, VADE=@VADE, BANKA=@BANKA, SUBE=@BSUBE,
                         CEKNO=@CEKNO, ILKSAHIBI=@ILKSAHIBI, SEHIR=@SEHIR, NOTLAR=@NOTLAR,
                         DTUTAR=@TUTAR, DOVIZ=@DOVIZ, TLTUTAR=@TLTUTAR, TESLIMEDEN=@TESLIMEDEN, TESLIMALAN=@TESLIMALAN,
                         CEKDURUMID=@DURUM, MASMERID=@MM, TARIH=@TARIH, CEKHESAPID=@CHESAP, PROJEID=@PJ, CEKNOID=@CNOID,
                         SUBEID=@SUBE, ILKFISID=@IFID, SONFISID=@SFID, SONHESAPID=@SHESAP,
                         SONCEKHESAPID=@SCHESAP, SONCEKDURUMID=@SDURUM, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE CEKID=@ID AND FIRMAID=@F",
                ("@TUR", c.CekTurId), ("@HESAP", c.HesapId), ("@VADE", c.Vade.Date), ("@BANKA", c.Banka), ("@BSUBE", c.BankaSube),
                ("@CEKNO", c.CekNo), ("@ILKSAHIBI", c.IlkSahibi), ("@SEHIR", c.Sehir), ("@NOTLAR", c.Notlar),
                ("@TUTAR", c.Tutar), ("@DOVIZ", c.Doviz), ("@TLTUTAR", c.TlTutar), ("@TESLIMEDEN", c.TeslimEden), ("@TESLIMALAN", c.TeslimAlan),
                ("@DURUM", c.CekDurumId), ("@MM", c.MasMerId > 0 ? c.MasMerId : null), ("@TARIH", c.TeslimTarihi.Date),
                ("@CHESAP", c.CekHesapId), ("@PJ", c.ProjeId > 0 ? c.ProjeId : null), ("@CNOID", c.CekNoId),
                ("@SUBE", c.SubeId > 0 ? c.SubeId : k.SubeId), ("@IFID", ilkFisId), ("@SFID", sonFisId),
                ("@SHESAP", sonHesapId), ("@SCHESAP", sonCekHesapId), ("@SDURUM", sonCekDurumId),
                ("@U", k.NovaUserId), ("@ID", c.CekId), ("@F", FirmaId));
            log.DuzeltLogla();
            // The cheque-book link is touched only when the serial id changed: the old serial is
            // released first, then the new one is bound.
            if (onceki.CekNoId != c.CekNoId)
            {
                if (onceki.CekNoId is > 0) CekKarneServis.SeriSerbestBirak(onceki.CekNoId.Value);
                if (c.CekNoId is > 0) CekKarneServis.SeriBagla(c.CekNoId.Value, c.CekId, c.CekDurumId);
            }
        }
        return c.CekId;
    }

    /// <summary>Tahsil/Ödeme işlemi. Hedef fiş türü çağıran tarafından seçilir; çekin
    /// son durumu, son hesabı ve son fişi yeni fişe göre güncellenir.</summary>
    public static int TahsilatOdeme(int cekId, int hedefFisTurId, int hedefHesapId, string hedefHesapKodu, string hedefHesapAdi, DateTime tarih, string aciklama)
    {
        // The record is re-read from the database, so the checks use stored values rather than
        // anything the caller holds.
        var c = Getir(cekId) ?? throw new Exception("Çek/senet bulunamadı.");
        var grup = MuhasebeFisTuruKatalogu.CekDurumGrubu(c.SonCekDurumId);
        // Only a cheque whose last status is in the "Giriş" or "Çıkış" group can be collected or
        // paid. Any other group, including one already collected or paid, is rejected.
        if (grup is not ("Giriş" or "Çıkış"))
            throw new Exception("Bu çek/senet zaten tahsil/ödeme edilmiş.");
        var hedefTur = MuhasebeFisTuruKatalogu.Bul(hedefFisTurId) ?? throw new Exception("Geçersiz işlem türü.");
        // An entry ("Giriş") cheque may only get a "Tahsil" type, and an exit ("Çıkış") cheque
        // only an "Ödeme" type.
        string hedefGrup = grup == "Giriş" ? "Tahsil" : "Ödeme";
        if (MuhasebeFisTuruKatalogu.CekDurumGrubu(hedefFisTurId) != hedefGrup)
            throw new Exception("Bu çek için yalnız " + hedefGrup + " işlemi yapılabilir.");
        if (hedefHesapId <= 0) throw new Exception("Hedef hesap seçin.");
        var k = Oturum.Kullanici;
        // Same rate rule as in Kaydet, taken from the stored amounts.
        decimal kur = c.Doviz == "TL" || c.Tutar <= 0 ? 1m : c.TlTutar / c.Tutar;

        var baslik = new MuhasebeFisBaslik
        {
            FisTurId = hedefFisTurId, FisNo = FisServis.YeniFisNo(), Tarih = tarih,
            FisHesapId = hedefHesapId, FisHesapKodu = hedefHesapKodu, FisHesapAdi = hedefHesapAdi,
            BelgeNo = c.CekNo, Aciklama = aciklama.Trim().Length > 0 ? aciklama.Trim() : (hedefTur.Adi + " — " + c.CekNo).Trim(' ', '—'),
            Doviz = c.Doviz, Kur = kur,
            SubeId = c.SubeId > 0 ? c.SubeId : k.SubeId, Vade = c.Vade,
            FisDurumId = 0, MasMerId = c.MasMerId, ProjeId = c.ProjeId,
            Satirlar = { new MuhasebeFisSatir
            {
                // The line books the cheque account again. The target type's SatirAlacakMi chooses
                // the side.
                HesapId = c.CekHesapId,
                Aciklama = c.CekNo + " nolu çek/senet — " + hedefTur.Adi,
                Doviz = c.Doviz, Kur = kur,
                Borc = hedefTur.SatirAlacakMi ? 0 : c.TlTutar, Alacak = hedefTur.SatirAlacakMi ? c.TlTutar : 0,
            } },
        };
        int fisId = MuhasebeFisServis.Kaydet(baslik);

        var log = LogServis.Izle("CEKLER", "CEKID", c.CekId);
        // Only the "last" account, status and voucher move. ILKFISID stays, so from now on Kaydet
        // sees different first and last vouchers and refuses status changes. SONCEKHESAPID is not
        // updated here.
        SpHelper.SorguCalistir(
            @"UPDATE CEKLER SET SONHESAPID=@SHESAP, SONCEKDURUMID=@SDURUM, SONFISID=@SFID,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE CEKID=@ID AND FIRMAID=@F",
            ("@SHESAP", hedefHesapId), ("@SDURUM", hedefFisTurId), ("@SFID", fisId),
            ("@U", k.NovaUserId), ("@ID", c.CekId), ("@F", FirmaId));
        log.DuzeltLogla();
        return fisId;
    }

    /// <summary>
    /// Soft delete with SIL=-2. The cheque's vouchers are left as they are. CekNoId is taken from
    /// the caller's copy, not re-read.
    /// </summary>
    public static void Sil(CekKayit c)
    {
        _ = Oturum.Kullanici;
        SpHelper.SorguCalistir("UPDATE CEKLER SET SIL=-2 WHERE CEKID=@ID AND FIRMAID=@F", ("@ID", c.CekId), ("@F", FirmaId));
        // Releasing the serial lets the cheque-book number be bound to another record.
        if (c.CekNoId is > 0) CekKarneServis.SeriSerbestBirak(c.CekNoId.Value);
        LogServis.Sil("CEKLER", c.CekId, $"Çek/Senet Silindi \\ {c.CekTurAdi} \\ {c.CekNo} \\ {c.TlTutar:N2} TL");
    }

    // DrUzanti'nın uzantı yöntemleri 'using static' ile düz çağrı olarak gelmez; düz çağrılar buraya.
    private static string Str(DataRow r, string kolon) => r.Str(kolon);
    private static int Tam(DataRow r, string kolon) => r.Tam(kolon);
    private static decimal Ondalik(DataRow r, string kolon) => r.Ondalik(kolon);
}
