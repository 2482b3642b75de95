/*
 * Handles the cart buttons of the restaurant POS form: delete a line, save, print the bill, take
 * payment and cancel. Each handler checks OfflineSenkronServis.Cevrimdisi and takes one of two
 * paths. Online, it goes through AdisyonServis. Offline, it edits the cached snapshot
 * _offlineSnap, saves it with YerelRestoranOnbellek and records the work in YerelAdisyonKuyrugu.
 * Online, lines that are added but not yet saved sit in _taslakSatirlar with negative counters,
 * and the save, print and payment buttons call TaslakiFlushEt to write them before doing their own
 * work. Offline, lines added in this session also carry negative counters, and _offlineKuyrukId
 * maps them to their queue entries so that edits and deletions can update or cancel the queued
 * work.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran satış noktası — #restoranpos. İki ekran: masa panelleri ↔ adisyon/sipariş.
/// </summary>
public sealed partial class RestoranPosForm : Form
{
    // ═══ OFFLINE YARDIMCILARI ════════════════════════════════════════════════

    /// <summary>Offline satır adedi değişimi — bellek + kuyruk güncellenir, tekrar çiz.</summary>
    private void AdetGuncelleOffline(int counter, decimal yeniAdet)
    {
        // Without an active bill or a loaded snapshot there is nothing to change, so the new
        // quantity is dropped without a message.
        if (_aktifAdisyon == null || _offlineSnap == null) return;

        // The open table in the snapshot is matched by the active bill's FisCounter, then the row
        // by its line counter; if either is missing the change is dropped.
        var okMasa = _offlineSnap.AcikMasalar.FirstOrDefault(a => a.FisCounter == _aktifAdisyon.FisCounter);
        var satir = okMasa?.Satirlar.FirstOrDefault(s => s.Counter == counter);
        if (satir == null) return;

        satir.Adet   = yeniAdet;
        // The amount is recomputed from the unit price and rounded to 2 decimals, so 2.5 × 40.00
        // gives 100.00; Math.Round on a decimal rounds midpoints to even.
        satir.Tutar  = Math.Round(yeniAdet * satir.BirimFiyat, 2);

        // Saving the whole snapshot at once keeps the cache on disk in step with what is in
        // memory.
        YerelRestoranOnbellek.Kaydet(Auth.Oturum.Kullanici.FirmaId, _offlineSnap);

        // Only lines added in this session have a queue id; for those the queued entry's quantity
        // is overwritten too, while cached lines change in the snapshot alone.
        if (_offlineKuyrukId.TryGetValue(counter, out var kuyrukId))
            YerelAdisyonKuyrugu.Guncelle(Auth.Oturum.Kullanici.FirmaId, kuyrukId, i => i.Adet = yeniAdet);

        // Redraws the cart, passing the counter of the changed row.
        SepetYenile(counter);
    }

    // ═══ SEPET AKSİYONLARI ═══════════════════════════════════════════════════

    private void SatirSilTikla()
    {
        // The current grid row's Tag holds the line counter; no current row, or a Tag that is not
        // an int, counts as nothing selected.
        if (_sepetGrid.CurrentRow?.Tag is not int counter)
        { Mesaj.Uyari(this, "Silinecek satırı seçin.", "CyvoDor"); return; }

        // The offline rules are checked first, so the online paid and sent checks below never run
        // while offline.
        if (OfflineSenkronServis.Cevrimdisi)
        {
            if (counter >= 0) // onbellekten gelen, gonderilmis satir — offline'da silinemez
            { Mesaj.Uyari(this, "Offline modda yalnız bu oturumda eklediğiniz satırlar silinebilir.", "CyvoDor"); return; }
            if (!Mesaj.Onay(this, "Seçili satır silinsin mi?", "CyvoDor")) return;
            SatirSilOffline(counter);
            return;
        }

        // Online, a negative counter marks a draft line that exists only in _taslakSatirlar.
        if (counter < 0)
        {
            // Henüz kaydedilmemiş (taslak) satır — DB'ye hiç gitmemiş, sadece bellekten sil.
            if (!Mesaj.Onay(this, "Seçili (henüz gönderilmemiş) satır silinsin mi?", "CyvoDor")) return;
            TaslakSatirSil(counter);
            return;
        }

        // Ara ödeme almış satırlar kilitli.
        if (SatirOdenmisMi(counter, out var odemeUyari))
        { Mesaj.Uyari(this, odemeUyari, "CyvoDor"); return; }

        // Mutfağa/bara giden satırlar: silinemez. Ayar açıksa uyarılı izin.
        bool gonderilmis = SatirGonderilmisMi(counter, out var gonderiUyari);
        // A sent line can be deleted only when the setting is exactly "1"; a missing or any other
        // value blocks it.
        if (gonderilmis && Ayarlar.Al("RestoranGonderilenSatirSil") != "1")
        { Mesaj.Uyari(this, gonderiUyari, "CyvoDor"); return; }

        // The confirmation text warns separately when the line was already sent, since it can only
        // get here when the setting allows it.
        if (!Mesaj.Onay(this,
            gonderilmis
                ? "Bu satır mutfağa/bara GÖNDERİLDİ.\n\nYine de silinsin mi? (Mutfağı ayrıca bilgilendirin.)"
                : "Seçili satır silinsin mi?", "CyvoDor")) return;
        // The server-side delete runs only after every check and the confirmation; the cart is
        // then reloaded.
        AdisyonServis.SatirSil(counter);
        SepetYenile();
    }

    /// <summary>Offline modda bir satırı sil (bellek + kuyruk).</summary>
    private void SatirSilOffline(int counter)
    {
        // No bill or snapshot means there is nothing to remove.
        if (_aktifAdisyon == null || _offlineSnap == null) return;

        var okMasa = _offlineSnap.AcikMasalar.FirstOrDefault(a => a.FisCounter == _aktifAdisyon.FisCounter);
        // Removes every row with this counter; if the table is not in the snapshot, nothing is
        // removed but the snapshot is still saved.
        okMasa?.Satirlar.RemoveAll(s => s.Counter == counter);

        YerelRestoranOnbellek.Kaydet(Auth.Oturum.Kullanici.FirmaId, _offlineSnap);

        // Cancels the queued add for this line and drops its map entry, so the deleted line is not
        // sent later and the counter is no longer tracked.
        if (_offlineKuyrukId.TryGetValue(counter, out var kuyrukId))
        {
            YerelAdisyonKuyrugu.IptalEt(Auth.Oturum.Kullanici.FirmaId, kuyrukId);
            _offlineKuyrukId.Remove(counter);
        }

        SepetYenile();
    }

    private void KaydetTikla()
    {
        // With no table open, Save just returns to the table panel.
        if (_aktifMasa == null) { MasaPanelaDon(); return; }
        if (OfflineSenkronServis.Cevrimdisi) { KaydetTiklaOffline(); return; }
        if (_aktifAdisyon == null && _taslakSatirlar.Count == 0)
        { MasaPanelaDon(); return; } // açılmış ama satırsız adisyon: zaten DB'ye yazılmadı, temiz çık

        // If saving fails the error is shown and the user stays on the bill; the drafts are
        // cleared only after a successful save, so nothing typed is lost.
        if (!TaslakiFlushEt(out var hata)) { Mesaj.Hata(this, hata, "CyvoDor"); return; }
        SepetYenile();
        MasaPanelaDon();
    }

    /// <summary>Bellekteki taslak satırları kaydeder: gerekirse adisyonu açar, bekleyen rezervasyonu
    /// adisyona bağlar, ardından siparişi yazdırır ya da adisyonu yazıldı olarak işaretler.</summary>
    private bool TaslakiFlushEt(out string hata)
    {
        // Starts empty so that a successful call hands back an empty message.
        hata = "";
        if (_aktifMasa == null) { hata = "Masa seçili değil."; return false; }
        try
        {
            if (_aktifAdisyon == null)
            {
                // A virtual table with Id 0 has no database row yet; the id returned by
                // AdisyonAcSanal is stored negated (57 becomes -57), and the lookup below uses
                // that negated id.
                if (_aktifMasa.Sanal && _aktifMasa.Id == 0)
                {
                    int tempId = AdisyonServis.AdisyonAcSanal(_aktifMasa.MasaNo, _aktifMasa.DepartmanId, _taslakKisi, _taslakNot, _taslakMilliyet);
                    _aktifMasa.Id = -tempId;
                }
                else
                    AdisyonServis.AdisyonAc(_aktifMasa.Id, _taslakKisi, _taslakNot, _taslakMilliyet);
                // The bill is re-read to get its FisCounter; a null result throws and ends up in
                // hata through the catch below.
                _aktifAdisyon = AdisyonServis.AcikAdisyonGetir(_aktifMasa.Id)
                    ?? throw new Exception("Adisyon açıldı ama okunamadı.");

                // Bu adisyon bir rezervasyondan açılıyorduysa rezervasyonu "Geldi"'ye (durum=1) al,
                // adisyona bağla.
                if (_bekleyenRezId is int rezId)
                {
                    // Status 1 with the bill's FisCounter links the reservation; any failure here
                    // is swallowed so it cannot stop the save.
                    try { RestoranRezervasyonServis.DurumGuncelle(rezId, 1, _aktifAdisyon.FisCounter); }
                    catch { /* rezervasyon kaydı bulunamadıysa sessizce geç */ }
                    // Clearing the pending reservation makes the link happen once; the overlay
                    // time is reset to DateTime.MinValue.
                    _bekleyenRezId = null;
                    _rezOverlayZaman = DateTime.MinValue;
                }
            }

            // Once the bill has been opened, _aktifAdisyon is set, so a retry after a later
            // failure will not open a second bill.
            if (_taslakSatirlar.Count > 0)
            {
                // Drafts are written first and cleared only afterwards; if the write throws, they
                // remain for the next attempt.
                AdisyonServis.TaslakSatirlariKaydet(_aktifAdisyon.FisCounter, _taslakSatirlar);
                _taslakSatirlar.Clear();
            }

            // Depending on the parameter, either the order slip is printed or the bill is only
            // marked as written.
            if (SiparisYazdirParametresi)
                RestoranYazdirmaServis.SiparisYazdir(this, _aktifAdisyon.FisCounter);
            else
                AdisyonServis.AdisyonYazIsaretle(_aktifAdisyon.FisCounter);
            return true;
        }
        catch (Exception ex)
        {
            // The exception text becomes the message the caller shows.
            hata = ex.Message;
            return false;
        }
    }

    /// <summary>Offline modda Kaydet — sadece Gonderildi=false satırları mutfağa yazdır,
    /// kaydı kuyruğa ekle, masa paneline dön. Herhangi bir DB yazma işlemi yoktur.</summary>
    private void KaydetTiklaOffline()
    {
        // Missing bill, table or snapshot: nothing can be sent, so it just returns to the panel.
        if (_aktifAdisyon == null || _aktifMasa == null || _offlineSnap == null)
        { MasaPanelaDon(); return; }

        var okMasa = _offlineSnap.AcikMasalar.FirstOrDefault(a => a.FisCounter == _aktifAdisyon.FisCounter);
        if (okMasa == null) { MasaPanelaDon(); return; }

        // Gonderilmemiş satırları al
        var bekleyenler = okMasa.Satirlar.Where(s => !s.Gonderildi).ToList();
        // When every row is already sent, there is nothing to print or queue.
        if (bekleyenler.Count == 0) { MasaPanelaDon(); return; }

        // Mutfağa yazdır (hata olursa işlem durur)
        if (SiparisYazdirParametresi)
        {
            try
            {
                // The order template is read from the snapshot under "SIPARIS"; a missing key and
                // an unreadable template each throw, and the catch below shows the message.
                var sablon = Rapor.RaporSablon.JsonOku(_offlineSnap.Sablonlar.GetValueOrDefault("SIPARIS")
                        ?? throw new Exception("Sipariş fişi şablonu offline önbellekte bulunamadı."))
                    ?? throw new Exception("Sipariş fişi şablonu okunamadı.");

                // Each pending row becomes a print line whose targets are resolved from the
                // snapshot by stock id and the table's department.
                var yazdirSatirlari = bekleyenler.Select(s => new RestoranYazdirmaServis.OfflineSiparisSatiri
                {
                    UrunAdi  = s.UrunAdi,
                    Adet     = s.Adet,
                    Not      = s.Not,
                    Ilaveler = s.Ilaveler,
                    Hedefler = RestoranYazdirmaServis.OfflineSiparisHedefleri(
                                    _offlineSnap, s.StokId, _aktifMasa.DepartmanId)
                }).ToList();

                RestoranYazdirmaServis.SiparisYazdirOffline(
                    this,
                    _aktifMasa.MasaNo,
                    _aktifMasa.DepartmanAdi,
                    RestoranOturum.AktifGarson?.Adi ?? "",
                    _aktifAdisyon.Kisi,
                    _aktifAdisyon.FisCounter,
                    yazdirSatirlari,
                    sablon);
            }
            catch (Exception ex)
            {
                // Returning before the marking step leaves the rows unsent, so the next Save
                // prints them again.
                Mesaj.Hata(this, ex.Message, "CyvoDor");
                return;
            }
        }

        // Bellek: gönderilmiş olarak işaretle
        foreach (var s in bekleyenler)
            s.Gonderildi = true;

        // Rows are marked sent and saved before a GONDERILDI_ISARETLE entry is queued for this
        // bill and table; with printing turned off, rows are marked without a slip.
        YerelRestoranOnbellek.Kaydet(Auth.Oturum.Kullanici.FirmaId, _offlineSnap);

        // Kuyruk: gönderildi işaretleme
        YerelAdisyonKuyrugu.Ekle(new YerelAdisyonIslem
        {
            Zaman      = DateTime.Now,
            FirmaId    = Auth.Oturum.Kullanici.FirmaId,
            FisCounter = _aktifAdisyon.FisCounter,
            MasaId     = _aktifMasa.Id,
            GarsonKodu = RestoranOturum.AktifGarson?.Kodu ?? "",
            Tur        = "GONDERILDI_ISARETLE"
        });

        // Redraws before leaving so the sent state shows when the table is reopened.
        SepetYenile();
        MasaPanelaDon();
    }

    private void AdisyonYazTikla()
    {
        // No table means no bill to print.
        if (_aktifMasa == null) return;
        if (OfflineSenkronServis.Cevrimdisi) { AdisyonYazTiklaOffline(); return; }
        // An unopened bill or unsaved drafts are written first, so the printed bill matches what
        // is stored.
        if (_aktifAdisyon == null || _taslakSatirlar.Count > 0)
        {
            // Hesap (adisyon) kağıdı yazdırılırken adisyon henüz açılmamışsa ya da taslak satırlar
            // varsa önce adisyonu aç + satırları kaydet.
            if (!TaslakiFlushEt(out var hata)) { Mesaj.Hata(this, hata, "CyvoDor"); return; }
            SepetYenile();
        }
        // The flush can succeed without leaving an active bill; in that case nothing is printed.
        if (_aktifAdisyon == null) return;
        // A print error is shown and returns early, so a failed print never jumps back to the
        // tables.
        try { RestoranYazdirmaServis.AdisyonYazdir(this, _aktifAdisyon.FisCounter); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); return; }

        AdisyonYazSonrasiDon();
    }

    private void AdisyonYazSonrasiDon()
    {
        // Only the value "1" sends the user back to the tables after printing.
        if (Ayarlar.Al("RestoranAdisyonYazMasalaraDon") == "1")
            MasaPanelaDon();
    }

    private void AdisyonYazTiklaOffline()
    {
        // Missing state or an unknown table: printing is skipped without a message.
        if (_aktifAdisyon == null || _aktifMasa == null || _offlineSnap == null) return;

        var okMasa = _offlineSnap.AcikMasalar.FirstOrDefault(a => a.FisCounter == _aktifAdisyon.FisCounter);
        if (okMasa == null) return;

        try
        {
            // The bill template comes from the snapshot under "ADISYON"; a missing key and an
            // unreadable template both throw into the catch below.
            var sablon = Rapor.RaporSablon.JsonOku(
                _offlineSnap.Sablonlar.GetValueOrDefault("ADISYON")
                    ?? throw new Exception("Adisyon fişi şablonu offline önbellekte bulunamadı."))
                ?? throw new Exception("Adisyon fişi şablonu okunamadı.");

            // The printer is the first entry under a key built from the department id and "|1",
            // e.g. "4|1" for department 4; an absent or empty list throws.
            string adisyonYaz = _offlineSnap.DepYaziciHedefleri.GetValueOrDefault($"{_aktifMasa.DepartmanId}|1")?.FirstOrDefault()
                ?? throw new Exception("Bu salon için Adisyon (hesap) yazıcısı offline önbellekte tanımlı değil.");

            // The total sums Tutar over all rows, sent or not; paid parts are not subtracted.
            decimal toplam = okMasa.Satirlar.Sum(s => s.Tutar);
            var rows = okMasa.Satirlar.Select(s => (s.Adet, s.UrunAdi, s.BirimFiyat, s.Tutar)).ToList();

            RestoranYazdirmaServis.AdisyonYazdirOffline(this,
                _aktifMasa.MasaNo, _aktifMasa.DepartmanAdi,
                RestoranOturum.AktifGarson?.Adi ?? "",
                _aktifAdisyon.Kisi, _aktifAdisyon.FisCounter,
                "", toplam, 0, 0, 0, rows, adisyonYaz, sablon);
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, ex.Message, "CyvoDor");
            return;
        }

        AdisyonYazSonrasiDon();
    }

    /// <summary>
    /// The online path needs a table, and the offline check comes before the empty-cart test below.
    /// </summary>
    private void OdemeAlTikla()
    {
        if (_aktifMasa == null) return;
        if (OfflineSenkronServis.Cevrimdisi) { OdemeAlTiklaOffline(); return; }
        // Önce bekleyen yeni satırları DB'ye it (adisyon açılmadıysa otomatik açar — rezervasyondan
        // açılan masa da dahil). Taslak satır varsa ödeme başlamadan önce taslağı flush et.
        // Satırsız boş masa: adisyon açılmadan reddedilir (yoksa boş adisyon masayı dolu bırakır).
        if (_aktifAdisyon == null && _taslakSatirlar.Count == 0) { Mesaj.Uyari(this, "Sepette ürün yok.", "CyvoDor"); return; }
        // Unsaved drafts or an unopened bill are saved first, so payment always works on stored
        // lines.
        if (_aktifAdisyon == null || _taslakSatirlar.Count > 0)
        {
            if (!TaslakiFlushEt(out var hata)) { Mesaj.Hata(this, hata, "CyvoDor"); return; }
            SepetYenile();
        }
        if (_aktifAdisyon == null) return;

        // Lines are reloaded from the server after the flush, not taken from the cart grid.
        var satirlar = AdisyonServis.AdisyonSatirlariGetir(_aktifAdisyon.FisCounter);
        if (satirlar.Count == 0) { Mesaj.Uyari(this, "Sepette ürün yok.", "CyvoDor"); return; }
        // The total is what is still unpaid: a 100.00 line with 40.00 already paid counts as
        // 60.00.
        decimal toplam = satirlar.Sum(s => s.Tutar - s.OdenenTutar); // ödenmemiş kalan

        // The dialog gets the bill, the table id and the exchange rates; it is disposed when the
        // method returns.
        using var dlg = new RestoranOdemeSecimDialog(_aktifAdisyon, _aktifMasa.Id, _kurlar);
        dlg.ShowDialog(this);

        // Masa kapandıysa: müşteri ekranı teşekkür gösterir, sonra varsayılana döner.
        if (dlg.MasaKapandi)
        {
            // The thank-you screen shows the unpaid total computed before the dialog opened.
            MasaPanelaDon();
            _musteri?.Tesekkur(toplam);
        }
        else
            SepetYenile(); // alt toplam (ödenmemiş kalan) güncellenir
    }

    private void OdemeAlTiklaOffline()
    {
        // Without a bill, a table or a snapshot, payment is ignored.
        if (_aktifAdisyon == null || _aktifMasa == null || _offlineSnap == null) return;

        var okMasa = _offlineSnap.AcikMasalar.FirstOrDefault(a => a.FisCounter == _aktifAdisyon.FisCounter);
        // A table missing from the snapshot is treated the same as an empty cart.
        if (okMasa == null || okMasa.Satirlar.Count == 0)
        { Mesaj.Uyari(this, "Sepette ürün yok.", "CyvoDor"); return; }

        // Offline, there are no part payments to subtract; the total is the plain sum of the rows.
        decimal toplam = okMasa.Satirlar.Sum(s => s.Tutar);

        // Hızlı ödeme — nakit / kredi kartı / karma (TL)
        var kalemler = new List<SatisOdemeRow>();
        // A total of zero or less only asks for confirmation, and the table is closed with an
        // empty payment list.
        if (toplam <= 0m)
        {
            // Tüm satırlar İkram/Zayi — ödeme gerekmez, masayı doğrudan kapat
            if (!Mesaj.Onay(this, "Bu hesapta ödenecek kalan tutar yok (tüm ürünler İkram/Zayi).\nMasa kapatılsın mı?", "CyvoDor")) return;
        }
        else
        {
            // The numpad is prefilled with the total; a null result means the user cancelled and
            // nothing is queued.
            var nakit = AdetNumpadDialog.SorFiyat(this, "Hesabı Kapat (Offline)",
                "Toplam " + toplam.ToString("N2", Tr) + " ₺ — nakit olarak alınan tutarı girin (0 = tamamı kredi kartı)",
                toplam);
            if (nakit == null) return;

            // The cash amount is clamped into range: with a total of 250, entering 300 gives 250
            // cash and 0 card, and entering 100 gives 100 cash and 150 card.
            decimal nakitTutar = Math.Clamp(nakit.Value, 0m, toplam);
            decimal kartTutar  = toplam - nakitTutar;
            // Only parts above zero become payment rows, so a full cash or full card payment
            // yields a single row.
            if (nakitTutar > 0m)
                kalemler.Add(new SatisOdemeRow(1, "Nakit", nakitTutar, 1m, "TL", 0, "Tahsilat (Offline)"));
            if (kartTutar > 0m)
                kalemler.Add(new SatisOdemeRow(2, "Kredi Kartı", kartTutar, 1m, "TL", 0, "Tahsilat (Offline)"));

            if (kalemler.Count == 0) return;
        }

        // After the ODEME_AL entry is queued, the map entries for this session's negative counters
        // are dropped, since the table is about to close.
        int firmaId = Auth.Oturum.Kullanici.FirmaId;

        // Tahsilat işlemini kuyruğa yaz
        YerelAdisyonKuyrugu.Ekle(new YerelAdisyonIslem
        {
            Zaman       = DateTime.Now,
            FirmaId     = firmaId,
            FisCounter  = _aktifAdisyon.FisCounter,
            MasaId      = _aktifMasa.Id,
            GarsonKodu  = RestoranOturum.AktifGarson?.Kodu ?? "",
            Tur         = "ODEME_AL",
            Kalemler    = kalemler,
            AdisyonTuru = "SATIS",
        });

        // Geçici ID'leri temizle
        foreach (var s in okMasa.Satirlar.Where(s => s.Counter < 0))
            _offlineKuyrukId.Remove(s.Counter);

        // Önbelleği güncelle: masa kapandı
        _offlineSnap.AcikMasalar.Remove(okMasa);
        // The closed table leaves the open list; a virtual table is also removed from the table
        // list, and a regular one gets Statu set to 0.
        var masa = _offlineSnap.Masalar.FirstOrDefault(m => m.Id == _aktifMasa.Id);
        if (masa != null && masa.Sanal)
            _offlineSnap.Masalar.Remove(masa); // sanal masa — kalıcı masa değil, listeden kalksın
        else if (masa != null)
            masa.Statu = 0;
        // The snapshot is saved only after every change above, so the cache reflects the closed
        // table.
        YerelRestoranOnbellek.Kaydet(firmaId, _offlineSnap);

        MasaPanelaDon();
        _musteri?.Tesekkur(toplam);
    }

    /// <summary>Ara ödeme almış satır adet düşürülemez/iptal edilemez.</summary>
    private bool SatirOdenmisMi(int counter, out string mesaj)
    {
        // The check uses _sonSatirlar; a counter not found there counts as unpaid.
        var satir = _sonSatirlar.FirstOrDefault(x => x.Counter == counter);
        if (satir != null && satir.OdenenAdet > 0)
        { mesaj = "Bu satırdan ara ödeme alınmış — adet/fiyat değiştirilemez, silinemez."; return true; }
        mesaj = "";
        return false;
    }

    /// <summary>Mutfağa/bara gönderilmiş satır: adet düşürülemez, silinemez.</summary>
    private bool SatirGonderilmisMi(int counter, out string mesaj)
    {
        // Like the paid check, an unknown counter counts as not sent.
        var satir = _sonSatirlar.FirstOrDefault(x => x.Counter == counter);
        if (satir != null && satir.Gonderildi)
        { mesaj = "Bu satır mutfağa/bara gönderildi — adedi azaltılamaz, silinemez. Fazlasını yeni satır olarak ekleyin."; return true; }
        mesaj = "";
        return false;
    }

    private void VazgecTikla()
    {
        if (_aktifMasa == null) return;
        if (OfflineSenkronServis.Cevrimdisi) { VazgecTiklaOffline(); return; }
        // Online, cancel discards only the draft lines; rows already stored are untouched.
        if (_taslakSatirlar.Count == 0)
        { MasaPanelaDon(); return; } // hiç yeni satır yok, direkt çık
        if (!Mesaj.Onay(this,
            $"{_taslakSatirlar.Count} yeni eklenen (henüz kaydedilmemiş) satır silinsin mi?\n" +
            "Masadaki önceki sipariş satırlarına dokunulmaz.", "CyvoDor")) return;
        _taslakSatirlar.Clear();
        MasaPanelaDon();
    }

    /// <summary>Offline VazgecTikla: kaydedilmemiş (Counter negatif ve Gonderildi
    /// false) satırları Satirlar'dan sil; eşleşen kuyruk işlemlerini de iptal et.</summary>
    private void VazgecTiklaOffline()
    {
        if (_aktifAdisyon == null || _aktifMasa == null || _offlineSnap == null)
        { MasaPanelaDon(); return; }

        var okMasa = _offlineSnap.AcikMasalar.FirstOrDefault(a => a.FisCounter == _aktifAdisyon.FisCounter);
        if (okMasa == null) { MasaPanelaDon(); return; }

        // Only rows added in this session (negative counter) and not yet sent can be discarded;
        // printed rows stay.
        var bekleyenler = okMasa.Satirlar.Where(s => s.Counter < 0 && !s.Gonderildi).ToList();
        if (bekleyenler.Count == 0) { MasaPanelaDon(); return; }

        if (!Mesaj.Onay(this,
            $"{bekleyenler.Count} yeni eklenen (henüz gönderilmemiş) satır silinsin mi?\n" +
            "Masadaki önceki sipariş satırlarına dokunulmaz.", "CyvoDor")) return;

        int firmaId = Auth.Oturum.Kullanici.FirmaId;

        // Bekleyen satırları kaldır; eşleşen kuyruk işlemini de iptal et — sunucuya hiç iletilmesin
        foreach (var s in bekleyenler)
        {
            // Each discarded row is removed from the table, and its queued add is cancelled and
            // unmapped so it is not sent later.
            okMasa.Satirlar.Remove(s);
            if (_offlineKuyrukId.TryGetValue(s.Counter, out var kuyrukId))
            {
                YerelAdisyonKuyrugu.IptalEt(firmaId, kuyrukId);
                _offlineKuyrukId.Remove(s.Counter);
            }
        }

        // Adisyonda hiç kalem kalmadıysa → masayı kapat
        if (okMasa.Satirlar.Count == 0)
        {
            // With no rows left, the table is closed as after a payment: a virtual table is
            // removed, and a regular one gets Statu set to 0.
            _offlineSnap.AcikMasalar.Remove(okMasa);
            var masa = _offlineSnap.Masalar.FirstOrDefault(m => m.Id == _aktifMasa.Id);
            if (masa != null && masa.Sanal)
                _offlineSnap.Masalar.Remove(masa);
            else if (masa != null)
                masa.Statu = 0;
        }

        // The snapshot is saved once after all removals, then the view returns to the tables.
        YerelRestoranOnbellek.Kaydet(firmaId, _offlineSnap);
        MasaPanelaDon();
    }
}
