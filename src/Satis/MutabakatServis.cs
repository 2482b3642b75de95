/*
 * Manages current-account reconciliation letters across two databases. The session database holds
 * the MUTABAKAT header and its MUTABAKAT_DETAY rows. The central database holds one
 * MUTABAKAT_CEVAP row per letter, keyed by the GUID token that the customer answers through the
 * web link. Hesapla builds candidate rows from trial balance data, Kaydet stores them with fresh
 * tokens, and MerkezHazirla publishes each row centrally so the link from CevapLinki can be
 * answered. Sending outcomes, deletes, restores and manual answers update the local row first,
 * then try the central row and ignore any failure there, while CevaplariGuncelle pulls web answers
 * back by token.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Cari mutabakat mektubu. Mektuplar merkez veritabanına BASILIR; müşteri oradaki web
/// sayfasından cevaplar, aktarım butonu cevapları bu dosyaya geri çeker.</summary>
public static class MutabakatServis
{
    /// <summary>Web mutabakat sitesi varsayılan adresi.
    /// ParamServis MutabakatWebAdres parametresi ile değiştirilir.</summary>
    public const string VarsayilanWebAdres = "https://app.cari-portal.example";

    /// <summary>Müşterinin tıkladığı link. secim verilirse (0/1/2) e-postadaki düğmeden gelen
    /// tek tıklık cevap.</summary>
    public static string CevapLinki(Guid token, int? secim = null)
    {
        // The base address comes from the MutabakatWebAdres parameter, trimmed and stripped of
        // trailing slashes so that it joins the path below with exactly one slash.
        var taban = ParamServis.Metin("MutabakatWebAdres", VarsayilanWebAdres).Trim().TrimEnd('/');
        // A parameter that is blank, or made only of slashes, falls back to the default constant.
        if (taban.Length == 0) taban = VarsayilanWebAdres;
        // The D format writes the GUID as hyphenated hex digits without braces. The query string
        // is appended only when a choice is given, so secim 2 adds "?cevap=2" and null adds
        // nothing.
        return $"{taban}/mutabakat/{token:D}" + (secim == null ? "" : $"?cevap={secim}");
    }

    /// <summary>
    /// Connection string of the central database holding MUTABAKAT_CEVAP; every access calls
    /// DbBaglanti again rather than caching it.
    /// </summary>
    private static string Merkez => DbBaglanti.MerkezDizesi();

    // ================================================= oku

    public static List<MutabakatBaslik> Listele(KayitDurum durum)
    {
        var k = Oturum.Kullanici;
        // SIL 0 marks live headers and -1 passive ones. Any other durum lists rows whose SIL is
        // neither, which includes the -2 written by Sil.
        var sil = durum switch
        {
            KayitDurum.Aktif => "ISNULL(M.SIL,0)=0",
            KayitDurum.Pasif => "ISNULL(M.SIL,0)=-1",
            _ => "ISNULL(M.SIL,0) NOT IN (0,-1)"
        };
        // The LEFT JOIN keeps headers that have no live detail rows, and COUNT over D.DETAYID
        // gives them 0. Each SUM counts one state: GONDERIMDURUM 1 is sent and 2 is error,
        // CEVAPDURUM 1 is agreed and 2 is not agreed. Only one of the three fixed SIL conditions
        // is interpolated into the text.
        var dt = SpHelper.SorguTablo(
            $@"SELECT M.MUTABAKATID, M.TARIH1, M.TARIH2, ISNULL(M.HESAPTIPI,'') HESAPTIPI, ISNULL(M.FILTRE,'') FILTRE,
                      ISNULL(M.ACIKLAMA,'') ACIKLAMA, M.ADD_DATE,
                      ISNULL((SELECT TOP 1 U.ADSOYAD FROM NOVAUSER U WITH (NOLOCK) WHERE U.NOVAUSERID=M.ADD_USERID),'') KULLANICI,
                      COUNT(D.DETAYID) TOPLAM,
                      SUM(CASE WHEN D.GONDERIMDURUM=1 THEN 1 ELSE 0 END) GONDERILEN,
                      SUM(CASE WHEN D.GONDERIMDURUM=2 THEN 1 ELSE 0 END) HATA,
                      SUM(CASE WHEN D.CEVAPDURUM=1 THEN 1 ELSE 0 END) MUTABIK,
                      SUM(CASE WHEN D.CEVAPDURUM=2 THEN 1 ELSE 0 END) DEGIL
               FROM MUTABAKAT M WITH (NOLOCK)
               LEFT JOIN MUTABAKAT_DETAY D WITH (NOLOCK) ON D.MUTABAKATID=M.MUTABAKATID AND ISNULL(D.SIL,0)=0
               WHERE M.FIRMAID=@F AND {sil}
               GROUP BY M.MUTABAKATID, M.TARIH1, M.TARIH2, M.HESAPTIPI, M.FILTRE, M.ACIKLAMA, M.ADD_DATE, M.ADD_USERID
               ORDER BY M.MUTABAKATID DESC",
            ("@F", k.FirmaId));
        // TARIH1 and TARIH2 are converted without a DBNull check, so each header must carry both
        // dates; ADD_DATE may be null and maps to null.
        return dt.Rows.Cast<DataRow>().Select(r => new MutabakatBaslik
        {
            Id = r.Tam("MUTABAKATID"),
            Tarih1 = Convert.ToDateTime(r["TARIH1"]),
            Tarih2 = Convert.ToDateTime(r["TARIH2"]),
            HesapTipi = r.Str("HESAPTIPI"),
            Filtre = r.Str("FILTRE"),
            Aciklama = r.Str("ACIKLAMA"),
            Olusturma = r["ADD_DATE"] == DBNull.Value ? null : Convert.ToDateTime(r["ADD_DATE"]),
            Kullanici = r.Str("KULLANICI"),
            Toplam = r.Tam("TOPLAM"),
            Gonderilen = r.Tam("GONDERILEN"),
            Hata = r.Tam("HATA"),
            Mutabik = r.Tam("MUTABIK"),
            MutabikDegil = r.Tam("DEGIL")
        }).ToList();
    }

    /// <summary>
    /// Live details of one header, also filtered by the session firm so that an id belonging to
    /// another firm returns an empty list; rows are sorted by account code.
    /// </summary>
    public static List<MutabakatDetay> Detaylar(int mutabakatId)
        => SpHelper.SorguTablo(
            @"SELECT * FROM MUTABAKAT_DETAY WITH (NOLOCK)
              WHERE MUTABAKATID=@M AND FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY KODU",
            ("@M", mutabakatId), ("@F", Oturum.Kullanici.FirmaId))
            .Rows.Cast<DataRow>().Select(DetayOku).ToList();

    /// <summary>
    /// Text fields are trimmed. A TOKEN that is not a Guid becomes Guid.Empty, and the nullable
    /// answer fields stay null on DBNull instead of becoming zero.
    /// </summary>
    private static MutabakatDetay DetayOku(DataRow r) => new()
    {
        DetayId = r.Tam("DETAYID"),
        MutabakatId = r.Tam("MUTABAKATID"),
        HesapId = r.Tam("HESAPID"),
        Kodu = r.Str("KODU").Trim(),
        Aciklama = r.Str("ACIKLAMA").Trim(),
        Unvani = r.Str("UNVANI").Trim(),
        Vd = r.Str("VD").Trim(),
        VdNo = r.Str("VDNO").Trim(),
        Email = r.Str("EMAIL").Trim(),
        Yetkili = r.Str("YETKILI").Trim(),
        Doviz = r.Str("DOVIZ", "TL").Trim(),
        Devir = r.Ondalik("DEVIR"),
        DonemBorc = r.Ondalik("DONEMBORC"),
        DonemAlacak = r.Ondalik("DONEMALACAK"),
        Bakiye = r.Ondalik("BAKIYE"),
        BakiyeYon = r.Str("BAKIYEYON").Trim(),
        Token = r["TOKEN"] is Guid g ? g : Guid.Empty,
        GonderimDurum = r.Tam("GONDERIMDURUM"),
        GonderimTarihi = r["GONDERIMTARIHI"] == DBNull.Value ? null : Convert.ToDateTime(r["GONDERIMTARIHI"]),
        GonderimHata = r.Str("GONDERIMHATA"),
        HatirlatmaSayisi = r.Tam("HATIRLATMASAYISI"),
        CevapDurum = r.Tam("CEVAPDURUM"),
        CevapAdSoyad = r.Str("CEVAPADSOYAD"),
        CevapAciklama = r.Str("CEVAPACIKLAMA"),
        CevapKarsiBakiye = r["CEVAPKARSIBAKIYE"] == DBNull.Value ? null : r.Ondalik("CEVAPKARSIBAKIYE"),
        CevapTarihi = r["CEVAPTARIHI"] == DBNull.Value ? null : Convert.ToDateTime(r["CEVAPTARIHI"]),
        CevapKaynak = r.Str("CEVAPKAYNAK")
    };

    // ================================================= oluştur

    /// <summary>Kriterdeki cari bakiyelerinden mektup listesini üretir; isim/vergi alanları
    /// kırpılır.</summary>
    public static List<MutabakatDetay> Hesapla(MutabakatKriter kr)
    {
        var k = Oturum.Kullanici;
        var (bas, bit) = (kr.Tarih1, kr.Tarih2);
        // The period trial balance is narrowed to UcHesap accounts whose type is listed in the
        // criteria, then keyed by HesapId. ToDictionary throws if the same HesapId appears twice.
        var bakiye = CariServis.MizanListele(bas, bit, null, true).Where(m => m.UcHesap && kr.HesapTipleri.Contains(m.HesapTipId))
                               .ToDictionary(m => m.HesapId);
        // Reads contact and tax fields for every live, active account of the firm; a NULL AKTIF
        // counts as active.
        var hesaplar = SpHelper.SorguTablo(
            @"SELECT HESAPID, LTRIM(RTRIM(ISNULL(KODU,''))) KODU, ISNULL(ACIKLAMA,'') ACIKLAMA, ISNULL(UNVANI,'') UNVANI,
                     ISNULL(VD,'') VD, ISNULL(VDNO,'') VDNO, ISNULL(EMAIL,'') EMAIL, ISNULL(YETKILI,'') YETKILI,
                     HESAPGRUPID1, HESAPGRUPID2
              FROM MUH_HESAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(AKTIF,1)=1",
            ("@F", k.FirmaId));
        var sonuc = new List<MutabakatDetay>();
        foreach (DataRow hr in hesaplar.Rows)
        {
            // An account without a balance entry is skipped, so the balance filter above decides
            // which accounts can appear at all.
            if (!bakiye.TryGetValue(hr.Tam("HESAPID"), out var b)) continue;
            // Each group filter applies only when the criteria set it; a null group id lets every
            // group through.
            if (kr.HesapGrupId1 is int g1 && hr.Tam("HESAPGRUPID1") != g1) continue;
            if (kr.HesapGrupId2 is int g2 && hr.Tam("HESAPGRUPID2") != g2) continue;

            // Rounding happens before the zero tests, so a remaining balance of 0.004 counts as
            // zero.
            var net = decimal.Round(b.KalanBakiye, 2);
            var hareketli = b.DonemBorc != 0 || b.DonemAlacak != 0;
            // Without SifirDahil, every zero net is dropped. With it, a zero net is kept only if
            // the period had movement or an opening balance. For example, DevirBakiye 100 with
            // rounded net 0 is kept, while all zeros is dropped.
            if (!kr.SifirDahil && net == 0) continue;
            if (kr.SifirDahil && net == 0 && !hareketli && b.DevirBakiye == 0) continue;
            // The minimum compares absolute values, so with MinBakiye 100 both -50 and 50 are
            // dropped; a minimum of 0 or less disables the check.
            if (kr.MinBakiye > 0 && Math.Abs(net) < kr.MinBakiye) continue;
            var email = hr.Str("EMAIL").Trim();
            // When YalnizEpostali is set, accounts whose email text yields no address from
            // MailServis.Adresler are left out.
            if (kr.YalnizEpostali && MailServis.Adresler(email).Count == 0) continue;

            // Currency is fixed to TL. BakiyeYon is B for a positive net, A for a negative one and
            // empty for zero.
            sonuc.Add(new MutabakatDetay
            {
                HesapId = b.HesapId,
                Kodu = hr.Str("KODU"),
                Aciklama = hr.Str("ACIKLAMA").Trim(),
                Unvani = hr.Str("UNVANI").Trim(),
                Vd = hr.Str("VD").Trim(),
                VdNo = Vkn.Temizle(hr.Str("VDNO")),
                Email = email,
                Yetkili = hr.Str("YETKILI").Trim(),
                Doviz = "TL",
                Devir = decimal.Round(b.DevirBakiye, 2),
                DonemBorc = decimal.Round(b.DonemBorc, 2),
                DonemAlacak = decimal.Round(b.DonemAlacak, 2),
                Bakiye = net,
                BakiyeYon = net > 0 ? "B" : net < 0 ? "A" : ""
            });
        }
        // The result is ordered by account code, matching the order Detaylar uses when reading
        // rows back.
        return sonuc.OrderBy(x => x.Kodu).ToList();
    }

    /// <summary>Başlık + cari satırları tek işlemde ekler. Dönüş: yeni mutabakat id.</summary>
    public static int Kaydet(MutabakatKriter kr, string filtreOzet, string aciklama,
                             IReadOnlyList<MutabakatDetay> detaylar)
    {
        var k = Oturum.Kullanici;
        // Header and details share one connection and transaction on the session database, so a
        // failing detail insert leaves no header behind.
        using var bag = DbBaglanti.Ac(Oturum.Dize);
        using var tx = bag.BeginTransaction();
        try
        {
            int mutId;
            // SCOPE_IDENTITY in the same batch returns the identity created by this insert, which
            // becomes the id for every detail row.
            using (var cmd = new SqlCommand(
                @"INSERT INTO MUTABAKAT (FIRMAID, SUBEID, TARIH1, TARIH2, HESAPTIPI, FILTRE, ACIKLAMA, ADD_DATE, ADD_USERID, SIL)
                  VALUES (@F, @S, @T1, @T2, @HT, @FL, @AC, GETDATE(), @U, 0);
                  SELECT CAST(SCOPE_IDENTITY() AS INT);", bag, tx))
            {
                cmd.Parameters.AddWithValue("@F", k.FirmaId);
                cmd.Parameters.AddWithValue("@S", k.SubeId);
                cmd.Parameters.AddWithValue("@T1", kr.Tarih1.Date);
                cmd.Parameters.AddWithValue("@T2", kr.Tarih2.Date);
                // Account types are stored as a comma-joined list, so types 1 and 3 become "1,3".
                cmd.Parameters.AddWithValue("@HT", string.Join(",", kr.HesapTipleri));
                cmd.Parameters.AddWithValue("@FL", Kirp(filtreOzet, 250));
                cmd.Parameters.AddWithValue("@AC", Kirp(aciklama, 250));
                cmd.Parameters.AddWithValue("@U", k.NovaUserId);
                mutId = Convert.ToInt32(cmd.ExecuteScalar());
            }
            // The caller's detail objects are changed in place. Each one receives the new header
            // id and a fresh token, which later keys its central answer row and its web link.
            foreach (var d in detaylar)
            {
                d.MutabakatId = mutId;
                d.Token = Guid.NewGuid();
                // New rows start with send state, reminder count and answer state all at 0, and
                // SIL at 0.
                using var cmd = new SqlCommand(
                    @"INSERT INTO MUTABAKAT_DETAY (MUTABAKATID, FIRMAID, HESAPID, KODU, ACIKLAMA, UNVANI, VD, VDNO, EMAIL, YETKILI,
                          DOVIZ, DEVIR, DONEMBORC, DONEMALACAK, BAKIYE, BAKIYEYON, TOKEN, GONDERIMDURUM, HATIRLATMASAYISI,
                          CEVAPDURUM, ADD_DATE, ADD_USERID, SIL)
                      VALUES (@M, @F, @H, @KO, @AC, @UN, @VD, @VN, @EM, @YE, @DV, @DE, @DB, @DA, @BA, @BY, @TO, 0, 0, 0, GETDATE(), @U, 0)", bag, tx);
                cmd.Parameters.AddWithValue("@M", mutId);
                cmd.Parameters.AddWithValue("@F", k.FirmaId);
                cmd.Parameters.AddWithValue("@H", d.HesapId);
                // Text is cut to the column limits below; Kirp also trims and turns null into an
                // empty string.
                cmd.Parameters.AddWithValue("@KO", Kirp(d.Kodu, 50));
                cmd.Parameters.AddWithValue("@AC", Kirp(d.Aciklama, 150));
                cmd.Parameters.AddWithValue("@UN", Kirp(d.Unvani, 250));
                cmd.Parameters.AddWithValue("@VD", Kirp(d.Vd, 50));
                cmd.Parameters.AddWithValue("@VN", Kirp(d.VdNo, 20));
                cmd.Parameters.AddWithValue("@EM", Kirp(d.Email, 250));
                cmd.Parameters.AddWithValue("@YE", Kirp(d.Yetkili, 100));
                cmd.Parameters.AddWithValue("@DV", d.Doviz);
                cmd.Parameters.AddWithValue("@DE", d.Devir);
                cmd.Parameters.AddWithValue("@DB", d.DonemBorc);
                cmd.Parameters.AddWithValue("@DA", d.DonemAlacak);
                cmd.Parameters.AddWithValue("@BA", d.Bakiye);
                cmd.Parameters.AddWithValue("@BY", d.BakiyeYon);
                cmd.Parameters.AddWithValue("@TO", d.Token);
                cmd.Parameters.AddWithValue("@U", k.NovaUserId);
                cmd.ExecuteNonQuery();
            }
            // The log is written only after commit, so a rolled-back save leaves no log entry.
            tx.Commit();
            LogServis.Ekle("MUTABAKAT", mutId, $"Mutabakat Oluşturuldu \\ {kr.Tarih1:dd.MM.yyyy}-{kr.Tarih2:dd.MM.yyyy} \\ {detaylar.Count} cari");
            return mutId;
        }
        catch
        {
            // The transaction is rolled back and the original exception is rethrown to the caller.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Soft delete sets SIL to -2, which makes the header appear in Listele only under the third
    /// durum option.
    /// </summary>
    public static void Sil(int mutabakatId)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            @"UPDATE MUTABAKAT SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE MUTABAKATID=@M AND FIRMAID=@F",
            ("@U", k.NovaUserId), ("@M", mutabakatId), ("@F", k.FirmaId));
        // The central update has its own try, so an unreachable central database does not stop the
        // local delete or its log entry.
        try
        {
            // web cevap kaydı kapanır - müşteri artık mutabık dese bile aktarma anlamsız
            SpHelper.SorguCalistir(Merkez,
                @"UPDATE MUTABAKAT_CEVAP SET KAPALI=1 WHERE FIRMAID=@F AND MUTABAKATID=@M",
                ("@F", k.FirmaId), ("@M", mutabakatId));
        }
        catch { }
        LogServis.Sil("MUTABAKAT", mutabakatId, $"Mutabakat Silindi \\ {mutabakatId}");
    }

    /// <summary>
    /// Restores the header to SIL 0 and reopens its central answer rows so customers can answer
    /// again. It writes no log entry.
    /// </summary>
    public static void GeriAl(int mutabakatId)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            @"UPDATE MUTABAKAT SET SIL=0 WHERE MUTABAKATID=@M AND FIRMAID=@F", ("@M", mutabakatId), ("@F", k.FirmaId));
        try
        {
            SpHelper.SorguCalistir(Merkez,
                @"UPDATE MUTABAKAT_CEVAP SET KAPALI=0 WHERE FIRMAID=@F AND MUTABAKATID=@M",
                ("@F", k.FirmaId), ("@M", mutabakatId));
        }
        catch { }
    }

    /// <summary>
    /// Marks one detail deleted locally and closes the central answer row that matches its token.
    /// </summary>
    public static void DetaySil(MutabakatDetay d)
    {
        SpHelper.SorguCalistir(
            @"UPDATE MUTABAKAT_DETAY SET SIL=-2 WHERE DETAYID=@D AND FIRMAID=@F",
            ("@D", d.DetayId), ("@F", Oturum.Kullanici.FirmaId));
        // A central failure is ignored here as well, so the local delete stands on its own.
        try
        {
            SpHelper.SorguCalistir(Merkez, @"UPDATE MUTABAKAT_CEVAP SET KAPALI=1 WHERE TOKEN=@T",
                ("@T", d.Token));
        }
        catch { }
    }

    // ================================================= gönder / aktar

    /// <summary>Cari mektubu web sitesine basar (token ile). Kayıt zaten varsa firma bilgisi ve
    /// cari unvanı tazelenir, kayıt yeniden açılır.</summary>
    public static void MerkezHazirla(MutabakatBaslik b, MutabakatDetay d, FirmaBilgi f)
        => SpHelper.SorguCalistir(Merkez,
            @"IF NOT EXISTS (SELECT 1 FROM MUTABAKAT_CEVAP WHERE TOKEN=@TO)
                INSERT INTO MUTABAKAT_CEVAP (TOKEN, FIRMAID, MUTABAKATID, DETAYID, FIRMAUNVAN, FIRMAEMAIL, FIRMATEL,
                    CARIKODU, CARIUNVAN, CARIVDNO, TARIH1, TARIH2, DOVIZ, DEVIR, DONEMBORC, DONEMALACAK, BAKIYE, BAKIYEYON,
                    GONDERIMTARIHI, KAPALI, CEVAPDURUM)
                VALUES (@TO, @F, @M, @D, @FU, @FE, @FT, @CK, @CU, @CV, @T1, @T2, @DV, @DE, @DB, @DA, @BA, @BY, GETDATE(), 0, 0)
              ELSE
                UPDATE MUTABAKAT_CEVAP SET FIRMAUNVAN=@FU, FIRMAEMAIL=@FE, FIRMATEL=@FT, CARIUNVAN=@CU,
                    GONDERIMTARIHI=GETDATE(), KAPALI=0
                WHERE TOKEN=@TO",
            ("@TO", d.Token), ("@F", Oturum.Kullanici.FirmaId), ("@M", b.Id), ("@D", d.DetayId),
            ("@FU", Kirp(f.Unvan, 250)), ("@FE", Kirp(f.Email, 250)), ("@FT", Kirp(f.Tel, 50)),
            ("@CK", Kirp(d.Kodu, 50)), ("@CU", Kirp(d.Ad, 250)), ("@CV", Kirp(d.VdNo, 20)),
            ("@T1", b.Tarih1), ("@T2", b.Tarih2), ("@DV", d.Doviz), ("@DE", d.Devir), ("@DB", d.DonemBorc),
            ("@DA", d.DonemAlacak), ("@BA", d.Bakiye), ("@BY", d.BakiyeYon));

    /// <summary>
    /// A detail already at state 1 counts as a resend, and the reminder counter rises by 1, for
    /// example from 2 to 3; a first send adds 0. The recipient replaces the stored EMAIL and any
    /// earlier error text is cleared.
    /// </summary>
    public static void GonderildiIsaretle(MutabakatDetay d, string? kime)
    {
        bool yenidenGonderim = d.GonderimDurum == 1;
        SpHelper.SorguCalistir(
            @"UPDATE MUTABAKAT_DETAY SET GONDERIMDURUM=1, GONDERIMTARIHI=GETDATE(), GONDERIMHATA=NULL, EMAIL=@E,
                     HATIRLATMASAYISI=ISNULL(HATIRLATMASAYISI,0) + @H
              WHERE DETAYID=@D AND FIRMAID=@F",
            ("@E", Kirp(kime, 250)), ("@H", yenidenGonderim ? 1 : 0),
            ("@D", d.DetayId), ("@F", Oturum.Kullanici.FirmaId));
        // The log wording depends on whether this was a reminder or the first mail.
        LogServis.Yaz("MUTABAKAT", "GONDER", $"Mutabakat {(yenidenGonderim ? "Hatırlatması" : "Maili")} Gönderildi \\ {d.MutabakatId} \\ {d.Kodu} {d.Ad} \\ {kime}");
    }

    /// <summary>
    /// A failed send sets state 2 only when the row was never sent successfully; a row already at 1
    /// keeps 1 and only gains the error text, cut to 500 characters.
    /// </summary>
    public static void GonderimHatasi(MutabakatDetay d, string hata)
        => SpHelper.SorguCalistir(
            @"UPDATE MUTABAKAT_DETAY SET GONDERIMHATA=@H,
                     GONDERIMDURUM=CASE WHEN ISNULL(GONDERIMDURUM,0)=1 THEN 1 ELSE 2 END
              WHERE DETAYID=@D AND FIRMAID=@F",
            ("@H", Kirp(hata, 500)), ("@D", d.DetayId), ("@F", Oturum.Kullanici.FirmaId));

    /// <summary>Müşteri web'den verdiği cevapları (merkez MUTABAKAT_CEVAP) masaüstü
    /// detaylarına aktarır. Dönüş: güncellenen kayıt sayısı.</summary>
    public static int CevaplariGuncelle(int? mutabakatId = null)
    {
        var k = Oturum.Kullanici;
        // Reads the firm's central rows that carry an answer of 1 or 2 and an answer date. A null
        // mutabakatId matches every header through the @M IS NULL test.
        var dt = SpHelper.SorguTablo(Merkez,
            @"SELECT TOKEN, CEVAPDURUM, ISNULL(CEVAPADSOYAD,'') CEVAPADSOYAD, ISNULL(CEVAPACIKLAMA,'') CEVAPACIKLAMA,
                     CEVAPKARSIBAKIYE, CEVAPTARIHI
              FROM MUTABAKAT_CEVAP WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(CEVAPDURUM,0) IN (1,2) AND CEVAPTARIHI IS NOT NULL
                AND (@M IS NULL OR MUTABAKATID=@M)",
            ("@F", k.FirmaId), ("@M", mutabakatId));
        int adet = 0;
        foreach (DataRow cw in dt.Rows)
        {
            // The date guard makes the import repeatable: a local answer dated at or after the web
            // answer is left unchanged, so a second run over the same data adds nothing. The count
            // adds the value SorguCalistir returns for each update.
            adet += SpHelper.SorguCalistir(
                @"UPDATE MUTABAKAT_DETAY SET CEVAPDURUM=@C, CEVAPADSOYAD=@A, CEVAPACIKLAMA=@AC, CEVAPKARSIBAKIYE=@K,
                         CEVAPTARIHI=@T, CEVAPKAYNAK='WEB'
                  WHERE TOKEN=@TO AND FIRMAID=@F
                    AND (CEVAPTARIHI IS NULL OR CEVAPTARIHI < @T)",
                ("@C", cw.Tam("CEVAPDURUM")), ("@A", Kirp(cw.Str("CEVAPADSOYAD"), 100)),
                ("@AC", Kirp(cw.Str("CEVAPACIKLAMA"), 1000)),
                ("@K", cw["CEVAPKARSIBAKIYE"] == DBNull.Value ? null : cw["CEVAPKARSIBAKIYE"]),
                ("@T", cw["CEVAPTARIHI"]), ("@TO", cw["TOKEN"]), ("@F", k.FirmaId));
        }
        // The log is written only when at least one row changed.
        if (adet > 0) LogServis.Yaz("MUTABAKAT", "CEVAP", $"Web Mutabakat Cevapları Aktarıldı \\ {adet} cari");
        return adet;
    }

    /// <summary>
    /// Writes the manual answer locally with source ELLE and the current server time. It then
    /// mirrors the answer to the central row by token with CEVAPIP set to MASAUSTU, ignoring any
    /// central failure.
    /// </summary>
    public static void ElleCevap(MutabakatDetay d, int durum, string? adSoyad, string? aciklama, decimal? karsiBakiye)
    {
        var k = Oturum.Kullanici;
        SpHelper.SorguCalistir(
            @"UPDATE MUTABAKAT_DETAY SET CEVAPDURUM=@C, CEVAPADSOYAD=@A, CEVAPACIKLAMA=@AC, CEVAPKARSIBAKIYE=@K,
                     CEVAPTARIHI=GETDATE(), CEVAPKAYNAK='ELLE'
              WHERE DETAYID=@D AND FIRMAID=@F",
            ("@C", durum), ("@A", Kirp(adSoyad, 100)), ("@AC", Kirp(aciklama, 1000)),
            ("@K", karsiBakiye), ("@D", d.DetayId), ("@F", k.FirmaId));
        try
        {
            SpHelper.SorguCalistir(Merkez,
                @"UPDATE MUTABAKAT_CEVAP SET CEVAPDURUM=@C, CEVAPADSOYAD=@A, CEVAPACIKLAMA=@AC, CEVAPKARSIBAKIYE=@K,
                         CEVAPTARIHI=GETDATE(), CEVAPIP='MASAUSTU'
                  WHERE TOKEN=@TO",
                ("@C", durum), ("@A", Kirp(adSoyad, 100)), ("@AC", Kirp(aciklama, 1000)),
                ("@K", karsiBakiye), ("@TO", d.Token));
        }
        catch { }
        // In the log text, 2 maps to not agreed, 1 to agreed and any other value to no answer.
        LogServis.Yaz("MUTABAKAT", "CEVAP",
            $"Mutabakat Cevabı Elle Girildi \\ {d.MutabakatId} \\ {d.Kodu} {d.Ad} \\ " +
            (durum == 2 ? "Mutabık Değil" : durum == 1 ? "Mutabık" : "Cevapsız"));
    }

    /// <summary>
    /// Company details shown on the letter header and sent to the central row by MerkezHazirla.
    /// </summary>
    public sealed record FirmaBilgi(string Unvan, string Adres, string Tel, string Email, string Vd, string VdNo);

    /// <summary>Mektubun başlığındaki firma bilgisi; oturumdaki şubenin kaydı önceliklidir.</summary>
    public static FirmaBilgi Firma()
    {
        var k = Oturum.Kullanici;
        // Ordering places the session branch first. TOP 1 therefore takes that branch when it is
        // live, and otherwise another live branch of the firm.
        var dt = SpHelper.SorguTablo(
            @"SELECT TOP 1 ISNULL(YAZUNVANI,'') YAZUNVANI, ISNULL(SUBEADI,'') SUBEADI, ISNULL(ADRES1,'') ADRES1, ISNULL(ADRES2,'') ADRES2,
                     ISNULL(SUBEILCE,'') SUBEILCE, ISNULL(SUBEIL,'') SUBEIL, ISNULL(SUBETEL,'') SUBETEL, ISNULL(EMAIL,'') EMAIL,
                     ISNULL(SUBEVD,'') SUBEVD, ISNULL(SUBEVDNO,'') SUBEVDNO
              FROM SUBELER WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
              ORDER BY CASE WHEN SUBEID=@S THEN 0 ELSE 1 END",
            ("@F", k.FirmaId), ("@S", k.SubeId));
        // With no live branch, every field is empty rather than null.
        if (dt.Rows.Count == 0) return new FirmaBilgi("", "", "", "", "", "");
        var r = dt.Rows[0];
        var unvan = r.Str("YAZUNVANI").Trim();
        // A blank print title falls back to the branch name.
        if (unvan.Length == 0) unvan = r.Str("SUBEADI").Trim();
        // Blank parts are skipped before joining. Address lines "A" and "" with district "X" and
        // province "Y" give "A X / Y".
        var adres = string.Join(" ", new[] { r.Str("ADRES1"), r.Str("ADRES2") }.Select(x => x.Trim())
            .Where(x => x.Length > 0));
        var il = string.Join(" / ", new[] { r.Str("SUBEILCE"), r.Str("SUBEIL") }.Select(x => x.Trim())
            .Where(x => x.Length > 0));
        if (il.Length > 0) adres = (adres + " " + il).Trim();
        return new FirmaBilgi(unvan, adres, r.Str("SUBETEL").Trim(), r.Str("EMAIL").Trim(),
            r.Str("SUBEVD").Trim(), Vkn.Temizle(r.Str("SUBEVDNO")));
    }

    /// <summary>
    /// Trims the text and cuts it to at most n characters, with null becoming an empty string. So
    /// Kirp("  abcdef ", 3) gives "abc", and callers send empty text rather than NULL.
    /// </summary>
    private static string? Kirp(string? s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length <= n ? s : s[..n];
    }
}
