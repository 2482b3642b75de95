/*
 * Keeps each user's chosen working period in IK_KULLANICI_DONEM and caches it in static fields. Al
 * reads the row or builds a default. Kaydet checks closure through Kontrol, upserts the row,
 * refreshes the cache and raises Degisti. A period is closed when it falls at or before the latest
 * approved payroll in IK_BORDRO for that workplace, or for the whole firm when the workplace is 0.
 * The DonemGeri permission lifts that block.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
namespace ElmeMex.Masaustu.IK;

// Çalışma dönemi. IK_KULLANICI_DONEM: kullanıcı başına son çalışılan yıl/ay/işyeri
// (sunucuda — başka bilgisayarda da hatırlanır). Dönem değişince Degisti tetiklenir.
public static class IkDonemServis
{
    static int FirmaId => Oturum.Kullanici.FirmaId; static int UserId => Oturum.Kullanici.NovaUserId;
    /// <summary>
    /// The last period read or saved, with the key it was stored under. Both are static, so every
    /// caller in the process shares them.
    /// </summary>
    static IkCalismaDonemi _onbellek; static (string, int)? _onbellekAnahtar;
    public static event Action<IkCalismaDonemi> Degisti; // dönem her değiştiğinde

    // Seçili dönem (önbellekli; firma/kullanıcı değişirse yeniden okunur).
    public static IkCalismaDonemi Al()
    {
        var anahtar = (Oturum.Dize, UserId);
        // The cache is reused only while the Oturum.Dize value and user id match the stored key.
        // Any change forces a fresh read.
        if (_onbellek != null && _onbellekAnahtar == anahtar) return _onbellek;
        IkCalismaDonemi d = null;
        // A missing table or any exception leaves d null, so the default below is used.
        try { var t = SpHelper.SorguTablo("IF OBJECT_ID('IK_KULLANICI_DONEM') IS NOT NULL SELECT YIL, AY, ISYERIID FROM IK_KULLANICI_DONEM WITH (NOLOCK) WHERE FIRMAID=@F AND NOVAUSERID=@U", ("@F", FirmaId), ("@U", UserId));
            // Only the first row counts. A year before 2000 or a month outside 1–12 is rejected.
            if (t.Rows.Count > 0) { var r = t.Rows[0]; int yil = r.Tam("YIL"), ay = r.Tam("AY"); if (yil >= 2000 && ay >= 1 && ay <= 12) d = new IkCalismaDonemi(yil, ay, r.Tam("ISYERIID")); }
        } catch { }
        // The default is the previous calendar month, so a January today gives December of the
        // year before. The workplace is the first active workplace's id, or 0 when there is none
        // or the lookup throws.
        if (d == null) { var sim = DateTime.Today.AddMonths(-1); int isy = 0; try { isy = IkServis.Isyerleri(KayitDurum.Aktif).FirstOrDefault()?.Id ?? 0; } catch { } d = new IkCalismaDonemi(sim.Year, sim.Month, isy); }
        _onbellek = d; _onbellekAnahtar = anahtar; return d;
    }

    // Şeritten seçim.
    public static void Kaydet(int yil, int ay, int isyeriId)
    {
        // Runs before the write, so for a closed period it throws and nothing is stored, logged or
        // raised.
        Kontrol(yil, ay, isyeriId);
        SpHelper.SorguCalistir(
            "IF OBJECT_ID('IK_KULLANICI_DONEM') IS NULL\n" +
            "                  RAISERROR('IK_KULLANICI_DONEM tablosu yok - Servis > DB Bakim calistirin (133_IK_DONEM.sql).', 16, 1);\n" +
            "              ELSE IF EXISTS (SELECT 1 FROM IK_KULLANICI_DONEM WHERE FIRMAID=@F AND NOVAUSERID=@U)\n" +
            "                  UPDATE IK_KULLANICI_DONEM SET YIL=@Y, AY=@A, ISYERIID=@I, EDIT_DATE=GETDATE() WHERE FIRMAID=@F AND NOVAUSERID=@U;\n" +
            "              ELSE\n" +
            "                  INSERT INTO IK_KULLANICI_DONEM (FIRMAID, NOVAUSERID, YIL, AY, ISYERIID, EDIT_DATE) VALUES (@F, @U, @Y, @A, @I, GETDATE());",
            ("@F", FirmaId), ("@U", UserId), ("@Y", yil), ("@A", ay), ("@I", isyeriId));
        // The cache is set from the saved values rather than reread from the table.
        _onbellek = new IkCalismaDonemi(yil, ay, isyeriId); _onbellekAnahtar = (Oturum.Dize, UserId);
        LogServis.Yaz("IK_BORDRO", "Çalışma Dönemi", $"Çalışma dönemi {ay:00}/{yil} işyeri {isyeriId} seçildi", 0);
        Degisti?.Invoke(_onbellek);
    }

    // ── Kapanış ──────────────────────────────────────────────────────────────────────────────────────
    // Bordrosu ONAYLANMIŞ en son dönem (işyeri bazında; isyeriId=0 → firmanın tamamı).
    public static (int Yil, int Ay)? SonOnayli(int isyeriId)
    {
        var t = SpHelper.SorguTablo("SELECT TOP 1 YIL, AY FROM IK_BORDRO WITH (NOLOCK) WHERE FIRMAID=@F AND DURUM=1 AND (@I=0 OR ISYERIID=@I) ORDER BY YIL DESC, AY DESC",
            ("@F", FirmaId), ("@I", isyeriId));
        if (t.Rows.Count == 0) return null;
        return (t.Rows[0].Tam("YIL"), t.Rows[0].Tam("AY"));
    }
    public static bool Kapali(int yil, int ay, int isyeriId)
    {
        var son = SonOnayli(isyeriId);
        // If the latest approved payroll is month 3 of some year, months 1–3 of that year and all
        // earlier years are closed, and month 4 is open.
        return son != null && (yil < son.Value.Yil || (yil == son.Value.Yil && ay <= son.Value.Ay));
    }
    // Bildirim metni (kapalı değilse/geri yetkisi varsa null).
    public static string KapaliAciklama(int yil, int ay, int isyeriId)
    {
        if (!Kapali(yil, ay, isyeriId)) return null;
        if (IkYetki.Al().DonemGeri) return null; // "Dönem Geri" yetkisi → serbest geçiş
        var son = SonOnayli(isyeriId).Value;
        return new IkCalismaDonemi(yil, ay, isyeriId).Ad + " KAPANMIŞ bir dönem (en son onaylı bordro: "
             + new IkCalismaDonemi(son.Yil, son.Ay, isyeriId).Ad + "). Kapanmış döneme dönmek için İK \"Dönem Geri\" yetkisi gerekir (Kullanıcı Tanımları → İK Yetkileri).";
    }
    // Kapalıysa Exception.
    public static void Kontrol(int yil, int ay, int isyeriId)
    {
        var a = KapaliAciklama(yil, ay, isyeriId);
        // Throws a plain Exception whose message is the user-facing text from KapaliAciklama.
        if (a != null) throw new Exception(a);
    }
}
