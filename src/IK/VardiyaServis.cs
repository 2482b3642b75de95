/*
 * Manages shift definitions and the daily per-employee shift plan for the session's company, using
 * the IK_VARDIYA and IK_VARDIYA_PLAN tables. Every query is scoped by the session's company id,
 * and writes stamp the session's user id. Shift definitions are saved with a code-uniqueness check
 * and logged through LogServis; deletion is a soft delete. PlanPersoneli, Plan and PlanIzinleri
 * each read data for one date range. PlanKaydet writes changed cells back in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.IK;

/// <summary>Plan ızgarasında gösterilen bir izin kaydı: personel, tarih aralığı, izin türü, durum ve türün rengi.</summary>
public sealed record IkPlanIzin(int PersonelId, DateTime Bas, DateTime Bit, string Tur, int Durum, int Renk);

/// <summary>Vardiya tanımları ve vardiya planı. Planda bir hücre (personel + gün) tek bir gün tipi
/// ve isteğe bağlı tek bir vardiya tutar.</summary>
public static class IkVardiyaServis
{
    /// <summary>
    /// Both ids are read from Oturum.Kullanici on every access, so a logged-in session is required
    /// before any method here runs.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId  => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Turns null into empty, trims, then cuts the result to at most n characters; for example, "
    /// ABCDEFGHIJKL " with n=10 gives "ABCDEFGHIJ".
    /// </summary>
    private static string Kirp(string? s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s[..n];
    }

    /// <summary>
    /// Blank or whitespace-only text is passed as database NULL rather than an empty string.
    /// </summary>
    private static object NulStr(string? s, int n)
    {
        var x = Kirp(s, n);
        return x.Length > 0 ? x : DBNull.Value;
    }

    // ---------------- Vardiya tanımları ----------------

    public static List<IkVardiya> Vardiyalar(KayitDurum durum = KayitDurum.Aktif)
    {
        // Rows with a NULL SIRA sort as 999, so they come after numbered rows up to 999; ties are
        // ordered by code.
        var dt = SpHelper.SorguTablo($@"SELECT * FROM IK_VARDIYA WITH (NOLOCK) WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum, "")}
              ORDER BY ISNULL(SIRA,999), KODU", ("@F", FirmaId));
        // A NULL or non-TimeSpan start or end time becomes TimeSpan.Zero.
        return dt.Rows.Cast<DataRow>().Select(r => new IkVardiya
        {
            Id         = r.Tam("IK_VARDIYAID"),
            Kodu       = r.Str("KODU"),
            Adi        = r.Str("ADI"),
            Baslangic  = r["BASLANGIC"] is TimeSpan ts ? ts : TimeSpan.Zero,
            Bitis      = r["BITIS"] is TimeSpan te ? te : TimeSpan.Zero,
            MolaDk     = r.Tam("MOLADK"),
            Gece       = r.Bool("GECE"),
            Renk       = r.Tam("RENK"),
            Sira       = r.Tam("SIRA"),
            Aciklama   = r.Str("ACIKLAMA"),
        }).ToList();
    }

    public static int VardiyaKaydet(IkVardiya x)
    {
        // The code is trimmed, cut to 10 characters and uppercased before the duplicate check, so
        // "ab1" and "AB1" count as the same code.
        var kod = Kirp(x.Kodu, 10).ToUpperInvariant();
        if (kod.Length == 0) throw new Exception("Kod boş olamaz.");
        // Only non-deleted rows of this company are counted, and the record's own id is excluded
        // so that re-saving an unchanged code passes.
        if (Convert.ToInt32(SpHelper.Skaler(
            "SELECT COUNT(*) FROM IK_VARDIYA WITH (NOLOCK) WHERE FIRMAID=@F AND KODU=@K AND ISNULL(SIL,0)=0 AND IK_VARDIYAID<>@ID",
            ("@F", FirmaId), ("@K", kod), ("@ID", x.Id))) > 0)
            throw new Exception($"“{kod}” kodu zaten kullanılıyor.");

        // The same parameter array is used for both the INSERT and the UPDATE below.
        var p = new (string, object?)[]
        {
            ("@KOD", kod), ("@AD", NulStr(x.Adi, 100)),
            ("@B", x.Baslangic), ("@E", x.Bitis), ("@MOLA", x.MolaDk),
            ("@GECE", x.Gece), ("@RENK", x.Renk), ("@S", x.Sira), ("@ACK", NulStr(x.Aciklama, 250)),
            ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id),
        };
        // An id of zero or less means a new record.
        if (x.Id <= 0)
        {
            // SCOPE_IDENTITY in the same batch returns the identity value generated by this
            // INSERT.
            var yeniId = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_VARDIYA (FIRMAID, KODU, ADI, BASLANGIC, BITIS, MOLADK, GECE, RENK, SIRA, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @KOD, @AD, @B, @E, @MOLA, @GECE, @RENK, @S, @ACK, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_VARDIYA", yeniId, "Vardiya Eklendi \\ " + kod);
            return yeniId;
        }

        // Izle is called before the UPDATE and DuzeltLogla after it; keep the UPDATE between the
        // two calls.
        var eski = LogServis.Izle("IK_VARDIYA", "IK_VARDIYAID", x.Id);
        // The FIRMAID filter means an id belonging to another company updates nothing, yet the
        // method still returns x.Id.
        SpHelper.SorguCalistir(@"UPDATE IK_VARDIYA SET KODU=@KOD, ADI=@AD, BASLANGIC=@B, BITIS=@E, MOLADK=@MOLA, GECE=@GECE, RENK=@RENK, SIRA=@S, ACIKLAMA=@ACK,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_VARDIYAID=@ID AND FIRMAID=@F", p);
        eski.DuzeltLogla(null);
        return x.Id;
    }

    public static void VardiyaSil(IkVardiya x)
    {
        // Bugün ve sonrasındaki planlarda kullanılan vardiya silinmez.
        var planda = SpHelper.Skaler("SELECT COUNT(*) FROM IK_VARDIYA_PLAN WITH (NOLOCK) WHERE FIRMAID=@F AND VARDIYAID=@ID AND TARIH>=CAST(GETDATE() AS DATE)",
            ("@F", FirmaId), ("@ID", x.Id));
        // Only plan days from today onward block deletion; past plan rows that still reference
        // this shift do not.
        if (Convert.ToInt32(planda) > 0)
            throw new Exception($"Bu vardiya bugünden sonraki {planda} plan gününde kullanılıyor — önce planı değiştirin (Pasif yapabilirsiniz).");
        // SIL=-2 marks the row deleted without removing it, so existing plan rows keep a valid
        // VARDIYAID.
        SpHelper.SorguCalistir("UPDATE IK_VARDIYA SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_VARDIYAID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_VARDIYA", x.Id, "Vardiya Silindi \\ " + x.Kodu);
    }

    // ---------------- Vardiya planı ----------------

    /// <summary>Tarih aralığında çalışan personel; işyeri ve departman filtresiyle (0 = tümü),
    /// departman ve ada göre sıralı.</summary>
    public static List<IkPersonel> PlanPersoneli(DateTime bas, DateTime bit, int isyeriId, int departmanId)
        => IkServis.TumPersonel()
            .Where(p => (p.CikisTarihi is null || p.CikisTarihi.Value.Date >= bas.Date)
                     && (p.IseGirisTarihi is null || p.IseGirisTarihi.Value.Date <= bit.Date)
                     && (isyeriId == 0 || p.IsyeriId == isyeriId)
                     && (departmanId == 0 || p.DepartmanId == departmanId))
            .OrderBy(p => p.DepartmanAdi).ThenBy(p => p.AdSoyad, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>Tarih aralığındaki planı (PersonelId, Gün) → hücre sözlüğü olarak okur.</summary>
    public static Dictionary<(int PersonelId, DateTime Gun), IkPlanHucre> Plan(DateTime bas, DateTime bit)
    {
        // BETWEEN includes both end dates. A NULL VARDIYAID is read as 0, meaning no shift.
        var dt = SpHelper.SorguTablo(@"SELECT PERSONELID, TARIH, GUNTIP, ISNULL(VARDIYAID,0) VARDIYAID FROM IK_VARDIYA_PLAN WITH (NOLOCK)
              WHERE FIRMAID=@F AND TARIH BETWEEN @B AND @E",
            ("@F", FirmaId), ("@B", bas.Date), ("@E", bit.Date));
        var sonuc = new Dictionary<(int, DateTime), IkPlanHucre>();
        foreach (DataRow r in dt.Rows)
        {
            // The key uses only the date part. If two rows share a person and day, the later row
            // overwrites the earlier one.
            sonuc[(r.Tam("PERSONELID"), Convert.ToDateTime(r["TARIH"]).Date)]
                = new IkPlanHucre(r.Tam("GUNTIP"), r.Tam("VARDIYAID"));
        }
        return sonuc;
    }

    /// <summary>Aralıkla kesişen onaylı/devam eden/tamamlanan izinler, izin türünün adı ve rengiyle.</summary>
    public static List<IkPlanIzin> PlanIzinleri(DateTime bas, DateTime bit)
    {
        // This is an overlap test: leave from the 10th to the 12th matches the range 12th–20th
        // because BASLANGIC <= 20th and BITIS >= 12th. A missing leave type falls back to the name
        // 'İzin' and colour 0.
        var dt = SpHelper.SorguTablo(@"SELECT Z.PERSONELID, Z.BASLANGIC, Z.BITIS, ISNULL(T.ADI,'İzin') TUR, Z.DURUM, ISNULL(T.RENK,0) RENK
              FROM IK_IZIN Z WITH (NOLOCK) LEFT JOIN IK_IZINTURU T WITH (NOLOCK) ON T.IK_IZINTURUID=Z.IZINTURUID
              WHERE Z.FIRMAID=@F AND ISNULL(Z.SIL,0)=0 AND Z.DURUM IN (1,2,3) AND ISNULL(Z.GUN,0) > 0
                AND Z.BASLANGIC <= @E AND Z.BITIS >= @B",
            ("@F", FirmaId), ("@B", bas.Date), ("@E", bit.Date));
        return dt.Rows.Cast<DataRow>().Select(r => new IkPlanIzin(
            r.Tam("PERSONELID"), Convert.ToDateTime(r["BASLANGIC"]).Date, Convert.ToDateTime(r["BITIS"]).Date, r.Str("TUR"), r.Tam("DURUM"), r.Tam("RENK"))).ToList();
    }

    /// <summary>Değişen hücreleri tek işlemde DELETE+INSERT ile kaydeder; boş (null) hücre yalnızca silinir.</summary>
    public static int PlanKaydet(IReadOnlyDictionary<(int PersonelId, DateTime Gun), IkPlanHucre?> degisen)
    {
        // Returning early skips opening a connection, and it also keeps the Min/Max calls in the
        // log line from running on an empty key set, where they would throw.
        if (degisen.Count == 0) return 0;
        using var baglanti = DbBaglanti.Ac(Oturum.Dize);
        using var tx = baglanti.BeginTransaction();
        const string silSql = "DELETE FROM IK_VARDIYA_PLAN WHERE FIRMAID=@F AND PERSONELID=@P AND TARIH=@T";
        const string ekleSql = @"INSERT INTO IK_VARDIYA_PLAN (FIRMAID, PERSONELID, TARIH, GUNTIP, VARDIYAID, ADD_DATE, ADD_USERID)
              VALUES (@F, @P, @T, @G, @V, GETDATE(), @U)";
        // Both commands are built once with typed parameters, and only their values change for
        // each cell.
        using var silCmd = new Microsoft.Data.SqlClient.SqlCommand(silSql, baglanti, tx);
        using var ekleCmd = new Microsoft.Data.SqlClient.SqlCommand(ekleSql, baglanti, tx);
        foreach (var sorgu in new[] { silCmd, ekleCmd })
        {
            sorgu.Parameters.Add("@F", System.Data.SqlDbType.Int).Value = FirmaId;
            sorgu.Parameters.Add("@P", System.Data.SqlDbType.Int);
            sorgu.Parameters.Add("@T", System.Data.SqlDbType.Date);
        }
        ekleCmd.Parameters.Add("@G", System.Data.SqlDbType.SmallInt);
        ekleCmd.Parameters.Add("@V", System.Data.SqlDbType.Int);
        ekleCmd.Parameters.Add("@U", System.Data.SqlDbType.Int).Value = UserId;
        // For each cell the existing row is deleted first and then re-inserted if the new value is
        // non-null, so a cell keeps at most one row and a null value just clears it.
        foreach (var (anahtar, hucre) in degisen)
        {
            var (kisiId, gun) = anahtar;
            silCmd.Parameters["@P"].Value = kisiId;
            silCmd.Parameters["@T"].Value = gun.Date;
            silCmd.ExecuteNonQuery();
            if (hucre.HasValue)
            {
                var h = hucre.Value;
                ekleCmd.Parameters["@P"].Value = kisiId;
                ekleCmd.Parameters["@T"].Value = gun.Date;
                ekleCmd.Parameters["@G"].Value = h.GunTip;
                // A VardiyaId of zero or less is stored as NULL, which Plan reads back as 0.
                ekleCmd.Parameters["@V"].Value = h.VardiyaId > 0 ? h.VardiyaId : DBNull.Value;
                ekleCmd.ExecuteNonQuery();
            }
        }
        // If any command throws, Commit is never reached and disposing the uncommitted transaction
        // rolls back every cell.
        tx.Commit();
        // The log entry is written only after a successful commit and records the earliest and
        // latest changed day.
        LogServis.Yaz("IK_VARDIYA_PLAN", "Plan Kaydet",
            $"Vardiya planı: {degisen.Count} hücre ({degisen.Keys.Min(k => k.Gun):dd.MM.yyyy} - {degisen.Keys.Max(k => k.Gun):dd.MM.yyyy})", 0);
        // The count includes cleared cells as well as written ones.
        return degisen.Count;
    }
}
