/*
 * Runs the entry and edit screen for a stock slip that either moves goods between two branch
 * depots (transfer) or books them into one depot (stock entry, stored as "SAYIM"). The constructor
 * fixes the mode from its arguments: editing a saved slip, copying one into a new slip, or
 * starting a blank slip. Govde builds the header box, the totals bar and the item grid, Yukle then
 * fills the branch boxes and any existing lines, and Kaydet validates the header and sends it with
 * the lines to Ekle or Guncelle. Inside the grid each data row keeps its DepoTransferKalem in
 * row.Tag, and that shared object is what cell edits update, totals sum and saving sends. The
 * _islem string decides which header fields are shown and which are checked on save.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Depo Transfer / Stok Giriş Fişi giriş·düzeltme ekranı.
/// Başlık: İşlem Türü chip'i + Tarih + Evrak No + çıkış/giriş şube-depo.
/// Grid: Barkod→Stok→Açıklama→Miktar→Birim→Fiyat→Toplam. Barkod kolonuna yazılan kod aranır:
/// tek sonuçta stok doğrudan gelir, birden fazlasında seçim ekranı açılır.
/// Grid ipuçları: Enter = sonraki hücre, sonda alt satırın barkodu; Aşağı Ok = alt satırın barkodu;
/// Delete = satır sil.
/// </summary>
public sealed class DepoTransferFisKartForm : BaseKartForm
{
    // Düzeltme modunda düzenlenen kayıtlı fiş.
    readonly DepoTransferBaslik? _duzelt;
    /// <summary>
    /// Çoğalt modu: mevcut bir fiş üzerinden YENİ kayıt aç; alanlar kopyalanmış olarak gelir,
    /// başlık "düzeltme" DEĞİL "yeni fiş" muamelesi görür (kaydet → Ekle, duzelt kalmayacak).
    /// </summary>
    readonly DepoTransferBaslik? _kopyaKaynak;
    /// <summary>
    /// Holds "SAYIM" for stock entry; every other value, "TRANSFER" included, is handled as a
    /// transfer by the title, the chips and Kaydet.
    /// </summary>
    string _islem;
    /// <summary>
    /// Kept as fields so IslemGorunumUygula can hide the exit labels together with their combo
    /// boxes; they exist only after Govde has run.
    /// </summary>
    Label _cSubeLbl, _cDepoLbl;
    PosButton _transferChip, _sayimChip;

    /// <summary>
    /// Read each time the title is needed, so it follows the current _islem; edit takes precedence
    /// over copy, and copy over new.
    /// </summary>
    protected override string EkranBaslik
    {
        get
        {
            if (_duzelt != null) return _islem == "SAYIM" ? "Stok Giriş Fişi Düzelt" : "Depo Transfer Fişi Düzelt";
            if (_kopyaKaynak != null) return _islem == "SAYIM" ? "Stok Giriş Fişi Çoğalt" : "Depo Transfer Fişi Çoğalt";
            return _islem == "SAYIM" ? "Yeni Stok Giriş Fişi" : "Yeni Depo Transfer Fişi";
        }
    }
    /// <summary>
    /// Branch-to-depot pairs loaded once in Yukle; SubeSecildi filters this list each time a branch
    /// changes.
    /// </summary>
    List<SubeDepoOge> _subeDepo = [];

    readonly DateTimePicker _tarih = Picker();
    readonly TextBox _eno = Kutu(160), _aciklama = Kutu(478);
    readonly ComboBox _cSube = Combo(220), _cDepo = Combo(220), _gSube = Combo(220), _gDepo = Combo(220);
    readonly KalemGrid _grid = new();
    readonly Label _tAdet = ToplamKutu(), _tTutar = ToplamKutu(buyuk: true);
    /// <summary>
    /// Last code KodCoz resolved successfully, shared by all rows of the form.
    /// </summary>
    string _sonKodCozulen = "";

    public DepoTransferFisKartForm(DepoTransferBaslik? duzelt, string varsayilanIslem = "TRANSFER",
        DepoTransferBaslik? kopyaKaynak = null)
    {
        _duzelt = duzelt;
        // A copy source is dropped when an edit target is given, so the form is never in both
        // modes at once.
        _kopyaKaynak = duzelt == null ? kopyaKaynak : null;
        // The operation comes from the edited slip first, then from the copy source, and only then
        // from the caller's default.
        _islem = duzelt?.Islem ?? _kopyaKaynak?.Islem ?? varsayilanIslem;
        FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true;
        // İlk açılışta tam ekran
        ClientSize = new Size(980, 680); MinimumSize = new Size(900, 560);
        WindowState = FormWindowState.Maximized;
    }

    protected override Control Govde()
    {
        // L and R are the x positions of the left and right input columns; Y gives the row top,
        // e.g. Y(0)=54 and Y(3)=54+3·32=150.
        const int L = 104, R = 452;
        int Y(int i) => 54 + i * 32;

        var kapsayici = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        // ---- Fiş üst bilgisi: işlem chip'i + tarih/evrak/şube/depo/açıklama kutusu
        var grup = new GroupBox
        {
            Text = "Fiş Bilgileri", Dock = DockStyle.Top, Height = 204,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = UiTema.Metin,
            BackColor = UiTema.Panel, Padding = new Padding(8)
        };
        // The chips are created here rather than in field initializers, so IslemGorunumUygula and
        // IslemSec may only run after Govde.
        _transferChip = Chip("Transfer", _islem != "SAYIM");
        _sayimChip = Chip("Giriş", _islem == "SAYIM");
        _transferChip.Location = new Point(104, 16); _sayimChip.Location = new Point(212, 16);
        _transferChip.Click += (_, _) => IslemSec(false);
        _sayimChip.Click += (_, _) => IslemSec(true);
        grup.Controls.Add(Etiket("İşlem Türü", 12, 16));
        grup.Controls.Add(_transferChip); grup.Controls.Add(_sayimChip);

        grup.Controls.Add(Etiket("Tarih", 12, Y(0))); Yerlestir(grup, _tarih, L, Y(0));
        grup.Controls.Add(Etiket("Evrak No", 360, Y(0))); Yerlestir(grup, _eno, R, Y(0));
        _cSubeLbl = Etiket("Çıkış Şubesi", 12, Y(1)); grup.Controls.Add(_cSubeLbl); Yerlestir(grup, _cSube, L, Y(1));
        _cDepoLbl = Etiket("Çıkış Deposu", 360, Y(1)); grup.Controls.Add(_cDepoLbl); Yerlestir(grup, _cDepo, R, Y(1));
        grup.Controls.Add(Etiket("Giriş Şubesi", 12, Y(2))); Yerlestir(grup, _gSube, L, Y(2));
        grup.Controls.Add(Etiket("Giriş Deposu", 360, Y(2))); Yerlestir(grup, _gDepo, R, Y(2));
        grup.Controls.Add(Etiket("Açıklama", 12, Y(3))); Yerlestir(grup, _aciklama, L, Y(3));
        // Must come after the exit labels and chips above exist, so the initial mode hides or
        // shows the correct fields.
        IslemGorunumUygula();

        // ---- Toplam çubuğu
        var topbar = new Panel
        {
            Dock = DockStyle.Bottom, Height = 40, BackColor = UiTema.Panel
        };
        topbar.Controls.Add(new Label { Text = "Toplam Adet", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f), Location = new Point(8, 12) });
        _tAdet.Location = new Point(100, 6); topbar.Controls.Add(_tAdet);
        topbar.Controls.Add(new Label { Text = "Toplam Tutar", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f), Location = new Point(260, 12) });
        _tTutar.Location = new Point(360, 4); topbar.Controls.Add(_tTutar);

        // ---- Grid
        GridKur();
        _grid.Dock = DockStyle.Fill;

        // Fill önce eklenir; üst ve alt paneller kendi yerini alır, grid kalan alanı doldurur
        kapsayici.Controls.Add(_grid);
        kapsayici.Controls.Add(topbar);
        kapsayici.Controls.Add(grup);
        return kapsayici;
    }

    void GridKur()
    {
        // The grid's trailing new row is where fresh lines are typed; the save warning points the
        // user to it.
        _grid.AllowUserToAddRows = true;
        _grid.AllowUserToDeleteRows = true;
        _grid.RowHeadersVisible = true;
        _grid.RowHeadersWidth = 24;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9.5f);
        // Cells open for editing on a keystroke or F2 only, so moving with Enter and the arrows
        // does not open editors.
        _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;

        // FillWeight values are relative widths (they add up to 84); the name and total columns
        // are read-only because the code fills them.
        Cpr("barkod", "Barkod", 12, false, DataGridViewContentAlignment.MiddleLeft);
        Cpr("ad", "Stok Adı", 24, true, DataGridViewContentAlignment.MiddleLeft);
        Cpr("acik", "Açıklama", 16, false, DataGridViewContentAlignment.MiddleLeft);
        Cpr("miktar", "Fiş Miktar", 8, false, DataGridViewContentAlignment.MiddleRight);
        Cpr("birim", "Birim", 6, false, DataGridViewContentAlignment.MiddleCenter);
        Cpr("fiyat", "Fiş Birim Fiyat", 9, false, DataGridViewContentAlignment.MiddleRight);
        Cpr("toplam", "Toplam", 9, true, DataGridViewContentAlignment.MiddleRight, fmt: "N2");

        // Every committed cell edit, including one forced by EndEdit elsewhere, goes through
        // HucreBitti.
        _grid.CellEndEdit += (_, e) => HucreBitti(e.RowIndex, e.ColumnIndex);
        _grid.UserDeletedRow += (_, _) => ToplamGuncelle();
        _grid.EnterIsle = GridEnter;
        _grid.AsagiIsle = GridAsagi;
        // Delete: düzenleme modunda değilken seçili kalemi siler
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Delete || _grid.IsCurrentCellInEditMode) return;  // düzenlemede Delete hücre metnine kalır
            var row = _grid.CurrentRow;
            if (row == null || row.IsNewRow) return;
            // Removing a row in code does not raise UserDeletedRow, so the totals are refreshed
            // here by hand.
            _grid.Rows.Remove(row);
            ToplamGuncelle();
            e.Handled = true;
        };
    }

    void HucreBitti(int satir, int kolon)
    {
        // Guard against header or invalid indexes.
        if (satir < 0) return;
        var col = _grid.Columns[kolon].Name;
        var row = _grid.Rows[satir];
        if (row.IsNewRow) return;
        // A barcode edit is resolved into a stock item; no separate recalculation is needed
        // because RowDoldur already runs SatirHesapla.
        if (col == "barkod") { KodCoz(row, row.Cells["barkod"].Value?.ToString() ?? ""); return; }
        // Only user-editable value columns trigger a recalculation; the read-only name and total
        // cells never end an edit.
        if (col is "miktar" or "fiyat" or "birim" or "acik") SatirHesapla(row);
    }

    // ---------------- klavye: Enter (fiş girişi akışı) ----------------
    // Hücre değişimi BeginInvoke ile ertelenir; tuş işlenirken CurrentCell değiştirilmez.

    /// <summary>Barkod→Açıklama→Miktar→Birim→Fiyat; sonda bir alt satırın Barkod hücresine gider.</summary>
    bool GridEnter()
    {
        // Returning false hands Enter back to the grid's default behaviour.
        if (_grid.CurrentCell == null) return false;
        var col = _grid.Columns[_grid.CurrentCell.ColumnIndex].Name;
        var ri = _grid.CurrentCell.RowIndex;
        // Commits the open editor first, which runs HucreBitti and possibly a stock lookup before
        // the cursor moves.
        _grid.EndEdit();
        // Returns true so the default Enter does not also move the cursor after RowDoldur has
        // queued its own move.
        if (col == "barkod") return true;  // KodCoz imleci Miktar/Fiyat'a taşıyor
        // Example: Enter in "miktar" (index 2) goes to "birim"; in "fiyat" (the last entry) or a
        // column not in the list (index -1) it goes to the next row's barcode.
        var sira = new[] { "barkod", "acik", "miktar", "birim", "fiyat" };
        var idx = Array.IndexOf(sira, col);
        BeginInvoke(() =>
        {
            // The row set may have changed before the queued call runs, so the index is checked
            // again.
            if (ri < 0 || ri >= _grid.Rows.Count) return;
            if (idx >= 0 && idx < sira.Length - 1) { _grid.CurrentCell = _grid.Rows[ri].Cells[sira[idx + 1]]; return; }
            if (ri + 1 < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri + 1].Cells["barkod"];
        });
        return true;
    }

    /// <summary>
    /// Aşağı Ok: bir alt satırın Barkod hücresine geçer. Yeni-satırda ve son satırda false döner;
    /// o durumda grid'in varsayılan davranışı işler.
    /// </summary>
    bool GridAsagi()
    {
        if (_grid.CurrentCell == null) return false;
        var ri = _grid.CurrentCell.RowIndex;
        // A current cell on the trailing new row lets the grid handle Down itself.
        if (ri < 0 || ri >= _grid.Rows.Count || _grid.Rows[ri].IsNewRow) return false;
        // On the last real row ri+1 is the new row, since Rows.Count includes it, so the cursor
        // lands in the new row's barcode cell.
        if (ri + 1 >= _grid.Rows.Count) return false;  // son satır: varsayılan davranış
        _grid.EndEdit();
        BeginInvoke(() => { if (ri + 1 < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri + 1].Cells["barkod"]; });
        return true;
    }

    // ---------------- satır doldurma ----------------
    void KodCoz(DataGridViewRow row, string q)
    {
        // Leading and trailing spaces are ignored, and a blank code leaves the row as it is.
        q = q.Trim();
        if (q.Length == 0) return;
        var mevcut = row.Tag as DepoTransferKalem;
        // A row that already holds an item is not searched again if the typed text matches its
        // barcode ignoring case, or equals the last code this form resolved.
        if (mevcut != null && (mevcut.Barkod.Equals(q, StringComparison.OrdinalIgnoreCase) || _sonKodCozulen == q)) return;
        try
        {
            var sonuclar = FaturaServis.StokAra(q, false);
            // None found gives null, one result is used directly, and several open the picker;
            // cancelling the picker also gives null and shows the not-found warning.
            var s = Sec(sonuclar, "Stok Seç", ["Barkod", "Kod", "Stok Adı", "Maliyet", "Birim"],
                x => [x.Barkod, x.Kodu, x.Adi, x.Maliyet.ToString("N2", Tr), x.Birim]);
            if (s == null) { Uyar("Stok bulunamadı: " + q); return; }
            RowDoldur(row, new DepoTransferKalem
            {
                StokId = s.StokId, Barkod = s.Barkod, StokAdi = s.Adi, Birim = s.Birim,
                BirimFiyat = s.Maliyet > 0 ? s.Maliyet : (s.SonAlisF > 0 ? s.SonAlisF : s.SFiyat1)
            });
            // Stored only after a successful fill, so failed lookups can be retried with the same
            // text.
            _sonKodCozulen = q;
        }
        catch (Exception ex) { Uyar("Arama hatası: " + ex.Message); }
    }

    /// <summary>Tek sonuçta doğrudan döner, birden fazlasında seçim ekranı açar.</summary>
    T? Sec<T>(List<T> liste, string baslik, string[] kolonlar, Func<T, string[]> hucre) where T : class
    {
        if (liste.Count == 0) return null;
        if (liste.Count == 1) return liste[0];
        // Each result is paired with its display cells; the dialog returns the paired object
        // through Secilen, cast back to T.
        using var d = new SecimDialog(baslik, kolonlar, liste.Select(x => (x: (object)x, hucre(x))).ToList());
        return d.ShowDialog(this) == DialogResult.OK ? d.Secilen as T : null;
    }

    void RowDoldur(DataGridViewRow row, DepoTransferKalem k)
    {
        // A positive quantity or price already typed into the row overrides the values on the new
        // item, so re-resolving a barcode keeps them.
        if (Sayi(row.Cells["miktar"].Value?.ToString() ?? "", out var m) && m > 0) k.Miktar = m;
        if (Sayi(row.Cells["fiyat"].Value?.ToString() ?? "", out var f) && f > 0) k.BirimFiyat = f;
        row.Tag = k;
        // If the stock has no barcode, the text the user typed stays in the cell.
        row.Cells["barkod"].Value = k.Barkod.Length > 0 ? k.Barkod : row.Cells["barkod"].Value;
        row.Cells["ad"].Value = k.StokAdi;
        row.Cells["miktar"].Value = k.Miktar.ToString("0.###", Tr);
        row.Cells["birim"].Value = k.Birim;
        // A zero price leaves the cell empty, and the cursor is then sent to the price column.
        row.Cells["fiyat"].Value = k.BirimFiyat > 0 ? k.BirimFiyat.ToString("0.####", Tr) : "";
        SatirHesapla(row);
        // Fiyatı dolu kalemde Miktar'a, fiyatı boş kalemde Fiyat'a geç
        var hedef = k.BirimFiyat > 0 ? "miktar" : "fiyat";
        var ri = row.Index;
        // Queued with BeginInvoke so the current cell does not change during CellEndEdit; the
        // index check covers rows removed meanwhile.
        BeginInvoke(() => { if (ri >= 0 && ri < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri].Cells[hedef]; });
    }

    void SatirHesapla(DataGridViewRow row)
    {
        // Rows whose barcode was never resolved carry no item and are skipped.
        if (row.Tag is not DepoTransferKalem k) return;
        // Unparsable text gives 0 through TryParse, and a zero quantity keeps the row out of
        // Kalemler and the totals.
        Sayi(row.Cells["miktar"].Value?.ToString() ?? "", out var m);
        Sayi(row.Cells["fiyat"].Value?.ToString() ?? "", out var f);
        k.Miktar = m; k.BirimFiyat = f;
        // A blank unit cell keeps the item's previous unit instead of clearing it.
        k.Birim = row.Cells["birim"].Value?.ToString()?.Trim() is { Length: > 0 } b ? b : k.Birim;
        k.Aciklama = row.Cells["acik"].Value?.ToString() ?? "";
        row.Cells["toplam"].Value = k.Toplam;
        ToplamGuncelle();
    }

    /// <summary>
    /// Returns the same objects held in row.Tag, not copies; rows with no stock id or no positive
    /// quantity are left out.
    /// </summary>
    List<DepoTransferKalem> Kalemler()
    {
        List<DepoTransferKalem> l = [];
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            if (row.Tag is DepoTransferKalem k && k.Miktar > 0 && k.StokId > 0) l.Add(k);
        }
        return l;
    }

    void ToplamGuncelle()
    {
        var l = Kalemler();
        // Both totals come from Kalemler, so lines with zero quantity or no stock count toward
        // neither.
        _tAdet.Text = l.Sum(k => k.Miktar).ToString("N2", Tr);
        _tTutar.Text = l.Sum(k => k.Toplam).ToString("N2", Tr);
    }

    // ---------------- işlem türü ----------------
    void IslemSec(bool sayim)
    {
        // The operation of a saved slip cannot be switched while editing; chip clicks do nothing
        // then.
        if (_duzelt != null) return;
        _islem = sayim ? "SAYIM" : "TRANSFER";
        IslemGorunumUygula();
    }

    /// <summary>Stok giriş modunda çıkış alanları gizli.</summary>
    void IslemGorunumUygula()
    {
        var sayim = _islem == "SAYIM";
        ChipStil(_transferChip, !sayim);
        ChipStil(_sayimChip, sayim);
        // Stock entry has no source side, so both exit labels and boxes are hidden, and Kaydet
        // skips their checks in the same mode.
        _cSubeLbl.Visible = _cDepoLbl.Visible = _cSube.Visible = _cDepo.Visible = !sayim;
    }

    /// <summary>İşlem türü seçimi için yuvarlak chip düğmesi.</summary>
    static PosButton Chip(string metin, bool secili)
    {
        var b = new PosButton
        {
            Text = metin, Size = new Size(100, 28), Yaricap = 14,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        ChipStil(b, secili);
        return b;
    }

    static void ChipStil(PosButton b, bool secili)
    {
        b.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
        b.RenkAlt = secili ? UiTema.VurguKoyu : Color.FromArgb(203, 213, 225);
        b.UstMetin = secili ? Color.White : UiTema.Metin;
        // The button colours are custom properties, so a repaint is requested explicitly.
        b.Invalidate();
    }

    // ---------------- şube → depo dinamik ----------------
    void SubeSecildi(ComboBox sube, ComboBox depo, int seciliDepoId)
    {
        // The depot list is cleared first, so a branch with no depots, or no selection, leaves the
        // box empty.
        depo.Items.Clear();
        if (sube.SelectedItem is not FaturaTanim s) return;
        foreach (var d in _subeDepo.Where(x => x.SubeId == s.Id))
            depo.Items.Add(new FaturaTanim(d.DepoId, d.DepoAdi));
        // Selects the requested depot id, or the first depot of the branch when the id has no
        // match.
        SeciliYap(depo, seciliDepoId);
    }

    // ---------------- yükle / kaydet ----------------
    protected override void Yukle()
    {
        // Loaded before the branch handlers below are attached, because SubeSecildi reads this
        // list.
        _subeDepo = DepoTransferFisServis.SubeDepoListesi();
        var kullanici = Oturum.Kullanici;
        foreach (var s in FaturaServis.Subeler())
        {
            _cSube.Items.Add(s);
            _gSube.Items.Add(s);
        }
        // Attached before any branch is selected, so each SeciliYap call below also fills the
        // matching depot box; copy and new modes pass 0, so the depot falls to an unmatched id.
        _cSube.SelectedIndexChanged += (_, _) => SubeSecildi(_cSube, _cDepo, _duzelt?.CDepoId ?? 0);
        _gSube.SelectedIndexChanged += (_, _) => SubeSecildi(_gSube, _gDepo, _duzelt?.GDepoId ?? 0);

        if (_duzelt != null)
        {
            _tarih.Value = _duzelt.Tarih;
            _eno.Text = _duzelt.Eno;
            _aciklama.Text = _duzelt.Aciklama;
            SeciliYap(_cSube, _duzelt.CSubeId); // → SelectedIndexChanged depo kutusunu doldurur
            SeciliYap(_gSube, _duzelt.GSubeId);
            // Saved lines are put into rows directly with their stored totals, without going
            // through RowDoldur, so no lookup or cursor move takes place.
            foreach (var k in DepoTransferFisServis.Satirlar(_duzelt.DepoFisId))
            {
                var i = _grid.Rows.Add();
                var row = _grid.Rows[i];
                row.Tag = k;
                row.Cells["barkod"].Value = k.Barkod;
                row.Cells["ad"].Value = k.StokAdi;
                row.Cells["acik"].Value = k.Aciklama;
                row.Cells["miktar"].Value = k.Miktar.ToString("0.###", Tr);
                row.Cells["birim"].Value = k.Birim;
                row.Cells["fiyat"].Value = k.BirimFiyat.ToString("0.####", Tr);
                row.Cells["toplam"].Value = k.Toplam;
            }
        }
        else if (_kopyaKaynak != null)
        {
            // Çoğalt: başlık + satırlar kopyalanır, EVRAK NO BOŞ gelir (yeni fişin kendi
            // belge no'su olmalı).
            _eno.Text = "";
            _aciklama.Text = _kopyaKaynak.Aciklama;
            // A source branch id of 0, as a stock-entry slip stores for its exit side, falls back
            // to the user's own branch.
            SeciliYap(_cSube, _kopyaKaynak.CSubeId > 0 ? _kopyaKaynak.CSubeId : kullanici.SubeId);
            SeciliYap(_gSube, _kopyaKaynak.GSubeId > 0 ? _kopyaKaynak.GSubeId : kullanici.SubeId);
            // Satırlar kaynak fişten olduğu gibi yüklenir.
            var kopya = DepoTransferFisServis.Satirlar(_kopyaKaynak.DepoFisId);
            // The loaded item objects become the row tags unchanged and are later sent to Ekle as
            // lines of the new slip; the date stays at today's picker value.
            foreach (var k in kopya)
            {
                var i = _grid.Rows.Add();
                var row = _grid.Rows[i];
                row.Tag = k;
                row.Cells["barkod"].Value = k.Barkod;
                row.Cells["ad"].Value = k.StokAdi;
                row.Cells["acik"].Value = k.Aciklama;
                row.Cells["miktar"].Value = k.Miktar.ToString("0.###", Tr);
                row.Cells["birim"].Value = k.Birim;
                row.Cells["fiyat"].Value = k.BirimFiyat.ToString("0.####", Tr);
                row.Cells["toplam"].Value = k.Toplam;
            }
            DurumYaz($"“{_kopyaKaynak.Eno}” fişinden çoğaltıldı — {kopya.Count} satır. Tarihi/Evrak No'yu kontrol edip kaydedin.");
        }
        else
        {
            SeciliYap(_cSube, kullanici.SubeId);
            SeciliYap(_gSube, kullanici.SubeId);
        }
        // Runs in every mode so the totals bar matches the loaded rows.
        ToplamGuncelle();
    }

    protected override bool Kaydet()
    {
        // Commits a cell still being edited so its value reaches the item through HucreBitti
        // before the lines are gathered.
        _grid.EndEdit();
        var sayim = _islem == "SAYIM";

        FaturaTanim? cSube = null, cDepo = null;
        if (!sayim)
        {
            if (_cSube.SelectedItem is not FaturaTanim cs) { Uyar("Çıkış şubesi seçiniz.", _cSube); return false; }
            if (_cDepo.SelectedItem is not FaturaTanim cd) { Uyar("Çıkış deposu seçiniz.", _cDepo); return false; }
            cSube = cs; cDepo = cd;
        }
        if (_gSube.SelectedItem is not FaturaTanim gSube) { Uyar("Giriş şubesi seçiniz.", _gSube); return false; }
        if (_gDepo.SelectedItem is not FaturaTanim gDepo) { Uyar("Giriş deposu seçiniz.", _gDepo); return false; }
        // cDepo is non-null here because the transfer branch above assigned it or returned.
        if (!sayim && cDepo!.Id == gDepo.Id)
        {
            Uyar("Çıkış ve giriş deposu aynı olamaz.", _gDepo);
            return false;
        }

        var satirlar = Kalemler();
        // Save stops here when Kalemler yields no line with a stock id and a positive quantity.
        if (satirlar.Count == 0) { Uyar("En az bir satır girin (grid'in boş satırına barkod yazın)."); return false; }

        var b = new DepoTransferBaslik
        {
            Islem = _islem,
            Tarih = _tarih.Value.Date,
            CSubeId = sayim ? 0 : cSube!.Id,
            CDepoId = sayim ? 0 : cDepo!.Id,
            GSubeId = gSube.Id,
            GDepoId = gDepo.Id,
            Eno = _eno.Text.Trim(),
            Aciklama = _aciklama.Text.Trim()
        };
        // Copy and new modes both create a new slip; only edit mode updates the existing id.
        if (_duzelt != null) DepoTransferFisServis.Guncelle(_duzelt.DepoFisId, b, satirlar);
        else DepoTransferFisServis.Ekle(b, satirlar);
        return true;
    }

    // Grid içindeki ESC'yi kartın "formu kapat" kısayolundan ayır (düzenleme iptali)
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
        {
            // CancelEdit restores the cell's old value, then EndEdit leaves edit mode, and true
            // consumes the key.
            _grid.CancelEdit();
            _grid.EndEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---------------- küçük yardımcılar ----------------
    static void SeciliYap(ComboBox combo, int id)
    {
        // Each item is cast to FaturaTanim; the first matching id is selected, else the first
        // item, and an empty box stays unselected.
        foreach (FaturaTanim x in combo.Items)
            if (x.Id == id) { combo.SelectedItem = x; return; }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// A dot is turned into a comma before parsing with tr-TR, so "12.5" and "12,5" both give 12.5;
    /// null or blank text gives false and 0.
    /// </summary>
    static bool Sayi(string s, out decimal d) =>
        decimal.TryParse((s ?? "").Trim().Replace('.', ','), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), out d);

    /// <summary>
    /// Labels sit 4 pixels below the y of the control on the same row.
    /// </summary>
    static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, Location = new Point(x, y + 4),
        Font = new Font("Segoe UI", 9f), ForeColor = UiTema.MetinSoluk
    };

    static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    static TextBox Kutu(int w) => new()
    {
        Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin
    };

    static ComboBox Combo(int w) => new()
    {
        Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f)
    };

    static DateTimePicker Picker() => new()
    {
        Format = DateTimePickerFormat.Short, Value = DateTime.Today, Width = 120, Font = new Font("Segoe UI", 10f)
    };

    static Label ToplamKutu(bool buyuk = false) => new()
    {
        Size = new Size(140, 26), TextAlign = ContentAlignment.MiddleRight, BorderStyle = BorderStyle.FixedSingle,
        Text = "0,00", Font = new Font("Segoe UI", buyuk ? 11f : 10f, FontStyle.Bold),
        BackColor = buyuk ? Color.FromArgb(220, 252, 231) : Color.FromArgb(241, 245, 249),
        ForeColor = buyuk ? Color.FromArgb(22, 101, 52) : Color.FromArgb(30, 41, 59)
    };

    void Cpr(string ad, string bas, int w, bool salt, DataGridViewContentAlignment hiz, string? fmt = null)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = ad, HeaderText = bas, FillWeight = w, ReadOnly = salt,
            DefaultCellStyle = { Alignment = hiz }, SortMode = DataGridViewColumnSortMode.NotSortable
        };
        if (fmt != null) c.DefaultCellStyle.Format = fmt;
        // Read-only columns get a grey background to set them apart from editable ones.
        if (salt) c.DefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
        _grid.Columns.Add(c);
    }

    // ---------------- iç sınıflar ----------------
    sealed class KalemGrid : DataGridView
    {
        /// <summary>
        /// Each handler returns true when it took over the key, and false to leave the key to the
        /// grid.
        /// </summary>
        public Func<bool>? EnterIsle, AsagiIsle;
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Enter reaches the grid through this path while a cell is being edited and through
            // ProcessDataGridViewKey otherwise, so both are hooked; modifiers are masked off, so
            // Shift+Enter counts as well.
            if ((keyData & Keys.KeyCode) == Keys.Enter && (EnterIsle?.Invoke() ?? false)) return true;
            return base.ProcessDialogKey(keyData);
        }
        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            // Enter: fiş girişi akışı
            if (e.KeyCode == Keys.Enter && (EnterIsle?.Invoke() ?? false)) return true;
            // Aşağı Ok: bir alt satırın Barkod hücresine
            if (e.KeyCode == Keys.Down && (AsagiIsle?.Invoke() ?? false)) return true;
            return base.ProcessDataGridViewKey(e);
        }
    }

    /// <summary>Küçük seçim ekranı: grid — çift tık / Enter = seç, Esc = vazgeç.</summary>
    sealed class SecimDialog : Form
    {
        readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            EnableHeadersVisualStyles = false, StandardTab = true, Font = new Font("Segoe UI", 9.5f)
        };

        /// <summary>
        /// The picked object is whatever was stored in the current row's Tag, or null when there is
        /// no current row.
        /// </summary>
        public object? Secilen => _grid.CurrentRow?.Tag;

        public SecimDialog(string baslik, string[] kolonlar, List<(object x, string[] cells)> satirlar)
        {
            Text = "CyvoDor — " + baslik;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(760, 380);
            BackColor = UiTema.Panel;

            _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            foreach (var k in kolonlar)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = k, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            foreach (var (x, cells) in satirlar)
            {
                var r = _grid.Rows.Add(cells);
                _grid.Rows[r].Tag = x;
            }
            // Starting on the first row lets Enter pick it at once.
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];

            // Double-clicks on the header row (index -1) are ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Tamam(); };
            _grid.KeyDown += (_, e) =>
            {
                // The key press is suppressed so the grid does not step down a row before the
                // dialog closes.
                if (e.KeyCode == Keys.Enter) { Tamam(); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };
            Controls.Add(_grid);
        }

        void Tamam()
        {
            // Without a current row the dialog stays open and no result is set.
            if (_grid.CurrentRow == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
