/*
 * Edits one accounting voucher: header fields in three group boxes, a grid of entry lines, and a
 * totals bar with save and cancel buttons. On Load, Yukle fills the combos from services, then
 * either sets defaults and a new voucher number or reads the stored voucher and writes its rows.
 * Each resolved grid row keeps a MuhasebeFisSatir in its Tag, holding TL-based Borc/Alacak;
 * HucreBitti parses every committed cell into that model, then SatirHucreleriYaz redraws the
 * derived cells and OzetGuncelle recomputes the totals. The selected voucher type decides between
 * separate debit/credit columns and a single Tutar column, and it locks once the voucher is being
 * edited or has rows. Kaydet builds the header from the form and the tagged rows, and may also
 * update a linked cheque record after asking.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Muhasebe Fişi kartı. Fiş başlığı yukarıda; alt tarafta
/// Hesap Kodu / Ünvanı / Açıklama / Döviz / Kur / Tutar / D.Tutar / Borç / Alacak /
/// D.Borç / D.Alacak sütunlu alt satır (kalem) ızgarası durur.
/// </summary>
public sealed class MuhasebeFisKartForm : Form
{
    /// <summary>
    /// Turkish culture used to parse and format amounts: comma is the decimal separator and dot
    /// groups thousands, so N2 of 1234.5 gives "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Choices for the grid's Döviz combo column; "TL" is the base currency and is always treated
    /// as rate 1.
    /// </summary>
    private static readonly string[] Dovizler = ["TL", "USD", "EUR", "GBP"];

    /// <summary>
    /// Zero or less means a new voucher. A positive id means an existing one is being edited; the
    /// type combo then stays locked and the voucher number is read-only.
    /// </summary>
    private readonly int _fisId;
    /// <summary>
    /// Id of the resolved header account. It is null when nothing is resolved or the type is free
    /// (Serbest).
    /// </summary>
    private int? _fisHesapId;
    /// <summary>
    /// Starts at the first catalog type so Serbest and SatirAlacakMi checks work before Yukle
    /// selects a type, and stays there if a loaded type id is not found.
    /// </summary>
    private MuhasebeFisTuru _tur = MuhasebeFisTuruKatalogu.Turler[0];
    /// <summary>
    /// Text last written into the header account box by a resolve; FisHesapCoz compares against it
    /// to skip a repeat lookup when the text is unchanged.
    /// </summary>
    private string _fisHesapCozulmus = "";
    /// <summary>
    /// Rates by currency code. If fetching them failed this stays empty, and non-TL rows then fall
    /// back to rate 1.
    /// </summary>
    private Dictionary<string, decimal> _kurlar = [];

    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Width = 150, Font = new("Segoe UI", 10f) };
    private readonly ComboBox _turCombo = Combo(230);
    private readonly TextBox _fisHesapAra = Kutu(230);
    private readonly TextBox _fisNo = Kutu(150);
    private readonly TextBox _aciklama = Kutu(230);
    private readonly ComboBox _subeCombo = Combo(220);
    private readonly ComboBox _masMerCombo = Combo(220);
    private readonly ComboBox _projeCombo = Combo(220);
    private readonly ComboBox _islemGrubu1Combo = Combo(220);
    private readonly TextBox _belgeNo = Kutu(200);
    private readonly DateTimePicker _vade = new() { Format = DateTimePickerFormat.Short, Width = 150, Font = new("Segoe UI", 10f) };
    private readonly ComboBox _durumCombo = Combo(200);

    /// <summary>
    /// Becomes true only after Kaydet succeeds; callers can read it after the dialog closes.
    /// </summary>
    public bool Kaydedildi { get; private set; }

    public MuhasebeFisKartForm(int fisId = 0)
    {
        _fisId = fisId;
        var baslik = "Muhasebe Fişi — " + (fisId > 0 ? "Düzelt" : "Yeni");
        Text = "CyvoDor — " + baslik;
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        MinimumSize = new Size(1100, 700);
        Size = new Size(1180, 760);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;

        Controls.Add(Govde());
        Controls.Add(UiTema.BaslikBar(this, baslik));
        // Durum kutusunda ENTER aşağıdaki gride odaklanıyor.
        EnterGecis.Uygula(this, _fisHesapAra, _durumCombo);
        // Enter is suppressed so the combo does not act on it. The focus move is deferred with
        // BeginInvoke so it runs after the current key processing ends.
        _durumCombo.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            BeginInvoke(GrideOdaklan);
        };
        // Loading waits for Load because Yukle may call Close when the stored voucher cannot be
        // read.
        Load += (_, _) => Yukle();
        // Closing is cancelled only when KapatmaEngellensin says so, which covers the Esc key, the
        // Vazgeç button and the window's close box.
        FormClosing += (_, e) =>
        {
            if (KapatmaEngellensin()) e.Cancel = true;
        };
    }

    /// <summary>
    /// Satır varken kapatmaya kalkınca EVET → kaydet ve kapat, HAYIR → kaydetmeden kapat,
    /// İPTAL → pencerede kal. Normal kaydetme yoluyla (Kaydet butonu/F5) kapanırken
    /// DialogResult OK'a çevrildiği için yeniden sorulmuyor.
    /// </summary>
    private bool KapatmaEngellensin()
    {
        // KaydetTikla and the Yes branch below set OK before closing, so a close that follows a
        // save never asks again.
        if (DialogResult == DialogResult.OK) return false;
        // With no resolved rows the form closes silently; header-only edits are discarded without
        // a prompt.
        if (!Satirlar().Any()) return false;
        var cevap = Mesaj.Goster(this,
            "Fiş kaydedilmedi. Kaydedilsin mi?", "CyvoDor",
            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        if (cevap == DialogResult.Cancel) return true;
        if (cevap == DialogResult.Yes)
        {
            // A failed save keeps the window open so the user can correct the voucher.
            if (!Kaydet()) return true;
            DialogResult = DialogResult.OK;
        }
        return false;
    }

    /// <summary>Esc — ızgara düzenlemeyi iptal eder; düzenlemede değilse pencere kapanır. F5 kaydeder.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // During a cell edit, CancelEdit restores the cell's old value and EndEdit leaves edit
        // mode; returning true keeps this Esc from also closing the form.
        if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
        {
            _grid.CancelEdit();
            _grid.EndEdit();
            return true;
        }
        // Outside an edit, Esc closes the form, which still goes through the unsaved-rows prompt.
        if (keyData == Keys.Escape) { Close(); return true; }
        // F5 saves from anywhere in the form, including while a grid cell is being edited.
        if (keyData == Keys.F5) { KaydetTikla(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // -------------------------------------------------------------- fabrika
    private static TextBox Kutu(int w) => new()
    {
        Size = new(w, 26),
        BorderStyle = BorderStyle.FixedSingle,
        Font = new("Segoe UI", 10f),
        BackColor = UiTema.KutuZemin,
    };

    /// <summary>
    /// DropDownList allows only listed items, so Kaydet can rely on SelectedItem being a
    /// FaturaTanim, a MuhGrupTanim, or the placeholder string.
    /// </summary>
    private static ComboBox Combo(int w) => new()
    {
        Size = new(w, 26),
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new("Segoe UI", 10f),
    };

    /// <summary>
    /// The 4-pixel offset lines the label text up with the 26-pixel box placed at the same y.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, Location = new(x, y + 4),
        ForeColor = UiTema.Metin, Font = new("Segoe UI", 9.5f),
    };

    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new(x, y);
        kap.Controls.Add(c);
    }

    // Izgaraya odaklanılır; seçili hücre yoksa ilk satırın "hesap" sütunundan başlanır.
    private void GrideOdaklan()
    {
        _grid.Focus();
        // An existing current cell is kept; only when none is set does focus start at row 0's
        // account cell.
        if (_grid.Rows.Count > 0 && _grid.CurrentCell is null)
            _grid.CurrentCell = _grid.Rows[0].Cells["hesap"];
    }

    // --------------------------------------------------------------- arayüz
    private Control Govde()
    {
        // Root layout: a fixed 200-pixel header row, the grid filling the remaining height, and a
        // fixed 70-pixel bottom bar.
        var kok = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
        };
        kok.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        kok.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));           // üst alan
        kok.RowStyles.Add(new RowStyle(SizeType.Percent, 100));            // izgara
        kok.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));            // alt bar

        kok.Controls.Add(UstAlan(), 0, 0);
        kok.Controls.Add(GridAlani(), 0, 1);
        kok.Controls.Add(AltBar(), 0, 2);
        return kok;
    }

    private Control UstAlan()
    {
        var satir = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,
            BackColor = UiTema.Arkaplan,
        };
        // Splits the header row into three columns at 36, 32 and 32 percent: voucher data, special
        // groups and document.
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        satir.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        satir.Controls.Add(FisBilgileriGrubu(), 0, 0);
        satir.Controls.Add(OzelGruplarGrubu(), 1, 0);
        satir.Controls.Add(BelgeGrubu(), 2, 0);
        return satir;
    }

    private static GroupBox Grup(string baslik) => new()
    {
        Dock = DockStyle.Fill, Text = baslik,
        Font = new("Segoe UI", 9.5f, FontStyle.Bold),
        Padding = new(6, 4, 6, 4), Margin = new(4),
        BackColor = UiTema.Panel,
    };

    private Control FisBilgileriGrubu()
    {
        // Row r sits at 22 + 33·r pixels, so row 0 is at 22 and row 4 at 154, keeping five
        // 26-pixel rows inside the 200-pixel header.
        int Y(int r) => 22 + r * 33;
        var g = Grup("Fiş Bilgileri");
        g.Controls.Add(Etiket("Tarih", 14, Y(0)));
        Yerlestir(g, _tarih, 96, Y(0));
        g.Controls.Add(Etiket("Fiş Türü", 14, Y(1)));
        Yerlestir(g, _turCombo, 96, Y(1));
        g.Controls.Add(Etiket("Fiş Hesabı", 14, Y(2)));
        Yerlestir(g, _fisHesapAra, 96, Y(2));
        UiTema.Ipucu(_fisHesapAra, "Kod ya da ad yazıp Enter…");
        // Enter resolves the account at once. Leave also resolves, and the cached text check in
        // FisHesapCoz stops the second call from querying again.
        _fisHesapAra.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                FisHesapCoz();
            }
        };
        _fisHesapAra.Leave += (_, _) => FisHesapCoz();
        g.Controls.Add(Etiket("Fiş No", 14, Y(3)));
        Yerlestir(g, _fisNo, 96, Y(3));
        g.Controls.Add(Etiket("Açıklama", 14, Y(4)));
        Yerlestir(g, _aciklama, 96, Y(4));

        // Subscribed before Yukle fills the items, so selecting a type there already runs
        // TurDegisti.
        _turCombo.SelectedIndexChanged += (_, _) => TurDegisti();
        return g;
    }

    private Control OzelGruplarGrubu()
    {
        int Y(int r) => 22 + r * 33;
        var g = Grup("Özel Gruplar");
        g.Controls.Add(Etiket("Şube", 14, Y(0)));
        Yerlestir(g, _subeCombo, 110, Y(0));
        g.Controls.Add(Etiket("Masraf Merkezi", 14, Y(1)));
        Yerlestir(g, _masMerCombo, 110, Y(1));
        g.Controls.Add(Etiket("Proje", 14, Y(2)));
        Yerlestir(g, _projeCombo, 110, Y(2));
        g.Controls.Add(Etiket("İşlem Grubu 1", 14, Y(3)));
        Yerlestir(g, _islemGrubu1Combo, 110, Y(3));
        return g;
    }

    private Control BelgeGrubu()
    {
        int Y(int r) => 22 + r * 33;
        var g = Grup("Belge");
        g.Controls.Add(Etiket("Belge No", 14, Y(0)));
        Yerlestir(g, _belgeNo, 90, Y(0));
        g.Controls.Add(Etiket("Vade", 14, Y(1)));
        Yerlestir(g, _vade, 90, Y(1));
        g.Controls.Add(Etiket("Fiş Durumu", 14, Y(2)));
        Yerlestir(g, _durumCombo, 90, Y(2));
        return g;
    }

    private Control GridAlani()
    {
        var kap = new Panel { Dock = DockStyle.Fill, Padding = new(16, 6, 16, 4), BackColor = UiTema.Arkaplan };
        // The grid is configured before it is added to its panel.
        GridKur();
        kap.Controls.Add(_grid);
        return kap;
    }

    private Control AltBar()
    {
        var bar = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new(16, 8, 16, 8) };

        var sol = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        // The margins space the three labels across the left side of the bar.
        _borcLbl.ForeColor = UiTema.Metin; _borcLbl.Margin = new(0, 6, 24, 0);
        _alacakLbl.ForeColor = UiTema.Metin; _alacakLbl.Margin = new(0, 6, 24, 0);
        _farkLbl.Margin = new(0, 4, 0, 0);
        sol.Controls.Add(_borcLbl);
        sol.Controls.Add(_alacakLbl);
        sol.Controls.Add(_farkLbl);

        var kaydet = new PosButton
        {
            Text = "Kaydet (F5)", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Right, Width = 150,
            Font = new("Segoe UI", 10f, FontStyle.Bold),
        };
        // The button uses the same path as F5: save, set OK, then close.
        kaydet.Click += (_, _) => KaydetTikla();
        var vazgec = new PosButton
        {
            Text = "Vazgeç (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Dock = DockStyle.Right, Width = 130, Margin = new(0, 0, 10, 0),
        };
        vazgec.Click += (_, _) => Close();

        bar.Controls.Add(sol);
        bar.Controls.Add(kaydet);
        bar.Controls.Add(vazgec);
        return bar;
    }

    // ------------------------------------------------- ızgara (alt satırlar)
    private sealed class KalemGrid : DataGridView
    {
        /// <summary>
        /// GridKur sets these callbacks. A true result means the form handled the key and the
        /// grid's default move is skipped; false or null falls back to normal grid behaviour.
        /// </summary>
        public Func<bool>? EnterIsle;
        public Func<bool>? AsagiIsle;

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // While a cell editor is active, Enter comes through dialog-key processing. The
            // KeyCode mask strips modifiers, so Shift+Enter is routed here too.
            if ((keyData & Keys.KeyCode) == Keys.Enter && (EnterIsle?.Invoke() ?? false))
                return true;
            return base.ProcessDialogKey(keyData);
        }

        protected override bool ProcessDataGridViewKey(KeyEventArgs e)
        {
            // When no editor is active, Enter and Down come through the grid's own key handling
            // instead.
            if (e.KeyCode == Keys.Enter && (EnterIsle?.Invoke() ?? false)) return true;
            if (e.KeyCode == Keys.Down && (AsagiIsle?.Invoke() ?? false)) return true;
            return base.ProcessDataGridViewKey(e);
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the grid and the labels exist when
    /// Govde lays them out.
    /// </summary>
    private readonly KalemGrid _grid = new();
    private readonly Label _borcLbl = new() { AutoSize = true, Font = new("Segoe UI", 10f, FontStyle.Bold) };
    private readonly Label _alacakLbl = new() { AutoSize = true, Font = new("Segoe UI", 10f, FontStyle.Bold) };
    /// <summary>
    /// Shows the difference on free types and the total on others; OzetGuncelle also sets its
    /// colour.
    /// </summary>
    private readonly Label _farkLbl = new() { AutoSize = true, Font = new("Segoe UI", 11f, FontStyle.Bold) };

    private void GridKur()
    {
        _grid.Dock = DockStyle.Fill;
        // User-added rows give a trailing new-row placeholder, which Satirlar skips.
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
        _grid.ColumnHeadersDefaultCellStyle.Font = new("Segoe UI", 9f, FontStyle.Bold);
        _grid.DefaultCellStyle.Font = new("Segoe UI", 9.5f);
        _grid.DefaultCellStyle.SelectionBackColor = EnterGecis.OdakZemin;
        _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(30, 41, 59);
        // Typing in a cell starts editing directly, without a double-click.
        _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;

        // Adds a text column. FillWeight sets relative widths, and read-only columns get a grey
        // tint.
        void Kol(string ad, string bas, int w, bool salt, DataGridViewContentAlignment hiz)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = ad, HeaderText = bas, FillWeight = w, ReadOnly = salt,
                DefaultCellStyle = { Alignment = hiz }, SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            if (salt) c.DefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
            _grid.Columns.Add(c);
        }

        // These column names are the keys that HucreBitti, SiraAlanlar, GridEnter and
        // SatirHucreleriYaz use to find cells.
        Kol("hesap", "Hesap Kodu / Ad", 13, false, DataGridViewContentAlignment.MiddleLeft);
        // Read-only; RowDoldur fills it from the resolved account.
        Kol("hesapadi", "Hesap Ünvanı", 22, true, DataGridViewContentAlignment.MiddleLeft);
        Kol("aciklama", "Açıklama", 19, false, DataGridViewContentAlignment.MiddleLeft);
        var doviz = new DataGridViewComboBoxColumn
        {
            Name = "doviz", HeaderText = "Döviz", FillWeight = 8, FlatStyle = FlatStyle.Flat,
        };
        foreach (var d in Dovizler) doviz.Items.Add(d);
        doviz.SortMode = DataGridViewColumnSortMode.NotSortable;
        doviz.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns.Add(doviz);
        Kol("kur", "Kur", 8, false, DataGridViewContentAlignment.MiddleRight);
        Kol("tutar", "Tutar", 13, false, DataGridViewContentAlignment.MiddleRight);
        Kol("dtutar", "D.Tutar", 12, false, DataGridViewContentAlignment.MiddleRight);
        Kol("borc", "Borç", 11, false, DataGridViewContentAlignment.MiddleRight);
        Kol("alacak", "Alacak", 11, false, DataGridViewContentAlignment.MiddleRight);
        Kol("dborc", "D.Borç", 10, false, DataGridViewContentAlignment.MiddleRight);
        Kol("dalacak", "D.Alacak", 10, false, DataGridViewContentAlignment.MiddleRight);

        // CellEndEdit is the only point where typed values reach the row model.
        _grid.CellEndEdit += (_, e) => HucreBitti(e.RowIndex, e.ColumnIndex);
        // A deleted row takes its Tag model with it, so the type lock and the totals are
        // recomputed.
        _grid.UserDeletedRow += (_, _) => { TurKilitGuncelle(); OzetGuncelle(); };
        _grid.EnterIsle = GridEnter;
        _grid.AsagiIsle = GridAsagi;
    }

    // -------------------------------------------------------- yükleme/tür
    private IEnumerable<MuhasebeFisSatir> Satirlar()
    {
        // Only rows whose Tag holds a model count. A row whose account text never resolved is
        // ignored by the totals, the type lock, the close prompt and the save.
        foreach (DataGridViewRow r in _grid.Rows)
            if (!r.IsNewRow && r.Tag is MuhasebeFisSatir s) yield return s;
    }

    private void Yukle()
    {
        foreach (var t in MuhasebeFisTuruKatalogu.Turler) _turCombo.Items.Add(t);
        _durumCombo.Items.AddRange(["İşlemde", "Planlandı"]);
        // A rate failure is swallowed; new non-TL rows then use rate 1.
        try { _kurlar = SatisServis.KurGetir(); } catch { _kurlar = []; }
        var oturum = Auth.Oturum.Kullanici;
        // If the branch list fails the combo stays empty, SeciliSubeYap selects nothing, and
        // Kaydet sends SubeId 0.
        try { foreach (var s in FaturaServis.Subeler()) _subeCombo.Items.Add(s); }
        catch { /* şube listesi alınamadı — seçimsiz devam */ }
        // New vouchers default to the session user's branch, or to the first branch if that one is
        // not listed.
        SeciliSubeYap(oturum.SubeId);
        // The placeholder string must be item 0: SeciliGrupYap falls back to index 0, and Kaydet
        // turns any non-MuhGrupTanim selection into id 0.
        _masMerCombo.Items.Add("— (seçilmedi) —");
        // Each group combo loads the groups of its own type number from the same service call.
        try { foreach (var g in TanimServis.MuhGruplarTip(6)) _masMerCombo.Items.Add(g); }
        catch { /* alınamadı */ }
        _masMerCombo.SelectedIndex = 0;
        _projeCombo.Items.Add("— (seçilmedi) —");
        try { foreach (var g in TanimServis.MuhGruplarTip(7)) _projeCombo.Items.Add(g); }
        catch { /* alınamadı */ }
        _projeCombo.SelectedIndex = 0;
        _islemGrubu1Combo.Items.Add("— (seçilmedi) —");
        try { foreach (var g in TanimServis.MuhGruplarTip(3)) _islemGrubu1Combo.Items.Add(g); }
        catch { /* alınamadı */ }
        _islemGrubu1Combo.SelectedIndex = 0;

        // New voucher path. Setting index 0 fires TurDegisti through the event; the direct call
        // repeats it, which only reapplies the same settings.
        if (_fisId <= 0)
        {
            _turCombo.SelectedIndex = 0;
            _tarih.Value = DateTime.Today;
            _vade.Value = DateTime.Today;
            _durumCombo.SelectedIndex = 0;
            // The number is taken from FisServis.YeniFisNo when the form opens and can still be
            // edited.
            _fisNo.Text = FisServis.YeniFisNo();
            TurDegisti();
            return;
        }
        MuhasebeFisBaslik? b;
        // A read error or a missing voucher shows an error and closes the form; the returns stop
        // the fields from being filled.
        try { b = MuhasebeFisServis.Getir(_fisId); }
        catch (Exception ex) { Mesaj.Hata(this, "Fiş okunamadı:\n" + ex.Message, "CyvoDor"); Close(); return; }
        if (b is null) { Mesaj.Hata(this, "Fiş bulunamadı (silinmiş olabilir).", "CyvoDor"); Close(); return; }

        var tur = MuhasebeFisTuruKatalogu.Bul(b.FisTurId);
        // An unknown type id leaves the combo without a selection, so TurDegisti returns early and
        // the catalog's first type stays in _tur.
        if (tur is not null) _turCombo.SelectedItem = tur;
        _tarih.Value = b.Tarih;
        _vade.Value = b.Vade;
        // Status -1 maps to the second item, "Planlandı", and any other value to "İşlemde"; Kaydet
        // maps them back the same way.
        _durumCombo.SelectedIndex = b.FisDurumId == -1 ? 1 : 0;
        _fisNo.Text = b.FisNo;
        _fisNo.ReadOnly = true;
        _belgeNo.Text = b.BelgeNo;
        _aciklama.Text = b.Aciklama;
        _fisHesapId = b.FisHesapId;
        // The display text and the cache are set together, so leaving the box unchanged does not
        // query again.
        _fisHesapAra.Text = _fisHesapCozulmus = b.FisHesapId > 0 ? b.FisHesapKodu + " — " + b.FisHesapAdi : "";
        SeciliSubeYap(b.SubeId);
        SeciliGrupYap(_masMerCombo, b.MasMerId);
        SeciliGrupYap(_projeCombo, b.ProjeId);
        SeciliGrupYap(_islemGrubu1Combo, b.IslemGrubu1Id);
        foreach (var s in b.Satirlar)
        {
            // Loaded rows keep the stored model with its Id in Tag. Text cells are written
            // directly, while the amount cells are derived from the model.
            var i = _grid.Rows.Add();
            var r = _grid.Rows[i];
            r.Tag = s;
            r.Cells["hesap"].Value = s.HesapKodu;
            r.Cells["hesapadi"].Value = s.HesapAdi;
            r.Cells["aciklama"].Value = s.Aciklama;
            r.Cells["doviz"].Value = s.Doviz;
            SatirHucreleriYaz(r, s);
        }
        // Called after the rows exist, so the columns shown match the loaded type and the totals
        // include every row.
        TurDegisti();
        OzetGuncelle();
    }

    private void SeciliSubeYap(int subeId)
    {
        // The cast assumes the combo holds only FaturaTanim items, which is what Yukle adds.
        foreach (FaturaTanim s in _subeCombo.Items)
            if (s.Id == subeId) { _subeCombo.SelectedItem = s; return; }
        if (_subeCombo.Items.Count > 0) _subeCombo.SelectedIndex = 0;
    }

    /// <summary>Muhasebe grubu kutusu (Masraf Merkezi/Proje/Islem Grubu 1) — id'ye göre
    /// seçer; id 0 (Seçilmedi) ya da bulunamadıysa baştaki ("— (seçilmedi) —") seçilir.</summary>
    private static void SeciliGrupYap(ComboBox combo, int id)
    {
        // Any id of 0 or less selects the placeholder.
        if (id <= 0) { combo.SelectedIndex = 0; return; }
        // OfType skips the placeholder string, so only real groups are compared by Id.
        foreach (var g in combo.Items.OfType<MuhGrupTanim>())
            if (g.Id == id) { combo.SelectedItem = g; return; }
        combo.SelectedIndex = 0;
    }

    private void TurDegisti()
    {
        // A null or non-type selection is ignored and the previous _tur stays.
        if (_turCombo.SelectedItem is not MuhasebeFisTuru t) return;
        _tur = t;
        // A free type disables the header account and uses separate Borç/Alacak columns. Other
        // types show one Tutar column whose side comes from SatirAlacakMi.
        var serbest = t.Serbest;
        _fisHesapAra.Enabled = !serbest;
        // Switching to a free type drops any resolved header account.
        if (serbest) { _fisHesapId = null; _fisHesapCozulmus = _fisHesapAra.Text = ""; }

        // Only column visibility changes; every row model still keeps both Borc and Alacak.
        _grid.Columns["tutar"].Visible = !serbest;
        _grid.Columns["dtutar"].Visible = !serbest;
        _grid.Columns["borc"].Visible = serbest;
        _grid.Columns["alacak"].Visible = serbest;
        _grid.Columns["dborc"].Visible = serbest;
        _grid.Columns["dalacak"].Visible = serbest;
        TurKilitGuncelle();
        OzetGuncelle();
    }

    /// <summary>
    /// The type combo is enabled only for a new voucher with no resolved rows; RowDoldur, row
    /// deletion and TurDegisti refresh this.
    /// </summary>
    private void TurKilitGuncelle() => _turCombo.Enabled = _fisId <= 0 && !Satirlar().Any();

    // -------------------------------------------------------- hesap arama
    private void FisHesapCoz()
    {
        // Free types have no header account, and the box is disabled for them.
        if (_tur.Serbest) return;
        var q = _fisHesapAra.Text.Trim();
        // Clearing the box also clears the resolved id.
        if (q.Length == 0) { _fisHesapId = null; _fisHesapCozulmus = ""; return; }
        if (q == _fisHesapCozulmus) return;
        List<FisHesap> liste;
        try
        {
            // When the type restricts the account type (HesapTipId > 0), all accounts of that type
            // are fetched and filtered locally by a case-insensitive substring of code or name;
            // otherwise the server search is used. Example: "120" keeps every account whose code
            // or name contains "120".
            liste = _tur.HesapTipId is > 0 ? FisServis.Hesaplar(_tur.HesapTipId.Value)
                                           : FisServis.HesapAra(q);
            if (_tur.HesapTipId is > 0)
                liste = [.. liste.Where(h => h.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || h.Ad.Contains(q, StringComparison.OrdinalIgnoreCase))];
        }
        catch (Exception ex) { Mesaj.Uyari(this, "Arama hatası:\n" + ex.Message, "CyvoDor"); return; }
        // Exactly one match is taken directly. Zero or several open the selection dialog, where an
        // empty list offers "Yeni Hesap".
        var secilen = liste.Count == 1 ? liste[0] : Sec(liste, q);
        // Cancelling leaves the typed text, and the previous resolved id is kept.
        if (secilen is null) return;
        _fisHesapId = secilen.HesapId;
        _fisHesapCozulmus = _fisHesapAra.Text = secilen.Kodu + " — " + secilen.Ad;
    }

    private FisHesap? Sec(List<FisHesap> liste, string aramaMetni)
    {
        // The dialog is disposed after use. Secilen is read before disposal, so the chosen account
        // survives.
        using var dlg = new SecimDialog("Hesap Seç", liste, aramaMetni);
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.Secilen : null;
    }

    // --------------------------------------------------- satır düzenleme
    private string[] SiraAlanlar => _tur.Serbest
        ? ["hesap", "aciklama", "doviz", "kur", "borc", "alacak", "dborc", "dalacak"]
        : ["hesap", "aciklama", "doviz", "kur", "tutar", "dtutar"];

    private void HucreBitti(int satir, int kolon)
    {
        // A negative index comes from the header row and is ignored.
        if (satir < 0) return;
        var row = _grid.Rows[satir];
        if (row.IsNewRow) return;
        var alan = _grid.Columns[kolon].Name;

        // Account edits go to resolution and return early, since the row model may not exist yet.
        if (alan == "hesap") { HesapCoz(row, row.Cells["hesap"].Value?.ToString() ?? ""); return; }
        if (row.Tag is not MuhasebeFisSatir s) return;    // hesap çözülmemiş satırda alan yok

        // The description is stored trimmed; no cells depend on it, so there is no redraw.
        if (alan == "aciklama") { s.Aciklama = row.Cells["aciklama"].Value?.ToString()?.Trim() ?? ""; return; }

        // Satır TL tabanında tutulur (Borc/Alacak), D.* hücresi doviz/kura göre türetilir;
        // kur 0 ise 1 sayılır.
        var kur = s.Kur <= 0 ? 1m : s.Kur;
        // Every amount case writes TL values into the model; redisplay happens once after the
        // switch.
        switch (alan)
        {
            // TL forces rate 1. Another currency takes the fetched rate if it is positive,
            // otherwise the old rate stays. TL amounts are unchanged and only the D.* cells move:
            // Borc 1000 at a 32.5 rate shows D.Borç 30,77.
            case "doviz":
                s.Doviz = row.Cells["doviz"].Value?.ToString() ?? "TL";
                if (s.Doviz == "TL") s.Kur = 1m;
                else if (_kurlar.TryGetValue(s.Doviz, out var k) && k > 0) s.Kur = k;
                break;
            case "kur":
                // The parse writes into kur; unparsable text yields 0, which is stored as 1.
                Sayi(row.Cells["kur"].Value?.ToString() ?? "", out kur);
                s.Kur = kur <= 0 ? 1m : kur;
                break;
            case "tutar":
                Sayi(row.Cells["tutar"].Value?.ToString() ?? "", out var tl);
                TlUygula(s, tl);
                break;
            // The foreign amount converts with the rate as it was before this edit: 100 at rate
            // 32.5 becomes 3250 TL. A TL row takes the amount as is.
            case "dtutar":
                Sayi(row.Cells["dtutar"].Value?.ToString() ?? "", out var dt);
                TlUygula(s, s.Doviz == "TL" ? dt : Math.Round(dt * kur, 2));
                break;
            // A positive debit clears the credit, so normally only one side is non-zero. A zero
            // entry leaves the other side untouched.
            case "borc":
                Sayi(row.Cells["borc"].Value?.ToString() ?? "", out var bo);
                s.Borc = bo;
                if (bo > 0) s.Alacak = 0;
                break;
            case "dborc":
                Sayi(row.Cells["dborc"].Value?.ToString() ?? "", out var db);
                s.Borc = s.Doviz == "TL" ? db : Math.Round(db * kur, 2);
                if (s.Borc > 0) s.Alacak = 0;
                break;
            case "alacak":
                Sayi(row.Cells["alacak"].Value?.ToString() ?? "", out var al);
                s.Alacak = al;
                if (al > 0) s.Borc = 0;
                break;
            case "dalacak":
                Sayi(row.Cells["dalacak"].Value?.ToString() ?? "", out var da);
                s.Alacak = s.Doviz == "TL" ? da : Math.Round(da * kur, 2);
                if (s.Alacak > 0) s.Borc = 0;
                break;
            // Read-only or unlisted columns change nothing and skip the redraw.
            default:
                return;
        }
        // The redraw replaces typed text with formatted values, so typing "1234.5" shows
        // "1.234,50".
        SatirHucreleriYaz(row, s);
        OzetGuncelle();
    }

    /// <summary>Tek "Tutar" alanlı satırda tutar, fiş türü alacaklıysa Alacak'a,
    /// değilse Borç'a yazılır.</summary>
    private void TlUygula(MuhasebeFisSatir s, decimal tl)
    {
        // Writing one side always zeroes the other, so Tutar equals whichever side holds the
        // amount.
        if (_tur.SatirAlacakMi) { s.Alacak = tl; s.Borc = 0; }
        else { s.Borc = tl; s.Alacak = 0; }
    }

    private void SatirHucreleriYaz(DataGridViewRow row, MuhasebeFisSatir s)
    {
        // Foreign cells are TL divided by the rate, rounded to 2 places: 1000 TL at 32.5 gives
        // 30,77. Zero amounts show empty, and the rate shows up to four decimals, e.g. "32,5".
        var kur = s.Kur <= 0 ? 1m : s.Kur;
        decimal D(decimal tl) => s.Doviz == "TL" ? tl : Math.Round(tl / kur, 2);
        row.Cells["kur"].Value = kur.ToString("0.####", Tr);
        row.Cells["tutar"].Value = s.Borc + s.Alacak > 0 ? (s.Borc + s.Alacak).ToString("N2", Tr) : "";
        row.Cells["borc"].Value = s.Borc > 0 ? s.Borc.ToString("N2", Tr) : "";
        row.Cells["alacak"].Value = s.Alacak > 0 ? s.Alacak.ToString("N2", Tr) : "";
        row.Cells["dtutar"].Value = s.Borc + s.Alacak > 0 ? D(s.Borc + s.Alacak).ToString("N2", Tr) : "";
        row.Cells["dborc"].Value = s.Borc > 0 ? D(s.Borc).ToString("N2", Tr) : "";
        row.Cells["dalacak"].Value = s.Alacak > 0 ? D(s.Alacak).ToString("N2", Tr) : "";
    }

    /// <summary>Enter — sonraki görünür düzenlenebilir hücreye; son sütundaysa
    /// aşağıdaki satırın hesap hücresine geçer.</summary>
    private bool GridEnter()
    {
        // With no current cell the grid's default Enter handling applies.
        if (_grid.CurrentCell is null) return false;
        var alan = _grid.Columns[_grid.CurrentCell.ColumnIndex].Name;
        var ri = _grid.CurrentCell.RowIndex;
        // EndEdit commits the cell first, firing CellEndEdit so HucreBitti updates the model
        // before focus moves.
        _grid.EndEdit();
        if (alan == "hesap") return true;   // hesap sütunundaysa aşağı/sonrakine odak bu metotta yönetilmiyor

        // The order is read now, while _tur is the type whose columns are visible.
        var sira = SiraAlanlar;
        var idx = Array.IndexOf(sira, alan);
        // The move is deferred so the grid finishes its current key processing first; the row
        // index is rechecked because rows may change meanwhile.
        BeginInvoke(() =>
        {
            if (ri < 0 || ri >= _grid.Rows.Count) return;
            // Hidden columns are skipped. On a free type, Enter on "kur" lands on "borc"; on other
            // types, Enter on "dtutar" runs past the end and goes to the next row's account cell.
            int i = idx + 1;
            while (i < sira.Length && !_grid.Columns[sira[i]].Visible) i++;
            // A column outside the order, such as "hesapadi", has idx -1 and goes straight to the
            // next row.
            if (idx >= 0 && i < sira.Length) { _grid.CurrentCell = _grid.Rows[ri].Cells[sira[i]]; return; }
            // On the last row nothing moves, but Enter is still consumed.
            if (ri + 1 < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri + 1].Cells["hesap"];
        });
        return true;
    }

    /// <summary>↓ tuşu — sonraki satır varsa onun hesap hücresine geçer; yoksa ızgaranın
    /// kendi davranışına bırakır.</summary>
    private bool GridAsagi()
    {
        if (_grid.CurrentCell is null) return false;
        var ri = _grid.CurrentCell.RowIndex;
        // On the new-row placeholder, or with a bad index, the grid keeps its own Down behaviour.
        if (ri < 0 || ri >= _grid.Rows.Count || _grid.Rows[ri].IsNewRow) return false;
        // The row below may be the new-row placeholder; Down then lands on its account cell.
        if (ri + 1 >= _grid.Rows.Count) return false;
        _grid.EndEdit();
        BeginInvoke(() =>
        {
            if (ri + 1 < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri + 1].Cells["hesap"];
        });
        return true;
    }

    private void HesapCoz(DataGridViewRow row, string q)
    {
        q = q.Trim();
        // Empty input keeps whatever model the row already had.
        if (q.Length == 0) return;
        // Aynı değer tekrar girilince yeniden sorgu yapılmaz — kullanıcının girdiği açıklama korunur.
        if (row.Tag is MuhasebeFisSatir eski
            && (eski.HesapKodu.Equals(q, StringComparison.OrdinalIgnoreCase)
                || eski.HesapAdi.Equals(q, StringComparison.OrdinalIgnoreCase))) return;
        List<FisHesap> liste;
        // Row accounts always use the general search, with no account-type filter from the voucher
        // type.
        try { liste = FisServis.HesapAra(q); }
        catch (Exception ex) { Mesaj.Uyari(this, "Arama hatası:\n" + ex.Message, "CyvoDor"); return; }
        var secilen = liste.Count == 1 ? liste[0] : Sec(liste, q);
        // Cancelling the dialog leaves the row and its model unchanged.
        if (secilen is null) return;
        RowDoldur(row, secilen);
    }

    private void RowDoldur(DataGridViewRow row, FisHesap h)
    {
        // Changing an existing row's account keeps its stored Id, currency, rate, amounts and
        // description. A first fill takes the account's currency and the current rate for it, or 1
        // if no positive rate is known.
        var eski = row.Tag as MuhasebeFisSatir;
        var doviz = eski?.Doviz ?? h.Doviz;        // satırın mevcut dövizi hesap değişince korunur
        var kur = eski?.Kur ?? (doviz == "TL" ? 1m : _kurlar.TryGetValue(doviz, out var kk) && kk > 0 ? kk : 1m);
        var s = new MuhasebeFisSatir
        {
            Id = eski?.Id ?? 0, HesapId = h.HesapId, HesapKodu = h.Kodu, HesapAdi = h.Ad,
            Aciklama = row.Cells["aciklama"].Value?.ToString() ?? eski?.Aciklama ?? "",
            Doviz = doviz, Kur = kur,
            Borc = eski?.Borc ?? 0, Alacak = eski?.Alacak ?? 0,
        };
        row.Tag = s;
        row.Cells["hesap"].Value = h.Kodu;
        row.Cells["hesapadi"].Value = h.Ad;
        row.Cells["doviz"].Value = s.Doviz;
        SatirHucreleriYaz(row, s);
        // The first resolved row locks the type combo.
        TurKilitGuncelle();
        OzetGuncelle();
        // The index is captured for the deferred move to the description cell, which runs only if
        // the row still exists.
        var ri = row.Index;
        // Hesap eşleşince açıklama hücresine geçilir
        BeginInvoke(() => { if (ri >= 0 && ri < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[ri].Cells["aciklama"]; });
    }

    /// <summary>
    /// Dots become commas so "12.5" and "12,5" both parse as 12,5 under tr-TR. On failure d is 0,
    /// and callers ignore the return value, so unparsable text counts as 0.
    /// </summary>
    private static bool Sayi(string s, out decimal d)
        => decimal.TryParse((s ?? "").Trim().Replace('.', ','),
            System.Globalization.NumberStyles.Number, Tr, out d);

    private void OzetGuncelle()
    {
        // Totals are summed from the row models, not from cell text.
        var liste = Satirlar().ToList();
        decimal toplamBorc = liste.Sum(s => s.Borc), toplamAlacak = liste.Sum(s => s.Alacak);
        _borcLbl.Text = $"Borç: {toplamBorc:N2}";
        _alacakLbl.Text = $"Alacak: {toplamAlacak:N2}";
        // Free types show Borç minus Alacak, green at zero and red otherwise. Other types show the
        // larger total: credit rows of 500 and 300 give Alacak 800, Borç 0 and Toplam 800.
        if (_tur.Serbest)
        {
            var fark = toplamBorc - toplamAlacak;
            _farkLbl.Text = $"Fark: {fark:N2}";
            _farkLbl.ForeColor = fark == 0 ? UiTema.Basari : UiTema.Tehlike;
        }
        else
        {
            _farkLbl.Text = $"Toplam: {Math.Max(toplamBorc, toplamAlacak):N2}";
            _farkLbl.ForeColor = UiTema.Metin;
        }
    }

    // ------------------------------------------------------------ kaydet
    private void KaydetTikla()
    {
        // OK is set before Close, so FormClosing does not ask to save again.
        if (!Kaydet()) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    private bool Kaydet()
    {
        // Commits any cell still being edited, so its value reaches the model before the rows are
        // collected.
        _grid.EndEdit();
        // The header itself is always TL at rate 1; currencies live on the rows.
        var baslik = new MuhasebeFisBaslik
        {
            FisId = _fisId, FisTurId = _tur.FisTurId, FisNo = _fisNo.Text.Trim(),
            Tarih = _tarih.Value.Date, FisHesapId = _fisHesapId,
            BelgeNo = _belgeNo.Text.Trim(), Aciklama = _aciklama.Text.Trim(),
            Doviz = "TL", Kur = 1m, Vade = _vade.Value.Date,
            FisDurumId = _durumCombo.SelectedIndex == 1 ? -1 : 0,
            SubeId = (_subeCombo.SelectedItem as FaturaTanim)?.Id ?? 0,
            // "— (seçilmedi) —" MuhGrupTanim değil string kalır → id 0
            MasMerId = (_masMerCombo.SelectedItem as MuhGrupTanim)?.Id ?? 0,
            ProjeId = (_projeCombo.SelectedItem as MuhGrupTanim)?.Id ?? 0,
            IslemGrubu1Id = (_islemGrubu1Combo.SelectedItem as MuhGrupTanim)?.Id ?? 0,
        };
        // Only rows with a resolved model are sent.
        baslik.Satirlar.AddRange(Satirlar());

        // Bağlı Çek/Senet: düzenlenen fiş tek satırlıysa ve bir çek/senet kaydına bağlıysa,
        // satırın tutarı ya da dövizi değiştiğinde onay alınıp çek/senet kaydı da aynı
        // değerlerle güncellenir.
        CekKayit? bagli = null;
        decimal satirTl = 0, satirDoviz = 0;
        // The linked-cheque check runs only when editing an existing voucher that has exactly one
        // row.
        if (_fisId > 0 && baslik.Satirlar.Count == 1)
        {
            try { bagli = CekSenetServis.BulFisIle(_fisId); } catch { /* çek kaydı okunamadıysa fiş kaydı yarıda kalmasın */ }
            if (bagli is not null)
            {
                var s0 = baslik.Satirlar[0];
                satirTl = s0.Borc + s0.Alacak;
                // The foreign amount is derived the same way as in SatirHucreleriYaz: 3250 TL at
                // rate 32.5 gives 100.
                satirDoviz = s0.Doviz == "TL" ? satirTl : Math.Round(satirTl / (s0.Kur <= 0 ? 1m : s0.Kur), 2);
                // Differences of at most 0.005 count as equal; if both amounts and the currency
                // match, no cheque update is done. Declining the prompt aborts the whole save.
                if (Math.Abs(satirTl - bagli.TlTutar) <= 0.005m && Math.Abs(satirDoviz - bagli.Tutar) <= 0.005m
                    && string.Equals(s0.Doviz, bagli.Doviz, StringComparison.OrdinalIgnoreCase)) bagli = null;   // değiştirilmedi
                else if (Mesaj.Goster(this,
                    $"Bu fiş \"{bagli.CekNo}\" nolu Çek/Senet kaydına bağlı.\n" +
                    $"Kaydedilince çekin tutarı da {bagli.TlTutar:N2} TL → {satirTl:N2} TL olarak " +
                    "güncellenecek. Devam edilsin mi?", "CyvoDor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return false;
            }
        }

        try
        {
            // The voucher is saved before the cheque is updated. An exception from either call
            // shows a warning and returns false, keeping the form open.
            MuhasebeFisServis.Kaydet(baslik);
            if (bagli is not null)
                CekSenetServis.TutarGuncelle(bagli.CekId, satirDoviz, baslik.Satirlar[0].Doviz, satirTl);
        }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message, "CyvoDor"); return false; }

        Kaydedildi = true;
        return true;
    }

    // ----------------------------------------------------- hesap seçim diyalogu
    private sealed class SecimDialog : Form
    {
        /// <summary>
        /// A copy, so accounts that SeciliYap inserts do not change the caller's list.
        /// </summary>
        private readonly List<FisHesap> _liste;
        private readonly string _aramaMetni;
        /// <summary>
        /// The choice is the current row's Tag; an empty list yields null.
        /// </summary>
        public FisHesap? Secilen => _grid.CurrentRow?.Tag as FisHesap;

        private readonly Label _ipucu = new()
        {
            Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = UiTema.MetinSoluk, Font = new("Segoe UI", 8.5f),
        };
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            EnableHeadersVisualStyles = false, StandardTab = true,
            Font = new("Segoe UI", 9.5f),
        };

        public SecimDialog(string baslik, List<FisHesap> liste, string aramaMetni)
        {
            _liste = [.. liste];
            _aramaMetni = aramaMetni;
            Text = "CyvoDor — " + baslik;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new(520, 420);
            BackColor = UiTema.Panel;
            KeyPreview = true;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new("Segoe UI", 9f, FontStyle.Bold);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kod", FillWeight = 35, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ad", FillWeight = 65, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            ListeYaz();
            // The header row (index -1) is ignored on double-click.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Tamam(); };
            _grid.KeyDown += (_, e) =>
            {
                // Enter picks the current row, and suppressing the key stops the grid from moving
                // down a row.
                if (e.KeyCode == Keys.Enter) { Tamam(); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };

            // Alt bar: Seç, Yeni Hesap ve Düzelt (cari kartı açar).
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new(10) };
            // Docked right. The two other buttons are placed by Location at the bar's left.
            var sec = new PosButton { Text = "Seç", Renk = UiTema.Mor, RenkAlt = Color.FromArgb(126, 34, 206), Dock = DockStyle.Right, Width = 110 };
            sec.Click += (_, _) => Tamam();
            var yeni = new PosButton { Text = "Yeni Hesap", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Location = new(10, 9), Size = new(110, 34), Font = new("Segoe UI", 9f, FontStyle.Bold) };
            var duzelt = new PosButton { Text = "Düzelt", Renk = Color.FromArgb(217, 119, 6), RenkAlt = Color.FromArgb(146, 64, 14), Location = new(128, 9), Size = new(100, 34), Font = new("Segoe UI", 9f, FontStyle.Bold) };
            yeni.Click += (_, _) => YeniHesapTikla();
            duzelt.Click += (_, _) => DuzeltTikla();
            alt.Controls.Add(sec);
            alt.Controls.Add(duzelt);
            alt.Controls.Add(yeni);

            Controls.Add(_grid);
            Controls.Add(_ipucu);
            Controls.Add(alt);
            // The grid takes focus on show, so arrow keys and Enter work at once.
            Shown += (_, _) => _grid.Focus();
        }

        private void ListeYaz()
        {
            // The rows are rebuilt from _liste every time, and each row's Tag keeps its account.
            _grid.Rows.Clear();
            foreach (var h in _liste)
            {
                var i = _grid.Rows.Add(h.Kodu, h.Ad);
                _grid.Rows[i].Tag = h;
            }
            _ipucu.Text = _liste.Count > 0
                ? $"  {_liste.Count} sonuç — çift tık ya da Enter ile seçin"
                : "  Sonuç yok — \"Yeni Hesap\" ile oluşturabilirsiniz";
            // The first row becomes current, so a plain Enter picks the top match.
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Tamam()
        {
            // With no rows there is nothing to pick, and the dialog stays open.
            if (_grid.CurrentRow is null) return;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void YeniHesapTikla()
        {
            // The new account card is prefilled with the search text; the dialog reacts only if OK
            // comes back with a positive SonHesapId.
            using var dlg = new CariKartForm(0, new CariOnDoldur(_aramaMetni, "", "", ""), 120);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SonHesapId <= 0) return;
            SeciliYap(dlg.SonHesapId);
        }

        private void DuzeltTikla()
        {
            var h = Secilen;
            if (h is null) { Mesaj.Uyari(this, "Düzenlenecek bir hesap seçin.", "CyvoDor"); return; }
            // The account card opens for the current account; after OK the account is reread so
            // edited names and codes show.
            using var dlg = new CariKartForm(h.HesapId, null, 120);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            SeciliYap(h.HesapId);
        }

        /// <summary>Hesabı yeniden okur; listede varsa yerinde günceller, yoksa başa ekler ve
        /// tek kayıt seçili bırakır.</summary>
        private void SeciliYap(int hesapId)
        {
            // If the account cannot be read back, the list stays as it is.
            var satir = FisServis.HesapGetir(hesapId);
            if (satir is null) return;
            var idx = _liste.FindIndex(x => x.HesapId == hesapId);
            // A known account is replaced in place; a new one is inserted at the top.
            if (idx >= 0) _liste[idx] = satir; else _liste.Insert(0, satir);
            ListeYaz();
            // The index is looked up again after the rebuild, and that row is made the only
            // selected and current one.
            idx = _liste.FindIndex(x => x.HesapId == hesapId);
            if (idx < 0) return;
            _grid.ClearSelection();
            _grid.Rows[idx].Selected = true;
            _grid.CurrentCell = _grid.Rows[idx].Cells[0];
            _grid.Focus();
        }
    }
}
