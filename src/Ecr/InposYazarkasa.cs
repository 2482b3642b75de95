/*
 * Implements IYazarkasa for an INPOS m530 device by driving the static InposEcr calls. Every sale
 * first runs Hazirla. It moves the device into Sale state, adds the items and an optional receipt
 * discount, and cancels when the device total drifts from the expected total. Payments are then
 * added, with SatisBitir for single-payment sales or OdemeEkle per part for mixed ones. Tamamla
 * then polls until the receipt is finalized and reads its number, total and VAT. Failure paths
 * call Iptal to cancel the open sale and unlock the keys. Wait loops pump UI messages and check
 * Yazarkasa for cancellation and status text.
 */
using System.Runtime.InteropServices;

namespace ElmeMex.Masaustu.Ecr;

/// <summary>
/// INPOS m530 yazarkasa adaptörü (<c>InposEcr</c> üzerinden).
/// </summary>
public sealed class InposYazarkasa : IYazarkasa
{
    public string Ad => "INPOS m530";
    public bool Aktif => InposEcr.Aktif;

    /// <summary>
    /// Rejects the test before touching the device when the active flag is off or Sicil is not 12
    /// characters. The status and limit calls have their return codes ignored, and only their out
    /// values are shown.
    /// </summary>
    public (bool ok, string mesaj) BaglantiTest()
    {
        if (!Aktif) return (false, "Yazarkasa Aktif kapalı.");
        if (InposEcr.Sicil.Length != 12) return (false, "Sicil no 12 hane olmalı.");
        try
        {
            var bc = InposEcr.Baglan(20, 500);
            if (bc != EcrHata.Ok) return (false, $"Bağlanamadı: {bc} (detay {InposEcr.HataDetay()})");
            _ = InposEcr.Durum(out var d, out var s, 3000);
            _ = InposEcr.SatisLimiti(out var lim, 3000);
            // The limit arrives in kuruş and is divided by 100 for display, so 150000 shows as
            // 1,500.00 ₺.
            var mesaj = $"✓ Bağlandı · sürüm {InposEcr.Surum()} · durum {d}/{s} · limit {lim / 100.0:N2} ₺";
            InposEcr.Kapat();
            return (true, mesaj);
        }
        catch (Exception ex) { return (false, "Test hatası: " + ex.Message); }
    }

    /// <summary>Tek ödeme tipli yazarkasa fişi (nakit veya kart).</summary>
    public EcrSatisSonuc NakitSat(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus, long beklenenKurus,
        string kasiyer) => SatTek(kalemler, toplamIndirimKurus, beklenenKurus, EcrOdemeTipi.Cash, kasiyer, kartBekle: false);

    /// <summary>
    /// Same path as NakitSat, except that kartBekle is true, so Tamamla waits up to KartBekleMs
    /// instead of FisBekleMs.
    /// </summary>
    public EcrSatisSonuc KartSat(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus, long beklenenKurus,
        string kasiyer) => SatTek(kalemler, toplamIndirimKurus, beklenenKurus, EcrOdemeTipi.CreditCard, kasiyer, kartBekle: true);

    /// <summary>Karma ödeme (nakit + kart) tek cihaz fişi. Kart ödemelerinde her ödeme
    /// eklendikten sonra kart onayı beklenir.</summary>
    public EcrSatisSonuc ParcaliSat(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus, long beklenenKurus,
        IReadOnlyList<(EcrOdemeTipi tip, long kurus)> odemeler, string kasiyer)
    {
        // The same result object is returned on every path; Hata marks it unsuccessful and stores
        // the message.
        var s = new EcrSatisSonuc();
        if (odemeler.Count == 0) return s.Hata("Ödeme yok.");
        try
        {
            if (!Hazirla(kalemler, toplamIndirimKurus, beklenenKurus, kasiyer, out var satir, out var cihazKurus, out var hataMsg))
                return s.Hata(hataMsg);

            // Parts of zero or negative kuruş are dropped before the totals are compared.
            var parcalar = odemeler.Where(o => o.kurus > 0).ToList();
            // This is the device total minus the sum of payments. For example, a device total of
            // 10003 with payments 5000 and 5000 gives 3, so the last part becomes 5003.
            // Differences above 5 are sent unchanged.
            var enKucuk = cihazKurus - parcalar.Sum(o => o.kurus);
            // 5 kuruşa kadar olan fark son ödemeye eklenir.
            if (enKucuk != 0 && Math.Abs(enKucuk) <= 5 && parcalar.Count > 0)
            {
                var son = parcalar.Count - 1;
                var duzeltilmis = parcalar[son].kurus + enKucuk;
                // The adjustment is skipped if it would make the last part zero or negative. For
                // example, a last part of 2 with a difference of -5 gives -3, so nothing changes.
                if (duzeltilmis > 0) parcalar[son] = (parcalar[son].tip, duzeltilmis);
            }

            var kartVar = false;

            // Payments go to the device in the given order. After each card payment the loop waits
            // for card approval before adding the next part.
            foreach (var (tip, kurus) in parcalar)
            {
                var od = InposEcr.OdemeEkle(tip, (ulong)kurus);
                if (od != EcrHata.Ok) { Iptal(); return s.Hata($"Ödeme eklenemedi ({tip} {kurus / 100.0:N2}): {od} (detay {InposEcr.HataDetay()})"); }
                if (tip == EcrOdemeTipi.CreditCard)
                {
                    kartVar = true;
                    var kartHata = KartIslemiBekle();
                    if (kartHata != null) { Iptal(); return s.Hata(kartHata); }
                }
            }
            // kartVar selects the longer card timeout in Tamamla when any part was a card payment.
            Tamamla(kartVar, satir, cihazKurus, s);
            return s;
        }
        catch (Exception ex) { Iptal(); return s.Hata("Yazarkasa hatası: " + ex.Message); }
    }

    // ------------------------------------------------------------------ akış

    private static EcrSatisSonuc SatTek(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus,
        long beklenenKurus, EcrOdemeTipi odeme, string kasiyer, bool kartBekle)
    {
        var s = new EcrSatisSonuc();
        try
        {
            if (!Hazirla(kalemler, toplamIndirimKurus, beklenenKurus, kasiyer, out var satir, out var cihazKurus, out var hata))
                return s.Hata(hata);

            // Closes the sale with the single payment type; the receipt itself is awaited in
            // Tamamla.
            var b = InposEcr.SatisBitir(odeme);
            if (b != EcrHata.Ok)
            {
                Iptal(); // bitirilemeyen satış yarım kalır — yazarkasa satışını iptal et
                return s.Hata("Satış sonlandırılamadı: " + b + " (detay " + InposEcr.HataDetay() + ")");
            }
            Tamamla(kartBekle, satir, cihazKurus, s);
            return s;
        }
        catch (Exception ex)
        {
            Iptal();
            return s.Hata("Yazarkasa hatası: " + ex.Message);
        }
    }

    /// <summary>Cihazı satışa hazırlar, kalemleri ve varsa fiş indirimini ekler. Cihaz toplamı
    /// beklenen toplamdan eşikten fazla farklıysa satış fiş kesilmeden iptal edilir.</summary>
    private static bool Hazirla(IReadOnlyList<EcrSatisKalem> kalemler, long toplamIndirimKurus,
        long beklenenKurus, string kasiyer, out long[] satir, out long cihazToplamKurus, out string hata)
    {
        // The out values are set first so that every early return leaves them defined.
        satir = Array.Empty<long>();
        cihazToplamKurus = 0;
        hata = "";
        // An empty basket is rejected before any device call.
        if (kalemler.Count == 0) { hata = "Sepet boş."; return false; }

        var b = InposEcr.Durum(out var d, out var sd, 3000);
        // A connection error or an Idle status triggers a reconnect, and the status is read again
        // afterwards.
        if (b == EcrHata.Connection || d == EcrDurum.Idle)
        {
            b = InposEcr.Baglan(30, 700);
            if (b != EcrHata.Ok) { hata = "Cihaza bağlanılamadı: " + b; return false; }
            InposEcr.Durum(out d, out sd, 3000);
        }
        // When the device asks for login, one login is attempted. A second one follows only if the
        // first leaves it reporting ZReportRequired.
        if (d == EcrDurum.Login)
        {
            InposEcr.Login(5000);
            InposEcr.EcrDurumu(out d, 3000);
            // Cihaz rapor bekliyorsa oturum bir kez daha açılmaya çalışılır.
            if (d == EcrDurum.ZReportRequired)
            {
                InposEcr.Login(5000);
                InposEcr.EcrDurumu(out d, 3000);
            }
        }
        if (d == EcrDurum.Sale)
        {
            // Önceki satıştan kalan açık işlem iptal edilir.
            var bi = InposEcr.SatisIptal(5000);
            InposEcr.EcrDurumu(out d, 3000);
            // The sale is aborted if the cancel call failed or the device still reports Sale,
            // since a new sale would build on the leftover items.
            if (bi != EcrHata.Ok || d == EcrDurum.Sale) { hata = $"Cihazda önceki satıştan kalma açık bir işlem var ve iptal edilemedi ({bi}, durum {d}). Cihazı kontrol edin (ekranındaki tutarı silin / İPTAL tuşuna basın) ve tekrar deneyin — aksi halde eski kalemler yeni satışın üstüne eklenip TUTAR İKİ KATINA ÇIKABİLİR."; return false; }
        }
        // A sale is started only from Idle or MainMenu. Any other state falls through to the Sale
        // check below.
        if (d == EcrDurum.Idle || d == EcrDurum.MainMenu)
        {
            b = InposEcr.SatisBaslat(5000);
            if (b != EcrHata.Ok) { hata = "Satış başlatılamadı: " + b + " (detay " + InposEcr.HataDetay() + ")"; return false; }
        }
        InposEcr.EcrDurumu(out d, 3000);
        if (d != EcrDurum.Sale) { hata = "Cihaz satış konumuna gelmedi (" + d + ")."; return false; }
        // The device keys stay locked from here on. Failure paths unlock them through Iptal, and
        // Tamamla unlocks them when it finishes.
        InposEcr.TuslariKilitle();
        // The cashier name is sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(kasiyer)) InposEcr.KasiyerAdi(kasiyer, 3000);

        // The device returns a running total after each item, and each line amount is the
        // increase. For example, running totals of 1500 and 2700 give satir 1500 and 1200.
        satir = new long[kalemler.Count];
        var onceki = 0UL;
        for (var i = 0; i < kalemler.Count; i++)
        {
            var k = kalemler[i];
            // The item discount is sent as an absolute kuruş amount with a rate of 0. The quantity
            // is in thousandths, as the check below divides by 1000.
            var kalem = new EcrKalem
            {
                unitPrice = k.BirimKurus,
                multiplier = k.MiktarMilli,
                discountRate = 0,
                discountAmount = k.IndirimKurus,
                name = InposEcr.Ad97(k.Ad),
                section = k.Section,
                unit = (int)k.Birim,
            };
            var br = InposEcr.KalemEkle(ref kalem, out var toplam, 5000);
            if (br != EcrHata.Ok) { Iptal(); hata = $"Kalem eklenemedi ({k.Ad}): {br} (detay {InposEcr.HataDetay()})"; return false; }
            satir[i] = (long)(toplam.totalAmount - onceki);
            onceki = toplam.totalAmount;
        }
        var guncel = onceki;
        // Fiş indirimi cihaza ayrı bir indirim satırı olarak iletilir.
        if (toplamIndirimKurus > 0)
        {
            // The discount line has a price of 0 and a multiplier of 1000 (one unit), and it uses
            // the first item's section.
            var ind = new EcrKalem
            {
                unitPrice = 0,
                multiplier = 1000,
                discountRate = 0,
                discountAmount = (ulong)toplamIndirimKurus,
                name = InposEcr.Ad97("FİŞ İNDİRİMİ"),
                section = kalemler[0].Section,
                unit = 0,
            };
            var br = InposEcr.KalemEkle(ref ind, out var toplam, 5000);
            if (br != EcrHata.Ok) { Iptal(); hata = "Fiş indirimi uygulanamadı: " + br; return false; }
            guncel = toplam.totalAmount;
        }
        // This holds the device total after the discount, or the item total when there is no
        // discount.
        cihazToplamKurus = (long)guncel;

        var fark = cihazToplamKurus - beklenenKurus;
        // The allowed difference grows with the item count within 2 to 5 kuruş: 1 item gives 2, 3
        // items give 3 and 8 items give 5.
        var esik = Math.Clamp(kalemler.Count, 2, 5); // kalem sayısı kadar, 5 kuruşta tavan
        // A non-positive expected total skips the comparison entirely.
        if (beklenenKurus > 0 && fark != 0 && Math.Abs(fark) > esik)
        {
            Iptal();
            // Hangi kalem farkı yarattı — kalem bazlı teşhis.
            var kalemFarklari = new List<string>();
            for (int i = 0; i < kalemler.Count; i++)
            {
                var k = kalemler[i];
                // The expected line amount is unit price times thousandths over 1000, truncated,
                // minus the discount. For example, 1250 × 2000 / 1000 − 100 = 2400.
                var beklenen = (long)(k.BirimKurus * k.MiktarMilli / 1000UL - k.IndirimKurus);
                if (satir[i] != beklenen)
                    kalemFarklari.Add($"  •  {k.Ad}  (kısım {k.Section}):  cihaz {satir[i] / 100.0:N2} ₺  /  beklenen {beklenen / 100.0:N2} ₺");
            }
            // If every line matches, the message attributes the gap to the receipt discount step
            // instead of listing items.
            hata = $"Cihaz toplamı ({cihazToplamKurus / 100.0:N2} ₺) satış ekranı toplamından ({beklenenKurus / 100.0:N2} ₺) FARKLI — " +
                "fiş kesilmeden iptal edildi." +
                (kalemFarklari.Count > 0
                    ? "\n\nFarkı yaratan kalem(ler) — cihazda BU KISIMLARIN vergi tanımını (KDV / KNV) ve stok kartındaki ÖKC Kısım eşlemesini kontrol edin:\n" + string.Join("\n", kalemFarklari)
                    : "\n\nKalem tutarları tek tek tutuyor; fark fiş/toplam indirimi adımında oluştu — cihazın indirim/yuvarlama ayarını kontrol edin.");
            return false;
        }
        return true;
    }

    /// <summary>Cihazın bildirdiği satış durumunun hata metni; hata değilse null.</summary>
    private static string? SatisDurumHata(SatisDurum ss) => ss switch
    {
        SatisDurum.InvalidAmount => "Cihaz 'Geçersiz Tutar' bildirdi — fiş kesilmedi. Ekran toplamı ile cihaz toplamı uyuşmuyor (kısım/vergi tanımlarını kontrol edin).",
        SatisDurum.UndefinedSection => "Cihazda tanımsız ÖKC kısmı — fiş kesilmedi.",
        SatisDurum.InvalidSectionOfPluItem => "Kalemin ÖKC kısmı cihazda geçersiz — fiş kesilmedi.",
        SatisDurum.InvalidVatRateOfPluItem => "Kalemin KDV oranı cihaz kısmıyla uyuşmuyor — fiş kesilmedi.",
        SatisDurum.UndefinedVatRate => "Cihazda tanımsız KDV oranı — fiş kesilmedi.",
        SatisDurum.LimitReachedWithLastItem or SatisDurum.LimitReachedWithAddedAmount => "Cihaz satış limiti aşıldı — fiş kesilmedi.",
        SatisDurum.UndefinedPluItem => "Cihazda tanımsız ürün — fiş kesilmedi.",
        _ => null,
    };

    /// <summary>POS'ta kartın okutulması / onaylanması için bekleme süresi.</summary>
    private const int KartBekleMs = 180_000;
    /// <summary>Nakit fiş kesimi için bekleme süresi.</summary>
    private const int FisBekleMs = 60_000;

    /// <summary>Kart ödemesinin cihazda sürmesini bekler; hata varsa mesajını, işlem
    /// ilerlediyse null döner.</summary>
    private static string? KartIslemiBekle()
    {
        // Polls about every 150 ms for up to KartBekleMs and returns null as soon as the card step
        // has moved on. Cancellation, card rejection, device error, an unusable device and
        // refusing sale statuses each return their message.
        var son = DateTime.UtcNow.AddMilliseconds(KartBekleMs);
        while (DateTime.UtcNow < son)
        {
            if (Yazarkasa.IptalIstendi()) return "İşlem kasiyer tarafından iptal edildi — fiş kesilmedi.";
            _ = InposEcr.SatisDurumu(out var ss, out _, out _, 1500);
            _ = InposEcr.EcrDurumu(out var dd, 1500);
            if (dd == EcrDurum.SaleWithCardPaymentCanceled) return "Kart ödemesi ONAYLANMADI / iptal edildi — fiş kesilmedi.";
            if (dd == EcrDurum.Error) return $"Cihaz hata durumunda (detay {InposEcr.HataDetay()}) — fiş kesilmedi.";
            if (dd == EcrDurum.NotUsable) return "Cihaz kullanılamıyor (yazıcı kağıdı bitmiş olabilir) — fiş kesilmedi.";
            if (SatisDurumHata(ss) is { } hata) return hata;
            // Cihaz artık kart işleminde değilse beklemeyi bitir
            if (ss != SatisDurum.WaitingForTransactionCompleted
                && dd is not (EcrDurum.Printing or EcrDurum.PrintingPaymentReceipt or EcrDurum.AwaitMemsDump)) return null;
            var mesaj = "Kart bekleniyor — müşteri kartı okutmalı…";
            // The remaining whole seconds are shown together with the raw device and sale states.
            Yazarkasa.Durum($"{mesaj}\n{(int)(son - DateTime.UtcNow).TotalSeconds} sn  ·  cihaz: {dd} / {ss}");
            Bekle(150);
        }
        return "Kart işlemi zaman aşımına uğradı (banka onayı gelmedi) — fiş kesilmedi.";
    }

    /// <summary>
    /// Busy-waits while calling DoEvents every 40 ms, so the calling thread's window messages and
    /// the cancel button keep working during device waits.
    /// </summary>
    private static void Bekle(int ms)
    {
        var son = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < son) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(40); }
    }

    /// <summary>Fiş kesiminin cihazda tamamlanmasını bekler; fiş no, toplam ve KDV tutarını
    /// cihazdan okuyup sonuca yazar. Cihaz toplamı kalem toplamından farklıysa uyarı eklenir.</summary>
    private static void Tamamla(bool kartBekle, long[] satir, long onayliKurus, EcrSatisSonuc s)
    {
        // Card sales get the 3-minute limit and cash sales the 1-minute one.
        var son = DateTime.UtcNow.AddMilliseconds(kartBekle ? KartBekleMs : FisBekleMs);
        EcrFisNo fisNo = default;
        EcrToplam model = default;
        var bitti = false;
        while (DateTime.UtcNow < son)
        {
            if (Yazarkasa.IptalIstendi())
            {
                Iptal();
                s.Hata("İşlem kasiyer tarafından iptal edildi — fiş kesilmedi.");
                return;
            }
            _ = InposEcr.SatisDurumu(out var ss, out var toplam, out var no, 1500);
            // The receipt number is kept once it is non-zero. A total is kept only when it is
            // non-zero, so later empty reads do not erase it.
            if (no.receiptNo != 0)
            {
                fisNo = no;
                if (toplam.totalAmount != 0) model = toplam;
            }
            // DataFinalized ends the wait as a success before the device state is checked.
            if (ss == SatisDurum.DataFinalized) { bitti = true; break; }

            _ = InposEcr.EcrDurumu(out var ecr, 1500);
            if (ecr == EcrDurum.SaleWithCardPaymentCanceled)
            { Iptal(); s.Hata("Kart ödemesi ONAYLANMADI / iptal edildi — fiş kesilmedi."); return; }

            if (ecr == EcrDurum.Error)
            { Iptal(); s.Hata($"Cihaz hata durumunda (detay {InposEcr.HataDetay()}) — fiş kesilmedi."); return; }
            // Here the keys are unlocked without cancelling the sale, and the result reports the
            // receipt as not recorded.
            if (ecr == EcrDurum.NotUsable)
            {
                InposEcr.TuslariAc();
                s.Hata("Cihaz kullanılamıyor (yazıcı kağıdı bitmiş olabilir) — fiş kaydedilmedi.");
                return;
            }
            if (SatisDurumHata(ss) is { } hata) { Iptal(); s.Hata(hata); return; }

            // Returning to the main menu is taken as the receipt having been processed.
            if (ecr == EcrDurum.MainMenu) { bitti = true; break; } // fiş işlendi → ana menü
            var mesaj = kartBekle ? "Kart bekleniyor — müşteri kartı okutmalı…" : "Yazarkasa fişi kesiliyor…";
            Yazarkasa.Durum($"{mesaj}\n{(int)(son - DateTime.UtcNow).TotalSeconds} sn  ·  cihaz: {ecr} / {ss}");
            Bekle(150);
        }
        // On timeout the sale is cancelled and reported as not recorded.
        if (!bitti)
        {
            Iptal();
            s.Hata("Cihazdan işlem onayı alınamadı (zaman aşımı) — fiş kaydedilmedi.");
            return;
        }

        // Kesilen fişin verisini oku; başarısızsa SatisDurumu'ndaki kalır.
        if (InposEcr.FisVerisi(ref fisNo, out var fis, 5000) == EcrHata.Ok && fis.totalAmount != 0)
            model = fis;
        // KDV: KDV veri tablosundaki 8 oranın toplamı; okunamazsa fişteki KDV kullanılır.
        _ = InposEcr.KdvVerisi(out var kdv, 5000);
        // Sums the eight VAT amounts from the table. When the sum is zero, the receipt's totalVat
        // is used further down.
        var vektorKdv = 0L;
        for (var k = 0; k < 8; k++) vektorKdv += (long)kdv.vatAmounts[k];
        InposEcr.TuslariAc();
        // Falls back to the device's item total when no receipt total could be read.
        var toplamKurus = model.totalAmount != 0 ? (long)model.totalAmount : onayliKurus;
        s.Basarili = true;
        s.FisNo = fisNo.receiptNo;
        s.ZNo = fisNo.zNo;
        s.ToplamKurus = toplamKurus;
        s.KdvKurus = vektorKdv > 0 ? vektorKdv : (long)model.totalVat;
        s.SatirKurus = satir;
        // Cihaz fişi kalem toplamından farklı basıldıysa uyar.
        if (onayliKurus > 0 && toplamKurus != onayliKurus)
            s.UyariMesaj = $"Cihaz fişi ({toplamKurus / 100.0:N2} ₺) kalem toplamından ({onayliKurus / 100.0:N2} ₺) FİŞ SONUNDA farklı basıldı! " +
                "Cihaz kısım vergi tanımlarını (KDV/KNV) kontrol edin. Kayıt cihaz fişi tutarıyla yapıldı.";
    }

    /// <summary>
    /// Each device call is guarded on its own so that the key unlock runs even if cancelling
    /// throws. The 600 ms pause keeps pumping messages.
    /// </summary>
    private static void Iptal()
    {
        try { InposEcr.SatisIptal(5000); } catch { /* açık satış olmayabilir */ }
        try { InposEcr.TuslariAc(); } catch { }
        Bekle(600);
    }
}
