/*
 * Reads and writes reminder rows in the HATIRLATMA table, scoped in every query to the signed-in
 * user's firm. Listele builds one filtered query, and Kaydet inserts or updates depending on Id.
 * The remaining helpers update one flag, soft-delete, or wrap Listele and Kaydet, so KaynaktanEkle
 * passes through the same title check and insert path. Edits open a LogServis watch before the SQL
 * runs and call DuzeltLogla after it.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Hatirlatma;

public static class HatirlatmaServis
{
    /// <summary>
    /// These are read from the session on each access, so every call uses whoever is signed in at
    /// that moment.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    public static List<HatirlatmaKayit> Listele(KayitDurum durum, DateTime? bas = null, DateTime? bit = null)
    {
        var l = new List<HatirlatmaKayit>();
        // The parameter list grows alongside the optional date filters and is passed as an array
        // at the end.
        var p = new List<(string, object?)> { ("@F", FirmaId) };
        // ISNULL keeps the text and flag columns non-null; the deletion-state condition text comes
        // from TanimServis.SilKosul for the requested KayitDurum.
        string sql = @"SELECT HATIRLATMAID, TARIH, BITIS, ISNULL(BASLIK,'') BASLIK, ISNULL(ACIKLAMA,'') ACIKLAMA,
                      TUTAR, ISNULL(TAMAMLANDI,0) TAMAMLANDI,
                      ISNULL(KAYNAKMODUL,'') KAYNAKMODUL, ISNULL(KAYNAKID,0) KAYNAKID
                 FROM HATIRLATMA WITH (NOLOCK)
                WHERE FIRMAID=@F AND " + TanimServis.SilKosul(durum);
        if (bas.HasValue) { sql += " AND TARIH >= @BAS"; p.Add(("@BAS", bas.Value.Date)); }
        // The upper bound is exclusive at the midnight after bit, so the whole end day is
        // included: bit on the 5th at 09:15 becomes the 6th at 00:00.
        if (bit.HasValue) { sql += " AND TARIH < @BIT"; p.Add(("@BIT", bit.Value.Date.AddDays(1))); }
        sql += " ORDER BY TARIH";

        // BITIS and TUTAR are tested against DBNull so that missing values stay null rather than
        // becoming a date or zero.
        foreach (DataRow r in SpHelper.SorguTablo(sql, p.ToArray()).Rows)
            l.Add(new HatirlatmaKayit
            {
                Id = DrUzanti.Tam(r, "HATIRLATMAID"),
                Tarih = Convert.ToDateTime(r["TARIH"]),
                Bitis = r["BITIS"] != DBNull.Value ? Convert.ToDateTime(r["BITIS"]) : null,
                Baslik = DrUzanti.Str(r, "BASLIK"),
                Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
                Tutar = r["TUTAR"] != DBNull.Value ? DrUzanti.Ondalik(r, "TUTAR") : null,
                Tamamlandi = DrUzanti.Bool(r, "TAMAMLANDI"),
                KaynakModul = DrUzanti.Str(r, "KAYNAKMODUL"),
                KaynakId = DrUzanti.Tam(r, "KAYNAKID"),
            });
        return l;
    }

    /// <summary>
    /// Mutates the passed object: it trims the title, and on insert it stores the new identity in
    /// h.Id, which is also returned. An Id of zero or below means insert.
    /// </summary>
    public static int Kaydet(HatirlatmaKayit h)
    {
        h.Baslik = h.Baslik.Trim();
        if (h.Baslik.Length == 0) throw new Exception("Hatırlatma başlığı boş olamaz.");

        if (h.Id <= 0)
        {
            // SUBEID and SIL are written as 0, an empty KaynakModul or a non-positive KaynakId
            // becomes NULL, and SCOPE_IDENTITY returns the new key in the same batch.
            object newId = SpHelper.Skaler(
                @"INSERT INTO HATIRLATMA (FIRMAID, SUBEID, TARIH, BITIS, BASLIK, ACIKLAMA, TUTAR, TAMAMLANDI,
                                          KAYNAKMODUL, KAYNAKID, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, 0, @TARIH, @BITIS, @BASLIK, @ACIKLAMA, @TUTAR, @TAMAMLANDI,
                          @KMODUL, @KID, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@TARIH", h.Tarih),
                ("@BITIS", (object?)h.Bitis ?? DBNull.Value), ("@BASLIK", h.Baslik),
                ("@ACIKLAMA", h.Aciklama), ("@TUTAR", (object?)h.Tutar ?? DBNull.Value),
                ("@TAMAMLANDI", h.Tamamlandi), ("@KMODUL", h.KaynakModul.Length > 0 ? h.KaynakModul : DBNull.Value),
                ("@KID", h.KaynakId > 0 ? h.KaynakId : DBNull.Value), ("@U", UserId))!;
            h.Id = Convert.ToInt32(newId);
            LogServis.Ekle("HATIRLATMA", h.Id, $"Hatırlatma Eklendi \\ {h.Baslik} — {h.Tarih:dd.MM.yyyy HH:mm}");
        }
        else
        {
            // The update leaves KAYNAKMODUL and KAYNAKID untouched, so the source link is set only
            // at insert; the watch is opened before the UPDATE and closed after it.
            var izle = LogServis.Izle("HATIRLATMA", "HATIRLATMAID", h.Id);
            SpHelper.SorguCalistir(
                @"UPDATE HATIRLATMA SET TARIH=@TARIH, BITIS=@BITIS, BASLIK=@BASLIK, ACIKLAMA=@ACIKLAMA, TUTAR=@TUTAR,
                         TAMAMLANDI=@TAMAMLANDI, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE HATIRLATMAID=@ID AND FIRMAID=@F",
                ("@TARIH", h.Tarih), ("@BITIS", (object?)h.Bitis ?? DBNull.Value), ("@BASLIK", h.Baslik),
                ("@ACIKLAMA", h.Aciklama), ("@TUTAR", (object?)h.Tutar ?? DBNull.Value),
                ("@TAMAMLANDI", h.Tamamlandi), ("@U", UserId), ("@ID", h.Id), ("@F", FirmaId));
            izle.DuzeltLogla();
        }
        return h.Id;
    }

    public static void TamamlandiIsaretle(int id, bool tamamlandi)
    {
        var izle = LogServis.Izle("HATIRLATMA", "HATIRLATMAID", id);
        SpHelper.SorguCalistir(
            "UPDATE HATIRLATMA SET TAMAMLANDI=@T, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE HATIRLATMAID=@ID AND FIRMAID=@F",
            ("@T", tamamlandi), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        izle.DuzeltLogla();
    }

    /// <summary>
    /// This is a soft delete, so the row stays in the table with SIL=-2; baslik is used only for
    /// the log text and is not checked against the row.
    /// </summary>
    public static void Sil(int id, string baslik)
    {
        SpHelper.SorguCalistir(
            "UPDATE HATIRLATMA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE HATIRLATMAID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Sil("HATIRLATMA", id, $"Hatırlatma Silindi \\ {baslik}");
    }

    /// <summary>Ana Sayfa uyarısı: tamamlanmamış + bugün dahil bugüne kadar olanlar.</summary>
    public static List<HatirlatmaKayit> AcikVeYaklasanlar() =>
        Listele(KayitDurum.Aktif, null, DateTime.Today).Where(h => !h.Tamamlandi).ToList();

    /// <summary>Diğer modüllerden tek satırlık hatırlatma.</summary>
    public static int KaynaktanEkle(DateTime tarih, string baslik, string aciklama, decimal? tutar,
                                    string kaynakModul, int kaynakId) =>
        Kaydet(new HatirlatmaKayit
        {
            Tarih = tarih, Baslik = baslik, Aciklama = aciklama, Tutar = tutar,
            KaynakModul = kaynakModul, KaynakId = kaynakId,
        });
}
