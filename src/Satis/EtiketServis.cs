/*
 * Manages a barcode label print queue kept in BARKODADET, where each row stands for one label copy
 * and every query is scoped to the session user's firm. Items enter through the MOBIL_BARKODEKLE
 * procedure. Counts change by copying or deleting single rows. KuyrukListele groups the rows into
 * one line per product with the row count as the quantity. Kaynak wraps that table as a report
 * data source whose field names match the query's column aliases. Each method reads
 * Oturum.Kullanici when called, so a logged-in user is required.
 */
using System;
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Satis
{
 public static class EtiketServis
 {
  /// <summary>
  /// Report source key that Kaynak assigns to Anahtar.
  /// </summary>
  public const string KaynakAnahtar="BARKOD_ETIKET";
  public static DataTable KuyrukListele()
  {
   var k=Oturum.Kullanici;
   // COUNT(*) turns duplicate queue rows into MIKTAR. The queue's own barcode and price win, and
   // the stock record's barcode and SFIYAT1 are used when those are empty or zero. Blank
   // currencies show as 'TL'. Grouping uses untrimmed raw columns, so rows differing only in
   // spacing stay separate. Ordering by MIN(BARKODADETID) lists products in the order they were
   // first queued.
   return SpHelper.SorguTablo(@"SELECT B.STOKID,
                     LTRIM(RTRIM(CASE WHEN ISNULL(B.BARKOD,'')='' THEN ISNULL(S.BARKOD,'') ELSE B.BARKOD END)) AS BARKOD,
                     ISNULL(S.ADI,'')  AS STOKADI,
                     LTRIM(RTRIM(ISNULL(S.KODU,''))) AS KODU,
                     ISNULL(B.SACIKLAMA,'') AS ACIKLAMA,
                     COUNT(*) AS MIKTAR,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(B.BIRIM,''))),''), ISNULL(S.BIRIM,'')) AS BIRIM,
                     CASE WHEN ISNULL(B.FIYATI,0) <> 0 THEN B.FIYATI ELSE ISNULL(S.SFIYAT1,0) END AS FIYAT1,
                     ISNULL(S.SFIYAT2,0) AS FIYAT2,
                     ISNULL(S.SFIYAT3,0) AS FIYAT3,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(S.SDOVIZ1,''))),''),'TL') AS SDOVIZ1,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(S.SDOVIZ2,''))),''),'TL') AS SDOVIZ2,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(S.SDOVIZ3,''))),''),'TL') AS SDOVIZ3,
                     ISNULL(R.RENKADI,'') AS RENK,
                     ISNULL(BD.BEDEN,'')  AS BEDEN
              FROM BARKODADET B WITH (NOLOCK)
              LEFT JOIN STOK S      WITH (NOLOCK) ON B.STOKID   = S.STOKID AND S.FIRMAID = @F
              LEFT JOIN RENKLER R   WITH (NOLOCK) ON B.BRENKID  = R.RENKLERID
              LEFT JOIN BEDENLER BD WITH (NOLOCK) ON B.BBEDENID = BD.BEDENLERID
              WHERE B.FIRMAID = @F
              GROUP BY B.STOKID, B.BARKOD, B.SACIKLAMA, B.BIRIM, B.FIYATI,
                       S.ADI, S.KODU, S.BARKOD, S.BIRIM, S.SFIYAT1, S.SFIYAT2, S.SFIYAT3,
                       S.SDOVIZ1, S.SDOVIZ2, S.SDOVIZ3,
                       R.RENKADI, BD.BEDEN
              ORDER BY MIN(B.BARKODADETID)", ("@F", k.FirmaId));
  }
  /// <summary>Kuyruğa MOBIL_BARKODEKLE ile etiket ekler.</summary>
  public static void KuyrugaEkle(int stokId, int miktar, string barkod, string aciklama, int? renkId = null, int? bedenId = null)
  {
   var k = Oturum.Kullanici;
   // Quantity is clamped to at least 1, so 0 or -3 sends 1. A non-positive DepoId is sent as -1.
   // Null colour or size becomes DBNull. The description is cut to 50 characters, so a
   // 60-character text keeps its first 50.
   SpHelper.SpCalistir("MOBIL_BARKODEKLE", ("@MIKTAR", Math.Max(1, miktar)), ("@STOKID", stokId),
    ("@RENKID", renkId as object ?? DBNull.Value), ("@BEDENID", bedenId as object ?? DBNull.Value),
    ("@SUBEID", k.SubeId), ("@DEPOID", k.DepoId > 0 ? k.DepoId : -1), ("@FIRMAID", k.FirmaId),
    ("@BARKOD", (barkod ?? "").Trim()), ("@ACIKLAMA", (aciklama ?? "").Length <= 50 ? (aciklama ?? "") : aciklama[..50]));
  }

  /// <summary>Belirtilen stok ve barkod için kuyruktaki bir satırı kopyalayarak adedi 1 artırır.</summary>
  public static void AdetArtir(int stokId, string barkod)
  {
   var k = Oturum.Kullanici;
   // Copies one existing matching row, so the grouped MIKTAR rises by one. If no row matches,
   // nothing is inserted. Rows with an empty barcode also match any requested barcode.
   SpHelper.SorguCalistir(@"INSERT INTO BARKODADET (FIRMAID, SUBEID, DEPOID, STOKID, BRENKID, BBEDENID, BARKOD, FIYATI, BIRIM, SACIKLAMA)
              SELECT TOP 1 FIRMAID, SUBEID, DEPOID, STOKID, BRENKID, BBEDENID, BARKOD, FIYATI, BIRIM, SACIKLAMA
              FROM BARKODADET WITH (NOLOCK)
              WHERE FIRMAID=@F AND STOKID=@S
                AND (LTRIM(RTRIM(ISNULL(BARKOD,'')))=@B OR ISNULL(BARKOD,'')='')", ("@F", k.FirmaId), ("@S", stokId), ("@B", (barkod ?? "").Trim()));
  }

  /// <summary>Belirtilen stok ve barkod için kuyruktan bir satır siler (adedi 1 azaltır).</summary>
  public static void AdetAzalt(int stokId, string barkod)
  {
   var k = Oturum.Kullanici;
   // Removes a single matching row, so MIKTAR drops by one. When the count reaches zero, the
   // product disappears from KuyrukListele.
   SpHelper.SorguCalistir(@"DELETE TOP (1) FROM BARKODADET
              WHERE FIRMAID=@F AND STOKID=@S
                AND (LTRIM(RTRIM(ISNULL(BARKOD,'')))=@B OR ISNULL(BARKOD,'')='')", ("@F", k.FirmaId), ("@S", stokId), ("@B", (barkod ?? "").Trim()));
  }
  public static void SatirSil(int stokId, string barkod)
  {
   var k = Oturum.Kullanici;
   // Deletes every row for the stock whose trimmed barcode matches or is empty. This removes the
   // whole grouped line, including any empty-barcode rows for that stock.
   SpHelper.SorguCalistir(@"DELETE FROM BARKODADET
              WHERE FIRMAID=@F AND STOKID=@S
                AND (LTRIM(RTRIM(ISNULL(BARKOD,'')))=@B OR ISNULL(BARKOD,'')='')", ("@F", k.FirmaId), ("@S", stokId), ("@B", (barkod ?? "").Trim()));
  }
  /// <summary>
  /// Empties the queue for the entire firm, regardless of branch or depot.
  /// </summary>
  public static void Temizle() => SpHelper.SorguCalistir("DELETE FROM BARKODADET WHERE FIRMAID=@F", ("@F", Oturum.Kullanici.FirmaId));
  /// <summary>
  /// Each RaporAlan.Ad must equal a column alias from KuyrukListele. MIKTAR and the prices are
  /// flagged numeric with their display formats.
  /// </summary>
  public static RaporVeriKaynak Kaynak(DataTable tablo) => new RaporVeriKaynak
  {
   Anahtar = KaynakAnahtar, Baslik = "Barkod Etiketi", Tablo = tablo,
   Alanlar =
   {
    new RaporAlan { Ad="STOKADI", Baslik="Stok Adı", Agirlik=30 },
    new RaporAlan { Ad="BARKOD", Baslik="Barkod", Agirlik=16 },
    new RaporAlan { Ad="KODU", Baslik="Stok Kodu", Agirlik=12 },
    new RaporAlan { Ad="ACIKLAMA", Baslik="Açıklama", Agirlik=14 },
    new RaporAlan { Ad="MIKTAR", Baslik="Adet", Agirlik=7, Sayisal=true, Fmt="0" },
    new RaporAlan { Ad="BIRIM", Baslik="Birim", Agirlik=7 },
    new RaporAlan { Ad="FIYAT1", Baslik="Fiyat 1", Agirlik=10, Sayisal=true, Fmt="N2" },
    new RaporAlan { Ad="SDOVIZ1", Baslik="Fiyat 1 Döviz", Agirlik=6 },
    new RaporAlan { Ad="FIYAT2", Baslik="Fiyat 2", Agirlik=10, Sayisal=true, Fmt="N2" },
    new RaporAlan { Ad="SDOVIZ2", Baslik="Fiyat 2 Döviz", Agirlik=6 },
    new RaporAlan { Ad="FIYAT3", Baslik="Fiyat 3", Agirlik=10, Sayisal=true, Fmt="N2" },
    new RaporAlan { Ad="SDOVIZ3", Baslik="Fiyat 3 Döviz", Agirlik=6 },
    new RaporAlan { Ad="RENK", Baslik="Renk", Agirlik=8 },
    new RaporAlan { Ad="BEDEN", Baslik="Beden", Agirlik=8 }
   }
  };
 }
}
