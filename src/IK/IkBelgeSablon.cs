/*
 * Holds facility-scoped personnel document templates and reads, saves and soft-deletes them in
 * IK_BELGE_SABLON for the signed-in user's company. It also looks up a person's yearly payroll tax
 * base. IkBelgeSablon carries one template, and a negative Id marks a shared standard template
 * that Kaydet and Sil both refuse. All SQL is scoped by the session's FirmaId, and inserts, edits
 * and deletes are written to LogServis. Template text built through Tembel is produced only when
 * Icerik is first read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.IK;

/// <summary>Personel belge şablonu — tesis bazlı, IK_BELGE_SABLON tablosu.</summary>
public sealed class IkBelgeSablon
{
    public int Id;
    public string Baslik = "";
    public string Grup = "Tesis Belgeleri";
    private string? _icerik;
    private Func<string>? _uret;
    /// <summary>
    /// Reading returns the cached text; on the first read it runs the generator once and caches the
    /// result, or "" when there is no generator. Assigning text drops the generator, so a later
    /// read never replaces the assigned value.
    /// </summary>
    public string Icerik { get => _icerik ?? (_icerik = _uret?.Invoke() ?? ""); set { _icerik = value; _uret = null; } }
    public int Sira;
    /// <summary>
    /// Kaydet and Sil throw for these, so a standard template never reaches the database through
    /// them.
    /// </summary>
    public bool Standart => Id < 0; // standart belgeler değiştirilemez

    /// <summary>İçeriği yalnız ilk erişildiğinde üretilen şablon.</summary>
    public static IkBelgeSablon Tembel(int id, string baslik, int sira, string grup, Func<string> uret) =>
        new() { Id = id, Baslik = baslik, Sira = sira, Grup = grup, _uret = uret };

    public override string ToString() => Baslik;
}

public static class IkBelgeServis
{
    public const string TesisGrubu = "Tesis Belgeleri", StandartGrubu = "Standart Belgeler";

    /// <summary>
    /// These are read on every access, so each query uses the company and user of the current
    /// session.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>IK_BELGE_SABLON — tesis bazlı şablonlar; tablo yoksa sorgu kayıt döndürmez.</summary>
    public static List<IkBelgeSablon> Listele() =>
        SpHelper.SorguTablo("IF OBJECT_ID('IK_BELGE_SABLON') IS NOT NULL\n                  SELECT IK_BELGE_SABLONID, BASLIK, ISNULL(GRUP,'') GRUP, ISNULL(ICERIK,'') ICERIK, ISNULL(SIRA,0) SIRA\n                  FROM IK_BELGE_SABLON WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY SIRA, BASLIK", ("@F", FirmaId))
            .Rows.Cast<DataRow>().Select(r => new IkBelgeSablon {
                Id = r.Tam("IK_BELGE_SABLONID"), Baslik = r.Str("BASLIK"), Icerik = r.Str("ICERIK"), Sira = r.Tam("SIRA"),
                Grup = r.Str("GRUP").Length > 0 && r.Str("GRUP") != StandartGrubu ? r.Str("GRUP") : TesisGrubu }).ToList();

    /// <summary>
    /// Returns a new identity after an insert, or x.Id unchanged after an update. Standard
    /// templates (negative Id) throw before the branch, so only Id 0 reaches the insert.
    /// </summary>
    public static int Kaydet(IkBelgeSablon x)
    {
        string b = x.Baslik.Trim();
        if (b.Length == 0) throw new Exception("Belge başlığı boş olamaz.");
        // The title is trimmed before the length check, so a 160-character title keeps its first
        // 150 characters.
        if (b.Length > 150) b = b.Substring(0, 150);
        if (x.Standart) throw new Exception("Standart belgeler ortaktır ve değiştirilemez. \"Tesise Kopyala\" ile kendi kopyanızı alın.");
        string g = (x.Grup ?? "").Trim();
        // An empty group, or one equal to the standard group name, is stored as the facility
        // group, so a saved copy never lands among standard templates.
        if (g.Length == 0 || g == StandartGrubu) g = TesisGrubu;
        if (g.Length > 50) g = g.Substring(0, 50);
        // One parameter set serves both the INSERT and the UPDATE. Content is stored untrimmed,
        // and null content becomes an empty string.
        var prm = new[] { ("@B", (object)b), ("@G", (object)g), ("@I", (object)(x.Icerik ?? "")), ("@S", (object)x.Sira),
                          ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id) };
        if (x.Id <= 0)
        {
            // If the table is missing the SQL raises an error, so the call fails with that
            // message. SCOPE_IDENTITY returns the id generated by this insert.
            int id = Convert.ToInt32(SpHelper.Skaler(
                "IF OBJECT_ID('IK_BELGE_SABLON') IS NULL RAISERROR('IK_BELGE_SABLON tablosu yok - Servis > DB Bakim calistirin (134_IK_BELGE_SABLON.sql).', 16, 1);\n                  INSERT INTO IK_BELGE_SABLON (FIRMAID, BASLIK, GRUP, ICERIK, SIRA, SIL, ADD_DATE, ADD_USERID) VALUES (@F, @B, @G, @I, @S, 0, GETDATE(), @U);\n                  SELECT CAST(SCOPE_IDENTITY() AS INT)", prm));
            LogServis.Ekle("IK_BELGE_SABLON", id, "Personel Belge Şablonu Eklendi \\ " + g + " \\ " + b);
            return id;
        }
        // Izle is called before the UPDATE and DuzeltLogla after it, so the edit log brackets the
        // change. The FIRMAID condition means an Id from another company changes nothing.
        var logIzle = LogServis.Izle("IK_BELGE_SABLON", "IK_BELGE_SABLONID", x.Id);
        SpHelper.SorguCalistir("UPDATE IK_BELGE_SABLON SET BASLIK=@B, GRUP=@G, ICERIK=@I, SIRA=@S, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_BELGE_SABLONID=@ID AND FIRMAID=@F", prm);
        logIzle.DuzeltLogla();
        return x.Id;
    }

    public static void Sil(IkBelgeSablon x)
    {
        if (x.Standart) throw new Exception("Standart belgeler ortaktır, silinemez.");
        // This is a soft delete: the row stays with SIL=-2, and Listele hides it through its
        // ISNULL(SIL,0)=0 filter.
        SpHelper.SorguCalistir("UPDATE IK_BELGE_SABLON SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_BELGE_SABLONID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_BELGE_SABLON", x.Id, "Personel Belge Şablonu Silindi \\ " + x.Baslik);
    }

    /// <summary>Personelin yıl içindeki bordro GV matrahları: son ayın matrahı ve yıl toplamı.
    /// Kayıt yoksa veya sorgu başarısızsa (0, 0).</summary>
    public static (decimal onceki, decimal bu) GvMatrah(int personelId, int yil)
    {
        // Any exception, including a missing table, is swallowed and yields (0, 0).
        try
        {
            var t = SpHelper.SorguTablo(
                "SELECT B.AY, ISNULL(S.GVMATRAH,0) GV\n                  FROM IK_BORDRO_SATIR S WITH (NOLOCK) JOIN IK_BORDRO B WITH (NOLOCK) ON B.IK_BORDROID=S.BORDROID AND B.FIRMAID=S.FIRMAID\n                  WHERE S.FIRMAID=@F AND S.PERSONELID=@P AND B.YIL=@Y ORDER BY B.AY",
                ("@F", FirmaId), ("@P", personelId), ("@Y", yil));
            if (t.Rows.Count == 0) return (0, 0);
            decimal onceki = 0, son = 0;
            // Rows arrive ordered by month, so after the loop son holds the last month's base and
            // onceki the sum of all rows. For example, months 1–3 with 100, 200 and 300 give son
            // 300 and onceki 600.
            foreach (DataRow r in t.Rows) { son = r.Ondalik("GV"); onceki += son; }
            // The first element returned is the last month's value and the second is the yearly
            // total, so the example above gives (300, 600).
            return (son, onceki);
        }
        catch { return (0, 0); }
    }
}
