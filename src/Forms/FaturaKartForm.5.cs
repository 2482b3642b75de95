/*
 * Runs the e-invoice actions and loads the invoice card. The three e-invoice actions work only on
 * the invoice held in _duzelt, so they do nothing on a new card. Number assignment first saves
 * through Kaydet, so the service works on a stored FatId. Yukle fills every lookup list first,
 * then copies an edited invoice into the controls and grid, or fills a new card from the first
 * non-null source: copy, order, quote or ready-made. The order and quote fillers build FaturaKalem
 * objects, keep each one in its grid row's Tag and recompute the row with SatirHesapla.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Satış/alış fatura kartı: cari, şube/depo, fatura türü, e-belge alanları,
    /// kalem grid'i; düzeltme, kopya, sipariş ve tekliften doldurma.</summary>
    public sealed partial class FaturaKartForm : BaseKartForm
    {
        // E-FATURA NO VER — fatura GÖNDERİLMEZ; numara GİB sırasından ayrılır ve
        // faturanın Fatura No'su olur.
        private void EfaturaNoVer()
        {
            // Only a stored invoice can get a number, so on a new card this action does nothing.
            if (_duzelt == null) return;
            if (Mesaj.Goster(this, "Bu faturaya resmi e-Fatura / e-Arşiv numarası verilecek (fatura GÖNDERİLMEZ).\n\n" +
                "• Numara GİB sırasından ayrılır ve faturanın Fatura No'su olur — geri alınamaz.\n" +
                "• Gönderim sonra \"E-Fatura/E-Arşiv Gönder\" ile AYNI numarayla yapılır.\n" +
                "• Numara verdikten sonra fatura tarihini başka yıla ya da alıcı VKN'sini değiştirmeyin.\n\n" +
                "Devam edilsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // If saving fails, NoVer is never called, so no number is requested for an unsaved
            // invoice.
            if (!Kaydet()) return; // önce fatura kaydedilsin
            try
            {
                // The wait cursor is reset in finally, so it clears on both success and failure;
                // service errors are shown as a warning and not rethrown.
                UseWaitCursor = true;
                // NoVer returns the assigned number and a kind; kind 1 shows as Fatura in the
                // status text and any other value shows as Arşiv.
                var (numara, tur) = Efatura.EfaturaServis.NoVer(_duzelt.FatId);
                _duzelt.EFatNo = numara;
                _duzelt.EDevletDurum = tur;
                _duzelt.EfaturaDurum = 2; // numara hazır, henüz gönderilmedi
                // The e-document number also replaces the invoice number, both on the object and
                // in the visible field, so the two stay the same.
                _duzelt.FatNo = numara;
                _fatno.Text = numara;
                EfaturaDurumGuncelle(numara, tur, false, true);
                DurumYaz($"E-{(tur == 1 ? "Fatura" : "Arşiv")} numarası verildi: {numara} — henüz gönderilmedi.");
            }
            catch (Exception ex) { Uyar("Numara verilemedi: " + ex.Message); }
            finally { UseWaitCursor = false; }
        }

        private void EfaturaDurumSorgula()
        {
            if (_duzelt == null) return;
            try
            {
                UseWaitCursor = true;
                // DurumSorgula returns a numeric state and optional text; 6, 5 and 4 get the
                // accepted, rejected and in-process labels, and any other value shows as unknown.
                var (t, metin) = Efatura.EfaturaServis.DurumSorgula(_duzelt.FatId);
                var ad = t == 6 ? "Kabul edildi" : t == 5 ? "Reddedildi" : t == 4 ? "Gönderildi (işlemde)" : "Bilinmiyor";
                // The text is added in parentheses only when it is non-null; for example, state 5
                // with text X gives "GİB durumu: Reddedildi (X)".
                DurumYaz("GİB durumu: " + ad + (metin != null ? " (" + metin + ")" : ""));
                // The e-document fields are redrawn after the query.
                EfaturaAlanlariniGoster();
            }
            catch (Exception ex) { Uyar("Durum sorgulanamadı: " + ex.Message); }
            finally { UseWaitCursor = false; }
        }

        // e-Belgeyi görüntüle — giden faturanın önizleme ekranı.
        private void EfaturaGoruntule()
        {
            if (_duzelt == null) return;
            try
            {
                UseWaitCursor = true;
                // The preview is built before the dialog is created, so a failure there shows the
                // warning and opens no dialog; using disposes the dialog after it closes.
                using (var g = new EfaturaGoruntuForm(Efatura.EfaturaGoruntuServis.GidenFaturaOnizle(_duzelt.FatId)))
                    g.ShowDialog(this);
            }
            catch (Exception ex) { Uyar("Görüntülenemedi: " + ex.Message); }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// All lists are filled before any selection, because SeciliYap, the id-matching loops and
        /// the edit branch can only select items that already exist.
        /// </summary>
        protected override void Yukle()
        {
            // YENİ'de kullanıcının şube/depo'su; DÜZELTME'de faturanın kendi şube/depo'su.
            foreach (var s in FaturaServis.Subeler()) _sube.Items.Add(s);
            foreach (var dp in FaturaServis.Depolar()) _depo.Items.Add(dp);
            var u = Oturum.Kullanici;
            // Uses the session user's branch when there is no edited invoice or its SubeId is not
            // positive; the depot on the next line follows the same rule.
            SeciliYap(_sube, _duzelt != null && _duzelt.SubeId > 0 ? _duzelt.SubeId : u.SubeId);
            SeciliYap(_depo, _duzelt != null && _duzelt.DepoId > 0 ? _duzelt.DepoId : u.DepoId);
            // Proje / Masraf Merkezi — muhasebe grupları (tip=7 / tip=6).
            _proje.Items.Add("— (seçilmedi) —");
            // If reading fails, only the placeholder string stays in the list, and it is selected
            // further down.
            try { foreach (var mt in TanimServis.MuhGruplarTip(7)) _proje.Items.Add(mt); }
            catch { }
            _masMer.Items.Add("— (seçilmedi) —");
            try { foreach (var mt in TanimServis.MuhGruplarTip(6)) _masMer.Items.Add(mt); }
            catch { }
            // The placeholder is a string, so the pattern match skips it; if no group matches the
            // saved id, the index stays -1 and the next check picks the placeholder.
            if (_duzelt != null && _duzelt.ProjeId > 0)
                foreach (var it in _proje.Items)
                    if (it is MuhGrupTanim mt && mt.Id == _duzelt.ProjeId) { _proje.SelectedItem = mt; break; }
            if (_proje.SelectedIndex < 0) _proje.SelectedIndex = 0;
            if (_duzelt != null && _duzelt.MasMerId > 0)
                foreach (var it in _masMer.Items)
                    if (it is MuhGrupTanim mt && mt.Id == _duzelt.MasMerId) { _masMer.SelectedItem = mt; break; }
            if (_masMer.SelectedIndex < 0) _masMer.SelectedIndex = 0;
            // Fatura türleri: tümü ya da yalnız satış/alış türleri.
            foreach (var tp in FaturaServis.FisTurler(_tumTurlerGoster ? null : _satis)) _fistur.Items.Add(tp);
            // The default type id is 52 for sales and 51 otherwise; if that id is missing, the
            // first type is chosen, and an empty list leaves nothing selected.
            int varsayilan = _satis ? 52 : 51;
            foreach (FisTur tp in _fistur.Items) if (tp.Id == varsayilan) { _fistur.SelectedItem = tp; break; }
            if (_fistur.SelectedIndex < 0 && _fistur.Items.Count > 0) _fistur.SelectedIndex = 0;
            // e-Belge listeleri (durum, devlet durumu, fatura türü).
            try { foreach (var it in FaturaServis.EFaturaDurumListesi()) _efDurum.Items.Add(it); }
            catch { /* okunamazsa liste boş kalır */ }
            try { foreach (var it in FaturaServis.EDevletDurumListesi()) _efDevletDurum.Items.Add(it); }
            catch { }
            try { foreach (var it in FaturaServis.EFatTuruListesi()) _efFaturaTuru.Items.Add(it); }
            catch { /* okunamazsa liste boş kalır */ }
            // Default selections for the e-document lists; the type list takes its first entry
            // only when it has one.
            VarsayilanSec(_efDurum, "Bekleme");
            VarsayilanSec(_efDevletDurum, "EFatura");
            if (_efFaturaTuru.Items.Count > 0) _efFaturaTuru.SelectedIndex = 0;
            // KDV muafiyet kodu — ilk seçenek: satırdan otomatik.
            _kdvSizlikSec.Items.Add("— (satırdan otomatik) —");
            // KdvMuafAra is called with an empty search and 0; its results come after the
            // automatic placeholder, which stays at index 0.
            try { foreach (var k in FaturaServis.KdvMuafAra("", 0)) _kdvSizlikSec.Items.Add(k); } catch { }
            _kdvSizlikSec.SelectedIndex = 0;
            // Kasa/Banka hesapları — ödeme hesabı seçimi.
            _odemeHesapSec.Items.Add("— (seçilmedi) —");
            try { foreach (var h in FaturaServis.KasaBankaHesaplari()) _odemeHesapSec.Items.Add(h); } catch { }
            _odemeHesapSec.SelectedIndex = 0;
            var d = _duzelt;
            if (d != null)
            {
                // In edit mode the account comes from the saved HesapId, so the search text and
                // the last selected code are cleared.
                _secilenCariId = d.HesapId; _cariAra.Text = ""; _sonSecilenKod = ""; // düzeltme: cari zaten belirli
                _unvan.Text = d.Unvani; _vd.Text = d.Vd; _vdno.Text = d.VdNo;
                _adres1.Text = d.Adres1; _adres2.Text = d.Adres2; _firma.Text = d.Firma;
                _fatno.Text = d.FatNo; _tarih.Value = d.Tarih; _vade.Value = d.Vade;
                _aciklama.Text = d.Aciklama;
                // A currency missing from the combo is added so the saved value can still be
                // shown; an empty currency leaves the selection as it was.
                if (_doviz.Items.Contains(d.Doviz)) _doviz.SelectedItem = d.Doviz;
                else if (d.Doviz.Length > 0) { _doviz.Items.Add(d.Doviz); _doviz.SelectedItem = d.Doviz; }
                // "0.####" drops trailing zeros; for example, a rate of 32.5000 shows as 32.5 with
                // Tr's decimal separator.
                _kur.Text = d.Kur.ToString("0.####", Tr);
                foreach (FisTur tp in _fistur.Items) if (tp.Id == d.FisTurId) { _fistur.SelectedItem = tp; break; }
                // The detail read and all of its field copies share one try block, so a failure
                // part-way leaves the later detail fields empty and keeps the earlier ones.
                try // detay alanları (e-belge, iade, e-irsaliye)
                {
                    FaturaServis.DetayBilgileriOku(d);
                    _efAciklama.Text = d.EFaturaAciklama; _efWebAdresi.Text = d.WebAdresi; _efIban.Text = d.Iban;
                    EfaturaAlanlariniUygula(d);
                    _efTelefon.Text = d.Telefon; _efFax.Text = d.Faks; _efEmail.Text = d.Email;
                    // A missing return date unchecks the picker, so no date appears to be set.
                    _iade1No.Text = d.Iade1No; if (d.Iade1Tarihi is { } i1) { _iade1Tarih.Checked = true; _iade1Tarih.Value = i1; } else _iade1Tarih.Checked = false;
                    _iade2No.Text = d.Iade2No; if (d.Iade2Tarihi is { } i2) { _iade2Tarih.Checked = true; _iade2Tarih.Value = i2; } else _iade2Tarih.Checked = false;
                    _eiSaticiUnvan.Text = d.EiSaticiUnvan; _eiSaticiVkno.Text = d.EiSaticiVkno;
                    _eiAliciUnvan.Text = d.EiAliciUnvan; _eiAliciVkno.Text = d.EiAliciVkno;
                    _eiIslemBaslatanUnvan.Text = d.EiIslemBaslatanUnvan; _eiIslemBaslatanVkno.Text = d.EiIslemBaslatanVkno;
                    _eiTasiyiciUnvan.Text = d.EiTasiyiciUnvan; _eiTasiyiciVkno.Text = d.EiTasiyiciVkno;
                    _eiAracPlaka.Text = d.EiAracPlaka; _eiDorsePlaka.Text = d.EiDorsePlaka;
                    _eiSoforAdSoyad.Text = d.EiSoforAdSoyad; _eiSoforId.Text = d.EiSoforId;
                    _eiTeslimatTanim.Text = d.EiTeslimatTanim; _eiTasiyiciPostaKutusu.Text = d.EiTasiyiciPostaKutusu;
                    _eiTeslimatAdres.Text = d.EiTeslimatAdres; _eiTeslimatIl.Text = d.EiTeslimatIl; _eiTeslimatIlce.Text = d.EiTeslimatIlce; _eiTeslimatUlke.Text = d.EiTeslimatUlke;
                }
                catch { /* kolonlar yok/okunamadı → boş kalır */ }
                // Rates show up to two decimals; amounts use N2, so they always have two decimals
                // and group separators.
                _ind1O.Text = d.IndOran1.ToString("0.##", Tr); _ind1T.Text = d.Ind1.ToString("N2", Tr);
                _ind2O.Text = d.IndOran2.ToString("0.##", Tr); _ind2T.Text = d.Ind2.ToString("N2", Tr);
                _ind3O.Text = d.IndOran3.ToString("0.##", Tr); _ind3T.Text = d.Ind3.ToString("N2", Tr);
                _ek1O.Text = d.EkOran1.ToString("0.##", Tr); _ek1T.Text = d.Ek1.ToString("N2", Tr);
                _ek2O.Text = d.EkOran2.ToString("0.##", Tr); _ek2T.Text = d.Ek2.ToString("N2", Tr);
                _ek3O.Text = d.EkOran3.ToString("0.##", Tr); _ek3T.Text = d.Ek3.ToString("N2", Tr);
                _irsaliyeNo.Text = d.IrsaliyeNo;
                if (d.IrsaliyeTarihi is { } irsTar) { _irsaliyeTarih.Checked = true; _irsaliyeTarih.Value = irsTar; }
                else _irsaliyeTarih.Checked = false;
                _fisAciklama.Text = d.FisAciklama;

                _iptalAciklama.Text = d.IptalAciklama;
                // The exemption code stays on the automatic entry unless a listed KdvMuafKodu has
                // the same Kodu.
                if (d.KdvSizlikKodu.Length > 0)
                    foreach (var it in _kdvSizlikSec.Items)
                        if (it is KdvMuafKodu k && k.Kodu == d.KdvSizlikKodu) { _kdvSizlikSec.SelectedItem = k; break; }
                // The list is cleared before it is refilled, so it holds only this invoice's tax
                // lines; a failed read leaves it empty.
                try // vergi satırları
                { _vergiSatirlari.Clear(); _vergiSatirlari.AddRange(FaturaServis.VergiSatirlariOku(d.FatId)); }
                catch { /* tablo yok/okunamadı → boş */ }
                try // irsaliye satırları
                {
                    // Each linked waybill becomes one grid row, with its date formatted as
                    // day.month.year.
                    foreach (var ir in FaturaServis.IrsaliyeSatirlariOku(d.FatId))
                        _irsaliyelerGrid.Rows.Add(ir.IrsaliyeNo, ir.IrsaliyeTarihi.ToString("dd.MM.yyyy"));
                }
                catch { /* tablo yok/okunamadı → grid boş kalır */ }
                // Düzeltme: faturanın kayıtlı ödeme hesabı ve tutarı
                if (d.OdemeHesapId > 0)
                    foreach (var it in _odemeHesapSec.Items)
                        if (it is FaturaCari c && c.HesapId == d.OdemeHesapId) { _odemeHesapSec.SelectedItem = c; break; }
                // A paid amount of zero or less shows as an empty box, not as a formatted zero.
                _odemeTutar.Text = d.OdenenTutar > 0 ? d.OdenenTutar.ToString("N2", Tr) : "";
                // KDV dahil bayrağı kalemlerden okunur; OrijinalAdet iade kontrolü için saklanır.
                var kal = FaturaServis.Satirlar(d.FatId);
                // If any line was saved as VAT-inclusive, the whole invoice is treated as
                // inclusive, and the loop below sets that flag on every loaded line.
                _kdvDahil = kal.Any(x => x.KdvDahil);
                KdvDahilStil();
                foreach (var k in kal)
                { k.KdvDahil = _kdvDahil; k.OrijinalAdet = k.Adet;
                // Each row keeps its FaturaKalem in Tag; the code column shows the barcode when
                // there is one, and the item code otherwise.
                int r = _grid.Rows.Add(); var row = _grid.Rows[r]; row.Tag = k;
                row.Cells["kod"].Value = k.Barkod.Length > 0 ? k.Barkod : k.Kodu; row.Cells["ad"].Value = k.Adi;
                row.Cells["birim"].Value = k.Birim; row.Cells["acik"].Value = k.Aciklama;
                row.Cells["miktar"].Value = k.Adet.ToString("0.###", Tr); row.Cells["fiyat"].Value = k.GorunenFiyat.ToString("0.####", Tr);
                row.Cells["ind"].Value = k.SatirInd1.ToString("0.##", Tr);
                row.Cells["ind2"].Value = k.SatirInd2.ToString("0.##", Tr);
                row.Cells["ind3"].Value = k.SatirInd3.ToString("0.##", Tr);
                row.Cells["kdvo"].Value = k.KdvOran.ToString("0.##", Tr);
                row.Cells["otvo"].Value = k.OtvOran.ToString("0.##", Tr);
                row.Cells["oivo"].Value = k.OivOran.ToString("0.##", Tr);
                row.Cells["tevkod"].Value = k.MuafKoduGoster; row.Cells["tevacik"].Value = k.MuafAciklamaGoster;
                // Each row is computed as it is added, and the totals are recalculated once after
                // the last row.
                SatirHesapla(row); } ToplamGuncelle();
                // This warning appears only when the invoice already has an e-document number.
                if (d.EFatNo.Length > 0) DurumYaz($"⚠ Bu faturanın e-belgesi var ({d.EFatNo}) — değişiklik GİB kaydını değiştirmez.");
            }
            else
            {
                // Dönüştürme: kaynak belge yeni kayda kopyalanır
                if (_kopyaKaynak != null) KopyaKaynaktanDoldur();
                else if (_siparisKaynak != null) SiparisKaynaktanDoldur();
                else if (_teklifKaynak != null) TeklifKaynaktanDoldur();
                else if (_hazirKaynak != null) HazirKaynaktanDoldur();
                // Totals are recalculated after whichever filler ran, or on the empty grid when
                // there was no source.
                ToplamGuncelle();
            }
            // Focus moves to the account search only on a blank new card; BeginInvoke delays the
            // call until the current load has finished.
            if (_duzelt == null && _kopyaKaynak == null && _siparisKaynak == null && _teklifKaynak == null && _hazirKaynak == null) BeginInvoke(new Action(() => _cariAra.Focus()));
        }

        // SİPARİŞ → FATURA: siparişin başlık ve kalemleri yeni faturaya aktarılır.
        private void SiparisKaynaktanDoldur()
        {
            // The field is read once into a local; with no order source nothing happens.
            var ks = _siparisKaynak;
            if (ks == null) return;
            try
            {
                // The account is fixed by the order's HesapId, so the search text and the last
                // selected code are cleared, as in edit mode.
                _secilenCariId = ks.Siparis.HesapId; _cariAra.Text = ""; _sonSecilenKod = ""; // kaynak cari zaten belirli
                _unvan.Text = ks.Siparis.Unvan; _firma.Text = ks.Siparis.CariAdi;
                _aciklama.Text = ks.Siparis.Aciklama;
                // Tür: sipariş türü değil — seçili satış/alış fatura türü
                int t = _satis ? 52 : 51;
                foreach (FisTur tp in _fistur.Items) if (tp.Id == t) { _fistur.SelectedItem = tp; break; }
                // Şube/depo: siparişinki biliniyorsa o
                if (ks.Siparis.SubeId > 0) SeciliYap(_sube, ks.Siparis.SubeId);
                if (ks.Siparis.DepoId > 0) SeciliYap(_depo, ks.Siparis.DepoId);
                foreach (var k in ks.Satirlar)
                {
                    // Order lines without a positive StokId are skipped.
                    if (k.StokId <= 0) continue;
                    FaturaStok? s = null;
                    // If the stock read fails or returns null, the VAT rate is 20; otherwise it is
                    // the item's sales or purchase rate, depending on _satis.
                    try { s = FaturaServis.StokGetir(k.StokId); } catch { }
                    var kdv = s != null ? (_satis ? s.SatisKdv : s.AlisKdv) : 20;
                    // Kodu and Barkod both take the order line's barcode; the three line discounts
                    // and the two extra tax rates start at 0 in the grid.
                    var kal = new FaturaKalem { StokId = k.StokId, Adi = k.Adi, Barkod = k.Barkod, Kodu = k.Barkod,
                        Adet = k.Miktar, BFiyat = k.BFiyat, Birim = k.Birim, KdvOran = kdv, Aciklama = k.Aciklama };
                    int r = _grid.Rows.Add(); var row = _grid.Rows[r]; row.Tag = kal;
                    row.Cells["kod"].Value = kal.Barkod; row.Cells["ad"].Value = kal.Adi;
                    row.Cells["birim"].Value = kal.Birim; row.Cells["acik"].Value = kal.Aciklama;
                    row.Cells["miktar"].Value = kal.Adet.ToString("0.###", Tr); row.Cells["fiyat"].Value = kal.GorunenFiyat.ToString("0.####", Tr);
                    row.Cells["ind"].Value = "0"; row.Cells["ind2"].Value = "0"; row.Cells["ind3"].Value = "0"; row.Cells["kdvo"].Value = kal.KdvOran.ToString("0.##", Tr);
                    row.Cells["otvo"].Value = "0"; row.Cells["oivo"].Value = "0"; SatirHesapla(row);
                }
                // The reported count is the order's total number of lines.
                DurumYaz($"“{ks.Siparis.Eno}” siparişinden dönüştürüldü — {ks.Satirlar.Count} satır. KDV oranlarını kontrol edip kaydedin.");
            }
            catch (Exception ex) { Uyar("Siparişten doldurulamadı: " + ex.Message); }
        }

        // TEKLİF → FATURA: fiyat, KDV oranı ve KDV-dahil bayrağı tekliften alınır
        private void TeklifKaynaktanDoldur()
        {
            var kt = _teklifKaynak;
            if (kt == null) return;
            try
            {
                _secilenCariId = kt.Teklif.HesapId; _cariAra.Text = ""; _sonSecilenKod = ""; // kaynak cari zaten belirli
                _unvan.Text = kt.Teklif.Unvan; _aciklama.Text = kt.Teklif.Aciklama;
                // A quote always maps to type 52, whatever _satis holds.
                int t = 52;
                foreach (FisTur tp in _fistur.Items) if (tp.Id == t) { _fistur.SelectedItem = tp; break; }
                int serbest = 0;
                foreach (var k in kt.Satirlar)
                {
                    // Skipped lines are counted so that the status message can report them.
                    if (k.StokId <= 0) { serbest++; continue; } // serbest/stoksuz satır aktarılmaz
                    var kal = new FaturaKalem { StokId = k.StokId, Adi = k.Adi, Barkod = k.Barkod, Kodu = k.Barkod,
                        Adet = k.Miktar, BFiyat = k.BFiyat, Birim = k.Birim, KdvOran = k.KdvOran, KdvDahil = k.KdvDahil };
                    int r = _grid.Rows.Add(); var row = _grid.Rows[r]; row.Tag = kal;
                    row.Cells["kod"].Value = kal.Barkod; row.Cells["ad"].Value = kal.Adi;
                    row.Cells["birim"].Value = kal.Birim; row.Cells["acik"].Value = "";
                    row.Cells["miktar"].Value = kal.Adet.ToString("0.###", Tr); row.Cells["fiyat"].Value = kal.GorunenFiyat.ToString("0.####", Tr);
                    row.Cells["ind"].Value = "0"; row.Cells["ind2"].Value = "0"; row.Cells["ind3"].Value = "0"; row.Cells["kdvo"].Value = kal.KdvOran.ToString("0.##", Tr);
                    row.Cells["otvo"].Value = "0"; row.Cells["oivo"].Value = "0"; SatirHesapla(row);
                }
                // For example, 5 quote lines with 2 free lines report 3 transferred lines, and the
                // next line adds the 2-line notice.
                var o = $"“{kt.Teklif.TeklifNo}” teklifinden dönüştürüldü — {kt.Satirlar.Count - serbest} satır.";
                if (serbest > 0) o += $" ({serbest} serbest/stoksuz satır aktarılamadı — Fatura'da elle ekleyin.)";
                DurumYaz(o);
            }
            catch (Exception ex) { Uyar("Teklif'ten doldurulamadı: " + ex.Message); }
        }

    }
}
