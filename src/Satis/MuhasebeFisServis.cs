/*
 * Holds the voucher header and line data shapes, plus a service that loads one voucher for editing
 * and saves a new or edited one. Getir reads the firm-scoped, non-deleted header joined to its
 * header account, then the lines in ISLEMID order, and replaces database nulls with defaults.
 * Kaydet first validates the voucher. For a new voucher it inserts the header and takes its
 * identity. For an existing one it updates the header, deletes all of its lines and logs the edit.
 * Both paths then insert each line with its own statement, deriving the foreign-currency amounts
 * from the rate.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Muhasebe fişi satırı (MUH_HESAPISL alanları:
/// HESAPID, ACIKLAMA, DOVIZ, KUR, TUTAR, DTUTAR, BORC, ALACAK, DBORC, DALACAK).
/// Borç/Alacak TL.
/// </summary>
public sealed class MuhasebeFisSatir
{
    /// <summary>
    /// Filled by Getir but never read by Kaydet. Editing deletes and reinserts the lines, so line
    /// ids change on every save.
    /// </summary>
    public int Id;            // ISLEMID (düzelt için)
    public int HesapId;
    public string HesapKodu = "";
    public string HesapAdi = "";
    public string Aciklama = "";
    public string Doviz = "TL";
    /// <summary>
    /// Both save paths treat a rate of zero or less as 1.
    /// </summary>
    public decimal Kur = 1m;
    /// <summary>
    /// TL amounts; the foreign-currency amounts are derived from Kur at save time and are not kept
    /// on this object.
    /// </summary>
    public decimal Borc;
    public decimal Alacak;
}

/// <summary>Fiş başlığı (MUH_FIS).</summary>
public sealed class MuhasebeFisBaslik
{
    public int FisId;
    public int FisTurId;
    public string FisNo = "";
    public DateTime Tarih = DateTime.Today;
    /// <summary>
    /// Null or non-positive means no header account. Kaydet rejects that unless the voucher type is
    /// Serbest.
    /// </summary>
    public int? FisHesapId;        // Fiş Hesabı (FISHESAPID)
    /// <summary>
    /// Set from the MUH_HESAP join in Getir, with an empty string when there is no account; Kaydet
    /// does not write it.
    /// </summary>
    public string FisHesapKodu = ""; // kayıt yüklemede doldurulur
    public string FisHesapAdi = "";
    public string BelgeNo = "";
    public string Aciklama = "";
    public string Doviz = "TL";
    public decimal Kur = 1m;
    /// <summary>
    /// On insert, 0 falls back to the session user's branch. An update never changes SUBEID.
    /// </summary>
    public int SubeId;
    public DateTime Vade = DateTime.Today;
    public int FisDurumId;
    /// <summary>
    /// Zero means none and is stored as NULL.
    /// </summary>
    public int MasMerId, ProjeId, IslemGrubu1Id;
    /// <summary>
    /// Both Kaydet and MuhasebeFisAktarServis.Yaz throw when this list is empty.
    /// </summary>
    public List<MuhasebeFisSatir> Satirlar = new();
}

/// <summary>Muhasebe fişi kayıt/okuma — MUH_FIS + MUH_HESAPISL.</summary>
public static class MuhasebeFisServis
{
    /// <summary>
    /// Every header read and write in this class is filtered by this firm id.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    /// <summary>
    /// Stored as ADD_USERID on insert and EDIT_USERID on update.
    /// </summary>
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>Düzenleme — fiş başlığı + tüm satırları.</summary>
    public static MuhasebeFisBaslik? Getir(int fisId)
    {
        // The header account name prefers ACIKLAMA and falls back to UNVANI. When FISHESAPID is
        // null, the LEFT JOIN still returns the row, with an empty code and name.
        DataTable t = SpHelper.SorguTablo(
            @"SELECT F.FISID, ISNULL(F.FISTURID,0) FISTURID, ISNULL(F.FISNO,'') FISNO, F.TARIH,
                     F.FISHESAPID, LTRIM(RTRIM(ISNULL(MK.KODU,''))) KHKODU,
                     ISNULL(MK.ACIKLAMA, ISNULL(MK.UNVANI,'')) KHADI,
                     ISNULL(F.BELGENO,'') BELGENO, ISNULL(F.ACIKLAMA,'') ACIKLAMA,
                     LTRIM(RTRIM(ISNULL(F.DOVIZ,'TL'))) DOVIZ, ISNULL(F.KUR,1) KUR,
                     ISNULL(F.SUBEID,0) SUBEID, F.VADE, ISNULL(F.FISDURUMID,0) FISDURUMID,
                     ISNULL(F.MASMERID,0) MASMERID, ISNULL(F.PROJEID,0) PROJEID,
                     ISNULL(F.ISLEMGRUBU1,0) ISLEMGRUBU1
              FROM MUH_FIS F WITH (NOLOCK)
              LEFT JOIN MUH_HESAP MK WITH (NOLOCK) ON MK.HESAPID = F.FISHESAPID
              WHERE F.FISID=@ID AND F.FIRMAID=@F AND ISNULL(F.SIL,0)=0",
            ("@ID", fisId), ("@F", FirmaId));
        // A missing, other-firm or soft-deleted voucher all give null.
        if (t.Rows.Count == 0) return null;

        DataRow b = t.Rows[0];
        // A null VADE in the row becomes today's date.
        MuhasebeFisBaslik kart = new()
        {
            FisId = b.Tam("FISID"),
            FisTurId = b.Tam("FISTURID"),
            FisNo = b.Str("FISNO").Trim(),
            Tarih = Convert.ToDateTime(b["TARIH"]),
            FisHesapId = b["FISHESAPID"] != DBNull.Value ? b.Tam("FISHESAPID") : null,
            FisHesapKodu = b.Str("KHKODU"),
            FisHesapAdi = b.Str("KHADI").Trim(),
            BelgeNo = b.Str("BELGENO").Trim(),
            Aciklama = b.Str("ACIKLAMA").Trim(),
            Doviz = b.Str("DOVIZ"),
            Kur = b.Ondalik("KUR"),
            SubeId = b.Tam("SUBEID"),
            Vade = b["VADE"] != DBNull.Value ? Convert.ToDateTime(b["VADE"]) : DateTime.Today,
            FisDurumId = b.Tam("FISDURUMID"),
            MasMerId = b.Tam("MASMERID"),
            ProjeId = b.Tam("PROJEID"),
            IslemGrubu1Id = b.Tam("ISLEMGRUBU1")
        };

        // The lines query filters only by FISID; it is reached only after the header query has
        // confirmed firm and deletion status.
        foreach (DataRow s in SpHelper.SorguTablo(
            @"SELECT HI.ISLEMID, HI.HESAPID, LTRIM(RTRIM(ISNULL(MH.KODU,''))) HKODU,
                     ISNULL(MH.ACIKLAMA, ISNULL(MH.UNVANI,'')) HADI,
                     ISNULL(HI.ACIKLAMA,'') ACIKLAMA, ISNULL(HI.BORC,0) BORC, ISNULL(HI.ALACAK,0) ALACAK,
                     LTRIM(RTRIM(ISNULL(HI.DOVIZ,'TL'))) DOVIZ, ISNULL(HI.KUR,1) KUR
              FROM MUH_HESAPISL HI WITH (NOLOCK)
              LEFT JOIN MUH_HESAP MH WITH (NOLOCK) ON MH.HESAPID = HI.HESAPID
              WHERE HI.FISID=@ID
              ORDER BY HI.ISLEMID", ("@ID", fisId)).Rows)
        {
            // A stored rate of zero or less is loaded as 1, the same rule the save paths apply.
            kart.Satirlar.Add(new MuhasebeFisSatir
            {
                Id = s.Tam("ISLEMID"),
                HesapId = s.Tam("HESAPID"),
                HesapKodu = s.Str("HKODU"),
                HesapAdi = s.Str("HADI").Trim(),
                Aciklama = s.Str("ACIKLAMA").Trim(),
                Borc = s.Ondalik("BORC"),
                Alacak = s.Ondalik("ALACAK"),
                Doviz = s.Str("DOVIZ"),
                Kur = s.Ondalik("KUR") > 0 ? s.Ondalik("KUR") : 1m
            });
        }
        return kart;
    }

    /// <summary>
    /// Yeni kayıt / düzenleme. FISID=0 → YENİ (fiş no boşsa yeni numara alınır).
    /// FISID&gt;0 → DÜZELT: başlık UPDATE + satırlar silinip yeniden yazılır,
    /// EDIT_USERID/_DATE güncellenir ve değişiklikler loglanır.
    /// </summary>
    public static int Kaydet(MuhasebeFisBaslik b)
    {
        MuhasebeFisTuru tur = MuhasebeFisTuruKatalogu.Bul(b.FisTurId)
            ?? throw new Exception("Geçersiz fiş türü.");
        if (b.Satirlar.Count == 0) throw new Exception("En az bir satır girin.");

        // Serbest tip dışında FISHESAPID şart.
        if (!tur.Serbest && !(b.FisHesapId is > 0))
            throw new Exception("Fiş Hesabı seçin.");
        // Each line needs a positive account id; one line with HesapId 0 rejects the whole
        // voucher.
        foreach (MuhasebeFisSatir s in b.Satirlar)
        {
            if (s.HesapId <= 0) throw new Exception("Tüm satırlarda hesap seçili olmalı.");
        }
        CariServis.UcHesapZorunlu(b.Satirlar.Select(s => (int?)s.HesapId).Append(b.FisHesapId));
        decimal borc = b.Satirlar.Sum(s => s.Borc), alacak = b.Satirlar.Sum(s => s.Alacak);
        // Equal totals are required only for Serbest types. Other types may be saved unbalanced.
        if (tur.Serbest && borc != alacak)
            throw new Exception($"Borç ({borc:N2}) ve Alacak ({alacak:N2}) eşit olmalı — Fark: {borc - alacak:N2}");
        // The header total is the larger side. For example, debit 500 and credit 0 store TOPLAM
        // 500, and the same value goes into DTOPLAM.
        decimal toplam = Math.Max(borc, alacak);
        if (toplam <= 0) throw new Exception("Toplam tutar 0 olamaz.");

        int fisId = b.FisId;
        // A FisId of zero or less takes the insert path; anything else updates that FISID.
        if (fisId <= 0)
        {
            // A blank number is replaced with FisServis.YeniFisNo(); otherwise the trimmed value
            // is stored as given.
            string fisNo = b.FisNo.Trim().Length > 0 ? b.FisNo.Trim() : FisServis.YeniFisNo();
            // SCOPE_IDENTITY runs in the same batch as the INSERT, so it returns this header's
            // identity.
            fisId = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO MUH_FIS (FIRMAID, SUBEID, FISNO, FISTURID, FISTURU, TARIH, FISHESAPID,
                         BELGENO, ACIKLAMA, DOVIZ, KUR, TOPLAM, DTOPLAM, VADE, FISDURUMID,
                         MASMERID, PROJEID, ISLEMGRUBU1, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @SUBE, @FISNO, @TUR, @TURADI, @TARIH, @FH, @BELGE, @ACK, @DOVIZ, @KUR,
                          @TOPLAM, @TOPLAM, @VADE, @DURUM, @MM, @PJ, @IG, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@F", FirmaId), ("@SUBE", b.SubeId > 0 ? b.SubeId : Oturum.Kullanici.SubeId), ("@FISNO", fisNo),
                ("@TUR", b.FisTurId), ("@TURADI", tur.Adi), ("@TARIH", b.Tarih.Date),
                ("@FH", b.FisHesapId ?? (object)DBNull.Value),
                ("@BELGE", b.BelgeNo.Trim()), ("@ACK", b.Aciklama.Trim()),
                ("@DOVIZ", b.Doviz), ("@KUR", b.Kur <= 0 ? 1m : b.Kur),
                ("@TOPLAM", toplam), ("@VADE", b.Vade.Date), ("@DURUM", b.FisDurumId),
                ("@MM", b.MasMerId > 0 ? b.MasMerId : (object)DBNull.Value),
                ("@PJ", b.ProjeId > 0 ? b.ProjeId : (object)DBNull.Value),
                ("@IG", b.IslemGrubu1Id > 0 ? b.IslemGrubu1Id : (object)DBNull.Value),
                ("@U", UserId)));
            LogServis.Ekle("MUH_FIS", fisId, $"Muhasebe Fişi Oluşturuldu \\ {tur.Adi} \\ {b.Satirlar.Count} satır \\ {toplam:N2}");
        }
        else
        {
            // Tracking starts before the header UPDATE. DuzeltLogla(null) is called after the
            // update and the line delete, but before the new lines are inserted.
            LogIzleme duzelt = LogServis.Izle("MUH_FIS", "FISID", fisId);
            // FISTURID, FISNO and SUBEID are not in the SET list, so an edit keeps the original
            // type, number and branch.
            SpHelper.SorguCalistir(
                @"UPDATE MUH_FIS SET TARIH=@TARIH, FISHESAPID=@FH, BELGENO=@BELGE, ACIKLAMA=@ACK,
                         DOVIZ=@DOVIZ, KUR=@KUR, TOPLAM=@TOPLAM, DTOPLAM=@TOPLAM, VADE=@VADE,
                         FISDURUMID=@DURUM, MASMERID=@MM, PROJEID=@PJ, ISLEMGRUBU1=@IG,
                         EDIT_DATE=GETDATE(), EDIT_USERID=@U
                  WHERE FISID=@ID AND FIRMAID=@F",
                ("@TARIH", b.Tarih.Date), ("@FH", b.FisHesapId ?? (object)DBNull.Value),
                ("@BELGE", b.BelgeNo.Trim()), ("@ACK", b.Aciklama.Trim()),
                ("@DOVIZ", b.Doviz), ("@KUR", b.Kur <= 0 ? 1m : b.Kur),
                ("@TOPLAM", toplam), ("@VADE", b.Vade.Date), ("@DURUM", b.FisDurumId),
                ("@MM", b.MasMerId > 0 ? b.MasMerId : (object)DBNull.Value),
                ("@PJ", b.ProjeId > 0 ? b.ProjeId : (object)DBNull.Value),
                ("@IG", b.IslemGrubu1Id > 0 ? b.IslemGrubu1Id : (object)DBNull.Value),
                ("@U", UserId),
                ("@ID", fisId), ("@F", FirmaId));
            // Every existing line is removed; the loop below writes the current list back with new
            // ISLEMIDs.
            SpHelper.SorguCalistir("DELETE FROM MUH_HESAPISL WHERE FISID=@ID", ("@ID", fisId));
            LogServis.Yaz("MUH_FIS", "DUZELT", $"Muhasebe Fişi Düzeltildi \\ {tur.Adi} \\ {b.Satirlar.Count} satır \\ {toplam:N2}", fisId);
            duzelt.DuzeltLogla(null);
        }

        // Runs for both the insert and the update path, one INSERT per line.
        foreach (MuhasebeFisSatir s in b.Satirlar)
        {
            // Same derivation as the import service. For example, Alacak 250 in EUR at rate 35
            // gives DALACAK 7.1429, with TUTAR 250 and DTUTAR 7.1429.
            decimal kur = s.Kur <= 0 ? 1m : s.Kur;
            string dov = string.IsNullOrWhiteSpace(s.Doviz) ? "TL" : s.Doviz;
            decimal dBorc = dov == "TL" ? s.Borc : Math.Round(s.Borc / kur, 4);
            decimal dAlacak = dov == "TL" ? s.Alacak : Math.Round(s.Alacak / kur, 4);
            SpHelper.SorguCalistir(
                @"INSERT INTO MUH_HESAPISL (FISID, HESAPID, ACIKLAMA, DOVIZ, KUR, TUTAR, DTUTAR,
                         BORC, ALACAK, DBORC, DALACAK)
                  VALUES (@FISID, @HESAP, @ACK, @DOVIZ, @KUR, @TUTAR, @DTUTAR, @BORC, @ALACAK, @DBORC, @DALACAK)",
                ("@FISID", fisId), ("@HESAP", s.HesapId), ("@ACK", s.Aciklama.Trim()),
                ("@DOVIZ", dov), ("@KUR", kur), ("@TUTAR", s.Borc + s.Alacak), ("@DTUTAR", dBorc + dAlacak),
                ("@BORC", s.Borc), ("@ALACAK", s.Alacak), ("@DBORC", dBorc), ("@DALACAK", dAlacak));
        }

        // For an edit this is the FisId passed in; for a new voucher it is the new identity.
        return fisId;
    }
}
