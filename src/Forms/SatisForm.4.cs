/*
 * Turns what is typed or scanned into the barcode box into basket changes, and keeps the sales
 * grid in step with them. The key handlers test the text in a fixed order: QR code, quantity,
 * price, change calculation, scale barcode, then plain barcode. Each path that finds a product
 * ends in UrunEkle or SepeteEkle, and the grid is then rebuilt by SepetYenile. Lookups go to
 * SatisServis while online and refresh YerelStokOnbellek as they go. When offline, or when a live
 * call throws, lookups use that cache and set the shared offline flag, so later scans skip the
 * live call. The same partial class also handles the TUS price-edit mode and moves scale readings
 * onto the UI thread.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using System.Text.RegularExpressions;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Perakende Satış: hızlı barkod akışı, çoklu ödeme, parçalı iade.</summary>
public sealed partial class SatisForm
{
    private void TusFiyatToggle()
    {
        // Permission is checked only when turning the mode on, so turning it off never needs a
        // permission.
        if (!_tusFiyatModu && !Yetkili(y => y.FiyatDegistir))
        { MesajGoster("Fiyat değiştirme yetkiniz yok.", UiTema.Tehlike); return; }
        // The flag flips only after the check, and every visual setting below reads the new value.
        _tusFiyatModu = !_tusFiyatModu;
        _tusFiyatBtn.Renk = _tusFiyatModu ? Color.FromArgb(245, 158, 11) : UiTema.GriButon;
        _tusFiyatBtn.RenkAlt = _tusFiyatModu ? Color.FromArgb(180, 83, 9) : null;
        _tusFiyatBtn.UstMetin = _tusFiyatModu ? Color.White : UiTema.Metin;
        _tusFiyatBtn.Text = _tusFiyatModu ? "● Fiyatlandır" : "Fiyatlandır";
        // When the mode is off an empty message is passed, which clears the earlier hint.
        MesajGoster(_tusFiyatModu ? "FİYATLANDIR AÇIK — fiyatı değişecek TUS ürününe dokunun (sepete eklenmez)." : "",
            _tusFiyatModu ? UiTema.Uyari : UiTema.Metin);
        _barkod.Focus();
    }

    /// <summary>TUS ürününe fiyatlandırma tıklandı — tek onaydan sonra satış (Fiyat1) fiyatı güncellenir.</summary>
    private void TusFiyatlandir(StokBilgi s)
    {
        // pb is only a display symbol: ₺ for TL, otherwise the currency's ISO code.
        string pb = DovizIso.TlMi(s.SDoviz1) ? "₺" : DovizIso.Iso(s.SDoviz1);
        decimal? yeni = AdetNumpadDialog.SorFiyat(this, "Fiyatlandır",
            s.Adi + " — yeni satış fiyatı (" + pb + ")", s.SFiyat1);
        // Null means the dialog was cancelled, and nothing changes.
        if (yeni == null) return;
        // The stored price is updated first. If that fails the method returns before the in-memory
        // StokBilgi or the basket is touched.
        try { StokFiyatServis.Fiyat1Guncelle(s.StokId, yeni.Value); }
        catch (Exception ex) { Mesaj.Goster(this, "Fiyat güncellenemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        // The local card copy is updated so the redrawn TUS grid shows the new price.
        s.SFiyat1 = yeni.Value;
        TusGridDoldur();
        // Sepette bu ürün varsa (özel fiyatlı değilse) satırı da güncelle
        bool degisti = false;
        // Rows marked OzelFiyat keep their fixed price. Other rows of this stock get the new
        // SFiyat1 and rerun KademeUygula so BirimFiyat follows it, and the grid is redrawn only if
        // at least one row changed.
        foreach (var t in _sepet.Where(t => t.StokId == s.StokId && !t.OzelFiyat))
        { t.SFiyat1 = yeni.Value; t.KademeUygula(_fiyatKademe); degisti = true; }
        if (degisti) SepetYenile(false, -1);
        MesajGoster($"✔ {s.Adi} — kart fiyatı {yeni.Value.ToString("N2", Tr)} {pb} güncellendi.", UiTema.Basari);
    }

    // ═══════════════════════ TUS widget (dashboard'dan taşındı) ═══════════════════════

    private void TusMesaj(string metin)
    {
        // The grid's layout is reset to a single cell holding one centred label, and the page
        // label is emptied.
        UiTema.KontrolleriTemizle(_tusGrid.Controls);
        _tusGrid.ColumnStyles.Clear(); _tusGrid.RowStyles.Clear();
        _tusGrid.ColumnCount = 1; _tusGrid.RowCount = 1;
        _tusGrid.Controls.Add(new Label { Text = metin, ForeColor = UiTema.MetinSoluk, Font = UiTema.FontAl(10), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter }, 0, 0);
        _tusSayfaLbl.Text = "";
    }

    // ═══════════════════════ Barkod + sepet ═══════════════════════

    /// <summary>Barkod kutusuna sayı yazılıp * basılınca hedef satırın birim fiyatı, + basılınca
    /// (Barkod Artı İle Miktar açıksa) miktarı değişir.</summary>
    private void BarkodKeyPress(object? s, KeyPressEventArgs e)
    {
        // Only '*' and '+' are acted on; any other key is typed into the box as usual.
        if (e.KeyChar != '*' && e.KeyChar != '+') return;
        // '+' is a command only when this parameter is on; otherwise it is typed like any other
        // character.
        if (e.KeyChar == '+' && !ParamServis.Bool("Barkod Artı İle Miktar", false)) return;
        string val = _barkod.Text.Trim();
        if (!ReSayi.IsMatch(val)) return;                              // barkoda yazı araya karışmışsa normal işle
        // Marking the key handled keeps the '*' or '+' out of the box, and the typed number is
        // cleared with it.
        e.Handled = true;
        _barkod.Clear();
        // This check comes after the clear, so the number is dropped even when the basket is
        // empty.
        if (_sepet.Count == 0) { MesajGoster("Sepet boş — önce ürün okutun.", UiTema.Uyari); return; }
        // '*' sets the target row's unit price and '+' sets its quantity, both through the same
        // Say conversion.
        if (e.KeyChar == '*') HedefFiyat(Say(val));
        else HedefMiktar(Say(val));
    }

    /// <summary>Barkod kutusu Enter: QR kodu / *adet / /fiyat / para üstü / tartı ön eki / barkod.</summary>
    private void BarkodKeyDown(object? s, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        e.Handled = true;
        // SuppressKeyPress also stops the KeyPress event for Enter, so BarkodKeyPress never sees
        // this key.
        e.SuppressKeyPress = true;
        string val = _barkod.Text.Trim();
        if (val.Length == 0)                                    // Barkod Boşken Enter Miktar Artır
        {
            if (ParamServis.Bool("Barkod Boşken Enter Miktar Artır", false))
            { var h = HedefSatir(); if (h != null) MiktarDegistir(_sepet.IndexOf(h), 1); }
            return;
        }

        // The patterns are tried in order and the first match returns, so text that fits two
        // patterns is handled by the earlier one. A QR match that BekleQrDene rejects falls
        // through to the checks below.
        var qrMatch = ReBekleQr.Match(val);                      // 98/99 QR sipariş/iade kodu
        if (qrMatch.Success && BekleQrDene(qrMatch.Groups[1].Value)) { _barkod.Clear(); return; }

        var mM = ReMiktar.Match(val);                           // *adet
        if (mM.Success) { HedefMiktar(Say(mM.Groups[1].Value)); _barkod.Clear(); return; }
        var fM = ReFiyat.Match(val);                            // /fiyat
        if (fM.Success) { HedefFiyat(Say(fM.Groups[1].Value)); _barkod.Clear(); return; }
        var pM = ReParaUstu.Match(val);                         // ödeme//nakit(/toplam)
        if (pM.Success)
        {
            decimal nakit = Say(pM.Groups[1].Value);
            // Group 3 gives the total when it is present and not empty; otherwise the basket's
            // NetToplam is used. For example, cash 200 against a net total of 153.50 shows 46.50.
            // A smaller cash amount is passed on as a negative value.
            decimal top = pM.Groups[3].Success && pM.Groups[3].Value.Length > 0 ? Say(pM.Groups[3].Value) : NetToplam();
            ParaUstuGoster(nakit - top);
            _barkod.Clear();
            return;
        }

        // Tartı ön ekiyle başlayan barkod (EAN-13 27/28/29 …) → çözüp kg'siyle sepete al
        if (ParamServis.Bool("Terazi Barkod Aktif", true))
        {
            // Prefixes come from a comma list, trimmed, with empty entries dropped. If none
            // remain, null is passed to Barkod.Coz instead of an empty array.
            var oneks = ParamServis.Metin("Terazi Barkod Önekleri", "27,28,29").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).ToArray();
            // A divisor of zero or less is replaced by 1000 before decoding.
            int bolen = (int)ParamServis.Sayi("Terazi Barkod Bölen", 1000);
            var tartili = Barkod.Coz(val, bolen <= 0 ? 1000 : bolen, oneks.Length > 0 ? oneks : null);
            if (tartili != null)
            {
                var st = SatisServis.BarkodAra(tartili.Value.StokBarkod);
                // The decoded weight goes straight to SepeteEkle and skips UrunEkle's scale popup.
                if (st != null) SepeteEkle(st, tartili.Value.Miktar, false);
                else MesajGoster("Tartılı ürün bulunamadı (kod: " + tartili.Value.StokBarkod + ")", UiTema.Tehlike);
                _barkod.Clear();
                return;
            }
        }

        // Normal barkod → çevrimdışıysa yerel önbellek; değilse canlı sorgu, hata olursa önbellek.
        int firmaId = Oturum.Kullanici!.FirmaId;
        // Offline, no live call is tried: only the cache is used, and a sync is triggered.
        if (OfflineSenkronServis.Cevrimdisi)
        { BarkodYereldenDene(val, firmaId); TetikleSenkron(); return; }
        try
        {
            var stok = SatisServis.BarkodAra(val);                  // canlı sonuç + cache'i tazele
            // A successful live call clears the offline state.
            OfflineSenkronServis.CevrimiciIsaretle();
            if (stok != null)
            {
                // Each product found is written to the cache, so the same barcode can still be
                // found later while offline.
                YerelStokOnbellek.Ekle(firmaId, stok);
                _barkod.Clear();
                UrunEkle(stok, kaynakArama: false);                  // Tartı Zorunlu + terazide → popup açar
            }
            else if (ParamServis.Bool("Barkod Yoksa Yeni Stok Sor", false) && BarkodGorunumu(val))
                YeniStokTeklif(val);
            else
                AramaAc(val);                                        // tam eşleşme yok → arama
            // This runs after any of the three branches, so queued sales are sent as soon as a
            // live call succeeds.
            if (YerelSatisKuyrugu.Sayi(firmaId) > 0) TetikleSenkron(); // kopuktan döndük: bekleyen satışlar da gönderilsin
        }
        catch (Exception ex)
        {
            // Any exception inside the try block, not only one from the lookup, marks the app
            // offline and tries the cache.
            OfflineSenkronServis.CevrimdisiIsaretle();
            var yerel = YerelStokOnbellek.BarkodBul(firmaId, val);  // internet kesildi: önbellekten satışa devam
            if (yerel != null) { _barkod.Clear(); UrunEkle(yerel, kaynakArama: false); MesajGoster("Bağlantı yok — yerel kopya kullanıldı.", UiTema.Uyari); }
            else MesajGoster("Sorgu hatası: " + ex.Message, UiTema.Tehlike);
        }
    }

    /// <summary>Bağlantı yok: barkodu önbellekten bul; yoksa bağlantı gelince tekrar denenmesini söyle.</summary>
    private void BarkodYereldenDene(string val, int firmaId)
    {
        var yerel = YerelStokOnbellek.BarkodBul(firmaId, val);
        // On a miss the box is not cleared, so the text stays there to be entered again.
        if (yerel != null) { _barkod.Clear(); UrunEkle(yerel, kaynakArama: false); MesajGoster("Çevrimdışı — yerel kopya kullanıldı.", UiTema.Uyari); return; }
        MesajGoster("“" + val + "” çevrimdışı önbellekte yok — bağlantı gelince tekrar deneyin.", UiTema.Tehlike);
    }

    /// <summary>
    /// For example, "123456" is true, while "12345" (too short) and "12A456" (contains a letter)
    /// are false.
    /// </summary>
    private static bool BarkodGorunumu(string s) => s.Length >= 6 && s.All(char.IsDigit);

    /// <summary>Okutulan barkod sistemde yok → kullanıcı onayıyla yeni stok kartı; eklenince sepete alınır.</summary>
    private void YeniStokTeklif(string barkod)
    {
        // Any answer other than Yes clears the box and returns focus without opening the form.
        if (Mesaj.Goster(this, "“" + barkod + "” sistemde kayıtlı değil.\n\nYeni stok kartı açılsın mı?",
                "Yeni Stok", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        { _barkod.Clear(); _barkod.Focus(); return; }
        using var frm = new YeniStokForm(barkod);
        // The product is looked up again by EklenenBarkod so that a full StokBilgi with prices
        // reaches the basket.
        if (frm.ShowDialog(this) == DialogResult.OK && frm.EklenenStokId > 0)
        {
            try
            {
                var st = SatisServis.BarkodAra(frm.EklenenBarkod);
                // The new product is added with quantity 1 straight through SepeteEkle, without
                // UrunEkle's scale handling.
                if (st != null) { SepeteEkle(st, 1, false); MesajGoster("Yeni stok eklendi ve sepete alındı.", UiTema.Basari); }
                else MesajGoster("Stok eklendi; sepete yüklenemedi, barkodu tekrar okutun.", UiTema.Uyari);
            }
            catch (Exception ex) { MesajGoster("Ekleme sonrası hata: " + ex.Message, UiTema.Tehlike); }
        }
        // The box is cleared and focused whatever the dialog result was.
        _barkod.Clear();
        _barkod.Focus();
    }

    /// <summary>Barkod bulunamadı → arama paneli: bulunanlar tablo olarak çıkar; ↑/↓ + Enter/tık ile seçilip sepete eklenir.</summary>
    private void AramaAc(string terim)
    {
        int firmaId = Oturum.Kullanici!.FirmaId;
        List<StokBilgi> res;
        // yerel is true only when the results came from the cache, and it decides whether the "no
        // connection" warning is shown.
        bool yerel = false;
        if (OfflineSenkronServis.Cevrimdisi)                                 // çevrimdışı: doğrudan yerel önbellek
        {
            res = YerelStokOnbellek.Ara(firmaId, terim);
            yerel = res.Count > 0;
            // Offline with no cached match: show the message, trigger a sync and return without
            // opening the panel.
            if (!yerel)
            {
                MesajGoster("“" + terim + "” çevrimdışı önbellekte yok — bağlantı gelince tekrar deneyin.", UiTema.Tehlike);
                _barkod.Clear(); _barkod.Focus(); TetikleSenkron();
                return;
            }
        }
        else
        {
            try
            {
                res = SatisServis.StokAra(terim);                           // canlı sonuç + cache'i tazele
                OfflineSenkronServis.CevrimiciIsaretle();
                // Every live result is cached, so the same search still works offline.
                foreach (var st in res) YerelStokOnbellek.Ekle(firmaId, st);
                if (YerelSatisKuyrugu.Sayi(firmaId) > 0) TetikleSenkron();   // bekleyen satışları gönder
            }
            catch (Exception ex)
            {
                // After a failure the offline flag is set, so the next scans and searches go to
                // the cache first.
                OfflineSenkronServis.CevrimdisiIsaretle();                  // İNTERNET KESİLDİ → arama artık yerelden
                res = YerelStokOnbellek.Ara(firmaId, terim);
                // If the cache has nothing either, the live call's error text is shown.
                if (res.Count == 0) { MesajGoster("Arama hatası: " + ex.Message, UiTema.Tehlike); _barkod.Clear(); _barkod.Focus(); return; }
                yerel = true;
            }
        }
        try
        {
            // Only an online search that finds nothing reaches this branch, because the offline
            // paths return or set results first.
            if (res.Count == 0) { MesajGoster("“" + terim + "” bulunamadı.", UiTema.Tehlike); _barkod.Clear(); _barkod.Focus(); return; }
            if (yerel) MesajGoster("Bağlantı yok — yerel kopya gösterildi.", UiTema.Uyari);
            // The list and the grid rows are filled in the same order; AramaSec relies on a row's
            // index being its list index.
            _aramaSonuc.Clear(); _arama.Rows.Clear();
            foreach (var s in res)
            {
                _aramaSonuc.Add(s);
                // "0.##" drops trailing zeros, so a rate of 20 shows as "%20", and zero shows
                // nothing.
                string kdvTxt = s.SatisKdv > 0 ? "%" + s.SatisKdv.ToString("0.##", Tr) : "";
                _arama.Rows.Add(s.Adi, s.Barkod, s.SFiyat1, kdvTxt);
            }
            // Row 1 of the left layout is given height to show the results; AramaKapat sets it
            // back to 0.
            _solTablo.RowStyles[1].Height = (float)K(220, 150);
            _arama.Visible = true;
            // The first row is made both selected and current, so arrow keys and Enter work at
            // once.
            if (_arama.Rows.Count > 0) { _arama.ClearSelection(); _arama.Rows[0].Selected = true; _arama.CurrentCell = _arama.Rows[0].Cells[0]; }
            _arama.Focus();
        }
        catch (Exception ex) { MesajGoster("Arama hatası: " + ex.Message, UiTema.Tehlike); }
    }


    private void AramaSec()
    {
        // With no current row, i is -1 and nothing happens; the upper bound covers a list shorter
        // than the grid.
        int i = _arama.CurrentRow?.Index ?? -1;
        if (i < 0 || i >= _aramaSonuc.Count) return;
        // The product is taken before AramaKapat, because that call clears _aramaSonuc.
        var stok = _aramaSonuc[i];
        AramaKapat();
        UrunEkle(stok, kaynakArama: true);
    }

    private void AramaKapat()
    {
        _arama.Visible = false;
        _arama.Rows.Clear();
        _aramaSonuc.Clear();
        _solTablo.RowStyles[1].Height = 0;
        _barkod.Clear();
        _barkod.Focus();
    }

    /// <summary>Terazi kararlı okuması — ağ thread'inden gelebilir; her zaman UI thread'e marshal et.</summary>
    private void OnTeraziAnaform(TeraziServis.Tarti t)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // The newest reading is stored before the flag is checked, so a queued UI call always
            // shows the latest value.
            _teraziSonOkuma = t;
            // At most one BeginInvoke is pending at a time. The callback resets the flag before it
            // reads the value, so a reading that arrives after that schedules a new call.
            if (Interlocked.Exchange(ref _teraziUiBekliyor, 1) == 1) return;   // zaten bekleyen UI işi var — sonuncusu kazansın
            try { BeginInvoke(new Action(() => { Interlocked.Exchange(ref _teraziUiBekliyor, 0); OnTeraziAnaform(_teraziSonOkuma.GetValueOrDefault()); })); }
            catch { Interlocked.Exchange(ref _teraziUiBekliyor, 0); }
            return;
        }
        _teraziLbl.Text = t.Kg.ToString("0.000", Tr) + " kg";
        // The background colour alternates on each reading, so two readings with the same weight
        // still show a visible change.
        _teraziRenkToggle = !_teraziRenkToggle;                // kararlı ölçüm → görünür "ani" puls
        _teraziLbl.BackColor = _teraziRenkToggle ? UiTema.Vurgu : UiTema.Basari;
        if (!_teraziLbl.Visible) _teraziLbl.Visible = true;
        _musteri?.TeraziGoster(t.Kg);
    }

    /// <summary>Ürünü sepete ekle. Terazili ürünte ve teraziden ölçüm varsa popup açılır (Terazi Onay Ekranı=1).
    /// Param kapalıysa son kararlı kg doğrudan eklenir.</summary>
    private void UrunEkle(StokBilgi stok, bool kaynakArama)
    {
        if (stok.ETerazi && _terazi.Acik)
        {
            // Only the exact value "0" turns the popup off; any other value shows it.
            if (Ayarlar.Al("TeraziOnay") == "0")
            {
                // Popup kapalı — son kararlı kg'i otomatik ekle
                decimal kgSonE = _terazi.Son.Kg;
                // A last reading of zero or less falls back to entering the weight by hand.
                if (kgSonE <= 0) { ElleKgSor(stok, kaynakArama); return; }
                SepeteEkle(stok, kgSonE, kaynakArama);
                return;
            }
            // Popup'ta gösterilecek satış anındaki birim fiyat.
            decimal birimFiyatPopup = BirimFiyatHesapla(stok);
            using var frm = new TeraziPopupForm(_terazi, stok.Adi, birimFiyatPopup);
            if (frm.ShowDialog(this) != DialogResult.OK) { _barkod.Focus(); return; }
            if (frm.SecilenKg <= 0) { ElleKgSor(stok, kaynakArama); return; }
            // The price counts as an override only when the user changed it. An unchanged price
            // passes null, so the row is not made special-priced and can merge with same-price
            // rows.
            decimal? fiyatOverride = frm.SecilenFiyat != birimFiyatPopup ? frm.SecilenFiyat : null;
            SepeteEkle(stok, frm.SecilenKg, kaynakArama, fiyatOverride);
            return;
        }
        // A scale product while the scale is enabled but not open asks for the weight by hand.
        // Other products get quantity 1.
        if (stok.ETerazi && TeraziServis.Etkin)                // Tartı Zorunlu + terazi açık değil → elle KG
        { ElleKgSor(stok, kaynakArama); return; }
        SepeteEkle(stok, 1, kaynakArama);
    }

    /// <summary>Elle KG sorar; geçerliyse sepete ekler.</summary>
    private void ElleKgSor(StokBilgi stok, bool kaynakArama)
    {
        var r = Mesaj.Goster(this,
            "“" + stok.Adi + "” için teraziden ağırlık alınamadı.\n\nKG elle girmek ister misiniz?",
            "Terazi", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes leaves the basket unchanged.
        if (r != DialogResult.Yes) { MesajGoster("Ürün eklenmedi.", UiTema.Uyari); _barkod.Focus(); return; }
        decimal? kg = AdetNumpadDialog.SorKg(this, "KG Girişi", stok.Adi + " — ağırlık (kg)", 1);
        // A cancelled dialog or a weight of zero or less ends in the "not added" message below.
        if (kg != null && kg.Value > 0) { SepeteEkle(stok, kg.Value, kaynakArama); return; }
        MesajGoster("Ürün eklenmedi.", UiTema.Uyari);
        _barkod.Focus();
    }

    /// <summary>Ham döviz kodunu ISO koda ve kayıtlı satış kuruna çevirir; TL ya da kur yoksa kur 1.</summary>
    private (string, decimal) KurCoz(string hamDoviz)
    {
        string d = DovizIso.TlMi(hamDoviz) ? "TL" : DovizIso.Iso(hamDoviz);
        // An empty ISO result is treated as TL.
        if (string.IsNullOrEmpty(d)) d = "TL";
        // A code with a stored rate q > 0 gets (code, q). TL, a code with no stored rate, or a
        // rate of 0 all get a rate of 1.
        decimal k = d != "TL" && _kurlarSatis.TryGetValue(d, out var q) && q > 0 ? q : 1m;
        return (d, k);
    }

    /// <summary>Dövizli ürünte satış anındaki birim fiyatı (kademe dahil) hesaplar — popup ve düz akış aynı kullanır.</summary>
    private decimal BirimFiyatHesapla(StokBilgi stok)
    {
        // Satış anındaki birim fiyat (kademe dahil) — kayıtlı kurlarla.
        var (d1, k1) = KurCoz(stok.SDoviz1);
        var (d2, k2) = KurCoz(stok.SDoviz2);
        var (d3, k3) = KurCoz(stok.SDoviz3);
        // This temporary row is never added to the basket. It runs KademeUygula on the same inputs
        // a new row gets, so the popup and the merge check see the price a new row would show.
        var prev = new SepetSatir { SFiyat1 = stok.SFiyat1, SFiyat2 = stok.SFiyat2, SFiyat3 = stok.SFiyat3, Sdoviz1 = d1, Kur = k1, Sdoviz2 = d2, Kur2 = k2, Sdoviz3 = d3, Kur3 = k3 };
        prev.KademeUygula(_fiyatKademe);
        return prev.BirimFiyat;
    }

    private void SepeteEkle(StokBilgi stok, decimal miktar, bool kaynakArama, decimal? ozelFiyatOverride = null)
    {
        var (d1, k1) = KurCoz(stok.SDoviz1);
        var (d2, k2) = KurCoz(stok.SDoviz2);
        var (d3, k3) = KurCoz(stok.SDoviz3);
        // Return mode forces a negative quantity whatever sign comes in: 2 becomes -2, and -2
        // stays -2.
        decimal h = _iadeModu ? -Math.Abs(miktar) : miktar;
        // Aynı ürün arka arkaya okutulunca yeni satıra düşmesin — aynı birim fiyatlı, indirimsiz satırın miktarına ekle.
        // Özel fiyatlı okutmada (barkod fiyatı kart fiyatından farklı ya da popup'ta değiştirilmiş) beklenen fiyat o özel fiyattır.
        bool ozelFiyatli = ozelFiyatOverride != null || (stok.BarkodFiyat > 0 && stok.BarkodFiyat != stok.SFiyat1);
        decimal beklenenFiyat = ozelFiyatli ? (ozelFiyatOverride ?? stok.BarkodFiyat) : BirimFiyatHesapla(stok);
        // Rows merge only when this parameter is off. The match needs the same stock, the same
        // barcode ignoring case, the same unit price and no discount.
        var mevcut = !ParamServis.Bool("Okutulan Her Ürün Ayrı Satır", false)
            ? _sepet.FirstOrDefault(x => x.StokId == stok.StokId
                && string.Equals(x.Barkod, stok.Barkod, StringComparison.OrdinalIgnoreCase)
                && x.BirimFiyat == beklenenFiyat && x.IndirimOrani == 0)
            : null;
        int idx = -1;
        // A merged row gets h added, so a return scan of a product already in the basket lowers
        // that row's quantity. A new row leaves idx at -1 and the selection moves to the last row.
        if (mevcut != null) { mevcut.Miktar += h; idx = _sepet.IndexOf(mevcut); }
        else
        {
            var s = new SepetSatir
            {
                StokId = stok.StokId, Adi = stok.Adi, Barkod = stok.Barkod,
                Birim = string.IsNullOrEmpty(stok.Birim) ? "AD" : stok.Birim,
                Miktar = h, IndirimOrani = 0,
                // KDV: kartın satış KDV'si (barkodla okutulan ya da aramadan seçilen).
                Kdv = stok.SatisKdv,
                // ÖZEL FİYAT: fiyat TL'ye sabitlenir; 2./3. fiyatlar sıfırlanır (kur=1), böylece
                // yeniden hesaplamada birim fiyat yalnız özel fiyat olur.
                Sdoviz1 = ozelFiyatli ? "TL" : d1, Kur = ozelFiyatli ? 1m : k1,
                Sdoviz2 = ozelFiyatli ? "TL" : d2, Kur2 = ozelFiyatli ? 1m : k2,
                Sdoviz3 = ozelFiyatli ? "TL" : d3, Kur3 = ozelFiyatli ? 1m : k3,
                SFiyat1 = ozelFiyatli ? (ozelFiyatOverride ?? stok.BarkodFiyat) : stok.SFiyat1,
                SFiyat2 = ozelFiyatli ? 0m : stok.SFiyat2, SFiyat3 = ozelFiyatli ? 0m : stok.SFiyat3,
                RenkId = stok.RenkId, BedenId = stok.BedenId,
                Katsayi = stok.Katsayi > 0 ? stok.Katsayi : 1m,
                OzelFiyat = ozelFiyatli
            };
            // The price tier is applied only after all prices and rates are set.
            s.KademeUygula(_fiyatKademe);
            _sepet.Add(s);
        }
        // Return mode lasts for one addition only and is switched off after every add.
        _iadeModu = false;
        IadeButonGuncelle();
        _mesaj.Text = "";
        SepetYenile(sonSatir: true, hedefIndex: idx);  // birleşen satıra, yoksa eklenen son satıra konumlan
        _barkod.Focus();
    }

    private void GridCellClick(object? s, DataGridViewCellEventArgs e)
    {
        // A click outside the basket rows only returns focus. Only the eksi and arti columns
        // change the quantity.
        if (e.RowIndex < 0 || e.RowIndex >= _sepet.Count) { _barkod.Focus(); return; }
        string col = _grid.Columns[e.ColumnIndex].Name;
        if (col == "eksi") MiktarDegistir(e.RowIndex, -1);
        else if (col == "arti") MiktarDegistir(e.RowIndex, +1);
        _barkod.Focus();
    }

    private void GridCellDoubleClick(object? s, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _sepet.Count) return;
        string col = _grid.Columns[e.ColumnIndex].Name;
        var row = _sepet[e.RowIndex];

        if (col == "miktar")
        {
            // The dialog shows the absolute quantity and the row keeps its sign: a row at -3 given
            // 5 becomes -5.
            decimal? yeni = AdetNumpadDialog.SorKg(this, "Miktar Girişi", row.Adi + " — yeni miktar", Math.Abs(row.Miktar));
            // Cancel or a value of zero or less leaves the row unchanged.
            if (yeni != null && yeni.Value > 0)
            {
                row.Miktar = row.Miktar < 0 ? -yeni.Value : yeni.Value;
                SepetYenile();
            }
            _barkod.Focus();
        }
        else if (col == "fiyat")
        {
            if (!Yetkili(y => y.FiyatDegistir))
            { MesajGoster("Fiyat değiştirme yetkiniz yok.", UiTema.Tehlike); return; }
            // Dövizli üründe fiyat döviz cinsinden sorulur; değilse TL birim fiyat.
            bool dovizi = row.Dovizli && row.AktifKur > 0;
            string para = dovizi ? row.AktifDoviz : "₺";
            decimal? yeni = AdetNumpadDialog.SorFiyat(this, "Fiyat Girişi",
                row.Adi + " — birim fiyat (" + para + "; yalnız bu satış)", dovizi ? row.AktifHam : row.BirimFiyat);
            if (yeni != null && yeni.Value > 0) SatirFiyatVer(row, yeni.Value);
            _barkod.Focus();
        }
    }

    /// <summary>Sepet ızgarasını baştan doldurur ve seçili satırı konumlar.</summary>
    private void SepetYenile(bool sonSatir = false, int hedefIndex = -1)
    {
        _numpadBuf = "";
        // The current selection is read before the rows are cleared, because clearing loses it.
        int eski = SeciliIndex();
        // The flag is raised while the rows are rebuilt and lowered in finally, so an exception
        // cannot leave it set.
        _gridYenileniyor = true;
        try
        {
            _grid.Rows.Clear();
            for (int i = 0; i < _sepet.Count; i++)
            {
                var r = _sepet[i];
                // For example, a return row of Elma with 10% discount shows "[İADE] Elma   (%10
                // ind.)", followed by the foreign price when the row is in a currency.
                string adCell = (r.Miktar < 0 ? "[İADE] " : "") + r.Adi
                    + (r.IndirimOrani > 0 ? "   (%" + r.IndirimOrani.ToString("0.##", Tr) + " ind.)" : "")
                    + (r.Dovizli ? "   ●  " + r.AktifHam.ToString("N2", Tr) + " " + r.AktifDoviz : "");
                int idx = _grid.Rows.Add(new object[] { adCell, "−", r.Miktar, "+", r.BirimFiyat, r.Net });
                if (r.Miktar < 0)
                {
                    _grid.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(185, 28, 28);
                    _grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(254, 242, 242);
                }
            }
            if (_grid.Rows.Count > 0)
            {   // hedefIndex verildiyse o satıra, yoksa son satıra ya da önceki seçime git
                // With 5 rows, a hedefIndex of 7 selects row 4. With -1 and sonSatir set, row 4 is
                // also chosen. Otherwise the old selection is clamped, so -1 becomes 0.
                int hedef = hedefIndex >= 0 ? Math.Min(hedefIndex, _grid.Rows.Count - 1) : sonSatir ? _grid.Rows.Count - 1 : Math.Clamp(eski, 0, _grid.Rows.Count - 1);
                _grid.ClearSelection();
                _grid.Rows[hedef].Selected = true;
                _grid.CurrentCell = _grid.Rows[hedef].Cells["adi"];
            }
        }
        finally { _gridYenileniyor = false; }
        // Totals and the numpad display are refreshed after the grid is rebuilt.
        ToplamGuncelle();
        NumpadBufGuncelle();
        // The operations button is enabled only while the basket is empty.
        _islemlerBtn.Enabled = _sepet.Count == 0;
    }
}
