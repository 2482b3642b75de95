/*
 * Issues a fiscal receipt on the cash register for a sale when the register is active, and returns
 * false only when the caller must cancel the payment. Kes first totals the payment rows in TL by
 * type. It then picks one of three device calls (cash, single card or split) or skips the receipt.
 * KalemleriHazirla turns the sale lines into register items, and ParcaliOdemeler builds the split
 * payment list. The chosen call runs inside a wait dialog, and card failures can be retried in a
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Ecr;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Yazarkasa ile fiş kesimini tüm satış ekranlarından ortak yapan yardımcı.
    /// </summary>
    public static class EcrSatisYardimci
    {
        /// <summary>
        /// Tutar is the line total in TL and drives the receipt; a negative total is treated as a
        /// return and a zero total is skipped when items are prepared.
        /// </summary>
        public sealed record Kalem(int StokId, string Ad, decimal Adet, decimal BirimFiyat, decimal Tutar);

        /// <summary>
        /// Yazarkasa pasifse hiçbir şey yapmadan true döner.
        /// Aktifse fiş kestirir; BAŞARISIZ olursa false döner —
        /// çağıran ödemeyi/satışı iptal etmeli.
        /// fisNo: kesilen fişin numarası; fiş kesilmediyse 0.
        /// </summary>
        public static bool Kes(IWin32Window sahip, IReadOnlyList<Kalem> satirlar,
            IReadOnlyList<SatisOdemeRow> odemeler, out uint fisNo)
        {
            // fisNo stays 0 on every path that ends without a successful device result, including
            // the early true returns.
            fisNo = 0;
            if (!ElmeMex.Masaustu.Ecr.Yazarkasa.Aktif)
                return true;

            // Ödeme TÜRLERİ TL karşılığıyla toplanır (nakit, kart, açık hesap).
            static decimal Tl(SatisOdemeRow r) =>
                !string.Equals((r.Doviz ?? "TL").Trim(), "TL", StringComparison.OrdinalIgnoreCase)
                    ? decimal.Round(r.Tutar * (r.Kur > 0 ? r.Kur : 1m), 2, MidpointRounding.AwayFromZero)
                    : r.Tutar;
            // IslemTipi 1, 2 and 3 are cash, card and open account, the same mapping
            // ParcaliOdemeler uses. Foreign-currency rows are converted: 10 USD at Kur 32.456
            // becomes 324.56 TL.
            decimal nakit = odemeler.Where(r => r.IslemTipi == 1).Sum(Tl);
            decimal kart = odemeler.Where(r => r.IslemTipi == 2).Sum(Tl);
            decimal acik = odemeler.Where(r => r.IslemTipi == 3).Sum(Tl);
            // Counts card rows from the screen, because the single-card path carries only one card
            // charge; two card rows go down the split path.
            int ekranKart = odemeler.Count(r => r.IslemTipi == 2 && r.Tutar > 0m);
            bool tekNakit = nakit > 0m && kart == 0m && acik == 0m;
            bool ecrKart = kart > 0m && nakit == 0m && acik == 0m && ekranKart <= 1;
            // Veresiye ÖKC Fişi parametresi aktifse yalnız açık hesaplı satışta da
            // yazarkasa fiş keser.
            bool acikFis = nakit == 0m && kart == 0m && acik > 0m
                && ParamServis.Bool("Veresiye ÖKC Fişi", false);
            // Split covers any mix of types, card with more than one card row, and
            // open-account-only when the parameter is on. With no payments, or open-account-only
            // with the parameter off, all three flags are false and no receipt is cut.
            bool ecrParcali = !tekNakit && !ecrKart && (nakit > 0m || kart > 0m || acikFis);
            // Kapsam dışı ödeme: fiş kesilmez.
            if (!tekNakit && !ecrKart && !ecrParcali)
                return true;
            // Tek nakit ödemede yazarkasaya gönderim kapalıysa fiş kesilmez.
            if (tekNakit && !SatisForm.EcrGonderAcik) return true;

            // A mapping error aborts before any device call, so nothing reaches the register for a
            // sale with unmapped items.
            var (ecrKalemler, indKurus, beklenenKurus, haritaHata) = KalemleriHazirla(satirlar);
            if (haritaHata != null)
            {
                Mesaj.Hata(sahip, "Yazarkasa: " + haritaHata, "CyvoDor");
                return false;
            }
            // Reached when every line total rounds to zero kuruş; there is nothing to print, so
            // the sale goes on.
            if (ecrKalemler.Count == 0)
                return true;

            // Parçalı yol: ödeme türleri ve tutarları cihaza ayrı ayrı gönderilir.
            List<(EcrOdemeTipi Tip, long Kurus)>? parcaliOdemeler = null;
            // The split list is built only for the split path; the other calls do not take it.
            if (ecrParcali)
            {
                var (p, pHata) = ParcaliOdemeler(odemeler);
                if (pHata != null)
                {
                    Mesaj.Hata(sahip, "Yazarkasa: " + pHata, "CyvoDor");
                    return false;
                }
                parcaliOdemeler = p;
            }

            // Uses the active waiter's name if non-empty, otherwise the logged-in user's full
            // name, otherwise an empty string.
            string kasiyer = RestoranOturum.AktifGarson?.Adi is { Length: > 0 } garson
                             ? garson
                             : Auth.Oturum.Kullanici?.AdSoyad ?? "";
            while (true)
            {
                // A new dialog is created on each retry; it runs the chosen device call and holds
                // its result and the cancel request.
                using var bekleme = new EcrBeklemeForm(
                    (ecrKart || ecrParcali) ? "Kart bekleniyor — müşteri kartı okutmalı…"
                                            : "Yazarkasa fişi kesiliyor…",
                    () => ecrParcali
                        ? ElmeMex.Masaustu.Ecr.Yazarkasa.Saglayici.ParcaliSat(
                            ecrKalemler, indKurus, beklenenKurus, parcaliOdemeler, kasiyer)
                        : ecrKart
                            ? ElmeMex.Masaustu.Ecr.Yazarkasa.Saglayici.KartSat(
                                ecrKalemler, indKurus, beklenenKurus, kasiyer)
                            : ElmeMex.Masaustu.Ecr.Yazarkasa.Saglayici.NakitSat(
                                ecrKalemler, indKurus, beklenenKurus, kasiyer));
                // These static hooks let the device code report status to this dialog and poll its
                // cancel flag; the finally clears them so later calls never touch a disposed
                // dialog.
                ElmeMex.Masaustu.Ecr.Yazarkasa.DurumBildir = bekleme.DurumYaz;
                ElmeMex.Masaustu.Ecr.Yazarkasa.IptalKontrol = () => bekleme.IptalIstek;
                try { bekleme.ShowDialog(sahip); }
                finally { ElmeMex.Masaustu.Ecr.Yazarkasa.DurumBildir = null; ElmeMex.Masaustu.Ecr.Yazarkasa.IptalKontrol = null; }

                // A null result means the dialog closed without the call returning, which is
                // treated as a failure.
                var sonuc = bekleme.Sonuc
                            ?? new EcrSatisSonuc().Hata("Yazarkasadan yanıt alınamadı.");
                if (sonuc.Basarili)
                {
                    fisNo = sonuc.FisNo;
                    if (sonuc.UyariMesaj.Length > 0)
                        Mesaj.Uyari(sahip, "Yazarkasa uyarısı:\n\n" + sonuc.UyariMesaj, "CyvoDor");
                    return true;
                }
                // A user cancel is reported and ends the loop without retry, even for card
                // payments.
                if (bekleme.IptalIstek)
                {
                    Mesaj.Uyari(sahip, "Yazarkasa işlemi İPTAL edildi — fiş kesilmedi, ödeme alınmadı.", "CyvoDor");
                    return false;
                }
                // Kart işlemi (tek ya da parçalı): tekrar kart okutup denemeden
                // sessiz iptale düşülmez — kullanıcı yeniden deneme ya da çıkmayı seçer.
                if ((ecrKart || ecrParcali) && Mesaj.Onay(sahip,
                        "Yazarkasa — fiş kesilmedi:\n\n" + sonuc.HataMesaj
                        + "\n\nKart işlemi YENİDEN denensin mi?", "CyvoDor"))
                    continue;
                // For card paths the error text was already shown in the retry question, so a
                // declined retry returns false without a second message.
                if (!(ecrKart || ecrParcali))
                    Mesaj.Hata(sahip, "Yazarkasa — fiş kesilmedi:\n\n" + sonuc.HataMesaj, "CyvoDor");
                return false;
            }
        }

        /// <summary>Satır adet/fiyatlarından ÖKC kalemleri (kısım, 1/1000 adet,
        /// kuruş indirim payı) + iade kuruşu + iade düşülmüş beklenen toplam.
        /// haritaHata != null ⇒ kalemler geçersiz.</summary>
        private static (List<EcrSatisKalem> kalemler, long indKurus, long beklenenKurus, string? haritaHata) KalemleriHazirla(IReadOnlyList<Kalem> satirlar)
        {
            // Maps each stock id to a register section number and a reason text; a section below 1
            // stops the whole item list.
            var harita = ElmeMex.Masaustu.Satis.SatisServis.OkcKisimHaritasi(satirlar.Select(s => s.StokId));
            var kalemler = new List<EcrSatisKalem>();
            long iadeKurus = 0, indBeklenen = 0;
            foreach (var s in satirlar)
            {
                // Line totals are converted to whole kuruş first; this value is what the item must
                // print as after its discount.
                long satirKurus = (long)Math.Round(s.Tutar * 100m, MidpointRounding.AwayFromZero);
                if (satirKurus == 0) continue;
                if (satirKurus < 0) { iadeKurus += -satirKurus; continue; }
                if (!harita.TryGetValue(s.StokId, out var k)) k = (0, "ürün bilgisi okunamadı");
                if (k.kisim < 1)
                    return (null, 0, 0, $"“{s.Ad}” için ÖKC kısmı çözülemedi: {k.ad}.\n"
                        + "Menü ürün kartında ÖKC Kısım seçin ya da menü grubuna POS Grubu tanımlayın.");
                decimal adet = s.Adet > 0m ? s.Adet : 1m;
                // Quantity is sent in thousandths and is never below 1: 0.5 becomes 500, and a
                // zero or negative Adet counts as 1.
                uint mikt = Math.Max(1u, (uint)Math.Round(adet * 1000m, MidpointRounding.AwayFromZero));
                ulong br = (ulong)Math.Max(0m, Math.Round(s.BirimFiyat * 100m, MidpointRounding.AwayFromZero));
                // The unit price times quantity can fall short of the line total. For example, 3 ×
                // 3.33 for a 10.00 line gives 999 against 1000 kuruş.
                long lineCents = (long)(br * mikt / 1000ul);
                if (lineCents < satirKurus)
                {
                    // Ceiling division raises the unit price so the printed amount covers the line
                    // total and the discount is never negative. In that example br becomes 334,
                    // lineCents 1002 and IndirimKurus 2.
                    br = (ulong)((satirKurus * 1000L + mikt - 1) / mikt);
                    lineCents = (long)(br * mikt / 1000ul);
                }
                kalemler.Add(new EcrSatisKalem
                {
                    Ad = s.Ad,
                    BirimKurus = br,
                    MiktarMilli = mikt,
                    IndirimKurus = (ulong)(lineCents - satirKurus),
                    Section = (byte)k.kisim,
                    Birim = EcrBirim.Quantity,
                });
                // Only positive lines are summed here; returns are kept apart and subtracted at
                // the end.
                indBeklenen += satirKurus;
            }
            // Example: sales of 5000 kuruş and returns of 1200 give 1200 as the return amount and
            // 3800 as the expected total; returns above sales are rejected.
            if (iadeKurus > indBeklenen)
                return (null, 0, 0, "İade satırları satış toplamını aşıyor — yazarkasada fiş kesilemez.");
            return (kalemler, iadeKurus, indBeklenen - iadeKurus, null);
        }

        /// <summary>Parçalı ödeme türleri: nakit → Cash, kart → CreditCard,
        /// açık hesap → OpenAccount.
        /// tipHata != null ⇒ geçerli tür/tutar yok.</summary>
        private static (List<(EcrOdemeTipi Tip, long Kurus)>? turler, string? tipHata) ParcaliOdemeler(IReadOnlyList<SatisOdemeRow> rows)
        {
            // Each row with a positive amount becomes one entry, so two card rows stay as two
            // separate card charges.
            var turler = new List<(EcrOdemeTipi Tip, long Kurus)>();
            foreach (var r in rows)
            {
                if (r.Tutar <= 0m) continue;
                decimal tl = !string.Equals((r.Doviz ?? "TL").Trim(), "TL", StringComparison.OrdinalIgnoreCase)
                    ? decimal.Round(r.Tutar * (r.Kur > 0 ? r.Kur : 1m), 2, MidpointRounding.AwayFromZero)
                    : r.Tutar;
                string tur = (r.OdemeTuru ?? "").ToUpperInvariant();
                EcrOdemeTipi tip;
                // IslemTipi is checked before the type name, and the first match wins; a row
                // matching no type fails the whole list rather than being dropped.
                if (r.IslemTipi == 1 || tur.Contains("NAKIT") || tur.Contains("NAKİT"))
                    tip = EcrOdemeTipi.Cash;
                else if (r.IslemTipi == 2 || tur.Contains("KART"))
                    tip = EcrOdemeTipi.CreditCard;
                else if (r.IslemTipi == 3 || tur.Contains("AÇIK") || tur.Contains("ACIK"))
                    tip = EcrOdemeTipi.OpenAccount;
                else
                    return (null, $"“{r.OdemeTuru}” parçalıda yazarkasada desteklenmiyor (Nakit/Kart/Açık Hesap).");
                // A positive amount that rounds to zero kuruş is skipped without error.
                long kurus = (long)Math.Round(tl * 100m, MidpointRounding.AwayFromZero);
                if (kurus > 0) turler.Add((tip, kurus));
            }
            return turler.Count > 0 ? (turler, null)
                                    : (null, "Geçerli parçalı ödeme (Nakit/Kart/Açık Hesap) bulunamadı.");
        }
    }
}
