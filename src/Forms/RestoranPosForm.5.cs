/*
 * Builds the paged product button grid and turns product clicks or barcode scans into order lines
 * for the active table. Product summaries come from the offline snapshot or from
 * RestoranTanimServis and are stored in _urunOzetOnbellek. TaslakSatirEkle reads name and price
 * from that cache, so a product must have been shown in the grid or scanned before it can be
 * added. Online, lines go into the in-memory draft list _taslakSatirlar under negative counters
 * taken from _taslakSira. Offline, lines go into the cached open table and the local queue, and
 * the return, treat and waste actions are refused. Most actions end in SepetYenile.
 */
using System.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class RestoranPosForm : Form
{
    // ---------- ÜRÜN IZGARASI ----------

    private void UrunGridDoldur()
    {
        // The source of kayitlar depends on the connection state and on whether _urunArama holds
        // search text.
        IReadOnlyList<MenuUrunOzet> kayitlar;
        if (OfflineSenkronServis.Cevrimdisi)
        {
            // With a null snapshot both branches give an empty list. A search matches name or code
            // case-insensitively across all products and ignores the active group.
            var tumUrunler = _offlineSnap?.TumUrunler ?? [];
            kayitlar = _urunArama.Length > 0
                ? tumUrunler.Where(u => u.Adi.Contains(_urunArama, StringComparison.OrdinalIgnoreCase)
                                     || u.Kodu.Contains(_urunArama, StringComparison.OrdinalIgnoreCase)).ToList()
                : _offlineSnap?.UrunlerGrupBazli.TryGetValue(_aktifGrupId, out var grupUrunler) == true
                    ? grupUrunler : [];
        }
        else
        {
            try
            {
                // If the service throws, an error is shown and the method returns before the grid
                // is cleared, so the previous buttons stay on screen.
                kayitlar = _urunArama.Length > 0
                    ? RestoranTanimServis.MenuUrunAra(_urunArama)
                    : RestoranTanimServis.MenuUrunleriGrup(_aktifGrupId);
            }
            catch (Exception ex)
            {
                Mesaj.Hata(this, "Ürünler okunamadı:\n" + ex.Message);
                return;
            }
        }

        // Ürün kategorisi filtresi
        if (_kategoriFiltre is not null)
        {
            // The category filter runs after either source, so search results are narrowed by
            // _kategoriFiltre as well.
            kayitlar = kayitlar.Where(u => u.PosTuru == _kategoriFiltre).ToList();
        }

        // Each summary is overwritten by StokId, so the cache always holds the most recently
        // loaded price; it is filled before paging, so products on unseen pages are cached too.
        foreach (var u in kayitlar) _urunOzetOnbellek[u.StokId] = u;

        // FixedSize stops the panel from adding rows beyond _urunRows, which is why only one page
        // of buttons is added below.
        _urunGrid.SuspendLayout();
        UiTema.KontrolleriTemizle(_urunGrid.Controls);
        _urunGrid.ColumnStyles.Clear();
        _urunGrid.RowStyles.Clear();
        _urunGrid.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
        _urunGrid.ColumnCount = _urunCols;
        _urunGrid.RowCount = _urunRows;
        for (int i = 0; i < _urunCols; i++)
            _urunGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / _urunCols));
        for (int i = 0; i < _urunRows; i++)
            _urunGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / _urunRows));

        // Example: 4 columns by 3 rows gives a capacity of 12, and 25 products give ceil(25/12) =
        // 3 pages. Zero products still count as 1 page, and the current page is clamped, so page
        // index 2 drops to 0 when a new search returns 5 products.
        int sayfaKap = _urunCols * _urunRows;
        int sayfaSayisi = Math.Max(1, (int)Math.Ceiling(kayitlar.Count / (double)sayfaKap));
        if (_urunSayfa >= sayfaSayisi) _urunSayfa = sayfaSayisi - 1;
        if (_urunSayfa < 0) _urunSayfa = 0;

        // Only the current page's slice gets buttons; for example, page 1 with capacity 12 shows
        // items 12 through 23.
        var gorunen = kayitlar.Skip(_urunSayfa * sayfaKap).Take(sayfaKap).ToList();
        for (int i = 0; i < gorunen.Count; i++)
        {
            MenuUrunOzet u = gorunen[i];
            Image? resim = ResimServis.Getir(u.StokId);
            var btn = new PosButton
            {
                Text = u.Adi + "\n" + u.Fiyat.ToString("N2", Tr) + " ₺",
                Dock = DockStyle.Fill,
                Margin = new Padding(5),
                Yaricap = MasaBtnYukseklikAdim,
                Resim = resim,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            };
            // Cards with and without an image differ only in their background colours; the price
            // colour is the same in both.
            if (resim is not null)
            {
                // Resimli kart
                btn.Renk = UiTema.MarkaKoyu;
                btn.RenkAlt = UiTema.Marka;
                btn.FiyatRenk = Color.FromArgb(250, 204, 21); // sarı vurgu
            }
            else
            {
                // Resimsiz kart
                btn.Renk = UiTema.Vurgu;
                btn.RenkAlt = UiTema.VurguKoyu;
                btn.FiyatRenk = Color.FromArgb(250, 204, 21);
            }
            // The handler captures u. Price mode wins over image mode, and a plain click adds the
            // product with its cached price.
            btn.Click += (_, _) =>
            {
                if (_urunFiyatModu) UrunFiyatlandir(u);
                else if (_urunResimModu) UrunResimGuncelle(u);
                else UrunEkle(u.StokId);
            };
            // Cells fill row by row: with 4 columns, item 5 goes to column 1, row 1.
            _urunGrid.Controls.Add(btn, i % _urunCols, i / _urunCols);
        }

        _urunGrid.ResumeLayout();
        // The navigation buttons may not exist yet, so they are null-checked; the label, by
        // contrast, is assumed to exist.
        if (_urunGeriBtn is not null) _urunGeriBtn.Enabled = _urunSayfa > 0;
        if (_urunIleriBtn is not null) _urunIleriBtn.Enabled = _urunSayfa < sayfaSayisi - 1;
        _urunSayfaLbl.Text = $"{_urunSayfa + 1}/{sayfaSayisi}   ·   {kayitlar.Count} ürün";
    }

    // ---------- SİPARİŞ PANELİ ----------

    private void SiparisPaneliniAc()
    {
        // Return, treat and waste modes, the quantity buffer and the selected person are reset, so
        // a newly opened table never inherits them from the previous one.
        if (_aktifMasa is null) return;
        _iadeModu = false;
        _ikramModu = false;
        _zayiModu = false;
        _adetTamponu = null;
        _miktarBuf = "";
        _aktifKisiNo = null;
        IadeIkramGoruntuGuncelle();
        MiktarGostergeGuncelle();
        KisiBarVurgula();
        UstBilgiGuncelle();
        SepetYenile();
        _masaPanel.Visible = false;
        _siparisPanel.Visible = true;
    }

    /// <summary>
    /// The header shows the saved bill's opening time, receipt number and guest count, or, for a
    /// table not saved yet, the draft guest count and note.
    /// </summary>
    private void UstBilgiGuncelle()
    {
        if (_aktifMasa is null) return;
        var garson = RestoranOturum.AktifGarson;
        if (_aktifAdisyon is not null)
        {
            var notEki = _aktifAdisyon.Notu.Length > 0 ? "   Not: " + _aktifAdisyon.Notu : "";
            _ustBilgiLbl.Text =
                $"{_aktifAdisyon.AcilisSaati:dd.MM.yyyy HH:mm}   Fiş No: {_aktifAdisyon.FisCounter}   " +
                $"Salon: {_aktifMasa.DepartmanAdi}   Masa: {_aktifMasa.MasaNo}   " +
                $"Kişi: {_aktifAdisyon.Kisi}   Garson: {garson?.Adi ?? "—"}" + notEki;
        }
        else
        {
            // Henüz kaydedilmemiş masa: taslak bilgisi gösterilir
            var notEki = _taslakNot.Length > 0 ? "   Not: " + _taslakNot : "";
            _ustBilgiLbl.Text =
                $"(taslak — henüz kaydedilmedi)   Salon: {_aktifMasa.DepartmanAdi}   Masa: {_aktifMasa.MasaNo}   " +
                $"Kişi: {_taslakKisi}   Garson: {garson?.Adi ?? "—"}" + notEki;
        }
    }

    /// <summary>
    /// A grid click passes no price override, so TaslakSatirEkle uses the cached or portion price.
    /// </summary>
    private void UrunEkle(int stokId) => UrunEkle(stokId, null);

    private void BarkodOkut()
    {
        // The box is cleared before any check, so it is empty for the next scan even when the
        // lookup fails.
        string barkod = _barkodKutusu.Text.Trim();
        _barkodKutusu.Clear();
        if (barkod.Length == 0) return;
        if (_aktifMasa is null) { Mesaj.Uyari(this, "Önce bir masa seçin."); return; }
        if (OfflineSenkronServis.Cevrimdisi)
        {
            Mesaj.Uyari(this, "Offline modda barkod okutulamaz — ürünü menüden seçin.");
            return;
        }

        // Terazi barkodu: ağırlık kodu çözülür — önek ayarlardan gelir ("Terazi Barkod Aktif",
        // "Terazi Barkod Önekleri" virgülle — kullanıcı tanımlayabilir; varsayılan 27/28/29),
        // aksi halde barkod olduğu gibi aranır.
        string arananBarkod = barkod;
        decimal? tartiliMiktar = null;
        // Scale-barcode parsing is on by default. A divisor of zero or less falls back to 1000,
        // and an empty prefix list is passed as null. When Barkod.Coz returns a value, its
        // StokBarkod is looked up and its Miktar becomes the quantity.
        if (ParamServis.Bool("Terazi Barkod Aktif", true))
        {
            var onekler = ParamServis.Metin("Terazi Barkod Önekleri", "27,28,29")
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).ToArray();
            int bolen = (int)ParamServis.Sayi("Terazi Barkod Bölen", 1000);
            var ter = Common.Barkod.Coz(barkod, bolen <= 0 ? 1000 : bolen,
                onekler.Length > 0 ? onekler : null);
            if (ter is not null) { arananBarkod = ter.Value.StokBarkod; tartiliMiktar = ter.Value.Miktar; }
        }

        StokBilgi? s;
        try { s = SatisServis.BarkodAra(arananBarkod); }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Barkod aranamadı:\n" + ex.Message);
            return;
        }
        if (s is null)
        {
            // The warning quotes the barcode as scanned, not the product code taken from a scale
            // barcode.
            Mesaj.Uyari(this, "“" + barkod + "” barkodlu ürün bulunamadı.");
            return;
        }

        // Barkoda özel fiyat varsa onu kullan, yoksa ürünün satış fiyatı.
        // Dövizli ürün: TL dışı ürünün satış fiyatı güncel satış kuruyla TL'ye çevrilir.
        decimal bfiyat;
        // The price is chosen in this order: a positive barcode price that differs from SFiyat1;
        // otherwise SFiyat1 when the currency is TL; otherwise SFiyat1 times the current selling
        // rate, for example 10 × 32.5 = 325.00.
        if (s.BarkodFiyat > 0 && s.BarkodFiyat != s.SFiyat1)
        {
            bfiyat = s.BarkodFiyat;
        }
        else if (DovizIso.TlMi(s.SDoviz1))
        {
            bfiyat = s.SFiyat1;
        }
        else
        {
            string di = DovizIso.Iso(s.SDoviz1);
            decimal kur = 1m;
            // Lookup errors are swallowed and kur stays 1; a stored rate of exactly 1 also leaves
            // kur at 1. Either way the warning below is shown and nothing is added.
            try { if (SatisServis.KurSatis().TryGetValue(di, out var k) && k > 0) kur = k; } catch { }
            if (kur == 1m)
            {
                Mesaj.Uyari(this, $"“{s.Adi}” {di} fiyatlı ve güncel {di} satış kuru yok — Döviz Kuru girin.");
                return;
            }
            bfiyat = Math.Round(s.SFiyat1 * kur, 2);
        }
        // An entry is created only for products missing from the cache; it gives TaslakSatirEkle a
        // name, while the price travels separately as the override.
        if (!_urunOzetOnbellek.ContainsKey(s.StokId))
            _urunOzetOnbellek[s.StokId] = new MenuUrunOzet(s.StokId, "", s.Adi, bfiyat, "", s.Barkod, 0, 0);

        // The weighed quantity goes into the same buffer as a typed quantity, and UrunEkle reads
        // it from there.
        if (tartiliMiktar is not null)
            _adetTamponu = (decimal)tartiliMiktar; // terazi miktarı adet olarak eklenir
        UrunEkle(s.StokId, bfiyat);
    }

    private void UrunEkle(int stokId, decimal? fiyatOverride)
    {
        if (_aktifMasa is null) return;
        // With no buffered quantity, 1 is added. In return mode the sign is forced negative, so 2
        // becomes -2 and -2 stays -2.
        decimal adet = _adetTamponu ?? 1m;
        // İade modunda adet negatif satır olarak eklenir.
        if (_iadeModu) adet = -Math.Abs(adet);

        // Offline mod: DB'ye yazma — önbelleğe düş + yerel kuyruğa yaz.
        if (OfflineSenkronServis.Cevrimdisi)
        {
            // Offline, a table whose bill has not been saved gets nothing added, and no message is
            // shown.
            if (_aktifAdisyon is null) return;
            if (_iadeModu || _ikramModu || _zayiModu)
            {
                // İade/ikram/zayi offline modda desteklenmez
                Mesaj.Uyari(this, "Offline modda İade/İkram/Zayi kullanılamaz — bağlantı geri gelince deneyin.");
                return;
            }
            UrunEkleOffline(stokId, adet);
            return;
        }

        // A null counter means the product was not in the cache. The buffer is then left as it
        // was, so the typed quantity survives a retry.
        int? counter = TaslakSatirEkle(stokId, adet, _aktifKisiNo, _ikramModu, _zayiModu, fiyatOverride);
        if (counter is null) return;
        _adetTamponu = null;
        _miktarBuf = "";
        MiktarGostergeGuncelle();
        SepetYenile(counter);
    }

    /// <summary>Offline modda satır ekleme: satır önbellekteki açık masaya geçici Counter ile
    ///   eklenir ve yerel işlem kuyruğuna yazılır.</summary>
    private void UrunEkleOffline(int stokId, decimal adet)
    {
        // Offline lines use the cached product price as is; the half-portion, double-portion and
        // barcode prices of the online path are not applied here.
        if (_aktifAdisyon is null || _aktifMasa is null || _offlineSnap is null) return;

        // Önbellekteki açık masalardan fiş numarasına göre bul
        var onbellekMasa = _offlineSnap.AcikMasalar.FirstOrDefault(a => a.FisCounter == _aktifAdisyon.FisCounter);
        if (onbellekMasa is null) return;

        // fiyat — önce o anki grupta, yoksa global listede
        var urun = _offlineSnap.UrunlerGrupBazli.TryGetValue(_aktifGrupId, out var ug)
            ? ug.FirstOrDefault(u => u.StokId == stokId) : null;
        urun ??= _offlineSnap.TumUrunler.FirstOrDefault(u => u.StokId == stokId);
        if (urun is null) { Mesaj.Hata(this, "Ürün offline önbellekte bulunamadı."); return; }

        // The counter is taken and then decremented, so each offline line gets its own value,
        // distinct from earlier ones.
        int geciciCounter = _offlineGeciciSira--;
        int firma = Auth.Oturum.Kullanici.FirmaId;

        // 1) Önbelleğe satır ekle (diskte de güncel kalsın — uygulama kapansa korunur)
        onbellekMasa.Satirlar.Add(new AdisyonSatir
        {
            Counter = geciciCounter,
            FisCounter = _aktifAdisyon.FisCounter,
            StokId = stokId,
            UrunAdi = urun.Adi,
            Adet = adet,
            BirimFiyat = urun.Fiyat,
            Tutar = Math.Round(adet * urun.Fiyat, 2),
            KisiNo = _aktifKisiNo ?? 0,
            Gonderildi = false, // henüz mutfağa gitmedi
        });
        // The snapshot is saved right after the line is added, so the line survives an application
        // restart before sync.
        YerelRestoranOnbellek.Kaydet(firma, _offlineSnap);

        // 2) Yerel işlem kuyruğuna yaz
        var islemId = Guid.NewGuid();
        // The temporary counter is mapped to the queue entry id, which lets the line be tied back
        // to its queued operation.
        _offlineKuyrukId[geciciCounter] = islemId;
        // The queued entry keeps KisiNo as null when no person is selected, while the cached line
        // stores 0 in that case.
        YerelAdisyonKuyrugu.Ekle(new YerelAdisyonIslem
        {
            Id = islemId,
            Zaman = DateTime.Now,
            FirmaId = firma,
            FisCounter = _aktifAdisyon.FisCounter,
            MasaId = _aktifMasa.Id,
            GarsonKodu = RestoranOturum.AktifGarson?.Kodu ?? "",
            Tur = "SATIR_EKLE",
            StokId = stokId,
            Adet = adet,
            KisiNo = _aktifKisiNo,
            YerelGeciciId = islemId,
        });

        // sepeti yenile + UI
        _adetTamponu = null;
        _miktarBuf = "";
        MiktarGostergeGuncelle();
        SepetYenile(geciciCounter);
    }

    private int? TaslakSatirEkle(int stokId, decimal adet, int? kisiNo, bool ikram = false, bool zayi = false,
        decimal? fiyatOverride = null)
    {
        if (!_urunOzetOnbellek.TryGetValue(stokId, out var urun))
        {
            Mesaj.Hata(this, "Ürün bilgisi önbellekte bulunamadı — ürün ızgarasını yenileyip tekrar deneyin.");
            return null;
        }
        // Treat and waste lines are priced at zero, and an override such as a barcode price wins
        // over the cached price.
        decimal fiyat = (ikram || zayi) ? 0m : (fiyatOverride ?? urun.Fiyat);
        // 0,5 adet → yarım porsiyon fiyatı, 1,5 adet → duble fiyatı (birim fiyata çevrilir)
        if (!ikram && !zayi && fiyatOverride is null)
        {
            var mutlak = Math.Abs(adet);
            // Portion prices are turned into unit prices: a YarimFiyat of 60 at 0.5 gives 120 per
            // unit, so Tutar = 0.5 × 120 = 60. A DubleFiyat of 180 at 1.5 gives 120, so Tutar =
            // 180. A return of -0.5 matches through the absolute value.
            if (mutlak == 0.5m && urun.YarimFiyat > 0) fiyat = urun.YarimFiyat / 0.5m;
            else if (mutlak == 1.5m && urun.DubleFiyat > 0) fiyat = urun.DubleFiyat / 1.5m;
        }

        // Tam adetli eklemede aynı ürün+fiyat+kişi, aynı işaretli, notsuz ve ilavesiz
        // taslak satır varsa yeni satır açılmaz, adedi artırılır.
        if (adet == Math.Truncate(adet))
        {
            var mevcut = _taslakSatirlar.FirstOrDefault(s =>
                s.StokId == stokId && s.BirimFiyat == fiyat && s.KisiNo == (kisiNo ?? 0)
                && Math.Sign(s.Adet) == Math.Sign(adet)
                && s.Adet == Math.Truncate(s.Adet)
                && s.Not.Length == 0 && s.Ilaveler.Length == 0
                && s.Ikram == ikram && s.Zayi == zayi);
            if (mevcut is not null)
            {
                mevcut.Adet += adet;
                // EkFiyat is added on top of the quantity times unit price, so a merge keeps any
                // extra charge on the line.
                mevcut.Tutar = mevcut.Adet * mevcut.BirimFiyat + mevcut.EkFiyat;
                return mevcut.Counter;
            }
        }

        // SatirIadeTikla and SatirZayiIkramTikla treat a negative counter as a draft line, which
        // is why draft counters are taken from _taslakSira and decremented.
        var satir = new AdisyonSatir
        {
            Counter = _taslakSira--,
            StokId = stokId,
            UrunAdi = urun.Adi,
            Adet = adet,
            BirimFiyat = fiyat,
            Tutar = adet * fiyat,
            Barkod = urun.Barkod,
            KisiNo = kisiNo ?? 0,
            Ikram = ikram,
            Zayi = zayi,
            Gonderildi = false,
        };
        _taslakSatirlar.Add(satir);
        return satir.Counter;
    }

    // Taslak iade: aynı ürün için negatif adetli ayrı satır eklenir.
    private void TaslakIadeEkle(AdisyonSatir kaynak, decimal miktar)
    {
        // The sign of miktar is ignored and zero is skipped. The new line copies the source's
        // price and person but not its treat or waste flags.
        decimal mutlak = Math.Abs(miktar);
        if (mutlak <= 0m) return;
        _taslakSatirlar.Add(new AdisyonSatir
        {
            Counter = _taslakSira--,
            StokId = kaynak.StokId,
            UrunAdi = kaynak.UrunAdi,
            Adet = -mutlak,
            BirimFiyat = kaynak.BirimFiyat,
            Tutar = -mutlak * kaynak.BirimFiyat,
            Barkod = kaynak.Barkod,
            KisiNo = kaynak.KisiNo,
            Gonderildi = false,
        });
    }

    /// <summary>
    /// An unknown counter is ignored. Tutar is recomputed with EkFiyat, the same way a merge in
    /// TaslakSatirEkle computes it.
    /// </summary>
    private void TaslakAdetGuncelle(int counter, decimal yeniAdet)
    {
        var satir = _taslakSatirlar.FirstOrDefault(x => x.Counter == counter);
        if (satir is null) return;
        satir.Adet = yeniAdet;
        satir.Tutar = yeniAdet * satir.BirimFiyat + satir.EkFiyat;
        SepetYenile(counter);
    }

    private void TaslakSatirSil(int counter)
    {
        // Every draft line with this counter is removed, and the basket is refreshed without a
        // line to select.
        _taslakSatirlar.RemoveAll(s => s.Counter == counter);
        SepetYenile();
    }

    /// <summary>Offline modda iade/ikram/zayi gibi işlemler engellenir: uyarı gösterilir ve true döner;
    ///   online iken false döner.</summary>
    private bool OfflineEngelli(string islemAdi)
    {
        // Returns false online with no message; offline it shows the warning and returns true, and
        // callers stop when it does.
        if (!OfflineSenkronServis.Cevrimdisi) return false;
        Mesaj.Uyari(this, $"“{islemAdi}” offline modda kullanılamaz — bağlantı geri gelince deneyin.");
        return true;
    }

    private void SatirIadeTikla(int counter)
    {
        if (OfflineEngelli("İade")) return;
        // Negative counters are draft lines and are handled only in memory. Positive counters are
        // saved lines looked up in _sonSatirlar and passed to AdisyonServis.
        if (counter < 0)
        {
            // Taslak satır: iade = negatif adetle AYRI satır (DB’ye gitmez)
            var kaynak = _taslakSatirlar.FirstOrDefault(x => x.Counter == counter);
            if (kaynak is null) return;
            if (kaynak.Adet <= 0m)
            {
                Mesaj.Uyari(this, "Bu satır zaten bir İade satırı.");
                return;
            }
            // The dialog is prefilled with the line's whole quantity; cancelling returns null and
            // changes nothing.
            decimal? miktar1 = AdetNumpadDialog.SorFiyat(this, "İade", kaynak.UrunAdi + " — iade adedi", kaynak.Adet);
            if (miktar1 is null) return;
            TaslakIadeEkle(kaynak, miktar1.Value);
            SepetYenile();
            return;
        }
        var satir = _sonSatirlar.FirstOrDefault(s => s.Counter == counter);
        if (satir is null) return;
        if (satir.Adet <= 0m)
        {
            Mesaj.Uyari(this, "Bu satır zaten bir İade satırı.");
            return;
        }
        // A saved line that has already been paid is refused with the message that SatirOdenmisMi
        // supplies.
        if (SatirOdenmisMi(counter, out var odenmisMesaj))
        {
            Mesaj.Uyari(this, odenmisMesaj);
            return;
        }
        decimal? miktar = AdetNumpadDialog.SorFiyat(this, "İade", satir.UrunAdi + " — iade adedi", satir.Adet);
        if (miktar is null) return;
        try { AdisyonServis.SatirIadeEkle(counter, miktar.Value); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        SepetYenile();
    }

    private void SatirZayiIkramTikla(int counter, bool zayi)
    {
        string islem = zayi ? "Zayi" : "İkram";
        if (OfflineEngelli(islem)) return;
        if (counter < 0)
        {
            // Taslak satır: DB çağrısı YOK, adede göre böl + satıra Zayi/Ikram bayrağı
            var kaynak = _taslakSatirlar.FirstOrDefault(x => x.Counter == counter);
            if (kaynak is null) return;
            if (kaynak.Adet <= 0m)
            {
                Mesaj.Uyari(this, "İade satırları İkram/Zayi yapılamaz.");
                return;
            }
            decimal? miktar1 = AdetNumpadDialog.SorFiyat(this, islem,
                $"{kaynak.UrunAdi} — {islem.ToLower()} adedi (satırın tamamı: {kaynak.Adet.ToString("0.##", Tr)})", kaynak.Adet);
            if (miktar1 is null) return;
            // The amount is capped at the line's quantity. For example, on a line of 3 at 50,
            // entering 1 leaves 2 at 100 plus EkFiyat and adds a zero-priced line of 1 with the
            // flag. Entering 5 is capped to 3 and turns the whole line zero-priced.
            decimal uygulanacak1 = Math.Min(Math.Abs(miktar1.Value), kaynak.Adet);
            if (uygulanacak1 <= 0m) return;
            if (uygulanacak1 >= kaynak.Adet)
            {
                // A full conversion also zeroes Tutar, so any EkFiyat on the line is no longer
                // charged.
                kaynak.BirimFiyat = 0m;
                kaynak.Tutar = 0m;
                kaynak.Zayi = zayi;
                kaynak.Ikram = !zayi;
            }
            else
            {
                kaynak.Adet -= uygulanacak1;
                kaynak.Tutar = kaynak.Adet * kaynak.BirimFiyat + kaynak.EkFiyat;
                _taslakSatirlar.Add(new AdisyonSatir
                {
                    Counter = _taslakSira--,
                    StokId = kaynak.StokId,
                    UrunAdi = kaynak.UrunAdi,
                    Adet = uygulanacak1,
                    BirimFiyat = 0m,
                    Tutar = 0m,
                    KisiNo = kaynak.KisiNo,
                    Zayi = zayi,
                    Ikram = !zayi,
                    Gonderildi = false,
                });
            }
            SepetYenile();
            return;
        }
        // Saved lines go through the same checks as returns, and the split itself is done by
        // AdisyonServis.SatirIkramZayiUygula.
        var satir = _sonSatirlar.FirstOrDefault(s => s.Counter == counter);
        if (satir is null) return;
        if (satir.Adet <= 0m)
        {
            Mesaj.Uyari(this, "İade satırları İkram/Zayi yapılamaz.");
            return;
        }
        if (SatirOdenmisMi(counter, out var odenmisMesaj))
        {
            Mesaj.Uyari(this, odenmisMesaj);
            return;
        }
        string islem2 = zayi ? "Zayi" : "İkram";
        decimal? miktar = AdetNumpadDialog.SorFiyat(this, islem2,
            $"{satir.UrunAdi} — {islem2.ToLower()} adedi (satırın tamamı: {satir.Adet.ToString("0.##", Tr)})", satir.Adet);
        if (miktar is null) return;
        try { AdisyonServis.SatirIkramZayiUygula(counter, miktar.Value, zayi); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        SepetYenile();
    }

    private void IadeModuDegistir()
    {
        if (OfflineEngelli("İade")) return;
        // Turning return mode on clears treat, waste, price and image modes so that only one
        // action applies to a click. Turning it off leaves the other modes as they are.
        _iadeModu = !_iadeModu;
        if (_iadeModu)
        {
            _ikramModu = false;
            _zayiModu = false;
            _urunFiyatModu = false;
            _urunResimModu = false;
            UrunModuGoruntuGuncelle();
        }
        IadeIkramGoruntuGuncelle();
    }

    private void IkramModuDegistir()
    {
        if (OfflineEngelli("İkram")) return;
        // Treat mode follows the same rules: switching it on clears return, waste, price and image
        // modes, and switching it off changes nothing else.
        _ikramModu = !_ikramModu;
        if (_ikramModu)
        {
            _iadeModu = false;
            _zayiModu = false;
            _urunFiyatModu = false;
            _urunResimModu = false;
            UrunModuGoruntuGuncelle();
        }
        IadeIkramGoruntuGuncelle();
    }
}
