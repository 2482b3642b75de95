/*
 * Stores report templates in NOVA_RAPORSABLON, with every query limited to the current session's
 * FirmaId. Rows are selected by data source and by a type code from TurKod, and each template body
 * travels as JSON through RaporSablon.JsonOku and JsonYaz. Deletion is soft (SIL=-2), and Listele
 * hides rows whose SIL is not zero. A missing table is recognized from the exception text: Listele
 * returns an empty list, Kaydet rethrows with a setup message, and Sil and VarsayilanYap let the
 * error through.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// Rapor şablonlarının NOVA_RAPORSABLON tablosundaki depolanması (CRUD). Şablon tanımı JSON gövde olarak
/// saklanır; <see cref="RaporSablon"/> ile (de)serileştirilir.
/// </summary>
public static class SablonDepo
{
    /// <summary>
    /// Tanım tablosu henüz oluşturulmamışsa kullanıcıya gösterilen açıklama.
    /// </summary>
    private const string TabloYokMesaj = "NOVA_RAPORSABLON tablosu bulunamadı.\n\ndocs\\sql\\NOVA_RAPORSABLON.sql betiğini SSMS'te bir kez çalıştırın.";

    /// <summary>
    /// The message must contain both the table name and either "Invalid object" or "geçersiz"
    /// (case-insensitive), so any other database error still propagates.
    /// </summary>
    private static bool TabloYokMu(Exception ex) =>
        ex.Message.Contains("NOVA_RAPORSABLON", StringComparison.OrdinalIgnoreCase) &&
        (ex.Message.Contains("Invalid object", StringComparison.OrdinalIgnoreCase) ||
         ex.Message.Contains("geçersiz", StringComparison.OrdinalIgnoreCase));

    public static List<RaporSablon> Listele(string veriKaynak, SablonTuru tur)
    {
        var list = new List<RaporSablon>();
        var o = Oturum.Kullanici;
        DataTable dt;
        try
        {
            // VARSAYILAN DESC puts the default template first and then sorts the rest by name.
            // Rows with a NULL SIL count as not deleted.
            dt = SpHelper.SorguTablo(@"SELECT SABLONID, ADI, SABLONJSON, VARSAYILAN
                  FROM NOVA_RAPORSABLON WITH (NOLOCK)
                  WHERE FIRMAID=@F AND VERIKAYNAK=@K AND TURU=@T AND ISNULL(SIL,0)=0
                  ORDER BY VARSAYILAN DESC, ADI",
                ("@F", o.FirmaId), ("@K", veriKaynak), ("@T", TurKod(tur)));
        }
        catch (Exception ex) when (TabloYokMu(ex)) { return list; } // henüz SQL betiği çalıştırılmadıysa sessiz geç
        foreach (DataRow dr in dt.Rows)
        {
            var r = RaporSablon.JsonOku(dr.Str("SABLONJSON"));
            // Rows whose JSON cannot be turned into a template are skipped without an error, so
            // the list can be shorter than the row count.
            if (r == null) continue;
            // Id, name and the default flag come from the columns and override the JSON.
            // VeriKaynak and Tur are taken from the arguments.
            r.Id = dr.Tam("SABLONID"); r.Ad = dr.Str("ADI", r.Ad); r.Varsayilan = dr.Tam("VARSAYILAN") == 1;
            r.VeriKaynak = veriKaynak; r.Tur = tur; list.Add(r);
        }
        return list;
    }

    /// <summary>Id ≤ 0 ise ekler ve yeni Id'yi şablonun üzerine yazar; değilse günceller.</summary>
    public static void Kaydet(RaporSablon s)
    {
        var o = Oturum.Kullanici;
        // The name check happens before any database call, and a name of only spaces is rejected
        // too.
        if (string.IsNullOrWhiteSpace(s.Ad)) throw new Exception("Şablon adı boş olamaz.");
        try
        {
            // Inserted templates always start with VARSAYILAN 0, so a new template becomes the
            // default only through VarsayilanYap.
            if (s.Id <= 0)
            {
                object res = SpHelper.Skaler(@"INSERT INTO NOVA_RAPORSABLON (FIRMAID, ADI, TURU, VERIKAYNAK, SABLONJSON, VARSAYILAN, SIL, ADD_USERID)
                      VALUES (@F, @ADI, @T, @K, @J, 0, 0, @U);
                      SELECT CAST(SCOPE_IDENTITY() AS INT)",
                    ("@F", o.FirmaId), ("@ADI", s.Ad.Trim()), ("@T", TurKod(s.Tur)), ("@K", s.VeriKaynak), ("@J", s.JsonYaz()), ("@U", o.NovaUserId));
                // SCOPE_IDENTITY returns the identity created by this INSERT, and it is written
                // back so the next save by the caller becomes an update.
                s.Id = Convert.ToInt32(res);
            }
            else
            {
                // TURU and VERIKAYNAK are not changed on update. The affected row count is not
                // checked, so an Id that does not exist or belongs to another firm is skipped
                // without an error.
                SpHelper.SorguCalistir(@"UPDATE NOVA_RAPORSABLON
                      SET ADI=@ADI, SABLONJSON=@J, UPD_DATE=GETDATE(), UPD_USERID=@U
                      WHERE SABLONID=@ID AND FIRMAID=@F",
                    ("@ADI", s.Ad.Trim()), ("@J", s.JsonYaz()), ("@U", o.NovaUserId), ("@ID", s.Id), ("@F", o.FirmaId));
            }
        }
        catch (Exception ex) when (TabloYokMu(ex)) { throw new Exception(TabloYokMesaj); }
    }

    /// <summary>Kaydı SIL=-2 ile silinmiş olarak işaretler. Etkilenen satır sayısı 0 ise hata fırlatır.</summary>
    public static void Sil(int id)
    {
        var o = Oturum.Kullanici;
        // SIL is not filtered here, so deleting an already deleted template still affects one row
        // and succeeds.
        int etki = SpHelper.SorguCalistir(
            "UPDATE NOVA_RAPORSABLON SET SIL=-2, UPD_DATE=GETDATE(), UPD_USERID=@U WHERE SABLONID=@ID AND FIRMAID=@F",
            ("@U", o.NovaUserId), ("@ID", id), ("@F", o.FirmaId));
        if (etki == 0)
            throw new Exception($"Şablon silinemedi (SABLONID={id}) — kayıt bulunamadı ya da bu firmaya ait değil.");
    }

    /// <summary>Aynı veri kaynağı ve türdeki şablonlar arasında VARSAYILAN bayrağını yalnız bu şablona verir.</summary>
    public static void VarsayilanYap(int id, string veriKaynak, SablonTuru tur)
    {
        var o = Oturum.Kullanici;
        // One statement sets 1 on the given Id and 0 on every other row in the same scope,
        // including soft-deleted ones. If the Id is not in that scope, no row is left as default.
        SpHelper.SorguCalistir(@"UPDATE NOVA_RAPORSABLON SET VARSAYILAN = CASE WHEN SABLONID=@ID THEN 1 ELSE 0 END
              WHERE FIRMAID=@F AND VERIKAYNAK=@K AND TURU=@T",
            ("@ID", id), ("@F", o.FirmaId), ("@K", veriKaynak), ("@T", TurKod(tur)));
    }

    /// <summary>Şablon türünü tablodaki metin koduna eşler: Etiket → "ETIKET", diğerleri → "LISTE".</summary>
    private static string TurKod(SablonTuru t) => t == SablonTuru.Etiket ? "ETIKET" : "LISTE";
}
