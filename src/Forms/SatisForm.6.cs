/*
 * Runs the sales screen's side actions: the look of the print toggle, a numpad buffer that sets
 * the quantity or price of the target cart row, holding the cart and calling held receipts back,
 * loading an earlier receipt for correction, and reprinting recent receipts. The numpad methods
 * share the string _numpadBuf. The apply methods parse it through NumpadDeger, clear it, and then
 * redraw its label through NumpadBufGuncelle. Holding saves the cart through SatisServis.Beklet,
 * then clears it with Sifirla, and prints last from data captured before the clear. Most paths end
 * by putting focus back on the _barkod box.
 */
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class SatisForm : Form
{
    // --- Yazdır butonu ---

    /// <summary>
    /// Yazdır butonunun etiketi ve rengi:
    ///   Aktif  → yeşil ("Yazdır Aktif").
    ///   Pasif  → gri-mavi ("Yazdır Pasif").
    /// </summary>
    private void YazdirGorunum()
    {
        _yazdirBtn.Text = _yazdirAktif ? "Yazdır Aktif" : "Yazdır Pasif";
        _yazdirBtn.Renk = _yazdirAktif ? UiTema.Basari : System.Drawing.Color.FromArgb(71, 85, 105);
        _yazdirBtn.RenkAlt = _yazdirAktif ? UiTema.BasariKoyu : System.Drawing.Color.FromArgb(51, 65, 85);
        _yazdirBtn.UstMetin = _yazdirAktif ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(203, 213, 225);
        // Invalidate asks the control to repaint, so the new text and colours are drawn.
        _yazdirBtn.Invalidate();
    }

    // --- Numpad (Miktar/Fiyat -> sepete uygula) ---
    private void NumpadTikla(string ch)
    {
        // SİL clears the whole buffer, not just the last character. The label then falls back to
        // the selected row's quantity.
        if (ch == "SİL") { _numpadBuf = ""; NumpadBufGuncelle(); return; }
        // A second '.' is ignored, so "1.2." cannot form. NumpadDeger still turns any ',' into '.'
        // before parsing.
        if (ch == "." && _numpadBuf.Contains('.')) return;   // tek ondalık
        _numpadBuf += ch;
        NumpadBufGuncelle();
    }

    /// <summary>
    /// An empty buffer or a lone "." gives null, and so does text that does not parse. Otherwise
    /// the text is parsed with invariant culture after ',' becomes '.', so "2,5" gives 2.5. Callers
    /// treat null as no input and show no message.
    /// </summary>
    private decimal? NumpadDeger() =>
        _numpadBuf.Length > 0 && _numpadBuf != "." &&
        decimal.TryParse(_numpadBuf.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? (decimal?)d : null;

    private void MiktarUygula()
    {
        var deger = NumpadDeger();
        // The buffer is cleared before the value is checked, so a rejected entry does not stay on
        // screen.
        _numpadBuf = "";
        // The pattern is false for null and for zero or negative values. Null passes silently,
        // while a buffer of "0" reaches the "Geçersiz miktar." warning.
        if (deger is > 0m)
        {
            var hedef = HedefSatir();
            if (hedef == null) { MesajGoster("Sepette satır yok.", UiTema.Uyari); }
            else
            {
                // In return mode the stored quantity is always negative, so a typed 3 becomes -3.
                hedef.Miktar = _iadeModu ? -Math.Abs(deger.Value) : deger.Value;
                SepetYenile();
                MesajGoster($"✔ {hedef.Adi} — miktar {deger.Value.ToString("0.###", Tr)}.", UiTema.Basari);
            }
        }
        else if (deger != null) { MesajGoster("Geçersiz miktar.", UiTema.Uyari); }
        // The buffer is now empty, so the label shows the selected row's quantity.
        NumpadBufGuncelle();
        _barkod.Focus();
    }

    private void FiyatUygula()
    {
        var deger = NumpadDeger();
        _numpadBuf = "";
        // Price follows the same rules as quantity: null is ignored, zero or negative is rejected,
        // and only a positive value reaches HedefFiyat.
        if (deger is > 0m) HedefFiyat(deger.Value);
        else if (deger != null) { MesajGoster("Geçersiz fiyat.", UiTema.Uyari); }
        NumpadBufGuncelle();
        _barkod.Focus();
    }

    private void NumpadBufGuncelle()
    {
        // Buffer boşken seçili satırın miktarı gösterilir; seçili satır yoksa "".
        var s = SeciliSatir();
        // A typed buffer takes priority. With no selected row, the label is blank.
        _numpadBufLbl.Text = _numpadBuf.Length > 0 ? _numpadBuf
            : s != null ? s.Miktar.ToString("0.###", Tr) : "";
    }

    /// <summary>
    /// Ayarlar → Satış Parametreleri → "Satış Beklet Çağır". Kapalıyken bekletme ve
    /// çağırma akışları çalışmaz.
    /// </summary>
    private static bool BekletCagirAktif => ParamServis.Bool("Satış Beklet Çağır", true);

    // --- Bekletme ---
    private void Beklet()
    {
        if (!BekletCagirAktif) return;   // Ayarlar → Satış Parametreleri → kapalı
        if (_sepet.Count == 0)
        {
            // Sepet boşken bekletilecek bir şey yok — son bekletilen fiş sepete çağrılır.
            SonBekleyeniGetir();
            return;
        }

        try
        {
            UseWaitCursor = true;
            var brut = _sepet.Sum(x => x.Brut);
            var cikti = BekletCiktiVerisi();     // sepet boşaltılmadan önce alınır
            // Beklet receives the cart and its gross total and returns the new receipt id, which
            // the message and the printout use.
            var id = SatisServis.Beklet(_sepet, brut);
            MesajGoster($"⏸  Fiş #{id} bekletildi.", UiTema.Uyari);
            // The cart is reset only after the hold is saved. Printing comes last and reports its
            // own errors, so a print failure leaves the hold in place.
            Sifirla();
            BekletFisiYazdir(id, cikti);
        }
        catch (Exception ex)
        {
            // If saving throws, Sifirla never runs and the cart stays as it was.
            Mesaj.Goster(this, "Bekletilemedi:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Sepet boşken en son bekletilen fişi sepete çağırır. Fiş atomik olarak
    /// sahiplenilir; başka bir kasa az önce çağırdıysa sepete eklenmez.
    /// </summary>
    private void SonBekleyeniGetir()
    {
        // The recall is refused offline, before any service call.
        if (OfflineSenkronServis.Cevrimdisi)
        {
            MesajGoster("Çevrimdışı — bekletilen fiş çağrılamaz.", UiTema.Uyari);
            return;
        }

        try
        {
            UseWaitCursor = true;
            var id = SatisServis.SonBekleyenId();
            // An id of zero or less means nothing is held.
            if (id <= 0)
            {
                MesajGoster("Sepet boş — bekletilen fişiniz yok.", UiTema.Uyari);
                return;
            }
            var kalemler = SatisServis.BekleGetir(id);
            // The lines are read before the claim. If another till claimed the receipt first, they
            // are dropped unused, so no receipt is loaded twice.
            if (!SatisServis.BekleSahiplen(id))
            {
                MesajGoster($"Fiş #{id} az önce başka bir kasada çağrıldı.", UiTema.Uyari);
                return;
            }
            // The lines are appended to the cart, which is empty here because Beklet only calls
            // this when the cart is empty.
            foreach (var k in kalemler) _sepet.Add(k);
            SepetYenile(true);
            MesajGoster($"▶  Son bekletilen fiş #{id} çağrıldı ({kalemler.Count} satır).", UiTema.Basari);
        }
        catch (Exception ex) { MesajGoster("Bekletilen fiş alınamadı: " + ex.Message, UiTema.Tehlike); }
        finally
        {
            // This also runs on the early returns above, so the cursor and focus are always
            // restored.
            UseWaitCursor = false;
            _barkod.Focus();
        }
    }

    /// <summary>ÇAĞIR — bekletilen fişler listesinden seçilen fiş sepete yüklenir ve bekleme listesinden silinir.
    /// Sepette ürün varsa önce (onayla) bekletilir.</summary>
    private void CagirAc()
    {
        if (!BekletCagirAktif) return;   // Ayarlar → Satış Parametreleri → kapalı

        // A full cart must be held first so that its lines do not mix with the recalled ones.
        // Answering No cancels the whole recall.
        if (_sepet.Count > 0)
        {
            if (Mesaj.Goster(this, "Sepette ürün var.\nBeklemeye alınsın mı?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                MesajGoster("İşlem iptal edildi.", UiTema.Uyari); _barkod.Focus(); return;
            }

            try
            {
                UseWaitCursor = true;
                var brut = _sepet.Sum(x => x.Brut);
                var cikti = BekletCiktiVerisi();    // sepet hâlâ doluyken alınır
                var bid = SatisServis.Beklet(_sepet, brut);
                Sifirla();
                MesajGoster($"⏸  Fiş #{bid} bekletildi.", UiTema.Uyari);
                BekletFisiYazdir(bid, cikti);
            }
            catch (Exception ex)
            {
                Mesaj.Goster(this, "Bekletilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On a hold failure the method stops, so the list is never opened while the cart
                // is still full.
                return;
            }
            finally { UseWaitCursor = false; }
        }

        List<BekleFis> liste;
        try { liste = SatisServis.BeklemeListesi(); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Liste alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (liste.Count == 0) { MesajGoster("Bekletilen fiş yok.", UiTema.Uyari); return; }

        // The dialog gets one summary tuple per held receipt and a callback that loads a receipt's
        // lines for preview. The last argument is null here, while SonFisYaz passes "Düzelt" in
        // that slot.
        using var dlg = new FisSecimDialog("Bekletilen Fişler — Çağır", "Çağır",
            UiTema.Basari, UiTema.BasariKoyu,
            liste.Select(f => (f.DepoFisId, f.Tarih, f.Saat, f.SatirSayisi, f.Tutar)),
            id => SatisServis.BekleGetir(id).Select(s => (s.Adi, s.Miktar)),
            null);
        // Cancel, or no valid selection, leaves the cart untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SeciliId <= 0) return;
        try
        {
            // This path fetches the lines again and then deletes the held receipt with BekleSil,
            // with no BekleSahiplen claim. If BekleSil throws, the lines already added stay in the
            // cart and the error is shown.
            foreach (var k in SatisServis.BekleGetir(dlg.SeciliId)) _sepet.Add(k);
            SatisServis.BekleSil(dlg.SeciliId);
            SepetYenile(true);
            MesajGoster($"▶  Fiş #{dlg.SeciliId} çağrıldı.", UiTema.Basari);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Çağrılamadı:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        _barkod.Focus();
    }

    /// <summary>
    /// Bekletme çıktısı için sepetteki satırları ve net toplamı alır — sepet
    /// boşaltılmadan önce çağrılmalı.
    /// </summary>
    private (List<(string Adi, decimal Miktar, decimal BirimFiyat, decimal Tutar)> cikti, decimal cikiTop)
        BekletCiktiVerisi()
    {
        // Each tuple carries the row's Net as its amount, and the total comes from NetToplam. Both
        // read _sepet, so calling after Sifirla would give empty output.
        var cikti = _sepet.Select(s => (s.Adi, s.Miktar, s.BirimFiyat, s.Net)).ToList();
        return (cikti, NetToplam());
    }

    private void BekletFisiYazdir(int id,
        (List<(string Adi, decimal Miktar, decimal BirimFiyat, decimal Tutar)> cikti, decimal cikiTop) cikiVeri)
    {
        // Ayarlar — BekletFisCikti / BekletQrFis ayrı ayrı okunuyor
        var fisYazdir = Ayarlar.Al("BekletFisCikti") == "1";
        // Only the exact text "1" turns a setting on. Any other value counts as off.
        var qrYazdir = Ayarlar.Al("BekletQrFis") == "1";
        if (!fisYazdir && !qrYazdir) return;       // iki parametre de kapalıyken çıktı yok
        if (id <= 0) return;

        try
        {
            var k = Oturum.Kullanici;
            // Line details are sent only when receipt printing is on, and QR text only when QR
            // printing is on: id 42 gives "B42". The net total is always passed.
            FisCikti(new FisYazdirici(id, DateTime.Now, k.AdSoyad, k.FirmaKodu,
                fisYazdir ? cikiVeri.cikti : null, cikiVeri.cikiTop,
                qrYazdir ? $"B{id}" : null));
        }
        catch (Exception ex)
        {
            // Bekletme zaten başarılı oldu — yalnızca çıktı alınamadı
            Mesaj.Goster(this, $"Fiş #{id} bekletildi ama çıktısı alınamadı:\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Barkod kutusuna yazılan sayı bir bekleme fişinin numarasıysa o fiş sepete
    /// eklenir. true → karşılandı (barkod denemesi atlanır).
    /// </summary>
    private bool BekleQrDene(string sayi)
    {
        // NumberStyles.None rejects signs, spaces and separators. So "42" gives 42, while "-42" or
        // " 42" return false and the barcode lookup goes ahead.
        if (!int.TryParse(sayi, NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
            return false;
        // When offline the method returns false, so the text is still tried as a barcode.
        if (OfflineSenkronServis.Cevrimdisi) return false;
        try { if (!SatisServis.BeklemeFisiMi(id)) return false; }
        catch { return false; }      // sunucu yoksa/hata verirse barkod akışı bozulmasın
        try
        {
            var kalemler = SatisServis.BekleGetir(id);
            // atomik sahiplenme — başka kasa aynı fişi eşzamanlı çağırdıysa tekrar verme
            if (!SatisServis.BekleSahiplen(id))
            {
                MesajGoster($"Fiş #{id} az önce başka bir kasada çağrıldı.", UiTema.Uyari);
                // It returns true even when the claim is lost, so the number is not then searched
                // as a barcode.
                return true;
            }
            foreach (var k in kalemler) _sepet.Add(k);
            SepetYenile(true);
            MesajGoster($"▶  Bekletilen fiş #{id} sepete eklendi ({kalemler.Count} satır).", UiTema.Basari);
        }
        catch (Exception ex)
        {
            MesajGoster("Bekletilen fiş alınamadı: " + ex.Message, UiTema.Tehlike);
        }
        // It also returns true after a shown load error, for the same reason.
        return true;
    }

    // --- Fiş düzenleme: eski fişin satırları sepete yüklenir, kaydedilince eski fiş iptal edilir ---

    /// <summary>
    /// Düzeltilecek fişin satırlarını sepete yükler ve başlığa düzeltme rozetini yazar.
    /// </summary>
    private void DuzeltmeYukle()
    {
        try
        {
            // The receipt to load comes from _duzeltId. The cart is cleared only after the lines
            // load, so a failed fetch leaves the current cart as it was.
            var kalemler = SatisServis.FisSatirlari(_duzeltId);
            _sepet.Clear();
            foreach (var k in kalemler) _sepet.Add(k);
            _ustBar.Baslik = $"Perakende Satış — DÜZELTME #{_duzeltId}";
            _ustBar.Invalidate();
            MesajGoster($"DÜZELTME: Fiş #{_duzeltId} yüklendi — kaydedince eski fiş iptal edilir.",
                UiTema.Uyari);
        }
        catch (Exception ex)
        {
            // _duzeltId is set to 0 so it no longer names the receipt that failed to load.
            _duzeltId = 0;
            Mesaj.Goster(this, "Düzeltilecek fiş yüklenemedi:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Son fiş düzeltme akışı: yetki kontrolü, onay, sepette ürün varsa önce bekletme,
    /// ardından fiş satırları sepete yüklenir ve düzeltme moduna geçilir.
    /// </summary>
    private void SonFisDuzelt(int depofisid)
    {
        // Either full authority or the sales-correction right is enough.
        if (!Oturum.Yetki.TamYetki && !Oturum.Yetki.SatisDuzelt)
        {
            MesajGoster("Fiş düzeltme yetkiniz yok.", UiTema.Tehlike);
            _barkod.Focus();
            return;
        }
        if (Mesaj.Goster(this, $"#{depofisid} fişi sepete yüklenip düzeltilsin mi?\n(Kaydedince bu fiş iptal edilir.)",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            _barkod.Focus();
            return;
        }
        if (_sepet.Count > 0)
        {
            if (Mesaj.Goster(this, "Sepette ürün var.\nBeklemeye alınsın mı?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                MesajGoster("İşlem iptal edildi.", UiTema.Uyari);
                _barkod.Focus();
                return;
            }
            try
            {
                UseWaitCursor = true;
                var brut = _sepet.Sum(x => x.Brut);
                // The hold here prints nothing, unlike the holds in Beklet and CagirAc.
                var bid = SatisServis.Beklet(_sepet, brut);      // çıktısız bekletme
                Sifirla();
                MesajGoster($"⏸  Fiş #{bid} bekletildi.", UiTema.Uyari);
            }
            catch (Exception ex)
            {
                Mesaj.Goster(this, "Bekletilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            finally { UseWaitCursor = false; }
        }

        try
        {
            var kalemler = SatisServis.FisSatirlari(depofisid);
            foreach (var k in kalemler) _sepet.Add(k);
            // _duzeltId is set only after the lines are fetched, so a failed load keeps the
            // previous value.
            _duzeltId = depofisid;
            SepetYenile(true);
            _ustBar.Baslik = $"Perakende Satış — DÜZELTME #{depofisid}";
            _ustBar.Invalidate();
            MesajGoster($"DÜZELTME: Fiş #{depofisid} yüklendi — kaydedince eski fiş iptal edilir.", UiTema.Uyari);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Düzeltilecek fiş yüklenemedi:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        _barkod.Focus();
    }

    private void F12Ac()
    {
        var ara = _barkod.Text.Trim();
        // The trimmed box text is passed as the search term, or null when it is empty. The box is
        // cleared after the dialog closes.
        using var f = new StokFiyatForm(ara.Length > 0 ? ara : null);
        f.ShowDialog(this);
        _barkod.Clear();
        _barkod.Focus();
    }

    /// <summary>Son fişlerden birini yazdırır.
    /// sonuncuyuDirekt:false → son 15 fiş listelenir; seçilen fiş yazdırılır ya da "Düzelt" ile düzeltmeye açılır.
    /// sonuncuyuDirekt:true → en son fiş doğrudan yazdırılır.</summary>
    private void SonFisYaz(bool sonuncuyuDirekt = false)
    {
        try
        {
            List<SonFis> fisler;
            // Direct mode fetches a single receipt, and list mode fetches 15. The first entry is
            // taken as the newest.
            try { fisler = SatisServis.SonFisler(sonuncuyuDirekt ? 1 : 15); }
            catch (Exception ex)
            {
                Mesaj.Goster(this, "Fiş listesi alınamadı:\n" + ex.Message, "CyvoDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (fisler.Count == 0) { MesajGoster("Yazdırılacak fiş yok.", UiTema.Uyari); return; }
            var fisId = fisler[0].DepoFisId;
            if (!sonuncuyuDirekt)
            {
                using var dlg = new FisSecimDialog("Son Fişler — Yazdır", "Yazdır",
                    Color.FromArgb(139, 92, 246), Color.FromArgb(109, 40, 217),
                    fisler.Select(f => (f.DepoFisId, f.Tarih, f.Saat, f.KalemAdedi, f.Tutar)),
                    id => SatisServis.FisKalemleri(id).Select(x => (x.Adi, x.Miktar)),
                    "Düzelt");
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SeciliId <= 0) return;
                // The second button, "Düzelt", hands the selection to SonFisDuzelt instead of
                // printing. The outer finally still restores focus.
                if (dlg.IkinciSecildi) { SonFisDuzelt(dlg.SeciliId); return; }
                fisId = dlg.SeciliId;
            }
            try
            {
                // The dialog only offers ids from this same list, so First finds the chosen
                // receipt.
                var f = fisler.First(x => x.DepoFisId == fisId);
                var kalemler = SatisServis.FisKalemleri(fisId);
                // Payments are built from the receipt's cash, card and open-account amounts.
                var odeme = SatisServis.FisOdemeleri(fisId, f.Nakit, f.Karti, f.Acik);
                var k = Oturum.Kullanici;
                // Açık hesaba satışta cari adı ve bakiyesi fişe eklenir.
                (string Ad, decimal Bakiye)? cariFis = null;
                // The customer name and balance are fetched only when part of the sale went to an
                // open account and a customer id is set.
                if (f.Acik > 0 && f.CariId > 0)
                {
                    try { cariFis = CariServis.AdVeBakiye(f.CariId); }
                    catch { /* cari bilgisi alınamazsa fiş onsuz yazdırılır */ }
                }

                // The printout uses the receipt's stored total and date and time, the current
                // user, exchange rates, and a VAT breakdown built from each line's amount and
                // rate.
                var fis = new FisYazdirici(fisId, FisYazdirici.TarihBirlestir(f.Tarih, f.Saat),
                    k.AdSoyad, k.FirmaKodu,
                    kalemler.Select(x => (x.Adi, x.Miktar, x.BirimFiyat, x.Tutar)).ToList(),
                    f.Tutar, odeme, FisYazdirici.DovizKurlari(), cariFis,
                    FisYazdirici.KdvDagilimHesapla(kalemler.Select(x => (x.Tutar, x.KdvOran))));
                FisCikti(fis);
            }
            catch (Exception ex)
            {
                Mesaj.Goster(this, "Yazdırılamadı:\n" + ex.Message, "CyvoDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // Sonuçtan bağımsız olarak odak barkod kutusuna döner.
            _barkod.Focus();
        }
    }
}
