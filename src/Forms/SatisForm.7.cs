/*
 * Closes a sale from the POS cart. OdemeAc picks a path from the net total, the key pressed and
 * the parameters: it saves at once with a single payment row, offers a quick currency choice, or
 * opens the payment dialog, which may reprice the cart for the chosen account before a risk-limit
 * check. Every path that saves goes through FisiKaydet. When the register is active and the sale
 * is not a refund, FisiKaydet first issues the receipt on the device and records the device total
 * as the net. It then saves the sale online or to the offline queue, adds the device receipt
 * number, payments and order slip, and reports any of their errors after the form is reset.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Ecr;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Hızlı satış (POS) ekranı: sepet, ödeme kapatma ve yazarkasa fişi.
/// </summary>
public sealed partial class SatisForm : Form
{
    // ══════════════════════════════════════════════════════════
    // F2 ödeme kapatma — parçalı ödeme + yazarkasa
    //
    // Yazarkasa bağlıysa satış (nakit / kart / parçalı) önce cihazda
    // kesilir ve resmi fiş no kayda yazılır; cihaz hatasında ya da
    // iptalde fiş kaydedilmez. Yazdır seçiliyse fiş çıktısı da basılır.
    // ══════════════════════════════════════════════════════════

    private void OdemeAc(int ilkTip, bool nakitDirekt = false)
    {
        // An empty cart is stopped here, before any path can save a receipt with no lines.
        if (_sepet.Count == 0)
        {
            MesajGoster("Sepet boş.", UiTema.Uyari);
            return;
        }

        // The net is read once here. The local functions below capture this value, so the quick
        // currency options are always based on the total as it was before any account repricing.
        decimal net = NetToplam();

        // TL + kuru tanımlı dövizlerle hızlı nakit kapatma; seçenek yoksa false.
        bool HizliDovizIleKapat(string aciklama, bool yazdir)
        {
            // TL is always the first option at rate 1. A currency is added only if it has a
            // positive rate. For example, with net 100 and EUR at 35, the EUR option is
            // Math.Round(100/35, 2) = 2.86.
            var secenekler = new List<(string Doviz, decimal Tutar, decimal Kur)> { ("TL", net, 1m) };
            secenekler.AddRange(new[] { "EUR", "USD", "GBP", "RUB" }
                .Where(k => _kurlar.TryGetValue(k, out var kur) && kur > 0m)
                .Select(k => (k, Math.Round(net / _kurlar[k], 2), _kurlar[k])));
            if (secenekler.Count == 0)
                return false;

            using var dlg = new HizliDovizDialog(secenekler);
            if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Secili is { } secim)
            {
                // The row carries the chosen currency's converted amount and rate, but FisiKaydet
                // still receives the TL net as the cash total.
                var satir = new List<SatisOdemeRow> { new(1, "Nakit", secim.Item2, secim.Item3, secim.Item1, 0, aciklama) };
                FisiKaydet(net, 1, net, 0m, 0m, satir, yazdir);
            }
            // Returns true even when the dialog is cancelled, so the caller ends there and does
            // not fall through to another closing path.
            return true;
        }

        if (net <= 0m)
        {
            // The register counts as absent only when the parameter is off and the device is not
            // active at run time.
            bool ecrYok = !ParamServis.Bool("Yazarkasa Bağlı", false) && !Yazarkasa.Aktif;
            if (ilkTip == 2 && ecrYok)
            {
                // With no register, a zero or negative total opened with the card key is recorded
                // directly as a card refund row, and no print is made.
                var kartIade = new List<SatisOdemeRow> { new(2, "Kredi Kartı", net, 1m, "TL", 0, "İade") };
                FisiKaydet(net, 2, 0m, net, 0m, kartIade, false);
                return;
            }
            if (!nakitDirekt)
            {
                MesajGoster("0/negatif tutar yalnız F2 Nakit ile (iade) kapatılır.", UiTema.Uyari);
                return;
            }
            // Here only the parameter is checked. A connected register blocks cash refunds
            // entirely, so a refund can never reach the device from this path.
            if (ParamServis.Bool("Yazarkasa Bağlı", false))
            {
                MesajGoster("Yazarkasa bağlı — 0/negatif (iade) fiş kesilemez.", UiTema.Uyari);
                return;
            }
            if (ParamServis.Bool("F2 Hızlı Döviz Tahsilat", false) && HizliDovizIleKapat("İade", false))
                return;

            // The refund row keeps the negative net as its amount. FisiKaydet then sets its refund
            // flag because net <= 0.
            var nakitIade = new List<SatisOdemeRow> { new(1, "Nakit", net, 1m, "TL", 0, "İade") };
            FisiKaydet(net, 1, net, 0m, 0m, nakitIade, false);
            return;
        }

        // Quick currency collection applies only to the cash key with direct mode. If it handles
        // the sale, the plain direct cash close below is skipped.
        if (ilkTip == 1 && nakitDirekt && ParamServis.Bool("F2 Hızlı Döviz Tahsilat", false)
            && HizliDovizIleKapat("Tahsilat", _yazdirAktif))
            return;

        if (ilkTip == 1 && nakitDirekt && ParamServis.Bool("F2 Nakit Direkt Kapat", false))
        {
            var nakitSatir = new List<SatisOdemeRow> { new(1, "Nakit", net, 1m, "TL", 0, "Tahsilat") };
            FisiKaydet(net, 1, net, 0m, 0m, nakitSatir, _yazdirAktif);
            return;
        }
        if (ilkTip == 2 && ParamServis.Bool("F3 Kart Direkt Kapat", false))
        {
            var kartSatir = new List<SatisOdemeRow> { new(2, "Kredi Kartı", net, 1m, "TL", 0, "Tahsilat") };
            FisiKaydet(net, 2, 0m, net, 0m, kartSatir, _yazdirAktif);
            return;
        }

        // Holds the cart's unit prices from before any account repricing. It stays null until the
        // payment dialog first calls back with an account.
        List<decimal>? eskiFiyatlar = null;

        // Cari seçilince sepet fiyatları carinin kademesine göre güncellenir; yeni net döner.
        decimal? CariFiyatlariUygula(int cariId)
        {
            // ??= keeps the prices from the first call only. Switching accounts several times
            // still restores the original prices, not those of the previous account.
            eskiFiyatlar ??= _sepet.Select(s => s.BirimFiyat).ToList();
            // If the account is not a costed account, null tells the dialog that the total did not
            // change.
            if (!CariKademesiniUygula(cariId))
                return null;
            return NetToplam();
        }

        void EskiFiyatlariGeriYukle()
        {
            if (eskiFiyatlar == null)
                return;
            FiyatlariGeriYukle(eskiFiyatlar);
            eskiFiyatlar = null;
        }

        // The dialog gets the captured net, and the repricing callback through which it can ask
        // for a new total when an account is selected.
        using var odeme = new OdemeForm(net, _kurlar, ilkTip, Yazarkasa.Aktif, CariFiyatlariUygula, null, null);
        if (odeme.ShowDialog(this) != DialogResult.OK)
        {
            // A cancelled dialog must undo any repricing, or the cart would keep the account's
            // cost prices.
            EskiFiyatlariGeriYukle();
            return;
        }
        if (!RiskLimitiKontrolGecti(odeme.CariId, odeme.Acik))
        {
            EskiFiyatlariGeriYukle();
            return;
        }

        // The net is recomputed because the account callback may have changed the cart prices
        // since the net was read at the start.
        FisiKaydet(NetToplam(), odeme.IslemTipi, odeme.Nakit, odeme.Kart, odeme.Acik, odeme.Kalemler,
            odeme.Yazdir, odeme.CariId, odeme.ToplamAlinanNakit, odeme.ToplamParaUstu);
        // A cart that still has lines after the save call is given back its pre-account prices.
        if (_sepet.Count > 0)
            EskiFiyatlariGeriYukle();
    }

    /// <summary>Ödemede seçilen cari maliyetli veresiye hesabıysa (GSFIYAT) sepet satırları stok
    /// maliyetiyle fiyatlanır; değilse sepete dokunulmaz ve false döner.</summary>
    private bool CariKademesiniUygula(int cariId)
    {
        // Only a positive account id with a non-empty cart, whose account the service reports as
        // costed, is repriced.
        if (cariId <= 0 || _sepet.Count == 0 || !CariServis.MaliyetliHesap(cariId))
            return false;
        // Costs are fetched in one call for all stock ids in the cart. Only lines with a positive
        // cost are changed, and the rest keep their current price.
        var maliyetler = StokFiyatServis.Maliyetler(_sepet.Select(s => s.StokId));
        foreach (var s in _sepet)
            if (maliyetler.TryGetValue(s.StokId, out var m) && m > 0m)
                s.BirimFiyat = m;
        SepetYenile();
        return true;
    }

    /// <summary>Cari fiyatından önceki birim fiyatları satır sırasıyla geri yazar.</summary>
    private void FiyatlariGeriYukle(List<decimal> fiyatlar)
    {
        // Restores by position and stops at the shorter of the two lists. It assumes the cart
        // lines have not been reordered since the prices were saved.
        for (int i = 0; i < _sepet.Count && i < fiyatlar.Count; i++)
            _sepet[i].BirimFiyat = fiyatlar[i];
        SepetYenile();
    }

    // ── ÖKC gönderimi AÇIK/KAPALI. Kapalıyken nakit satışlar yazarkasaya
    //    gönderilmez; DB kaydı yine yapılır. Oturum boyunca geçerlidir.
    private void EcrGonderToggle()
    {
        // EcrGonderDegistir always flips the static flag and returns true, so this call always
        // goes on to redraw the top bar.
        if (!EcrGonderDegistir())
            MesajGoster("Yazarkasa gönderimini kapatma yetkiniz yok (tam yetki gerekir).", UiTema.Tehlike);
        else
            _ustBar.Invalidate();
        // Focus goes back to the barcode box so scanning can continue.
        _barkod.Focus();
    }

    public static bool EcrGonderDegistir()
    {
        // The flag is static, so the setting is shared by every instance of this form. FisiKaydet
        // only checks it for pure cash sales.
        _ecrGonder = !_ecrGonder;
        return true;
    }

    private bool RiskLimitiKontrolGecti(int cariId, decimal acik)
    {
        // Sales with no open-account portion, or with no account, are never limited.
        if (acik <= 0m || cariId <= 0)
            return true;

        decimal limit;
        try
        {
            limit = CariServis.RiskLimiti(cariId);
        }
        catch
        {
            // If the limit cannot be read, the sale goes ahead unchecked. The same applies when
            // the balance lookup fails below.
            return true;
        }
        // A zero or negative limit means no limit is set.
        if (limit <= 0m)
            return true;

        string ad;
        decimal bakiye;
        try
        {
            (ad, bakiye) = CariServis.AdVeBakiye(cariId);
        }
        catch
        {
            return true;
        }

        // For example, a balance of 800 plus an open amount of 300 gives 1100. Against a limit of
        // 1000 this exceeds the limit, so the block-or-ask logic runs. At exactly 1000 the sale
        // passes.
        decimal yeniBakiye = bakiye + acik;
        if (yeniBakiye <= limit)
            return true;

        bool engelle = ParamServis.Bool("Risk Limiti Aşımında Satışı Engelle", false);
        bool devam;
        if (engelle)
        {
            Mesaj.Goster(this,
                $"⛔ RİSK LİMİTİ AŞILIYOR — SATIŞA İZİN VERİLMİYOR\n\n{ad}\n\nRisk Limiti: {limit:N2}\n" +
                $"Mevcut Bakiye: {bakiye:N2}\nBu Satış (Açık Hesap): {acik:N2}\n" +
                $"Satış Sonrası Bakiye: {yeniBakiye:N2}",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            devam = false;
        }
        else
        {
            devam = Mesaj.Goster(this,
                $"⚠ RİSK LİMİTİ AŞILIYOR!\n\n{ad}\n\nRisk Limiti: {limit:N2}\n" +
                $"Mevcut Bakiye: {bakiye:N2}\nBu Satış (Açık Hesap): {acik:N2}\n" +
                $"Satış Sonrası Bakiye: {yeniBakiye:N2}\n\nYine de devam edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        // A log entry is written for every case where the limit is exceeded, and it records
        // whether the sale was blocked, confirmed or cancelled.
        LogServis.Ekle("MUH_HESAP", cariId,
            $"RİSK LİMİTİ AŞIMI — Limit {limit:N2}, Bakiye {bakiye:N2}, Bu Satış {acik:N2}, " +
            $"Yeni Bakiye {yeniBakiye:N2} — {(engelle ? "parametre ile ENGELLENDİ" : devam ? "kasiyer ONAYLADI, satışa devam edildi" : "kasiyer İPTAL etti")}");
        return devam;
    }

    private void FisiKaydet(decimal net, int islemtipi, decimal nakit, decimal karti, decimal acik,
        IReadOnlyList<SatisOdemeRow> kalemler, bool yazdir, int cariid = 0,
        decimal? alinanNakit = null, decimal? paraUstu = null, int ogrenciCariId = 0)
    {
        // Only the receipt discount rate and amount are used. The first element of the tuple is
        // discarded.
        var (_, fisIndTutar, fisInd) = FisIndHesapla();
        decimal brut = _sepet.Sum(x => x.Brut);
        bool iade = net <= 0m;
        uint okcFisNo = 0;

        // Counts card rows with a positive amount. A pure card sale is sent as a single card sale
        // only if there is at most one such row; two card rows go as a split payment.
        int kartSayisi = kalemler.Count(k => k.IslemTipi == 2 && k.Tutar > 0m);
        bool ecrNakit = islemtipi == 1 && karti == 0m && acik == 0m;
        bool ecrKart = islemtipi == 2 && nakit == 0m && acik == 0m && kartSayisi <= 1;
        // An all open-account sale is sent to the device only when the "Veresiye ÖKC Fişi"
        // parameter is on, and then it goes as a split payment.
        bool ecrVeresiye = nakit == 0m && karti == 0m && acik > 0m && ParamServis.Bool("Veresiye ÖKC Fişi", false);
        bool ecrParcali = !ecrNakit && !ecrKart && (nakit > 0m || karti > 0m || ecrVeresiye);
        // The send toggle affects only pure cash sales. Card and split sales always go to an
        // active register.
        bool gonder = !ecrNakit || _ecrGonder;

        // Refunds (net <= 0) never go to the device. They are saved only to the database.
        if (Yazarkasa.Aktif && !iade && gonder && (ecrNakit || ecrKart || ecrParcali))
        {
            var (kalemlerEcr, hata) = EcrKalemleriHazirla();
            if (hata != null)
            {
                MesajGoster("Yazarkasa: " + hata, UiTema.Tehlike);
                return;
            }

            // Amounts go to the device in kuruş with midpoint rounding away from zero. For
            // example, 12.345 becomes 1235.
            long indKurus = (long)Math.Round(fisIndTutar * 100m, MidpointRounding.AwayFromZero);
            long beklenenKurus = (long)Math.Round(net * 100m, MidpointRounding.AwayFromZero);
            string kasiyer = Oturum.Kullanici?.AdSoyad ?? "";

            // Null unless the sale is a split payment. The split sale call receives the list built
            // from the payment rows.
            List<(EcrOdemeTipi, long)>? parcaliOdemeler = null;
            if (ecrParcali)
            {
                var (odemeler, odemeHata) = EcrParcaliOdemeler(kalemler);
                if (odemeHata != null)
                {
                    MesajGoster("Yazarkasa: " + odemeHata, UiTema.Tehlike);
                    return;
                }
                parcaliOdemeler = odemeler;
            }

            bool kartli = ecrKart || ecrParcali;
            if (kartli)
            {
                // Refresh draws the prompt right away, before the blocking wait dialog opens.
                MesajGoster("Yazarkasa: müşteri kartını okutmalı…", UiTema.Vurgu);
                _mesaj.Refresh();
            }

            EcrSatisSonuc sonuc;
            while (true)
            {
                // The wait dialog runs the chosen device sale: split if ecrParcali, else card if
                // ecrKart, else cash.
                using var bekleme = new EcrBeklemeForm(
                    kartli ? "Kart bekleniyor — müşteri kartı okutmalı…" : "Yazarkasa fişi kesiliyor…",
                    () => ecrParcali
                        ? Yazarkasa.Saglayici.ParcaliSat(kalemlerEcr, indKurus, beklenenKurus, parcaliOdemeler, kasiyer)
                        : ecrKart
                            ? Yazarkasa.Saglayici.KartSat(kalemlerEcr, indKurus, beklenenKurus, kasiyer)
                            : Yazarkasa.Saglayici.NakitSat(kalemlerEcr, indKurus, beklenenKurus, kasiyer));

                // The device hooks point at this wait form only while it is shown. The finally
                // block clears them so later device calls do not refer to a disposed form.
                Yazarkasa.DurumBildir = bekleme.DurumYaz;
                Yazarkasa.IptalKontrol = () => bekleme.IptalIstek;
                try
                {
                    bekleme.ShowDialog(this);
                }
                finally
                {
                    Yazarkasa.DurumBildir = null;
                    Yazarkasa.IptalKontrol = null;
                }

                // A missing result is treated as a failure with a fixed message.
                sonuc = bekleme.Sonuc ?? new EcrSatisSonuc().Hata("Yazarkasadan yanıt alınamadı.");
                if (sonuc.Basarili)
                    break;

                // A cancel requested by the user ends the process with nothing saved and no retry
                // offered.
                if (bekleme.IptalIstek)
                {
                    MesajGoster("Yazarkasa işlemi İPTAL edildi — fiş kesilmedi.", UiTema.Uyari);
                    return;
                }

                // Only card or split attempts can be retried, and only when the user answers yes.
                // Each retry opens a new wait dialog.
                if (kartli && Mesaj.Goster(this,
                        "Yazarkasa — fiş kesilmedi:\n\n" + sonuc.HataMesaj + "\n\nKart işlemi YENİDEN denensin mi?",
                        "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    continue;

                if (!kartli)
                    Mesaj.Goster(this, "Yazarkasa — fiş kesilmedi:\n\n" + sonuc.HataMesaj,
                        "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MesajGoster("Yazarkasa: fiş kesilmedi.", UiTema.Tehlike);
                return;
            }

            okcFisNo = sonuc.FisNo;
            // From here on the device total is used for the record instead of the screen total, so
            // the database matches the fiscal receipt.
            net = (decimal)sonuc.ToplamKurus / 100m;
            if (sonuc.UyariMesaj.Length > 0)
            {
                Mesaj.Goster(this, "Yazarkasa uyarısı:\n\n" + sonuc.UyariMesaj,
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (sonuc.ToplamKurus != beklenenKurus)
            {
                // When the device gives no warning but its total differs from the expected one, a
                // note shows both amounts.
                MesajGoster($"Fiş cihazda {net.ToString("N2", Tr)} ₺ kesildi (ekran {(beklenenKurus / 100m).ToString("N2", Tr)} ₺ — %1 kısım KDV yuvarlaması). Kayıt cihaza eşit.", UiTema.Uyari);
            }

            // For single-tender sales the payment rows are rebuilt from the device total. Split
            // sales keep the rows from the dialog.
            if (!ecrParcali)
            {
                if (ecrKart)
                {
                    karti = net;
                    nakit = 0m;
                    kalemler = new List<SatisOdemeRow> { new(2, "Kredi Kartı", net, 1m, "TL", 0, "Tahsilat") };
                }
                else
                {
                    nakit = net;
                    karti = 0m;
                    kalemler = new List<SatisOdemeRow> { new(1, "Nakit", net, 1m, "TL", 0, "Tahsilat") };
                }
            }
        }

        try
        {
            UseWaitCursor = true;
            // A correction updates the old receipt in place only when no register is active.
            // Otherwise a new receipt is saved and the old one is cancelled further down.
            bool duzeltme = _duzeltId > 0 && !Yazarkasa.Aktif;
            // In offline mode a new sale is queued at once. Corrections are never queued.
            if (!duzeltme && OfflineSenkronServis.Cevrimdisi)
            {
                KuyrugaAlVeBitir(net, brut, islemtipi, nakit, karti, acik, fisInd, fisIndTutar, cariid, okcFisNo, kalemler, iade);
                return;
            }

            int fisId;
            string? guncelleHata = null;
            try
            {
                fisId = duzeltme
                    ? SatisServis.SatisGuncelle(_duzeltId, _sepet, net, brut, islemtipi, nakit, karti, acik, fisInd, fisIndTutar, cariid, _fiyatKademe, out guncelleHata)
                    : SatisServis.SatisKaydet(_sepet, net, brut, islemtipi, nakit, karti, acik, fisInd, fisIndTutar, cariid, _fiyatKademe, ogrenciCariId);
                // A successful save marks the connection as online again.
                OfflineSenkronServis.CevrimiciIsaretle();
            }
            catch (Exception ex) when (!duzeltme)
            {
                OfflineSenkronServis.CevrimdisiIsaretle();
                try
                {
                    LogServis.Yaz("TUKETIMFIS", "UYARI", "Satış çevrimdışı kuyruğa alındı: " + ex.Message, 0);
                }
                catch
                {
                }
                KuyrugaAlVeBitir(net, brut, islemtipi, nakit, karti, acik, fisInd, fisIndTutar, cariid, okcFisNo, kalemler, iade);
                return;
            }

            // A correction that returns no id shows the service's reason, or a default text, and
            // leaves the form unchanged.
            if (duzeltme && fisId <= 0)
            {
                Mesaj.Goster(this, $"Fiş #{_duzeltId} düzeltilemedi:\n\n" + (guncelleHata ?? "bulunamadı veya iptal edilmiş olabilir."),
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string? okcHata = null;
            // A device receipt number exists only after a successful device sale, so database-only
            // sales skip this step.
            if (okcFisNo > 0 && fisId > 0)
            {
                try
                {
                    SatisServis.OkcFisNoYaz(fisId, okcFisNo);
                }
                catch (Exception ex)
                {
                    okcHata = ex.Message;
                }
            }

            // Failures in the payment, order slip and receipt number steps are collected rather
            // than thrown, so the sale stays saved and the form still resets. They are reported
            // afterwards.
            string? odemeHata = null;
            try
            {
                SatisServis.OdemeKaydet(fisId, kalemler);
            }
            catch (Exception ex)
            {
                odemeHata = ex.Message;
            }

            string? siparisHata = null;
            try
            {
                SatisSiparisYazdirmaServis.SiparisFisiBasVarsa(fisId, _sepet);
            }
            catch (Exception ex)
            {
                siparisHata = ex.Message;
            }

            FisYazdirici? yazici = null;
            if (yazdir)
            {
                var kullanici = Oturum.Kullanici;
                (string, decimal)? cariBakiye = null;
                // The account name and balance are printed only for open-account sales with an
                // account. A failed lookup prints without them.
                if (acik > 0m && cariid > 0)
                {
                    try
                    {
                        cariBakiye = CariServis.AdVeBakiye(cariid);
                    }
                    catch
                    {
                    }
                }

                yazici = new FisYazdirici(
                    fisId,
                    DateTime.Now,
                    kullanici.AdSoyad,
                    kullanici.FirmaKodu,
                    _sepet.Select(s => (s.Adi, s.Miktar, s.BirimFiyat, s.Net)).ToList(),
                    net,
                    kalemler.Select(r => (r.OdemeTuru, r.Tutar, r.Doviz)).ToList(),
                    FisYazdirici.DovizKurlari(),
                    cariBakiye,
                    FisYazdirici.KdvDagilimHesapla(_sepet.Select(s => (s.Net, s.Kdv))),
                    alinanNakit,
                    paraUstu);
            }

            // Read before the reset, since the correction id is needed for the messages below.
            int eskiFisId = _duzeltId;
            // When a correction could not be updated in place, the old receipt is cancelled after
            // the new one is saved. Errors from the cancel are ignored.
            if (eskiFisId > 0 && !duzeltme)
            {
                try
                {
                    SatisServis.FisIptal(eskiFisId);
                }
                catch
                {
                }
            }

            // The form is reset before the messages and printing, so a slow or failing print does
            // not keep the finished sale on screen.
            Sifirla();
            _musteri?.Tesekkur(net);

            if (odemeHata != null)
                MesajGoster($"✓ Fiş #{fisId} kesildi — ödeme detayı yazılamadı: {odemeHata}", UiTema.Uyari);
            else if (duzeltme)
                MesajGoster($"✓ Fiş #{fisId} üzerinde düzeltme kaydedildi.", UiTema.Basari);
            else if (eskiFisId > 0)
                MesajGoster($"✓ Fiş #{fisId} kaydedildi, eski fiş #{eskiFisId} iptal edildi.", UiTema.Basari);
            else
                MesajGoster($"✓  {(iade ? "İade" : "Fiş")} #{fisId} kaydedildi — {net.ToString("N2", Tr)} ₺", iade ? UiTema.Uyari : UiTema.Basari);

            if (okcHata != null)
            {
                Mesaj.Goster(this,
                    $"ÖKC fiş no ({okcFisNo}) fişe yazılamadı — satış kaydedildi ama " +
                    $"RESMİ kasada görünmeyebilir:\n\n{okcHata}\n\nFiş #{fisId} için OKCFISNO'yu elle düzeltin.",
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (siparisHata != null)
            {
                Mesaj.Goster(this, $"✓ Fiş #{fisId} kaydedildi ama sipariş fişi basılamadı:\n\n{siparisHata}",
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Printing comes last and uses the snapshot of the cart taken before the reset.
            if (yazici != null)
                FisCikti(yazici);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Fiş kaydedilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            _barkod.Focus();
        }
    }

    // ── yazarkasa: sepet satırlarını ÖKC kalemlerine çevirir (kısım, kuruş, milli-adet) ──
    private (List<EcrSatisKalem>? Kalemler, string? Hata) EcrKalemleriHazirla()
    {
        var kisimlar = SatisServis.OkcKisimHaritasi(_sepet.Select(s => s.StokId));
        var sonuc = new List<EcrSatisKalem>();
        foreach (var satir in _sepet)
        {
            // A stock id missing from the section map gets section 0, which fails the check below
            // with this reason.
            if (!kisimlar.TryGetValue(satir.StokId, out var kisim))
                kisim = (0, "stok bilgisi okunamadı");

            if (kisim.Item1 < 1)
            {
                return (null, $"“{satir.Adi}” için ÖKC kısmı çözülemedi: {kisim.Item2}.\n" +
                              "Stok kartında ÖKC Kısım seçin ya da stok grubuna POS Grubu tanımlayın.");
            }

            // Quantity and net are sent as absolute values.
            decimal miktar = Math.Abs(satir.Miktar);
            ulong birimKurus = (ulong)Math.Round(satir.BirimFiyat * 100m, MidpointRounding.AwayFromZero);
            uint miktarMilli = (uint)Math.Round(miktar * 1000m, MidpointRounding.AwayFromZero);
            long netKurus = (long)Math.Round(Math.Abs(satir.Net) * 100m, MidpointRounding.AwayFromZero);
            // For example, a unit price of 1235 kuruş with 1.5 units (1500 milli) gives 1235 ×
            // 1500 / 1000 = 1852 kuruş gross, after integer division. With a line net of 1700, the
            // item discount is 152.
            long brutKurus = (long)(birimKurus * miktarMilli / 1000ul);
            // When the net is above the gross, the discount is 0, never negative.
            ulong indirimKurus = (ulong)(brutKurus > netKurus ? brutKurus - netKurus : 0L);

            sonuc.Add(new EcrSatisKalem
            {
                Ad = satir.Adi,
                BirimKurus = birimKurus,
                MiktarMilli = miktarMilli,
                IndirimKurus = indirimKurus,
                Section = (byte)kisim.Item1,
                Birim = EcrBirimCoz(satir.Birim)
            });
        }
        return (sonuc, null);
    }
}
