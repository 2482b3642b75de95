/*
 * Imports stock cards from an Excel sheet. The file is read in the background into raw string
 * rows, and the user maps columns to fields, which are guessed from header names when the first
 * row is a header. Each data row then becomes a preview row whose status says why it would be
 * skipped. Only rows with an empty status can be ticked. Aktar writes the ticked rows one by one
 * through StokKartServis.Ekle on a worker thread, marks each with its outcome, and rebuilds the
 * grid on the UI thread.
 */
using Syncfusion.XlsIO;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Excel'den (.xlsx/.xls) stok aktarımı: her satır bir stok kartı (STOK) ve ana barkodu (BARKOD);
/// kartlar StokKartServis.Ekle ile, stok kartı ekranının yazdığı gibi yazılır.</summary>
internal sealed class ExcelStokAktarForm : Form
{
    /// <summary>
    /// Used for display formatting and for parsing numbers that contain a comma.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    readonly TextBox _dosya = new() { ReadOnly = true, Size = new Size(430, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f), BackColor = UiTema.KutuZemin };
    readonly CheckBox _baslik = new() { Text = "İlk satır başlık", Checked = true, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin };
    /// <summary>
    /// One combo per field; Kolon treats the first item as "no column".
    /// </summary>
    readonly ComboBox _cBarkod = Es(), _cAdi = Es(), _cKodu = Es(), _cBirim = Es(), _cSatis = Es(), _cAlis = Es(), _cKdv = Es();
    readonly ComboBox _grup = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 256, Font = new Font("Segoe UI", 9.5f) };
    readonly DataGridView _grid = new();
    readonly Label _ozet = new();
    readonly PosButton _aktar, _gozat;
    readonly NovaSpinner _spinner = new("Dosya okunuyor…", 96);

    /// <summary>
    /// Raw rows as read from the sheet, including the header row when one is present.
    /// </summary>
    readonly List<string[]> _ham = new();
    /// <summary>
    /// Rebuilt by every preview; its indices match the grid rows, which the CellValueChanged
    /// handler relies on.
    /// </summary>
    List<Satir> _satirlar = new();
    /// <summary>
    /// Null until the first preview; the import adds written barcodes so that a later preview marks
    /// them as already registered.
    /// </summary>
    HashSet<string>? _dbBarkod;
    /// <summary>
    /// _yukleniyor suppresses preview rebuilds while the combos are refilled; _calisiyor blocks
    /// closing and the button during an import.
    /// </summary>
    bool _yukleniyor, _calisiyor;

    sealed class Satir
    {
        public bool Sec;
        public string Barkod = "", Adi = "", Kodu = "", Birim = "";
        public decimal Satis, Alis, Kdv;
        public string Durum = "";
    }

    ComboBox[] Combolar => new[] { _cBarkod, _cAdi, _cKodu, _cBirim, _cSatis, _cAlis, _cKdv };

    public ExcelStokAktarForm()
    {
        Text = "Excel'den Stok Aktarımı";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(1080, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);

        var ust = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(12) };
        ust.Controls.Add(new Label { Text = "Excel Dosyası", AutoSize = true, Location = new Point(12, 15), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        _dosya.Location = new Point(120, 12);
        _gozat = new PosButton { Text = "Gözat…", Renk = Color.FromArgb(14, 165, 233), RenkAlt = Color.FromArgb(3, 105, 161), Location = new Point(558, 10), Size = new Size(110, 30), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _gozat.Click += async (_, _) =>
        {
            using var ofd = new OpenFileDialog { Title = "Stok listesi (Excel)", Filter = "Excel dosyaları|*.xlsx;*.xls|Tüm dosyalar|*.*" };
            if (ofd.ShowDialog(this) == DialogResult.OK) await DosyaAcAsync(ofd.FileName);
        };
        _baslik.Location = new Point(684, 15);
        // Toggling the header changes both the column names offered and which row counts as data,
        // so the mapping and preview are rebuilt; this is skipped while no file is loaded.
        _baslik.CheckedChanged += (_, _) => { if (!_yukleniyor && _ham.Count > 0) { EslemeDoldur(); Onizle(); } };
        ust.Controls.Add(_dosya); ust.Controls.Add(_gozat); ust.Controls.Add(_baslik);

        var sol = new Panel { Dock = DockStyle.Left, Width = 288, BackColor = UiTema.Panel, Padding = new Padding(12), AutoScroll = true };
        int y = 12;
        void Esle(string etiket, ComboBox c)
        {
            sol.Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(12, y + 4), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) });
            c.Location = new Point(96, y);
            sol.Controls.Add(c);
            // Every mapping change rebuilds the preview, except while EslemeDoldur is filling the
            // combos.
            c.SelectedIndexChanged += (_, _) => { if (!_yukleniyor && _ham.Count > 0) Onizle(); };
            y += 30;
        }
        sol.Controls.Add(new Label { Text = "KOLON EŞLEME", AutoSize = true, Location = new Point(12, y), ForeColor = UiTema.Marka, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }); y += 26;
        Esle("Barkod", _cBarkod); Esle("Stok Adı", _cAdi); Esle("Stok Kodu", _cKodu); Esle("Birim", _cBirim);
        Esle("Satış Fiyatı", _cSatis); Esle("Alış Fiyatı", _cAlis); Esle("KDV %", _cKdv);
        y += 4;
        sol.Controls.Add(new Label { Text = "STOK GRUBU", AutoSize = true, Location = new Point(12, y), ForeColor = UiTema.Marka, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }); y += 22;
        _grup.Location = new Point(12, y); sol.Controls.Add(_grup); y += 36;
        sol.Controls.Add(new Label
        {
            Text = "Barkod ve Stok Adı zorunludur. Stok Kodu boşsa barkod yazılır; Birim boşsa ADET, KDV boşsa %20.\n\n" +
                   "Satış fiyatı KDV dahil kabul edilir.\n\nDosyada tekrar eden ya da firmada kayıtlı barkodlar aktarılmaz.",
            Location = new Point(12, y), Size = new Size(258, 160), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f)
        });

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTema.Panel, Padding = new Padding(12) };
        _ozet.Dock = DockStyle.Left; _ozet.Width = 560; _ozet.TextAlign = ContentAlignment.MiddleLeft;
        _ozet.ForeColor = UiTema.MetinSoluk; _ozet.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        var kapat = new PosButton { Text = "Kapat", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 120, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
        kapat.Click += (_, _) => Close();
        _aktar = new PosButton { Text = "AKTAR", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 210, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Enabled = false };
        _aktar.Click += (_, _) => Aktar();
        alt.Controls.Add(_ozet); alt.Controls.Add(_aktar);
        alt.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = UiTema.Panel });
        alt.Controls.Add(kapat);
        // Esc presses Kapat, whose close still goes through the FormClosing check.
        CancelButton = kapat;

        _grid.Dock = DockStyle.Fill;
        UiTema.IzgaraStil(_grid);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Aktar", FillWeight = 7 });
        foreach (var (b, w) in new[] { ("Barkod", 13), ("Stok Adı", 24), ("Kod", 10), ("Birim", 7), ("Satış", 9), ("Alış", 9), ("KDV", 6), ("Durum", 15) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Commits a checkbox click immediately, so CellValueChanged fires without leaving the
        // cell.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) =>
        {
            // Reacts only to the checkbox column, and only for rows that have a parsed
            // counterpart.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || e.RowIndex >= _satirlar.Count) return;
            _satirlar[e.RowIndex].Sec = _grid.Rows[e.RowIndex].Cells[0].Value is true;
            OzetGuncelle();
        };
        Controls.Add(_grid);
        Controls.Add(sol);
        Controls.Add(ust);
        Controls.Add(alt);
        Controls.Add(_spinner);
        // Brought to the front so the Fill-docked grid is laid out last and takes only the space
        // left by the panels.
        _grid.BringToFront();

        FormClosing += (_, e) =>
        {
            // Closing is refused while the import thread is running.
            if (_calisiyor) { Mesaj.Goster(this, "Aktarım sürüyor — bitmeden kapatılamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); e.Cancel = true; }
        };
        Load += (_, _) => GruplariYukle();
        _ozet.Text = "Excel dosyası seçin (Barkod, Stok Adı, Kod, Birim, Satış/Alış Fiyatı, KDV kolonlu liste).";
    }

    static ComboBox Es() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 176, Font = new Font("Segoe UI", 9.5f) };

    void GruplariYukle()
    {
        try
        {
            _grup.DisplayMember = nameof(StokGrupTanim.Adi);
            foreach (var g in TanimServis.Gruplar(KayitDurum.Aktif)) _grup.Items.Add(g);
            if (_grup.Items.Count > 0) _grup.SelectedIndex = 0;
        }
        catch (Exception ex) { Mesaj.Goster(this, "Stok grupları alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Dosyayı okur, kolonları eşler ve önizlemeyi kurar.</summary>
    internal async Task DosyaAcAsync(string yol)
    {
        try
        {
            _gozat.Enabled = false;
            _spinner.Baslat();
            // Reading runs off the UI thread; mapping and preview run back on it after the await.
            await Task.Run(() => Oku(yol));
            // The path is shown only after a successful read.
            _dosya.Text = yol;
            EslemeDoldur();
            Onizle();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Dosya okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _spinner.Bitir(); _gozat.Enabled = true; }
    }

    void Oku(string yol) => ExcelCariAktarForm.SayfaOku(yol, _ham, Hucre);

    static string Hucre(IRange h)
    {
        var v = h.Value2;
        // Barkodlar sayı hücresinde gelir: tam sayılar ondalıksız ve üstel gösterimsiz yazılır.
        if (v is double d)
            return d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return (v?.ToString() ?? "").Trim();
    }

    void EslemeDoldur()
    {
        // Stops the combo handlers from rebuilding the preview for each combo being filled;
        // finally clears the flag even on error.
        _yukleniyor = true;
        try
        {
            int kolonN = ExcelCariAktarForm.KolonlariDoldur(_ham, _baslik.Checked, Combolar);
            if (_baslik.Checked)
            {
                // One set is passed to every call in turn, so the order of the calls decides which
                // field is matched first.
                var kullanilan = new HashSet<int>();
                Otomatik(_cBarkod, kolonN, kullanilan, new[] { "BARKOD", "BARCODE" });
                Otomatik(_cKdv, kolonN, kullanilan, new[] { "KDV" });
                Otomatik(_cAlis, kolonN, kullanilan, new[] { "ALIS", "MALIYET" });
                Otomatik(_cSatis, kolonN, kullanilan, new[] { "SATIS", "FIYAT" });
                Otomatik(_cKodu, kolonN, kullanilan, new[] { "KOD" });
                Otomatik(_cBirim, kolonN, kullanilan, new[] { "BIRIM" });
                Otomatik(_cAdi, kolonN, kullanilan, new[] { "ADI", "STOK", "URUN", "ACIKLAMA" });
            }
        }
        finally { _yukleniyor = false; }
    }

    void Otomatik(ComboBox c, int kolonN, HashSet<int> kullanilan, string[] anahtarlar) => ExcelCariAktarForm.Otomatik(_ham, c, kolonN, kullanilan, anahtarlar);

    /// <summary>
    /// The first item gives -1, for which Al returns an empty value.
    /// </summary>
    int Kolon(ComboBox c) => c.SelectedIndex - 1;

    void Onizle()
    {
        if (_ham.Count == 0) return;
        // Loaded from the database once per form; later previews reuse the set.
        _dbBarkod ??= DbBarkodlar();
        int iBarkod = Kolon(_cBarkod), iAdi = Kolon(_cAdi), iKodu = Kolon(_cKodu), iBirim = Kolon(_cBirim),
            iSatis = Kolon(_cSatis), iAlis = Kolon(_cAlis), iKdv = Kolon(_cKdv);
        // Short rows yield empty values for the columns they lack.
        string Al(string[] d, int i) => i < 0 || i >= d.Length ? "" : d[i].Trim();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _satirlar = new List<Satir>();
        foreach (var d in _ham.Skip(_baslik.Checked ? 1 : 0))
        {
            var s = new Satir
            {
                Barkod = Al(d, iBarkod), Adi = Al(d, iAdi), Kodu = Al(d, iKodu), Birim = Al(d, iBirim).ToUpper(Tr),
                Satis = Ondalik(Al(d, iSatis)) ?? 0m, Alis = Ondalik(Al(d, iAlis)) ?? 0m, Kdv = Ondalik(Al(d, iKdv)) ?? 20m,
            };
            // Rows with neither a barcode nor a name are dropped entirely, so blank rows do not
            // appear.
            if (s.Barkod.Length == 0 && s.Adi.Length == 0) continue;
            // The first occurrence is kept and later rows with the same barcode, ignoring case,
            // are marked as repeats; blank barcodes are never counted.
            bool tekrar = s.Barkod.Length > 0 && !gorulen.Add(s.Barkod);
            // The first failing check wins, in this order; an empty status means the row can be
            // imported.
            s.Durum = iBarkod < 0 ? "Barkod kolonu eşlenmedi"
                    : iAdi < 0 ? "Stok adı kolonu eşlenmedi"
                    : s.Barkod.Length == 0 ? "Barkod boş"
                    : s.Adi.Length == 0 ? "Stok adı boş"
                    : s.Kdv < 0 || s.Kdv > 100 ? "KDV oranı geçersiz"
                    : tekrar ? "Mükerrer barkod (dosyada tekrar)"
                    : _dbBarkod.Contains(s.Barkod) ? "Mükerrer barkod (firmada kayıtlı)" : "";
            // Importable rows start ticked.
            s.Sec = s.Durum == "";
            _satirlar.Add(s);
        }
        GridDoldur();
    }

    static HashSet<string> DbBarkodlar()
    {
        var k = Oturum.Kullanici!;
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects barcodes from the firm's non-deleted stock cards and from its barcode table;
        // blank ones are skipped.
        foreach (DataRow r in SpHelper.SorguTablo(
                     @"SELECT BARKOD FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0
                       UNION SELECT BARKOD FROM BARKOD WITH (NOLOCK) WHERE FIRMAID=@F", ("@F", k.FirmaId)).Rows)
        {
            string b = (r["BARKOD"]?.ToString() ?? "").Trim();
            if (b.Length > 0) set.Add(b);
        }
        return set;
    }

    static decimal? Ondalik(string s)
    {
        // Strips spaces and the currency and percent signs. Without a comma the invariant culture
        // is used; with one, Turkish. For example, "₺ 99,90" gives 99.90, "1.250,50" gives 1250.50
        // and "20%" gives 20.
        s = s.Trim().Replace(" ", "").Replace("₺", "").Replace("%", "");
        if (s.Length == 0) return null;
        decimal v;
        if (!s.Contains(','))
            return decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : null;
        return decimal.TryParse(s, System.Globalization.NumberStyles.Any, Tr, out v) ? v : null;
    }

    void GridDoldur()
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var s in _satirlar)
        {
            // An empty code or unit shows as the barcode or ADET; the ADET default is also applied
            // on import.
            int r = _grid.Rows.Add(s.Sec, s.Barkod, s.Adi, s.Kodu.Length > 0 ? s.Kodu : s.Barkod, s.Birim.Length > 0 ? s.Birim : "ADET",
                s.Satis.ToString("N2", Tr), s.Alis.ToString("N2", Tr), s.Kdv.ToString("0.##", Tr),
                s.Durum.Length == 0 ? "Aktarılacak" : s.Durum);
            // The checkbox is locked for any row with a status, including rows already imported or
            // failed.
            _grid.Rows[r].Cells[0].ReadOnly = s.Durum.Length > 0;
            // Green marks importable and imported (✓) rows, red marks HATA rows, and amber marks
            // the rest.
            _grid.Rows[r].Cells[8].Style.ForeColor = s.Durum.Length == 0 || s.Durum.StartsWith('✓') ? UiTema.Basari
                : s.Durum.StartsWith("HATA") ? UiTema.Tehlike : UiTema.Uyari;
        }
        _grid.ResumeLayout();
        OzetGuncelle();
    }

    void OzetGuncelle()
    {
        int secili = _satirlar.Count(s => s.Sec && s.Durum.Length == 0);
        int mukerrer = _satirlar.Count(s => s.Durum.StartsWith("Mükerrer"));
        // "Eksik" counts every status that is not a repeat, an import or an error, such as an
        // unmapped column or an invalid VAT rate.
        int eksik = _satirlar.Count(s => s.Durum.Length > 0 && !s.Durum.StartsWith("Mükerrer") && !s.Durum.StartsWith('✓') && !s.Durum.StartsWith("HATA"));
        _ozet.Text = $"{_satirlar.Count} satır · {secili} aktarılacak · {mukerrer} mükerrer barkod · {eksik} eksik bilgi";
        _aktar.Text = secili > 0 ? $"AKTAR ({secili} stok)" : "AKTAR";
        // Disabled while importing and whenever nothing is ticked.
        _aktar.Enabled = secili > 0 && !_calisiyor;
    }

    void Aktar()
    {
        // The snapshot is taken on the UI thread before the worker starts.
        var yazilacak = _satirlar.Where(s => s.Sec && s.Durum.Length == 0).ToList();
        if (yazilacak.Count == 0) return;
        if (_grup.SelectedItem is not StokGrupTanim grup)
        {
            Mesaj.Goster(this, "Önce bir stok grubu seçin (Tanımlar → Stok Grupları).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"{yazilacak.Count} stok kartı “{grup.Adi}” grubuna aktarılacak (STOK + BARKOD).\n\nDevam edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Controls are disabled before the worker starts and re-enabled in the BeginInvoke
        // callback.
        _calisiyor = true; _aktar.Enabled = _gozat.Enabled = false; _spinner.Baslat("Aktarılıyor…");
        // Not awaited; results reach the UI only through the BeginInvoke at the end.
        Task.Run(() =>
        {
            int ok = 0, hata = 0;
            foreach (var s in yazilacak)
            {
                // A failing row is marked and the loop goes on, so one bad card does not stop the
                // rest.
                try
                {
                    int id = StokKartServis.Ekle(new YeniStok
                    {
                        Barkod = s.Barkod, Kodu = s.Kodu, Adi = s.Adi, GrupId = grup.Id, StokGrupId = grup.Id,
                        Birim = s.Birim.Length > 0 ? s.Birim : "ADET", SFiyat1 = s.Satis, AlisFiyat = s.Alis,
                        SatisKdv = s.Kdv, AlisKdv = s.Kdv,
                    });
                    // Added so that a later preview in this form marks the barcode as already in
                    // the firm.
                    lock (_dbBarkod!) _dbBarkod.Add(s.Barkod);
                    s.Durum = "✓ Aktarıldı (No " + id + ")"; ok++;
                }
                catch (Exception ex) { s.Durum = "HATA: " + ex.Message; hata++; }
                // Cleared on success and on failure, so the same row cannot be written twice.
                s.Sec = false;
            }
            BeginInvoke(new Action(() =>
            {
                _spinner.Bitir(); _calisiyor = false; _gozat.Enabled = true;
                // The rebuild shows each row's new status and colour.
                GridDoldur();
                Mesaj.Goster(this, $"{ok} stok kartı aktarıldı." + (hata > 0 ? $"\n\n{hata} satırda hata oluştu — listede HATA olarak işaretlendi." : ""),
                    "CyvoDor", MessageBoxButtons.OK, hata > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }));
        });
    }
}
