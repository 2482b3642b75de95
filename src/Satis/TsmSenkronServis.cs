/*
 * Keeps open restaurant checks (ADISYON rows) in step with orders on waiters' mobile devices,
 * reached through TsmApi, and uses RESTORAN_TSMSIPARIS as the mapping table. Tetikle throttles
 * runs and lets only one run at a time. Calistir then reads the active mappings, refreshes their
 * state from the device's LOCKED and CLOSED lists and books device payments onto checks. After
 * that it creates, updates or deletes device orders so they match what each open check still owes.
 * SiparisOlustur turns a check's unpaid lines into a request, and the SHA-256 fingerprint of that
 * request (Imza) decides whether an update is sent at all. Mappings whose device outcome is
 * unknown are marked BELIRSIZ and reattached by Kurtar on a later run, while per-check problems
 * collect in the shared Hatalar dictionary.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// TSM mobil cihaz entegrasyonu — masa/adisyon senkronu.
///
/// PUNTO'nun adisyon/masa YAPISINI DEĞİŞTİRMEZ. Her pulse'ta açık adisyonların durumu
/// RESTORAN_TSMSIPARIS tablosunda tutulan TSM siparişleriyle EŞLENİR.
///
/// Akış her pulse'ta iki parça:
///  1. Cihazda artık kilitli olmayan LOCKED sipariş → OPEN.
///     Cihaz CLOSED (garson ödedi) → ödeme kalemleri işlenip adisyon kapatılır, eşleme kapatılır.
///  2. Açık adisyonlardan hedef istek üretilir ve eşlemeyle farklıysa: masa henüz cihazda
///     yoksa SİPARİŞ olarak gönderilir; masa cihazda açıksa (OPEN) cihazdaki sipariş
///     güncellenir; LOCKED ise DOKUNULMAZ. Masa açık adisyonlardan düşmüşse OPEN sipariş
///     silinir; LOCKED sipariş silinmez, hata listesinde bildirilir.
///
/// Cihazın "ödedim" dediği masanın adisyonu kasada zaten kapalıysa adisyon ellenmez;
/// çift tahsilat riski olursa log + hata bayrağı.
/// </summary>
public static class TsmSenkronServis
{
    /// <summary>
    /// In-memory copy of one active RESTORAN_TSMSIPARIS row. Calistir changes Durum, TsmId and Imza
    /// as it goes, so later steps of the same run see the new state without rereading the table.
    /// </summary>
    private sealed class Esleme
    {
        public int Id, FisCounter, TsmNo;
        /// <summary>
        /// Durum holds OPEN, LOCKED, CLOSED or ERROR as reported by the device, plus BELIRSIZ
        /// (outcome unknown) and KAPANDI (paid, not yet marked processed). TsmId stays empty until
        /// the device has assigned an id.
        /// </summary>
        public string TsmId = "", Durum = "", Imza = "";
    }

    /// <summary>
    /// One open, undeleted check as read by AcikAdisyonlariOku. Its text fields are never null
    /// because the query wraps them in ISNULL.
    /// </summary>
    private sealed class AcikAdisyon
    {
        public int FisCounter;
        public string MasaNo = "", DepAdi = "", AdisyonNo = "", Notu = "";
    }

    /// <summary>
    /// Every query filters by the logged-in user's firm, so a run only sees that firm's checks and
    /// mappings.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    /// <summary>
    /// Holds 0 or 1 and works as a non-blocking run lock through Interlocked.Exchange; overlapping
    /// calls simply return.
    /// </summary>
    private static int _calisiyor;
    /// <summary>
    /// Set before the run starts, so even a failing run makes the next non-forced call wait the
    /// full interval.
    /// </summary>
    private static DateTime _sonCalisma = DateTime.MinValue;

    /// <summary>Son başarılı senkron zamanı (toolbar göstergesi).</summary>
    public static DateTime? SonBasarili { get; private set; }

    /// <summary>Son pulse özeti veya hata (toolbar/uyarı).</summary>
    public static string SonDurum { get; private set; } = "Henüz çalışmadı.";

    /// <summary>Adisyon FISCOUNTER → son/geçerli hata (cihaza gönderilemedi, eksik barkod vb.).
    /// Entegrasyon ayarındaki kullanıcı grubunun uyarı listesinde gösterilir.</summary>
    public static readonly ConcurrentDictionary<int, string> Hatalar = new();

    // ------------------------------------------------------------------ tetik

    public static void Tetikle(bool zorla = false)
    {
        // Nothing runs until TsmAyar reports the integration ready.
        if (!TsmAyar.Hazir)
            return;
        // Without zorla, a call closer than AralikSn seconds to the last start is ignored. For
        // example, with AralikSn 30, a call made 12 s after the last start returns at once.
        if (!zorla && (DateTime.Now - _sonCalisma).TotalSeconds < TsmAyar.AralikSn)
            return;
        // Exchange returns the previous value, so if another thread already holds 1 this call
        // leaves without running.
        if (Interlocked.Exchange(ref _calisiyor, 1) == 1)
            return;
        try
        {
            _sonCalisma = DateTime.Now;
            Calistir();
        }
        catch (Exception ex)
        {
            // An exception here ends the whole run and SonBasarili is not updated, so the
            // indicator keeps the last good time.
            SonDurum = $"{DateTime.Now:HH:mm:ss}  HATA: {ex.Message}";
        }
        finally
        {
            // Released in finally so that a failed run does not block all later ones.
            Interlocked.Exchange(ref _calisiyor, 0);
        }
    }

    private static void Calistir()
    {
        // Without the mapping table nothing can be recorded, so the run stops with a status
        // message.
        if (!TabloVar())
        {
            SonDurum = "RESTORAN_TSMSIPARIS tablosu yok — Servis → DB Bakım çalıştırılmalı.";
            return;
        }

        var matchId = TsmAyar.MatchId;
        var eslemeler = EslemeleriOku();

        // The device status lists are fetched only when at least one mapping already has a device
        // id; otherwise both sets stay empty and no API call is made.
        var cihazdaVar = eslemeler.Any(x => x.TsmId.Length > 0);
        var kilitli = cihazdaVar ? DurumdakiIdler(matchId, "LOCKED") : new HashSet<string>();
        var kapali = cihazdaVar ? DurumdakiIdler(matchId, "CLOSED") : new HashSet<string>();
        foreach (var e in eslemeler.Where(x => x.TsmId.Length > 0
                                               && x.Durum != "KAPANDI"))
        {
            // Device state decides, with CLOSED ranking above LOCKED. A mapping that was LOCKED
            // but is on neither list becomes OPEN again, and any other state is kept as it is. For
            // example, a LOCKED mapping whose id appears in neither list is written back as OPEN.
            var gercek = kapali.Contains(e.TsmId) ? "CLOSED"
                       : kilitli.Contains(e.TsmId) ? "LOCKED"
                       : e.Durum == "LOCKED" ? "OPEN"
                       : e.Durum;
            // Only changed states are written, and the in-memory copy is updated so the payment
            // loop below sees the new value.
            if (gercek != e.Durum)
            {
                DurumYaz(e.Id, gercek);
                e.Durum = gercek;
            }
        }

        // cihazda ödenen siparişler işlenir; kapanan eşlemeler cihazda işlendi olarak işaretlenir
        var odenen = 0;
        // ToList takes a snapshot because the loop changes e.Durum. KAPANDI rows already had their
        // payment booked, but marking or closing them failed on an earlier run, so for them only
        // the marking step is retried.
        foreach (var e in eslemeler.Where(x => x.Durum is "CLOSED" or "KAPANDI").ToList())
        {
            try
            {
                if (e.Durum == "CLOSED")
                {
                    CihazOdemesiniIsle(e);
                    odenen++;
                }
                // The processed mark is sent for the configured CSN list together with the CSNs
                // returned by TsmApi.EslesmeCsnleri.
                TsmApi.IslendiIsaretle(e.TsmId, TsmAyar.CsnListe.Concat(TsmApi.EslesmeCsnleri()));
                // Kapat sets AKTIF=0, so this mapping drops out of EslemeleriOku on later runs.
                Kapat(e.Id, "ISLENDI");
                e.Durum = "ISLENDI";
            }
            catch (Exception ex)
            {
                // The CihazOnek prefix lets the cleanup at the end of the run keep this error even
                // after the check is closed.
                Hatalar[e.FisCounter] = $"{CihazOnek}adisyon {e.FisCounter}: {ex.Message}";
            }
        }

        var acikAdisyonlar = AcikAdisyonlariOku();
        // Lines for all open checks are fetched in one call and keyed by FISCOUNTER.
        var satirlarHepsi = AdisyonServis.AdisyonSatirlariToplu(acikAdisyonlar.Select(a => a.FisCounter));
        var tumSatirlar = satirlarHepsi.Values.SelectMany(x => x).ToList();
        // Stock VAT and unit data are loaded once for all lines. The section map is built only for
        // lines that still carry a positive unpaid amount.
        var stokBilgi = StokBilgileri(tumSatirlar.Select(s => s.StokId));
        var kisimHaritasi = SatisServis.OkcKisimHaritasi(
            tumSatirlar.Where(s => s.Tutar - s.OdenenTutar > 0.0005m).Select(s => s.StokId));

        // Per check, holds the request the device should currently show and its fingerprint.
        // Checks with nothing to send or with an error are left out, and that absence later makes
        // their device orders candidates for deletion.
        var hedef = new Dictionary<int, (AcikAdisyon A, TsmSiparisIstek Istek, string Imza)>();
        foreach (var a in acikAdisyonlar)
        {
            // A check with no lines gets an empty list, so SiparisOlustur returns no request for
            // it.
            var satirlar = satirlarHepsi.TryGetValue(a.FisCounter, out var sl) ? sl : [];
            var (istek, durumMesaj) = SiparisOlustur(a, satirlar, stokBilgi, kisimHaritasi);
            // A build error, such as an unsupported VAT rate, keeps the check out of hedef and
            // records the message. A null request with no error means the check owes nothing more,
            // so its old error is cleared.
            if (durumMesaj != null)
                Hatalar[a.FisCounter] =
                    $"Masa {a.MasaNo}: {durumMesaj}";
            else if (istek == null)
                Hatalar.TryRemove(a.FisCounter, out _);   // artık gönderilecek kalem kalmadı
            else
                hedef[a.FisCounter] = (a, istek, Imza(istek));
        }
        // Open checks that were left out of hedef and currently have an error. The delete loop
        // below would otherwise clear their errors, so they must be kept.
        var temizlenecek = acikAdisyonlar.Select(x => x.FisCounter)
            .Where(f => !hedef.ContainsKey(f) && Hatalar.ContainsKey(f)).ToHashSet();

        int gonderilen = 0, gunceller = 0, silinen = 0, hatali = 0;
        // When a check has several active mappings, the one with the highest Id counts as current
        // and the others are ignored for this run.
        var aktifEsleme = eslemeler.GroupBy(e => e.FisCounter)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Id).First());
        // Device ids already tied to a mapping. Kurtar skips these, so one device order is never
        // bound to two mappings.
        var bilinenCihazIdleri = eslemeler.Where(x => x.TsmId.Length > 0).Select(x => x.TsmId).ToHashSet();
        foreach (var (fc, (a, istek, imza)) in hedef)
        {
            aktifEsleme.TryGetValue(fc, out var mevcut);
            try
            {
                // BELIRSIZ means an earlier add or update may or may not have reached the device.
                // Kurtar therefore searches for the order by TsmNo before anything new is sent.
                if (mevcut != null && mevcut.Durum == "BELIRSIZ")
                {
                    // cihazda bulunursa geri bağlanır; yoksa SİPARİŞ olarak yeniden açılır
                    if (!Kurtar(mevcut, istek, matchId, bilinenCihazIdleri))
                        mevcut = null;
                }
                // With no usable mapping left, a new device order is created.
                if (mevcut == null)
                {
                    Ekle(fc, istek, imza);
                    gonderilen++;
                }
                else if (mevcut.Durum == "OPEN" && mevcut.Imza != imza)
                {
                    // Only OPEN orders with a different fingerprint are updated. LOCKED, CLOSED
                    // and ERROR orders are left alone, and an equal fingerprint means the device
                    // already shows this content.
                    Guncelle(mevcut, istek, imza);
                    gunceller++;
                }
                // Reached only when the check was handled without error, including the no-change
                // case, so any earlier error for it is cleared.
                Hatalar.TryRemove(fc, out _);
            }
            catch (Exception ex)
            {
                // A failure affects only this check, and the loop continues with the others.
                hatali++;
                Hatalar[fc] = $"Masa {a.MasaNo}: {ex.Message}";
            }
        }

        // varlığı kalmamış eşlemeler → cihaz siparişi OPEN ise silinir
        // (LOCKED ise dokunulmaz, hata listesinde bildirilir)
        foreach (var e in aktifEsleme.Values.Where(x => !hedef.ContainsKey(x.FisCounter)))
        {
            try
            {
                // A BELIRSIZ mapping that cannot be recovered has already been closed inside
                // Kurtar and is skipped here. A recovered one has a refreshed Durum, which decides
                // below.
                if (e.Durum == "BELIRSIZ" && !Kurtar(e, null, matchId, bilinenCihazIdleri))
                    continue;
                if (e.Durum == "OPEN")
                {
                    // Only OPEN orders are removed from the device; a 404 from the device still
                    // closes the mapping (see Sil).
                    Sil(e);
                    silinen++;
                    // The error is cleared unless the check is still open and had an error
                    // recorded this run, such as a VAT problem that must stay visible.
                    if (!temizlenecek.Contains(e.FisCounter))
                        Hatalar.TryRemove(e.FisCounter, out _);
                }
                else if (e.Durum == "LOCKED")
                    Hatalar[e.FisCounter] = $"Adisyon {e.FisCounter}: masa kasada kapandı/değişti"
                                          + " ama sipariş garson cihazında açık (kilitli).";
            }
            catch (Exception ex)
            {
                // Counted in the summary; the mapping keeps its current row state for the next
                // run.
                hatali++;
                Hatalar[e.FisCounter] = $"Adisyon {e.FisCounter}: {ex.Message}";
            }
        }
        // Final cleanup drops errors for checks that are neither open nor mapped. Device-payment
        // messages, which carry the CihazOnek prefix, are kept.
        var acikSetler = acikAdisyonlar.Select(x => x.FisCounter).ToHashSet();
        foreach (var k in Hatalar.Keys.Where(k => !acikSetler.Contains(k) && !aktifEsleme.ContainsKey(k)
                                                 && Hatalar.TryGetValue(k, out var hv) && !hv.StartsWith(CihazOnek)).ToList())
            Hatalar.TryRemove(k, out _);

        // Reached only when nothing threw outside the per-item try blocks, for example in the
        // table reads or the device list calls.
        SonBasarili = DateTime.Now;
        // An example summary is "14:05:10  3 masa cihazda · kilitli 1 · +1 / ~2 / -0". The paid
        // and error parts appear only when their counts are above zero.
        SonDurum = $"{DateTime.Now:HH:mm:ss}  {hedef.Count} masa cihazda · kilitli {kilitli.Count} · "
                   + $"+{gonderilen} / ~{gunceller} / -{silinen}"
                   + (odenen > 0 ? $" · cihazda ödenen {odenen}" : "")
                   + (hatali > 0 ? $" · {hatali} hata" : "");
    }

    // ------------------------------------------------------------------ istek oluşturma

    /// <summary>Açık adisyonun kalan kalemleri → TSM siparişi. <c>Section</c> stok kaleminin
    /// OKC kısmından gelir; kısmen ödenmiş adisyonda kalemler (kısım, KDV) bazında
    /// "HESAP KALAN ÖDEMESİ" olarak toplanır. Negatif kalanlar indirim olarak gönderilir.
    /// KDV oranı TSM'in kabul etmediği bir kalem varsa hata mesajı döner.</summary>
    private static (TsmSiparisIstek? Istek, string? Hata) SiparisOlustur(AcikAdisyon a, List<AdisyonSatir> satirlar,
        Dictionary<int, (int Kdv, string Birim)> stokBilgi,
        Dictionary<int, (int Kod, string Ad)> kisim)
    {
        // Stock missing from stokBilgi gets VAT 0 here, which passes the allowed-rate check below.
        int KdvOf(int stokId) => stokBilgi.TryGetValue(stokId, out var x) ? x.Kdv : 0;
        // A missing entry or a section code of 0 or less is sent as no section.
        int? KisimOf(int stokId) => kisim.TryGetValue(stokId, out var x) && x.Kod > 0 ? x.Kod : null;  // fiyat listesi — stok grubundan

        // Grouped items always go out as quantity 1, with the whole amount as the unit price.
        const int mk = 1;                                       // masa siparişi tek miktar

        // Computes the remaining amount and quantity per line. Lines whose remaining amount is
        // within half a thousandth of zero are treated as fully paid and dropped.
        var kalanli = satirlar
            .Select(s => (S: s, Kalan: s.Tutar - s.OdenenTutar, KalanAdet: s.Adet - s.OdenenAdet))
            .Where(x => Math.Abs(x.Kalan) > 0.0005m)
            .ToList();
        var pozitif = kalanli.Where(x => x.Kalan > 0).ToList();
        // Lines with a negative remainder are not sent as items; their sum, made positive, becomes
        // the discount. For example, remainders 50, 30 and -10 give pozitif totalling 80 and
        // indirimToplam 10.
        var indirimToplam = -kalanli.Where(x => x.Kalan < 0).Sum(x => x.Kalan);    // pozitif büyüklük
        // Nothing is sent when the positive remainders minus the discount come to zero or less,
        // for example 20 positive against a 20 discount.
        if (pozitif.Sum(x => x.Kalan) - indirimToplam <= 0.0005m)
            return (null, null);                               // gönderilecek tutar yok

        foreach (var x in pozitif)
        {
            var kdv = KdvOf(x.S.StokId);
            // Only positive lines are checked, since they are the only ones sent as items.
            if (kdv is not (0 or 1 or 10 or 20))
                return (null, $"\"{x.S.UrunAdi}\" KDV %{kdv} — TSM yalnız %0/1/10/20 kabul eder (stok kartını düzeltin).");
        }

        // ödeme düşülmüşse ürün dağılımı bozulduğu için kalemler (kısım, KDV) bazında toplanır
        var kalemler = new List<TsmKalem>();
        // A payment on any line switches to grouped mode, even when that line's remainder is now
        // zero.
        if (satirlar.Any(s => s.OdenenTutar > 0.0005m))
        {
            // For example, remainders 40 (section 3, VAT 10), 25 (section 3, VAT 10) and 15
            // (section 5, VAT 20) become two items of 65.00 and 15.00.
            foreach (var g in pozitif.GroupBy(x => (Section: KisimOf(x.S.StokId), KdvOf(x.S.StokId))))
            {
                var ara = Math.Round(g.Sum(x => x.Kalan), 2);
                kalemler.Add(new TsmKalem
                {
                    Name = "HESAP KALAN ÖDEMESİ",
                    UnitPrice = ara,
                    Quantity = mk,
                    Vat = g.Key.Item2,
                    Unit = "adet",
                    Section = g.Key.Section,
                });
            }
        }
        else
            foreach (var x in pozitif)
            {
                var s = x.S;
                // Extras are appended in parentheses to the product name before the name is cut to
                // 60 characters.
                var ad = s.UrunAdi + (s.Ilaveler.Length > 0 ? " (" + s.Ilaveler + ")" : "");
                var tutar = Math.Round(x.Kalan, 2);
                // tutar adete tam bölünüyorsa birim fiyat × miktar gönderilir; bölünmüyorsa
                // miktar 1 ve adet ürün adına eklenir
                var miktar = 1m;
                var birimFiyat = tutar;
                // For example, 30.00 over 3 pieces gives 10.00, and 10.00 × 3 = 30.00, so quantity
                // 3 at 10.00 is sent. By contrast, 10.00 over 3 gives 3.33, and 3.33 × 3 = 9.99,
                // so quantity 1 at 10.00 is sent with " x3" added to the name. A remaining
                // quantity of zero or less keeps quantity 1 at the full amount.
                if (x.KalanAdet > 0)
                {
                    var denkBirim = Math.Round(tutar / x.KalanAdet, 2, MidpointRounding.AwayFromZero);
                    if (Math.Round(denkBirim * x.KalanAdet, 2, MidpointRounding.AwayFromZero) == tutar)
                    {
                        miktar = x.KalanAdet;
                        birimFiyat = denkBirim;
                    }
                    else
                        ad += " x" + x.KalanAdet.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));
                }
                // The unit falls back to "adet" when several pieces had to be sent as one lump.
                // Otherwise the stock unit is mapped through BirimCevir, and a genuine single
                // piece (KalanAdet 1) keeps its stock unit.
                var birim = miktar == 1m && birimFiyat == tutar && x.KalanAdet != 1m
                    ? "adet" : BirimCevir(stokBilgi.TryGetValue(s.StokId, out var bi) ? bi.Birim : "");
                kalemler.Add(new TsmKalem
                {
                    Name = Kirp(ad, 60),
                    UnitPrice = birimFiyat,
                    Quantity = miktar,
                    Vat = KdvOf(s.StokId),
                    Unit = birim,
                    Barcode = string.IsNullOrWhiteSpace(s.Barkod) ? null : s.Barkod.Trim(),
                    Section = KisimOf(s.StokId),
                });
            }

        // The subtotal is the sum of rounded item totals, so it follows the item figures actually
        // sent rather than the raw remainders.
        var toplam = kalemler.Sum(k =>
            Math.Round(k.UnitPrice * (k.Quantity ?? 1m), 2, MidpointRounding.AwayFromZero));
        indirimToplam = Math.Round(indirimToplam, 2);
        // Gives "Masa 12 - <department>" when a department name exists and "Masa 12" otherwise,
        // later cut to 60 characters.
        var prefix = $"Masa {a.MasaNo}" + (a.DepAdi.Length > 0 ? " - " + a.DepAdi : "");
        // No is the check number when it parses as a positive integer, otherwise FISCOUNTER, and
        // Kurtar later searches device orders by this value. Csn is sent only when the list has
        // entries, the discount is null when zero, and the note is trimmed and cut to 200
        // characters.
        var istek = new TsmSiparisIstek
        {
            MatchId = TsmAyar.MatchId, Csn = TsmAyar.CsnListe is { Count: > 0 } ? TsmAyar.CsnListe : null, Name = Kirp(prefix, 60), No = int.TryParse(a.AdisyonNo.Trim(), out var no) && no > 0 ? no : a.FisCounter,
            Items = kalemler,
            SubtotalAmount = toplam,
            DiscountAmount = indirimToplam > 0 ? indirimToplam : null,
            TotalAmount = toplam - indirimToplam,
            Note = a.Notu.Trim().Length > 0 ? Kirp(a.Notu.Trim(), 200) : null,
        };
        return (istek, null);
    }

    /// <summary>PUNTO'daki birimi TSM birim enum'una çevirir, bilinmeyen → "adet".</summary>
    private static string BirimCevir(string birim) => (birim ?? "").Trim().ToUpperInvariant().Replace("İ", "I") switch
    {
        "KG" or "KILO" or "KILOGRAM" => "kg",
        "GR" or "GRAM" or "G" => "gr",
        "TON" => "ton",
        "ML" or "MILILITRE" => "ml",
        "LT" or "LITRE" or "L" => "litre",
        "MT" or "METRE" or "M" => "metre",
        "KM" => "km",
        "PRS" or "PAKET" => "prs",
        _ => "adet",
    };

    /// <summary>Cihaza ne gönderildiğinin parmakizi — aynı ise istek atılmaz.</summary>
    private static string Imza(TsmSiparisIstek istek)
    {
        // Serialized with TsmApi's JSON options, so a change in any serialized field, including
        // totals or the note, yields a different hash.
        var json = JsonSerializer.Serialize(istek, TsmApi.Json);
        // Hex SHA-256 of the UTF-8 JSON. It is stored in IMZA and compared with the next run's
        // value.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Plain prefix cut to n characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Kirp(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>Garson cihazında kilitli (LOCKED) siparişi olan masalar; masa kaydı yoksa
    /// -FISCOUNTER döner.</summary>
    public static HashSet<int> CihazdakiMasalar(int depId)
    {
        var kume = new HashSet<int>();
        // Returns an empty set when the firm integration is off or the mapping table is missing.
        if (!TsmAyar.FirmaAktif || !TabloVar())
            return kume;
        // Only active LOCKED mappings of still-open checks count, and @DEP -1 means all
        // departments. A check with no matching table row is reported as its negative FISCOUNTER
        // so it can still be told apart.
        var tablo = SpHelper.SorguTablo(
            @"SELECT ISNULL(M.MASAID, -A.FISCOUNTER) MASAID
              FROM RESTORAN_TSMSIPARIS T WITH (NOLOCK)
              JOIN ADISYON A WITH (NOLOCK) ON A.FISCOUNTER=T.FISCOUNTER AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0
              LEFT JOIN MASALAR M WITH (NOLOCK) ON M.FIRMAID=A.FIRMAID AND M.MASANO=A.MASANO AND M.DEPID=A.DEPID AND ISNULL(M.SIL,0)=0
              WHERE T.FIRMAID=@F AND T.AKTIF=1 AND T.DURUM='LOCKED' AND (@DEP=-1 OR A.DEPID=@DEP)",
            ("@F", FirmaId), ("@DEP", depId));
        foreach (DataRow r in tablo.Rows)
            kume.Add(r.Tam("MASAID"));
        return kume;
    }

    /// <summary>
    /// Marks device-payment errors; the final cleanup in Calistir uses it to keep those entries.
    /// </summary>
    private const string CihazOnek = "Cihazda ödenen ";

    /// <summary>
    /// Table existence is cached per connection string (Oturum.Dize).
    /// </summary>
    private static bool _tabloVar;
    private static string _tabloDize = "";
    private static DateTime _tabloKontrol = DateTime.MinValue;
    /// <summary>
    /// A positive answer is cached for the same connection string with no expiry. A negative one is
    /// rechecked after 10 minutes, and a changed connection string always forces a fresh check.
    /// </summary>
    private static bool TabloVar()
    {
        var dize = Oturum.Dize;
        var ayni = dize == _tabloDize;
        if (ayni && _tabloVar)
            return true;
        if (ayni && DateTime.Now - _tabloKontrol < TimeSpan.FromMinutes(10))
            return false;
        try
        {
            // OBJECT_ID returns NULL when no user table of that name exists, and a failing query
            // also counts as table missing.
            var v = SpHelper.Skaler("SELECT OBJECT_ID('dbo.RESTORAN_TSMSIPARIS','U')");
            _tabloVar = v != null && v != DBNull.Value;
        }
        catch { _tabloVar = false; }
        _tabloDize = dize;
        _tabloKontrol = DateTime.Now;
        return _tabloVar;
    }

    // ------------------------------------------------------------------ okuma

    private static HashSet<string> DurumdakiIdler(string matchId, string durum)
    {
        var kume = new HashSet<string>();
        // Reads at most 5 pages of 100, so only the first 500 orders in a state are seen. It stops
        // early once the reported last page is reached.
        for (var s = 1; s <= 5; s++)
        {
            var sayfa = TsmApi.Siparisler(matchId, durum, null, s, 100);
            foreach (var o in sayfa.Items)
                if (o.IdMetin.Length > 0)
                    kume.Add(o.IdMetin);
            if (s >= sayfa.TotalPages)
                break;
        }
        return kume;
    }

    // ------------------------------------------------------------------ gönder / güncelle / sil

    private static void Ekle(int fisCounter, TsmSiparisIstek istek, string imza)
    {
        // önce tabloya ekle — POST başarılı olsa da tablo yazımı kaybolursa aynı masa her
        // pulse'ta yeni sipariş olarak gidip TSM'e üst üste düşebilir
        var id = Convert.ToInt32(SpHelper.Skaler(
            @"INSERT INTO RESTORAN_TSMSIPARIS (FIRMAID, FISCOUNTER, TSMNO, DURUM, IMZA, TUTAR, AKTIF)
              VALUES (@F, @FC, @NO, 'BELIRSIZ', @IMZA, @TUTAR, 1); SELECT CAST(SCOPE_IDENTITY() AS INT);",
            ("@F", FirmaId), ("@FC", fisCounter), ("@NO", istek.No), ("@IMZA", imza), ("@TUTAR", istek.TotalAmount ?? 0)));

        TsmSiparis siparis;
        try
        {
            // A TsmHata marked Belirsiz, or any other exception, leaves the row BELIRSIZ so Kurtar
            // can look for the order on the next run. Only a clear rejection closes the row.
            siparis = TsmApi.SiparisEkle(istek);
        }
        catch (TsmHata ex) when (!ex.Belirsiz)
        {
            Kapat(id, "SILINDI");       // reddedildi — sonraki pulse masayı tekrar deneyebilsin
            throw;
        }

        // The device's id and state replace BELIRSIZ. If this write fails, the row stays BELIRSIZ
        // and can be recovered by TsmNo later.
        SpHelper.SorguCalistir(
            @"UPDATE RESTORAN_TSMSIPARIS SET TSMID=@TID, TSMNO=@NO, DURUM=@D, IMZA=@IMZA, TUTAR=@TUTAR, HATA=NULL, GUNCELLEME=GETDATE()
              WHERE ID=@ID",
            ("@TID", siparis.IdMetin), ("@NO", istek.No), ("@D", Durum(siparis.Status)),
            ("@IMZA", imza), ("@TUTAR", istek.TotalAmount ?? 0), ("@ID", id));
        LogServis.Ekle("ADISYON", fisCounter, $"TSM mobil cihaza gönderildi \\ {istek.Name} \\ {istek.TotalAmount:N2} TL");
    }

    private static void Guncelle(Esleme e, TsmSiparisIstek istek, string imza)
    {
        TsmSiparis siparis;
        try
        {
            // An unknown outcome or a 404 marks the mapping BELIRSIZ for recovery. Other
            // rejections leave it OPEN with its old fingerprint, so the update is retried next
            // run.
            siparis = TsmApi.SiparisGuncelle(e.TsmId, istek);
        }
        catch (TsmHata ex) when (ex.Belirsiz || ex.Durum == 404)
        {
            DurumYaz(e.Id, "BELIRSIZ");   // sonraki pulse'ta cihazdan kurtarılmaya çalışılır
            throw;
        }

        // Stores the device-reported state, so an order that has turned LOCKED is not updated
        // again.
        SpHelper.SorguCalistir(
            @"UPDATE RESTORAN_TSMSIPARIS SET TSMID=@TID, TSMNO=@NO, DURUM=@D, IMZA=@IMZA, TUTAR=@TUTAR, HATA=NULL, GUNCELLEME=GETDATE()
              WHERE ID=@ID",
            ("@TID", siparis.IdMetin), ("@NO", istek.No), ("@D", Durum(siparis.Status)),
            ("@IMZA", imza), ("@TUTAR", istek.TotalAmount ?? 0), ("@ID", e.Id));
    }

    private static void Sil(Esleme e)
    {
        try
        {
            // A 404 falls through to closing the mapping, and an unknown outcome marks it BELIRSIZ
            // and rethrows. Any other error propagates without touching the row, leaving it OPEN
            // for another try.
            TsmApi.SiparisSil(e.TsmId);
        }
        catch (TsmHata ex) when (ex.Durum == 404)
        {
            // cihazda zaten yok — eşleme temizlenebilir
        }
        catch (TsmHata ex) when (ex.Belirsiz)
        {
            DurumYaz(e.Id, "BELIRSIZ");
            throw;
        }
        Kapat(e.Id, "SILINDI");
        LogServis.Ekle("ADISYON", e.FisCounter, $"TSM mobil cihazdan kaldırıldı (masa kasada kapandı/değişti)");
    }

    // ------------------------------------------------------------------ kurtarma

    /// <summary>BELIRSIZ olarak bırakılan eşlemeyi cihazdaki siparişlerden geri bulmaya çalışır:
    /// aynı TSMNO'yla OPEN/LOCKED/CLOSED siparişler aranır, adı istekle eşleşen ve en yeni olan
    /// tercih edilir. Bulunamazsa eşleme kapatılır.</summary>
    private static bool Kurtar(Esleme e, TsmSiparisIstek? istek, string matchId, HashSet<string> bilinenCihazIdleri)
    {
        // Without a positive order number there is nothing to search by, so the mapping is closed
        // and the caller treats the check as unmapped.
        if (e.TsmNo <= 0)
        {
            Kapat(e.Id, "SILINDI");
            return false;
        }
        // States are searched in this order, so an OPEN match wins over LOCKED and CLOSED ones.
        foreach (var durum in new[] { "OPEN", "LOCKED", "CLOSED" })
        {
            // Looks at up to 20 orders with the same number and skips any already bound to another
            // mapping. An order whose name equals the request's comes first, then the newest; with
            // istek null only recency decides.
            var bul = TsmApi.Siparisler(matchId, durum, e.TsmNo, 1, 20)
                .Items.Where(o => o.IdMetin.Length > 0 && !bilinenCihazIdleri.Contains(o.IdMetin))
                .OrderByDescending(o => istek != null && o.Name == istek.Name)
                .ThenByDescending(o => o.CreatedAt)
                .FirstOrDefault();
            if (bul != null)
            {
                e.TsmId = bul.IdMetin;
                e.Durum = Durum(bul.Status);
                bilinenCihazIdleri.Add(e.TsmId);   // aynı cihaz siparişi ikinci kez bağlanmasın
                e.Imza = "";                // bilinmiyor — sipariş yeniden güncellensin
                SpHelper.SorguCalistir(
                    @"UPDATE RESTORAN_TSMSIPARIS SET TSMID=@TID, DURUM=@D, IMZA='', GUNCELLEME=GETDATE() WHERE ID=@ID",
                    ("@TID", e.TsmId), ("@D", e.Durum), ("@ID",e.Id));
                return true;
            }
        }
        Kapat(e.Id, "SILINDI");        // cihazda hiç bulunamadı
        return false;
    }

    // ---------------------------------------------------- tahsilat (Adisyon.FISCOUNTER üzerinden)

    /// <summary>Garson cihazda hesabı ödedi — ödeme kalemleri sunucudan okunup adisyona
    /// işlenir ve adisyon kapatılır (döküm gelmezse masa kalanı nakit sayılır).</summary>
    private static void CihazOdemesiniIsle(Esleme e)
    {
        // A null order aborts processing. The mapping stays CLOSED, so Calistir records the error
        // and this step is retried on the next run.
        var siparis = TsmApi.SiparisGetir(e.TsmId)
                      ?? throw new Exception("TSM siparişi okunamadı.");

        // Also counts payments whose description starts with TSM, which shows whether a device
        // payment was already booked, and looks up the table id.
        var hdr = SpHelper.SorguTablo(
            @"SELECT A.KSAATI, ISNULL(A.MASANO,'') MASANO, ISNULL(A.DEPID,0) DEPID, ISNULL(A.GARSONID,0) GARSONID,
                     ISNULL(A.GARSONKODU,'') GARSONKODU, ISNULL(G.GADI, ISNULL(A.GARSONKODU,'')) GARSONADI,
                     (SELECT COUNT(*) FROM ADSODEME O WITH (NOLOCK) WHERE O.FISCOUNTER=A.FISCOUNTER AND O.ACIKLAMA LIKE 'TSM%') TSMODEME,
                     (SELECT TOP 1 M.MASAID FROM MASALAR M WITH (NOLOCK)
                       WHERE M.FIRMAID=A.FIRMAID AND M.MASANO=A.MASANO AND M.DEPID=A.DEPID AND ISNULL(M.SIL,0)=0) MASAID
              FROM ADISYON A WITH (NOLOCK)
              LEFT JOIN GARSON G WITH (NOLOCK) ON G.GARSONID=A.GARSONID
              WHERE A.FISCOUNTER=@F AND A.FIRMAID=@FIRMA", ("@F", e.FisCounter), ("@FIRMA", FirmaId));
        if (hdr.Rows.Count == 0)
            throw new Exception("Adisyon bulunamadı.");
        var h = hdr.Rows[0];

        // Receipt fields are optional, and missing ones become empty strings in the summary.
        var fisNo = siparis.Receipt?.No?.Trim() ?? "";
        var zNo = siparis.Receipt?.ZNo?.Trim() ?? "";
        var eru = siparis.Receipt?.EruNo?.Trim() ?? "";
        var ozet = $"Fiş {fisNo} \\ Z {zNo} \\ EKÜ {eru}";

        // masa kasada zaten kapatılmış: adisyona dokunulmaz; TSM ödemesi yoksa
        // çift tahsilat riski log + hata bayrağıyla bildirilir
        if (h["KSAATI"] != DBNull.Value)
        {
            // An existing TSM-labelled payment means the device payment was already booked, so no
            // double-charge warning is raised.
            if (h.Tam("TSMODEME") == 0)
            {
                Hatalar[e.FisCounter] = $"{CihazOnek}masa {h.Str("MASANO")}: KASADA DA KAPATILMIŞ ama garson cihazında da ödendi ({ozet}) — çift tahsilatı kontrol edin.";
                LogServis.Yaz("ADISYON", "TSMCIFT", "TSM cihazında ödendi ama adisyon kasada zaten kapalı \\ " + ozet, e.FisCounter);
            }
            // In both cases the mapping is marked paid, so the device payment is never booked onto
            // this check.
            KapandiYaz(e, ozet);
            return;
        }

        var kalemler = OdemeKalemleri(siparis, fisNo, out var toplam);
        var kalan = AdisyonServis.KalanTutar(e.FisCounter);
        // With no usable payment lines but money still owed, the whole remainder is booked as cash
        // and flagged. A difference over 0.05 between the device total and the remainder is only
        // flagged, and the device lines are still booked as they are.
        if (kalemler.Count == 0 && kalan > 0.0005m)
        {
            // ödeme dökümü gelmediyse kasadaki kalan NAKİT sayılır
            kalemler.Add(new SatisOdemeRow((int)OdemeSekli.Nakit, "Nakit", kalan, 1m, "TL", 0, Kirp("TSM " + fisNo + " detaysız", 30)));
            Hatalar[e.FisCounter] = $"{CihazOnek}masa {h.Str("MASANO")}: cihaz ödeme dökümü göndermedi, kalan {kalan:N2} nakit işlendi.";
        }
        else if (Math.Abs(toplam - kalan) > 0.05m)
            Hatalar[e.FisCounter] = $"{CihazOnek}masa {h.Str("MASANO")}: cihaz tahsilatı {toplam:N2} ≠ masa kalanı {kalan:N2} — kontrol edin.";

        // An empty waiter code is replaced by "TSM" so the payment still carries a code.
        var gars = new GarsonTanim
        {
            Id = h.Tam("GARSONID"),
            Kodu = h.Str("GARSONKODU"),
            Adi = h.Str("GARSONADI"),
        };
        if (gars.Kodu.Length == 0)
            gars.Kodu = "TSM";
        // Uses the same negative-FISCOUNTER convention as CihazdakiMasalar when no table row
        // exists.
        var masaId = h["MASAID"] == DBNull.Value ? -e.FisCounter : h.Tam("MASAID");

        // Booking runs before KapandiYaz. If it throws, the mapping stays CLOSED and the whole
        // step is tried again next run.
        AdisyonServis.OdemeAl(e.FisCounter, masaId, kalemler, "SATIS", gars);
        // The receipt number is stored only when it parses as a positive unsigned integer.
        if (uint.TryParse(fisNo, out var fno) && fno > 0)
            AdisyonServis.OkcFisNoYaz(e.FisCounter, fno);
        LogServis.Ekle("ADISYON", e.FisCounter, $"TSM mobil cihazında ödendi \\ {ozet} \\ {toplam:N2} TL");
        KapandiYaz(e, ozet);
    }

    private static void KapandiYaz(Esleme e, string ozet)
    {
        // Keeps the receipt summary in HATA, cut to 500 characters. AKTIF stays 1 until Calistir
        // marks the order processed and closes the row as ISLENDI.
        SpHelper.SorguCalistir(
            @"UPDATE RESTORAN_TSMSIPARIS SET DURUM='KAPANDI', HATA=@H, GUNCELLEME=GETDATE() WHERE ID=@ID",
            ("@H", Kirp(ozet, 500)), ("@ID", e.Id));
        e.Durum = "KAPANDI";
    }

    /// <summary>TSM ödeme kalemlerini PUNTO ödeme şekillerine çevirir.</summary>
    private static List<SatisOdemeRow> OdemeKalemleri(TsmSiparis s, string fisNo, out decimal toplam)
    {
        var satirlar = new List<SatisOdemeRow>();
        foreach (var od in s.Payments ?? [])
        {
            // Amounts are rounded to 2 decimals, and zero lines are skipped.
            var tutar = Math.Round(od.Amount ?? 0, 2);
            if (tutar == 0)
                continue;
            // Card, meal card and transfer all book as credit card, each with its own label.
            // Unknown types default to cash, and NoPayment maps to 0 and is skipped.
            var (odSek, odSekAdi) = (od.Type ?? "") switch
            {
                "CashPayment" => (OdemeSekli.Nakit, "Nakit"),
                "CreditCardPayment" => (OdemeSekli.KrediKarti, "Kredi Kartı"),
                "MealCardPayment" => (OdemeSekli.KrediKarti, "Yemek Kartı"),
                "MoneyTransfer" => (OdemeSekli.KrediKarti, "Havale/EFT"),
                "OpenAccount" or "CreditPayment" => (OdemeSekli.AcikHesap, "Açık Hesap"),
                "NoPayment" => ((OdemeSekli)0, ""),
                _ => (OdemeSekli.Nakit, "Nakit"),
            };
            if (odSek == 0)
                continue;
            var banka = BankaAdi(od.Details);
            // The description reads "TSM <receipt> <bank>", trimmed and cut to 30 characters.
            satirlar.Add(new SatisOdemeRow((int)odSek, odSekAdi, tutar, 1m, "TL", 0,
                Kirp(("TSM " + fisNo + " " + banka).Trim(), 30)));
        }
        // Covers only the booked lines; Calistir compares this total with the check's remainder.
        toplam = satirlar.Sum(x => x.Tutar);
        return satirlar;
    }

    private static string BankaAdi(JsonElement details)
    {
        try
        {
            // acquirer may be a plain string or an object with a string name. Any other shape or a
            // read error yields an empty string.
            if (details.ValueKind != JsonValueKind.Object)
                return "";
            if (!details.TryGetProperty("acquirer", out var acq))
                return "";
            if (acq.ValueKind == JsonValueKind.String)
                return acq.GetString() ?? "";
            if (acq.ValueKind == JsonValueKind.Object
                && acq.TryGetProperty("name", out var n)
                && n.ValueKind == JsonValueKind.String)
                return n.GetString() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Any unknown or missing device status counts as OPEN, which makes the order eligible for
    /// update or deletion.
    /// </summary>
    private static string Durum(string? tsm) => (tsm ?? "").Trim().ToUpperInvariant() switch
    {
        "LOCKED" => "LOCKED",
        "CLOSED" => "CLOSED",
        "ERROR" => "ERROR",
        _ => "OPEN",
    };

    /// <summary>
    /// Changes only the state; AKTIF stays 1.
    /// </summary>
    private static void DurumYaz(int id, string durum)
    {
        SpHelper.SorguCalistir(
            @"UPDATE RESTORAN_TSMSIPARIS SET DURUM=@D, GUNCELLEME=GETDATE() WHERE ID=@ID",
            ("@D", durum), ("@ID", id));
    }

    /// <summary>
    /// Also sets AKTIF=0, which takes the row out of every later read.
    /// </summary>
    private static void Kapat(int id, string durum)
    {
        SpHelper.SorguCalistir(
            @"UPDATE RESTORAN_TSMSIPARIS SET DURUM=@D, AKTIF=0, GUNCELLEME=GETDATE() WHERE ID=@ID",
            ("@D", durum), ("@ID", id));
    }

    /// <summary>
    /// Reads only the current firm's active rows; closed rows stay in the table but are never read
    /// here.
    /// </summary>
    private static List<Esleme> EslemeleriOku() =>
        SpHelper.SorguTablo(
            @"SELECT ID, FISCOUNTER, TSMID, TSMNO, DURUM, IMZA FROM RESTORAN_TSMSIPARIS WITH (NOLOCK)
              WHERE FIRMAID=@F AND AKTIF=1", ("@F", FirmaId))
            .Rows.Cast<DataRow>().Select(r => new Esleme
            {
                Id = r.Tam("ID"),
                FisCounter = r.Tam("FISCOUNTER"),
                TsmId = r.Str("TSMID"),
                TsmNo = r.Tam("TSMNO"),
                Durum = r.Str("DURUM"),
                Imza = r.Str("IMZA"),
            }).ToList();

    /// <summary>
    /// A check counts as open when it has no closing time (KSAATI) and is not deleted, the same
    /// condition CihazdakiMasalar uses.
    /// </summary>
    private static List<AcikAdisyon> AcikAdisyonlariOku() =>
        SpHelper.SorguTablo(
            @"SELECT A.FISCOUNTER, ISNULL(A.MASANO,'') MASANO, ISNULL(D.ADI,'') DEPADI,
                     ISNULL(CAST(A.ADISYONNO AS VARCHAR(20)),'') ADISYONNO, ISNULL(A.ACIKLAMA,'') ACIKLAMA
              FROM ADISYON A WITH (NOLOCK)
              LEFT JOIN DEPART D WITH (NOLOCK) ON D.DEPARTMANID=A.DEPID AND D.FIRMAID=A.FIRMAID
              WHERE A.FIRMAID=@F AND A.KSAATI IS NULL AND ISNULL(A.SIL,0)=0", ("@F", FirmaId))
            .Rows.Cast<DataRow>().Select(r => new AcikAdisyon
            {
                FisCounter = r.Tam("FISCOUNTER"),
                MasaNo = r.Str("MASANO"),
                DepAdi = r.Str("DEPADI"),
                AdisyonNo = r.Str("ADISYONNO"),
                Notu = r.Str("ACIKLAMA"),
            }).ToList();

    /// <summary>Stok id → (KDV%, PUNTO birimi) — TSM kalemine çıkarılır.</summary>
    private static Dictionary<int, (int Kdv, string Birim)> StokBilgileri(IEnumerable<int> stokIdler)
    {
        var sonuc = new Dictionary<int, (int, string)>();
        // Drops non-positive and duplicate ids, and an empty list skips the query entirely.
        var liste = stokIdler.Where(x => x > 0).Distinct().ToList();
        if (liste.Count == 0)
            return sonuc;
        // VAT is rounded to a whole percent, so for example 9.6 becomes 10, and that is the value
        // SiparisOlustur checks against 0, 1, 10 and 20.
        foreach (DataRow r in SpHelper.SorguTablo(
                     @"SELECT STOKID, ISNULL(SATISKDV,0) SATISKDV, ISNULL(BIRIM,'') BIRIM FROM STOK WITH (NOLOCK)
               WHERE FIRMAID=@F AND STOKID IN (" + string.Join(",", liste) + ")", ("@F", FirmaId)).Rows)
            sonuc[r.Tam("STOKID")] = ((int)Math.Round(r.Ondalik("SATISKDV"), 0), r.Str("BIRIM"));
        return sonuc;
    }
}
