/*
 * Handles a restaurant POS form's mode toggles and its per-row cart actions. The toggles are
 * waste, product price edit and product image edit. The row actions are unit price, discount,
 * hold, releasing held items, ticket note, extras/note and quantity. A row's Tag holds its
 * counter: negative counters are draft rows kept in memory in _taslakSatirlar and edited in place,
 * while positive counters are saved rows changed through AdisyonServis after paid and sent checks.
 * Most actions first pass the OfflineEngelli guard and end with SepetYenile, which rebuilds the
 * cart and can reselect a row by counter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class RestoranPosForm : Form
{
    /// <summary>
    /// Toggles waste mode. Turning it on clears return, complimentary, price and image modes and
    /// repaints the product-mode buttons. The return/complimentary/waste buttons are repainted
    /// whether the mode goes on or off.
    /// </summary>
    private void ZayiModuDegistir()
    {
        // When OfflineEngelli returns true the toggle is abandoned before any flag changes.
        if (OfflineEngelli("Zayi")) { return; }
        _zayiModu = !_zayiModu;
        if (_zayiModu) { _iadeModu = false; _ikramModu = false; _urunFiyatModu = false; _urunResimModu = false; UrunModuGoruntuGuncelle(); }
        IadeIkramGoruntuGuncelle();
    }

    // urun_fiyat / urun_resim: bu modlar seçiliyken menü panelindeki bir ürüne tıklayınca o ürünün fiyat
    // ya da resmi düzenlenir (satışa eklenmez). Mutual exclusion: birini açınca öteki + iade/ikram/zayi kapanır.
    private void UrunFiyatModuDegistir()
    {
        if (OfflineEngelli("Ürün Fiyat Güncelle")) { return; }
        // Comparing with != true treats a missing active waiter the same as one without the right,
        // so no session also means no permission.
        if (RestoranOturum.AktifGarson?.FiyatGuncelle != true) { Mesaj.Uyari(this, "Ürün fiyatı değiştirme yetkiniz yok.", "CyvoDor"); return; }
        // Turning the mode off leaves every other mode flag as it was; only switching it on closes
        // the rest.
        _urunFiyatModu = !_urunFiyatModu;
        if (_urunFiyatModu) { _urunResimModu = false; _iadeModu = false; _ikramModu = false; _zayiModu = false; IadeIkramGoruntuGuncelle(); }
        UrunModuGoruntuGuncelle();
    }

    /// <summary>
    /// Same flow as the price mode but gated by ResimDegistir. Price and image modes exclude each
    /// other as well as return, complimentary and waste.
    /// </summary>
    private void UrunResimModuDegistir()
    {
        if (OfflineEngelli("Ürün Resim Güncelle")) { return; }
        if (RestoranOturum.AktifGarson?.ResimDegistir != true) { Mesaj.Uyari(this, "Ürün resmi değiştirme yetkiniz yok.", "CyvoDor"); return; }
        _urunResimModu = !_urunResimModu;
        if (_urunResimModu) { _urunFiyatModu = false; _iadeModu = false; _ikramModu = false; _zayiModu = false; IadeIkramGoruntuGuncelle(); }
        UrunModuGoruntuGuncelle();
    }

    /// <summary>Ürün fiyat/resim mod butonları: ayrı renk (amber/purple) + ● prefix aktif halde.</summary>
    private void UrunModuGoruntuGuncelle()
    {
        // Each button is repainted only if it has been created; the mode flags change regardless.
        if (_urunFiyatBtn != null)
        {
            _urunFiyatBtn.Text = _urunFiyatModu ? "● Ürün\nFiyat" : "Ürün\nFiyat";
            _urunFiyatBtn.Renk = _urunFiyatModu ? Color.FromArgb(245, 158, 11) : UiTema.GriButon;
            // The active state adds a darker second shade, while the inactive state clears RenkAlt
            // to null.
            _urunFiyatBtn.RenkAlt = _urunFiyatModu ? Color.FromArgb(180, 83, 9) : null;
            _urunFiyatBtn.UstMetin = _urunFiyatModu ? Color.White : UiTema.GriButonMetin;
        }
        if (_urunResimBtn != null)
        {
            _urunResimBtn.Text = _urunResimModu ? "● Ürün\nResim" : "Ürün\nResim";
            _urunResimBtn.Renk = _urunResimModu ? Color.FromArgb(147, 51, 234) : UiTema.GriButon;
            _urunResimBtn.RenkAlt = _urunResimModu ? Color.FromArgb(107, 33, 168) : null;
            _urunResimBtn.UstMetin = _urunResimModu ? Color.White : UiTema.GriButonMetin;
        }
    }

    /// <summary>Oturum girişi / hesap değişiminde ürün fiyat & resim butonlarının görünürlüğünü ayarlar ve modlarını
    /// yetkisiz garsonlar için kapatır (kilitli görünüm yerine tamamen gizle).</summary>
    private void UrunYetkiGoruntuGuncelle()
    {
        // With no active waiter both flags are false, so both buttons are hidden.
        bool fiyat = RestoranOturum.AktifGarson?.FiyatGuncelle == true;
        bool resim = RestoranOturum.AktifGarson?.ResimDegistir == true;
        if (_urunFiyatBtn != null) { _urunFiyatBtn.Visible = fiyat; }
        if (_urunResimBtn != null) { _urunResimBtn.Visible = resim; }
        // Closing a mode the current waiter lacks rights for stops a mode opened under a previous
        // account from staying active after an account change.
        if (!fiyat) { _urunFiyatModu = false; }
        if (!resim) { _urunResimModu = false; }
        UrunModuGoruntuGuncelle();
    }

    /// <summary>Ürün fiyat modu aktifken ürüne tıklanınca çağrılır: numpad ile yeni satış fiyatını sorar
    /// ve ürünün stok fiyatını günceller.</summary>
    private void UrunFiyatlandir(MenuUrunOzet u)
    {
        // The current price is prefilled; a null result means the dialog was cancelled and nothing
        // is saved.
        decimal? fiyat = AdetNumpadDialog.SorFiyat(this, "Ürün Fiyat Güncelle", $"{u.Adi} — yeni satış fiyatı (₺)", u.Fiyat);
        if (fiyat == null) { return; }
        try
        {
            // The new value is written against the product's StokId. On failure the method returns
            // before the grid is refilled.
            StokFiyatServis.Fiyat1Guncelle(u.StokId, fiyat.Value);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Fiyat güncellenemedi:\n" + ex.Message, "CyvoDor"); return; }
        UrunGridDoldur(); // modu açık bırakır
    }

    /// <summary>Ürün resim modu aktifken ürüne tıklanınca çağrılır: dosya seçtirir, küçültüp ürün resmi olarak
    /// kaydeder. İşlem sırasında WaitCursor kullanılır.</summary>
    private void UrunResimGuncelle(MenuUrunOzet u)
    {
        // A null path means no file was chosen.
        string? dosya = HazirResimDialog.YolSec(this, u.Adi);
        if (dosya == null) { return; }
        try
        {
            // The wait cursor is set inside the try, so the finally resets it on success and also
            // after the catch shows its error and returns.
            UseWaitCursor = true;
            // The shrunk JPEG bytes and their width and height are saved together under the
            // product's StokId.
            var (jpeg, w, h) = ResimServis.DosyadanKucult(dosya, 200, 72L);
            ResimServis.Kaydet(u.StokId, jpeg, w, h);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Görsel kaydedilemedi:\n" + ex.Message, "CyvoDor"); return; }
        finally { UseWaitCursor = false; }
        UrunGridDoldur();
    }

    /// <summary>
    /// All three buttons share the same red pair when active and carry a ● prefix with upper-case
    /// text. Each has its own colour pair when inactive.
    /// </summary>
    private void IadeIkramGoruntuGuncelle()
    {
        if (_iadeBtn != null)
        {
            _iadeBtn.Text = _iadeModu ? "● İADE" : "İade";
            _iadeBtn.Renk = _iadeModu ? Color.FromArgb(239,68,68) : Color.FromArgb(249,115,22);
            _iadeBtn.RenkAlt = _iadeModu ? Color.FromArgb(153,27,27) : Color.FromArgb(194,65,12);
        }
        if (_ikramBtn != null)
        {
            _ikramBtn.Text = _ikramModu ? "● İKRAM" : "İkram";
            _ikramBtn.Renk = _ikramModu ? Color.FromArgb(239,68,68) : Color.FromArgb(139,92,246);
            _ikramBtn.RenkAlt = _ikramModu ? Color.FromArgb(153,27,27) : Color.FromArgb(109,40,217);
        }
        if (_zayiBtn != null)
        {
            _zayiBtn.Text = _zayiModu ? "● ZAYİ" : "Zayi";
            _zayiBtn.Renk = _zayiModu ? Color.FromArgb(239,68,68) : Color.FromArgb(101,163,13);
            _zayiBtn.RenkAlt = _zayiModu ? Color.FromArgb(153,27,27) : Color.FromArgb(63,98,18);
        }
    }

    private void FiyatTikla()
    {
        if (OfflineEngelli("Fiyat")) { return; }
        // Rows whose Tag is not an int, such as the total row, are refused with a prompt to select
        // a row.
        if (!(_sepetGrid.CurrentRow?.Tag is int counter)) { Mesaj.Uyari(this, "Önce fiyatını değiştirmek istediğiniz satırı seçin.", "CyvoDor"); return; }
        // The current unit price is parsed from the "fiyat" cell with the Tr culture and offered
        // as the numpad default.
        var mevcut = Convert.ToDecimal(_sepetGrid.CurrentRow!.Cells["fiyat"].Value, Tr);
        // A negative counter is a draft row, so the change stays in memory and no service call is
        // made.
        if (counter < 0)
        {
            var taslak = _taslakSatirlar.FirstOrDefault(x => x.Counter == counter);
            if (taslak == null) { return; }
            var tf = AdetNumpadDialog.SorFiyat(this, "Birim Fiyat", "Yeni birim fiyat girin", mevcut);
            if (tf == null) { return; }
            taslak.BirimFiyat = tf.Value;
            // The total is rebuilt from its parts, e.g. Adet 2 × BirimFiyat 45 + EkFiyat 10 = 100.
            taslak.Tutar = taslak.Adet * taslak.BirimFiyat + taslak.EkFiyat;
            SepetYenile(counter);
            return;
        }
        // Saved rows that are already paid are refused with the message SatirOdenmisMi supplies.
        if (SatirOdenmisMi(counter, out var odenmisMsg)) { Mesaj.Uyari(this, odenmisMsg, "CyvoDor"); return; }
        var f = AdetNumpadDialog.SorFiyat(this, "Birim Fiyat", "Yeni birim fiyat girin", mevcut);
        if (f == null) { return; }
        try { AdisyonServis.SatirFiyatGuncelle(counter, f.Value); } catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        SepetYenile(counter);
    }

    private void IndirimTikla()
    {
        if (OfflineEngelli("İndirim")) { return; }
        // The selection is captured before any flush, because flushing rebuilds the grid.
        int? counter = _sepetGrid.CurrentRow?.Tag as int?;
        // Discounts work on a saved ticket by FisCounter, so pending draft rows, or a table
        // without a ticket, are flushed to the ticket first.
        if (_aktifAdisyon == null || _taslakSatirlar.Count > 0)
        {
            if (!TaslakiFlushEt(out var hata)) { Mesaj.Hata(this, hata, "CyvoDor"); return; }
            SepetYenile();
            // After the rebuild the selection is read again, since the earlier value may have
            // pointed at a draft row.
            counter = _sepetGrid.CurrentRow?.Tag as int?;
        }
        if (_aktifAdisyon == null) { return; }
        // Only a positive, unpaid row becomes the target. Otherwise hedef is 0, which opens the
        // dialog in whole-ticket mode; for example a selected paid row yields hedef 0 and hedef >
        // 0 is false.
        int? hedefCounter = counter is > 0 && !SatirOdenmisMi(counter.Value, out _) ? counter.Value : null;
        int hedef = hedefCounter ?? 0;
        (string? kul, decimal oran, bool vU, decimal tA, bool uygA) ib;
        // The current discount state for the row or the ticket is fetched and handed to the dialog
        // to prefill it.
        try { ib = AdisyonServis.IndirimBilgi(_aktifAdisyon.FisCounter, hedef); } catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        var sonuc = RestoranIndirimDialog.Sor(this, hedef > 0, ib.kul, ib.oran, ib.vU, ib.tA, ib.uygA);
        if (sonuc == null) { return; }
        // A tur of "URUN" applies to the target row; any other value applies to the whole ticket.
        // An islem of KALDIR removes the discount, ORAN applies a rate and TUTARSAL an amount, and
        // any other islem sets a final total.
        var (tur, islem, deger) = sonuc.Value;
        int fid = _aktifAdisyon.FisCounter;
        try
        {
            if (tur == "URUN")
            {
                if (islem == "KALDIR") { AdisyonServis.IndirimKaldir(fid, hedef); }
                else if (islem == "ORAN") { AdisyonServis.SatirIndirimUygula(hedef, deger); }
                else if (islem == "TUTARSAL") { AdisyonServis.SatirTutarsalIndirimUygula(hedef, deger); }
                else { AdisyonServis.SatirSonTutarUygula(hedef, deger); }
                SepetYenile(hedef);
            }
            else
            {
                int uygulanan;
                // Ticket-level calls return how many rows they changed; removal passes 0 as the
                // row to mean the whole ticket.
                if (islem == "KALDIR") { uygulanan = AdisyonServis.IndirimKaldir(fid, 0); }
                else if (islem == "ORAN") { uygulanan = AdisyonServis.AdisyonIndirimUygula(fid, deger); }
                else if (islem == "TUTARSAL") { uygulanan = AdisyonServis.AdisyonTutarsalIndirimUygula(fid, deger); }
                else { uygulanan = AdisyonServis.AdisyonSonTutarUygula(fid, deger); }
                // A count of zero means no unpaid row was affected, so the user is warned and the
                // cart is not refreshed.
                if (uygulanan == 0) { Mesaj.Uyari(this, "İndirim uygulanacak (ödenmemiş) satır bulunamadı.", "CyvoDor"); return; }
                SepetYenile();
            }
        }
        catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); }
    }

    private void BekletTikla()
    {
        if (OfflineEngelli("Beklet")) { return; }
        if (_sepetGrid.CurrentRow?.Tag is not int counter) { Mesaj.Uyari(this, "Önce bekletilecek satırı seçin.", "CyvoDor"); return; }
        if (counter < 0)
        {
            var taslak = _taslakSatirlar.FirstOrDefault(x => x.Counter == counter);
            if (taslak == null) { return; }
            taslak.Beklet = true;
            // The hold marker is appended to the note only once. A space separates it only when a
            // note already exists, e.g. "acısız" becomes "acısız ***Beklet***", and an empty note
            // becomes "***Beklet***".
            if (!taslak.Not.Contains("***Beklet***", StringComparison.Ordinal))
            {
                taslak.Not = (taslak.Not.Length > 0 ? taslak.Not + " " : "") + "***Beklet***";
            }
            SepetYenile(counter);
            return;
        }
        // Saved rows are held through the service; draft rows only get the in-memory flag and note
        // marker.
        try { AdisyonServis.BekletUygula(counter); }
        catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        SepetYenile(counter);
    }

    /// <summary>
    /// Only the exact setting value "1" enables order printing; any other value disables it.
    /// </summary>
    private static bool SiparisYazdirParametresi => Ayarlar.Al("Siparişler Yazdırılsın") == "1";
    /// <summary>
    /// Defaults to false when the parameter is not set.
    /// </summary>
    private static bool MasaPlaniParametresi => ParamServis.Bool("Masa Planı Görünümü", false);

    private void BekleyenleriGonderTikla()
    {
        if (OfflineEngelli("Bekleyenleri Gönder")) { return; }
        if (_aktifAdisyon == null) { return; }
        int serbest;
        // The count of held rows that were released decides the rest of the flow.
        try { serbest = AdisyonServis.BekleyenleriSerbestBirak(_aktifAdisyon.FisCounter); }
        catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        // With nothing released, nothing is printed or marked.
        if (serbest == 0) { Mesaj.Uyari(this, "Bekletilen ürün yok.", "CyvoDor"); return; }
        bool yazdir = SiparisYazdirParametresi;
        try
        {
            // When printing is enabled the order is printed; otherwise the ticket is only marked
            // as written.
            if (yazdir) { RestoranYazdirmaServis.SiparisYazdir(this, _aktifAdisyon.FisCounter); }
            else { AdisyonServis.AdisyonYazIsaretle(_aktifAdisyon.FisCounter); }
        }
        catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        SepetYenile();
        // For example, 3 released rows with printing on report "3 bekletilen ürün yeniden
        // gönderildi ve yazdırıldı.".
        Mesaj.Bilgi(this, $"{serbest} bekletilen ürün yeniden gönderildi{(yazdir ? " ve yazdırıldı." : ".")}", "CyvoDor");
    }

    /// <summary>Adisyon not editörü. Aktif adisyon varsa anında kaydedilir (AdisyonServis.AdisyonNotGuncelle);
    /// yeni masa taslağındaysa taslakNot'a alınır.</summary>
    private void AdisyonNotTikla()
    {
        if (OfflineEngelli("Adisyon Not")) { return; }
        // A selected table is required. Without a saved ticket the note goes to the draft note and
        // is used later.
        if (_aktifMasa == null) { return; }
        if (_aktifAdisyon == null)
        {
            // The note is limited to 50 characters by the dialog arguments.
            string? taslak = MetinGirDialog.Sor(this, "Adisyon Not", "Bu adisyon için not girin", _taslakNot, 50, false);
            if (taslak == null) { return; }
            _taslakNot = taslak;
            UstBilgiGuncelle();
            return;
        }
        string? yeni = MetinGirDialog.Sor(this, "Adisyon Not", "Bu adisyon için not girin", _aktifAdisyon.Notu, 50, false);
        if (yeni == null) { return; }
        // The in-memory note and the header change only after the save succeeds, so an unsaved
        // note is never shown.
        try { AdisyonServis.AdisyonNotGuncelle(_aktifAdisyon.FisCounter, yeni); }
        catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        _aktifAdisyon.Notu = yeni;
        UstBilgiGuncelle();
    }

    /// <summary>Sepette seçili satırın ilave (ek özellik) ve/veya notunu düzenler. Taslak satırda değerler
    /// o satıra gömülür; gönderilen satırda AdisyonServis üzerinden güncellenir.</summary>
    private void IlaveNotTikla()
    {
        if (OfflineEngelli("İlave/Not")) { return; }
        if (_sepetGrid.CurrentRow?.Tag is not int counter) { Mesaj.Uyari(this, "Önce ilave/not eklemek istediğiniz satırı seçin.", "CyvoDor"); return; }
        if (counter < 0)
        {
            var taslak = _taslakSatirlar.FirstOrDefault(x => x.Counter == counter);
            if (taslak == null) { return; }
            // The dialog receives the current note, the selected extra ids and the product's
            // StokId, and returns the new note and ids.
            var secim = RestoranIlaveDialog.Sor(this, taslak.Not, taslak.TaslakIlaveIds, taslak.StokId);
            if (secim == null) { return; }
            var (notM, idsM) = secim.Value;
            taslak.Not = notM;
            taslak.TaslakIlaveIds = idsM;
            // İlave adı + toplam ek fiyatı taslak satıra da yaz (yoksa ödemede sipariş/fiş "İlaveler" ve EkFiyat gelmezdi)
            try
            {
                // Seçili id'leri garanti bulmak için aktif ek özellik havuzundan eksik olanları tamamla.
                var tumIlaveler = RestoranTanimServis.UrunEkOzellikleri(taslak.StokId);
                // Ids not found among the product's own extras are looked up in the pool of active
                // extras, so every selected id can be named and priced.
                var eksikIdler = idsM.Where(id => tumIlaveler.All(e => e.Id != id)).ToList();
                if (eksikIdler.Count > 0)
                {
                    tumIlaveler.AddRange(RestoranTanimServis.EkOzellikler(KayitDurum.Aktif).Where(e => eksikIdler.Contains(e.Id)));
                }
                // Names of the selected extras are joined with ", ".
                var sec = tumIlaveler.Where(e => idsM.Contains(e.Id)).ToList();
                taslak.Ilaveler = string.Join(", ", sec.Select(e => e.Ozellik));
                // Complimentary extras add no price, e.g. extras priced 5 and 7 with the 7 marked
                // Ikram give EkFiyat 5.
                taslak.EkFiyat = sec.Where(e => !e.Ikram).Sum(e => e.Fiyat);
            }
            catch { taslak.Ilaveler = ""; taslak.EkFiyat = 0m; }
            taslak.Tutar = taslak.Adet * taslak.BirimFiyat + taslak.EkFiyat;
            SepetYenile(counter);
            return;
        }
        if (SatirOdenmisMi(counter, out var odenmisMsg)) { Mesaj.Uyari(this, odenmisMsg, "CyvoDor"); return; }
        List<int> ids;
        try { ids = AdisyonServis.SatirIlaveleriGetir(counter); } catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        // The note and StokId of a saved row come from a fresh fetch of the ticket lines. With no
        // active ticket, an empty note and StokId 0 are passed to the dialog.
        var satir = _aktifAdisyon != null ? AdisyonServis.AdisyonSatirlariGetir(_aktifAdisyon.FisCounter).FirstOrDefault(s => s.Counter == counter) : null;
        var mevcut = satir?.Not ?? "";
        var sonuc = RestoranIlaveDialog.Sor(this, mevcut, ids, satir?.StokId ?? 0);
        if (sonuc == null) { return; }
        // Item1 is the note and Item2 the list of selected extra ids.
        try { AdisyonServis.SatirIlaveNotGuncelle(counter, sonuc.Value.Item1, sonuc.Value.Item2); }
        catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
        SepetYenile(counter);
    }

    private void AdetDegistirTikla(int rowIndex)
    {
        if (_sepetGrid.Rows[rowIndex].Tag is not int counter) { return; } // toplam satırı
        // The quantity is cast to int as the numpad default, so a fractional value like 1.5 is
        // offered as 1.
        var mevcut = Convert.ToDecimal(_sepetGrid.Rows[rowIndex].Cells["adet"].Value, Tr);
        // Offline, only rows added in this session (negative counters) can be changed, and they go
        // through the offline path rather than the draft path.
        if (OfflineSenkronServis.Cevrimdisi)
        {
            if (counter >= 0) { Mesaj.Uyari(this, "Offline modda yalnız bu oturumda eklediğiniz satırların adedi değiştirilebilir.", "CyvoDor"); return; }
            var adetO = AdetNumpadDialog.Sor(this, "Adet", "Yeni adet girin", (int)mevcut);
            if (adetO == null) { return; }
            AdetGuncelleOffline(counter, adetO.Value);
            return;
        }
        if (counter < 0)
        {
            var adetT = AdetNumpadDialog.Sor(this, "Adet", "Yeni adet girin", (int)mevcut);
            if (adetT == null) { return; }
            // Entering zero or less deletes the draft row instead of updating it.
            if (adetT.Value <= 0) { TaslakSatirSil(counter); return; }
            TaslakAdetGuncelle(counter, adetT.Value);
            return;
        }
        if (SatirOdenmisMi(counter, out var odenmisMsg)) { Mesaj.Uyari(this, odenmisMsg, "CyvoDor"); return; }
        var adet = AdetNumpadDialog.Sor(this, "Adet", "Yeni adet girin", (int)mevcut);
        if (adet == null) { return; }
        AdetDegistirUygula(counter, mevcut, adet.Value);
    }

    private void AdetDegistirDelta(int rowIndex, int delta)
    {
        if (_sepetGrid.Rows[rowIndex].Tag is not int counter) { return; } // toplam satırı
        var mevcut = Convert.ToDecimal(_sepetGrid.Rows[rowIndex].Cells["adet"].Value, Tr);
        // For example, a quantity of 2 with delta -1 gives 1, and a quantity of 1 with delta -1
        // gives 0.
        var yeni = mevcut + delta;
        if (OfflineSenkronServis.Cevrimdisi)
        {
            if (counter >= 0) { Mesaj.Uyari(this, "Offline modda yalnız bu oturumda eklediğiniz satırların adedi değiştirilebilir.", "CyvoDor"); return; }
            // Offline, exactly zero deletes the row; other values are passed to the offline
            // quantity update.
            if (yeni == 0)
            {
                SatirSilOffline(counter);
                return;
            }
            AdetGuncelleOffline(counter, yeni);
            return;
        }
        if (counter < 0)
        {
            // A draft row reaching zero or below is deleted.
            if (yeni <= 0) { TaslakSatirSil(counter); return; }
            TaslakAdetGuncelle(counter, yeni);
            return;
        }
        if (SatirOdenmisMi(counter, out var odenmisMsg)) { Mesaj.Uyari(this, odenmisMsg, "CyvoDor"); return; }
        AdetDegistirUygula(counter, mevcut, yeni);
    }

    private void AdetDegistirUygula(int counter, decimal mevcut, decimal yeni)
    {
        // An unchanged quantity makes no service call and no refresh.
        if (yeni == mevcut) { return; }
        // Rows already sent cannot be reduced. An increase adds a new line for the difference,
        // with the same StokId and person number (null when 0), e.g. 2 → 5 adds a line of 3.
        if (SatirGonderilmisMi(counter, out var gonderilmisMsg))
        {
            if (yeni < mevcut) { Mesaj.Uyari(this, gonderilmisMsg, "CyvoDor"); return; }
            // The row's StokId and person number come from _sonSatirlar, the last loaded cart
            // rows.
            var satir = _sonSatirlar.FirstOrDefault(s => s.Counter == counter);
            if (satir == null || _aktifAdisyon == null) { return; }
            try { AdisyonServis.SatirEkle(_aktifAdisyon.FisCounter, satir.StokId, yeni - mevcut, false, false, satir.KisiNo > 0 ? satir.KisiNo : null); }
            catch (Exception x) { Mesaj.Hata(this, x.Message, "CyvoDor"); return; }
            SepetYenile(); // yeni satır → counter tahmin etmeye gerek kalmasın
            return;
        }
        // For unsent rows, zero or less deletes the row and any other value updates its quantity
        // in place.
        if (yeni <= 0)
        {
            AdisyonServis.SatirSil(counter);
            SepetYenile(); // satır kalktı; imleci başa al (index kayıyor)
            return;
        }
        AdisyonServis.SatirAdetGuncelle(counter, yeni);
        SepetYenile(counter);
    }
}
