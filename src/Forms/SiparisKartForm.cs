/*
 * Implements the order card used to create or edit a sales or purchase order, where lines are
 * entered by typing a barcode or stock code into the grid's empty last row. Key hooks in KalemGrid
 * send Enter and Down to GridEnter and GridAsagi. Ending an edit runs HucreBitti, which either
 * resolves the code (KodCoz → Sec → RowDoldur) or recalculates the line (SatirHesapla);
 * recalculation refreshes that row's stock columns and the footer totals. Each row's Tag holds its
 * SiparisKalem, and totals, stock checks and saving read lines from these objects through
 * Kalemler. Depot balances and reservations are cached per form, and the Stock Control button
 * clears the caches. Yukle fills lookups and any existing lines; Kaydet validates the form and
 * then inserts or updates the order.
 */
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Satış / Alış Siparişi yeni kart — grid'e barkod okutarak satır ekleme.
///
/// Operatör grid'in SON satırına barkodu yazıp Enter'a basar; stok bulunur, satır
/// doldurulur ve imleç miktar/fiyat hücresine geçer → barkod okut / miktar gir / Enter → döngü.
/// Birden çok eşleşmede seçim penceresi açılır, hiç yoksa uyarı verilir. Satırlarda depo
/// bakiyesi, rezerve ve kullanılabilir miktar gösterilir.
/// </summary>
public sealed class SiparisKartForm : BaseKartForm
{
    /// <summary>
    /// The order being edited, or null for a new one; it decides edit versus new mode throughout
    /// the form and also gives the id passed to reservation and production queries.
    /// </summary>
    private readonly SiparisBaslik? _duzelt;
    /// <summary>
    /// True for a sales order and false for a purchase order. TurSec may change it only while the
    /// card is a new order, and it decides the default unit price and whether shortages are
    /// coloured.
    /// </summary>
    private bool _satis;
    /// <summary>
    /// True when the edited order is already invoiced; KilitUygula then makes the whole form
    /// read-only and Kaydet refuses to save.
    /// </summary>
    private bool _kilitli;

    private readonly DateTimePicker _tarih = Picker();
    private readonly TextBox _eno = Kutu(160);
    private readonly TextBox _cariGoster;
    private readonly PosButton _cariSecBtn;
    /// <summary>
    /// Account id chosen through the picker dialog; it stays 0 until an account is chosen, and
    /// Kaydet rejects any value of 0 or less.
    /// </summary>
    private int _cariHesapId;
    private readonly Label _durumEtiket;
    private readonly ComboBox _sube = Combo(220);
    private readonly ComboBox _depo = Combo(220);
    private readonly TextBox _aciklama = Kutu(478);
    private PosButton _alisChip = null!;
    private PosButton _satisChip = null!;
    private readonly KalemGrid _grid;
    private readonly Label _tAdet;
    private readonly Label _tTutar;
    /// <summary>
    /// Last query that KodCoz resolved successfully, used to ignore a second trigger for the same
    /// text.
    /// </summary>
    private string _sonKodCozulen = "";
    /// <summary>
    /// Depot balances keyed by stock id, then by depot id. A failed read is stored as null so it is
    /// not retried until Stock Control clears the cache.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, decimal>> _bakiyeCache = new();
    /// <summary>
    /// Reservations keyed by stock id, then by depot id, as total quantity and the number of
    /// reserving orders. An empty inner map means nothing is reserved or the read failed.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, (decimal Miktar, int Adet)>> _rezerveCache = new();
    /// <summary>
    /// Set when a bulk reservation read fails, so that tooltips can say the figures show balance
    /// only; Stock Control resets it.
    /// </summary>
    private bool _rezerveOkunamadi;

    /// <summary>
    /// Computed on each read, so the title follows both edit mode and the current sales/purchase
    /// choice.
    /// </summary>
    protected override string EkranBaslik =>
        (_duzelt is not null ? "Sipariş Düzelt — " : "Yeni Sipariş — ") + (_satis ? "Satış" : "Alış");

    /// <summary>
    /// Only captures state and builds fixed controls. Lookups and lines are filled later by Yukle,
    /// and the layout is built in Govde, which reads _satis to set the initial chip state.
    /// </summary>
    public SiparisKartForm(SiparisBaslik? duzelt, bool varsayilanSatis = true)
    {
        _duzelt = duzelt;
        // An edited order keeps its own type; only a new order uses the caller's default.
        _satis = duzelt?.Satis ?? varsayilanSatis;
        _kilitli = duzelt?.Durum == SiparisDurum.FaturaKesildi;
        var cg = new TextBox { Size = new Size(360, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), ReadOnly = true, BackColor = Color.FromArgb(241, 245, 249) };
        _cariGoster = cg;
        _cariSecBtn = new PosButton { Text = "Seç…", Size = new Size(70, 26), Font = new Font("Segoe UI", 9f) };
        _durumEtiket = new Label { AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _grid = new KalemGrid();
        _tAdet = ToplamKutu();
        _tTutar = ToplamKutu(true);

        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(980, 680);
        MinimumSize = new Size(900, 560);
        // The card opens maximised but can be resized down to 900×560.
        WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// Builds three docked areas: the header box at the top, the totals strip at the bottom and the
    /// line grid filling the rest.
    /// </summary>
    protected override Control Govde()
    {
        var kap = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        var ust = new GroupBox { Text = "Sipariş Bilgileri", Dock = DockStyle.Top, Height = 204, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.Panel, Padding = new Padding(8) };
        // The chip that matches the current type starts highlighted; clicking either chip goes
        // through TurSec, which ignores the click in edit mode.
        _alisChip = Chip("Alış Siparişi", !_satis); _alisChip.Location = new Point(104, 16);
        _satisChip = Chip("Satış Siparişi", _satis); _satisChip.Location = new Point(232, 16);
        _alisChip.Click += (_, _) => TurSec(false);
        _satisChip.Click += (_, _) => TurSec(true);
        ust.Controls.Add(Etiket("Sipariş Türü", 12, 16));
        ust.Controls.Add(_alisChip);
        ust.Controls.Add(_satisChip);
        _durumEtiket.Location = new Point(384, 20);
        ust.Controls.Add(_durumEtiket);
        var stokKontrolT = new PosButton
        {
            Text = "Stok Kontrol",
            Renk = Color.FromArgb(8, 145, 178), RenkAlt = Color.FromArgb(14, 116, 144),
            Size = new Size(130, 30), Location = new Point(592, 14),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), TabStop = false,
        };
        stokKontrolT.Click += (_, _) => StokKontrolTikla();
        ust.Controls.Add(stokKontrolT);

        // YS is the height of the totals strip and HS the spacing between header rows.
        const int YS = 40, HS = 32;
        // Example: Y(0) = 54, Y(1) = 86 and Y(3) = 150.
        int Y(int i) => 54 + i * HS;

        ust.Controls.Add(Etiket("Tarih", 12, Y(0)));
        Yerlestir(ust, _tarih, 104, Y(0));
        ust.Controls.Add(Etiket("Evrak No", 500, Y(0)));
        Yerlestir(ust, _eno, 592, Y(0));
        ust.Controls.Add(Etiket("Cari", 12, Y(1)));
        Yerlestir(ust, _cariGoster, 104, Y(1));
        _cariSecBtn.Location = new Point(470, Y(1) - 1);
        _cariSecBtn.Click += (_, _) => CariSecTikla();
        ust.Controls.Add(_cariSecBtn);
        ust.Controls.Add(Etiket("Şube", 12, Y(2)));
        Yerlestir(ust, _sube, 104, Y(2));
        ust.Controls.Add(Etiket("Depo", 500, Y(2)));
        Yerlestir(ust, _depo, 592, Y(2));
        ust.Controls.Add(Etiket("Açıklama", 12, Y(3)));
        Yerlestir(ust, _aciklama, 104, Y(3));

        var alt = new Panel { Dock = DockStyle.Bottom, Height = YS, BackColor = UiTema.Panel };
        alt.Controls.Add(new Label { Text = "Toplam Miktar", AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f), Location = new Point(8, 12) });
        _tAdet.Location = new Point(110, 6);
        alt.Controls.Add(_tAdet);
        alt.Controls.Add(new Label { Text = "Toplam Tutar", AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f), Location = new Point(270, 12) });
        _tTutar.Location = new Point(370, 4);
        alt.Controls.Add(_tTutar);

        // Grid - Fill: Dock sırası yüzünden ÜSTTE çizilmesi şart (çakışma yoksa bile).
        GridKur();
        // The grid is added before the bottom and top panels, so Fill takes only the space left
        // between them.
        _grid.Dock = DockStyle.Fill;
        kap.Controls.Add(_grid);
        kap.Controls.Add(alt);
        kap.Controls.Add(ust);
        return kap;
    }

    private void GridKur()
    {
        _grid.AllowUserToAddRows = true;        // son boş satır = barkod giriş alanı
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
        // EditOnEnter opens the editor as soon as a cell is entered, so a scanner's input goes
        // straight into the barcode cell.
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;

        // Columns are looked up by these names everywhere else in the form. Read-only columns hold
        // computed or looked-up values, and only the computed numeric ones have an N2 format.
        Kolon("barkod", "Barkod", 12, false, DataGridViewContentAlignment.MiddleLeft);
        Kolon("ad", "Stok Adı", 24, true, DataGridViewContentAlignment.MiddleLeft);
        Kolon("acik", "Açıklama", 16, false, DataGridViewContentAlignment.MiddleLeft);
        Kolon("miktar", "Miktar", 8, false, DataGridViewContentAlignment.MiddleRight);
        Kolon("bakiye", "Bakiye", 8, true, DataGridViewContentAlignment.MiddleRight, "N2");
        Kolon("rezerve", "Rezerve", 7, true, DataGridViewContentAlignment.MiddleRight, "N2");
        Kolon("kullan", "Kullanılabilir", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        Kolon("birim", "Birim", 6, false, DataGridViewContentAlignment.MiddleCenter);
        Kolon("fiyat", "Birim Fiyat", 9, false, DataGridViewContentAlignment.MiddleRight);
        Kolon("toplam", "Toplam", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");

        // Every committed cell edit, whether from Enter, Down, a click elsewhere or EndEdit in
        // Kaydet or Stock Control, goes through HucreBitti.
        _grid.CellEndEdit += (_, e) => HucreBitti(e.RowIndex, e.ColumnIndex);
        _grid.UserDeletedRow += (_, _) => ToplamGuncelle();
        // These hooks let the form take over Enter and Down before the grid's default of moving
        // one row down.
        _grid.EnterIsle = GridEnter;
        _grid.AsagiIsle = GridAsagi;
        _grid.KeyDown += (_, e) =>
        {
            // Delete: düzenleme dışındayken seçili (yeni olmayan) satırı sil.
            if (e.KeyCode != Keys.Delete || _grid.IsCurrentCellInEditMode) return;
            // The new row is excluded, so the barcode entry row itself cannot be removed this way.
            if (_grid.CurrentRow is not { IsNewRow: false } r) return;
            _grid.Rows.Remove(r);
            ToplamGuncelle();
            e.Handled = true;
        };
    }

    /// <summary>Enter: barkod hücresinde düzenlemeyi bitirip (barkod çözümlenir) yerinde kalır;
    /// diğer hücrelerde sıradaki hücreye (açıklama → miktar → birim → fiyat), fiyattan sonra
    /// bir alttaki satırın barkod hücresine geçer.</summary>
    private bool GridEnter()
    {
        // Returning false lets the grid fall back to its normal Enter handling.
        if (_grid.CurrentCell is null) return false;
        // The column name is read before EndEdit, because HucreBitti may move the current cell.
        var kolon = _grid.Columns[_grid.CurrentCell.ColumnIndex].Name;
        var ri = _grid.CurrentCell.RowIndex;
        _grid.EndEdit();   // CellEndEdit -> HucreBitti
        // On the barcode cell the cursor stays put; RowDoldur later moves it to the quantity or
        // price cell after a match.
        if (kolon == "barkod") return true;
        // The visiting order skips the read-only name column. A column not in this list gives idx
        // -1 and falls through to the next row's barcode cell.
        var sira = new[] { "barkod", "acik", "miktar", "birim", "fiyat" };
        var idx = Array.IndexOf(sira, kolon);
        // Posting the move with BeginInvoke lets it run after the current key and edit handling
        // finishes, and the row index is checked again because rows may have changed by then.
        BeginInvoke((Action)delegate
        {
            if (ri < 0 || ri >= _grid.Rows.Count) return;
            // Example: on "miktar" (idx 2) the next cell is "birim"; on "fiyat" (the last entry)
            // the code goes to the next row.
            if (idx >= 0 && idx < sira.Length - 1)
            {
                _grid.CurrentCell = _grid.Rows[ri].Cells[sira[idx + 1]];
                return;
            }
            // From the last real row, the next row is the new row, so the cycle returns to barcode
            // entry.
            if (ri + 1 < _grid.Rows.Count)
                _grid.CurrentCell = _grid.Rows[ri + 1].Cells["barkod"];
        });
        return true;
    }

    /// <summary>Aşağı ok: düzenlemeyi bitirip bir alttaki satırın barkod hücresine geçer.</summary>
    private bool GridAsagi()
    {
        // Returning false in any of these checks leaves Down to the grid's own handling.
        if (_grid.CurrentCell is null) return false;
        var ri = _grid.CurrentCell.RowIndex;
        // Down from the new row keeps the default behaviour; there is no row below it to jump to.
        if (ri < 0 || ri >= _grid.Rows.Count || _grid.Rows[ri].IsNewRow) return false;
        if (ri + 1 >= _grid.Rows.Count) return false;
        _grid.EndEdit();   // CommitEdit -> hesaplar; sonra bir alttaki satırın barkodu
        // The new row count is checked again when the posted move runs.
        BeginInvoke((Action)delegate
        {
            if (ri + 1 < _grid.Rows.Count)
                _grid.CurrentCell = _grid.Rows[ri + 1].Cells["barkod"];
        });
        return true;
    }

    /// <summary>
    /// Called by the grid's CellEndEdit; satir is negative for header events.
    /// </summary>
    private void HucreBitti(int satir, int kolon)
    {
        if (satir < 0) return;
        var kol = _grid.Columns[kolon].Name;
        var row = _grid.Rows[satir];
        // Text typed into the new row is handled only after the grid has turned it into a real
        // row.
        if (row.IsNewRow) return;

        // A barcode edit triggers a stock lookup instead of a recalculation.
        if (kol == "barkod")
        {
            KodCoz(row, row.Cells["barkod"].Value?.ToString() ?? "");
            return;
        }
        // Only the editable value columns start a recalculation.
        if (kol is "miktar" or "fiyat" or "birim" or "acik")
            SatirHesapla(row);
    }

    // ---- Stok kodu/barkod çözümleme ---------------------------------------

    private void KodCoz(DataGridViewRow row, string q)
    {
        q = q.Trim();
        // An empty or whitespace-only barcode leaves the row unchanged.
        if (q.Length == 0) return;
        // Aynı değer tekrar onaylandıysa (Enter+CurrentCellChanged gibi çift tetik)
        // arama/diyalog tekrarlanmamalı: ya aynı stok atanmışsa ya da son çözülen aynıysa.
        if (row.Tag is SiparisKalem prior &&
            (prior.Barkod.Equals(q, StringComparison.OrdinalIgnoreCase) || _sonKodCozulen == q))
            return;
        try
        {
            // A failing search is caught below and shown as a warning, so a single bad lookup does
            // not end the edit.
            var liste = FaturaServis.StokAra(q, false);
            var sec = Sec(liste, "Stok Seç", new[] { "Barkod", "Kod", "Stok Adı", "Maliyet", "Birim" },
                x => new[] { x.Barkod, x.Kodu, x.Adi, x.Maliyet.ToString("N2", Tr), x.Birim });
            // Null covers both no match and a cancelled selection dialog, and both end with the
            // same warning.
            if (sec is null) { Uyar("Stok bulunamadı: " + q); return; }
            // Default unit price: sales use SFiyat1 and purchases SonAlisF, and either falls back
            // to Maliyet when the first value is 0 or less.
            RowDoldur(row, new SiparisKalem
            {
                StokId = sec.StokId,
                Barkod = sec.Barkod,
                Adi = sec.Adi,
                Birim = sec.Birim,
                BFiyat = _satis
                    ? (sec.SFiyat1 > 0 ? sec.SFiyat1 : sec.Maliyet)
                    : (sec.SonAlisF > 0 ? sec.SonAlisF : sec.Maliyet),
            });
            // Recorded only after a row has been filled, so a failed or cancelled lookup can be
            // retried with the same text.
            _sonKodCozulen = q;
        }
        catch (Exception ex) { Uyar("Arama hatası: " + ex.Message); }
    }

    /// <summary>
    /// Returns null for an empty list and the only item for a single match without asking; only two
    /// or more matches open the dialog, and cancelling it also gives null.
    /// </summary>
    private T? Sec<T>(List<T> liste, string baslik, string[] kolonlar, Func<T, string[]> hucre) where T : class
    {
        if (liste.Count == 0) return null;
        if (liste.Count == 1) return liste[0];
        using var d = new SecimDialog(baslik, kolonlar, liste.Select(x => ((object)x, hucre(x))).ToList());
        // Secilen is the current row's Tag, which is the original list item, so the cast returns
        // the chosen object itself.
        return d.ShowDialog(this) == DialogResult.OK ? d.Secilen as T : null;
    }

    /// <summary>
    /// Fills a row from a resolved stock line and then recalculates it, so the Tag, cell texts and
    /// totals agree.
    /// </summary>
    private void RowDoldur(DataGridViewRow row, SiparisKalem k)
    {
        // Satırda önceden girilmiş miktar/fiyat korunur.
        if (Sayi(row.Cells["miktar"].Value?.ToString(), out var m) && m > 0) k.Miktar = m;
        // Example: if the operator typed quantity 5 before scanning, the line keeps 5 instead of
        // the stock default; a typed price likewise overrides the default price.
        if (Sayi(row.Cells["fiyat"].Value?.ToString(), out var f) && f > 0) k.BFiyat = f;
        // From here on the row counts as a real line for Kalemler, totals and saving.
        row.Tag = k;
        // If the stock has no barcode, for example when it was found by code, the typed text stays
        // in the cell.
        row.Cells["barkod"].Value = k.Barkod.Length > 0 ? k.Barkod : row.Cells["barkod"].Value;
        row.Cells["ad"].Value = k.Adi;
        row.Cells["miktar"].Value = k.Miktar.ToString("0.###", Tr);
        row.Cells["birim"].Value = k.Birim;
        // A price of 0 leaves the cell blank so the operator is sent there to enter one.
        row.Cells["fiyat"].Value = k.BFiyat > 0 ? k.BFiyat.ToString("0.####", Tr) : "";
        SatirHesapla(row);
        // Fiyat doluysa imleç miktara, değilse fiyata gider.
        var hedef = k.BFiyat > 0 ? "miktar" : "fiyat";
        var ri = row.Index;
        // Deferred like the Enter handling, so the cursor moves only after the current edit cycle
        // ends.
        BeginInvoke((Action)delegate
        {
            if (ri >= 0 && ri < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri].Cells[hedef];
        });
    }

    /// <summary>
    /// Copies the editable cells back into the row's SiparisKalem, then refreshes the line total,
    /// stock columns and footer totals.
    /// </summary>
    private void SatirHesapla(DataGridViewRow row)
    {
        // Rows without a resolved stock are never calculated.
        if (row.Tag is not SiparisKalem k) return;
        // An unparseable or empty cell sets the value to 0, because TryParse outputs zero on
        // failure; such lines then drop out of Kalemler.
        Sayi(row.Cells["miktar"].Value?.ToString(), out var miktar);
        Sayi(row.Cells["fiyat"].Value?.ToString(), out var fiyat);
        k.Miktar = miktar;
        k.BFiyat = fiyat;
        // A blank unit cell keeps the stock's own unit instead of clearing it.
        k.Birim = row.Cells["birim"].Value?.ToString()?.Trim() is { Length: > 0 } b ? b : k.Birim;
        k.Aciklama = row.Cells["acik"].Value?.ToString() ?? "";
        row.Cells["toplam"].Value = k.Toplam;
        BakiyeYaz(row);
        ToplamGuncelle();
    }

    // ---- Depo bakiyesi ----------------------------------------------------

    private int SeciliDepoId => (_depo.SelectedItem as FaturaTanim)?.Id ?? 0;
    /// <summary>
    /// The edited order's id, or 0 for a new order, passed to the reservation and production
    /// queries.
    /// </summary>
    private int HaricSiparisId => _duzelt?.SiparisId ?? 0;

    /// <summary>
    /// Returns balances per depot for a stock, or null if they could not be read. The result is
    /// cached either way, so repeated rows for the same stock query only once.
    /// </summary>
    private Dictionary<int, decimal>? DepoBakiyeleri(int stokId)
    {
        if (_bakiyeCache.TryGetValue(stokId, out var c)) return c;
        try { c = DepoFisServis.DepoBakiyeleri(stokId); } catch { c = null; }
        _bakiyeCache[stokId] = c;
        return c;
    }

    /// <summary>
    /// Fetches reservations in one call for the stock ids not yet cached. Ids of 0 or less and
    /// duplicates are skipped.
    /// </summary>
    private void RezerveOnYukle(IEnumerable<int> stokIdler)
    {
        var eksik = stokIdler.Where(id => id > 0 && !_rezerveCache.ContainsKey(id)).Distinct().ToList();
        if (eksik.Count == 0) return;
        try
        {
            var toplu = SiparisServis.Rezerveler(eksik, HaricSiparisId);
            // Stocks missing from the service result get an empty map, so every requested id ends
            // up cached and StokDurumGetir's indexer lookup always succeeds.
            foreach (var id in eksik)
                _rezerveCache[id] = toplu.TryGetValue(id, out var r) ? r : new();
        }
        catch
        {
            // Rezerve okunamadı: işaretle ve rezerveyi sıfır sayarak devam et.
            _rezerveOkunamadi = true;
            foreach (var id in eksik) _rezerveCache[id] = new();
        }
    }

    /// <summary>Bir stok için seçili depo ve tüm depolar bakiyesi, rezervesi ve
    /// rezerve eden sipariş sayısı.</summary>
    private StokDurumu StokDurumGetir(int stokId)
    {
        // Ensures a cache entry exists before the indexer lookup on the next line.
        RezerveOnYukle(new[] { stokId });
        var rez = _rezerveCache[stokId];
        var depoId = SeciliDepoId;
        // With no depot selected (depot id 0), the depot figures are the totals over all depots.
        var tumRez = rez.Values.Sum(v => v.Miktar);
        // Example: reservations {1:(5,2), 2:(3,1)} with depot 1 selected give depot reserve 5 and
        // count 2, and total reserve 8.
        var depoRez = depoId > 0 ? (rez.TryGetValue(depoId, out var dr) ? dr.Miktar : 0) : tumRez;
        var depoAdet = depoId > 0 ? (rez.TryGetValue(depoId, out var da) ? da.Adet : 0)
            : rez.Values.Sum(v => v.Adet);
        // When balances are unreadable only the reservation figures are returned, and the balance
        // and available fields stay null.
        var bak = DepoBakiyeleri(stokId);
        if (bak is null) return new StokDurumu(null, null, depoRez, tumRez, depoAdet);
        var tum = bak.Values.Sum();
        // Example: balances {1:20, 2:10} with depot 1 selected give depot balance 20 and total 30;
        // with the reserves above, available is 15 in depot 1 and 22 across all depots.
        return new StokDurumu(
            depoId > 0 ? (bak.TryGetValue(depoId, out var x) ? x : 0) : tum,
            tum, depoRez, tumRez, depoAdet);
    }

    /// <summary>
    /// Stock figures for one item: balances are null when unreadable, and reserves are always
    /// numbers.
    /// </summary>
    private sealed record StokDurumu(decimal? DepoBakiye, decimal? TumBakiye,
        decimal DepoRezerve, decimal TumRezerve, int RezerveSiparis)
    {
        /// <summary>
        /// Available equals balance minus reserve, and can be negative when more is reserved than
        /// held.
        /// </summary>
        public decimal? DepoKullanilabilir => DepoBakiye is { } b ? b - DepoRezerve : null;
        public decimal? TumKullanilabilir => TumBakiye is { } b ? b - TumRezerve : null;
    }

    /// <summary>
    /// Writes the balance, reserve and available cells of one row, with an all-depots summary in
    /// their tooltips.
    /// </summary>
    private void BakiyeYaz(DataGridViewRow row)
    {
        var bakCell = row.Cells["bakiye"];
        var rezCell = row.Cells["rezerve"];
        var kulCell = row.Cells["kullan"];
        // Rows without a resolved stock get blank stock cells.
        if (row.Tag is not SiparisKalem k || k.StokId <= 0)
        {
            bakCell.Value = rezCell.Value = kulCell.Value = null; return;
        }
        var s = StokDurumGetir(k.StokId);
        // "?" marks a balance that could not be read, as opposed to a real zero.
        bakCell.Value = s.DepoBakiye.HasValue ? (object)s.DepoBakiye.Value : "?";
        // A zero reserve is left blank to keep the column readable.
        rezCell.Value = s.DepoRezerve != 0 ? (object)s.DepoRezerve : null;
        kulCell.Value = s.DepoKullanilabilir.HasValue ? (object)s.DepoKullanilabilir.Value : "?";

        var tumTxt = s.TumBakiye.HasValue
            ? $"Tüm depolar — bakiye {s.TumBakiye.Value.ToString("N2", Tr)}, rezerve {s.TumRezerve.ToString("N2", Tr)}, kullanılabilir {s.TumKullanilabilir!.Value.ToString("N2", Tr)} {k.Birim}"
            : "Bakiye okunamadı";
        var ipucu = tumTxt;
        if (s.RezerveSiparis > 0) ipucu += $"\nRezerve: {s.RezerveSiparis} açık satış siparişi";
        if (_rezerveOkunamadi) ipucu += "\n(Rezerve okunamadı — yalnız bakiye)";
        bakCell.ToolTipText = rezCell.ToolTipText = kulCell.ToolTipText = ipucu;
        // Only sales orders flag a shortage. Example: 3 available against a quantity of 5 is
        // short, while 5 against 5 is not.
        var yetersiz = _satis && s.DepoKullanilabilir is { } kl && kl < k.Miktar;
        // Red means short and green means enough, for sales only; when availability is unknown,
        // and for purchases, the normal text colour is used.
        kulCell.Style.ForeColor = _satis
            ? (s.DepoKullanilabilir is null ? UiTema.Metin : (yetersiz ? Color.FromArgb(185, 28, 28) : Color.FromArgb(21, 128, 61)))
            : UiTema.Metin;
        kulCell.Style.BackColor = yetersiz ? Color.FromArgb(254, 226, 226) : Color.FromArgb(241, 245, 249);
        kulCell.Style.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        rezCell.Style.ForeColor = Color.FromArgb(217, 119, 6);
    }

    /// <summary>
    /// Refreshes the column headers to name the selected depot and redraws every row's stock cells.
    /// It runs when the depot or order type changes and after loading or Stock Control.
    /// </summary>
    private void TumBakiyeleriYaz()
    {
        var depoAdi = (_depo.SelectedItem as FaturaTanim)?.Ad ?? "";
        // No depot selected is labelled as all depots, matching how StokDurumGetir treats depot id
        // 0.
        var baslik = SeciliDepoId > 0 ? " (" + depoAdi + ")" : " (tüm depolar)";
        _grid.Columns["bakiye"].HeaderText = "Bakiye" + baslik;
        _grid.Columns["kullan"].HeaderText = "Kullanılabilir" + baslik;
        // Reservations for all rows are loaded in one call first, so the per-row BakiyeYaz calls
        // read from the cache.
        RezerveOnYukle(_grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Tag is SiparisKalem).Select(r => ((SiparisKalem)r.Tag!).StokId));
        foreach (DataGridViewRow r in _grid.Rows) if (!r.IsNewRow) BakiyeYaz(r);
    }

    /// <summary>Kaydetmeden eksiğe bak: stok ve üretim durumunu gösteren pencere.</summary>
    private void StokKontrolTikla()
    {
        // Commits any open edit so the check sees the value just typed.
        _grid.EndEdit();
        // Only resolved lines with a positive quantity are checked.
        var kalemler = Kalemler();
        if (kalemler.Count == 0) { Uyar("Kontrol edilecek satır yok."); return; }
        try
        {
            UseWaitCursor = true;
            // Caches are cleared so the check shows current figures, not those read earlier in the
            // session.
            _bakiyeCache.Clear(); _rezerveCache.Clear(); _rezerveOkunamadi = false;
            TumBakiyeleriYaz();
            // Üretim kontrolü best-effort — hata olursa sessiz geç
            var uretim = new Dictionary<int, SiparisStokDurumu>();
            // Production figures are optional; if the module is off or the call fails, the map
            // stays empty and the dialog shows no production figure.
            if (UretimServis.ModulAktif())
            {
                try
                {
                    uretim = UretimServis.SiparisKontrol(
                            kalemler.Select(k => (k.StokId, k.Adi, k.Birim, k.Miktar)), HaricSiparisId)
                        .ToDictionary(x => x.StokId);
                }
                catch { }
            }
            // Rows for the same stock are merged and their quantities summed, so each product
            // appears once with its total demand.
            var satirlar = kalemler.GroupBy(k => k.StokId).Select(g =>
            {
                var k = g.First();
                var d = StokDurumGetir(g.Key);
                uretim.TryGetValue(g.Key, out var u);
                // The last value is null with no production data, -1 when there is no recipe, or
                // otherwise the producible quantity.
                return new SiparisStokKontrolDialog.Satir(
                    k.Adi, k.Birim, g.Sum(x => x.Miktar),
                    d.DepoBakiye, d.DepoRezerve, d.DepoKullanilabilir, d.TumKullanilabilir, d.RezerveSiparis,
                    u is null ? (decimal?)null : (u.ReceteVar ? u.Uretilebilir : -1));
            }).ToList();
            // The wait cursor is turned off before the modal dialog opens; the finally block also
            // resets it if anything above throws.
            UseWaitCursor = false;
            using var dlg = new SiparisStokKontrolDialog(satirlar, (_depo.SelectedItem as FaturaTanim)?.Ad ?? "", UretimServis.ModulAktif());
            dlg.ShowDialog(this);
        }
        finally { UseWaitCursor = false; }
    }

    // ------------------------------------------------------------------

    private List<SiparisKalem> Kalemler()
    {
        var liste = new List<SiparisKalem>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            if (r.Tag is not SiparisKalem k) continue;   // elle satır = stok yok = atla
            // Zero or negative quantities and rows without a stock are left out of totals, checks
            // and saving.
            if (k.Miktar <= 0 || k.StokId <= 0) continue;
            liste.Add(k);
        }
        return liste;
    }

    /// <summary>
    /// Footer totals are built from Kalemler, so rows it skips do not count.
    /// </summary>
    private void ToplamGuncelle()
    {
        var kalemler = Kalemler();
        _tAdet.Text = kalemler.Sum(k => k.Miktar).ToString("N2", Tr);
        _tTutar.Text = kalemler.Sum(k => k.Toplam).ToString("N2", Tr);
    }

    /// <summary>
    /// Ignored when editing an existing order. Otherwise it restyles the chips, refreshes the
    /// title, and redraws stock cells because shortage colouring depends on the order type.
    /// </summary>
    private void TurSec(bool satis) { if (_duzelt is null) { _satis = satis; ChipStil(_alisChip, !satis); ChipStil(_satisChip, satis); BaslikTazele(); TumBakiyeleriYaz(); } }

    /// <summary>
    /// The account only changes when the dialog returns OK with a selection; cancelling keeps the
    /// previous account.
    /// </summary>
    private void CariSecTikla()
    {
        using var d = new OdemeForm.CariSecDialog(null);
        if (d.ShowDialog(this) == DialogResult.OK && d.Secili is not null)
        {
            _cariHesapId = d.Secili.HesapId;
            _cariGoster.Text = d.Secili.Kodu + " — " + d.Secili.Aciklama;
        }
    }

    private void DurumGoster(SiparisDurum durum)
    {
        // Any status not listed, including a new order, shows the new-order label.
        var (yazi, renk) = durum switch
        {
            SiparisDurum.Onayli        => ("● Onaylı Sipariş", UiTema.Vurgu),
            SiparisDurum.Hazirlaniyor  => ("● Hazırlanıyor", UiTema.Uyari),
            SiparisDurum.FaturaKesildi => ("● Fatura Kesildi", UiTema.Basari),
            _                          => ("● Yeni Sipariş", UiTema.MetinSoluk),
        };
        _durumEtiket.Text = yazi;
        _durumEtiket.ForeColor = renk;
    }

    private void KilitUygula()
    {
        // Only invoiced orders are locked; other statuses stay editable.
        if (!_kilitli) return;
        _tarih.Enabled = _eno.Enabled = _cariSecBtn.Enabled = _sube.Enabled = _depo.Enabled = _aciklama.Enabled = false;
        _alisChip.Enabled = _satisChip.Enabled = false;
        _grid.ReadOnly = true;
        // Turning off added rows also removes the barcode entry row.
        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = false;
        DurumYaz("Bu sipariş faturaya dönüştürüldü — düzenlenemez.");
    }

    // ---- Yükle / Kaydet --------------------------------------------------

    protected override void Yukle()
    {
        var oturum = Oturum.Kullanici;
        // Lookups are filled before an existing order's values are selected, because SeciliYap
        // searches these items.
        foreach (var s in FaturaServis.Subeler()) _sube.Items.Add(s);
        foreach (var d in FaturaServis.Depolar()) _depo.Items.Add(d);

        if (_duzelt is not null)
        {
            _tarih.Value = _duzelt.Tarih;
            _eno.Text = _duzelt.Eno;
            _aciklama.Text = _duzelt.Aciklama;
            _cariHesapId = _duzelt.HesapId;
            _cariGoster.Text = _duzelt.CariAdi;
            // An order with no branch takes the user's branch.
            SeciliYap(_sube, _duzelt.SubeId > 0 ? _duzelt.SubeId : oturum.SubeId);
            // If the saved depot is not in the list, SeciliYap falls back to the first depot.
            SeciliYap(_depo, _duzelt.DepoId);
            DurumGoster(_duzelt.Durum);
            // Loaded lines are written straight to the cells without going through RowDoldur, so
            // no cursor move or per-row balance read happens here.
            foreach (var k in SiparisServis.Satirlar(_duzelt.SiparisId))
            {
                var ri = _grid.Rows.Add();
                var row = _grid.Rows[ri];
                // The service's line object becomes the row's Tag, so later edits change it in
                // place.
                row.Tag = k;
                row.Cells["barkod"].Value = k.Barkod;
                row.Cells["ad"].Value = k.Adi;
                row.Cells["acik"].Value = k.Aciklama;
                row.Cells["miktar"].Value = k.Miktar.ToString("0.###", Tr);
                row.Cells["birim"].Value = k.Birim;
                row.Cells["fiyat"].Value = k.BFiyat.ToString("0.####", Tr);
                row.Cells["toplam"].Value = k.Toplam;
            }
            // The lock is applied after the lines are added, because it disables adding rows.
            KilitUygula();
        }
        else
        {
            DurumGoster(SiparisDurum.Yeni);
            SeciliYap(_sube, oturum.SubeId);
        }
        ToplamGuncelle();
        // Subscribed after the initial selections, so loading the depot does not start a refresh
        // early.
        _depo.SelectedIndexChanged += (_, _) => TumBakiyeleriYaz();
        // Küçük sipariş: bakiyeleri otomatik toplu çek. Büyük siparişte çekme —
        // "Stok Kontrol" butonuna basınca hesaplanır.
        if (_grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow) <= 15)
        {
            TumBakiyeleriYaz();
            return;
        }
        // Orders with more than 15 lines skip the automatic stock read; balances are filled only
        // when Stock Control is pressed.
        _grid.Columns["bakiye"].HeaderText = "Bakiye";
        if (!_kilitli) DurumYaz("Satır bakiyeleri için “Stok Kontrol”e basın.");
    }

    /// <inheritdoc cref="BaseKartForm.Kaydet"/>
    protected override bool Kaydet()
    {
        // The lock is checked again here in case saving is triggered by something other than the
        // disabled controls.
        if (_kilitli) { Uyar("Bu sipariş faturaya dönüştürüldü — düzenlenemez."); return false; }
        // Commits the open cell so its value reaches the line object before Kalemler runs.
        _grid.EndEdit();   // açık değişiklikleri satıra oturt
        // Validation stops at the first problem in this order: account, branch, then lines.
        if (_cariHesapId <= 0) { Uyar("Cari seçiniz.", _cariSecBtn); return false; }
        if (_sube.SelectedItem is not FaturaTanim sube) { Uyar("Şube seçiniz.", _sube); return false; }
        var kalemler = Kalemler();
        if (kalemler.Count == 0) { Uyar("En az bir satır girin (grid'in boş satırına barkod yazın)."); return false; }
        // The date part only is stored, and depot id 0 means no depot was selected.
        var b = new SiparisBaslik
        {
            Satis = _satis,
            Eno = _eno.Text.Trim(),
            Tarih = _tarih.Value.Date,
            HesapId = _cariHesapId,
            Aciklama = _aciklama.Text.Trim(),
            SubeId = sube.Id,
            DepoId = (_depo.SelectedItem as FaturaTanim)?.Id ?? 0,
        };
        // Satış siparişi — kaydet öncesi stok/üretim kontrolü (best-effort, engellemez)
        if (_satis) StokKontrolBilgisi(kalemler);
        // An edit updates the existing order id and a new card inserts one; returning true signals
        // success to the base form.
        if (_duzelt is not null) SiparisServis.Guncelle(_duzelt.SiparisId, b, kalemler);
        else SiparisServis.Ekle(b, kalemler);
        return true;
    }

    /// <summary>Satış siparişi: ÜRÜN seviyesi üretim kontrolü — kullanılabilir stok
    /// (bakiye − diğer açık siparişler) ile sipariş karşılaştırılır; eksik + reçeteliyse
    /// hangi üründen kaç tane yapılabildiği uyarılır. Sadece bilgi — kayıt her hâlükârda
    /// devam eder.</summary>
    private void StokKontrolBilgisi(List<SiparisKalem> kalemler)
    {
        // Without the production module the check is skipped and saving continues.
        if (!UretimServis.ModulAktif()) return;   // modül kurulmamışsa kontrol yok
        List<SiparisStokDurumu> durumlar;
        try
        {
            durumlar = UretimServis.SiparisKontrol(
                kalemler.Select(k => (k.StokId, k.Adi, k.Birim, k.Miktar)), HaricSiparisId);
        }
        catch { return; }   // kontrol kayda engel değil
        // An empty result means every product is covered, so no message is shown.
        if (durumlar.Count == 0) return;

        var sb = new System.Text.StringBuilder("Kullanılabilir stoğu (bakiye − diğer açık siparişler) siparişi karşılamayan ürünler:\n");
        // At most ten products are listed, and the line at the end counts the rest.
        foreach (var d in durumlar.Take(10))
        {
            // Negative availability counts as zero. Example: 10 requested with -2 available gives
            // a shortage of 10; with 4 available it gives 6.
            var eksik = d.Istenen - Math.Max(0, d.Mevcut);
            sb.AppendLine()
              .AppendLine($"•  {d.Adi}:  sipariş {d.Istenen.ToString("N2", Tr)} {d.Birim}  /  kullanılabilir {d.Mevcut.ToString("N2", Tr)}  →  eksik {eksik.ToString("N2", Tr)}");
            if (!d.ReceteVar)
            {
                sb.AppendLine("     Üretim reçetesi yok.");
                continue;
            }
            // Example: a shortage of 6 with 8 producible reads as covered; with 4 producible the
            // word for "only" is added.
            sb.AppendLine($"     Mevcut hammaddeyle {(d.Uretilebilir >= eksik ? "" : "yalnız ")}{d.Uretilebilir.ToString("N0", Tr)} {d.Birim} üretilebilir{(d.Uretilebilir >= eksik ? " — eksik karşılanır" : "")}.");
            // Up to five missing raw materials are listed per product.
            foreach (var h in d.EksikHammaddeler.Take(5))
                sb.AppendLine($"       – {h.StokAdi}: gereken {h.Gereken.ToString("N3", Tr)} {h.Birim}, mevcut {h.Mevcut.ToString("N3", Tr)}");
        }
        if (durumlar.Count > 10) sb.AppendLine($"\n… ve {durumlar.Count - 10} ürün daha");
        sb.Append("\nSipariş kaydedilecek.");
        Mesaj.Goster(this, sb.ToString(), "Stok / Üretim Kontrolü", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Düzenleme modundaysa ESC önce editörü bırakır, hücre değerini unutur
    /// (yarım girişli miktar satıra geri yazılmaz). Editör açık değilse normal kart
    /// kapanışı (ESC) çalışır.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the card only when no cell editor is open.
        if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
        {
            // CancelEdit restores the cell's previous value and EndEdit then leaves edit mode, so
            // a half-typed entry is never committed.
            _grid.CancelEdit();
            _grid.EndEdit();
            // Returning true stops the base form from also handling this Escape.
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Selects the item with the given id; if none matches, the first item is chosen, so a filled
    /// list never stays empty.
    /// </summary>
    private static void SeciliYap(ComboBox combo, int id)
    {
        foreach (FaturaTanim s in combo.Items)
            if (s.Id == id) { combo.SelectedItem = s; return; }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Parses with Turkish number rules after turning dots into commas, so both "12.5" and "12,5"
    /// parse as 12.5.
    /// </summary>
    private static bool Sayi(string? s, out decimal d)
        => decimal.TryParse((s ?? "").Trim().Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out d);

    // ---- Kontrol fabrikaları ---------------------------------------------

    private static Label Etiket(string t, int x, int y) => new()
    { Text = t, AutoSize = true, Location = new Point(x, y + 4), Font = new Font("Segoe UI", 9f), ForeColor = UiTema.MetinSoluk };

    /// <summary>
    /// Places a control at a fixed position in the header box.
    /// </summary>
    private static void Yerlestir(Control kap, Control c, int x, int y)
    { c.Location = new Point(x, y); kap.Controls.Add(c); }

    /// <summary>
    /// Fixed-width text box with the header's shared font and height.
    /// </summary>
    private static TextBox Kutu(int w) => new()
    { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };

    private static ComboBox Combo(int w) => new()
    { Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f) };

    /// <summary>
    /// Short date picker that starts at today's date.
    /// </summary>
    private static DateTimePicker Picker() => new()
    { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Width = 120, Font = new Font("Segoe UI", 10f) };

    /// <summary>
    /// The larger variant is used for the money total and the smaller one for quantity; both start
    /// at "0,00".
    /// </summary>
    private static Label ToplamKutu(bool buyuk = false) => new()
    {
        Size = new Size(140, 26), TextAlign = ContentAlignment.MiddleRight,
        BorderStyle = BorderStyle.FixedSingle, Text = "0,00",
        Font = new Font("Segoe UI", buyuk ? 11f : 10f, FontStyle.Bold),
        BackColor = buyuk ? Color.FromArgb(220, 252, 231) : Color.FromArgb(241, 245, 249),
        ForeColor = buyuk ? Color.FromArgb(22, 101, 52) : Color.FromArgb(30, 41, 59),
    };

    /// <summary>
    /// Rounded toggle button used for the order type.
    /// </summary>
    private static PosButton Chip(string metin, bool secili)
    {
        var b = new PosButton { Text = metin, Size = new Size(120, 28), Yaricap = 14, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        ChipStil(b, secili);
        return b;
    }

    /// <summary>
    /// Invalidate forces a redraw so the new colours show at once.
    /// </summary>
    private static void ChipStil(PosButton b, bool secili)
    {
        b.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
        b.RenkAlt = secili ? UiTema.VurguKoyu : Color.FromArgb(203, 213, 225);
        b.UstMetin = secili ? Color.White : UiTema.Metin;
        b.Invalidate();
    }

    /// <summary>
    /// Adds a named column whose FillWeight gives its share of the grid width. Read-only columns
    /// also get a gray background, and NotSortable keeps rows in entry order.
    /// </summary>
    private void Kolon(string ad, string baslik, int agirlik, bool salt, DataGridViewContentAlignment hiza, string? fmt = null)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = ad, HeaderText = baslik, FillWeight = agirlik, ReadOnly = salt,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        c.DefaultCellStyle.Alignment = hiza;
        if (fmt is not null) c.DefaultCellStyle.Format = fmt;
        if (salt) c.DefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
        _grid.Columns.Add(c);
    }

    /// <summary>Enter ve Aşağı tuşlarını formun barkod/miktar akışına yönlendiren grid.</summary>
    private sealed class KalemGrid : DataGridView
    {
        /// <summary>
        /// Callbacks the form supplies; when one returns true, the grid's default handling for that
        /// key is skipped.
        /// </summary>
        public Func<bool>? EnterIsle;
        public Func<bool>? AsagiIsle;
        /// <summary>
        /// Catches Enter while a cell editor is open, since keys typed into the editor arrive here.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if ((keyData & Keys.KeyCode) == Keys.Enter && EnterIsle?.Invoke() == true) return true;
            return base.ProcessDialogKey(keyData);
        }
        /// <summary>
        /// Catches Enter and Down while no cell is being edited.
        /// </summary>
        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter && EnterIsle?.Invoke() == true) return true;
            if (e.KeyCode == Keys.Down && AsagiIsle?.Invoke() == true) return true;
            return base.ProcessDataGridViewKey(e);
        }
    }

    /// <summary>Birden çok stok eşleştiğinde açılan seçim penceresi.</summary>
    private sealed class SecimDialog : Form
    {
        /// <summary>
        /// Returns the Tag of the highlighted row, which is the item passed in.
        /// </summary>
        public object? Secilen => _grid.CurrentRow?.Tag;
        private readonly DataGridView _grid = new()
        {
            Visible = true, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            EnableHeadersVisualStyles = false, StandardTab = true, Font = new Font("Segoe UI", 9.5f)
        };

        /// <summary>
        /// Each pair holds the object to return and the texts shown in its cells.
        /// </summary>
        public SecimDialog(string baslik, string[] kolonlar, List<(object Tag, string[] Hucreler)> satirlar)
        {
            Text = "CyvoDor — " + baslik;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(760, 380);
            BackColor = UiTema.Panel;
            _grid.Dock = DockStyle.Fill;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            foreach (var k in kolonlar)
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = k, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            foreach (var (tag, h) in satirlar)
            {
                var ri = _grid.Rows.Add(h);
                _grid.Rows[ri].Tag = tag;
            }
            // The first match is preselected, so pressing Enter right away picks it.
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
            // Double-clicking a header (row index -1) is ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Tamam(); };
            _grid.KeyDown += (_, e) =>
            {
                // SuppressKeyPress keeps Enter from also moving the selection down before the
                // dialog closes.
                if (e.KeyCode == Keys.Enter) { Tamam(); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };
            Controls.Add(_grid);
        }

        private void Tamam()
        {
            // With no current row, the dialog stays open instead of returning OK with nothing
            // selected.
            if (_grid.CurrentRow is null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
