/*
 * Reads and writes orders for the session user's firm. Listele and Satirlar load rows into
 * SiparisBaslik and SiparisKalem; Ekle and Guncelle write the header first and then the lines
 * through SatirlariYaz. Onayla, Hazirlaniyor and FaturayaAktarildiIsaretle move SIPARISDURUM from
 * 0 to 1, to 2 and finally to 3, and the last one also links the invoice. Rezerveler sums the
 * quantities still held by open external orders, per stock and per depot. Header reads and updates
 * are filtered by Oturum.Kullanici.FirmaId, but detail rows are filtered only by SIPARISID.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

public sealed class SiparisBaslik
{
    public int SiparisId;
    public string Eno = "";
    public DateTime Tarih = DateTime.Today;
    /// <summary>True = DışSipariş (müşteri siparişi) — rezervasyon etkisi olan; false = İçSipariş.</summary>
    public bool Satis;
    public string Unvan = "";
    public string CariAdi = "";
    public string Aciklama = "";
    public decimal TMiktar;
    public decimal TTutar;
    public int HesapId;
    /// <summary>
    /// SIPARISDURUM as an int: 0 is new, 1 is set by Onayla, 2 by Hazirlaniyor and 3 by
    /// FaturayaAktarildiIsaretle.
    /// </summary>
    public SiparisDurum Durum;
    /// <summary>
    /// Set together with FatId by FaturayaAktarildiIsaretle.
    /// </summary>
    public bool FtKesildi;
    public int FatId;
    public int SubeId;
    public int DepoId;
}

public sealed class SiparisKalem
{
    public int StokId;
    public string Barkod = "";
    public string Adi = "";
    public decimal Miktar = 1;
    public string Birim = "ADET";
    public decimal BFiyat;
    public string Aciklama = "";
    public decimal Toplam => Miktar * BFiyat;
}

/// <summary>Sipariş → fatura aktarımı için kaynak veri: sipariş başlığı ve satırları.</summary>
public sealed record SiparisFaturaKaynak(SiparisBaslik Siparis, List<SiparisKalem> Satirlar);

public static class SiparisServis
{
    /// <summary>
    /// Maps the state to a SIL filter: 0 is active, -1 is passive, and any other value, such as the
    /// -2 written by Sil, matches the default branch.
    /// </summary>
    private static string SilKosul(KayitDurum durum) => durum switch
    {
        KayitDurum.Aktif => "ISNULL(S.SIL,0)=0",
        KayitDurum.Pasif => "ISNULL(S.SIL,0)=-1",
        _ => "ISNULL(S.SIL,0) NOT IN (0,-1)",
    };

    /// <summary>
    /// A null satis adds no type filter, so both kinds are listed. Both dates are cut to midnight,
    /// and TARIH &lt; T2 + 1 day keeps records stamped at any time on the t2 day.
    /// </summary>
    public static List<SiparisBaslik> Listele(bool? satis, DateTime t1, DateTime t2, KayitDurum durum = KayitDurum.Aktif)
    {
        var k = Oturum.Kullanici;
        string tur = satis == true ? "AND S.SIPARISTURU=N'DışSipariş'" : satis == false ? "AND S.SIPARISTURU=N'İçSipariş'" : "";
        var dt = SpHelper.SorguTablo($@"SELECT S.*, H.UNVANI, H.ACIKLAMA AS HESAPACIKLAMA FROM SIPARIS S WITH (NOLOCK)
               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=S.HESAPID AND H.FIRMAID=S.FIRMAID
               WHERE S.FIRMAID=@F AND {SilKosul(durum)} {tur}
                 AND S.TARIH>=@T1 AND S.TARIH<DATEADD(day,1,@T2)
               ORDER BY S.TARIH DESC, S.SIPARISID DESC", ("@F", k.FirmaId), ("@T1", t1.Date), ("@T2", t2.Date));
        var list = new List<SiparisBaslik>();
        foreach (DataRow r in dt.Rows) list.Add(new SiparisBaslik
        {
            SiparisId = r.Tam("SIPARISID"),
            Satis = r.Str("SIPARISTURU") == "DışSipariş",
            Eno = r.Str("ENO"),
            Tarih = r["TARIH"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(r["TARIH"]),
            HesapId = r.Tam("HESAPID"),
            Unvan = r.Str("UNVANI").Length > 0 ? r.Str("UNVANI") : r.Str("HESAPACIKLAMA"),
            // INNER JOIN yerine LEFT JOIN — veri tutarsızlığı olsa (HESAPID geçersiz) liste satırı atmasın,
            // en azından boş "Cari" alanıyla görünsün diye (UNVANI de boşsa buna düşülür).
            CariAdi = r.Str("HESAPACIKLAMA").Trim().Length > 0 ? r.Str("HESAPACIKLAMA").Trim() : r.Str("UNVANI").Trim(),
            Aciklama = r.Str("ACIKLAMA"),
            TMiktar = r.Ondalik("TMIKTAR"), TTutar = r.Ondalik("TTUTAR"),
            Durum = (SiparisDurum)r.Tam("SIPARISDURUM"), FtKesildi = r.Bool("FTKESILDI"),
            FatId = r.Tam("FATID"), SubeId = r.Tam("SUBEID"), DepoId = r.Tam("DEPOID")
        });
        return list;
    }

    /// <summary>Açık (silinmemiş, faturası kesilmemiş, durumu 3'ten küçük) dış siparişlerde ayrılmış miktarlar —
    /// stok ve depo kırılımında toplam miktar ve sipariş sayısı. <paramref name="haricSiparisId"/> siparişi
    /// hariç tutulur; en fazla 500 stok sorgulanır.</summary>
    public static Dictionary<int, Dictionary<int, (decimal rezerveMiktari, int siparisSayisi)>> Rezerveler(
        IEnumerable<int> stokIdler, int haricSiparisId)
    {
        var sonuc = new Dictionary<int, Dictionary<int, (decimal, int)>>();
        // Non-positive ids are dropped and duplicates removed. At most 500 ids are kept, each one
        // becoming a parameter @S0, @S1 and so on, so any stocks past that limit never appear in
        // the result.
        var ids = stokIdler.Where(x => x > 0).Distinct().Take(500).ToList();
        if (ids.Count == 0) return sonuc;
        var k = Oturum.Kullanici;
        var parametreler = new List<(string ad, object? değer)>
        {
            ("@F", k.FirmaId), ("@H", haricSiparisId)
        };
        for (int i = 0; i < ids.Count; i++) parametreler.Add(($"@S{i}", ids[i]));
        // A NULL depot is grouped as 0. COUNT(DISTINCT) counts an order once even if it has
        // several lines for the same stock. Setting status 3 or FTKESILDI excludes an order.
        var dt = SpHelper.SorguTablo($@"SELECT D.STOKID, ISNULL(S.DEPOID,0) DEPOID, SUM(ISNULL(D.MIKTAR,0)) MIKTAR, COUNT(DISTINCT S.SIPARISID) ADET
               FROM SIPARISDETAY D WITH (NOLOCK)
               INNER JOIN SIPARIS S WITH (NOLOCK) ON S.SIPARISID=D.SIPARISID
               WHERE S.FIRMAID=@F AND ISNULL(S.SIL,0)=0 AND S.SIPARISTURU=N'DışSipariş'
                 AND ISNULL(S.SIPARISDURUM,0)<3 AND ISNULL(S.FTKESILDI,0)=0 AND S.SIPARISID<>@H
                 AND D.STOKID IN ({string.Join(",", ids.Select((_, i) => "@S" + i))})
               GROUP BY D.STOKID, ISNULL(S.DEPOID,0)", parametreler.ToArray());
        foreach (DataRow r in dt.Rows)
        {
            int stokId = r.Tam("STOKID");
            // The inner dictionary is created on the first row seen for a stock. Stocks with no
            // open orders get no key, so callers must treat a missing key as zero.
            if (!sonuc.TryGetValue(stokId, out var depolar)) sonuc[stokId] = depolar = new Dictionary<int, (decimal, int)>();
            depolar[r.Tam("DEPOID")] = (r.Ondalik("MIKTAR"), r.Tam("ADET"));
        }
        return sonuc;
    }

    /// <summary>
    /// Rows come back in SIPARISDETAYID order, which is the order SatirlariYaz inserted them. When
    /// the stock row is missing, the name falls back to the line's ACIKLAMA.
    /// </summary>
    public static List<SiparisKalem> Satirlar(int siparisId)
    {
        var dt = SpHelper.SorguTablo(@"SELECT D.*, S.ADI AS STOKADI FROM SIPARISDETAY D WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID=D.STOKID
              WHERE D.SIPARISID=@ID ORDER BY D.SIPARISDETAYID", ("@ID", siparisId));
        var list = new List<SiparisKalem>();
        foreach (DataRow r in dt.Rows) list.Add(new SiparisKalem
        {
            StokId = r.Tam("STOKID"),
            Barkod = r.Str("BARKOD"),
            Adi = r.Str("STOKADI").Length > 0 ? r.Str("STOKADI") : r.Str("ACIKLAMA"),
            Miktar = r.Ondalik("MIKTAR"),
            Birim = r.Str("FBIRIM", "ADET"),
            BFiyat = r.Ondalik("BFIYAT"),
            Aciklama = r.Str("ACIKLAMA")
        });
        return list;
    }

    public static int Ekle(SiparisBaslik b, IReadOnlyList<SiparisKalem> satirlar)
    {
        var k = Oturum.Kullanici;
        // Header totals come from the lines, not from b.TMiktar or b.TTutar. Decimals are cast to
        // double for the procedure parameters.
        decimal tm = satirlar.Sum(s => s.Miktar), tt = satirlar.Sum(s => s.Toplam);
        var dt = SpHelper.SpTablo("MOBIL_SIPARISEKLE",
            ("@FIRMAID", k.FirmaId), ("@SUBEID", b.SubeId), ("@DEPOID", b.DepoId),
            ("@HESAPID", b.HesapId), ("@TARIH", b.Tarih), ("@ACIKLAMA", b.Aciklama),
            ("@SIPARISTURU", b.Satis ? "DışSipariş" : "İçSipariş"),
            ("@TMIKTAR", (double)tm), ("@TTUTAR", (double)tt), ("@ADD_USERID", k.NovaUserId));
        // The new id is read from the first cell of the procedure's first row. ENO is then written
        // by a separate UPDATE, since it is not among the procedure's parameters.
        int id = Convert.ToInt32(dt.Rows[0][0]);
        SpHelper.SorguCalistir("UPDATE SIPARIS SET ENO=@E WHERE SIPARISID=@ID", ("@E", b.Eno), ("@ID", id));
        // Lines need the new id, so they can only be written after the header exists.
        SatirlariYaz(id, satirlar);
        LogServis.Ekle("SIPARIS", id, $@"Sipariş Eklendi \ {b.Eno} \ {b.TTutar:N2}");
        return id;
    }

    public static void Guncelle(int siparisId, SiparisBaslik b, IReadOnlyList<SiparisKalem> satirlar)
    {
        var k = Oturum.Kullanici;
        // Tracking starts before any write and is closed by DuzeltLogla once the lines have been
        // rewritten.
        var logIzleme = LogServis.Izle("SIPARIS", "SIPARISID", siparisId);
        decimal tm = satirlar.Sum(s => s.Miktar), tt = satirlar.Sum(s => s.Toplam);
        SpHelper.SorguCalistir(@"UPDATE SIPARIS SET SUBEID=@SUBE, DEPOID=@DEPO, HESAPID=@HESAP, TARIH=@TARIH,
                     ACIKLAMA=@ACIKLAMA, SIPARISTURU=@TUR, TMIKTAR=@TM, TTUTAR=@TT, ENO=@ENO,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE SIPARISID=@ID AND FIRMAID=@F",
            ("@SUBE", b.SubeId), ("@DEPO", b.DepoId), ("@HESAP", b.HesapId), ("@TARIH", b.Tarih),
            ("@ACIKLAMA", b.Aciklama), ("@TUR", b.Satis ? "DışSipariş" : "İçSipariş"),
            ("@TM", (double)tm), ("@TT", (double)tt), ("@ENO", b.Eno), ("@U", k.NovaUserId),
            ("@ID", siparisId), ("@F", k.FirmaId));
        // Lines are replaced wholesale: all old rows are deleted and the given list is inserted
        // again, so detail ids change on every save.
        SpHelper.SorguCalistir("DELETE FROM SIPARISDETAY WHERE SIPARISID=@ID", ("@ID", siparisId));
        SatirlariYaz(siparisId, satirlar);
        logIzleme.DuzeltLogla(null);
    }

    private static void SatirlariYaz(int siparisId, IReadOnlyList<SiparisKalem> satirlar)
    {
        // Makes one procedure call per line, with no batching.
        foreach (var s in satirlar)
            SpHelper.SpCalistir("MOBIL_SIPARISDETAYEKLE",
                ("@SIPARISID", siparisId), ("@STOKID", s.StokId), ("@BARKOD", s.Barkod),
                ("@MIKTAR", (double)s.Miktar), ("@BFIYAT", (double)s.BFiyat), ("@FBIRIM", s.Birim),
                ("@ACIKLAMA", s.Aciklama), ("@TOPLAM", (double)s.Toplam));
    }

    public static void Sil(int siparisId, string eno)
    {
        var k = Oturum.Kullanici;
        // A soft delete: SIL=-2 hides the order from the active and passive lists and from
        // Rezerveler. The eno argument is used only in the log text.
        SpHelper.SorguCalistir(@"UPDATE SIPARIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE SIPARISID=@ID AND FIRMAID=@F",
            ("@U", k.NovaUserId), ("@ID", siparisId), ("@F", k.FirmaId));
        LogServis.Sil("SIPARIS", siparisId, $@"Sipariş Silindi \ {eno}");
    }

    public static void Onayla(int siparisId)
    {
        var k = Oturum.Kullanici;
        // The SIPARISDURUM=0 guard lets only new orders be approved. For any other state the
        // update changes no rows, but the log entry below is still written.
        SpHelper.SorguCalistir("UPDATE SIPARIS SET SIPARISDURUM=1, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SIPARISID=@ID AND FIRMAID=@F AND SIPARISDURUM=0",
            ("@U", k.NovaUserId), ("@ID", siparisId), ("@F", k.FirmaId));
        LogServis.Yaz("SIPARIS", "ONAY", "Sipariş onaylandı.", siparisId);
    }

    public static void Hazirlaniyor(int siparisId)
    {
        var k = Oturum.Kullanici;
        // Only moves orders that are in state 1.
        SpHelper.SorguCalistir("UPDATE SIPARIS SET SIPARISDURUM=2, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SIPARISID=@ID AND FIRMAID=@F AND SIPARISDURUM=1",
            ("@U", k.NovaUserId), ("@ID", siparisId), ("@F", k.FirmaId));
        LogServis.Yaz("SIPARIS", "HAZIRLA", "Sipariş hazırlanıyor olarak işaretlendi.", siparisId);
    }

    public static void FaturayaAktarildiIsaretle(int siparisId, int fatId)
    {
        var k = Oturum.Kullanici;
        // Has no status guard. State 3 together with FTKESILDI=1 removes the order from the
        // reserved quantities counted by Rezerveler.
        SpHelper.SorguCalistir("UPDATE SIPARIS SET SIPARISDURUM=3, FTKESILDI=1, FATID=@FAT,\r\n                     EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE SIPARISID=@ID AND FIRMAID=@F",
            ("@FAT", fatId), ("@U", k.NovaUserId), ("@ID", siparisId), ("@F", k.FirmaId));
        LogServis.Yaz("SIPARIS", "FATURA", $@"Fatura kesildi (FATID={fatId}).", siparisId);
    }
}
