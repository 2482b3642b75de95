/*
 * Keeps files attached to a record of any table: the file is stored on Google Drive, and a
 * BELGELER row keyed by table name and record id holds its name, extension, description, Drive id
 * and size. EkleAsync checks the connection, the extension and that the file exists, uploads into
 * a folder named by firm code and table, inserts the row and writes a log entry. Liste and
 * IndirVeAcAsync read rows filtered by the session firm, and the download re-reads the Drive id
 * from the row. Sil only marks the row, so the Drive copy stays. Every member that reads the
 * session user needs a signed-in user.
 */
using System.Data;
using System.Diagnostics;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using GoogleDrive;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Kayıtlara eklenen belgeler (BELGELER): dosyanın kendisi Google Drive'da, satırda yalnız adı, türü,
/// açıklaması ve Drive kimliği tutulur. Silme satırı gizler; Drive'daki dosya kalır.
/// </summary>
public static class BelgeServis
{
    /// <summary>Buluta gidebilecek dosya türleri (çalıştırılabilir dosyalar yok).</summary>
    private static readonly string[] Uzantilar =
        { ".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".xls", ".xlsx", ".csv", ".doc", ".docx", ".txt", ".rtf", ".odt", ".ods" };

    /// <summary>
    /// Every query here is limited to this firm. With no signed-in user the null-forgiving
    /// dereference throws NullReferenceException.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici!.FirmaId;

    /// <summary>
    /// Only EkleAsync and IndirVeAcAsync check this, because they talk to Drive. Liste and Sil
    /// touch only the database.
    /// </summary>
    public static bool DriveBagliMi => DriveIstemci.Bagli;

    /// <summary>
    /// File dialog filter in label|pattern pairs. The first entry joins every allowed extension, as
    /// "*.pdf;*.png;…;*.ods". The PDF and image entries are subsets of it.
    /// </summary>
    public static string FiltreMetni() =>
        "Belgeler (PDF, resim, Excel, Word)|" + string.Join(";", Uzantilar.Select(u => "*" + u))
        + "|PDF (*.pdf)|*.pdf|Resim|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

    /// <summary>
    /// The extension is lowercased before the lookup, so "Fatura.PDF" passes. A null path is
    /// treated as "", and a name without an extension has the extension "", which is not in the
    /// list, so both fail.
    /// </summary>
    public static bool UzantiIzinli(string yol) =>
        Uzantilar.Contains(Path.GetExtension(yol ?? "").ToLowerInvariant());

    /// <summary>Kaydın silinmemiş belgeleri, eklenme sırasıyla.</summary>
    public static List<BelgeKayit> Liste(string tablo, int id) =>
        SpHelper.SorguTablo(@"SELECT BELGELERID, BELGEGUID, ISNULL(BELGEADI,'') BELGEADI, ISNULL(BELGETURU,'') BELGETURU,
                     ISNULL(BELGEACIKLAMA,'') BELGEACIKLAMA, EKLEMEZAMANI
              FROM BELGELER WITH (NOLOCK)
              WHERE FIRMAID=@F AND TABLO=@T AND TABLOID=@ID AND ISNULL(SIL,0)=0
              ORDER BY EKLEMEZAMANI, BELGELERID",
                ("@F", FirmaId), ("@T", tablo), ("@ID", id))
            .Rows.Cast<DataRow>().Select(r => new BelgeKayit
            {
                BelgelerId = DrUzanti.Tam(r, "BELGELERID"),
                BelgeGuid = r["BELGEGUID"] is Guid g ? g : Guid.Empty,
                BelgeAdi = DrUzanti.Str(r, "BELGEADI"), BelgeTuru = DrUzanti.Str(r, "BELGETURU"),
                BelgeAciklama = DrUzanti.Str(r, "BELGEACIKLAMA"),
                EklemeZamani = r["EKLEMEZAMANI"] is DateTime t ? t : DateTime.MinValue,
            }).ToList();

    /// <summary>Dosyayı Drive'a yükler ve kayda bağlar; Drive bağlı değilse ya da tür izinli değilse hata verir.</summary>
    public static async Task EkleAsync(string tablo, int id, string yol, string aciklama)
    {
        // The checks run before any upload, so a rejected file never reaches Drive.
        if (!DriveBagliMi) throw new InvalidOperationException("Google Drive bağlı değil (Servis → Google Drive Bağlantısı).");
        if (!UzantiIzinli(yol)) throw new InvalidOperationException("Bu dosya türü desteklenmiyor: " + Path.GetFileName(yol));
        if (!File.Exists(yol)) throw new FileNotFoundException("Dosya bulunamadı.", yol);
        var k = Oturum.Kullanici!;
        Guid guid = Guid.NewGuid();
        // The upload comes first because the insert stores the Drive id and size that it returns.
        var dosya = await DriveIstemci.YukleAsync(yol, "CyvoDor/Belgeler/" + k.FirmaKodu + "/" + tablo);
        // SCOPE_IDENTITY in the same batch returns the new BELGELERID. A null result becomes 0.
        // The type column holds the extension without its dot, lowercased, so "Fatura.PDF" is
        // stored as "pdf".
        int yeniId = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO BELGELER (FIRMAID, SUBEID, TABLO, TABLOID, BELGEGUID, BELGEADI, BELGETURU,
                    BELGEACIKLAMA, DRIVEID, BOYUT, EKLEMEZAMANI, ADD_USERID, SIL)
              VALUES (@F, @S, @T, @ID, @G, @AD, @TUR, @ACK, @DRIVE, @BOYUT, GETDATE(), @U, 0);
              SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", k.FirmaId), ("@S", k.SubeId), ("@T", tablo), ("@ID", id), ("@G", guid),
            ("@AD", Path.GetFileName(yol)), ("@TUR", Path.GetExtension(yol).TrimStart('.').ToLowerInvariant()),
            ("@ACK", aciklama ?? ""), ("@DRIVE", dosya.Id), ("@BOYUT", dosya.Boyut), ("@U", k.NovaUserId)) ?? 0);
        LogServis.Ekle("BELGELER", yeniId, $"Belge eklendi \\ {tablo} #{id} \\ {Path.GetFileName(yol)}");
    }

    /// <summary>Belgeyi Drive'dan geçici klasöre indirir ve sistemin varsayılan programıyla açar.</summary>
    public static async Task IndirVeAcAsync(BelgeKayit b)
    {
        if (!DriveBagliMi) throw new InvalidOperationException("Google Drive bağlı değil (Servis → Google Drive Bağlantısı).");
        // The Drive id is read from the row, filtered by firm as well as id, so a document of
        // another firm yields "" and the next line throws.
        string driveId = Convert.ToString(SpHelper.Skaler("SELECT DRIVEID FROM BELGELER WITH (NOLOCK) WHERE BELGELERID=@ID AND FIRMAID=@F",
            ("@ID", b.BelgelerId), ("@F", FirmaId))) ?? "";
        if (driveId.Length == 0) throw new InvalidOperationException("Belgenin Drive kaydı yok.");
        // Each document gets its own temp subfolder named by its id, so two documents with the
        // same name do not overwrite each other. GetFileName keeps only the last segment of the
        // stored name.
        string hedef = Path.Combine(Path.GetTempPath(), "CyvoDor_Belge", b.BelgelerId.ToString(), Path.GetFileName(b.BelgeAdi));
        await DriveIstemci.IndirAsync(driveId, hedef);
        // UseShellExecute opens the file with the program associated with its type. If that fails,
        // the error that is thrown still carries the downloaded path.
        try { Process.Start(new ProcessStartInfo(hedef) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException($"Belge indirildi ({hedef}) ama açılamadı: {ex.Message}", ex);
        }
    }

    /// <summary>Belge satırını gizler (SIL=-2); Drive'daki dosyaya dokunulmaz.</summary>
    public static void Sil(int belgelerId)
    {
        var k = Oturum.Kullanici!;
        // SIL=-2 drops the row from Liste, whose filter is ISNULL(SIL,0)=0. The firm filter means
        // an id of another firm updates nothing.
        SpHelper.SorguCalistir("UPDATE BELGELER SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE BELGELERID=@ID AND FIRMAID=@F",
            ("@U", k.NovaUserId), ("@ID", belgelerId), ("@F", k.FirmaId));
        // The log entry is written whether or not the update matched a row.
        LogServis.Sil("BELGELER", belgelerId, "Belge silindi");
    }
}
