/*
 * Fills, checks and saves an invoice entry form, and also provides its grid shortcuts and small
 * control-building helpers. The form can be pre-filled either from a prepared source object or by
 * copying an existing invoice. Both paths set the header controls, derive the VAT-inclusive mode
 * from the lines, add one grid row per line with the line object kept in the row's Tag, and
 * recompute each row. Saving validates the selections, totals the grid lines with footer discounts
 * and additions, builds a header object, and then either updates the invoice being edited or adds
 * a new one. After the write it marks the transferred sales slips and, for incoming e-invoices,
 * stores per-account description-to-product matches. Closing a form that still holds lines asks
 * whether to save and reuses the same save routine.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Common;

namespace ElmeMex.Masaustu.Forms
{
    public sealed partial class FaturaKartForm : BaseKartForm
    {
        /// <summary>
        /// Loads _hazirKaynak into the form and does nothing when it is null. When the header's
        /// account id resolves to an account, that account is selected. Otherwise the source's
        /// title and tax fields are shown with no linked account, which Kaydet rejects until one is
        /// picked. Any exception becomes a warning instead of propagating.
        /// </summary>
        private void HazirKaynaktanDoldur()
        {
            var k = _hazirKaynak;
            if (k == null) return;
            try
            {
                var bas = k.Baslik;
                // If no document type matches, the current selection is left unchanged.
                foreach (FisTur t in _fistur.Items) if (t.Id == bas.FisTurId) { _fistur.SelectedItem = t; break; }
                if (bas.SubeId > 0) SeciliYap(_sube, bas.SubeId);
                if (bas.DepoId > 0) SeciliYap(_depo, bas.DepoId);
                // The account is looked up only for a positive id; a null result drives both the
                // else branch and the extra status note at the end.
                var c = bas.HesapId > 0 ? FaturaServis.CariGetir(bas.HesapId) : null;
                if (c != null) CariSec(c);
                else
                {
                    // Resetting the selected account to 0 makes Kaydet's first check block saving
                    // until the user picks an account.
                    _secilenCariId = 0;
                    _cariAra.Text = ""; _sonSecilenKod = "";
                    _unvan.Text = bas.Unvani; _vd.Text = bas.Vd; _vdno.Text = bas.VdNo;
                    _adres1.Text = bas.Adres1; _adres2.Text = bas.Adres2;
                }
                _aciklama.Text = bas.Aciklama;
                // One VAT-inclusive line switches the whole form to inclusive mode, and the loop
                // below forces every line to match; lines flagged true,false both end up true.
                _kdvDahil = k.Satirlar.Any(x => x.KdvDahil);
                KdvDahilStil();
                foreach (var s in k.Satirlar)
                {
                    s.KdvDahil = _kdvDahil;
                    int i = _grid.Rows.Add();
                    var r = _grid.Rows[i];
                    r.Tag = s;
                    // An empty barcode falls back to the item code.
                    r.Cells["kod"].Value = s.Barkod.Length > 0 ? s.Barkod : s.Kodu;
                    r.Cells["ad"].Value = s.Adi;
                    r.Cells["birim"].Value = s.Birim;
                    r.Cells["acik"].Value = s.Aciklama;
                    // Quantity shows at most three decimals with trailing zeros dropped, so 2.500
                    // displays as 2.5 using Tr's separator.
                    r.Cells["miktar"].Value = s.Adet.ToString("0.###", Tr);
                    r.Cells["fiyat"].Value = s.GorunenFiyat.ToString("0.####", Tr);
                    r.Cells["ind"].Value = s.SatirInd1.ToString("0.##", Tr);
                    // On this path the second and third discounts always start at zero, whereas
                    // the copy path carries them over.
                    r.Cells["ind2"].Value = "0";
                    r.Cells["ind3"].Value = "0";
                    r.Cells["kdvo"].Value = s.KdvOran.ToString("0.##", Tr);
                    r.Cells["otvo"].Value = s.OtvOran.ToString("0.##", Tr);
                    r.Cells["oivo"].Value = s.OivOran.ToString("0.##", Tr);
                    // Runs after every cell is filled, so the row's computed values come from the
                    // values just written.
                    SatirHesapla(r);
                }
                // A title without a linked account adds an instruction to pick the account before
                // saving.
                DurumYaz((c == null && bas.Unvani.Length > 0
                    ? k.Not + " — Cari hesap bağlı değil: kaydetmeden önce Cari Hesap kutusundan seçin."
                    : k.Not));
            }
            catch (Exception ex) { Uyar("Kaynaktan doldurulamadı: " + ex.Message); }
        }

        /// <summary>
        /// Copies an existing invoice: the header comes from _kopyaKaynak and the lines are
        /// reloaded from the service by its FatId. Unlike the prepared-source path, the account id,
        /// company, currency and rate are taken directly. The invoice number and date are not set
        /// here, which is why the status asks the user to check them. Errors become a warning.
        /// </summary>
        private void KopyaKaynaktanDoldur()
        {
            var k = _kopyaKaynak;
            if (k == null) return;
            try
            {
                _secilenCariId = k.HesapId;
                _cariAra.Text = ""; _sonSecilenKod = "";
                _unvan.Text = k.Unvani; _vd.Text = k.Vd; _vdno.Text = k.VdNo; _firma.Text = k.Firma;
                _adres1.Text = k.Adres1; _adres2.Text = k.Adres2;
                _aciklama.Text = k.Aciklama;
                // The currency is selected only if it is already in the list; otherwise the
                // previous selection stays.
                if (_doviz.Items.Contains(k.Doviz)) _doviz.SelectedItem = k.Doviz;
                _kur.Text = k.Kur.ToString("0.####", Tr);
                foreach (FisTur t in _fistur.Items) if (t.Id == k.FisTurId) { _fistur.SelectedItem = t; break; }
                if (k.SubeId > 0) SeciliYap(_sube, k.SubeId);
                if (k.DepoId > 0) SeciliYap(_depo, k.DepoId);

                var satirlar = FaturaServis.Satirlar(k.FatId);
                _kdvDahil = satirlar.Any(s => s.KdvDahil);
                KdvDahilStil();
                foreach (var s in satirlar)
                {
                    s.KdvDahil = _kdvDahil;
                    // With the original quantity equal to the current one, Kaydet derives a unit
                    // multiplier of 1 for each copied line unless the quantity is edited.
                    s.OrijinalAdet = s.Adet;
                    int i = _grid.Rows.Add();
                    var r = _grid.Rows[i];
                    r.Tag = s;
                    r.Cells["kod"].Value = s.Barkod.Length > 0 ? s.Barkod : s.Kodu;
                    r.Cells["ad"].Value = s.Adi;
                    r.Cells["birim"].Value = s.Birim;
                    r.Cells["acik"].Value = s.Aciklama;
                    r.Cells["miktar"].Value = s.Adet.ToString("0.###", Tr);
                    r.Cells["fiyat"].Value = s.GorunenFiyat.ToString("0.####", Tr);
                    r.Cells["ind"].Value = s.SatirInd1.ToString("0.##", Tr);
                    r.Cells["ind2"].Value = s.SatirInd2.ToString("0.##", Tr);
                    r.Cells["ind3"].Value = s.SatirInd3.ToString("0.##", Tr);
                    r.Cells["kdvo"].Value = s.KdvOran.ToString("0.##", Tr);
                    r.Cells["otvo"].Value = s.OtvOran.ToString("0.##", Tr);
                    r.Cells["oivo"].Value = s.OivOran.ToString("0.##", Tr);
                    // Exemption code and description columns are filled only when copying.
                    r.Cells["tevkod"].Value = s.MuafKoduGoster;
                    r.Cells["tevacik"].Value = s.MuafAciklamaGoster;
                    SatirHesapla(r);
                }
                DurumYaz($"“{k.FatNo}” faturasından çoğaltıldı — {satirlar.Count} satır. Tarihi/No'yu kontrol edip kaydedin.");
            }
            catch (Exception ex) { Uyar("Çoğaltılamadı: " + ex.Message); }
        }

        /// <summary>
        /// Checks run in order, and the first failure warns, focuses the related control and
        /// returns false with nothing written. After the checks, totals are computed, the header
        /// and waybill rows are built, the invoice is updated or added, and the follow-up steps
        /// run. Returns true only once the write call has returned.
        /// </summary>
        protected override bool Kaydet()
        {
            // Commits the cell still being edited so that Kalemler sees the last typed value.
            _grid.EndEdit();
            if (_secilenCariId <= 0) { Uyar("Cari seçiniz (kutuya yazıp listeden tıklayın).", _cariAra); return false; }
            if (!(_fistur.SelectedItem is FisTur tur)) { Uyar("Fiş türü seçiniz.", _fistur); return false; }
            if (!(_sube.SelectedItem is FaturaTanim sube)) { Uyar("Şube seçiniz.", _sube); return false; }
            // A depot is optional unless the document type is one of the stock types.
            var depo = _depo.SelectedItem as FaturaTanim;
            if (FaturaServis.StokFisTurleri.Contains(tur.Id) && depo == null)
            { Uyar("Stok alış/satış/iade faturasında DEPO seçimi zorunludur.", _depo); return false; }
            // GİB iade kuralı: İade Faturasında 1.İade No + 1.İade Tarihi alanları
            // doldurulmalıdır — aksi halde GİB'e giden belgede iade edilen faturanın no/tarihi yer almaz.
            if (FaturaServis.IadeFisTurleri.Contains(tur.Id))
            {
                // Return types need both a first return number and a checked date; the e-invoice
                // tab is brought forward so the fields are visible.
                if (_iade1No.Text.Trim().Length == 0 || !_iade1Tarih.Checked)
                {
                    _efTab.SelectedTab = _efSayfa;
                    Uyar("İade faturasında \"1.İade No\" ve \"1.İade Tarihi\" zorunludur (E-Fatura Özeti sekmesi) — " +
                         "GİB'e giden belgede iade edilen faturanın no/tarihi bu alanlardan gösterilir.", _iade1No);
                    return false;
                }
            }
            var kalemler = Kalemler();
            if (kalemler.Count == 0) { Uyar("En az bir satır girin (grid'in boş satırına barkod/kod yazın)."); return false; }
            // An unparsable or non-positive rate falls back to 1, so both "" and "-2" give 1.
            if (!Sayi(_kur.Text, out decimal kur) || kur <= 0) kur = 1;
            decimal mTop = kalemler.Sum(s => s.Net), tOtv = kalemler.Sum(s => s.Otv), tOiv = kalemler.Sum(s => s.Oiv), tKdv = kalemler.Sum(s => s.KdvTutar);
            // Alt toplam indirimleri düşülür, ekler eklenir; vergiler aynı oranla ölçeklenir.
            Sayi(_ind1T.Text, out decimal alt1); Sayi(_ind2T.Text, out decimal alt2); Sayi(_ind3T.Text, out decimal alt3);
            // A failed parse leaves the out value at 0, so empty footer boxes count as zero.
            Sayi(_ek1T.Text, out decimal ek1); Sayi(_ek2T.Text, out decimal ek2); Sayi(_ek3T.Text, out decimal ek3);
            // Example: discounts 10+0+0 and additions 5+0+0 give a difference of -5.
            decimal footerFark = (ek1 + ek2 + ek3) - (alt1 + alt2 + alt3);
            decimal olcek = FaturaServis.FooterOlcek(mTop, footerFark);
            // Example: lines netting 100 with a difference of -5 give a base of 95.
            decimal netMatrah = mTop + footerFark;
            decimal otv = tOtv * olcek, oiv = tOiv * olcek;
            decimal vergi = tKdv * olcek;

            // Tur is -1 for sale types and 1 otherwise. The exemption code prefers the combo
            // choice, then the first line that has a code, then "". VergiToplam applies each extra
            // tax rate as a percent of the net base, so 95 at 2 gives 1.9. The grand total is the
            // net base plus the scaled ÖTV, ÖİV and VAT.
            var bas = new FaturaBaslik
            {
                Tur = FaturaServis.SatisTuru(tur.Id) ? -1 : 1,
                FisTurId = tur.Id, FisTurAdi = tur.Ad, HesapId = _secilenCariId,
                Unvani = _unvan.Text.Trim(), Firma = _firma.Text.Trim(), Adres1 = _adres1.Text.Trim(), Adres2 = _adres2.Text.Trim(),
                Vd = _vd.Text.Trim(), VdNo = Vkn.Temizle(_vdno.Text), FatNo = _fatno.Text.Trim(),
                Tarih = _tarih.Value.Date, Vade = _vade.Value.Date, Aciklama = _aciklama.Text.Trim(),
                Doviz = _doviz.Text, Kur = kur, Kdv = vergi, GToplam = netMatrah + otv + oiv + vergi,
                SubeId = sube.Id, DepoId = depo?.Id ?? 0,
                ProjeId = (_proje.SelectedItem as MuhGrupTanim)?.Id ?? 0,
                MasMerId = (_masMer.SelectedItem as MuhGrupTanim)?.Id ?? 0,
                EFaturaAciklama = _efAciklama.Text.Trim(), WebAdresi = _efWebAdresi.Text.Trim(), Iban = _efIban.Text.Trim(),
                EFatNo = _efFaturaNo.Text.Trim(), EfaturaDurum = (_efDurum.SelectedItem as LookupKod)?.Id, EDevletDurum = (_efDevletDurum.SelectedItem as LookupKod)?.Id ?? 0,
                EfatTuru = (_efFaturaTuru.SelectedItem as LookupKod)?.Id,
                EdevletIletimYontemi = _efIletimYontemi.Text.Trim(), EfaturaPkutusu = _efPostaKutusu.Text.Trim(),
                RedAciklama = _efRedAciklama.Text.Trim(),
                Telefon = _efTelefon.Text.Trim(), Faks = _efFax.Text.Trim(), Email = _efEmail.Text.Trim(),
                Iade1No = _iade1No.Text.Trim(), Iade1Tarihi = _iade1Tarih.Checked ? _iade1Tarih.Value.Date : null,
                Iade2No = _iade2No.Text.Trim(), Iade2Tarihi = _iade2Tarih.Checked ? _iade2Tarih.Value.Date : null,
                EiSaticiUnvan = _eiSaticiUnvan.Text.Trim(), EiSaticiVkno = _eiSaticiVkno.Text.Trim(),
                EiAliciUnvan = _eiAliciUnvan.Text.Trim(), EiAliciVkno = _eiAliciVkno.Text.Trim(),
                EiIslemBaslatanUnvan = _eiIslemBaslatanUnvan.Text.Trim(), EiIslemBaslatanVkno = _eiIslemBaslatanVkno.Text.Trim(),
                EiTasiyiciUnvan = _eiTasiyiciUnvan.Text.Trim(), EiTasiyiciVkno = _eiTasiyiciVkno.Text.Trim(),
                EiAracPlaka = _eiAracPlaka.Text.Trim(), EiDorsePlaka = _eiDorsePlaka.Text.Trim(),
                EiSoforAdSoyad = _eiSoforAdSoyad.Text.Trim(), EiSoforId = _eiSoforId.Text.Trim(),
                EiTeslimatTanim = _eiTeslimatTanim.Text.Trim(), EiTasiyiciPostaKutusu = _eiTasiyiciPostaKutusu.Text.Trim(),
                EiTeslimatAdres = _eiTeslimatAdres.Text.Trim(), EiTeslimatIl = _eiTeslimatIl.Text.Trim(),
                EiTeslimatIlce = _eiTeslimatIlce.Text.Trim(), EiTeslimatUlke = _eiTeslimatUlke.Text.Trim(),
                Ind1 = alt1, Ind2 = alt2, Ind3 = alt3,
                IndOran1 = Sayi(_ind1O.Text, out decimal io1) ? io1 : 0, IndOran2 = Sayi(_ind2O.Text, out decimal io2) ? io2 : 0, IndOran3 = Sayi(_ind3O.Text, out decimal io3) ? io3 : 0,
                Ek1 = ek1, Ek2 = ek2, Ek3 = ek3,
                EkOran1 = Sayi(_ek1O.Text, out decimal eo1) ? eo1 : 0, EkOran2 = Sayi(_ek2O.Text, out decimal eo2) ? eo2 : 0, EkOran3 = Sayi(_ek3O.Text, out decimal eo3) ? eo3 : 0,
                IrsaliyeNo = _irsaliyeNo.Text.Trim(),
                IrsaliyeTarihi = _irsaliyeTarih.Checked ? _irsaliyeTarih.Value.Date : null,
                FisAciklama = _fisAciklama.Text.Trim(),
                IptalAciklama = _iptalAciklama.Text.Trim(),
                KdvSizlikKodu = (_kdvSizlikSec.SelectedItem as KdvMuafKodu)?.Kodu
                    ?? (kalemler.FirstOrDefault(k => k.KdvSizlikKodu.Length > 0)?.KdvSizlikKodu ?? ""),
                KdvAciklama = (_kdvSizlikSec.SelectedItem as KdvMuafKodu)?.Aciklama
                    ?? (kalemler.FirstOrDefault(k => k.KdvSizlikKodu.Length > 0)?.KdvMuafAciklama ?? ""),
                VergiToplam = _vergiSatirlari.Sum(v => netMatrah * v.Oran / 100),
                OdemeHesapId = (_odemeHesapSec.SelectedItem as FaturaCari)?.HesapId ?? 0,
                OdenenTutar = Sayi(_odemeTutar.Text, out decimal odTutar) ? odTutar : 0
            };

            // Commits pending waybill edits; rows without a number are skipped.
            _irsaliyelerGrid.EndEdit();
            var irsaliyeler = new List<FaturaIrsaliyeSatiri>();
            foreach (DataGridViewRow r in _irsaliyelerGrid.Rows)
            {
                if (r.IsNewRow) continue;
                string no = r.Cells["no"].Value?.ToString()?.Trim() ?? "";
                if (no.Length == 0) continue;
                // A date that does not parse with Tr defaults to today.
                var tarih = DateTime.TryParse(r.Cells["tarih"].Value?.ToString(), Tr, System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.Today;
                irsaliyeler.Add(new FaturaIrsaliyeSatiri { IrsaliyeNo = no, IrsaliyeTarihi = tarih });
            }

            // When editing, the update keeps the existing id; otherwise Ekle's returned id becomes
            // SonFatId.
            if (_duzelt is FaturaBaslik d0)
            {
                FaturaServis.Guncelle(d0.FatId, bas, kalemler, _vergiSatirlari, irsaliyeler);
                SonFatId = d0.FatId;
            }
            else
            {
                SonFatId = FaturaServis.Ekle(bas, kalemler, _vergiSatirlari, irsaliyeler);
            }
            // Faturaya aktarılan satış fişleri "faturaya aktarıldı" olarak işaretlenir.
            foreach (int fisId in _aktarilanSatisFisleri)
            {
                // Each slip is marked separately, so one failure does not stop the rest.
                try { AcikHesapMuhasebeServis.SatisFisiniFaturayaAktarildiIsaretle(fisId); }
                catch { /* yardımcı — kayıt bozulmasın */ }
            }
            // Gelen e-faturada kalemlerin ürün eşleştirmeleri
            // (açıklama → seçilen ürün) cari bazlı hafızaya yazılır.
            if (GelenEFaturaMi())
            {
                foreach (var k in kalemler)
                {
                    // Lines with neither a stock nor an account id, or with a blank description,
                    // have no match worth storing.
                    if ((k.StokId <= 0 && k.HesapId <= 0) || k.Aciklama.Trim().Length == 0) continue;
                    // Birim çarpanı Adet/OrijinalAdet oranından çıkarılır.
                    decimal bc = k.OrijinalAdet > 0 ? k.Adet / k.OrijinalAdet : 1m;
                    // Example: original quantity 2 and current 24 give a multiplier of 12; an
                    // original of 0 gives 1. A non-positive stock id is sent as 0.
                    try { CariUrunEslestirmeServis.Kaydet(_secilenCariId, k.Aciklama, k.StokId > 0 ? k.StokId : 0, k.HesapId, k.Birim, bc); }
                    catch { /* kalibrasyon başarısızlığı kaydı bozmasın */ }
                }
            }
            return true;
        }

        /// <summary>Esc/X ile kapatmada dolu fatura varsa "kaydedilmedi" onayı.</summary>
        protected override bool KapatmaEngellensin()
        {
            // Returning true keeps the form open. No prompt appears after an OK result, a
            // cancel-close, or when the grid has no lines.
            if (DialogResult == DialogResult.OK) return false;
            if (VazgecIleKapatiliyor) return false;
            if (Kalemler().Count == 0) return false;
            var cevap = Mesaj.Goster(this, "Fatura kaydedilmedi. Kaydedilsin mi?", "CyvoDor",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel keeps the form open.
            if (cevap == DialogResult.Cancel) return true;
            if (cevap == DialogResult.Yes)
            {
                // A failed save keeps the form open so the warning can be acted on.
                if (!Kaydet()) return true;
                // Marks the form as saved, so the close goes ahead.
                DialogResult = DialogResult.OK;
                return false;
            }
            return false;   // "Hayır" — kaydetmeden kapat
        }

        /// <summary>Grid kısayolları: F1 stok listesi, Ctrl+F fiyat değiştir, Ctrl+S stok kartı, Ctrl+D alış/satış bilgisi, Ctrl+Y yeni stok, Ctrl+B barkod kuyruğu.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key as handled, so it is not passed to the base handler.
            if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
            {
                // Esc = düzenlemeyi iptal: aksi halde kısmen yazılmış "1," gibi değer kalemi ondalık sayıya çeviriyordu.
                _grid.CancelEdit();
                _grid.EndEdit();
                return true;
            }
            // F1 works only in the code or name column; the other shortcuts apply anywhere on the
            // form.
            if (keyData == Keys.F1 && _grid.CurrentCell?.OwningColumn?.Name is "kod" or "ad")
            { StokListesiAc(); return true; }
            if (keyData == (Keys.Control | Keys.F))
            { FiyatDegistir(); return true; }
            if (keyData == (Keys.Control | Keys.S))
            { StokKartiAc(); return true; }
            if (keyData == (Keys.Control | Keys.B))
            { BarkodKuyruguEkle(); return true; }
            if (keyData == (Keys.Control | Keys.D))
            { AlisSatisBilgisi(); return true; }
            if (keyData == (Keys.Control | Keys.Y))
            { YeniStokAc(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ================= Yardımcılar =================
        private static void SeciliYap(ComboBox combo, int id)
        {
            // Every item must be a FaturaTanim or the cast throws. If no id matches, the first
            // item is chosen, and an empty combo is left unchanged.
            foreach (FaturaTanim t in combo.Items)
                if (t.Id == id) { combo.SelectedItem = t; return; }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }
        /// <summary>
        /// Trims the text and turns '.' into ',' before parsing with Tr, so "12.5" becomes "12,5";
        /// null counts as empty. On failure d is 0.
        /// </summary>
        private static bool Sayi(string s, out decimal d)
            => decimal.TryParse((s ?? "").Trim().Replace('.', ','),
                System.Globalization.NumberStyles.Number, Tr, out d);

        /// <summary>
        /// The label is placed 4 pixels below y.
        /// </summary>
        private static Label Etiket(string t, int x, int y) => new()
        {
            Text = t, AutoSize = true, Location = new Point(x, y + 4),
            Font = new Font("Segoe UI", 9F), ForeColor = UiTema.MetinSoluk
        };
        private static void Yerlestir(Control kap, Control c, int x, int y)
        { c.Location = new Point(x, y); kap.Controls.Add(c); }
        private static TextBox Kutu(int w) => new()
        { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin };
        /// <summary>
        /// The drop-down width defaults to the box width.
        /// </summary>
        private static ComboBox Combo(int w, int? dropW = null) => new()
        { Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F), DropDownWidth = dropW ?? w };
        /// <summary>
        /// Shows a short date and starts at today.
        /// </summary>
        private static DateTimePicker Picker() => new()
        { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Width = 120, Font = new Font("Segoe UI", 10F) };
    }
}
