/*
 * Imports customer accounts from the first sheet of an Excel workbook. The sheet is read off the
 * UI thread into raw string rows, and header cells are matched to fields. Each change of file,
 * header flag, column mapping or update option rebuilds a preview, and each preview row's status
 * text decides whether that row may be written. The raw rows in _ham, the preview rows in
 * _satirlar and the code-to-id map _dbKod are shared by the reading, preview and import steps, so
 * a file must be loaded before mapping and preview do anything. The import runs on a worker
 * thread: it updates existing cards with filled cells, or creates new cards with optional
 * opening-balance vouchers, then pushes the results back to the grid.
 */
using Syncfusion.XlsIO;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Excel'den (.xlsx/.xls) cari aktarımı.</summary>
internal sealed class ExcelCariAktarForm : Form
{
    /// <summary>
    /// Turkish culture used for upper-casing header text, parsing comma decimals and formatting
    /// balances, so that for example both "i" and "ı" upper-case to letters that Normalize maps to
    /// "I".
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    readonly TextBox _dosya;
    readonly CheckBox _baslik;
    /// <summary>
    /// Mapping boxes: item 0 means the field is not imported and item k+1 means sheet column k,
    /// which Kolon turns back into an index.
    /// </summary>
    readonly ComboBox _cKodu, _cUnvan, _cAciklama, _cGsm, _cEmail, _cAdres, _cSehir, _cIlce, _cVd, _cVdNo, _cBakiye;
    readonly CheckBox _guncelle;
    readonly ComboBox _hesapTipi;
    readonly DateTimePicker _tarih;
    readonly TextBox _karsiKutu;
    readonly DataGridView _grid;
    readonly Label _ozet;
    readonly PosButton _aktar;
    readonly PosButton _gozat;
    readonly NovaSpinner _spinner;

    // Dosyadan okunan ham satırlar (başlık dahil) + parse edilmiş önizleme.
    readonly List<string[]> _ham = new();
    /// <summary>
    /// Replaced by a new list on every preview; grid row i always shows _satirlar[i], which the
    /// checkbox handler relies on.
    /// </summary>
    List<Satir> _satirlar = new();
    /// <summary>
    /// Loaded once, on the first preview, and kept for the form's lifetime; the worker adds newly
    /// created codes under a lock so a later preview reports them as already registered.
    /// </summary>
    Dictionary<string, int> _dbKod = null!;      // CARIKOD kod → HESAPID (aktarım sırasında da güncellenir)
    /// <summary>
    /// Counter account for opening-balance vouchers; Aktar requires it only when a new row carries
    /// a non-zero balance.
    /// </summary>
    FisHesap? _seciliKarsi;
    /// <summary>
    /// Set while the mapping boxes are refilled, so their change events do not each start a
    /// separate preview.
    /// </summary>
    bool _yukleniyor;
    /// <summary>
    /// True while the worker runs; it blocks closing the form and keeps AKTAR disabled through
    /// OzetGuncelle.
    /// </summary>
    bool _calisiyor;

    /// <summary>
    /// One preview row: parsed cell values plus a selection flag and a status text that together
    /// decide whether the row is written.
    /// </summary>
    sealed class Satir
    {
        public bool Sec;
        public string Kodu = "", Unvan = "", Aciklama = "", Gsm = "", Email = "", Adres = "", Sehir = "", Ilce = "", Vd = "", VdNo = "";
        public decimal Bakiye;
        /// <summary>
        /// Empty means ready to write; after import it starts with "✓" on success or "HATA" on
        /// failure; any other text describes a problem that keeps the row out.
        /// </summary>
        public string Durum = "";
        public int GuncellenecekHesapId;     // > 0 → yeni cari değil, bu karta dolu bilgiler yazılır
    }

    /// <summary>
    /// Fixed order of the mapping boxes handed to KolonlariDoldur; a new array is built on each
    /// access.
    /// </summary>
    ComboBox[] Combolar => new[] { _cKodu, _cUnvan, _cAciklama, _cGsm, _cEmail, _cAdres, _cSehir, _cIlce, _cVd, _cVdNo, _cBakiye };

    public ExcelCariAktarForm()
    {
          _dosya = new TextBox { ReadOnly = true, Size = new Size(430, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f), BackColor = UiTema.KutuZemin };
          _baslik = new CheckBox { Text = "İlk satır başlık", Checked = true, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin };
          _cKodu = Es(); _cUnvan = Es(); _cAciklama = Es(); _cGsm = Es();
        _cEmail = Es(); _cAdres = Es(); _cSehir = Es(); _cIlce = Es();
        _cVd = Es(); _cVdNo = Es(); _cBakiye = Es();
        _guncelle = new CheckBox { Text = "Kayıtlı kodları GÜNCELLE", AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin };
        _hesapTipi = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180, Font = new Font("Segoe UI", 9.5f) };
        _tarih = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 180, Font = new Font("Segoe UI", 9.5f) };
          _karsiKutu = new TextBox { ReadOnly = true, BackColor = UiTema.KutuZemin, Width = 130, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
          UiTema.Ipucu(_karsiKutu, "Seçilmedi");
          _grid = new DataGridView();
        _ozet = new Label();
        _spinner = new NovaSpinner("Dosya okunuyor…", 96);

        Text = "Excel'den Cari Aktarımı";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(1120, 720);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);

        var ust = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(12) };
        ust.Controls.Add(new Label { Text = "Excel Dosyası", AutoSize = true, Location = new Point(12, 15), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        _dosya.Location = new Point(120, 12);
        _gozat = new PosButton { Text = "Gözat…", Renk = Color.FromArgb(14, 165, 233), RenkAlt = Color.FromArgb(3, 105, 161), Location = new Point(558, 10), Size = new Size(110, 30), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _gozat.Click += async (_, _) => await DosyaSecAsync();
        _baslik.Location = new Point(684, 15);
        // The header flag changes both the box labels and whether row 0 is data, so the mapping is
        // rebuilt before the preview; nothing happens until a file is loaded.
        _baslik.CheckedChanged += (_, _) => { if (!_yukleniyor && _ham.Count > 0) { EslemeDoldur(); Onizle(); } };
        ust.Controls.Add(_dosya); ust.Controls.Add(_gozat); ust.Controls.Add(_baslik);

        var sol = new Panel { Dock = DockStyle.Left, Width = 288, BackColor = UiTema.Panel, Padding = new Padding(12), AutoScroll = true };
        int y = 12;

        // Places a label and its box at the current y and advances y by 30 so the rows stack; each
        // box is also wired to rebuild the preview unless a refill is in progress.
        void Esle(string etiket, ComboBox c)
        {
            sol.Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(12, y + 4), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) });
            c.Location = new Point(96, y);
            sol.Controls.Add(c);
            c.SelectedIndexChanged += (_, _) => { if (!_yukleniyor && _ham.Count > 0) Onizle(); };
            y += 30;
        }

        sol.Controls.Add(new Label { Text = "KOLON EŞLEME", AutoSize = true, Location = new Point(12, y), ForeColor = UiTema.Marka, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }); y += 26;
        Esle("Cari Kod", _cKodu); Esle("Ünvan", _cUnvan); Esle("Açıklama", _cAciklama); Esle("Telefon", _cGsm);
        Esle("E-posta", _cEmail); Esle("Adres", _cAdres); Esle("Şehir", _cSehir); Esle("İlçe", _cIlce);
        Esle("V. Dairesi", _cVd); Esle("V. No", _cVdNo); Esle("Bakiye", _cBakiye);
        y += 4;
        _guncelle.Location = new Point(12, y);
        _guncelle.CheckedChanged += (_, _) => { if (!_yukleniyor && _ham.Count > 0) Onizle(); };
        sol.Controls.Add(_guncelle); y += 28;
        sol.Controls.Add(new Label { Text = "HESAP TİPİ", AutoSize = true, Location = new Point(12, y), ForeColor = UiTema.Marka, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }); y += 22;
        _hesapTipi.Location = new Point(12, y); sol.Controls.Add(_hesapTipi); y += 32;
        sol.Controls.Add(new Label { Text = "AÇILIŞ BAKİYESİ", AutoSize = true, Location = new Point(12, y), ForeColor = UiTema.Marka, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }); y += 22;
        sol.Controls.Add(new Label { Text = "Tarih", AutoSize = true, Location = new Point(12, y + 4), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) });
        _tarih.Value = DateTime.Today; _tarih.Location = new Point(96, y); sol.Controls.Add(_tarih); y += 32;
        sol.Controls.Add(new Label { Text = "Karşı Hesap", AutoSize = true, Location = new Point(12, y + 6), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) });
        _karsiKutu.Location = new Point(96, y);
        var karsiBtn = new PosButton { Text = "Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Location = new Point(230, y - 1), Size = new Size(50, 28), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Yaricap = 6 };
        // A cancelled dialog keeps the previously chosen account.
        karsiBtn.Click += (_, _) => KarsiHesapSec();
        sol.Controls.Add(_karsiKutu); sol.Controls.Add(karsiBtn); y += 36;
        sol.Controls.Add(new Label
        {
            Text = "Cari Kod boşsa Hesap Tipi'nin sıradaki kodu otomatik atanır.\n\nBakiye pozitifse (örn. 1500) cari BORÇLANDIRILIR (Borç Dekontu, bize borçlu). Negatifse (örn. -1500) ALACAKLANDIRILIR (Alacak Dekontu, biz ona borçluyuz).\n\nBakiyesi olan satır varsa Karşı Hesap SEÇİLMEK ZORUNDADIR.\n\nDosyada tekrar eden kodlar aktarım dışıdır. Firmada kayıtlı kodlar: \"Kayıtlı kodları GÜNCELLE\" kapalıysa atlanır; açıksa o carinin Açıklama, Ünvan, Telefon, E-posta, Adres, Şehir, İlçe, VD, VD No alanları Excel'deki DOLU değerlerle güncellenir (boş hücre mevcut bilgiyi silmez; Bakiye güncellemede kullanılmaz).\n\nAçıklama (kısa ad) boşsa Ünvan ile aynı yazılır.",
            Location = new Point(12, y), Size = new Size(258, 250), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f)
        });

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTema.Panel, Padding = new Padding(12) };
        _ozet.Dock = DockStyle.Left; _ozet.Width = 560; _ozet.TextAlign = ContentAlignment.MiddleLeft;
        _ozet.ForeColor = UiTema.MetinSoluk; _ozet.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        var iptal = new PosButton { Text = "Kapat", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 120, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
        iptal.Click += (_, _) => Close();
        _aktar = new PosButton { Text = "AKTAR", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 210, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Enabled = false };
        _aktar.Click += (_, _) => Aktar();
        alt.Controls.Add(_ozet); alt.Controls.Add(_aktar);
        alt.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = UiTema.Panel });
        alt.Controls.Add(iptal);

        CancelButton = iptal;

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.RowHeadersVisible = false; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        UiTema.IzgaraStil(_grid);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Aktar", FillWeight = 7 });
        _grid.Columns.Add(Kol("Kod", 9));
        _grid.Columns.Add(Kol("Ünvan", 18));
        _grid.Columns.Add(Kol("Açıklama", 13));
        _grid.Columns.Add(Kol("Telefon", 10));
        _grid.Columns.Add(Kol("E-posta", 12));
        _grid.Columns.Add(Kol("Adres", 14));
        _grid.Columns.Add(Kol("Şehir", 8));
        _grid.Columns.Add(Kol("İlçe", 8));
        _grid.Columns.Add(Kol("VD", 9));
        _grid.Columns.Add(Kol("VD No", 8));
        _grid.Columns.Add(Kol("Bakiye", 9));
        _grid.Columns.Add(Kol("Durum", 14));
        // Commits checkbox clicks immediately, so CellValueChanged fires on the click itself
        // rather than when the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) =>
        {
            // Only the Aktar column (0) of an existing preview row is copied back into Sec; header
            // events arrive with row index -1.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || e.RowIndex >= _satirlar.Count) return;
            _satirlar[e.RowIndex].Sec = _grid.Rows[e.RowIndex].Cells[0].Value is true;
            OzetGuncelle();
        };
        Controls.Add(_grid);
        Controls.Add(sol);
        Controls.Add(ust);
        Controls.Add(alt);
        Controls.Add(_spinner);
        // Docking lays controls out from the back of the z-order, so bringing the grid to the
        // front lets it fill whatever space the docked panels leave.
        _grid.BringToFront();

        FormClosing += (_, e) =>
        {
            // Closing is refused while the worker still writes rows and updates the form.
            if (_calisiyor) { Mesaj.Goster(this, "Aktarım sürüyor — bitmeden kapatılamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); e.Cancel = true; }
        };
        Load += (_, _) => HesapTipleriYukle();
        _ozet.Text = "Excel dosyası seçin (Ünvan, Kod, Açıklama, Telefon, E-posta, Adres, Şehir, İlçe, VD, VD No, Bakiye kolonlu liste).";
    }

    static ComboBox Es() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 176, Font = new Font("Segoe UI", 9.5f)
    };

    static DataGridViewTextBoxColumn Kol(string baslik, int agirlik) => new()
    {
        HeaderText = baslik, FillWeight = agirlik, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable
    };

    /// <summary>
    /// Fills the account type list; if the query fails it returns with the list empty, and Aktar
    /// then falls back to type id 120.
    /// </summary>
    void HesapTipleriYukle()
    {
        List<HesapTip> tipler;
        try { tipler = CariServis.HesapTipleri(); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Hesap tipleri alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _hesapTipi.DisplayMember = nameof(HesapTip.Ad);
        foreach (var t in tipler) _hesapTipi.Items.Add(t);
        // Preselects the type whose id is 120 when present, otherwise the first type returned.
        var def = tipler.FirstOrDefault(t => t.Id == 120) ?? tipler.FirstOrDefault();
        if (def != null) _hesapTipi.SelectedItem = def;
        else if (_hesapTipi.Items.Count > 0) _hesapTipi.SelectedIndex = 0;

        // Son seçilen karşı hesabı hatırla.
        var son = (Ayarlar.Al("DekontKarsiHesap") ?? "").Split('|', 3);
        // The stored setting is split on '|' into at most three parts; it is restored only with
        // all three parts and a positive integer id, e.g. "42|x|y" restores id 42, while anything
        // else leaves no account chosen.
        if (son.Length == 3 && int.TryParse(son[0], out int sid) && sid > 0)
        {
            _seciliKarsi = new FisHesap(sid, son[1], son[2], "TL");
            _karsiKutu.Text = _seciliKarsi.Ad;
        }
    }

    void KarsiHesapSec()
    {
        var h = CariIslemForm.HesapSecDialog.Sec(this);
        if (h == null) return;
        _seciliKarsi = h;
        _karsiKutu.Text = h.Ad;
    }

    /// <summary>
    /// Asks for a file, reads it into _ham, then rebuilds the mapping and preview; any read error
    /// is shown and the previous preview stays.
    /// </summary>
    async Task DosyaSecAsync()
    {
        using var ofd = new OpenFileDialog { Title = "Cari listesi (Excel)", Filter = "Excel dosyaları|*.xlsx;*.xls|Tüm dosyalar|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _gozat.Enabled = false;
            _spinner.Baslat();
            // The read runs on the thread pool; the await resumes on the UI thread, so the
            // following control updates happen there.
            await Task.Run(() => Oku(ofd.FileName));
            // The file name is shown only after the read succeeds.
            _dosya.Text = ofd.FileName;
            EslemeDoldur();
            Onizle();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Dosya okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _spinner.Bitir(); _gozat.Enabled = true; }
    }

    /// <summary>
    /// Binds the shared sheet reader to this form's raw list and cell formatter.
    /// </summary>
    void Oku(string yol) => SayfaOku(yol, _ham, Hucre);

    /// <summary>Excel dosyasının ilk sayfasını ham metin satırlarına okur; Excel aktarım ekranları ortak kullanır.</summary>
    internal static void SayfaOku(string yol, List<string[]> _ham, Func<IRange, string> Hucre)
    {
        // The using statement disposes the engine after the finally block below has closed the
        // workbook.
        using var excel = new ExcelEngine();
        var wb = excel.Excel.Workbooks.Open(yol);
        try
        {
            var ws = wb.Worksheets[0];
            int sonSatir = ws.UsedRange.LastRow;
            // At most 40 columns are read; a used range ending at column 55 yields rows of 40
            // cells.
            int sonKolon = Math.Min(ws.UsedRange.LastColumn, 40);
            if (sonSatir <= 0 || sonKolon <= 0) throw new InvalidOperationException("Sayfa boş görünüyor.");
            // Cleared only after the sheet opened and proved non-empty, so a file that cannot be
            // opened leaves the earlier rows in place.
            _ham.Clear();
            for (int r = 1; r <= sonSatir; r++)
            {
                // Every row gets the same length, which KolonlariDoldur relies on when it takes
                // the column count from the first row.
                var satir = new string[sonKolon];
                bool doluSatir = false;
                for (int c = 1; c <= sonKolon; c++)
                {
                    satir[c - 1] = Hucre(ws.Range[r, c]);
                    doluSatir |= satir[c - 1].Length > 0;
                }
                // Rows whose cells are all empty are dropped, so _ham indices do not follow sheet
                // row numbers.
                if (doluSatir) _ham.Add(satir);
            }
            if (_ham.Count == 0) throw new InvalidOperationException("Dosyada dolu satır yok.");
        }
        finally { wb.Close(); }
    }

    /// <summary>
    /// Turns one cell into text: numbers use invariant formatting, dates become day.month.year, and
    /// anything else is trimmed, with null giving an empty string.
    /// </summary>
    internal static string Hucre(IRange h)
    {
        var v = h.Value2;
        // For example 1500.0 gives "1500" and 12.5 gives "12.5"; whole values of magnitude 1e15 or
        // more use the general format instead of the no-decimals one.
        if (v is double d)
            // Tam sayılar ondalıksız yazılır; ondalıklı değerlerin haneleri kırpılmaz.
            return d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (v is DateTime dt) return dt.ToString("dd.MM.yyyy");
        return (v?.ToString() ?? "").Trim();
    }

    // ---------------- Kolon eşleme ----------------

    /// <summary>Eşleme kutularını ilk satırın kolonlarıyla doldurur, kolon sayısını döner; Excel aktarım ekranları ortak kullanır.</summary>
    internal static int KolonlariDoldur(List<string[]> _ham, bool baslik, ComboBox[] Combolar)
    {
        int kolonN = _ham[0].Length;
        var etiket = new string[kolonN];
        for (int c = 0; c < kolonN; c++)
        {
            // Letters cover only A to Z; from the 27th column on the number is shown, e.g. index
            // 26 is labelled "27".
            string harf = c < 26 ? ((char)('A' + c)).ToString() : (c + 1).ToString();
            // Header text is used only when the header flag is on and the cell is filled, giving
            // labels such as "A: Ünvan"; otherwise "Kolon A".
            string icerik = baslik && _ham[0][c].Length > 0 ? _ham[0][c] : "";
            etiket[c] = icerik.Length > 0 ? harf + ": " + icerik : "Kolon " + harf;
        }
        foreach (var cb in Combolar)
        {
            cb.Items.Clear();
            cb.Items.Add("— aktarılmaz —");
            foreach (var e in etiket) cb.Items.Add(e);
            // Setting index 0 fires SelectedIndexChanged on each box; callers set _yukleniyor so
            // these events do not start previews.
            cb.SelectedIndex = 0;
        }
        return kolonN;
    }

    /// <summary>
    /// Refills all mapping boxes and, when the first row is a header, picks columns by header
    /// keywords.
    /// </summary>
    void EslemeDoldur()
    {
        _yukleniyor = true;
        try
        {
            int kolonN = KolonlariDoldur(_ham, _baslik.Checked, Combolar);
            // Without a header row every box stays at "— aktarılmaz —" and the user maps columns
            // by hand.
            if (_baslik.Checked)
            {
                // Each column can be claimed once, so earlier calls win: VD No runs before VD
                // because "VD" is contained in "VDNO", and İlçe before Şehir because "IL" is
                // contained in "ILCE".
                var kullanilan = new HashSet<int>();
                Otomatik(_cAciklama, kolonN, kullanilan, new[] { "ACIKLAMA", "KISAAD" });
                Otomatik(_cUnvan, kolonN, kullanilan, new[] { "UNVAN", "ADSOYAD", "MUSTERI", "FIRMA" });
                Otomatik(_cEmail, kolonN, kullanilan, new[] { "EMAIL", "EPOSTA", "MAIL" });
                Otomatik(_cKodu, kolonN, kullanilan, new[] { "KOD" });
                Otomatik(_cGsm, kolonN, kullanilan, new[] { "TELEFON", "GSM", "CEP" });
                Otomatik(_cVdNo, kolonN, kullanilan, new[] { "VDNO", "VERGINO", "VNO" });
                Otomatik(_cVd, kolonN, kullanilan, new[] { "VERGIDAIRESI", "VD" });
                Otomatik(_cIlce, kolonN, kullanilan, new[] { "ILCE" });
                Otomatik(_cSehir, kolonN, kullanilan, new[] { "SEHIR", "IL" });
                Otomatik(_cAdres, kolonN, kullanilan, new[] { "ADRES" });
                Otomatik(_cBakiye, kolonN, kullanilan, new[] { "BAKIYE", "ACILISBAKIYESI", "DEVIR" });
            }
        }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// Makes header text comparable with the ASCII keywords, e.g. "Vergi No" becomes "VERGINO" and
    /// "İlçe" becomes "ILCE".
    /// </summary>
    static string Normalize(string s) => s.Trim().ToUpper(Tr)
        .Replace('İ', 'I').Replace('Ş', 'S').Replace('Ğ', 'G').Replace('Ü', 'U').Replace('Ö', 'O').Replace('Ç', 'C')
        .Replace(" ", "");

    void Otomatik(ComboBox c, int kolonN, HashSet<int> kullanilan, string[] anahtarlar) => Otomatik(_ham, c, kolonN, kullanilan, anahtarlar);

    /// <summary>Başlığı anahtarlardan birini içeren ilk boş kolonu seçer; o kolon başkasında kullanılmaz.</summary>
    internal static void Otomatik(List<string[]> _ham, ComboBox c, int kolonN, HashSet<int> kullanilan, string[] anahtarlar)
    {
        // Matching is by substring, so "KOD" also matches "CARIKOD"; k+1 skips the "— aktarılmaz
        // —" entry, and the box stays untouched if no column matches.
        for (int k = 0; k < kolonN; k++)
        {
            if (kullanilan.Contains(k)) continue;
            var b = Normalize(_ham[0][k]);
            if (anahtarlar.Any(a => b.Contains(a))) { c.SelectedIndex = k + 1; kullanilan.Add(k); return; }
        }
    }

    /// <summary>
    /// An unmapped box gives -1, which the preview reads as an empty value.
    /// </summary>
    int Kolon(ComboBox c) => c.SelectedIndex - 1;

    // ---------------- Önizleme ----------------

    void Onizle()
    {
        // Nothing to preview before a file is loaded.
        if (_ham.Count == 0) return;
        _dbKod ??= DbKodlar();
        int iKod = Kolon(_cKodu), iUnvan = Kolon(_cUnvan), iAciklama = Kolon(_cAciklama), iGsm = Kolon(_cGsm),
            iEmail = Kolon(_cEmail), iAdres = Kolon(_cAdres), iSehir = Kolon(_cSehir), iIlce = Kolon(_cIlce),
            iVd = Kolon(_cVd), iVdNo = Kolon(_cVdNo), iBakiye = Kolon(_cBakiye);
        bool guncelle = _guncelle.Checked;
        _satirlar = new List<Satir>();
        // Codes already seen in this pass, compared case-insensitively; the first occurrence stays
        // eligible and later ones are flagged as duplicates.
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A negative or out-of-range column index yields an empty string instead of throwing.
        string Oku(string[] d, int i) => i < 0 || i >= d.Length ? "" : d[i].Trim();
        foreach (var d in _ham.Skip(_baslik.Checked ? 1 : 0))
        {
            // The tax number is passed through Vkn.Temizle, and an empty or unparseable balance
            // becomes 0.
            var s = new Satir
            {
                Kodu = Oku(d, iKod), Unvan = Oku(d, iUnvan), Aciklama = Oku(d, iAciklama), Gsm = Oku(d, iGsm),
                Email = Oku(d, iEmail), Adres = Oku(d, iAdres), Sehir = Oku(d, iSehir), Ilce = Oku(d, iIlce),
                Vd = Oku(d, iVd), VdNo = Common.Vkn.Temizle(Oku(d, iVdNo)), Bakiye = Ondalik(Oku(d, iBakiye)) ?? 0m
            };
            // Rows with no title, short name, code or phone are left out of the preview entirely.
            if (s.Unvan.Length == 0 && s.Aciklama.Length == 0 && s.Kodu.Length == 0 && s.Gsm.Length == 0) continue;
            bool varMi = s.Kodu.Length > 0 && _dbKod.ContainsKey(s.Kodu);
            bool mukerrerExcel = s.Kodu.Length > 0 && !gorulen.Add(s.Kodu);
            // A row becomes an update only when its code is already registered, updating is
            // switched on, and it is the code's first occurrence in the file.
            if (varMi && guncelle && !mukerrerExcel)
            {
                s.GuncellenecekHesapId = _dbKod[s.Kodu];
                // An existing card with no filled fields gets a status text, so it is not selected
                // and is counted as missing information.
                s.Durum = GuncellenecekAlanlar(s).Count == 0 ? "Güncellenecek bilgi yok" : "";
            }
            else
            {
                // Checks run in order, so an unmapped title column outranks an empty title, which
                // outranks a file duplicate, which outranks a registered code.
                s.Durum = iUnvan < 0 && iAciklama < 0 ? "Ünvan kolonu eşlenmedi"
                        : s.Unvan.Length == 0 && s.Aciklama.Length == 0 ? "Ünvan boş"
                        : mukerrerExcel ? "Mükerrer kod (dosyada tekrar)"
                        : varMi ? "Mükerrer kod (firmada kayıtlı)" : "";
            }
            // Only rows with an empty status start ticked.
            s.Sec = s.Durum == "";
            _satirlar.Add(s);
        }
        GridDoldur();
    }

    /// <summary>Firma cari kodları → HESAPID; aktarım sırasında eklenen kartlar da buraya yazılır.</summary>
    static Dictionary<string, int> DbKodlar()
    {
        // Reads the firm's non-deleted accounts; with ORDER BY HESAPID and TryAdd, the lowest id
        // wins when a code repeats case-insensitively.
        var u = Oturum.Kullanici; var sozluk = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Data.DataRow r in SpHelper.SorguTablo("SELECT HESAPID, KODU FROM MUH_HESAP WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY HESAPID", ("@F", u.FirmaId)).Rows)
        {
            // Boş/NULL kod sözlüğe eklenmez.
            string kod = (r["KODU"]?.ToString() ?? "").Trim();
            if (kod.Length > 0) sozluk.TryAdd(kod, Convert.ToInt32(r["HESAPID"]));
        }
        return sozluk;
    }

    /// <summary>Bu Excel satırında DOLU gelen alanlar (kolon → yeni değer). Excel'de BOŞ olan alan asla silinmez.</summary>
    static Dictionary<string, string> GuncellenecekAlanlar(Satir s)
    {
        // Keys are the column names handed to AlanlariGuncelle; a row whose only filled field is
        // the phone yields just the GSM entry.
        var d = new Dictionary<string, string>();
        void Ekle(string kolon, string deger) { if (deger.Length > 0) d[kolon] = deger; }
        Ekle("ACIKLAMA", s.Aciklama); Ekle("UNVANI", s.Unvan); Ekle("GSM", s.Gsm); Ekle("EMAIL", s.Email);
        Ekle("ADRES1", s.Adres); Ekle("SEHIR", s.Sehir); Ekle("ILCE", s.Ilce); Ekle("VD", s.Vd); Ekle("VDNO", s.VdNo);
        return d;
    }

    /// <summary>
    /// Parses a balance cell: spaces and "₺" are removed, and empty text gives null.
    /// </summary>
    internal static decimal? Ondalik(string s)
    {
        s = s.Trim().Replace(" ", "").Replace("₺", "");
        if (s.Length == 0) return null;
        decimal v;
        // Without a comma the invariant culture is used, so "1500.75" gives 1500.75; with a comma
        // Turkish rules apply, so "1.500,75" also gives 1500.75.
        if (!s.Contains(','))
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : null;
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any, Tr, out v) ? v : null;
    }

    void GridDoldur()
    {
        // Repaints the whole grid from _satirlar, then refreshes the summary.
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var s in _satirlar)
        {
            bool guncellenecek = s.GuncellenecekHesapId > 0;
            // Missing codes show as "(otomatik)", and the balance stays blank for zero amounts and
            // for updates, since updates never use it.
            int r = _grid.Rows.Add(s.Sec, s.Kodu.Length > 0 ? s.Kodu : "(otomatik)", s.Unvan, s.Aciklama, s.Gsm,
                s.Email, s.Adres, s.Sehir, s.Ilce, s.Vd, s.VdNo,
                (s.Bakiye == 0 || guncellenecek) ? "" : s.Bakiye.ToString("N2", Tr),
                s.Durum.Length == 0 ? (guncellenecek ? "Güncellenecek" : "Aktarılacak") : s.Durum);
            // The checkbox is locked for problem and HATA rows; "✓" rows stay clickable, but their
            // non-empty status keeps them out of every count.
            bool hatali = s.Durum.Length > 0 && !s.Durum.StartsWith('✓');
            _grid.Rows[r].Cells[0].ReadOnly = hatali;
            // The status colour depends on whether the row is pending, an update, a success, a
            // HATA failure or a problem.
            _grid.Rows[r].Cells[12].Style.ForeColor = s.Durum.Length == 0 ? (guncellenecek ? Color.FromArgb(37, 99, 235) : Color.FromArgb(22, 163, 74))
                : s.Durum.StartsWith('✓') ? Color.FromArgb(22, 163, 74) : s.Durum.StartsWith("HATA") ? Color.FromArgb(220, 38, 38) : Color.FromArgb(217, 119, 6);
            // Balance colour shows the sign, which decides between debit and credit voucher.
            if (s.Bakiye != 0 && !guncellenecek)
                _grid.Rows[r].Cells[11].Style.ForeColor = s.Bakiye > 0 ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38);
        }
        _grid.ResumeLayout();
        OzetGuncelle();
    }

    void OzetGuncelle()
    {
        // Only ticked rows with an empty status count, so finished rows drop out after an import.
        int secili = _satirlar.Count(s => s.Sec && s.Durum.Length == 0);
        int guncellenecek = _satirlar.Count(s => s.Sec && s.Durum.Length == 0 && s.GuncellenecekHesapId > 0);
        int mukerrer = _satirlar.Count(s => s.Durum.StartsWith("Mükerrer"));
        // Missing information counts every status except duplicates and results; e.g. 2
        // duplicates, 1 "Ünvan boş" and 1 "✓" row give 4 − 2 − 1 = 1.
        int eksik = _satirlar.Count(s => s.Durum.Length > 0) - mukerrer - _satirlar.Count(s => s.Durum.StartsWith('✓') || s.Durum.StartsWith("HATA"));
        _ozet.Text = $"{_satirlar.Count} satır · {secili - guncellenecek} yeni ({_satirlar.Count(s => s.Sec && s.Durum.Length == 0 && s.Bakiye != 0 && s.GuncellenecekHesapId == 0)} açılış bakiyeli) · {guncellenecek} güncellenecek · {mukerrer} mükerrer kod · {eksik} eksik bilgi";
        _aktar.Text = secili > 0 ? $"AKTAR ({secili} cari)" : "AKTAR";
        // The button is enabled only when something is writable and no import is running.
        _aktar.Enabled = secili > 0 && !_calisiyor;
    }

    void Aktar()
    {
        // The rows to write are fixed here on the UI thread; the worker changes only these
        // objects.
        var yazilacak = _satirlar.Where(s => s.Sec && s.Durum.Length == 0).ToList();
        if (yazilacak.Count == 0) return;
        // With no type selected, id 120 is used both for new cards and for generating codes.
        int hesapTipId = (_hesapTipi.SelectedItem as HesapTip)?.Id ?? 120;
        bool bakiyeliVar = yazilacak.Any(s => s.Bakiye != 0 && s.GuncellenecekHesapId == 0);
        int yeni = yazilacak.Count(s => s.GuncellenecekHesapId == 0);
        int guncellenecek = yazilacak.Count - yeni;
        // Only new rows with a non-zero balance need the counter account; updates ignore balances.
        if (bakiyeliVar && _seciliKarsi == null)
        {
            Mesaj.Goster(this, "Açılış bakiyesi olan satırlar var — önce “Karşı Hesap” seçin (ör. Sermaye/Açılış hesabı).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The confirmation text lists new and updated counts and mentions vouchers only when
        // balances exist.
        if (Mesaj.Goster(this,
            (yeni > 0 ? $"{yeni} yeni cari kartı oluşturulacak (MUH_HESAP)" : "") +
            (guncellenecek > 0 ? (yeni > 0 ? "\n" : "") + $"{guncellenecek} kayıtlı cari Excel'deki dolu bilgilerle GÜNCELLENECEK" : "") +
            (bakiyeliVar ? " + açılış bakiyesi olan satırlar için Borç/Alacak Dekontu yazılacak." : ".") + "\n\nDevam edilsin mi?",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The state is set before the worker starts, so closing the form and pressing AKTAR again
        // are both blocked at once.
        _calisiyor = true; _aktar.Enabled = _gozat.Enabled = false; _spinner.Baslat("Aktarılıyor…");
        // Date and counter account are read here because controls and fields must not be read from
        // the worker.
        var tarih = _tarih.Value.Date;
        var karsi = _seciliKarsi;
        Task.Run(() =>
        {
            int ok = 0, hata = 0, fisYazildi = 0, islenen = 0, guncellenen = 0, degismeyen = 0;
            foreach (var s in yazilacak)
            {
                // Each row has its own try, so one failure marks that row as HATA and the loop
                // goes on.
                try
                {
                    if (s.GuncellenecekHesapId > 0)
                    {
                        // Mevcut kart: yalnız dolu Excel değerleri yazılır; boşlar mevcut bilgiye DOKUNMAZ.
                        if (CariServis.AlanlariGuncelle(s.GuncellenecekHesapId, GuncellenecekAlanlar(s)))
                        { s.Durum = "✓ Güncellendi"; guncellenen++; }
                        else { s.Durum = "✓ Zaten güncel"; degismeyen++; }
                        s.Sec = false;
                        // The continue skips the shared counter at the end of the loop, so this
                        // branch counts the row itself.
                        islenen++;
                        continue;
                    }
                    // An empty code is replaced by the next code for the chosen type, fetched per
                    // row; an empty title falls back to the short name.
                    var cari = new CariSatir
                    {
                        Kodu = s.Kodu.Length > 0 ? s.Kodu : CariServis.YeniKod(hesapTipId),
                        Unvan = s.Unvan.Length > 0 ? s.Unvan : s.Aciklama, Aciklama = s.Aciklama,
                        Gsm = s.Gsm, Email = s.Email, Adres = s.Adres, Il = s.Sehir, Ilce = s.Ilce,
                        Vd = s.Vd, VdNo = s.VdNo, Doviz = "TL", Aktif = true, HesapTipId = hesapTipId
                    };
                    int yeniId = CariServis.Ekle(cari);
                    if (yeniId <= 0) throw new InvalidOperationException("Cari eklenemedi.");
                    // Locked because _dbKod is shared with the UI thread.
                    lock (_dbKod) _dbKod.TryAdd(cari.Kodu, yeniId);   // sonraki önizlemede kayıtlı sayılsın
                    if (s.Bakiye != 0 && karsi != null)
                    {
                        // Bakiye pozitifse cari bize borçlu → Borç Dekontu (5); negatifse Alacak Dekontu (6).
                        int fisTip = s.Bakiye > 0 ? 5 : 6;
                        string aciklama = s.Bakiye > 0 ? "Borç Dekontu" : "Alacak Dekontu";
                        // The absolute amount is passed and only the sign picks the type, e.g.
                        // −1500 gives type 6 with an amount of 1500.
                        var tutar = Math.Abs(s.Bakiye);
                        FisServis.FisEkle(yeniId, karsi.HesapId, fisTip, aciklama, tarih, "", "Açılış Bakiyesi (Excel Aktarım)", "TL", 1m, tutar, tutar);
                        fisYazildi++;
                    }
                    s.Durum = "✓ Aktarıldı"; s.Sec = false; ok++;
                }
                catch (Exception ex) { s.Durum = "HATA: " + ex.Message; s.Sec = false; hata++; }
                islenen++;
                // Progress is posted every 20 rows; gecen keeps a fixed copy for the queued
                // action, because islenen keeps changing.
                if (islenen % 20 == 0)
                {
                    int gecen = islenen;
                    BeginInvoke(new Action(() => _ozet.Text = $"Aktarılıyor… {gecen}/{yazilacak.Count}"));
                }
            }
            // Final UI step: GridDoldur repaints the statuses and its OzetGuncelle enables AKTAR
            // again only if writable rows remain.
            BeginInvoke(new Action(() =>
            {
                _spinner.Bitir(); _calisiyor = false; _gozat.Enabled = true;
                GridDoldur();
                Mesaj.Goster(this, $"{ok} yeni cari aktarıldı{(fisYazildi > 0 ? $" ({fisYazildi} açılış bakiyesi fişi yazıldı)" : "")}." +
                    (guncellenen + degismeyen > 0 ? $"\n{guncellenen} cari güncellendi{(degismeyen > 0 ? $", {degismeyen} zaten günceldi." : ".")}" : "") +
                    (hata > 0 ? $"\n\n{hata} satırda hata oluştu — listede HATA olarak işaretlendi." : ""),
                    "CyvoDor", MessageBoxButtons.OK, hata > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }));
        });
    }
}
