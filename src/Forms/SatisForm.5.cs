/*
 * Keeps the sales basket (_sepet) and its on-screen state in step as the cashier works. It handles
 * totals, quantity and price keys, stock card edits, line removal and return mode, and it cycles
 * the price tier. It also posts canteen student sales to the student's account after a limit
 * check, applies a receipt-level discount and opens the operations dialogs. The shared fields are
 * _sepet, _iadeModu, _fiyatKademe, _fisIndAktif/_fisIndTip/_fisIndBuf and _kantinOgrenci. Most
 * methods that change the basket end by calling SepetYenile and putting focus back on the barcode
 * box. Sifirla puts all of this state back to its defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Forms
{
    public sealed partial class SatisForm : Form
    {
        /// <summary>
        /// Gross is the sum of the lines' Brut values, and net comes from FisIndHesapla after any
        /// receipt discount. The flag passed as indO &gt; 0 tells the totals panel whether a
        /// discount rate was applied. The customer display is updated only when one exists.
        /// </summary>
        void ToplamGuncelle()
        {
            decimal brut = _sepet.Sum(x => x.Brut);
            var (netT, indT, indO) = FisIndHesapla();
            _toplam.Guncelle(_sepet.Count, _sepet.Sum(x => x.Miktar), brut,
                             netT, indO > 0, _kurlar);
            FisStripGuncelle(indT, indO);
            _musteri?.SepetGoster(_sepet, brut, netT, _kurlar);
        }

        /// <summary>
        /// Prefers the first selected grid row, then falls back to the current row. It returns -1
        /// when there is neither.
        /// </summary>
        int SeciliIndex() => _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : (_grid.CurrentRow?.Index ?? -1);
        SepetSatir? SeciliSatir()
        {
            int i = SeciliIndex();
            // Any index outside the basket, including -1, gives null, so callers only need a null
            // check.
            return (i >= 0 && i < _sepet.Count) ? _sepet[i] : null;
        }

        /// <summary>Miktar/fiyat tuşlarının hedefi: seçili satır; seçim yoksa okutulan son ürün.</summary>
        SepetSatir? HedefSatir() => SeciliSatir() ?? (_sepet.Count > 0 ? _sepet[^1] : null);

        /// <summary>
        /// In return mode the sign is forced negative whatever the input is, so 3 and -3 both
        /// become -3. Outside return mode the value is stored exactly as given.
        /// </summary>
        void HedefMiktar(decimal m)
        {
            // İade modundaki satır stoğa GERİ GİRER — miktarı daima negatif
            var s = HedefSatir();
            if (s == null) return;
            s.Miktar = _iadeModu ? -Math.Abs(m) : m;
            SepetYenile();
        }

        void HedefFiyat(decimal f)
        {
            // Permission is checked before the target line is looked up. Without a target line the
            // method returns silently.
            if (!Yetkili(y => y.FiyatDegistir)) { MesajGoster("Fiyat değiştirme yetkiniz yok.", UiTema.Tehlike); return; }
            var s = HedefSatir();
            if (s == null) return;
            SatirFiyatVer(s, f);
        }

        /// <summary>Tek satırın fiyatını ver (kart DEĞİŞMEZ).
        /// Dövizli barkodsa fiyat işlem dövizinden verilir.</summary>
        void SatirFiyatVer(SepetSatir s, decimal f)
        {
            // The currency branch applies only when the line has a positive rate. HamFiyatVer
            // takes f in the line's currency, and the message then shows f × rate = BirimFiyat in
            // TL. A line with a zero rate falls through and f is treated as TL.
            if (s.Dovizli && s.AktifKur > 0)
            {
                // Dövizli barkod: fiyat işlem döviziyle verilir; TL taban steril hesaplanır
                s.HamFiyatVer(f);
                SepetYenile();
                MesajGoster($"✔ {s.Adi} — fiyat {f.ToString("N2", Tr)} {s.AktifDoviz} × {s.AktifKur.ToString("0.####", Tr)} = {s.BirimFiyat.ToString("N2", Tr)} ₺ (yalnız bu satış).", UiTema.Basari);
                return;
            }
            // The TL line gets f directly as its unit price for this sale only. The stock card is
            // not written here.
            s.BirimFiyat = f;
            SepetYenile();
            MesajGoster($"✔ {s.Adi} — fiyat {f.ToString("N2", Tr)} ₺ (yalnız bu satış).", UiTema.Basari);
        }

        /// <summary>
        /// Writes the new price to the stock card's tier-1 price as well as to the basket line.
        /// Guards run in order: permission, then a target line, then the barcode-specific price
        /// check, then tier 1.
        /// </summary>
        void FiyatGuncelle()
        {
            if (!Yetkili(y => y.FiyatDegistir))
            { MesajGoster("Fiyat değiştirme yetkiniz yok.", UiTema.Tehlike); return; }
            var s = HedefSatir();
            if (s == null)
            { MesajGoster("Sepette satır yok.", UiTema.Uyari); return; }
            if (s.OzelFiyat)
            { MesajGoster("Barkoda özel fiyatlı satır — fiyat Stok Kartı > Barkodlar'dan değişir.", UiTema.Uyari); return; }
            // Only tier 1 is allowed because the card field that is written is SFiyat1.
            if (_fiyatKademe != 1)
            { MesajGoster($"Fiyat kademesi {_fiyatKademe} — kart fiyatı yalnız kademe 1'de güncellenir.", UiTema.Uyari); return; }
            bool doviz = s.Dovizli;
            string sym = doviz ? s.AktifDoviz : "₺";
            // The dialog is prefilled with SFiyat1 in the line's currency for currency lines, and
            // with the current TL unit price otherwise.
            decimal? f = AdetNumpadDialog.SorFiyat(this, "Fiyat Güncelle",
                doviz ? s.Adi + " — yeni fiyat (" + sym + ")" : s.Adi, doviz ? s.SFiyat1 : s.BirimFiyat);
            if (f == null) { _barkod.Focus(); return; }
            // The basket is changed before the card is saved. For currency lines, KademeUygula(1)
            // recomputes the unit price from the new SFiyat1.
            s.SFiyat1 = f.Value;
            if (doviz) s.KademeUygula(1); else s.BirimFiyat = f.Value;
            SepetYenile();
            // If saving to the card throws, the basket keeps the new price and a warning box
            // reports the mismatch.
            try
            {
                StokFiyatServis.Fiyat1Guncelle(s.StokId, f.Value);
                MesajGoster($"✔ {s.Adi} — kart fiyatı {f.Value.ToString("N2", Tr)} {sym} güncellendi.", UiTema.Basari);
            }
            catch (Exception ex)
            { Mesaj.Goster(this, "Sepet fiyatı değişti ancak stok kartı güncellenemedi:\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            _barkod.Focus();
        }

        void StokGuncelle()
        {
            if (!Yetkili(y => y.FiyatDegistir))
            { MesajGoster("Stok kartı düzenleme yetkiniz yok.", UiTema.Tehlike); return; }
            // The stock id comes from the target line. If there is none, it comes from the barcode
            // typed in the box. If the box is empty the id stays 0 and the check below stops the
            // method.
            int stokId = 0;
            var s = HedefSatir();
            if (s != null) stokId = s.StokId;
            else
            {
                string b = _barkod.Text.Trim();
                if (b.Length > 0)
                {
                    var k = StokFiyatServis.Getir(b);
                    if (k == null) { MesajGoster("Barkod bulunamadı: " + b, UiTema.Uyari); return; }
                    stokId = k.StokId;
                }
            }
            if (stokId <= 0) { MesajGoster("Önce sepetten satır seçin veya barkod okutun.", UiTema.Uyari); return; }
            using (var f = new StokKartForm(stokId, ""))
                f.ShowDialog(this);
            // Fiyat + doviz kolonları + adı değişmiş olabilir — taze kart verisiyle tüm sepet güncel
            try
            {
                // After the editor closes, the card is read again by id. Each currency code is
                // resolved once with KurCoz and reused for every matching line.
                var p = StokFiyatServis.GetirId(stokId);
                if (p != null)
                {
                    var c1 = KurCoz(p.SDoviz1); var c2 = KurCoz(p.SDoviz2); var c3 = KurCoz(p.SDoviz3);
                    foreach (var t in _sepet.Where(t => t.StokId == stokId))
                    {
                        // The name is refreshed on every line of this stock, including lines with
                        // a barcode-specific price. Their prices are left alone.
                        t.Adi = p.Adi;
                        if (!t.OzelFiyat) // barkod özel fiyatına STOK_KARTLARI dokunmaz
                        {
                            t.SFiyat1 = p.SFiyat1; t.SFiyat2 = p.SFiyat2; t.SFiyat3 = p.SFiyat3;
                            // Item1 of each KurCoz result goes to the line's currency field and
                            // Item2 to the matching rate field, for tiers 1 to 3.
                            t.Sdoviz1 = c1.Item1; t.Kur = c1.Item2; t.Sdoviz2 = c2.Item1; t.Kur2 = c2.Item2;
                            t.Sdoviz3 = c3.Item1; t.Kur3 = c3.Item2;
                            t.KademeUygula(_fiyatKademe); // aktif kademeyi yeni kartla yeniden uygula
                        }
                    }
                    SepetYenile();
                }
            }
            catch { }
            // TusGrupSec reloads the key group. The earlier page is reapplied only if its first
            // slot still exists. Example: a 4×5 grid gives pg = 20, so page 2 is restored with 45
            // slots (40 < 45) but not with 40.
            if (_tusGrupId > 0)
            {
                // aynı sayfada kal (kullanıcı sayfayı gezmiş olabilir)
                int mevcutSayfa = _tusSayfa;
                TusGrupSec(_tusGrupId);
                int pg = _tusCols * _tusRows;
                if (mevcutSayfa > 0 && mevcutSayfa * pg < _tusSlotlar.Count)
                { _tusSayfa = mevcutSayfa; TusGridDoldur(); }
            }
            _barkod.Clear(); _barkod.Focus();
        }

        /// <summary>
        /// Delta steps the quantity. Reaching exactly zero removes the line and needs delete
        /// permission. Example: Miktar 1 with delta -1 becomes 0 and the line is removed. From 1
        /// with delta -2 the result is -1, so the line stays and no permission is checked.
        /// </summary>
        void MiktarDegistir(int idx, int delta)
        {
            if (idx < 0 || idx >= _sepet.Count) return;
            var s = _sepet[idx];
            if (s.Miktar + delta == 0 && !Yetkili(y => y.SatirSil))
            { MesajGoster("Satır silme yetkiniz yok.", UiTema.Tehlike); return; }
            s.Miktar += delta;
            if (s.Miktar == 0) _sepet.RemoveAt(idx);
            SepetYenile();
        }

        void SatirSil()
        {
            try
            {
                // Uses only the selected row, without falling back to the last line. The finally
                // block puts focus back even on the early returns.
                var s = SeciliSatir();
                if (s == null) return;
                if (!Yetkili(y => y.SatirSil))
                { MesajGoster("Satır silme yetkiniz yok.", UiTema.Tehlike); return; }
                _sepet.Remove(s);
                SepetYenile();
            }
            finally { _barkod.Focus(); }
        }

        void IslemlerAc()
        {
            // The menu opens only with an empty basket, and the key is silently ignored otherwise.
            // The dialog receives this form's opener methods as callbacks.
            if (_sepet.Count > 0) return;
            if (!Yetkili(y => y.IslemMenu))
            { MesajGoster("İşlemler menüsüne giriş yetkiniz yok.", UiTema.Tehlike); return; }
            using var d = new IslemlerMenuDialog(FisYonetimiAc, DashboardAc, TahsilatOdemeAc, GunSonuAc,
                                                 KasaTeslimAc, StokFiyatAc, HesaplarAc, BarkodYazdirAc, KasiyerGirisAc);
            d.ShowDialog(this);
            _barkod.Focus();
        }

        void FisYonetimiAc()
        {
            using var f = new FisYonetimForm();
            f.ShowDialog(this);
        }

        void HesaplarAc()
        {
            using var f = new CariListForm();
            f.ShowDialog(this);
        }

        void BarkodYazdirAc()
        {
            using var f = new BarkodHazirlaForm(0, "");
            f.ShowDialog(this);
        }

        void KasiyerGirisAc() => KasiyerGirisDialog.Goster(this);

        void DashboardAc()
        {
            using var f = new DashboardForm();
            f.ShowDialog(this);
        }

        void KasaTeslimAc()
        {
            using var f = new KasaTeslimForm();
            f.ShowDialog(this);
        }

        void StokFiyatAc()
        {
            using var f = new StokFiyatlandirmaForm();
            f.ShowDialog(this);
        }

        void GunSonuAc()
        {
            using var f = new GunSonuForm();
            f.ShowDialog(this);
        }

        /// <summary>Param 'Program Tarihini Kullan'=1 iken saklanan program tarihi sistem
        /// tarihinden gerideyse Evet/Hayır sorar — Evet Gün Sonu formunu açar, Hayır devam edilen
        /// program tarihini bildirir.</summary>
        void GunSonuGecikmeKontrol()
        {
            // Runs only when the parameter is on. A missing stored date, or one that is today or
            // later, ends the check.
            if (!ParamServis.Bool("Program Tarihini Kullan", false)) return;
            DateTime? p = GunSonuServis.PtarihOku();
            if (p == null || p.Value.Date >= DateTime.Today) return;
            if (Mesaj.Goster(this,
                    $"Program tarihi ({p.Value:dd.MM.yyyy}) sistem tarihinin ({DateTime.Today:dd.MM.yyyy}) gerisinde " +
                    "— Gün Sonu işlemi yapılmamış görünüyor.\n\nGün Sonu İşlemi yapılsın mı?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { GunSonuAc(); return; }
            // After a No, the stored date is read again for the notice. If that read gives null,
            // the value read earlier is shown.
            DateTime gosterim = GunSonuServis.PtarihOku() ?? p.Value;
            Mesaj.Goster(this, $"Program Tarihi {gosterim:dd.MM.yyyy} olarak devam ediliyor.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void TahsilatOdemeAc()
        {
            try
            {
                // Collections and payments open only with an empty basket. The account is picked
                // first, then the transaction type, and a type above 0 means one was chosen.
                if (_sepet.Count > 0) return;
                using var sec = new CariSecBakiyeliDialog();
                if (sec.ShowDialog(this) == DialogResult.OK && sec.Secili != null)
                {
                    var c = sec.Secili;
                    int hareket = CariIslemSecDialog.Sec(this, c.Kodu + " — " + c.Unvan);
                    if (hareket > 0) { using var f = new CariIslemForm(c, hareket, true); f.ShowDialog(this); }
                }
            }
            finally { _barkod.Focus(); }
        }

        void FisIptal()
        {
            try
            {
                // An empty basket is ignored. Otherwise permission and a Yes confirmation are both
                // needed before Sifirla clears everything.
                if (_sepet.Count == 0) return;
                if (!Yetkili(y => y.SatisIptal))
                { MesajGoster("Fiş iptal yetkiniz yok.", UiTema.Tehlike); return; }
                if (Mesaj.Goster(this, "Fiş iptal edilsin mi? (sepet boşaltılır)",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Sifirla();
            }
            finally { _barkod.Focus(); }
        }

        void Sifirla()
        {
            _sepet.Clear();
            _fisIndAktif = false; _fisIndBuf = ""; // fiş iskontosu satış sonrası düşer
            // Besides the basket and the discount, this resets the price tier to 1 and clears
            // return mode, the numpad buffer, the correction id and the canteen student. The label
            // updates below read these values, so they run after them.
            _fiyatKademe = 1; _iadeModu = false; _numpadBuf = ""; _duzeltId = 0; _kantinOgrenci = null;
            KantinBaslikGuncelle(); F4EtiketGuncelle(); FisStripKapat();
            KademeGuncelle(); IadeButonGuncelle();
            SepetYenile();
            _barkod.Focus();
        }

        void IadeToggle()
        {
            // 1) Sepette satır seçiliyse bu SATIRIN miktarı işaret değiştirir
            var sel = SeciliSatir();
            if (sel != null)
            {
                // Flips only this line's sign, so 2 becomes -2 and then 2 again. The return mode
                // flag is not touched.
                sel.Miktar = -sel.Miktar;
                SepetYenile();
                return;
            }
            // Satır seçili değilse iade MODU açılır/kapanır: bundan sonra okutulan ürünler iade olarak girer
            _iadeModu = !_iadeModu;
            IadeButonGuncelle();
            // Turning the mode off passes an empty text, which clears the message line.
            MesajGoster(_iadeModu ? "İade modu açık — iade edilecek ürünü okutun." : "",
                _iadeModu ? UiTema.Tehlike : UiTema.Metin);
            _barkod.Focus();
        }

        void IadeButonGuncelle()
        {
            // Guards against the button not yet existing. In return mode the barcode box is also
            // tinted red.
            if (_iadeBtn == null) return;
            _iadeBtn.Text = _iadeModu ? "● F9 İADE" : "F9 Ürün İade";
            _iadeBtn.Renk = _iadeModu ? Color.FromArgb(239, 68, 68) : Color.FromArgb(249, 115, 22);
            _iadeBtn.RenkAlt = _iadeModu ? Color.FromArgb(153, 27, 27) : Color.FromArgb(194, 65, 12);
            _barkod.BackColor = _iadeModu ? Color.FromArgb(254, 226, 226) : Color.White;
        }

        void F8Kademe()
        {
            // Cycles the tier 1 → 2 → 3 → 1, since 3 % 3 + 1 = 1.
            _fiyatKademe = _fiyatKademe % 3 + 1;
            // Every basket line recomputes its price for the new tier through KademeUygula.
            foreach (var s in _sepet) s.KademeUygula(_fiyatKademe);
            KademeGuncelle();
            SepetYenile();
            _barkod.Focus();
        }

        void KademeGuncelle()
        {
            // In canteen mode nothing is updated, including the top bar's tier text.
            if (KantinModuAktif) return;
            if (_f8Btn != null)
            {
                _f8Btn.Text = $"F8 Fiyat ({_fiyatKademe})";
                (_f8Btn.Renk, _f8Btn.RenkAlt) = _fiyatKademe switch
                {
                    2 => (Color.FromArgb(6, 182, 212), Color.FromArgb(14, 116, 144)),
                    3 => (Color.FromArgb(99, 102, 241), Color.FromArgb(67, 56, 202)),
                    _ => (Color.FromArgb(100, 116, 139), Color.FromArgb(51, 65, 85)),
                };
            }
            _ustBar.Kademe = $"Fiyat Kademesi: {_fiyatKademe}";
            _ustBar.Invalidate();
        }

        void F8Tetikle()
        {
            // Kantin modunda F8 = öğrenci kartı okut
            if (KantinModuAktif) { KartOkut(); return; }
            F8Kademe();
        }

        void F4Tetikle()
        {
            // Kantin modunda öğrenci seçiliyse F4 = parçalı ödeme değil, Hesaba İşle kısayolu
            if (KantinModuAktif && _kantinOgrenci != null) { HesabaIsle(); return; }
            OdemeAc(1, false);
        }

        void KartOkut()
        {
            using var d = new KantinKartOkutForm();
            if (d.ShowDialog(this) != DialogResult.OK || d.Secili == null) return;
            _kantinOgrenci = d.Secili;
            KantinBaslikGuncelle(); F4EtiketGuncelle();
            MesajGoster("✓ Öğrenci: " + _kantinOgrenci.Unvan + " — sepete ürün ekleyip F4 Hesaba İşle ile tamamlayın.", UiTema.Basari);
        }

        void KantinBaslikGuncelle()
        {
            // The title shows the correction number when _duzeltId is positive, and appends the
            // selected student's name.
            string temel = _duzeltId > 0 ? $"Perakende Satış — DÜZELTME #{_duzeltId}" : "Perakende Satış";
            _ustBar.Baslik = _kantinOgrenci != null ? temel + " — Öğrenci: " + _kantinOgrenci.Unvan : temel;
            _ustBar.Invalidate();
        }

        void F4EtiketGuncelle()
        {
            if (_f4Btn == null) return;
            // Kantin modunda öğrenci seçiliyse F4 = açık hesaba işleme butonu (yeşil)
            if (KantinModuAktif && _kantinOgrenci != null)
            {
                _f4Btn.Text = "F4 Hesaba İşle";
                _f4Btn.Renk = Color.FromArgb(16, 185, 129);
                _f4Btn.RenkAlt = Color.FromArgb(4, 120, 87);
            }
            else
            {
                _f4Btn.Text = "F4 Parçalı";
                _f4Btn.Renk = Color.FromArgb(168, 85, 247);
                _f4Btn.RenkAlt = Color.FromArgb(126, 34, 206);
            }
        }

        /// <summary>Kantinde öğrenci kartı okutulmuşsa sepeti öğrencinin açık hesabına işler;
        /// limitler aşılıyorsa yasaklamaz, kasiyere sorar ve log atar.</summary>
        void HesabaIsle()
        {
            if (_kantinOgrenci == null) return;
            // Needs a student, a non-empty basket and a positive net total after the receipt
            // discount. This rules out return-only or zero baskets.
            if (_sepet.Count == 0) { MesajGoster("Sepet boş.", UiTema.Uyari); return; }
            decimal tutar = NetToplam();
            if (tutar <= 0) { MesajGoster("İade/sıfır tutarlı sepet Hesaba İşle ile kaydedilemez.", UiTema.Uyari); return; }
            bool limitTamam = OgrenciLimitKontrolGecti(_kantinOgrenci, tutar);
            if (!limitTamam) return;
            // The whole net amount goes in as a single payment row of type 3 at rate 1 in TL,
            // linked to the student's account id.
            var odemeler = new List<SatisOdemeRow> { new(3, "Açık Hesap", tutar, 1m, "TL", _kantinOgrenci.HesapId, "Tahsilat") };
            FisiKaydet(tutar, 3, 0, 0, tutar, odemeler, _yazdirAktif, _kantinOgrenci.HesapId, null, null, _kantinOgrenci.Id);
        }

        /// <summary>Öğrenci limit kontrolü: bakiye/günlük/haftalık/aylık limitler aşılırsa kasiyere
        /// sorar; kasiyer onaylarsa satışa devam eder, log'a ONAY notuyla yazılır.
        /// Kart özeti okunamazsa satışa izin verilir. Dönüş: false → satılmaz.</summary>
        bool OgrenciLimitKontrolGecti(RestoranCari ogrenci, decimal tutar)
        {
            (decimal Bakiye, decimal GunlukBorc, decimal HaftalikBorc, decimal AylikBorc) o;
            // If the card summary cannot be read, the sale is allowed without any check.
            try { o = RestoranTanimServis.KantinKartOzeti(ogrenci.Id); }
            catch { return true; }
            var asimlar = new List<string>();
            void Kontrol(string ad, decimal limit, decimal mevcut)
            {
                // A limit of zero or less means no limit for that period.
                if (limit <= 0) return;
                decimal yeni = mevcut + tutar;
                // Example: limit 50, current debt 40 and a sale of 15 give 55, which is over 50,
                // so an overrun is recorded.
                if (yeni > limit) asimlar.Add($"{ad}: {mevcut:N2} + {tutar:N2} = {yeni:N2} ₺ (limit {limit:N2} ₺)");
            }
            // The stored balance is negated before comparing. Example: Bakiye -30 gives 30
            // available, and a sale of 40 leaves -10, which is flagged. Unlike the period limits,
            // this check has no way to be switched off.
            decimal bakiye = -o.Bakiye, kalan = bakiye - tutar;
            if (kalan < 0) asimlar.Add($"Bakiye: {bakiye:N2} − {tutar:N2} = {kalan:N2} ₺ (yetersiz)");
            Kontrol("Günlük", ogrenci.GunlukLimit, o.GunlukBorc);
            Kontrol("Haftalık", ogrenci.HaftalikLimit, o.HaftalikBorc);
            Kontrol("Aylık", ogrenci.AylikLimit, o.AylikBorc);
            // With no overrun the sale proceeds without a prompt or a log entry.
            if (asimlar.Count == 0) return true;
            bool onay = Mesaj.Goster(this,
                $"⚠ {ogrenci.Unvan} — LİMİT AŞILIYOR!\n\n{string.Join("\n", asimlar)}\n\nYine de devam edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            // The overrun is logged on the account whether the cashier approves or cancels, with
            // the decision in the text.
            LogServis.Ekle("CARIKART", ogrenci.Id, $"KANTİN LİMİT AŞIMI — Bu Satış {tutar:N2}, {string.Join(" | ", asimlar)} — {(onay ? "kasiyer ONAYLADI, satışa devam edildi" : "kasiyer İPTAL etti")}");
            return onay;
        }

        // ---- Fiş seviyesi iskonto ----
        void FisIndToggle() => FisIndirimAc();

        /// <summary>Fiş iskontosunu aç/düzenle. Aynı tipte açık iskonto varsa mevcut değer
        /// dialoga verilir. Limit 'İndirim Limiti %' parametresinden gelir.</summary>
        void FisIndirimAc(string? tip = null)
        {
            // Permission is required only to open a new discount. Editing one that is already
            // active skips the check.
            if (!_fisIndAktif && !Yetkili(y => y.IndirimVer))
            { MesajGoster("İndirim yetkiniz yok.", UiTema.Tehlike); return; }
            // The base is the sum of the lines' Net values, not their Brut values.
            decimal brut = _sepet.Sum(x => x.Net);
            if (brut <= 0)
            { MesajGoster("Sepet boş — önce ürün okutun.", UiTema.Uyari); _barkod.Focus(); return; }
            string t = tip ?? _fisIndTip;
            // The current value is prefilled only when a discount is active and of the same type.
            // Switching type starts from 0.
            decimal var = _fisIndAktif && t == _fisIndTip ? Say(_fisIndBuf) : 0;
            decimal lim = ParamServis.Sayi("İndirim Limiti %", 0);
            var r = FisIndirimDialog.Sor(this, brut, lim, t, var, _fisIndAktif);
            if (r != null)
            {
                // A positive result activates the discount and shows the strip in row 3 of the
                // left table. A result of 0 removes the discount.
                if (r.Value.Item2 > 0)
                {
                    _fisIndAktif = true;
                    _fisIndTip = r.Value.Item1;
                    // Değer kültürden bağımsız saklanır
                    _fisIndBuf = r.Value.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    _fisStrip.Visible = true;
                    _solTablo.RowStyles[3].Height = K(34, 30);
                    FisChipGuncelle();
                }
                else { _fisIndBuf = ""; FisStripKapat(); }
                SepetYenile();
            }
            _barkod.Focus();
        }

        void FisStripKapat()
        {
            _fisIndAktif = false;
            _fisStrip.Visible = false;
            // Hides the strip and collapses its table row to zero height.
            _solTablo.RowStyles[3].Height = 0;
        }

        /// <summary>(net toplam, indirim tutarı, uygulanan oran).
        /// Oran limiti 'İndirim Limiti %' parametresinden gelir.</summary>
        (decimal NetTop, decimal IndTutar, decimal IndOran) FisIndHesapla()
        {
            decimal brut = _sepet.Sum(x => x.Net);
            // With no active discount, net equals the line sum and both the amount and the rate
            // are 0.
            if (!_fisIndAktif) return (brut, 0, 0);
            // The stored buffer is parsed back with Say. The limit parameter is passed on each
            // call, so a changed parameter takes effect on the next total.
            return FisIndirimDialog.Hesapla(_fisIndTip, Say(_fisIndBuf), brut,
                ParamServis.Sayi("İndirim Limiti %", 0));
        }

        decimal NetToplam() => FisIndHesapla().NetTop;

        /// <summary>Fiş iskonto şeridi: "=  10 %  →  -20,00 ₺"; oran limite ulaşırsa
        /// "(limit %10)" eklenir.</summary>
        void FisStripGuncelle(decimal indTutar, decimal uygulananOran)
        {
            if (!_fisIndAktif) return;
            string u = _fisIndTip == "oran" ? "%" : "₺";
            decimal lim = ParamServis.Sayi("İndirim Limiti %", 0);
            // The limit note appears only when a positive limit is set, the applied rate has
            // reached it and the discount is not zero. Example: limit 10 with an applied rate of
            // 10 and a discount of 20 adds "(limit %10)".
            bool iptal = lim > 0 && uygulananOran >= lim && indTutar > 0;
            // An empty buffer shows "—" in place of the value.
            _fisStripLbl.Text = "=  " + (_fisIndBuf.Length > 0 ? Say(_fisIndBuf).ToString("0.##", Tr) + " " + u : "—")
                + (indTutar > 0 ? "    →    -" + indTutar.ToString("N2", Tr) + " ₺" : "")
                + (iptal ? "   (limit %" + lim.ToString("0.##", Tr) + ")" : "");
        }

        void YazdirToggle()
        {
            // The print flag is flipped and YazdirGorunum then reflects the new state.
            _yazdirAktif = !_yazdirAktif;
            YazdirGorunum();
        }
    }
}
