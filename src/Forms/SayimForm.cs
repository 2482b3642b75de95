/*
 * Runs a Windows Forms screen for barcode stock counting in one depot, with an active-count view
 * and an archive view of transferred counts. A scan looks up the product and shows its earlier
 * count and its remaining stock as of the count date. The entered quantity, in a chosen unit, is
 * saved through SayimServis, and then the grid and summary are reloaded. Every data operation goes
 * through SayimServis. The form keeps the lists that Yenile fills (_aktif, _arsiv), and later
 * actions read them for counts, confirmations and row lookups. Yukle must run first on Load to
 * fill the depot combo, and archive grid rows map to _arsiv by position.
 */
using System.Diagnostics;
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;
using Syncfusion.XlsIO;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Stok Sayımı — seçili depoda barkodla sayım kaydı.
/// Aynı ürün tekrar okutulursa miktar üstüne eklenir.
/// "Stok Kalanlarını Getir" stoğu olan ama sayılmamış ürünleri sayım=0 ile listeye alır
/// — devirde stok sıfırlanır. Devir farkları "Depo Sayım Devri" depo fişine yazar;
/// devredilmiş sayımlar arşivden geri alınabilir.
/// </summary>
public sealed class SayimForm : Form
{
    /// <summary>
    /// Turkish culture for every number shown or parsed here, so decimals use a comma and thousands
    /// a dot; ExcelAktar parses grid text back with this same culture, so display and export must
    /// stay on it.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Shared bold font that FarkBoya assigns to non-zero difference cells; created once instead of
    /// on every formatting event.
    /// </summary>
    private static readonly Font KalinFont = new("Segoe UI", 9.5f, FontStyle.Bold);

    // Sol panel – sayım girişi
    private readonly ComboBox _depo = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new Font("Segoe UI", 11f),
        Width = 300
    };

    /// <summary>
    /// Count date; its date part goes to the add, fill-in, recompute and transfer calls, and
    /// changing it re-runs the remaining-stock lookup for the shown product.
    /// </summary>
    private readonly DateTimePicker _tarih = new()
    {
        Format = DateTimePickerFormat.Short,
        Font = new Font("Segoe UI", 11f),
        Width = 300
    };

    private readonly TextBox _barkod = new()
    {
        Font = new Font("Segoe UI", 16f, FontStyle.Bold),
        Width = 300,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private readonly Label _urun = new()
    {
        Font = new Font("Segoe UI", 12f, FontStyle.Bold),
        Width = 300,
        Height = 52,
        ForeColor = UiTema.Metin,
        Text = ""
    };

    private readonly Label _urunBilgi = new()
    {
        Font = new Font("Segoe UI", 9.5f),
        Width = 300,
        Height = 22,
        ForeColor = UiTema.MetinSoluk
    };

    /// <summary>
    /// Quantity box; Enter here saves, and Kaydet parses its text with the Turkish culture.
    /// </summary>
    private readonly TextBox _miktar = new()
    {
        Font = new Font("Segoe UI", 16f, FontStyle.Bold),
        Width = 150,
        BorderStyle = BorderStyle.FixedSingle,
        TextAlign = HorizontalAlignment.Center
    };

    /// <summary>
    /// Unit names of the scanned product, filled in the same order as its Birimler list, so the
    /// selected index picks the unit name Kaydet sends.
    /// </summary>
    private readonly ComboBox _birim = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new Font("Segoe UI", 12f),
        Width = 140
    };

    private readonly Label _durum = new()
    {
        Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        Width = 300,
        Height = 44,
        ForeColor = UiTema.MetinSoluk
    };

    // Sağ panel – sayım listesi
    private readonly DataGridView _aktifGrid = new();
    /// <summary>
    /// Upper archive grid: one row per transferred count, in the same order as _arsiv.
    /// </summary>
    private readonly DataGridView _arsivGrid = new();
    /// <summary>
    /// Lower archive grid: lines of the transfer selected above, built by the same GridKur layout
    /// as the active grid minus the date column.
    /// </summary>
    private readonly DataGridView _arsivSatirGrid = new();
    /// <summary>
    /// Only one of the two content panels is visible at a time; GorunumSec swaps them.
    /// </summary>
    private readonly Panel _aktifPanel = new() { Dock = DockStyle.Fill };
    private readonly Panel _arsivPanel = new() { Dock = DockStyle.Fill, Visible = false };
    /// <summary>
    /// Chips and bulk buttons are created in SagPanel rather than at declaration, hence nullable;
    /// GorunumSec checks them before use.
    /// </summary>
    private PosButton? _aktifChip, _arsivChip;
    private PosButton? _devretBtn, _geriAlBtn;
    private readonly Label _ozet = new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleRight,
        Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        ForeColor = UiTema.Metin
    };

    /// <summary>
    /// Product from the last successful scan; null means there is nothing to save, and Kaydet then
    /// just returns focus to the barcode box.
    /// </summary>
    private SayimStok? _secili;
    /// <summary>
    /// Active rows from the last active-view refresh; the summary, the previous-count hint, delete
    /// and transfer checks all read this list instead of querying again.
    /// </summary>
    private List<SayimSatir> _aktif = [];
    /// <summary>
    /// Archive headers in grid order; a grid row index is used directly as an index into this list.
    /// </summary>
    private List<SayimArsivFis> _arsiv = [];
    private List<SubeDepoOge> _depolar = [];
    /// <summary>
    /// Decides which grid Yenile fills and which grid ExcelAktar exports.
    /// </summary>
    private bool _arsivGorunum;
    /// <summary>
    /// Set while Yukle fills the depot combo, so the combo's selection event does not trigger a
    /// reload for each added item.
    /// </summary>
    private bool _yukleniyor;

    /// <summary>
    /// Full authority widens the depot list and unlocks the delete, transfer and undo actions.
    /// </summary>
    private bool TamYetki => Oturum.Yetki.TamYetki;
    private SubeDepoOge? SeciliDepo => _depo.SelectedItem as SubeDepoOge;

    public SayimForm()
    {
        UiTema.Ipucu(_barkod, "Barkod okutun…");
        Text = "CyvoDor — Stok Sayımı";
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 600);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        Controls.Add(Govde());
        Controls.Add(UiTema.BaslikBar(this, "Stok Sayımı"));

        EnterGecis.Uygula(this, _barkod, _miktar);
        // Depots and rows load only once the form loads, after the layout above exists; focus goes
        // to the barcode box once the window is shown, because a control that is not yet visible
        // cannot take focus.
        Load += (_, _) => Yukle();
        Shown += (_, _) => _barkod.Focus();
    }

    // ——— iskelet ———

    private Control Govde()
    {
        // Two columns: the fixed 340-pixel entry panel on the left and the list area taking the
        // rest of the width.
        TableLayoutPanel che = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(8)
        };
        che.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340f));
        che.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        che.Controls.Add(SolPanel(), 0, 0);
        che.Controls.Add(SagPanel(), 1, 0);
        return che;
    }

    private Control SolPanel()
    {
        Panel p = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Panel,
            Padding = new Padding(16, 12, 16, 12),
            AutoScroll = true
        };

        // Running vertical position: Baslik reads it when placing a heading, and Al places a
        // control there and advances it by the given height, so each addition pushes the next one
        // down.
        int y = 12;
        Label Baslik(string t)
        {
            Label l = new()
            {
                Text = t,
                AutoSize = true,
                ForeColor = UiTema.Metin,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(16, y)
            };
            return l;
        }

        void Al(Control c, int yukseklik)
        {
            c.Location = new Point(16, y);
            p.Controls.Add(c);
            y += yukseklik;
        }

        // Headings do not move y themselves, so each is followed by y += 22; for example the Depo
        // heading sits at 12, the combo at 34, and the date heading at 74.
        p.Controls.Add(Baslik("Depo"));
        y += 22;
        Al(_depo, 40);
        // Picking another depot reloads whichever view is showing.
        _depo.SelectedIndexChanged += (_, _) =>
        {
            if (!_yukleniyor)
                Yenile();
        };

        p.Controls.Add(Baslik("Sayım Tarihi"));
        y += 22;
        Al(_tarih, 44);
        _tarih.ValueChanged += (_, _) =>
        {
            if (_secili != null)
                UrunGoster(_secili); // kalan hesabı sayım tarihine göre tekrarlanır
        };

        Panel ayrac = new()
        {
            BackColor = UiTema.Vurgu,
            Height = 3,
            Width = 300
        };
        Al(ayrac, 14);

        p.Controls.Add(Baslik("Barkod"));
        y += 22;
        Al(_barkod, 46);
        // Enter runs the lookup; SuppressKeyPress stops the key from reaching the text box itself.
        _barkod.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = e.Handled = true;
                BarkodOkut();
            }
        };
        Al(_urun, 52);
        Al(_urunBilgi, 30);

        p.Controls.Add(Baslik("Sayım Miktarı"));
        // The unit heading is moved by hand to x 176 on the same line, since Baslik always places
        // at x 16.
        Label birimBaslik = Baslik("Birim");
        birimBaslik.Location = new Point(176, y);
        p.Controls.Add(birimBaslik);
        y += 22;
        _miktar.Location = new Point(16, y);
        p.Controls.Add(_miktar);
        _birim.Location = new Point(176, y + 4);
        p.Controls.Add(_birim);
        y += 50;

        _miktar.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = e.Handled = true;
                Kaydet();
            }
        };
        // The F5 and F4 captions match ProcessCmdKey, which handles those keys for the whole form.
        PosButton kaydet = Btn("F5  Ekle", UiTema.Basari, UiTema.BasariKoyu, 146, (_, _) => Kaydet());
        PosButton vazgec = Btn("F4  Vazgeç", UiTema.GriButon, null, 146, (_, _) => Vazgec());
        kaydet.Location = new Point(16, y);
        vazgec.Location = new Point(170, y);
        p.Controls.Add(kaydet);
        p.Controls.Add(vazgec);
        y += 52;
        Al(_durum, 52);

        Panel cizgi = new()
        {
            BackColor = UiTema.Cizgi,
            Height = 1,
            Width = 300
        };
        Al(cizgi, 14);

        // These three actions work on the whole selected depot, and each one asks for confirmation
        // before calling the service.
        PosButton k1 = Btn("Stok Kalanlarını Getir",
            Color.FromArgb(14, 165, 233), Color.FromArgb(3, 105, 161), 300,
            (_, _) => KalanlariGetir());
        Al(k1, 50);
        PosButton k2 = Btn("Kalan / Fark Yeniden Hesapla",
            Color.FromArgb(124, 58, 237), Color.FromArgb(91, 33, 182), 300,
            (_, _) => KalanlariYenile());
        Al(k2, 50);
        PosButton k3 = Btn("Bu Deponun Sayımını Sil",
            UiTema.Tehlike, UiTema.TehlikeKoyu, 300,
            (_, _) => DepoSayimSil());
        Al(k3, 50);

        p.Controls.Add(new Label
        {
            Text = "Aynı ürün tekrar okutulursa miktar üstüne eklenir. Satıra çift tıklayarak " +
                   "miktarı düzeltebilir, Delete ile silebilirsiniz. \"Stok Kalanlarını Getir\" " +
                   "sayılmayan ürünleri 0 sayımla listeye alır — devirde bunların stoğu sıfırlanır.",
            Location = new Point(16, y),
            Size = new Size(300, 96),
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5f)
        });
        return p;
    }

    /// <summary>
    /// Text is white when a second shade is given and the theme text colour otherwise; every button
    /// gets a fixed 42-pixel height and the given click handler.
    /// </summary>
    private static PosButton Btn(string t, Color renk, Color? renkAlt, int w, EventHandler tik)
    {
        PosButton b = new() { Text = t, Renk = renk, RenkAlt = renkAlt };
        b.UstMetin = renkAlt == null ? UiTema.Metin : Color.White;
        b.Size = new Size(w, 42);
        b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        b.Click += tik;
        return b;
    }

    private Control SagPanel()
    {
        Panel p = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(8, 0, 0, 0)
        };

        // Görünüm seçimi (Aktif Sayım / Sayım Arşivi) — üstte chip'ler
        FlowLayoutPanel chipSatir = new()
        {
            Dock = DockStyle.Top,
            Height = 46,
            BackColor = UiTema.Arkaplan,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 0)
        };
        // Chips switch views; ChipStilUygula colours them when GorunumSec runs.
        _aktifChip = new PosButton
        {
            Text = "Aktif Sayım",
            Size = new Size(150, 36),
            Yaricap = 16,
            Margin = new Padding(0, 0, 8, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        _arsivChip = new PosButton
        {
            Text = "Sayım Arşivi",
            Size = new Size(150, 36),
            Yaricap = 16,
            Margin = new Padding(0, 0, 8, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        _aktifChip.Click += (_, _) => GorunumSec(false);
        _arsivChip.Click += (_, _) => GorunumSec(true);
        chipSatir.Controls.Add(_aktifChip);
        chipSatir.Controls.Add(_arsivChip);

        // Aktif sayım ızgarası
        GridKur(_aktifGrid, aktif: true);
        // A header double-click has RowIndex -1 and is ignored.
        _aktifGrid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
                MiktarDuzelt(e.RowIndex);
        };
        _aktifGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;
                SatirSil();
            }
        };
        // Both line grids use FarkBoya; the archive header grid does not, since its rows carry no
        // SayimSatir tag.
        _aktifGrid.CellFormatting += (_, e) => FarkBoya(_aktifGrid, e);
        _aktifPanel.Controls.Add(_aktifGrid);

        // Arşiv ızgarası — üst devir fişleri, alt seçili devrin satırları
        GridKurArsiv();
        GridKur(_arsivSatirGrid, aktif: false);
        _arsivSatirGrid.CellFormatting += (_, e) => FarkBoya(_arsivSatirGrid, e);

        // The container gets a size before docking so that the 220-pixel splitter distance fits
        // inside it when set.
        SplitContainer bolen = new()
        {
            Size = new Size(900, 700),
            Orientation = Orientation.Horizontal,
            BackColor = UiTema.Arkaplan,
            SplitterDistance = 220,
            Dock = DockStyle.Fill
        };
        bolen.Panel1.Controls.Add(_arsivGrid);
        bolen.Panel2.Controls.Add(_arsivSatirGrid);
        _arsivPanel.Controls.Add(bolen);

        // Toplu butonlar + özet satırı
        Panel butonSerit = new()
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            BackColor = UiTema.Panel,
            Padding = new Padding(12, 8, 12, 8)
        };
        // Transfer and undo share the strip, but GorunumSec shows only one: transfer in the active
        // view, undo in the archive view.
        _devretBtn = Btn("SAYIMI DEVRET", UiTema.Basari, UiTema.BasariKoyu, 190,
            (_, _) => Devret());
        _geriAlBtn = Btn("Devri Geri Al", UiTema.Tehlike, UiTema.TehlikeKoyu, 160,
            (_, _) => GeriAl());
        PosButton excelBtn = Btn("Excel", UiTema.GriButon, null, 100, (_, _) => ExcelAktar());
        foreach (PosButton b in new[] { _devretBtn, _geriAlBtn, excelBtn })
            b.Dock = DockStyle.Right;
        // The fill label is added first and the right-docked items after it; the last added docks
        // first, so from the right edge come transfer, undo, the 8-pixel spacer and Excel, and the
        // summary fills what remains.
        butonSerit.Controls.Add(_ozet);
        butonSerit.Controls.Add(excelBtn);
        butonSerit.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
        butonSerit.Controls.Add(_geriAlBtn);
        butonSerit.Controls.Add(_devretBtn);

        Panel icerik = new() { Dock = DockStyle.Fill };
        icerik.Controls.Add(_aktifPanel);
        icerik.Controls.Add(_arsivPanel);

        // Same rule here: the fill content is added before the bottom strip and top chip row, so
        // it takes only the space between them.
        p.Controls.Add(icerik);
        p.Controls.Add(butonSerit);
        p.Controls.Add(chipSatir);
        return p;
    }

    /// <summary>
    /// Column names matter: FarkBoya finds cells by "fark" and "farktutar", and right alignment
    /// marks numeric columns, which ExcelAktar writes as numbers instead of text.
    /// </summary>
    private static void GridKur(DataGridView g, bool aktif)
    {
        g.Dock = DockStyle.Fill;
        g.ReadOnly = true;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.MultiSelect = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.RowHeadersVisible = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        UiTema.IzgaraStil(g);

        void Sutun(string ad, string baslik, int w, bool sag = false)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ad,
                HeaderText = baslik,
                FillWeight = w,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle =
                {
                    Alignment = sag ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft
                }
            });
        }

        // Only the active grid has the leading date column; SatirlariDoldur prepends a date value
        // under the same flag, so the two must stay in step.
        if (aktif)
            Sutun("tarih", "Tarih", 9);
        Sutun("barkod", "Barkod", 13);
        Sutun("stok", "Stok Adı", 26);
        Sutun("grup", "Grup", 11);
        Sutun("fsayim", "Sayım", 8, true);
        Sutun("birim", "Birim", 7);
        Sutun("sayim", "Sayım (Ana)", 9, true);
        Sutun("kalan", "Kalan", 8, true);
        Sutun("fark", "Fark", 8, true);
        Sutun("ortfiyat", "Ort. Fiyat", 9, true);
        Sutun("farktutar", "Fark Tutarı", 10, true);
    }

    /// <summary>
    /// Columns are unnamed because nothing looks them up by name; their order must match the values
    /// Yenile passes to Rows.Add.
    /// </summary>
    private void GridKurArsiv()
    {
        DataGridView g = _arsivGrid;
        g.Dock = DockStyle.Fill;
        g.ReadOnly = true;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.MultiSelect = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.RowHeadersVisible = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        UiTema.IzgaraStil(g);

        void Sutun(string baslik, int w, bool sag = false)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = baslik,
                FillWeight = w,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle =
                {
                    Alignment = sag ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft
                }
            });
        }

        Sutun("Depo No", 8, true);
        Sutun("Tarih", 11);
        Sutun("Depo", 18);
        Sutun("Yetkili", 16);
        Sutun("Satır", 7, true);
        Sutun("T.Adet", 10, true);
        Sutun("T.Tutar", 12, true);

        // Moving the selection loads that transfer's lines into the lower grid.
        g.SelectionChanged += (_, _) => ArsivSatirlariGoster();
    }

    private static void FarkBoya(DataGridView g, DataGridViewCellFormattingEventArgs e)
    {
        // Only the two difference cells of data rows are styled; other columns and the header keep
        // the default style.
        if (e.RowIndex < 0 || (g.Columns[e.ColumnIndex].Name != "fark" && g.Columns[e.ColumnIndex].Name != "farktutar"))
            return;
        // Rows without a SayimSatir tag or with zero difference stay unstyled; both cells follow
        // the sign of Fark, not of the amount.
        if (g.Rows[e.RowIndex].Tag is not SayimSatir s || s.Fark == 0)
            return;
        e.CellStyle.ForeColor = s.Fark < 0 ? UiTema.Tehlike : Color.FromArgb(217, 119, 6);
        e.CellStyle.Font = KalinFont;
    }

    // ——— veri ———

    private void Yukle()
    {
        _yukleniyor = true;
        try
        {
            Kullanici o = Oturum.Kullanici;
            try
            {
                // On failure the list is left empty, so the form still opens; with nothing
                // selected, Yenile shows "Depo seçin.".
                _depolar = DepoTransferFisServis.SubeDepoListesi();
            }
            catch (Exception ex)
            {
                Mesaj.Hata(this, "Depolar okunamadı:\n" + ex.Message);
                _depolar = [];
            }
            // Tam yetki yoksa yalnız kullanıcının kendi deposu; tam yetkide tüm depolar
            List<SubeDepoOge> gorunen = TamYetki ? _depolar : _depolar.Where(d => d.DepoId == o.DepoId).ToList();
            if (gorunen.Count == 0)
                gorunen = _depolar; // kendi deposu bulunamadıysa hepsi
            _depo.FormattingEnabled = true;
            // The combo displays "DepoAdi  (SubeAdi)" through Format while its items remain
            // SubeDepoOge objects, so SelectedItem returns the whole record.
            _depo.Format += (_, e) =>
            {
                if (e.ListItem is SubeDepoOge d)
                    e.Value = d.DepoAdi + "  (" + d.SubeAdi + ")";
            };
            foreach (SubeDepoOge d in gorunen)
                _depo.Items.Add(d);
            // Preselects the user's own depot, or the first entry if it is not listed; for
            // example, a user without full authority whose depot is missing sees all depots with
            // the first one selected.
            int idx = gorunen.FindIndex(d => d.DepoId == o.DepoId);
            if (_depo.Items.Count > 0)
                _depo.SelectedIndex = idx >= 0 ? idx : 0;
            // Only full authority with more than one choice can change the depot; anyone else
            // stays on the preselected one.
            _depo.Enabled = TamYetki && _depo.Items.Count > 1;
            _tarih.Value = DateTime.Today;
        }
        finally
        {
            _yukleniyor = false;
        }

        // One explicit reload after filling, since the guard suppressed the selection event.
        GorunumSec(false);
        Vazgec();
    }

    private void GorunumSec(bool arsiv)
    {
        // Updates the flag, panels, chip colours and button visibility first, so that Yenile
        // reloads the newly shown view.
        _arsivGorunum = arsiv;
        _aktifPanel.Visible = !arsiv;
        _arsivPanel.Visible = arsiv;
        ChipStilUygula(_aktifChip, !arsiv);
        ChipStilUygula(_arsivChip, arsiv);
        if (_devretBtn != null)
            _devretBtn.Visible = !arsiv;
        if (_geriAlBtn != null)
            _geriAlBtn.Visible = arsiv;
        Yenile();
    }

    /// <summary>Seçili görünüme göre ızgarayı ve özet satırını tazeler; hata olursa mesaj gösterir.</summary>
    private void Yenile()
    {
        SubeDepoOge? d = SeciliDepo;
        // With no depot the grids keep their earlier content; only the summary asks for a depot.
        if (d == null)
        {
            _ozet.Text = "Depo seçin.";
            return;
        }
        try
        {
            if (!_arsivGorunum)
            {
                _aktif = SayimServis.Listele(d.DepoId);
                SatirlariDoldur(_aktifGrid, _aktif, aktif: true);
                int farkli = _aktif.Count(s => s.Fark != 0);
                // Example: difference amounts -50, 20 and 0 give Eksik -50, Fazla 20 and Net -30,
                // while the count of differing rows uses the quantity Fark, here 2.
                decimal eksi = _aktif.Where(s => s.FarkTutari < 0).Sum(s => s.FarkTutari);
                decimal arti = _aktif.Where(s => s.FarkTutari > 0).Sum(s => s.FarkTutari);
                _ozet.Text = $"{_aktif.Count} kalem sayıldı  ·  {farkli} kalemde fark  ·  "
                             + $"Eksik {eksi.ToString("N2", Tr)} ₺  ·  Fazla {arti.ToString("N2", Tr)} ₺  ·  "
                             + $"Net {(eksi + arti).ToString("N2", Tr)} ₺";
            }
            else
            {
                // Rows are added in list order and columns cannot be sorted, so grid row i always
                // stands for _arsiv[i].
                _arsiv = SayimServis.ArsivListele(d.DepoId);
                _arsivGrid.Rows.Clear();
                foreach (SayimArsivFis f in _arsiv)
                {
                    _arsivGrid.Rows.Add(
                        f.DepoFisId,
                        f.Tarih.ToString("dd.MM.yyyy"),
                        f.DepoAdi,
                        f.Yetkili,
                        f.SatirSayisi,
                        f.TAdet.ToString("0.###", Tr),
                        f.TTutar.ToString("N2", Tr));
                }
                _ozet.Text = $"{_arsiv.Count} devredilmiş sayım";
                // Explicit call so the lower grid matches the current header row after a reload,
                // and is cleared when the list is empty.
                ArsivSatirlariGoster();
            }
        }
        catch (Exception ex)
        {
            // If the service call throws, the list and grid from before stay as they were.
            Mesaj.Hata(this, "Sayım okunamadı:\n" + ex.Message);
        }
    }

    /// <summary>Sayım satırları (aktif ya da arşiv fişi) → ızgara.</summary>
    private static void SatirlariDoldur(DataGridView g, List<SayimSatir> liste, bool aktif)
    {
        // Layout is suspended while all rows are rebuilt and resumed once at the end.
        g.SuspendLayout();
        g.Rows.Clear();
        foreach (SayimSatir s in liste)
        {
            List<object> deger = [];
            if (aktif)
                deger.Add(s.Tarih.ToString("dd.MM.yyyy"));
            deger.AddRange(new object[]
            {
                s.Barkod,
                s.StokAdi,
                s.GrupAdi,
                s.FSayim.ToString("0.###", Tr),
                s.SayimBirimi,
                s.Sayim.ToString("0.###", Tr),
                s.Kalan.ToString("0.###", Tr),
                s.Fark.ToString("0.###", Tr),
                s.OrtFiyat.ToString("N2", Tr),
                s.FarkTutari.ToString("N2", Tr)
            });
            int i = g.Rows.Add(deger.ToArray());
            // The tag keeps the source row; FarkBoya, MiktarDuzelt, SatirSil and the post-save row
            // search read it instead of parsing cell text.
            g.Rows[i].Tag = s;
        }
        g.ResumeLayout();
    }

    private void ArsivSatirlariGoster()
    {
        // CurrentRow is null on an empty grid, giving -1; the range check also covers any row
        // beyond the list.
        int satir = _arsivGrid.CurrentRow?.Index ?? -1;
        if (satir < 0 || satir >= _arsiv.Count)
        {
            _arsivSatirGrid.Rows.Clear();
            return;
        }
        try
        {
            SatirlariDoldur(_arsivSatirGrid, SayimServis.ArsivSatirlari(_arsiv[satir].DepoFisId), aktif: false);
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Arşiv satırları okunamadı:\n" + ex.Message);
        }
    }

    // ——— sayım girişi ———

    private void BarkodOkut()
    {
        // Surrounding spaces are dropped, and empty input is ignored without a message.
        string barkod = _barkod.Text.Trim();
        if (barkod.Length == 0)
            return;
        if (SeciliDepo == null)
        {
            DurumYaz("Önce depo seçin.", UiTema.Tehlike);
            return;
        }
        SayimStok? s;
        try
        {
            s = SayimServis.StokBul(barkod);
        }
        catch (Exception ex)
        {
            DurumYaz("Barkod aranamadı: " + ex.Message, UiTema.Tehlike);
            return;
        }
        if (s == null)
        {
            DurumYaz($"\"{barkod}\" barkodlu stok bulunamadı!", UiTema.Tehlike);
            // The text is selected so that the next scan or keystroke replaces the unknown
            // barcode.
            _barkod.SelectAll();
            _barkod.Focus();
            return;
        }
        UrunGoster(s);
        // Quantity defaults to 1 and is selected, so Enter records one unit at once, while typing
        // replaces it.
        _miktar.Text = "1";
        _miktar.Focus();
        _miktar.SelectAll();
        DurumYaz("Sayım miktarını girip Enter'a basın.", UiTema.Vurgu);
    }

    private void UrunGoster(SayimStok s)
    {
        // Makes the product current before anything can fail, so Kaydet and the date handler work
        // with it.
        _secili = s;
        _urun.Text = s.Adi;

        _birim.Items.Clear();
        // A unit with multiplier 1 shows its name only; one with multiplier 12 shows its name
        // followed by "(x12)".
        foreach ((string ad, decimal carpan) in s.Birimler)
            _birim.Items.Add(carpan == 1 ? ad : ad + " (x" + carpan.ToString("0.###", Tr) + ")");
        _birim.SelectedIndex = 0;

        // Earlier count comes from the in-memory list, so it reflects the last reload.
        SayimSatir? onceki = _aktif.FirstOrDefault(x => x.StokId == s.StokId);
        string onBilgi = onceki != null
            ? "Önceki sayım: " + onceki.FSayim.ToString("0.###", Tr) + " " + onceki.SayimBirimi
            : "İlk sayım";
        decimal? kalan = null;
        try
        {
            if (SeciliDepo != null)
                kalan = SayimServis.Kalan(s.StokId, SeciliDepo.DepoId, _tarih.Value);
        }
        catch
        {
            // kalan bilgi amaçlı; hata mesajı gösterilmez
        }
        // A failed or skipped lookup leaves kalan null, which is shown as a dash.
        _urunBilgi.Text = $"{onBilgi}  ·  Kalan: {kalan?.ToString("0.###", Tr) ?? "—"} {s.AnaBirim}";
    }

    private void Kaydet()
    {
        if (_secili == null)
        {
            _barkod.Focus();
            return;
        }
        SubeDepoOge? d = SeciliDepo;
        if (d == null)
            return;
        // Dots become commas, so 2.5 and 2,5 both read as two and a half under Turkish culture;
        // unparseable text and zero are rejected, while negative values pass.
        if (!decimal.TryParse(_miktar.Text.Trim().Replace('.', ','), NumberStyles.Number, Tr, out decimal miktar) || miktar == 0)
        {
            DurumYaz("Geçerli bir miktar girin (düzeltme için eksi değer girilebilir).", UiTema.Tehlike);
            _miktar.Focus();
            _miktar.SelectAll();
            return;
        }
        // Math.Max turns an unselected index of -1 into 0, so the first unit is used.
        string birim = _secili.Birimler[Math.Max(0, _birim.SelectedIndex)].Item1;
        try
        {
            SayimServis.Ekle(_secili, d.SubeId, d.DepoId, _tarih.Value.Date, miktar, birim);
            DurumYaz($"✔ {_secili.Adi} — {miktar.ToString("0.###", Tr)} {birim} eklendi.", UiTema.Basari);

            // Full reload first; the new or updated row is then found by StokId, selected and
            // scrolled into view.
            Yenile();

            // Eklenen ürünün satırını seç ve görünür yap
            foreach (DataGridViewRow satir in _aktifGrid.Rows)
            {
                if (satir.Tag is SayimSatir s && s.StokId == _secili.StokId)
                {
                    satir.Selected = true;
                    _aktifGrid.FirstDisplayedScrollingRowIndex = satir.Index;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            DurumYaz("Kaydedilemedi: " + ex.Message, UiTema.Tehlike);
            return;
        }
        // Only reached on success; a failed save returns early and keeps the product and quantity
        // on screen for another try.
        Temizle();
    }

    private void Vazgec()
    {
        Temizle();
        DurumYaz("Barkod okutup sayım miktarını girin.", UiTema.MetinSoluk);
    }

    private void Temizle()
    {
        // Clears the product first, so a stray F5 or Enter after this does nothing but refocus the
        // barcode box.
        _secili = null;
        _urun.Text = "";
        _urunBilgi.Text = "";
        _miktar.Text = "";
        _birim.Items.Clear();
        _barkod.Clear();
        _barkod.Focus();
    }

    private void DurumYaz(string metin, Color renk)
    {
        _durum.Text = metin;
        _durum.ForeColor = renk;
    }

    /// <summary>Satırın sayım miktarını numpad ile sorup yeni değerle değiştirir.</summary>
    private void MiktarDuzelt(int satirIndex)
    {
        if (_aktifGrid.Rows[satirIndex].Tag is not SayimSatir s)
            return;
        decimal? n = AdetNumpadDialog.SorKg(this,
            "Sayım Miktarı",
            s.StokAdi + " — yeni sayım miktarı (" + s.SayimBirimi + ")", s.FSayim);
        // Cancel (null) and negative values are ignored; zero is accepted here, unlike in Kaydet.
        if (n == null || n < 0)
            return;
        try
        {
            // The chosen value is written for that row, and then the whole view reloads.
            SayimServis.MiktarDegistir(s, n.Value);
            Yenile();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Değiştirilemedi:\n" + ex.Message);
        }
    }

    private void SatirSil()
    {
        // Works on the current row; nothing happens when the grid has no current row or the row
        // has no tag.
        if (_aktifGrid.CurrentRow?.Tag is not SayimSatir s)
            return;
        if (!Mesaj.Onay(this, $"\"{s.StokAdi}\" sayım satırı silinsin mi?"))
            return;
        try
        {
            SayimServis.SatirSil(s.Id);
            Yenile();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Silinemedi:\n" + ex.Message);
        }
    }

    private void KalanlariGetir()
    {
        SubeDepoOge? d = SeciliDepo;
        if (d == null)
            return;
        if (!Mesaj.Onay(this,
                d.DepoAdi + " deposunda stoğu olan ama henüz SAYILMAMIŞ ürünler " +
                "0 sayımla listeye eklensin mi?\n\n" +
                "Devirde bu ürünlerin stoğu sıfırlanır. Sayımı tamamladıktan sonra çalıştırmanız önerilir."))
            return;
        try
        {
            // Wait cursor covers the service call; finally resets it even when the call throws.
            UseWaitCursor = true;
            // The service returns how many products were added, and that count is shown after the
            // reload.
            int adet = SayimServis.KalanlariGetir(d.SubeId, d.DepoId, _tarih.Value.Date);
            Yenile();
            Mesaj.Bilgi(this, $"{adet} ürün sayıma eklendi.");
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "İşlem başarısız:\n" + ex.Message);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void KalanlariYenile()
    {
        SubeDepoOge? d = SeciliDepo;
        if (d == null)
            return;
        if (!Mesaj.Onay(this,
                $"Tüm satırların Kalan ve Fark değerleri {_tarih.Value:dd.MM.yyyy} tarihine göre yeniden hesaplansın mı?"))
            return;
        try
        {
            UseWaitCursor = true;
            // Recomputes every row of the depot as of the chosen date, and then the reload shows
            // the new values.
            SayimServis.KalanlariYenile(d.DepoId, _tarih.Value.Date);
            Yenile();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Hesaplanamadı:\n" + ex.Message);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void DepoSayimSil()
    {
        SubeDepoOge? d = SeciliDepo;
        if (d == null)
            return;
        if (!TamYetki)
        {
            Mesaj.Uyari(this, "Sayımı silmek için tam yetki gerekir.");
            return;
        }
        // Both the empty check and the row count in the prompt come from the list of the last
        // active-view reload.
        if (_aktif.Count == 0)
        {
            Mesaj.Bilgi(this, "Bu depoda aktif sayım yok.");
            return;
        }
        if (!Mesaj.Onay(this,
                $"{d.DepoAdi} deposunun AKTİF sayımı ({_aktif.Count} satır) tamamen silinsin mi?\n\nBu işlem geri alınamaz."))
            return;
        try
        {
            SayimServis.DepoSayimSil(d.DepoId);
            Yenile();
            // Vazgec after the reload also clears any half-entered product.
            Vazgec();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Silinemedi:\n" + ex.Message);
        }
    }

    /// <summary>Özet onayı, isteğe bağlı kalan/fark tazeleme ve sayımın depo fişiyle devri.</summary>
    private void Devret()
    {
        SubeDepoOge? d = SeciliDepo;
        if (d == null)
            return;
        if (!TamYetki)
        {
            Mesaj.Uyari(this, "Sayımı devretmek için tam yetki gerekir.");
            return;
        }
        if (_aktif.Count == 0)
        {
            Mesaj.Bilgi(this, "Devredilecek sayım yok.");
            return;
        }
        if (!Mesaj.Onay(this,
                "Devretmeden önce fark ve rapor kontrolü yapıldı mı?\n\n" +
                "(Excel ile listeyi kontrol edebilirsiniz.)"))
            return;
        // Optional recompute: a failure aborts the whole transfer, and declining continues with
        // the rows as last loaded.
        if (Mesaj.Onay(this, $"Kalan ve Fark {_tarih.Value:dd.MM.yyyy} tarihine göre yeniden hesaplansın mı?\n(Önerilir — sayım sırasında satış/giriş olduysa)"))
        {
            try
            {
                UseWaitCursor = true;
                SayimServis.KalanlariYenile(d.DepoId, _tarih.Value.Date);
                Yenile();
            }
            catch (Exception ex)
            {
                Mesaj.Hata(this, "Hesaplanamadı:\n" + ex.Message);
                return;
            }
            finally
            {
                UseWaitCursor = false;
            }
        }
        // Summary figures are taken after the optional recompute, so they reflect the refreshed
        // rows.
        int farkli = _aktif.Count(s => s.Fark != 0);
        decimal net = _aktif.Sum(s => s.FarkTutari);
        if (!Mesaj.Onay(this,
                $"{d.DepoAdi} sayımı devredilecek:\n\n" +
                $"• {_aktif.Count} kalem sayıldı, {farkli} kalemde fark var\n" +
                $"• Net fark tutarı: {net.ToString("N2", Tr)} ₺\n\n" +
                "Farklar \"Depo Sayım Devri\" depo fişine yazılır, " +
                "stoklar sayılan miktara eşitlenir. Devam edilsin mi?"))
            return;
        try
        {
            UseWaitCursor = true;
            // The service returns the id of the depot slip it writes, which is shown to the user.
            int fisId = SayimServis.Devret(d.SubeId, d.DepoId, _tarih.Value.Date);
            Mesaj.Bilgi(this, $"Sayım devredildi — Depo Fişi #{fisId}.\n(Depo Fişleri → Giriş Fişleri'nde de görünür.)");
            Vazgec();
            // Switches to the archive view, which reloads and lists the new transfer.
            GorunumSec(true);
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Devredilemedi:\n" + ex.Message);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>Seçili devri arşivden geri alır (yalnız tam yetki).</summary>
    private void GeriAl()
    {
        if (!TamYetki)
        {
            Mesaj.Uyari(this, "Devri geri almak için tam yetki gerekir.");
            return;
        }
        // The selected archive row index maps directly into _arsiv.
        int satir = _arsivGrid.CurrentRow?.Index ?? -1;
        if (satir < 0 || satir >= _arsiv.Count)
        {
            Mesaj.Bilgi(this, "Listeden bir devir seçin.");
            return;
        }
        SayimArsivFis f = _arsiv[satir];
        if (!Mesaj.Onay(this,
                $"#{f.DepoFisId} ({f.Tarih:dd.MM.yyyy}, {f.DepoAdi}) sayım devri GERİ ALINSIN mı?\n\n" +
                "Depo fişi silinir, stoklar sayım öncesine döner, sayım satırları aktif sayıma geri gelir."))
            return;
        try
        {
            // Asks the service directly instead of reading _aktif, which only the active view
            // refreshes.
            if (SayimServis.Listele(f.DepoId).Count > 0 &&
                !Mesaj.Onay(this,
                    "Bu depoda şu an AKTİF bir sayım var — geri alınan satırlar ona karışacak.\n" +
                    "Yine de devam edilsin mi?"))
                return;
            SayimServis.GeriAl(f);
            Mesaj.Bilgi(this, "Devir geri alındı, sayım aktif sayıma döndü.");
            // Back to the active view, whose reload shows the restored rows.
            GorunumSec(false);
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Geri alınamadı:\n" + ex.Message);
        }
    }

    private void ExcelAktar()
    {
        // Exports whichever line grid is visible: archive detail lines or active rows; the archive
        // header grid is never exported.
        DataGridView aktif = _arsivGorunum ? _arsivSatirGrid : _aktifGrid;
        if (aktif.Rows.Count == 0)
        {
            Mesaj.Bilgi(this, "Aktarılacak satır yok.");
            return;
        }
        using SaveFileDialog sfd = new()
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "Sayim_" + SeciliDepo?.DepoAdi + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx"
        };
        // The suggested file name joins the depot name and the current time to the minute; with no
        // depot, that part is empty.
        if (sfd.ShowDialog(this) != DialogResult.OK)
            return;
        try
        {
            using ExcelEngine motor = new();
            motor.Excel.DefaultVersion = ExcelVersion.Xlsx;
            // One-sheet workbook; ranges are 1-based, so headers go to row 1 and grid row r to
            // sheet row r+2.
            IWorkbook kitap = motor.Excel.Workbooks.Create(1);
            IWorksheet sayfa = kitap.Worksheets[0];
            sayfa.Name = "Sayım";
            for (int c = 0; c < aktif.Columns.Count; c++)
            {
                sayfa.Range[1, c + 1].Text = aktif.Columns[c].HeaderText;
                sayfa.Range[1, c + 1].CellStyle.Font.Bold = true;
            }
            for (int r = 0; r < aktif.Rows.Count; r++)
            {
                for (int c = 0; c < aktif.Columns.Count; c++)
                {
                    string hucre = aktif.Rows[r].Cells[c].Value?.ToString() ?? "";
                    // Right-aligned cells are parsed back with Turkish culture, so "1.234,50"
                    // becomes the number 1234.5; other columns, such as barcodes, and text that
                    // fails to parse are written as text.
                    if (aktif.Columns[c].DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight
                        && decimal.TryParse(hucre, NumberStyles.Number, Tr, out decimal sayi))
                        sayfa.Range[r + 2, c + 1].Number = (double)sayi;
                    else
                        sayfa.Range[r + 2, c + 1].Text = hucre;
                }
            }
            sayfa.UsedRange.AutofitColumns();
            kitap.SaveAs(sfd.FileName);
            if (Mesaj.Onay(this, "Aktarıldı. Dosya açılsın mı?"))
                Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Aktarılamadı:\n" + ex.Message);
        }
    }

    /// <summary>F5 = kaydet/ekle, F4 = vazgeç.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Form-level handling catches these keys before the focused control does, wherever focus
        // is; returning true stops further handling, and other keys go to the base.
        switch (keyData)
        {
            case Keys.F4:
                Vazgec();
                return true;
            case Keys.F5:
                Kaydet();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Chip stilini seçili/seçili değil olarak güncelle.</summary>
    internal static void ChipStilUygula(PosButton? b, bool secili)
    {
        if (b == null)
            return;
        // The selected chip gets the accent colour with its darker shade and white text, and the
        // other gets grey with no second shade and theme text; Invalidate repaints it with the new
        // colours.
        b.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
        b.RenkAlt = secili ? UiTema.VurguKoyu : null;
        b.UstMetin = secili ? Color.White : UiTema.Metin;
        b.Invalidate();
    }
}
