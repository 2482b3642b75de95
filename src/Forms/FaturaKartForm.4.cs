/*
 * Recalculates each invoice grid row from its cells into the FaturaKalem held in the row's Tag,
 * and refreshes the row's figures, stock balance and the form totals after each recalculation.
 * Totals are summed only from filled lines; the footer discounts and charges are added to the net,
 * and a scale from FaturaServis.FooterOlcek is applied to ÖTV, ÖİV and KDV and to the per-rate VAT
 * grid. The tax code table is a list of FaturaVergiSatiri shown row for row in _vergiGrid, with
 * amounts taken from the displayed net. The e-invoice strip builds its buttons and status text
 * from the loaded header, _duzelt, and sending saves the invoice first, then writes the returned
 * number back into the header and the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    public sealed partial class FaturaKartForm : BaseKartForm
    {
        // ----- Satır hesabı ---------------------------------------------------

        private void SatirHesapla(DataGridViewRow row)
        {
            // Only rows carrying a FaturaKalem are recalculated; other rows are left untouched.
            if (row.Tag is not FaturaKalem k) return;
            // An empty cell is passed to Sayi as empty text, so the value used is whatever Sayi
            // yields for empty input.
            Sayi(row.Cells["miktar"].Value?.ToString() ?? "", out var miktar);
            Sayi(row.Cells["fiyat"].Value?.ToString() ?? "", out var fiyat);
            Sayi(row.Cells["ind"].Value?.ToString() ?? "", out var i1);
            Sayi(row.Cells["ind2"].Value?.ToString() ?? "", out var i2);
            Sayi(row.Cells["ind3"].Value?.ToString() ?? "", out var i3);
            Sayi(row.Cells["kdvo"].Value?.ToString() ?? "", out var kdvO);
            Sayi(row.Cells["otvo"].Value?.ToString() ?? "", out var otvO);
            Sayi(row.Cells["oivo"].Value?.ToString() ?? "", out var oivO);

            k.Adet = miktar;
            k.SatirInd1 = i1;
            k.SatirInd2 = i2;
            k.SatirInd3 = i3;
            k.KdvOran = kdvO;
            k.OtvOran = otvO;
            k.OivOran = oivO;
            k.KdvDahil = _kdvDahil;
            // With VAT-inclusive entry the stored base price has VAT removed: entered 118 at 18%
            // gives 118 / 1.18 = 100. With a rate of zero, or inclusive entry off, the entered
            // price is stored unchanged.
            k.BFiyat = _kdvDahil && kdvO > 0 ? fiyat / (1 + kdvO / 100m) : fiyat;
            // Eğer hücreden geçerli bir birim alındıysa onu kullan, yoksa eski birimi koru
            var satirBirim = row.Cells["birim"].Value?.ToString()?.Trim();
            // A blank unit cell keeps the unit the item already had.
            k.Birim = (!string.IsNullOrEmpty(satirBirim)) ? satirBirim : k.Birim;
            k.Aciklama = row.Cells["acik"].Value?.ToString() ?? "";

            // These values are read only after all the fields above are set, so they reflect the
            // edited quantity, price, discounts and rates.
            row.Cells["net"].Value = k.Net;
            row.Cells["kdvt"].Value = k.KdvTutar;
            row.Cells["toplam"].Value = k.Toplam;
            // Sale price and profit percentage are only shown when the form is not a sales
            // invoice.
            if (!_satis)
            {
                row.Cells["satisf"].Value = k.SatisFiyati > 0 ? k.SatisFiyati.ToString("N2", Tr) : "";
                // Profit is shown only when both prices are positive; a negative profit is drawn
                // in the danger color, otherwise the cell is cleared.
                if (k.SatisFiyati > 0 && k.BFiyat > 0)
                {
                    decimal kar = k.KarYuzde;
                    row.Cells["karyuzde"].Value = kar.ToString("N2", Tr);
                    row.Cells["karyuzde"].Style.ForeColor = kar < 0 ? UiTema.Tehlike : Color.Empty;
                }
                else { row.Cells["karyuzde"].Value = ""; row.Cells["karyuzde"].Style.ForeColor = Color.Empty; }
            }
            // Every row edit re-sums the whole grid through ToplamGuncelle, so totals always
            // follow the latest row.
            if (BakiyeKolonu) BakiyeYaz(row);
            ToplamGuncelle();
        }

        /// <summary>Stoğun depo bakiyeleri — aynı stok için ikinci sorgu yok.</summary>
        private Dictionary<int, decimal>? DepoBakiyeleri(int stokId)
        {
            // Results are cached per stock id, and a failed read is stored as null too, so it is
            // not retried on later calls through this method.
            if (_bakiyeCache.TryGetValue(stokId, out var b)) return b;
            try { b = DepoFisServis.DepoBakiyeleri(stokId); }
            catch { b = null; } // okunamadı
            _bakiyeCache[stokId] = b;
            return b;
        }

        /// <summary>Satırın stoğu depoda ne kadar var.</summary>
        private void BakiyeYaz(DataGridViewRow row)
        {
            // The grid's placeholder new row and grids without a balance column get nothing
            // written.
            if (row.IsNewRow || !_grid.Columns.Contains("bakiye")) return;
            var hucre = row.Cells["bakiye"];
            // Rows without a stock item get an empty balance cell.
            if (row.Tag is not FaturaKalem k || k.StokId <= 0) { hucre.Value = ""; hucre.ToolTipText = ""; hucre.Style.ForeColor = Color.Empty; return; }
            var depolar = DepoBakiyeleri(k.StokId);
            // A null result from DepoBakiyeleri means the read failed, shown as "?".
            if (depolar == null) { hucre.Value = "?"; hucre.ToolTipText = "Bakiye okunamadı"; hucre.Style.ForeColor = Color.Empty; return; }
            int hedef = (_depo.SelectedItem as FaturaTanim)?.Id ?? 0;
            decimal toplam = depolar.Values.Sum();
            // Depo seçiliyken o deponun kendisi — fiş aynı depodan çıkacak
            decimal bakiye = hedef > 0 ? (depolar.TryGetValue(hedef, out var b) ? b : 0m) : toplam;
            hucre.Value = bakiye.ToString("N2", Tr);
            // Balance below the row quantity is drawn in the danger color, otherwise in the
            // success color.
            hucre.Style.ForeColor = bakiye < k.Adet ? UiTema.Tehlike : UiTema.Basari;
            hucre.ToolTipText = (hedef > 0 ? "Seçili depo" : "Depo seçilmedi — tüm depolar")
                + ": " + bakiye.ToString("N2", Tr) + "\nTüm depolar: " + toplam.ToString("N2", Tr)
                + (bakiye < k.Adet ? "\nYETERSİZ — satırdaki miktar " + k.Adet.ToString("N2", Tr) : "");
        }

        /// <summary>Tüm satırların bakiyesini yeniden yazar.</summary>
        private void TumBakiyeleriYaz()
        {
            foreach (DataGridViewRow r in _grid.Rows) BakiyeYaz(r);
        }

        /// <summary>Dolu satırlar — miktarı ve fiyatı sıfırdan büyük olanlar.</summary>
        private List<FaturaKalem> Kalemler()
        {
            var liste = new List<FaturaKalem>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.IsNewRow) continue;
                // Lines with zero quantity or zero base price are excluded, so they count toward
                // neither totals nor the VAT breakdown.
                if (r.Tag is FaturaKalem k && k.Adet > 0 && k.BFiyat > 0) liste.Add(k);
            }
            return liste;
        }

        // ----- Toplamlar ------------------------------------------------------

        private void ToplamGuncelle()
        {
            var kalemler = Kalemler();
            decimal brut = kalemler.Sum(k => k.Brut);
            decimal net = kalemler.Sum(k => k.Net);
            decimal otv = kalemler.Sum(k => k.Otv);
            decimal oiv = kalemler.Sum(k => k.Oiv);
            decimal kdvToplam = kalemler.Sum(k => k.KdvTutar);

            // Dipnotta girilen indirim/ek masraflar satır net TOPLAMINA oransal
            // dağıtılır.
            Sayi(_ind1T.Text, out var f1); Sayi(_ind2T.Text, out var f2); Sayi(_ind3T.Text, out var f3);
            Sayi(_ek1T.Text, out var e1); Sayi(_ek2T.Text, out var e2); Sayi(_ek3T.Text, out var e3);
            // Footer is charges minus discounts: charges 50 and discounts 20 give +30 added to the
            // net.
            decimal footer = (e1 + e2 + e3) - (f1 + f2 + f3);
            // The returned scale is applied below to every tax amount and VAT grid column, so
            // taxes follow the footer adjustment.
            decimal olcek = FaturaServis.FooterOlcek(net, footer);

            // The discount field shows only line-level discounts (brut - net); the footer amount
            // goes into the net total instead.
            decimal genel = net + footer;
            decimal otvS = otv * olcek, oivS = oiv * olcek, kdvS = kdvToplam * olcek;
            _tBrut.Text = brut.ToString("N2", Tr);
            _tInd.Text = (brut - net).ToString("N2", Tr);
            _tNet.Text = genel.ToString("N2", Tr);
            _tOtv.Text = otvS.ToString("N2", Tr);
            _tOiv.Text = oivS.ToString("N2", Tr);
            _tKdv.Text = kdvS.ToString("N2", Tr);
            // The grand total is net plus footer plus the scaled taxes, followed by the currency
            // text.
            _tGenel.Text = (genel + otvS + oivS + kdvS).ToString("N2", Tr) + " " + _doviz.Text;

            _kdvGrid.Rows.Clear();
            // One row per VAT rate in ascending order, with base, VAT and total each multiplied by
            // the footer scale.
            foreach (var g in kalemler.GroupBy(k => k.KdvOran).OrderBy(g => g.Key))
                _kdvGrid.Rows.Add(g.Key, g.Sum(k => k.KdvMatrah) * olcek,
                    g.Sum(k => k.KdvTutar) * olcek, g.Sum(k => k.Toplam) * olcek);
            // VergiGridYenile reads its net from _tNet, so it must run after _tNet has been
            // written above.
            VergiGridYenile();
            EkIndirimBilgiGuncelle();
        }

        private void EkIndirimBilgiGuncelle()
        {
            Sayi(_ind1T.Text, out var f1); Sayi(_ind2T.Text, out var f2); Sayi(_ind3T.Text, out var f3);
            Sayi(_ek1T.Text, out var e1); Sayi(_ek2T.Text, out var e2); Sayi(_ek3T.Text, out var e3);
            // Same footer formula as in ToplamGuncelle, shown on its own as information.
            decimal footer = (e1 + e2 + e3) - (f1 + f2 + f3);
            _tEkIndirimBilgi.Text = footer.ToString("N2", Tr);
        }

        // ----- GİB vergi matrahı tablosu -------------------------------------

        private void VergiEkle()
        {
            List<KdvMuafKodu> liste;
            // Codes are requested with an empty search text; a failure is reported and nothing is
            // added.
            try { liste = FaturaServis.KdvMuafAra("", null); }
            catch (Exception ex) { Uyar("Vergi kodu listesi alınamadı: " + ex.Message); return; }
            // A cancelled selection returns null and leaves the table unchanged.
            if (Sec(liste, "Vergi Kodu Seç",
                    ["Kod", "Açıklama", "Oran", "Tip"],
                    x => new[] { x.Kodu, x.Aciklama, x.Oran, KdvMuafKartForm.TipAdi(x.Tip) }) is not { } k) return;
            // The code's rate is held as text and parsed here into the decimal rate.
            Sayi(k.Oran, out var oran);
            _vergiSatirlari.Add(new FaturaVergiSatiri
            {
                VergiId = k.Id, Tip = k.Tip, Kodu = k.Kodu,
                Aciklama = k.Aciklama, Oran = oran
            });
            VergiGridYenile();
        }

        private void VergiSil()
        {
            int idx = _vergiGrid.CurrentRow?.Index ?? -1;
            // Grid rows are added in list order by VergiGridYenile, so the current row index is
            // also the list index.
            if (idx < 0 || idx >= _vergiSatirlari.Count) return;
            _vergiSatirlari.RemoveAt(idx);
            VergiGridYenile();
        }

        private void VergiGridYenile()
        {
            // Each amount is net × rate / 100, using the net parsed back from its displayed text:
            // net 1000 at 20% gives 200.
            Sayi(_tNet.Text, out var net);
            _vergiGrid.Rows.Clear();
            foreach (var s in _vergiSatirlari)
                _vergiGrid.Rows.Add(KdvMuafKartForm.TipAdi(s.Tip), s.Kodu,
                    s.Aciklama, s.Oran, net * s.Oran / 100m);
        }

        // ----- E-Fatura / E-Arşiv -------------------------------------

        private void EfaturaSeridiKur(Control kap)
        {
            var renk = Color.FromArgb(255, 251, 235);
            var serit = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = renk, Padding = new Padding(10, 0, 10, 0) };
            // Draws a 2-pixel line along the strip's bottom edge.
            serit.Paint += (_, e) => e.Graphics.DrawLine(new Pen(Color.FromArgb(245, 158, 11), 2),
                0, serit.Height - 1, serit.Width, serit.Height - 1);

            // Local factory so every label in the strip shares the same top margin for vertical
            // alignment.
            Label Et(string metin, Font font, Color? r = null) => new()
            {
                Text = metin, AutoSize = true, Font = font, ForeColor = r ?? UiTema.MetinSoluk,
                Margin = new Padding(0, 14, 16, 0)
            };

            var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = false, Margin = new Padding(0) };

            var etBaslik = Et("E-Fatura / E-Arşiv:", new Font("Segoe UI", 9.5f, FontStyle.Bold), Color.FromArgb(146, 64, 14));
            var etMod = Et("", new Font("Segoe UI", 9f, FontStyle.Bold), UiTema.Metin);
            ModEtiketiGuncelle(etMod);
            var ipucu = Et("Kaydettikten sonra gönderebilirsiniz.", new Font("Segoe UI", 9f, FontStyle.Italic));
            // The hint is shown only for an invoice that has not been saved yet.
            ipucu.Visible = _duzelt == null;

            _efGonderBtn.Renk = UiTema.Basari; _efGonderBtn.RenkAlt = UiTema.BasariKoyu;
            _efGonderBtn.UstMetin = Color.White; _efGonderBtn.Size = new Size(210, 32); _efGonderBtn.Margin = new Padding(0, 6, 8, 0);
            _efDurumBtn.Renk = Color.FromArgb(37, 99, 235); _efDurumBtn.RenkAlt = Color.FromArgb(29, 78, 216);
            _efDurumBtn.UstMetin = Color.White; _efDurumBtn.Size = new Size(140, 32); _efDurumBtn.Margin = new Padding(0, 6, 8, 0);
            _efNoVerBtn.Renk = Color.FromArgb(13, 148, 136); _efNoVerBtn.RenkAlt = Color.FromArgb(15, 118, 110);
            _efNoVerBtn.UstMetin = Color.White; _efNoVerBtn.Size = new Size(150, 32); _efNoVerBtn.Margin = new Padding(0, 6, 8, 0);
            _efGoruntuBtn.Renk = UiTema.GriButon; _efGoruntuBtn.UstMetin = UiTema.Metin; _efGoruntuBtn.Size = new Size(120, 32); _efGoruntuBtn.Margin = new Padding(0, 6, 8, 0);

            akis.Controls.Add(etBaslik);
            akis.Controls.Add(etMod);
            akis.Controls.Add(ipucu);
            akis.Controls.Add(_efNoVerBtn);
            akis.Controls.Add(_efGonderBtn);
            akis.Controls.Add(_efDurumBtn);
            akis.Controls.Add(_efGoruntuBtn);
            serit.Controls.Add(akis);
            kap.Controls.Add(serit);

            _efGonderBtn.Click += (_, _) => EfaturaGonder();
            _efNoVerBtn.Click += (_, _) => EfaturaNoVer();
            _efDurumBtn.Click += (_, _) => EfaturaDurumSorgula();
            _efGoruntuBtn.Click += (_, _) => EfaturaGoruntule();

            // For an unsaved invoice the send and numbering buttons show but stay disabled; a
            // loaded invoice gets its state from the header, with ilkYukleme set so the database
            // is not read again here.
            if (_duzelt == null)
            {
                _efGonderBtn.Visible = true; _efGonderBtn.Enabled = false;
                _efNoVerBtn.Visible = true; _efNoVerBtn.Enabled = false;
                _efDurumBtn.Visible = false; _efGoruntuBtn.Visible = false;
            }
            else
                EfaturaDurumGuncelle(_duzelt.EFatNo, _duzelt.EDevletDurum,
                    ilkYukleme: true, numaraliBekliyor: _duzelt.EFatNoVerildiGonderilmedi);
        }

        /// <summary>E-fatura alanlarını veritabanından okuyup panele yazar.</summary>
        private void EfaturaAlanlariniGoster()
        {
            // Only a loaded invoice has e-invoice fields to read.
            if (_duzelt == null) return;
            try { FaturaServis.DetayBilgileriOku(_duzelt); }
            catch { return; } // okunmamış — okunmuşmuş gibi göstermeyelim
            EfaturaAlanlariniUygula(_duzelt);
        }

        /// <summary>E-fatura panelini başlık alanlarıyla doldurur.</summary>
        private void EfaturaAlanlariniUygula(FaturaBaslik b)
        {
            KodSec(_efDurum, b.EfaturaDurum);
            // Status 4 or above is treated as sent; EfaturaGonder sets 4 after a real send.
            _efIpucu.SetToolTip(_efDurum, (b.EfaturaDurum ?? 0) >= 4
                ? "Gönderildi." : "Taslak — henüz gönderilmedi.");
            _efFaturaNo.Text = b.EFatNo;
            // Zero or negative is passed as null, which makes KodSec select the first item.
            KodSec(_efDevletDurum, b.EDevletDurum <= 0 ? null : b.EDevletDurum);
            _efIpucu.SetToolTip(_efDevletDurum, b.EDevletDurum == 1
                ? "E-Fatura (alıcı GİB mükellefi)."
                : b.EDevletDurum == 2 ? "E-Arşiv (alıcı GİB mükellefi değil)."
                : "Henüz belirlenmedi — gönderimde VKN'ye göre otomatik saptanır.");
            KodSec(_efFaturaTuru, b.EfatTuru);
            _efIpucu.SetToolTip(_efFaturaTuru, "UBL ProfileID sınıflandırması (Temel/Ticari Fatura vb.).");
            _efIletimYontemi.Text = b.EdevletIletimYontemi;
            _efPostaKutusu.Text = b.EfaturaPkutusu;
            _efRedAciklama.Text = b.RedAciklama;
        }

        private static void KodSec(ComboBox cb, int? id)
        {
            // Matches by Id; with no match or a null id the first item is selected, and an empty
            // combo is left as it is.
            if (id != null)
                foreach (var item in cb.Items)
                    if (item is LookupKod k && k.Id == id.Value)
                    {
                        cb.SelectedItem = item;
                        return;
                    }
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        }

        /// <summary>Açıklaması verilen kaydı seçer; listede yoksa ilk kaydı.</summary>
        private static void VarsayilanSec(ComboBox cb, string tercihEdilenAciklama)
        {
            // Comparison is ordinal and ignores case.
            foreach (var item in cb.Items)
                if (item is LookupKod k && string.Equals(k.Aciklama, tercihEdilenAciklama,
                        StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedItem = item;
                    return;
                }
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        }

        private static void ModEtiketiGuncelle(Label l)
        {
            // The label reflects the test-mode setting at the moment it is called.
            bool test = Efatura.EfaturaServis.TestModuAcik;
            l.Text = test ? "● TEST MODU (İzibiz test portalı)" : "● GERÇEK (GİB'e canlı gider)";
            l.ForeColor = test ? Color.FromArgb(180, 83, 9) : Color.FromArgb(185, 28, 28);
        }

        private void EfaturaDurumGuncelle(string eFatNo, int eDevletDurum,
            bool ilkYukleme = false, bool numaraliBekliyor = false)
        {
            // An invoice with no number is not sent; with a number it is sent unless it is marked
            // as numbered but waiting.
            bool gonderildi = eFatNo.Length > 0 && !numaraliBekliyor;
            _efGonderBtn.Visible = !gonderildi;
            // Gelen e-faturada elle numara verilmez.
            _efNoVerBtn.Visible = eFatNo.Length == 0 && !GelenEFaturaMi();
            _efDurumBtn.Visible = gonderildi;
            _efGoruntuBtn.Visible = true;
            // A number that was assigned but not sent gets its own message.
            if (numaraliBekliyor && eFatNo.Length > 0)
            {
                _efDetayEt.Text = "Numara verildi, henüz GÖNDERİLMEDİ: E-" +
                    (eDevletDurum == 1 ? "Fatura" : "Arşiv") + " — No: " + eFatNo;
                _efDetayEt.ForeColor = Color.FromArgb(180, 83, 9);
            }
            else if (gonderildi)
            {
                DurumYaz("E-" + (eDevletDurum == 1 ? "Fatura" : "Arşiv") + " gönderildi: " + eFatNo);
                _efDetayEt.Text = "Gönderildi: E-" + (eDevletDurum == 1 ? "Fatura" : "Arşiv") + " — No: " + eFatNo;
                _efDetayEt.ForeColor = UiTema.Basari;
            }
            else
            {
                _efDetayEt.Text = "Henüz gönderilmedi — \"Önizle/Yazdır\" ile taslak görünümü kontrol edebilirsiniz.";
                _efDetayEt.ForeColor = UiTema.MetinSoluk;
            }
            // After the first load, each state change re-reads the e-invoice fields from the
            // database.
            if (!ilkYukleme) EfaturaAlanlariniGoster();
        }

        private void EfaturaGonder()
        {
            if (_duzelt == null) return;
            bool test = Efatura.EfaturaServis.TestModuAcik;
            // Any answer other than Yes stops before anything is saved or sent.
            if (Mesaj.Goster(this, test
                    ? "Test modunda İzibiz TEST portalına gönderilecek (GİB'e gitmez, veritabanına yazılmaz). Devam edilsin mi?"
                    : "“" + _duzelt.FatNo + "” faturası GERÇEK GİB'e e-fatura/e-arşiv olarak gönderilecek. Bu işlem geri alınamaz. Devam edilsin mi?\n\n(Test etmek isterseniz: Parametreler → E-Fatura → \"E-Fatura Test Modu\"nu açın.)",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // The invoice is saved first and nothing is sent if saving fails, because sending
            // works from the stored FatId.
            if (!Kaydet()) return;
            try
            {
                UseWaitCursor = true;
                var g = EfaturaPkYenileme.Gonder(this, _duzelt.FatId);
                // A test send only reports the number; the header and panel are not changed.
                if (g.TestModu)
                    DurumYaz("TEST gönderimi başarılı — Fatura No: " + g.FatNo + " (kaydedilmedi).");
                else
                {
                    _duzelt.EFatNo = g.FatNo; _duzelt.EDevletDurum = g.EDevletDurum;
                    // Status 4 marks it sent, and the invoice number is replaced by the e-invoice
                    // number in both the header and the number box.
                    _duzelt.EfaturaDurum = 4; _duzelt.FatNo = g.FatNo;
                    _fatno.Text = g.FatNo;
                    // Called without numaraliBekliyor, so the panel shows the sent state and
                    // re-reads the fields from the database.
                    EfaturaDurumGuncelle(g.FatNo, g.EDevletDurum);
                }
            }
            catch (Exception ex) { Uyar("E-fatura gönderilemedi: " + ex.Message); }
            finally { UseWaitCursor = false; }
        }
    }
}
