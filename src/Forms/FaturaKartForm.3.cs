/*
 * Drives keyboard-first entry on the invoice form: header controls, a customer search popup, a
 * background tax-registration check and per-cell resolution of item lines in the grid. Basla wires
 * everything once. Typing in the customer box restarts the _araBekle timer, which runs
 * CariAramaYap; CariListeKonumla places the results list and CariSec copies the chosen account
 * into the header and starts VknKontrolBaslat. When a grid cell finishes editing, HucreBitti sends
 * it to KodCoz (then Sec and RowDoldur), MuafiyetKoduCoz, NetGirildi or SatirHesapla. Each filled
 * row keeps its FaturaKalem in Tag, and focus changes are posted with BeginInvoke so they run
 * after the current event.
 */
using System.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Fatura. Klavye hızlı-giriş modeli:
///  - Cari alanı üstte; Stok/Hizmet modu fiş türüne göre varsayılanı alır.
///  - Cari ve kalem satırları klavyeyle: ok tuşlarıyla liste gezilir, Enter seçer.
///  - KDV Dahil seçimi ile B.Fiyatı KDV dahil/hariç girilebilir.
/// </summary>
public sealed partial class FaturaKartForm : BaseKartForm
{
    /// <summary>
    /// Adds items and event handlers, so it must run only once per form; a second call would add
    /// the currencies again and double every handler.
    /// </summary>
    private void Basla()
    {
        // Index 0 is TL, which is why the rate box starts disabled a few lines below.
        _doviz.Items.AddRange(new object[] { "TL", "USD", "EUR" });
        _doviz.SelectedIndex = 0;
        _doviz.SelectedIndexChanged += (_, _) =>
        {
            // The exchange rate can only be typed for foreign currencies, and totals are
            // recomputed on every currency change.
            _kur.Enabled = _doviz.Text != "TL";
            ToplamGuncelle();
        };
        _kur.Enabled = false;

        // Stock mode is the starting state until a fiscal type selection switches it through the
        // handler at the end.
        ModAyarla(false);
        _modStok.Click += (_, _) => ModAyarla(false);
        _modHizmet.Click += (_, _) => ModAyarla(true);
        KdvDahilStil();
        _kdvDahilChip.Click += (_, _) => KdvDahilDegistir(!_kdvDahil);

        // VKN/TCKN kutusundan çıkınca temizlenmiş değeri kutuya geri yaz ve
        // e-fatura mükellefi kontrolünü başlat.
        _vdno.Leave += (_, _) =>
        {
            // The text is only reassigned when cleaning changed it, so an already clean number is
            // left untouched before the check starts.
            string temiz = Vkn.Temizle(_vdno.Text);
            if (temiz != _vdno.Text) _vdno.Text = temiz;
            VknKontrolBaslat();
        };

        // Debounce: each keystroke restarts the timer, so the search runs once typing pauses for
        // the timer's interval.
        _cariAra.TextChanged += (_, _) => { _araBekle.Stop(); _araBekle.Start(); };
        // The timer is stopped first so it fires only once per pause rather than repeating.
        _araBekle.Tick += (_, _) => { _araBekle.Stop(); CariAramaYap(); };
        // RowIndex is -1 for a header click, which must not select anything.
        _cariListe.CellClick += (_, e) => { if (e.RowIndex >= 0) CariSec(); };
        _cariListe.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the grid from also moving to the next row on Enter, so the
            // highlighted row is the one selected.
            if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; CariSec(); }
            else if (e.KeyCode == Keys.Escape) { _cariListe.Visible = false; _cariAra.Focus(); e.Handled = true; }
        };

        _cariAra.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Bekleyen otomatik arama henüz çalışmadıysa önce hemen ara; aksi halde doğru kod
                // yazılmış olsa bile "bulunamadı" akışına düşülür
                if (!_cariListe.Visible || _cariListe.Rows.Count == 0) { _araBekle.Stop(); CariAramaYap(); }

                // When the list still has no rows after the forced search, a "not found" prompt is
                // offered only for text of at least 2 characters, the same minimum CariAramaYap
                // needs.
                if (_cariListe.Visible && _cariListe.Rows.Count > 0)
                {
                    if (_cariListe.CurrentCell == null) _cariListe.CurrentCell = _cariListe.Rows[0].Cells[0];
                    CariSec();
                }
                else if (_cariAra.Text.Trim().Length >= 2) CariBulunamadiAcilsinMi(_cariAra.Text.Trim());
                e.Handled = true; e.SuppressKeyPress = true;
            }
            else if (_cariListe.Visible && _cariListe.Rows.Count > 0)
            {
                // Down arrow hands focus to the list on its first row, so the user can keep
                // navigating with the arrows and confirm with Enter.
                if (e.KeyCode == Keys.Down) { _cariListe.Focus(); _cariListe.CurrentCell = _cariListe.Rows[0].Cells[0]; e.Handled = true; }
            }
        };

        // Fiş türü değişince Stok/Hizmet modu o türe göre ayarlansın
        _fistur.SelectedIndexChanged += (_, _) =>
        {
            // The fiscal type's Id alone decides whether the item grid resolves codes as stock or
            // as service accounts.
            if (_fistur.SelectedItem is FisTur ft) ModAyarla(FaturaServis.HizmetTuru(ft.Id));
        };
    }

    /// <summary>Stok/Hizmet modunu değiştirir.</summary>
    private void ModAyarla(bool hizmet)
    {
        // KodCoz reads this flag to choose between the service-account search and the stock
        // search.
        _hizmetMod = hizmet;

        // Local helper shared by both buttons; Invalidate is called because changing colour
        // properties alone does not repaint the custom button.
        void Stil(PosButton b, bool aktif)
        {
            b.Renk = aktif ? UiTema.Basari : UiTema.GriButon;
            b.RenkAlt = aktif ? UiTema.BasariKoyu : UiTema.GriButon;
            b.UstMetin = aktif ? Color.White : UiTema.Metin;
            b.Invalidate();
        }
        Stil(_modStok, !hizmet);
        Stil(_modHizmet, hizmet);
    }

    /// <summary>
    /// Flips VAT-inclusive mode, restyles the chip and updates every filled row: the row's
    /// FaturaKalem gets the new flag, its price cell is rewritten from GorunenFiyat and the row is
    /// recalculated, so the same item shows its price with or without VAT.
    /// </summary>
    private void KdvDahilDegistir(bool acik)
    {
        _kdvDahil = acik;
        KdvDahilStil();
        // Grid'deki fiyatları seçili moda göre yeniden yaz ve satırları yeniden hesapla
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            // Rows without a resolved item have no stored price to convert, so their typed values
            // stay as they are.
            if (r.Tag is not FaturaKalem k) continue;
            k.KdvDahil = _kdvDahil;
            // A zero or negative price is shown as an empty cell; otherwise up to four decimals
            // are written using Tr formatting.
            r.Cells["fiyat"].Value = k.GorunenFiyat > 0 ? k.GorunenFiyat.ToString("0.####", Tr) : "";
            SatirHesapla(r);
        }
    }

    private void KdvDahilStil()
    {
        Color on = Color.FromArgb(245, 158, 11);
        _kdvDahilChip.Renk = _kdvDahil ? on : UiTema.GriButon;
        _kdvDahilChip.RenkAlt = _kdvDahil ? Color.FromArgb(217, 119, 6) : UiTema.GriButon;
        _kdvDahilChip.UstMetin = _kdvDahil ? Color.White : UiTema.Metin;
        _kdvDahilChip.Invalidate();
        // Kolonlar henüz oluşturulmadıysa başlık ayarı atlanır
        if (_grid.Columns.Count > 0)
            _grid.Columns["fiyat"].HeaderText = _kdvDahil ? "B.Fiyat (KDV Dahil)" : "Birim Fiyat";
    }

    private void CariAramaYap()
    {
        try
        {
            string q = _cariAra.Text.Trim();
            // Old results are cleared first so the list never mixes rows from two searches.
            _cariListe.Rows.Clear();
            // Az önce seçilen carinin kodu kutuya yazıldığında liste yeniden açılmasın
            if (q.Length < 2 || q == _sonSecilenKod)
            {
                // CariSec writes the chosen code into this box, which restarts the timer;
                // comparing with _sonSecilenKod stops that write from reopening the list.
                _cariListe.Visible = false;
                return;
            }

            foreach (FaturaCari c in FaturaServis.CariAra(q))
            {
                // The second column shows the description, or the title when the description is
                // empty; the row's Tag keeps the account object that CariSec reads back.
                int i = _cariListe.Rows.Add(c.Kodu,
                    c.Aciklama.Length > 0 ? c.Aciklama : c.Unvan, c.Unvan, c.VdNo);
                _cariListe.Rows[i].Tag = c;
            }
            // The list is positioned before it is made visible, so it never appears at its old
            // spot.
            if (_cariListe.Rows.Count > 0) CariListeKonumla();
            _cariListe.Visible = _cariListe.Rows.Count > 0;
        }
        catch (Exception ex)
        {
            // A failed search is reported in the status line instead of raising, so typing can
            // continue.
            DurumYaz("Cari arama hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Cari arama sonucu listesini cari kutusunun hemen altına konumlar; altta yer yoksa
    /// kutunun üstüne alır.
    /// </summary>
    private void CariListeKonumla()
    {
        // Places the results popup just below the search box, or above it when there is no room
        // below.
        Control? host = _cariListe.Parent;
        if (host == null) return;
        // The box and the list can sit in different containers, so the box position goes to screen
        // coordinates through its own parent and then into the host's client coordinates.
        Point p = host.PointToClient(_cariAra.Parent!.PointToScreen(_cariAra.Location));
        // Clamps x to the host's width: with host width 800, list width 300 and the box at x=650,
        // x becomes min(650, 500) = 500.
        int x = Math.Max(0, Math.Min(p.X, host.ClientSize.Width - _cariListe.Width));
        int y = p.Y + _cariAra.Height + 2;
        // Flips above only if it overflows at the bottom and fits at the top: host height 600,
        // list 250, box at y=400 and height 24 give y=426, 676 > 600 and 400-252=148 ≥ 0, so y
        // becomes 148.
        if (y + _cariListe.Height > host.ClientSize.Height && p.Y - _cariListe.Height - 2 >= 0)
            y = p.Y - _cariListe.Height - 2;
        _cariListe.Location = new Point(x, y);
        // BringToFront draws the popup over sibling controls it overlaps.
        _cariListe.BringToFront();
    }

    /// <param name="secilen">Verilirse listeden bakılmadan doğrudan bu cari seçilir.</param>
    private void CariSec(FaturaCari? secilen = null)
    {
        // Picks the account from the argument, then the list's current row, then its first row; a
        // row whose Tag is not a FaturaCari yields null and nothing changes.
        FaturaCari? c = secilen
            ?? ((_cariListe.CurrentRow ?? (_cariListe.Rows.Count > 0 ? _cariListe.Rows[0] : null))?.Tag as FaturaCari);
        if (c == null) return;
        _secilenCariId = c.HesapId;
        // The code is remembered before it is written into the search box below, so the search
        // that the write triggers is suppressed.
        _sonSecilenKod = c.Kodu;
        _unvan.Text = c.Unvan;
        _vd.Text = c.Vd;
        _vdno.Text = c.VdNo;
        _adres1.Text = c.Adres1;
        _adres2.Text = c.Adres2;
        _firma.Text = c.Aciklama.Length > 0 ? c.Aciklama : c.Unvan;
        // The search box ends up showing the chosen code rather than the typed text.
        _cariAra.Text = c.Kodu;
        _araBekle.Stop();  // kod yazılınca başlayan bekleyen aramayı iptal et
        _cariListe.Visible = false;
        DurumYaz($"Cari: {c.Kodu} — {c.Unvan}");
        // The selected account brings its own tax number, so the registration check is run again
        // for it.
        VknKontrolBaslat();

        // Odağı, süren olay bittikten sonra kalem grid'ine gönder
        BeginInvoke(() => _grid.Focus());
    }

    /// <summary>
    /// Aranan kodla cari hesap bulunamayınca yeni cari hesap açılıp açılmayacağını sorar;
    /// açılırsa yeni cari seçilir.
    /// </summary>
    private void CariBulunamadiAcilsinMi(string q)
    {
        // Only a Yes answer continues; any other result leaves the form unchanged.
        if (Mesaj.Goster(this, $"\"{q}\" için eşleşen cari hesap bulunamadı.\nYeni cari hesap açmak ister misiniz?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        using CariKartForm frm = new(0, new CariOnDoldur(q, "", "", ""), 120);
        // A cancelled form or one that saved no account id leaves the current selection as it was.
        if (frm.ShowDialog(this) != DialogResult.OK || frm.SonHesapId <= 0) return;

        // The new account is reloaded through the service and passed straight to CariSec, which
        // skips the results list.
        FaturaCari? y = FaturaServis.CariGetir(frm.SonHesapId);
        if (y != null) CariSec(y);
    }

    /// <summary>VKN/TCKN girildiğinde GİB'e sorup bu mükellefin e-fatura mı e-arşiv mi olduğunun daha
    /// olası olduğunu arka planda kontrol edip gösterir.</summary>
    private void VknKontrolBaslat()
    {
        // Shows in the label whether the entered tax number is registered for e-invoicing, running
        // the query on a background task.
        string vkn = Vkn.Temizle(_vdno.Text);
        if (vkn.Length == 0) { _efMukellefEt.Text = "VKN/TCKN girilmedi."; _efMukellefEt.ForeColor = UiTema.MetinSoluk; return; }
        // Without a selected branch nothing is queried and the label keeps its previous text.
        if (_sube.SelectedItem is not FaturaTanim sube) return;

        _efMukellefEt.Text = "GİB'de kontrol ediliyor…";
        _efMukellefEt.ForeColor = UiTema.MetinSoluk;
        // The branch id and cleaned number are copied into locals so the background task never
        // reads UI controls.
        int subeId = sube.Id;
        _ = Task.Run(() =>
        {
            bool? mukellef; string? hata;
            // The service returns true for registered, false for not registered, or null with an
            // error text; an exception is turned into the null case with its message.
            try { (mukellef, hata) = EfaturaServis.VknMukellefMi(subeId, vkn); }
            catch (Exception ex) { mukellef = null; hata = ex.Message; }
            // A closed form cannot accept BeginInvoke; the try below covers a form that closes
            // between this check and the call.
            if (IsDisposed) return;
            try
            {
                // Label updates are posted back to the UI thread, since controls may only be
                // changed there.
                BeginInvoke(() =>
                {
                    if (mukellef == true) { _efMukellefEt.Text = "Muhtemelen: E-FATURA (VKN GİB'de kayıtlı mükellef)"; _efMukellefEt.ForeColor = UiTema.Basari; }
                    else if (mukellef == false) { _efMukellefEt.Text = "Muhtemelen: E-ARŞİV (VKN GİB'de kayıtlı değil)"; _efMukellefEt.ForeColor = Color.FromArgb(180, 83, 9); }
                    else { _efMukellefEt.Text = "Kontrol edilemedi: " + (hata ?? "bilinmeyen hata"); _efMukellefEt.ForeColor = UiTema.Tehlike; }
                });
            }
            catch { /* form kapanmış olabilir */ }
        });
    }

    /// <summary>
    /// Dispatches a finished cell edit by column name; header rows (negative index) and the grid's
    /// empty new row are ignored, as are columns not listed here.
    /// </summary>
    private void HucreBitti(int satir, int kolon)
    {
        if (satir < 0) return;
        string ad = _grid.Columns[kolon].Name;
        DataGridViewRow r = _grid.Rows[satir];
        if (r.IsNewRow) return;

        // Code and name cells both resolve the line item through KodCoz.
        if (ad is "kod" or "ad") KodCoz(r, r.Cells[ad].Value?.ToString() ?? "");
        else if (ad == "net") NetGirildi(r);
        else if (ad == "tevkod") MuafiyetKoduCoz(r, r.Cells[ad].Value?.ToString() ?? "");
        else if (ad is "miktar" or "fiyat" or "birim" or "ind" or "ind2" or "ind3" or "kdvo" or "otvo" or "oivo" or "acik")
            SatirHesapla(r);
    }

    /// <summary>Enter: aktif alandan sonraki görünür alana atlar; kod/ad alanında yalnızca düzenlemeyi bitirir.</summary>
    private bool GridEnter()
    {
        // Returns false when there is no current cell so the caller can fall back to default key
        // handling; true means Enter was consumed.
        if (_grid.CurrentCell == null) return false;
        string ad = _grid.Columns[_grid.CurrentCell.ColumnIndex].Name;
        int ri = _grid.CurrentCell.RowIndex;
        // EndEdit commits the typed value first, so the cell-end handling runs before the focus
        // moves.
        _grid.EndEdit();
        if (ad is "kod" or "ad") return true;  // arama hücre düzenlemesi bitince yapılır

        // A column not in SiraAlanlar gives -1, which later sends focus to the next row's code
        // cell.
        int idx = Array.IndexOf(SiraAlanlar, ad);
        // The move is posted so it runs after the edit has finished; changing CurrentCell in the
        // middle of it can fail.
        BeginInvoke(() =>
        {
            // The row index is checked again because rows may have been added or removed before
            // the posted call runs.
            if (ri < 0 || ri >= _grid.Rows.Count) return;
            // With idx=2 and fields 3 and 4 hidden, the loop below advances hedef to 5.
            int hedef = idx + 1;
            // Gizli alanları atla; hiçbiri kalmadıysa bir sonraki satırın koduna geç
            while (hedef < SiraAlanlar.Length && !_grid.Columns[SiraAlanlar[hedef]].Visible) hedef++;
            // Without a visible field to the right, focus goes to the next row's code cell; on the
            // last row nothing changes.
            if (idx >= 0 && hedef < SiraAlanlar.Length) _grid.CurrentCell = _grid.Rows[ri].Cells[SiraAlanlar[hedef]];
            else if (ri + 1 < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri + 1].Cells["kod"];
        });
        return true;
    }

    /// <summary>
    /// Down arrow moves to the next row's code cell; it returns false on the new row or the last
    /// row so the grid's own handling applies.
    /// </summary>
    private bool GridAsagi()
    {
        if (_grid.CurrentCell == null) return false;
        int ri = _grid.CurrentCell.RowIndex;
        if (ri < 0 || ri >= _grid.Rows.Count || _grid.Rows[ri].IsNewRow) return false;
        // The edit is committed before the posted move, and the row count is checked again when
        // the move runs.
        if (ri + 1 < _grid.Rows.Count) { _grid.EndEdit(); BeginInvoke(() =>
        {
            if (ri + 1 < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri + 1].Cells["kod"];
        }); return true; }
        return false;
    }

    /// <summary>Satırdaki kodu/adı, moda göre stok ya da hizmet hesabı olarak çözer ve satırı doldurur.</summary>
    private void KodCoz(DataGridViewRow row, string q)
    {
        q = q.Trim();
        // A row that already holds an item whose barcode or name equals the text (ignoring case),
        // or text equal to the last resolved value, is not looked up again.
        if (q.Length == 0) return;
        // Aynı barkodu/adı tekrar tekrar aramamak için — bkz. _sonKodCozulen
        if (row.Tag is FaturaKalem mevcutKalem
            && (mevcutKalem.Barkod.Equals(q, StringComparison.OrdinalIgnoreCase)
                || mevcutKalem.Adi.Equals(q, StringComparison.OrdinalIgnoreCase)
                || _sonKodCozulen == q))
            return;

        try
        {
            if (_hizmetMod)
            {
                List<FaturaCari> liste = FaturaServis.HizmetHesapAra(q);
                FaturaCari? h = Sec(liste, "Hesap Seç", new[] { "Kod", "Hesap Adı", "VD No" },
                    x => new[] { x.Kodu, x.Unvan, x.VdNo });
                // The service-account line uses StokId -1 with the account id, stores the typed
                // text as its barcode, and takes unit ADET.
                if (h == null) { Uyar("Hesap bulunamadı: " + q); return; }
                // Hizmet/diğer-hesap modunda varsayılan KDV %0
                RowDoldur(row, new FaturaKalem
                {
                    StokId = -1, HesapId = h.HesapId, Adi = h.Unvan, Barkod = q,
                    Birim = "ADET", KdvOran = 0m,
                });
            }
            else
            {
                List<FaturaStok> liste = FaturaServis.StokAra(q, true);
                FaturaStok? s = Sec(liste, "Stok Seç", new[] { "Barkod", "Kod", "Stok Adı", "Alış Fiyatı", "Satış Fiyatı", "Birim" },
                    x => new[] { x.Barkod, x.Kodu, x.Adi, (x.SonAlisF > 0 ? x.SonAlisF : x.Maliyet).ToString("N2", Tr), x.SFiyat1.ToString("N2", Tr), x.Birim });
                if (s == null) { Uyar("Stok bulunamadı: " + q); return; }
                // The VAT rate is the stock's sales or purchase rate depending on _satis. A
                // purchase price falls back from last purchase price to cost to sales price:
                // SonAlisF 0 and Maliyet 8.5 give 8.5.
                RowDoldur(row, new FaturaKalem
                {
                    StokId = s.StokId, Barkod = s.Barkod, Kodu = s.Kodu, Adi = s.Adi, Birim = s.Birim,
                    KdvOran = _satis ? s.SatisKdv : s.AlisKdv,
                    OtvOran = s.OtvOran, OivOran = s.OivOran,
                    KdvDahil = _kdvDahil,
                    BFiyat = _satis ? s.SFiyat1 : (s.SonAlisF > 0 ? s.SonAlisF : (s.Maliyet > 0 ? s.Maliyet : s.SFiyat1)),
                    // Stok kartındaki satış fiyatı bilgileri
                    SatisFiyati = s.SFiyat1,
                    SatisFiyatiKdvDahil = s.SFiyat1Kdv,
                    SatisKdvOran = s.SatisKdv,
                });
            }
            // The text is remembered only after a successful fill, so a failed lookup is tried
            // again on the next edit.
            _sonKodCozulen = q;
        }
        catch (Exception ex) { Uyar("Arama hatası: " + ex.Message); }
    }

    /// <summary>Satırdaki muafiyet/tevkifat kodunu çözer; kodun oranı/tipiyle kalemin kendi alanlarını doldurur</summary>
    private void MuafiyetKoduCoz(DataGridViewRow row, string q)
    {
        // Applies an exemption or withholding code to the row's item; rows without an item are
        // ignored.
        if (row.Tag is not FaturaKalem k) return;
        q = q.Trim();
        // An emptied cell clears all five exemption and withholding fields on the item and both
        // display cells.
        if (q.Length == 0)
        {
            k.TevOran = ""; k.TevKanunKodu = ""; k.TevKanunAciklama = ""; k.KdvSizlikKodu = ""; k.KdvMuafAciklama = "";
            row.Cells["tevkod"].Value = "";
            row.Cells["tevacik"].Value = "";
            return;
        }
        // Re-entering the code that is already shown does not search again.
        if (string.Equals(k.MuafKoduGoster, q, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            List<KdvMuafKodu> liste = FaturaServis.KdvMuafAra(q);
            KdvMuafKodu? s = Sec(liste, "Muafiyet / Tevkifat Kodu Seç", new[] { "Kod", "Açıklama", "Oran", "Tip" },
                x => new[] { x.Kodu, x.Aciklama, x.Oran, KdvMuafKartForm.TipAdi(x.Tip) });
            if (s == null) { Uyar("Muafiyet kodu bulunamadı: " + q); return; }

            // Tip 0 forces the VAT cell to 0 and stores an exemption code. Tip 2 stores the ratio
            // text. Tips 3 and 4 write the rate into the ÖTV or ÖİV cell only when it parses as a
            // number. Every other tip keeps just the code and description.
            switch (s.Tip)
            {
                case 0:  // KDV muafiyeti
                    row.Cells["kdvo"].Value = "0";
                    k.KdvSizlikKodu = s.Kodu;
                    k.KdvMuafAciklama = s.Aciklama;
                    break;
                case 2:  // tevkifat
                    k.TevOran = s.Oran;  // "9/10","5/10" gibi oran metni
                    k.TevKanunKodu = s.Kodu;
                    k.TevKanunAciklama = s.Aciklama;
                    break;
                case 3:  // ÖTV
                    if (Sayi(s.Oran, out decimal oo)) row.Cells["otvo"].Value = oo.ToString("0.##", Tr);
                    k.TevKanunKodu = s.Kodu;
                    k.TevKanunAciklama = s.Aciklama;
                    break;
                case 4:  // ÖİV
                    if (Sayi(s.Oran, out decimal oi)) row.Cells["oivo"].Value = oi.ToString("0.##", Tr);
                    k.TevKanunKodu = s.Kodu;
                    k.TevKanunAciklama = s.Aciklama;
                    break;
                default:
                    k.TevKanunKodu = s.Kodu;
                    k.TevKanunAciklama = s.Aciklama;
                    break;
            }
            // The display cells are refreshed from the item, then the row is recalculated so any
            // rate written above takes effect.
            row.Cells["tevkod"].Value = k.MuafKoduGoster;
            row.Cells["tevacik"].Value = k.MuafAciklamaGoster;
            SatirHesapla(row);
        }
        catch (Exception ex) { Uyar("Muafiyet kodu arama hatası: " + ex.Message); }
    }

    /// <summary>Tek sonuç varsa hiç sormadan onu döndürür; birden fazlaysa arama tablosu gösterip seçtirir.</summary>
    private T? Sec<T>(List<T> liste, string baslik, string[] kolonlar, Func<T, string[]> hucre) where T : class
    {
        // An empty list returns null, which callers report as "not found".
        if (liste.Count == 0) return null;
        if (liste.Count == 1) return liste[0];

        // Each item is paired with its display cells; the dialog returns the object, which is cast
        // back to T, and a cancelled dialog gives null.
        using var dlg = new SecimDialog(baslik, kolonlar, liste.Select(x => (secim: (object)x, hucre: hucre(x))).ToList());
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.Secilen as T : null;
    }

    /// <summary>
    /// Stores the resolved item in the row's Tag and writes all its values into the cells. Quantity
    /// and price typed before the code was resolved override the item's defaults, but only when
    /// positive.
    /// </summary>
    private void RowDoldur(DataGridViewRow row, FaturaKalem k)
    {
        // Kullanıcının barkoddan önce yazdığı miktar/fiyat korunsun
        if (Sayi(row.Cells["miktar"].Value?.ToString() ?? "", out decimal miktar) && miktar > 0)
            k.Adet = miktar;
        // A positive price already typed in the row overrides the default price set when the code
        // was resolved.
        if (Sayi(row.Cells["fiyat"].Value?.ToString() ?? "", out decimal fiyat) && fiyat > 0)
            k.BFiyat = fiyat;
        // Satırda önceden bir kalem varsa orijinal adedi kaybetmemek için — bkz. FaturaKalem.OrijinalAdet
        if (row.Tag is FaturaKalem onceki && onceki.OrijinalAdet > 0)
            k.OrijinalAdet = onceki.OrijinalAdet;

        // The code cell keeps the typed text when the item has no barcode, so the user still sees
        // what was entered.
        row.Tag = k;
        row.Cells["kod"].Value = k.Barkod.Length > 0 ? k.Barkod : row.Cells["kod"].Value;
        row.Cells["ad"].Value = k.Adi;
        row.Cells["miktar"].Value = k.Adet.ToString("0.###", Tr);
        row.Cells["birim"].Value = k.Birim;
        row.Cells["fiyat"].Value = k.BFiyat > 0 ? k.BFiyat.ToString("0.####", Tr) : "";
        row.Cells["ind"].Value = k.SatirInd1.ToString("0.##", Tr);
        row.Cells["ind2"].Value = k.SatirInd2.ToString("0.##", Tr);
        row.Cells["ind3"].Value = k.SatirInd3.ToString("0.##", Tr);
        row.Cells["kdvo"].Value = k.KdvOran.ToString("0.##", Tr);
        row.Cells["otvo"].Value = k.OtvOran.ToString("0.##", Tr);
        row.Cells["oivo"].Value = k.OivOran.ToString("0.##", Tr);
        row.Cells["tevkod"].Value = k.MuafKoduGoster;
        row.Cells["tevacik"].Value = k.MuafAciklamaGoster;

        SatirHesapla(row);
        // Hücre düzenlemesi sürerken CurrentCell'i doğrudan değiştirmek istisnaya yol açtığı için
        // aktif hücre geçişi ertelenir
        string hedef = IlkGorunurSiradan("miktar");
        int ri = row.Index;
        BeginInvoke(() =>
        {
            if (ri >= 0 && ri < _grid.Rows.Count)
                _grid.CurrentCell = _grid.Rows[ri].Cells[hedef];
        });
    }

    /// <summary>"Net" hücresine girilen tutardan indirimler ters uygulanıp miktara bölünerek satırın birim
    /// fiyatı geriye doğru hesaplanır; KDV dahil modda fiyata KDV eklenir.</summary>
    private void NetGirildi(DataGridViewRow row)
    {
        // Works the unit price backwards from a typed net amount; it needs a resolved item to
        // attach the price to.
        if (row.Tag is not FaturaKalem) { DurumYaz("Önce stok/hizmet seçin — ara toplam satır doluyken girilir."); return; }
        // A missing, non-numeric or non-positive net does not change the price; the row is just
        // recalculated.
        if (!Sayi(row.Cells["net"].Value?.ToString() ?? "", out decimal net) || net <= 0) { SatirHesapla(row); return; }

        Sayi(row.Cells["miktar"].Value?.ToString() ?? "", out decimal miktar);
        // A missing or zero quantity is treated as 1 and written back to the cell, so the division
        // below is defined.
        if (miktar <= 0) { miktar = 1m; row.Cells["miktar"].Value = "1"; }

        Sayi(row.Cells["ind"].Value?.ToString() ?? "", out decimal i1);
        Sayi(row.Cells["ind2"].Value?.ToString() ?? "", out decimal i2);
        Sayi(row.Cells["ind3"].Value?.ToString() ?? "", out decimal i3);
        // Discounts stack multiplicatively: 10% and 5% give 0.9 × 0.95 × 1 = 0.855.
        decimal indirimCarpan = (1m - i1 / 100m) * (1m - i2 / 100m) * (1m - i3 / 100m);
        // A single 100% discount makes the multiplier 0, and no price can be recovered from the
        // net.
        if (indirimCarpan <= 0) { Uyar("İndirim toplamı satırı sıfırlıyor — ara toplamdan fiyat hesaplanamaz."); SatirHesapla(row); return; }

        Sayi(row.Cells["kdvo"].Value?.ToString() ?? "", out decimal kdvo);
        // Net 171 with multiplier 0.855 and quantity 2 gives 171 / 0.855 / 2 = 100 per unit before
        // VAT.
        decimal birden = net / indirimCarpan / miktar;          // indirimler ters uygulanmış KDV hariç birim fiyat
        // In VAT-inclusive mode with a 20% rate, that 100 is shown as 120.
        decimal fiyat = _kdvDahil && kdvo > 0 ? birden * (1m + kdvo / 100m) : birden;  // KDV dahil modda fiyat KDV'li gösterilir

        row.Cells["fiyat"].Value = fiyat.ToString("0.####", Tr);
        // Recalculating from the new price rebuilds the row's net and totals from this price.
        SatirHesapla(row);
    }
}
