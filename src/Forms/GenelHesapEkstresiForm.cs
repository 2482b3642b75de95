
/*
 * Builds a maximized window that lists the current firm's accounts matching type, branch and
 * code-range filters, lets the user tick which ones to include, and then produces statements for
 * all ticked accounts over one date period in a single run. Listele calls Yenile, which queries
 * the accounts through HesaplarGetir, stores them in _satirlar and mirrors them into the grid.
 * Checkbox edits flow back into that same list by row index. The print, PDF and Excel buttons each
 * read the ticked entries of _satirlar, fetch statements through EkstreleriTopla and drop accounts
 * with no movement. Print and PDF combine the sections into one report document, while Excel
 * writes each account as a grouped block with its own totals on one worksheet, followed by a grand
 * total.
 */
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;
using Syncfusion.XlsIO;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// "Genel Hesap Ekstresi" — filtreye uyan hesapların ekstreleri TEK seferde basılır.
/// <para>Önce hesaplar listelenir, istenenler işaretlenir, sonra seçilen dönem için tüm
/// seçilenlerin ekstreleri ardışık önizlenir / PDF olarak çıkarılır / Excel'e tek sayfada aktarılır
/// (<see cref="EkstreRapor.CokluBelge"/>).</para>
/// </summary>
internal sealed class GenelHesapEkstresiForm : Form
{
    /// <summary>
    /// One listed account as shown in the grid. Sec starts true, so every account returned by a new
    /// listing begins ticked and counts toward the selection.
    /// </summary>
    private sealed class HesapSatir
    {
        public int HesapId;
        public string Kodu = "", Unvani = "", HesapTipAdi = "", SubeAdi = "";
        public bool Sec = true;
    }

    private readonly ComboBox _tipCombo = Combo(190);
    private readonly ComboBox _subeCombo = Combo(190);
    private readonly TextBox _kodBas = Kutu(90), _kodSon = Kutu(90);
    /// <summary>
    /// Period start and end pickers. The constructor presets them to January 1 of the current year
    /// through today, and only their date parts are used when statements are fetched.
    /// </summary>
    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 120, Font = new Font("Segoe UI", 9.5f) };
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 120, Font = new Font("Segoe UI", 9.5f) };
    /// <summary>
    /// Assigned in the constructor and enabled or disabled together by OzetGuncelle, depending on
    /// whether any account is ticked.
    /// </summary>
    private readonly PosButton _yazdirBtn, _pdfBtn, _excelBtn;

    private readonly DataGridView _grid = new();
    private readonly Label _ozet = new();
    /// <summary>
    /// Backing list for the grid, where entry i matches grid row i. GridDoldur adds rows in list
    /// order, users cannot add or delete rows, and the text columns are not sortable. The checkbox
    /// handler relies on this alignment to update Sec.
    /// </summary>
    private List<HesapSatir> _satirlar = new();

    public GenelHesapEkstresiForm()
    {
        Text = "Genel Hesap Ekstresi";
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(860, 480);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);

        // ── Üst filtre çubuğu ──
        Panel ust = new() { Dock = DockStyle.Top, Height = 84, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 8) };
        // First filter row: type and branch dropdowns plus the inclusive code range. A blank code
        // box leaves that end of the range open.
        FlowLayoutPanel r1 = new() { Dock = DockStyle.Top, Height = 34, WrapContents = false, BackColor = UiTema.Panel };
        r1.Controls.Add(Etiket("Hesap Tipi:")); r1.Controls.Add(_tipCombo);
        r1.Controls.Add(Etiket("Şube:"));      r1.Controls.Add(_subeCombo);
        r1.Controls.Add(Etiket("Kod Aralığı:"));
        _kodBas.Margin = new Padding(0, 5, 4, 0);
        _kodSon.Margin = new Padding(0, 5, 12, 0);
        r1.Controls.Add(_kodBas); r1.Controls.Add(Etiket("—")); r1.Controls.Add(_kodSon);

        // Second row: the statement period, the Listele button and the three output buttons.
        FlowLayoutPanel r2 = new() { Dock = DockStyle.Top, Height = 40, WrapContents = false, BackColor = UiTema.Panel, Margin = new Padding(0, 6, 0, 0) };
        r2.Controls.Add(Etiket("Dönem:"));
        _t1.Value = new DateTime(DateTime.Today.Year, 1, 1);
        _t1.Margin = new Padding(0, 5, 6, 0);
        _t2.Value = DateTime.Today;
        _t2.Margin = new Padding(0, 5, 12, 0);
        r2.Controls.Add(_t1); r2.Controls.Add(Etiket("—")); r2.Controls.Add(_t2);
        PosButton listeleBtn = new()
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235),
            RenkAlt = Color.FromArgb(29, 78, 216), Size = new Size(96, 30),
            Margin = new Padding(0, 4, 8, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        // Listing is explicit: changing the filters does nothing until Listele runs Yenile.
        listeleBtn.Click += (_, _) => Yenile();
        r2.Controls.Add(listeleBtn);

        _yazdirBtn = new PosButton { Text = "Yazdır", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(110, 30), Margin = new Padding(0, 4, 8, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        // Print and PDF share one method; the flag only chooses between previewing and saving to a
        // file.
        _yazdirBtn.Click += (_, _) => YazdirYaDaPdf(false);
        r2.Controls.Add(_yazdirBtn);
        _pdfBtn = new PosButton { Text = "PDF", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Size = new Size(90, 30), Margin = new Padding(0, 4, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _pdfBtn.Click += (_, _) => YazdirYaDaPdf(true);
        r2.Controls.Add(_pdfBtn);
        _excelBtn = new PosButton { Text = "Excel", Renk = Color.FromArgb(22, 128, 61), RenkAlt = Color.FromArgb(21, 101, 52), Size = new Size(90, 30), Margin = new Padding(8, 4, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _excelBtn.Click += (_, _) => ExcelAktar();
        r2.Controls.Add(_excelBtn);

        // Both rows dock to the top, and WinForms docks the last-added control first, so r1 (added
        // second) ends up above r2.
        ust.Controls.Add(r2);
        ust.Controls.Add(r1);

        // ── Liste (kod/ünvan aralığıyla DB'den gelen hesaplar) ──
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        UiTema.IzgaraStil(_grid);
        // The checkbox column must stay at index 0, because the CellValueChanged handler only
        // reacts to column 0.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Dahil", FillWeight = 8 });
        _grid.Columns.Add(Kol("Kod", 12));
        _grid.Columns.Add(Kol("Ünvan", 34));
        _grid.Columns.Add(Kol("Hesap Tipi", 16));
        _grid.Columns.Add(Kol("Şube", 16));
        // A checkbox click only marks the cell dirty. Committing here makes CellValueChanged fire
        // right away instead of when the user leaves the cell, so the summary and buttons update
        // on each click.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Ignores header-row events, edits in other columns and rows without a backing entry.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || e.RowIndex >= _satirlar.Count) return;
            var s = _satirlar[e.RowIndex];
            // The pattern match treats a null cell value as unticked.
            s.Sec = _grid.Rows[e.RowIndex].Cells[0].Value is true;
            OzetGuncelle();
        };

        Panel alt = new() { Dock = DockStyle.Bottom, Height = 36, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 0) };
        _ozet.Dock = DockStyle.Left; _ozet.Width = 600; _ozet.TextAlign = ContentAlignment.MiddleLeft;
        _ozet.ForeColor = UiTema.MetinSoluk;
        _ozet.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        alt.Controls.Add(_ozet);

        // The fill grid is added first and then brought to the front. It therefore docks last and
        // takes only the space left by the header bar, the filter panel and the bottom summary
        // panel.
        Controls.Add(_grid);
        Controls.Add(alt);
        Controls.Add(ust);
        Controls.Add(UiTema.BaslikBar(this, "Genel Hesap Ekstresi"));
        _grid.BringToFront();

        // The filter dropdowns are filled when the form loads, not in the constructor.
        Load += (_, _) => FiltreleriYukle();
        _ozet.Text = "Filtreleri seçip \"Listele\"ye basın.";
    }

    private static Label Etiket(string t) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 8, 4, 0)
    };

    /// <summary>
    /// DropDownList keeps the user to listed items, so SelectedItem is one of the added HesapTip or
    /// FaturaTanim entries.
    /// </summary>
    private static ComboBox Combo(int w) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = w,
        Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 4, 12, 0)
    };

    private static TextBox Kutu(int w) => new()
    {
        Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 9.5f), BackColor = UiTema.KutuZemin
    };

    /// <summary>
    /// Read-only text column with sorting disabled, which keeps grid row order equal to _satirlar
    /// order.
    /// </summary>
    private static DataGridViewTextBoxColumn Kol(string baslik, int agirlik) => new()
    {
        HeaderText = baslik, FillWeight = agirlik, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable
    };

    // ─────────────────────────────────────────────────────────────────────
    // Filtreler / listeleme
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>"— Tümü —" + tanımlı hesap tipleri ve şubeler.</summary>
    private void FiltreleriYukle()
    {
        // Id 0 is the "all" sentinel, which Yenile turns into a null filter. If loading the types
        // fails, the error is swallowed and only the sentinel remains, so listing still works
        // without a type filter.
        _tipCombo.Items.Add(new HesapTip(0, "— Tümü —"));
        try { foreach (var t in CariServis.HesapTipleri()) _tipCombo.Items.Add(t); } catch { }
        _tipCombo.SelectedIndex = 0;

        _subeCombo.Items.Add(new FaturaTanim(0, "— Tümü —"));
        try { foreach (var t in FaturaServis.Subeler()) _subeCombo.Items.Add(t); } catch { }
        _subeCombo.SelectedIndex = 0;
    }

    private void Yenile()
    {
        // Anything that is not a HesapTip with a positive Id, including the sentinel, means no
        // filter.
        int? hesapTipId = (_tipCombo.SelectedItem as HesapTip) is { Id: > 0 } tl ? tl.Id : (int?)null;
        int? subeId = (_subeCombo.SelectedItem as FaturaTanim) is { Id: > 0 } ts ? ts.Id : (int?)null;
        string kodBas = _kodBas.Text.Trim();
        string kodSon = _kodSon.Text.Trim();
        try
        {
            UseWaitCursor = true;
            // If this throws, the early return skips GridDoldur, so the previous _satirlar and
            // grid contents stay as they were.
            _satirlar = HesaplarGetir(hesapTipId, subeId, kodBas, kodSon);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Hesaplar alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { UseWaitCursor = false; }
        GridDoldur();
    }

    /// <summary>Tanım listesini (FIRMA + silinmemiş) kod aralığı ve tip/şube filtresiyle getirir.</summary>
    private static List<HesapSatir> HesaplarGetir(int? hesapTipId, int? subeId, string kodBas, string kodSon)
    {
        // Rows are limited to the logged-in user's firm and to rows whose SIL flag is null or
        // zero. Each optional filter adds one AND condition with a matching parameter, so the
        // user's text is passed only as parameter values and never concatenated into the SQL.
        Kullanici k = Oturum.Kullanici;
        var kosul = new List<string> { "H.FIRMAID=@F", "ISNULL(H.SIL,0)=0" };
        var p = new List<(string, object?)> { ("@F", k.FirmaId) };
        if (hesapTipId is > 0) { kosul.Add("H.HESAPTIPID=@TIP"); p.Add(("@TIP", hesapTipId.Value)); }
        if (subeId is > 0) { kosul.Add("H.SUBEID=@SUBE"); p.Add(("@SUBE", subeId.Value)); }
        // Code bounds are inclusive string comparisons on the trimmed code, not numeric ones. With
        // bounds 120 and 129, code 1205 passes because it compares character by character as below
        // 129, while 13 fails the upper bound.
        if (kodBas.Length > 0) { kosul.Add("LTRIM(RTRIM(ISNULL(H.KODU,''))) >= @KBAS"); p.Add(("@KBAS", kodBas)); }
        if (kodSon.Length > 0) { kosul.Add("LTRIM(RTRIM(ISNULL(H.KODU,''))) <= @KSON"); p.Add(("@KSON", kodSon)); }

        // The title falls back to ACIKLAMA when UNVANI is null or blank after trimming. The branch
        // join matches on both branch and firm, and accounts without a branch get an empty branch
        // name.
        var t = SpHelper.SorguTablo($@"SELECT H.HESAPID, LTRIM(RTRIM(ISNULL(H.KODU,''))) KODU,
                      ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(H.UNVANI,''))),''), ISNULL(H.ACIKLAMA,'')) UNVANI,
                      H.HESAPTIPID, ISNULL(S.SUBEADI,'') SUBEADI
               FROM MUH_HESAP H WITH (NOLOCK)
               LEFT JOIN SUBELER S WITH (NOLOCK) ON S.SUBEID = H.SUBEID AND S.FIRMAID = H.FIRMAID
               WHERE " + string.Join(" AND ", kosul) + @"
               ORDER BY H.KODU", p.ToArray());

        Dictionary<int, string> tipAdlari;
        // Type names come from the service, not the query. If that call fails, or returns a
        // duplicate Id so that ToDictionary throws, the map stays empty and the type column shows
        // the numeric id instead.
        try { tipAdlari = CariServis.HesapTipleri().ToDictionary(x => x.Id, x => x.Ad); }
        catch { tipAdlari = new Dictionary<int, string>(); }

        var liste = new List<HesapSatir>();
        foreach (DataRow r in t.Rows)
        {
            int tipId = r.Tam("HESAPTIPID");
            liste.Add(new HesapSatir
            {
                HesapId = r.Tam("HESAPID"),
                Kodu = r.Str("KODU"),
                Unvani = r.Str("UNVANI").Trim(),
                HesapTipAdi = tipAdlari.TryGetValue(tipId, out string? ta) ? ta : tipId.ToString(),
                SubeAdi = r.Str("SUBEADI").Trim()
            });
        }
        return liste;
    }

    private void GridDoldur()
    {
        // Rebuilds every row from _satirlar in list order, keeping grid rows and list entries
        // aligned by index. Layout is suspended during the bulk add.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var s in _satirlar)
            _grid.Rows.Add(s.Sec, s.Kodu, s.Unvani, s.HesapTipAdi, s.SubeAdi);
        _grid.ResumeLayout();
        OzetGuncelle();
    }

    private void OzetGuncelle()
    {
        // Buttons are enabled only when at least one account is ticked. The handlers still check
        // the count themselves, because the buttons start enabled before any listing.
        int sec = _satirlar.Count(s => s.Sec);
        _ozet.Text = $"{_satirlar.Count} hesap bulundu · {sec} seçili";
        _yazdirBtn.Enabled = _pdfBtn.Enabled = _excelBtn.Enabled = sec > 0;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Yazdır / PDF / Excel
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Dönem + işaretli hesaplar için ekstreleri çeker, dolu olanları sırayla tek bir rapor
    /// belgesinde toplar; önizler ya da PDF olarak kaydeder.</summary>
    private void YazdirYaDaPdf(bool pdf)
    {
        // Works on a snapshot of the ticked entries. More than 30 triggers a confirmation first,
        // since each account costs a separate statement query.
        List<HesapSatir> secililer = _satirlar.Where(s => s.Sec).ToList();
        if (secililer.Count == 0) return;
        if (secililer.Count > 30 &&
            Mesaj.Goster(this, $"{secililer.Count} hesap için ekstre çekilecek — biraz sürebilir.\n\nDevam edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // DoEvents lets the wait cursor appear before the long synchronous work below blocks the
        // UI thread.
        UseWaitCursor = true;
        Application.DoEvents();
        try
        {
            // Time of day is dropped from both pickers.
            DateTime t1 = _t1.Value.Date, t2 = _t2.Value.Date;
            var bolumler = new List<EkstreRapor.EkstreBolum>();
            foreach (var (s, t) in EkstreleriTopla(secililer, t1, t2))
            {
                // A fresh source from EkstreKaynak is created for each account, so each section
                // holds its own account's table in Tablo.
                RaporVeriKaynak kaynak = EkstreKaynak();
                kaynak.Tablo = t;
                bolumler.Add(new EkstreRapor.EkstreBolum(s.Kodu + " — " + s.Unvani, kaynak));
            }
            // EkstreleriTopla already dropped accounts with no rows and accounts whose query
            // failed; this branch handles the case where none are left.
            if (bolumler.Count == 0)
            {
                Mesaj.Goster(this, "Seçili hesaplarda bu dönemde hareket yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The footer shows the period as day.month.year - day.month.year.
            string altBilgi = $"{t1:dd.MM.yyyy} - {t2:dd.MM.yyyy}";
            // The print path opens the combined document in the preview and returns.
            if (!pdf)
            {
                using PrintDocument belge = EkstreRapor.CokluBelge("Genel Hesap Ekstresi",
                    altBilgi, bolumler, new[] { "BORC", "ALACAK" });
                RaporMotor.Onizle(this, belge);
                return;
            }
            using SaveFileDialog sdg1 = new()
            {
                Filter = "PDF Dosyası|*.pdf",
                FileName = $"GenelHesapEkstresi_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // The PDF path asks for a file name only after the statements are fetched, so
            // cancelling here discards that work.
            if (sdg1.ShowDialog(this) != DialogResult.OK) return;
            using PrintDocument belge1 = EkstreRapor.CokluBelge("Genel Hesap Ekstresi",
                altBilgi, bolumler, new[] { "BORC", "ALACAK" });
            // When PdfKaydet reports failure, the same sections are rebuilt into a separate
            // document and shown in the preview instead, so the output is not lost.
            if (!EkstreRapor.PdfKaydet(belge1, sdg1.FileName))
            {
                Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.",
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                using PrintDocument yedek = EkstreRapor.CokluBelge("Genel Hesap Ekstresi",
                    altBilgi, bolumler, new[] { "BORC", "ALACAK" });
                RaporMotor.Onizle(this, yedek);
                return;
            }
            // Opening goes through the shell, so the file opens in whatever program handles .pdf.
            if (Mesaj.Goster(this, "PDF kaydedildi:\n" + sdg1.FileName + "\n\nDosya açılsın mı?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(sdg1.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure while fetching, building or saving ends here with the message. The
            // finally block resets the wait cursor on every path, including the early returns.
            Mesaj.Goster(this, "Oluşturulamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>Seçili hesapların seçili dönem ekstrelerini toplar (boş olanlar atlanır).</summary>
    private static List<(HesapSatir Hesap, DataTable Tablo)> EkstreleriTopla(
        List<HesapSatir> secililer, DateTime t1, DateTime t2)
    {
        // Keeps the input order. A failing account is skipped silently and an account with zero
        // rows is left out, so the result can be shorter than secililer, or empty.
        var sonuc = new List<(HesapSatir, DataTable)>();
        foreach (var s in secililer)
        {
            DataTable ekstre;
            // One query per account over the period t1 to t2.
            try { ekstre = CariServis.Ekstre(s.HesapId, t1, t2, 0, true); }
            catch { continue; /* tek hesabın hatası tüm listeyi durdurmasın */ }
            if (ekstre.Rows.Count > 0) sonuc.Add((s, ekstre));
        }
        return sonuc;
    }

    private void ExcelAktar()
    {
        List<HesapSatir> secililer = _satirlar.Where(s => s.Sec).ToList();
        if (secililer.Count == 0) return;
        using SaveFileDialog sdg = new()
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"GenelHesapEkstresi_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Unlike the PDF path, the file is chosen before any statement is fetched, so cancelling
        // costs no queries.
        if (sdg.ShowDialog(this) != DialogResult.OK) return;

        UseWaitCursor = true;
        Application.DoEvents();
        try
        {
            DateTime t1 = _t1.Value.Date, t2 = _t2.Value.Date;
            var toplu = EkstreleriTopla(secililer, t1, t2);
            if (toplu.Count == 0)
            {
                Mesaj.Goster(this, "Seçili hesaplarda bu dönemde hareket yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The Excel columns are a copy of the report fields with an extra KARSIHESAP column
            // after ACIKLAMA. If ACIKLAMA were absent, FindIndex would give -1 and the extra
            // column would go first.
            var alanlar = EkstreKaynak().Alanlar.ToList();
            int kPos = alanlar.FindIndex(a => a.Ad == "ACIKLAMA");
            // Returns 0 for a missing field, which the greater-than-zero checks on the total cells
            // rely on. It reads alanlar at call time, so it sees the inserted column.
            int KolNo(string c) => alanlar.FindIndex(d => d.Ad == c) + 1; // 1-tabanlı Excel kolon no
            alanlar.Insert(kPos + 1, new RaporAlan { Ad = "KARSIHESAP", Baslik = "Karşı Hesap", Agirlik = 16 });
            int kSay = alanlar.Count;
            // Positions are taken after the insert. BORC, fifth in EkstreKaynak, becomes column 6
            // here, with ALACAK at 7 and BAKIYE at 8, and kSay is 11.
            int bSira = KolNo("BORC"), aSira = KolNo("ALACAK"), dSira = KolNo("BAKIYE");

            using ExcelEngine eng = new();
            eng.Excel.DefaultVersion = ExcelVersion.Xlsx;
            IWorkbook wb = eng.Excel.Workbooks.Create(1);
            IWorksheet ws = wb.Worksheets[0];
            ws.Name = "Genel Hesap Ekstresi";
            // Row 1 holds the sheet title with the period, and row 2 stays blank.
            ws.Range[1, 1].Text = $"Genel Hesap Ekstresi — {t1:dd.MM.yyyy} - {t2:dd.MM.yyyy}";
            ws.Range[1, 1].CellStyle.Font.Bold = true;
            ws.Range[1, 1].CellStyle.Font.Size = 13;

            // r is the next free worksheet row; the first account block starts at row 3 and r
            // moves down through every block.
            int r = 3;
            decimal toplamB = 0, toplamA = 0;
            foreach (var (s, ekstre) in toplu)
            {
                // The account header spans all kSay columns. The branch name is appended in
                // parentheses only when the account has one.
                IRange baslik2 = ws.Range[r, 1, r, kSay];
                baslik2.Merge();
                baslik2.Text = s.Kodu + " — " + s.Unvani + (s.SubeAdi.Length > 0 ? "   (" + s.SubeAdi + ")" : "");
                baslik2.CellStyle.Font.Bold = true;
                baslik2.CellStyle.Font.Color = ExcelKnownColors.White;
                baslik2.CellStyle.Color = Color.FromArgb(30, 64, 175);
                r++;

                // ilkR marks the column-header row, which is the first row of the outline group
                // created below.
                int ilkR = r;
                for (int c = 0; c < kSay; c++)
                {
                    ws.Range[r, c + 1].Text = alanlar[c].Baslik;
                    ws.Range[r, c + 1].CellStyle.Font.Bold = true;
                    ws.Range[r, c + 1].CellStyle.Color = Color.FromArgb(219, 234, 254);
                }
                r++;
                decimal b = 0, a = 0, son = 0;
                foreach (DataRow dr in ekstre.Rows)
                {
                    for (int c = 0; c < kSay; c++)
                    {
                        RaporAlan alan = alanlar[c];
                        // Fields the statement table lacks, such as KARSIHESAP unless the service
                        // returns it, and null values leave the cell empty.
                        if (!ekstre.Columns.Contains(alan.Ad)) continue;
                        object? deger = dr[alan.Ad];
                        if (deger == DBNull.Value || deger is null) continue;
                        IRange hucre = ws.Range[r, c + 1];
                        if (deger is DateTime dt) { hucre.DateTime = dt; hucre.NumberFormat = "dd.mm.yyyy"; }
                        else if (alan.Sayisal) { hucre.Number = Convert.ToDouble(deger); hucre.NumberFormat = "#,##0.00"; }
                        else hucre.Text = Convert.ToString(deger)?.Trim() ?? "";
                    }
                    // A missing column or a DBNull value counts as 0 in the account totals.
                    decimal bb = ekstre.Columns.Contains("BORC") ? dr["BORC"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["BORC"]) : 0;
                    decimal ba = ekstre.Columns.Contains("ALACAK") ? dr["ALACAK"] == DBNull.Value ? 0 : Convert.ToDecimal(dr["ALACAK"]) : 0;
                    b += bb; a += ba;
                    // BAKIYE is not summed. son keeps the last non-null value in row order, so the
                    // total row shows the balance of the final statement row that has one.
                    if (ekstre.Columns.Contains("BAKIYE") && dr["BAKIYE"] != DBNull.Value) son = Convert.ToDecimal(dr["BAKIYE"]);
                    r++;
                }
                // ozetR is the last data row. Because EkstreleriTopla only passes tables with
                // rows, it is below ilkR.
                int ozetR = r - 1;
                // Totals are written only in columns that exist; a KolNo result of 0 skips the
                // cell.
                ws.Range[r, 1].Text = "Toplam";
                if (bSira > 0) { ws.Range[r, bSira].Number = (double)b; ws.Range[r, bSira].NumberFormat = "#,##0.00"; }
                if (aSira > 0) { ws.Range[r, aSira].Number = (double)a; ws.Range[r, aSira].NumberFormat = "#,##0.00"; }
                if (dSira > 0) { ws.Range[r, dSira].Number = (double)son; ws.Range[r, dSira].NumberFormat = "#,##0.00"; }
                IRange toplamSat = ws.Range[r, 1, r, kSay];
                toplamSat.CellStyle.Font.Bold = true;
                toplamSat.CellStyle.Color = Color.FromArgb(254, 243, 199);
                toplamB += b; toplamA += a;

                // Groups the column-header and data rows but not the account header or the total
                // row, so collapsing a block leaves its title and totals visible. Grouping
                // failures are ignored and the export continues.
                try { ws.Range[ilkR, 1, ozetR, 1].Group(ExcelGroupBy.ByRows, false); } catch { /* gruplanamazsa geç */ }
                // Skips past the total row plus one blank row before the next account.
                r += 2;
            }
            ws.Range[r, 1].Text = "GENEL TOPLAM";
            if (bSira > 0) { ws.Range[r, bSira].Number = (double)toplamB; ws.Range[r, bSira].NumberFormat = "#,##0.00"; }
            if (aSira > 0) { ws.Range[r, aSira].Number = (double)toplamA; ws.Range[r, aSira].NumberFormat = "#,##0.00"; }
            // The grand-total balance is total debit minus total credit across all blocks, not the
            // sum of each block's last balance. For example, debits 100 and 50 with credits 40 and
            // 80 give 150 - 120 = 30.
            if (dSira > 0) { ws.Range[r, dSira].Number = (double)(toplamB - toplamA); ws.Range[r, dSira].NumberFormat = "#,##0.00"; }
            IRange gt = ws.Range[r, 1, r, kSay];
            gt.CellStyle.Font.Bold = true;
            gt.CellStyle.Color = Color.FromArgb(253, 230, 138);

            // Column widths are fitted once all blocks are written. IsSummaryRowBelow treats the
            // total row under each group as its outline summary row.
            ws.UsedRange.AutofitColumns();
            ws.PageSetup.IsSummaryRowBelow = true;
            wb.SaveAs(sdg.FileName);
            if (Mesaj.Goster(this, "Excel kaydedildi:\n" + sdg.FileName + "\n\nDosya açılsın mı?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(sdg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // This message covers failures while fetching, writing or saving, and the finally
            // block resets the cursor.
            Mesaj.Goster(this, "Excel oluşturulamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    /// <summary>Her bölümün önizleme/PDF/Excel'de kullandığı ekstre alanları.</summary>
    private static RaporVeriKaynak EkstreKaynak() => new()
    {
        Anahtar = "CARI_EKSTRE",
        Baslik = "Hesap Ekstresi",
        Alanlar =
        {
            new RaporAlan { Ad = "TARIH", Baslik = "Tarih", Agirlik = 9, Fmt = "dd.MM.yyyy" },
            new RaporAlan { Ad = "BELGENO", Baslik = "Belge", Agirlik = 10 },
            new RaporAlan { Ad = "FISTURADI", Baslik = "Fiş Türü", Agirlik = 12 },
            new RaporAlan { Ad = "ACIKLAMA", Baslik = "Açıklama", Agirlik = 24 },
            new RaporAlan { Ad = "BORC", Baslik = "Borç", Agirlik = 10, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "ALACAK", Baslik = "Alacak", Agirlik = 10, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "BAKIYE", Baslik = "Bakiye", Agirlik = 11, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "DOVIZ", Baslik = "Döviz", Agirlik = 6 },
            new RaporAlan { Ad = "DBORC", Baslik = "D.Borç", Agirlik = 9, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "DALACAK", Baslik = "D.Alacak", Agirlik = 9, Sayisal = true, Fmt = "N2" },
        }
    };
}
