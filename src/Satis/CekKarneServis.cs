/*
 * Manages cheque books for the session's firm: one header row in CEKKARNESI plus one CEKKARNEDETAY
 * row per cheque number. Kaydet creates a header and then generates zero-padded sequential numbers
 * under it, or updates only the header of an existing book. Listele and Getir read headers
 * together with counts of linked and cancelled/returned numbers computed from the detail rows.
 * DetayListele lists a book's numbers, and MusaitCekNolar lists unlinked ones across all books of
 * the firm. SeriBagla links a number to a cheque, and SeriSerbestBirak makes it free again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using static ElmeMex.Masaustu.Data.DrUzanti;

namespace ElmeMex.Masaustu.Satis;

/// <summary>ÇEKLER modülü'ndeki Çek Karnesi — ÇEKKARNESI + CEKKARNEDETAY kardeş tabloları.
/// Banka listesi yalnız MUH_BANKATANIM (firmada kayıt yoksa FirmaId = -1 fallback).</summary>
public static class CekKarneServis
{
    /// <summary>Bir karnede oluşturulabilecek en fazla çek adedi.</summary>
    private const int MaxMiktar = 1000;

    /// <summary>
    /// Read from the session on every access, so every firm-scoped query below follows the
    /// currently logged-in user.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    public static List<(int Id, string Adi)> Bankalar()
    {
        var t = SpHelper.SorguTablo(@"SELECT BANKAID, ISNULL(BANKAADI,'') AS BANKAADI FROM MUH_BANKATANIM WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY BANKAADI", ("@F", Oturum.Kullanici.FirmaId));
        // When the firm has no bank rows of its own, the same query is repeated with firm id -1,
        // so an empty firm still gets the shared list.
        if (t.Rows.Count == 0) t = SpHelper.SorguTablo(@"SELECT BANKAID, ISNULL(BANKAADI,'') AS BANKAADI FROM MUH_BANKATANIM WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY BANKAADI", ("@F", -1));
        var l = new List<(int, string)>();
        // Bank names are trimmed here because the query only replaces NULL with an empty string.
        foreach (System.Data.DataRow dr in t.Rows) l.Add((Tam(dr, "BANKAID"), Str(dr, "BANKAADI").Trim()));
        return l;
    }

    public static List<CekKarneSatir> Listele(KayitDurum durum)
    {
        // KULLANILAN counts detail rows that have a CEKID, and IPTALIADE counts rows with
        // IPTALIADE above zero. The deletion condition comes from TanimServis.SilKosul for the
        // given durum on alias K and is spliced into the SQL text. Newest books come first.
        var t = SpHelper.SorguTablo(@"SELECT K.CEKKARNESIID, ISNULL(K.BANKAHESAPID,0) AS BANKAHESAPID,
                      LTRIM(RTRIM(ISNULL(H.KODU,''))) AS HESAPKODU, ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) AS HESAPADI,
                      ISNULL(K.BANKAID,0) AS BANKAID, ISNULL(B.BANKAADI,'') AS BANKAADI,
                      ISNULL(K.BANKASUBE,'') AS BANKASUBE, K.BASIMTARIHI, K.TESLIMTARIHI,
                      ISNULL(K.SERI,'') AS SERI, ISNULL(K.MIKTAR,0) AS MIKTAR,
                      ISNULL(K.ILKNO,'') AS ILKNO, ISNULL(K.SONNO,'') AS SONNO,
                      (SELECT COUNT(*) FROM CEKKARNEDETAY D WHERE D.CEKKARNESIID=K.CEKKARNESIID AND D.CEKID IS NOT NULL) AS KULLANILAN,
                      (SELECT COUNT(*) FROM CEKKARNEDETAY D WHERE D.CEKKARNESIID=K.CEKKARNESIID AND ISNULL(D.IPTALIADE,0)>0) AS IPTALIADE
               FROM CEKKARNESI K WITH (NOLOCK)
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=K.BANKAHESAPID
               LEFT JOIN MUH_BANKATANIM B WITH (NOLOCK) ON B.BANKAID=K.BANKAID
               WHERE K.FIRMAID=@F AND " + TanimServis.SilKosul(durum, "K") + @"
               ORDER BY K.CEKKARNESIID DESC", ("@F", FirmaId));
        var l = new List<CekKarneSatir>();
        foreach (System.Data.DataRow dr in t.Rows) l.Add(OkuKarne(dr));
        return l;
    }

    public static CekKarneSatir? Getir(int karneId)
    {
        // Uses the same column aliases as Listele because both results go through OkuKarne. The
        // firm filter makes an id belonging to another firm return null, the same as a missing id.
        var t = SpHelper.SorguTablo(@"SELECT K.CEKKARNESIID, ISNULL(K.BANKAHESAPID,0) AS BANKAHESAPID,
                     LTRIM(RTRIM(ISNULL(H.KODU,''))) AS HESAPKODU, ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) AS HESAPADI,
                     ISNULL(K.BANKAID,0) AS BANKAID, ISNULL(B.BANKAADI,'') AS BANKAADI,
                     ISNULL(K.BANKASUBE,'') AS BANKASUBE, K.BASIMTARIHI, K.TESLIMTARIHI,
                     ISNULL(K.SERI,'') AS SERI, ISNULL(K.MIKTAR,0) AS MIKTAR,
                     ISNULL(K.ILKNO,'') AS ILKNO, ISNULL(K.SONNO,'') AS SONNO,
                     (SELECT COUNT(*) FROM CEKKARNEDETAY D WHERE D.CEKKARNESIID=K.CEKKARNESIID AND D.CEKID IS NOT NULL) AS KULLANILAN,
                     (SELECT COUNT(*) FROM CEKKARNEDETAY D WHERE D.CEKKARNESIID=K.CEKKARNESIID AND ISNULL(D.IPTALIADE,0)>0) AS IPTALIADE
              FROM CEKKARNESI K WITH (NOLOCK)
              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=K.BANKAHESAPID
              LEFT JOIN MUH_BANKATANIM B WITH (NOLOCK) ON B.BANKAID=K.BANKAID
              WHERE K.CEKKARNESIID=@ID AND K.FIRMAID=@F", ("@ID", karneId), ("@F", FirmaId));
        return t.Rows.Count == 0 ? null : OkuKarne(t.Rows[0]);
    }

    /// <summary>
    /// Shared row mapper, so it needs every alias produced by the Listele and Getir queries. Print
    /// and delivery dates stay null when the column is DBNull.
    /// </summary>
    private static CekKarneSatir OkuKarne(System.Data.DataRow r) => new()
    {
        KarneId = Tam(r, "CEKKARNESIID"), BankaHesapId = Tam(r, "BANKAHESAPID"),
        BankaHesapKodu = Str(r, "HESAPKODU"), BankaHesapAdi = Str(r, "HESAPADI").Trim(),
        BankaId = Tam(r, "BANKAID"), BankaAdi = Str(r, "BANKAADI").Trim(),
        BankaSube = Str(r, "BANKASUBE"),
        BasimTarihi = r["BASIMTARIHI"] == System.DBNull.Value ? null : Convert.ToDateTime(r["BASIMTARIHI"]),
        TeslimTarihi = r["TESLIMTARIHI"] == System.DBNull.Value ? null : Convert.ToDateTime(r["TESLIMTARIHI"]),
        Seri = Str(r, "SERI"), Miktar = Tam(r, "MIKTAR"), IlkNo = Str(r, "ILKNO"), SonNo = Str(r, "SONNO"),
        Kullanilan = Tam(r, "KULLANILAN"), IptalIade = Tam(r, "IPTALIADE"),
    };

    /// <summary>Karne içindeki çek numaraları.</summary>
    public static List<CekKarneDetaySatir> DetayListele(int karneId)
    {
        // CEKLER joins only a cheque that is not deleted. For an unlinked number, or one whose
        // cheque is deleted, Firma is empty, VADE is null, TUTAR is 0 and DOVIZ is 'TL'. CEKNO
        // sorts as text, and Kaydet's zero-padding keeps that order numeric within a book.
        var t = SpHelper.SorguTablo(@"SELECT D.CEKKARNEDETAYID, ISNULL(D.SERI,'') AS SERI, ISNULL(D.CEKNO,'') AS CEKNO,
                     D.CEKID, D.CEKDURUMID, D.IPTALIADE, D.IADETARIHI, ISNULL(D.ACIKLAMA,'') AS ACIKLAMA,
                     ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) AS FIRMA, C.VADE, ISNULL(C.TLTUTAR,0) AS TUTAR,
                     LTRIM(RTRIM(ISNULL(C.DOVIZ,'TL'))) AS DOVIZ, ISNULL(C.BANKA,'') AS BANKA,
                     ISNULL(C.SONCEKDURUMID,0) AS SONCEKDURUMID
              FROM CEKKARNEDETAY D WITH (NOLOCK)
              LEFT JOIN CEKLER C WITH (NOLOCK) ON C.CEKID=D.CEKID AND ISNULL(C.SIL,0)=0
              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=C.HESAPID
              WHERE D.CEKKARNESIID=@ID
              ORDER BY D.CEKNO", ("@ID", karneId));
        var l = new List<CekKarneDetaySatir>();
        // Nullable fields stay null on DBNull, so callers can tell an unlinked number (CekId null)
        // from a linked one.
        foreach (System.Data.DataRow dr in t.Rows) l.Add(new CekKarneDetaySatir
        {
            DetayId = Tam(dr, "CEKKARNEDETAYID"), Seri = Str(dr, "SERI"), CekNo = Str(dr, "CEKNO"),
            CekId = dr["CEKID"] == System.DBNull.Value ? null : Tam(dr, "CEKID"),
            CekDurumId = dr["CEKDURUMID"] == System.DBNull.Value ? null : Tam(dr, "CEKDURUMID"),
            IptalIade = dr["IPTALIADE"] == System.DBNull.Value ? null : Tam(dr, "IPTALIADE"),
            IadeTarihi = dr["IADETARIHI"] == System.DBNull.Value ? null : Convert.ToDateTime(dr["IADETARIHI"]),
            Aciklama = Str(dr, "ACIKLAMA"),
            Firma = Str(dr, "FIRMA").Trim(),
            Vade = dr["VADE"] == System.DBNull.Value ? null : Convert.ToDateTime(dr["VADE"]),
            Tutar = Ondalik(dr, "TUTAR"), Doviz = Str(dr, "DOVIZ"), Banka = Str(dr, "BANKA"),
            SonCekDurumId = Tam(dr, "SONCEKDURUMID"),
        });
        return l;
    }

    /// <summary>Tüm karnelerin serbest (CEKID atanmamış, bankaya iade edilmemiş) çek numaraları.</summary>
    public static List<CekNoAday> MusaitCekNolar()
    {
        // A number is free when it was not returned to the bank and has no CEKID. Because the
        // CEKKARNESI conditions are in WHERE, detail rows without a matching header drop out.
        var t = SpHelper.SorguTablo(@"SELECT D.CEKKARNEDETAYID, D.SERI, D.CEKNO, K.BANKAHESAPID,
                     LTRIM(RTRIM(ISNULL(H.KODU,''))) AS HESAPKODU, ISNULL(H.ACIKLAMA, ISNULL(H.UNVANI,'')) AS HESAPADI,
                     ISNULL(K.BANKAID,0) AS BANKAID, ISNULL(B.BANKAADI,'') AS BANKAADI, ISNULL(K.BANKASUBE,'') AS BANKASUBE
              FROM CEKKARNEDETAY D WITH (NOLOCK)
              LEFT JOIN CEKKARNESI K WITH (NOLOCK) ON K.CEKKARNESIID=D.CEKKARNESIID
              LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=K.BANKAHESAPID
              LEFT JOIN MUH_BANKATANIM B WITH (NOLOCK) ON B.BANKAID=K.BANKAID
              WHERE ISNULL(D.BANKAYAIADE,0)=0 AND D.CEKID IS NULL
                AND ISNULL(K.SIL,0)=0 AND K.FIRMAID=@F
              ORDER BY D.SERI, D.CEKNO", ("@F", FirmaId));
        var l = new List<CekNoAday>();
        foreach (System.Data.DataRow dr in t.Rows) l.Add(new CekNoAday(
            Tam(dr, "CEKKARNEDETAYID"), Str(dr, "SERI"), Str(dr, "CEKNO"),
            Tam(dr, "BANKAHESAPID"), Str(dr, "HESAPKODU"), Str(dr, "HESAPADI").Trim(),
            Tam(dr, "BANKAID"), Str(dr, "BANKAADI").Trim(), Str(dr, "BANKASUBE")));
        return l;
    }

    /// <summary>Yeni karnede ÇEKKARNESİ'ne kayıt + MIKTAR adet CEKKARNEDETAY (çek nolar ilkNo'dan sıralı artan).
    /// Düzenlemede yalnız başlık güncellenir; miktar/seri değişmez.</summary>
    public static int Kaydet(int karneId, int bankaHesapId, int bankaId, string bankaSube, DateTime? basimTarihi,
        DateTime? teslimTarihi, string seri, int miktar, string ilkNo)
    {
        var o = Oturum.Kullanici;
        // Checked before the branch, so both editing and creating need a bank account.
        if (bankaHesapId <= 0) throw new Exception("Banka Hesabı seçin.");
        if (karneId > 0)
        {
            // Only header fields change; series, count and numbers stay as they were created. A
            // bankaId of zero or less is written as NULL, and dates are cut to the day.
            SpHelper.SorguCalistir(@"UPDATE CEKKARNESI SET BANKAHESAPID=@BH, BANKAID=@B, BANKASUBE=@BS,
                         BASIMTARIHI=@BT, TESLIMTARIHI=@TT, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE CEKKARNESIID=@ID AND FIRMAID=@F",
                ("@BH", bankaHesapId), ("@B", bankaId > 0 ? bankaId : (int?)null), ("@BS", bankaSube),
                ("@BT", basimTarihi == null ? (DateTime?)null : basimTarihi.Value.Date),
                ("@TT", teslimTarihi == null ? (DateTime?)null : teslimTarihi.Value.Date),
                ("@U", o.NovaUserId), ("@ID", karneId), ("@F", FirmaId));
            return karneId;
        }

        // The rules from here on apply only to a new book.
        if (string.IsNullOrWhiteSpace(seri)) throw new Exception("Çek Seri girin.");
        if (miktar <= 0 || miktar > MaxMiktar) throw new Exception($"Miktar 1-{MaxMiktar} arasında olmalı.");
        var ilk = (ilkNo ?? "").Trim();
        // char.IsDigit also accepts non-ASCII digits, and a long enough string overflows a long,
        // so the TryParse below is still needed.
        if (ilk.Length == 0 || !ilk.All(char.IsDigit)) throw new Exception("Çek İlk No yalnız rakam olmalı (ör. 00002515).");
        if (!long.TryParse(ilk, out var first)) throw new Exception("Çek İlk No sayıya çevrilemedi.");
        var genislik = ilk.Length;
        // The width of the typed first number sets the padding. For example, "00002515" with
        // miktar 10 gives first 2515, width 8 and son "00002524". A result longer than the width
        // is not cut, so "999" with miktar 2 gives "1000".
        var son = (first + miktar - 1).ToString().PadLeft(genislik, '0');
        // The header is inserted first because each detail row needs its id. SCOPE_IDENTITY in the
        // same batch returns that new id.
        var id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO CEKKARNESI (FIRMAID, SUBEID, BANKAHESAPID, BANKAID, BANKASUBE, TESLIMTARIHI,
                     BASIMTARIHI, SERI, MIKTAR, ILKNO, SONNO, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @SUBE, @BH, @B, @BS, @TT, @BT, @SERI, @MIKTAR, @ILK, @SON, 0, GETDATE(), @U);
              SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", FirmaId), ("@SUBE", o.SubeId), ("@BH", bankaHesapId), ("@B", bankaId > 0 ? bankaId : (int?)null),
            ("@BS", bankaSube),
            ("@TT", teslimTarihi == null ? (DateTime?)null : teslimTarihi.Value.Date),
            ("@BT", basimTarihi == null ? (DateTime?)null : basimTarihi.Value.Date),
            ("@SERI", seri.Trim()), ("@MIKTAR", miktar), ("@ILK", ilk), ("@SON", son), ("@U", o.NovaUserId)));
        for (int y = 0; y < miktar; y++)
        {
            // Each number uses the same padding as son, so the last row matches SONNO. Each number
            // is a separate INSERT with the trimmed series.
            var no = (first + y).ToString().PadLeft(genislik, '0');
            SpHelper.SorguCalistir(@"INSERT INTO CEKKARNEDETAY (CEKKARNESIID, SERI, CEKNO, SIL) VALUES (@KID, @SERI, @NO, 0)",
                ("@KID", id), ("@SERI", seri.Trim()), ("@NO", no));
        }
        LogServis.Ekle("CEKKARNESI", id, $"Çek Karnesi Oluşturuldu \\ Seri {seri} \\ {ilk}-{son} \\ {miktar} adet");
        return id;
    }

    public static void Sil(CekKarneSatir kn)
    {
        // Uses the Kullanilan count carried in the passed row, as loaded by Listele or Getir, not
        // a fresh count.
        if (kn.Kullanilan > 0) throw new Exception("Bu karneden kullanılmış çek numaraları var, silinemez.");
        _ = Oturum.Kullanici;
        // Soft delete: SIL is set to -2, and the header and its detail rows stay in the tables.
        SpHelper.SorguCalistir("UPDATE CEKKARNESI SET SIL=-2 WHERE CEKKARNESIID=@ID AND FIRMAID=@F",
            ("@ID", kn.KarneId), ("@F", FirmaId));
        LogServis.Sil("CEKKARNESI", kn.KarneId, $"Çek Karnesi Silindi \\ Seri {kn.Seri} \\ {kn.IlkNo}-{kn.SonNo}");
    }

    /// <summary>Çek numarası seçilen çeke ve çek durumuna bağlanır.</summary>
    public static void SeriBagla(int detayId, int cekId, int cekDurumId) =>
        SpHelper.SorguCalistir(@"UPDATE CEKKARNEDETAY SET CEKID=@CID, CEKDURUMID=@DID WHERE CEKKARNEDETAYID=@ID",
            ("@CID", cekId), ("@DID", cekDurumId), ("@ID", detayId));

    /// <summary>Çek numarasının çek bağlantısı kaldırılır, numara yeniden serbest olur.</summary>
    public static void SeriSerbestBirak(int detayId) =>
        SpHelper.SorguCalistir("UPDATE CEKKARNEDETAY SET CEKID=NULL, CEKDURUMID=NULL WHERE CEKKARNEDETAYID=@ID",
            ("@ID", detayId));

    // DrUzanti'nın uzantı yöntemleri 'using static' ile düz çağrı olarak gelmez; düz çağrılar buraya.
    private static string Str(DataRow r, string kolon) => r.Str(kolon);
    /// <summary>
    /// Same pass-through as Str, for integer columns.
    /// </summary>
    private static int Tam(DataRow r, string kolon) => r.Tam(kolon);
    private static decimal Ondalik(DataRow r, string kolon) => r.Ondalik(kolon);
}
