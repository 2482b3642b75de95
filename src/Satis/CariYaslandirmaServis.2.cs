/*
 * Builds an aging report of open receivables and payables for the logged-in firm's customer and
 * supplier accounts. Listele pulls every movement since 2000 in one query, ordered by account,
 * date and transaction id, and groups the rows by account. It nets each row into one signed amount
 * and passes it to Kapat, which matches it first-in-first-out against the opposite queue of open
 * items. Items left in the debt queue are aged against the reference date into overdue and
 * upcoming buckets, and the leftover opposite queue becomes the advance total. Accounts with
 * nothing open are dropped, and the rest are sorted by their Toplam value, largest first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Cari hesap (müşteri/tedarikçi) için vadeli alacak/borç yaşlandırma.
///
/// Yöntem, FIFO kapatma: işlemler `FNCQ_QMUHMIZAN_FATURA`'dan kronolojik
/// geliyor; bir tarafın toplam hareketleri karşı tarafın açık kayıtlarını
/// kapatıyor (eski tutar ilk kapatılıyor). Kalan bakiye → "açık kalemler" →
/// her birinin vade tarihi (= işlem tarihi + cari vade gün) referans tarihe göre
/// kategorilere ayrılıyor (0-30 / 31-60 / 61-90 / 90+).
/// </summary>
public static class CariYaslandirmaServis
{
    /// <summary>
    /// One open item in a FIFO queue. Tutar is always the positive, still-unmatched remainder, and
    /// it is replaced through a with-copy whenever the item is partly closed.
    /// </summary>
    private sealed record AcikGecici(DateTime Tarih, decimal Tutar, string Belge, string FisTuru, string Aciklama);

    /// <summary>
    /// Returns one summary per account that has open items or an advance. A hesapTipId that is
    /// null, zero or negative keeps both account types, and a positive value keeps only accounts of
    /// that type.
    /// </summary>
    public static List<CariYaslandirmaOzet> Listele(DateTime referansTarih, int? hesapTipId = null)
    {
        var kullanici = Auth.Oturum.Kullanici;
        // Maps type id to display name; a type missing from this map shows its numeric id as its
        // name.
        var hesapTipAdlari = CariServis.HesapTipleri()
            .ToDictionary(x => x.Id, x => x.Ad);

        // The ordering by account, date and then transaction id matters, because Kapat assumes
        // each account's rows arrive oldest first, and LINQ GroupBy keeps the source order within
        // each group.
        const string hareketSql = @"
            SELECT H.HESAPID, LTRIM(RTRIM(ISNULL(H.KODU,''))) AS KODU,
                     ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(H.UNVANI,''))),''), ISNULL(H.ACIKLAMA,'')) AS UNVAN,
                     H.HESAPTIPID, ISNULL(H.VADEGUN,0) AS VADEGUN,
                     LTRIM(RTRIM(ISNULL(H.DOVIZ,'TL'))) AS HDOVIZ,
                     Q.TARIH, ISNULL(Q.FISTURU,'') AS FISTURU,
                     ISNULL(Q.BELGENO,'') AS BELGENO, ISNULL(Q.ACIKLAMA,'') AS ACIKLAMA,
                     ISNULL(Q.BORC,0) AS BORC, ISNULL(Q.ALACAK,0) AS ALACAK,
                     ISNULL(Q.DBORC,0) AS DBORC, ISNULL(Q.DALACAK,0) AS DALACAK
              FROM MUH_HESAP H WITH (NOLOCK)
              JOIN dbo.FNCQ_QMUHMIZAN_FATURA(@T1, @T2, @FSTR) Q ON Q.HESAPID = H.HESAPID
              WHERE H.FIRMAID=@F AND H.HESAPTIPID IN (120, 320) AND ISNULL(H.SIL,0)=0
              ORDER BY H.HESAPID, Q.TARIH, Q.ISLEMID";

        // Tüm hareketleri çek (FIFO kapatma için çok dönemli geçmiş gerekli)
        var dt = Data.SpHelper.SorguTablo(hareketSql,
            ("@T1", "2000-01-01"), ("@T2", DateTime.Today.ToString("yyyy-MM-dd")),
            ("@FSTR", kullanici.FirmaId.ToString()), ("@F", kullanici.FirmaId));

        var sonuc = new List<CariYaslandirmaOzet>();

        // Every row in a group repeats the same account columns from the join, so the first row
        // supplies the header fields.
        foreach (var hesaplar in dt.Rows.Cast<System.Data.DataRow>().GroupBy(r => Data.DrUzanti.Tam(r, "HESAPID")))
        {
            var ilk = hesaplar.First();
            int tip = Data.DrUzanti.Tam(ilk, "HESAPTIPID");

            if (hesapTipId.HasValue && hesapTipId.Value > 0 && tip != hesapTipId)
                continue;

            // Doviz falls back to TL when the trimmed currency column is blank, a case the SQL
            // ISNULL alone does not cover.
            var o = new CariYaslandirmaOzet
            {
                HesapId = Data.DrUzanti.Tam(ilk, "HESAPID"),
                Kodu = Data.DrUzanti.Str(ilk, "KODU"),
                Unvan = Data.DrUzanti.Str(ilk, "UNVAN").Trim(),
                HesapTipId = tip,
                HesapTipAdi = hesapTipAdlari.TryGetValue(tip, out var ap) ? ap : tip.ToString(),
                Doviz = Data.DrUzanti.Str(ilk, "HDOVIZ").Length > 0 ? Data.DrUzanti.Str(ilk, "HDOVIZ") : "TL",
            };

            // Bir cari hesap tek para birimi olabilir; varsayılan TL kolonlar.
            bool yabanci = !o.Doviz.Equals("TL", StringComparison.OrdinalIgnoreCase);
            // Each open item is due on its transaction date plus this account-level term; a
            // missing term reads as 0, so the item falls due on its own date.
            int vadeGun = Data.DrUzanti.Tam(ilk, "VADEGUN");

            // Hangi taraf "borçlu"?
            //   Müşteri (120): BORC=tahakkuk/satış, ALACAK=tahsilat    → Bakiye=Borç-Alacak (+ ise borçluyuz)
            //   Tedarikçi (320): BORC=ödeme, ALACAK=tedarik/satış      → Bakiye=Alacak-Borç (+ ise borcumuz)
            bool musteri = tip == 120;

            // At most one of the two lists is non-empty at any time, because Kapat adds to its own
            // queue only after the opposite queue is exhausted.
            var borclar = new List<AcikGecici>();   // bizim tahakkukumuz tarafı (henüz kapanmamış)
            var alacaklar = new List<AcikGecici>(); // karşı taraf avans / önceki fazlalık

            foreach (DataRow r in hesaplar)
            {
                // Foreign-currency accounts use the DBORC/DALACAK columns and TL accounts the
                // local ones, so an account's amounts are never mixed across the two.
                decimal borcRaw = yabanci ? Data.DrUzanti.Ondalik(r, "DBORC") : Data.DrUzanti.Ondalik(r, "BORC");
                decimal alacakRaw = yabanci ? Data.DrUzanti.Ondalik(r, "DALACAK") : Data.DrUzanti.Ondalik(r, "ALACAK");
                // Example: a customer row with BORC 100 and ALACAK 30 gives 70, which opens new
                // debt. The same row on a supplier gives -70, which closes debt.
                decimal islem = musteri ? (borcRaw - alacakRaw) : (alacakRaw - borcRaw);
                // A row whose two sides net to zero changes nothing and is skipped.
                if (islem == 0) continue;

                // A null date falls back to today, so such an item ages as brand new.
                var g = new AcikGecici(
                    Convert.ToDateTime(r["TARIH"] == DBNull.Value ? DateTime.Today : r["TARIH"]),
                    Math.Abs(islem), Data.DrUzanti.Str(r, "BELGENO"), Data.DrUzanti.Str(r, "FISTURU"), Data.DrUzanti.Str(r, "ACIKLAMA"));

                // A positive amount first consumes advances and opens debt with the rest. A
                // negative amount closes the oldest debts first, and any excess becomes an
                // advance.
                if (islem > 0) Kapat(g, alacaklar, borclar);
                else Kapat(g, borclar, alacaklar);
            }

            foreach (var ad in borclar)
            {
                var vade = ad.Tarih.AddDays(vadeGun);
                // Example: a transaction on 1 March with a 30-day term falls due on 31 March. A
                // reference date of 15 April gives 15, which lands in 1-30 Gün Gecikmiş. A
                // reference date of 20 March gives -11, which lands in 0-30 Gün İçinde.
                int gecikmeGun = (referansTarih.Date - vade.Date).Days;
                // A due date equal to the reference date gives 0 and counts as upcoming, not
                // overdue.
                string grup = gecikmeGun > 0
                    ? gecikmeGun <= 30 ? "1-30 Gün Gecikmiş" : gecikmeGun <= 60 ? "31-60 Gün Gecikmiş" : gecikmeGun <= 90 ? "61-90 Gün Gecikmiş" : "90+ Gün Gecikmiş"
                    : -gecikmeGun <= 30 ? "0-30 Gün İçinde" : -gecikmeGun <= 60 ? "31-60 Gün İçinde" : -gecikmeGun <= 90 ? "61-90 Gün İçinde" : "90+ Gün Sonra";

                // The label string doubles as the bucket key, so any change to a label above must
                // be matched here; an unmatched label falls to GelecekGun90Uzeri through default.
                switch (grup)
                {
                    case "1-30 Gün Gecikmiş":    o.Gun1_30 += ad.Tutar; break;
                    case "31-60 Gün Gecikmiş":  o.Gun31_60 += ad.Tutar; break;
                    case "61-90 Gün Gecikmiş":  o.Gun61_90 += ad.Tutar; break;
                    case "90+ Gün Gecikmiş":    o.Gun90Uzeri += ad.Tutar; break;
                    case "0-30 Gün İçinde":     o.GelecekGun0_30 += ad.Tutar; break;
                    case "31-60 Gün İçinde":    o.GelecekGun31_60 += ad.Tutar; break;
                    case "61-90 Gün İçinde":    o.GelecekGun61_90 += ad.Tutar; break;
                    default:                    o.GelecekGun90Uzeri += ad.Tutar; break;
                }

                // Each aged item is also kept as a detail line carrying its remaining amount,
                // delay and bucket.
                o.AcikKalemler.Add(new CariYaslandirmaKalem
                {
                    IslemTarihi = ad.Tarih, VadeTarihi = vade, BelgeNo = ad.Belge,
                    FisTuru = ad.FisTuru, Aciklama = ad.Aciklama,
                    AcikTutar = ad.Tutar, GecikmeGun = gecikmeGun, YasGrubu = grup,
                });
            }

            // Opposite-side surplus that was never matched is reported as an advance, separate
            // from the aged buckets.
            o.Avans = alacaklar.Sum(x => x.Tutar);
            // An account is omitted when both Toplam and Avans are zero or negative.
            if (o.Toplam > 0 || o.Avans > 0) sonuc.Add(o);
        }

        return sonuc.OrderByDescending(x => x.Toplam).ToList();
    }

    /// <summary>
    /// Yeni işlemi, ters yönlü açık kuyruğunun baş taraflarına İSNAT et —
    /// artan kalırsa kendi kuyruğuna ekle. (0,005 tolerans: kuruş yuvarlama)
    /// </summary>
    private static void Kapat(AcikGecici yeni, List<AcikGecici> karsiKuyruk, List<AcikGecici> kendiKuyruk)
    {
        // Example: a new 100 against the queue [60, 70]. The 60 closes fully and is removed, the
        // remaining 40 reduces the 70 to 30, and nothing is left to add to the own queue.
        decimal kalan = yeni.Tutar;
        // 0.005 = yarım kuruş tolerans; "ekranda eksi/pozitif 0,01 taşıntı" sorununu önler
        while (kalan > 0.005m && karsiKuyruk.Count > 0)
        {
            var ilk = karsiKuyruk[0];
            decimal kapatilan = Math.Min(kalan, ilk.Tutar);
            kalan -= kapatilan;
            decimal ilkKalan = ilk.Tutar - kapatilan;
            // A head remainder of half a kuruş or less is removed instead of being kept as a tiny
            // open item.
            if (ilkKalan > 0.005m) karsiKuyruk[0] = ilk with { Tutar = ilkKalan };
            else karsiKuyruk.RemoveAt(0);
        }
        // A new amount is queued only when the opposite queue ran out and more than half a kuruş
        // remains.
        if (kalan > 0.005m) kendiKuyruk.Add(yeni with { Tutar = kalan });
    }
}
