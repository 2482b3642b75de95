/*
 * Writes an already balanced accounting voucher and its lines to MUH_FIS and MUH_HESAPISL, after
 * checking the voucher type, that lines exist, the accounts, and that debit and credit totals are
 * exactly equal. The lines are packed into one compact XML string. A single SQL batch under
 * XACT_ABORT inserts the header in TL at rate 1, takes its identity, reads the lines back out of
 * the XML with nodes('/r/s') and commits. AktarilmisIdler returns the source Ids that already have
 * a non-deleted voucher under the default source tag.
 */
using System.Globalization;
using System.Xml.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Onaylanmış muhasebe fişlerini MUH_FIS + MUH_HESAPISL’e tek işlemde yazan servis.
/// ENTKAYNAKID yalnız kaynak kaydı verilen aktarımlarda dolar; elle fişlerde NULL kalır.
/// </summary>
public static class MuhasebeFisAktarServis
{
    /// <summary>Varsayılan ENTKAYNAK değeri (sihirbaz aktarımı).</summary>
    public const string EntKaynak = "EXCELMUHFIS";

    /// <summary>
    /// Read from the session on every use; every query and insert in this class is scoped to this
    /// firm.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>
    /// Bu kaynaktan aktarılmış, silinmemiş fişlerin ENTKAYNAKID değerleri (DISTINCT).
    /// </summary>
    public static HashSet<int> AktarilmisIdler()
    {
        // Only vouchers tagged with the default EntKaynak are counted, so vouchers written by Yaz
        // with a custom entKaynak are not returned.
        HashSet<int> id = new();
        foreach (System.Data.DataRow row in SpHelper.SorguTablo(
            @"SELECT DISTINCT ENTKAYNAKID FROM MUH_FIS WITH (NOLOCK)
              WHERE FIRMAID=@F AND ENTKAYNAK=@K AND ENTKAYNAKID IS NOT NULL AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@K", EntKaynak)).Rows)
            id.Add(row.Tam("ENTKAYNAKID"));
        return id;
    }

    /// <summary>
    /// Onaylanmış fiş → MUH_FIS + MUH_HESAPISL (atomik, XML satır besleme).
    /// Başlık TL/1 olarak yazılır; satırlar kendi döviz ve kurlarını taşır.
    /// SUM(BORC)=SUM(ALACAK) zorunludur; yuvarlama toleransı yoktur, tam eşitlik şarttır.
    /// </summary>
    /// <param name="kaynakId">
    /// Aktarımın kaynak kaydı Id’si (ENTKAYNAKID); elle kayıtlarda null → ENTKAYNAKID NULL.
    /// </param>
    public static int Yaz(MuhasebeFisBaslik b, int? kaynakId, string? entKaynak = null)
    {
        // tur.Adi is later stored as FISTURU and used in the log text.
        MuhasebeFisTuru tur = MuhasebeFisTuruKatalogu.Bul(b.FisTurId)
            ?? throw new Exception("Geçersiz fiş türü.");
        if (b.Satirlar.Count == 0) throw new Exception("Fişte satır yok.");
        // The header account, which may be null, is checked together with every line account
        // before anything is written.
        CariServis.UcHesapZorunlu(b.Satirlar.Select(s => (int?)s.HesapId).Append(b.FisHesapId));
        decimal bTop = b.Satirlar.Sum(s => s.Borc), aTop = b.Satirlar.Sum(s => s.Alacak);
        // Yuvarlama toleransı yok: borç ve alacak toplamı tam eşit değilse fiş yazılmaz.
        if (bTop != aTop)
            throw new Exception($"Borç ({bTop:N2}) ve Alacak ({aTop:N2}) eşit değil.");
        // The totals are already known to be equal, so checking only the debit side rejects
        // vouchers whose total is zero or negative.
        if (bTop <= 0) throw new Exception("Toplam tutar 0.");

        CultureInfo inv = CultureInfo.InvariantCulture;
        // Each line becomes one s element under root r. The attribute names must match the
        // x.value('@h'), '@a' and other paths in the SQL batch, or those columns come back NULL.
        XElement sablon = new("r", b.Satirlar.Select(s =>
        {
            // A rate of zero or less counts as 1, and a blank currency counts as TL. For TL lines
            // the foreign amounts equal the TL amounts. Otherwise they are divided by the rate and
            // rounded to 4 places, e.g. Borc 1000, Kur 32.5, USD gives db 30.7692.
            decimal kur = s.Kur <= 0 ? 1m : s.Kur;
            string dovT = string.IsNullOrWhiteSpace(s.Doviz) ? "TL" : s.Doviz;
            decimal dBorc = dovT == "TL" ? s.Borc : Math.Round(s.Borc / kur, 4);
            decimal dAlacak = dovT == "TL" ? s.Alacak : Math.Round(s.Alacak / kur, 4);
            return new XElement("s",
                new XAttribute("h", s.HesapId),
                new XAttribute("a", Kes(s.Aciklama, 200)),
                new XAttribute("d", dovT),
                new XAttribute("k", kur.ToString(inv)),
                new XAttribute("b", s.Borc.ToString(inv)),
                new XAttribute("l", s.Alacak.ToString(inv)),
                new XAttribute("db", dBorc.ToString(inv)),
                new XAttribute("dl", dAlacak.ToString(inv)));
        }));

        // Fiş No 20 karakterle sınırlı
        string fisNo = b.FisNo.Trim().Length > 0 ? b.FisNo.Trim() : FisServis.YeniFisNo();
        // FISHESAPID aktarımda yazılmaz (NULL).
        int id = Convert.ToInt32(SpHelper.Skaler(
            @"SET XACT_ABORT ON;
              BEGIN TRAN;
              INSERT INTO MUH_FIS (FIRMAID, SUBEID, FISNO, FISTURID, FISTURU, TARIH, FISHESAPID,
                     BELGENO, ACIKLAMA, DOVIZ, KUR, TOPLAM, DTOPLAM, VADE, FISDURUMID,
                     ENTKAYNAK, ENTKAYNAKID, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @SUBE, @FISNO, @TUR, @TURADI, @TARIH, NULL, @BELGE, @ACK, 'TL', 1,
                      @TOPLAM, @TOPLAM, @TARIH, 0, @EK, @EKID, 0, GETDATE(), @U);
              DECLARE @ID INT = CAST(SCOPE_IDENTITY() AS INT);
              DECLARE @X XML = @SATIRLAR;
              INSERT INTO MUH_HESAPISL (FISID, HESAPID, ACIKLAMA, DOVIZ, KUR, TUTAR, DTUTAR,
                     BORC, ALACAK, DBORC, DALACAK)
              SELECT @ID, x.value('@h','int'), x.value('@a','nvarchar(200)'), x.value('@d','nvarchar(10)'),
                     x.value('@k','decimal(18,6)'),
                     x.value('@b','decimal(18,4)') + x.value('@l','decimal(18,4)'),
                     x.value('@db','decimal(18,4)') + x.value('@dl','decimal(18,4)'),
                     x.value('@b','decimal(18,4)'), x.value('@l','decimal(18,4)'),
                     x.value('@db','decimal(18,4)'), x.value('@dl','decimal(18,4)')
              FROM @X.nodes('/r/s') T(x);
              COMMIT;
              SELECT @ID;",
            ("@F", FirmaId), ("@SUBE", Oturum.Kullanici.SubeId), ("@FISNO", Kes(fisNo, 20)),
            ("@TUR", b.FisTurId), ("@TURADI", tur.Adi), ("@TARIH", b.Tarih.Date),
            ("@BELGE", Kes(b.BelgeNo, 50)), ("@ACK", Kes(b.Aciklama, 200)),
            ("@TOPLAM", bTop), ("@EK", string.IsNullOrWhiteSpace(entKaynak) ? EntKaynak : entKaynak),
            ("@EKID", (object?)kaynakId ?? DBNull.Value),
            ("@U", Oturum.Kullanici.NovaUserId),
            ("@SATIRLAR", sablon.ToString(SaveOptions.DisableFormatting))));
        // Logging runs after the batch has committed, so a failure here does not roll back the
        // voucher. The message uses the default text when entKaynak is blank and names the source
        // tag otherwise.
        LogServis.Ekle("MUH_FIS", id, (string.IsNullOrWhiteSpace(entKaynak)
                ? "Muhasebe Fişi Excel'den Aktarıldı"
                : "Muhasebe Fişi Oluşturuldu (" + entKaynak + ")")
            + $" \\ {tur.Adi} \\ {b.Satirlar.Count} satır \\ {bTop:N2}"
            + (kaynakId.HasValue ? $" \\ Kaynak Fiş Id {kaynakId}" : ""));
        // The new FISID returned by SELECT @ID at the end of the batch.
        return id;
    }

    /// <summary>
    /// Turns null into "", replaces each character below 32 with a space, trims, then truncates to
    /// n. For example, "A\tB " becomes "A B".
    /// </summary>
    private static string Kes(string? s, int n)
    {
        s = new string((s ?? "").Select(ch => ch < 32 ? ' ' : ch).ToArray()).Trim();
        return s.Length <= n ? s : s[..n];
    }
}
