/*
 * Imports an Excel list of past customer-account movements and writes each valid row as one
 * voucher against a chosen counter account. The sheet is read on a worker thread into raw string
 * rows (`_ham`). Those rows fill six column-mapping combos, which are matched automatically from
 * header keywords when the first row is a header. `Onizle` then turns every raw row into a
 * `Satir`, resolves its code against a per-firm code dictionary and gives it a status, and
 * `GridDoldur` shows the result. `Aktar` writes the ticked, status-free rows on a background task
 * through `FisServis.FisEkle`, then returns to the UI thread with `BeginInvoke` to redraw.
 * `_yukleniyor` suppresses preview rebuilds while combos are refilled, and `_calisiyor` blocks
 * closing and re-enabling AKTAR during the write.
 */
using Syncfusion.XlsIO;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Excel'den cari işlem aktarımı: her satır kayıtlı bir carinin geçmiş hareketi olarak
/// Borç Dekontu (5) ya da Alacak Dekontu (6) fişi yazılır (FisServis.FisEkle → MUH_FIS/MUH_HESAPISL);
/// karşı taraf seçilen Karşı Hesap'tır (varsayılanı Parametreler → "CariIslemAktarKarsiHesap").</summary>
internal sealed class CariIslemAktarForm : Form
{
    /// <summary>
    /// Shared tr-TR culture, used both to parse text dates and to format amounts with N2.
    /// </summary>
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    readonly TextBox _dosya = new() { ReadOnly = true, Size = new Size(430, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f), BackColor = UiTema.KutuZemin };
    readonly CheckBox _baslik = new() { Text = "İlk satır başlık", Checked = true, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin };
    /// <summary>
    /// The six column-mapping combos; `Kolon` subtracts one from the selected index, so the first
    /// item (or no selection) means the field is unmapped.
    /// </summary>
    readonly ComboBox _cKodu = Es(), _cTarih = Es(), _cBorc = Es(), _cAlacak = Es(), _cAciklama = Es(), _cBelge = Es();
    readonly TextBox _karsiKutu = new() { ReadOnly = true, BackColor = UiTema.KutuZemin, Width = 130, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
    readonly DataGridView _grid = new();
    readonly Label _ozet = new();
    readonly PosButton _aktar, _gozat;
    readonly NovaSpinner _spinner = new("Dosya okunuyor…", 96);

    /// <summary>
    /// Raw sheet rows, one string array of cell texts per row, including the header row when there
    /// is one.
    /// </summary>
    readonly List<string[]> _ham = new();
    /// <summary>
    /// Rebuilt from scratch by every `Onizle`; its index matches the grid row index, which the
    /// checkbox handler relies on.
    /// </summary>
    List<Satir> _satirlar = new();
    /// <summary>
    /// Firm account codes loaded on the first preview and reused for every later preview while the
    /// form is open.
    /// </summary>
    Dictionary<string, (int Id, string Ad)>? _dbKod;
    /// <summary>
    /// Counter account used for every voucher; null until chosen by the user or read from settings
    /// on load.
    /// </summary>
    FisHesap? _karsi;
    /// <summary>
    /// `_yukleniyor` mutes combo change handlers during refill; `_calisiyor` is true while the
    /// background write runs.
    /// </summary>
    bool _yukleniyor, _calisiyor;

    /// <summary>
    /// One preview row; an empty `Durum` means it can be written, while after a write it holds a
    /// text starting with ✓ or HATA.
    /// </summary>
    sealed class Satir
    {
        public bool Sec;
        public string Kodu = "", HesapAdi = "", Aciklama = "", BelgeNo = "";
        public int HesapId;
        public DateTime? Tarih;
        public decimal Borc, Alacak;
        public string Durum = "";
    }

    ComboBox[] Combolar => new[] { _cKodu, _cTarih, _cBorc, _cAlacak, _cAciklama, _cBelge };

    public CariIslemAktarForm()
    {
        Text = "Excel'den Cari İşlem Aktarımı";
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
        // `DosyaAcAsync` catches its own exceptions, so this async handler never lets one escape.
        _gozat.Click += async (_, _) =>
        {
            using var ofd = new OpenFileDialog { Title = "Cari hareket listesi (Excel)", Filter = "Excel dosyaları|*.xlsx;*.xls|Tüm dosyalar|*.*" };
            if (ofd.ShowDialog(this) == DialogResult.OK) await DosyaAcAsync(ofd.FileName);
        };
        _baslik.Location = new Point(684, 15);
        // Toggling the header flag changes both where column names come from and whether the first
        // row is skipped, so the mapping is refilled before the preview is rebuilt.
        _baslik.CheckedChanged += (_, _) => { if (!_yukleniyor && _ham.Count > 0) { EslemeDoldur(); Onizle(); } };
        ust.Controls.Add(_dosya); ust.Controls.Add(_gozat); ust.Controls.Add(_baslik);

        var sol = new Panel { Dock = DockStyle.Left, Width = 288, BackColor = UiTema.Panel, Padding = new Padding(12), AutoScroll = true };
        int y = 12;
        // Places a label and its combo at the running `y` (30 px per row) and makes every later
        // change of that combo rebuild the preview.
        void Esle(string etiket, ComboBox c)
        {
            sol.Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(12, y + 4), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) });
            c.Location = new Point(96, y);
            sol.Controls.Add(c);
            c.SelectedIndexChanged += (_, _) => { if (!_yukleniyor && _ham.Count > 0) Onizle(); };
            y += 30;
        }
        sol.Controls.Add(new Label { Text = "KOLON EŞLEME", AutoSize = true, Location = new Point(12, y), ForeColor = UiTema.Marka, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) }); y += 26;
        Esle("Cari Kod", _cKodu); Esle("Tarih", _cTarih); Esle("Borç", _cBorc); Esle("Alacak", _cAlacak);
        Esle("Açıklama", _cAciklama); Esle("Belge No", _cBelge);
        y += 4;
        sol.Controls.Add(new Label { Text = "Karşı Hesap", AutoSize = true, Location = new Point(12, y + 6), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) });
        _karsiKutu.Location = new Point(96, y);
        UiTema.Ipucu(_karsiKutu, "Seçilmedi");
        var karsiBtn = new PosButton { Text = "Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Location = new Point(230, y - 1), Size = new Size(50, 28), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Yaricap = 6 };
        // The search dialog returns null on cancel, which leaves the current counter account
        // unchanged.
        karsiBtn.Click += (_, _) => { var h = CariIslemForm.HesapSecDialog.Sec(this); if (h != null) KarsiAta(h); };
        sol.Controls.Add(_karsiKutu); sol.Controls.Add(karsiBtn); y += 40;
        sol.Controls.Add(new Label
        {
            Text = "Cari Kod firmada kayıtlı bir hesap olmalıdır.\n\nBorç kolonundaki tutar cariyi BORÇLANDIRIR (Borç Dekontu), Alacak kolonundaki ALACAKLANDIRIR (Alacak Dekontu); tek bir tutar kolonu varsa onu Borç'a eşleyin: eksi tutar alacak yazılır.\n\nTarih boşsa ya da okunamazsa satır aktarılmaz.",
            Location = new Point(12, y), Size = new Size(258, 200), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f)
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
        CancelButton = kapat;

        _grid.Dock = DockStyle.Fill;
        UiTema.IzgaraStil(_grid);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Aktar", FillWeight = 7 });
        foreach (var (b, w) in new[] { ("Kod", 9), ("Cari", 18), ("Tarih", 9), ("Borç", 9), ("Alacak", 9), ("Açıklama", 18), ("Belge No", 9), ("Durum", 15) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Commits the checkbox edit at once so `CellValueChanged` fires on the click itself and
        // not only when the cell is left.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) =>
        {
            // Ignores header clicks, other columns and grid rows that have no matching `Satir`.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || e.RowIndex >= _satirlar.Count) return;
            _satirlar[e.RowIndex].Sec = _grid.Rows[e.RowIndex].Cells[0].Value is true;
            OzetGuncelle();
        };
        Controls.Add(_grid);
        Controls.Add(sol);
        Controls.Add(ust);
        Controls.Add(alt);
        Controls.Add(_spinner);
        // Bringing the Fill grid to the front makes it dock last, so it takes only the space left
        // by the top, left and bottom panels.
        _grid.BringToFront();

        FormClosing += (_, e) =>
        {
            // Closing is refused while the background write is running.
            if (_calisiyor) { Mesaj.Goster(this, "Aktarım sürüyor — bitmeden kapatılamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); e.Cancel = true; }
        };
        Load += (_, _) =>
        {
            // Parametreler'de bu makine için seçilen karşı hesap ("id|kod|ad").
            var p = (Ayarlar.Al("CariIslemAktarKarsiHesap") ?? "").Split('|', 3);
            // The value is split into at most three parts, so a name containing '|' stays whole;
            // an unparsable or non-positive id is ignored, and the currency is always set to TL.
            if (p.Length == 3 && int.TryParse(p[0], out int id) && id > 0) KarsiAta(new FisHesap(id, p[1], p[2], "TL"));
        };
        _ozet.Text = "Excel dosyası seçin (Cari Kod, Tarih, Borç, Alacak, Açıklama, Belge No kolonlu liste).";
    }

    /// <summary>
    /// DropDownList lets the user pick only one of the listed columns, never free text.
    /// </summary>
    static ComboBox Es() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 176, Font = new Font("Segoe UI", 9.5f) };

    /// <summary>Karşı hesabı bu aktarım oturumu için atar.</summary>
    internal void KarsiAta(FisHesap h) { _karsi = h; _karsiKutu.Text = h.Ad; }

    /// <summary>Dosyayı okur, kolonları eşler ve önizlemeyi kurar.</summary>
    internal async Task DosyaAcAsync(string yol)
    {
        try
        {
            // Browse is disabled so a second file cannot be read into `_ham` while the first read
            // is still running.
            _gozat.Enabled = false;
            _spinner.Baslat();
            // Only the read runs off the UI thread; after the await, the path box, combos and grid
            // are updated on the UI thread, and only when the read succeeded.
            await Task.Run(() => Oku(yol));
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

    /// <summary>
    /// Uses the sheet reader of `ExcelCariAktarForm`, with `_ham` as the target list and its
    /// `Hucre` cell formatter.
    /// </summary>
    void Oku(string yol) => ExcelCariAktarForm.SayfaOku(yol, _ham, ExcelCariAktarForm.Hucre);

    void EslemeDoldur()
    {
        // While the combos are refilled each selection change would otherwise trigger a preview;
        // the flag is reset in `finally` even if filling throws, and callers run `Onizle` once
        // afterwards.
        _yukleniyor = true;
        try
        {
            int kolonN = ExcelCariAktarForm.KolonlariDoldur(_ham, _baslik.Checked, Combolar);
            if (_baslik.Checked)
            {
                // The same set of used columns is passed to every call, so the order of these
                // calls can decide which combo gets a column whose header fits more than one
                // keyword list.
                var kullanilan = new HashSet<int>();
                Otomatik(_cBelge, kolonN, kullanilan, new[] { "BELGE", "EVRAK" });
                Otomatik(_cKodu, kolonN, kullanilan, new[] { "KOD" });
                Otomatik(_cTarih, kolonN, kullanilan, new[] { "TARIH" });
                // TUTAR maps to Borç, which matches the single amount column rule shown in the
                // help text.
                Otomatik(_cBorc, kolonN, kullanilan, new[] { "BORC", "TUTAR" });
                Otomatik(_cAlacak, kolonN, kullanilan, new[] { "ALACAK" });
                Otomatik(_cAciklama, kolonN, kullanilan, new[] { "ACIKLAMA" });
            }
        }
        finally { _yukleniyor = false; }
    }

    void Otomatik(ComboBox c, int kolonN, HashSet<int> kullanilan, string[] anahtarlar) => ExcelCariAktarForm.Otomatik(_ham, c, kolonN, kullanilan, anahtarlar);

    /// <summary>
    /// Item 0 gives -1 and no selection gives -2; `Al` returns an empty string for both.
    /// </summary>
    int Kolon(ComboBox c) => c.SelectedIndex - 1;

    void Onizle()
    {
        if (_ham.Count == 0) return;
        // Loads the code dictionary only once, on the first preview.
        _dbKod ??= DbKodlar();
        int iKodu = Kolon(_cKodu), iTarih = Kolon(_cTarih), iBorc = Kolon(_cBorc), iAlacak = Kolon(_cAlacak),
            iAciklama = Kolon(_cAciklama), iBelge = Kolon(_cBelge);
        // Unmapped columns and rows shorter than the mapped index both give an empty, trimmed
        // value.
        string Al(string[] d, int i) => i < 0 || i >= d.Length ? "" : d[i].Trim();
        _satirlar = new List<Satir>();
        // Skips the first raw row when it is a header.
        foreach (var d in _ham.Skip(_baslik.Checked ? 1 : 0))
        {
            var s = new Satir
            {
                Kodu = Al(d, iKodu), Tarih = Tarih(Al(d, iTarih)), Aciklama = Al(d, iAciklama), BelgeNo = Al(d, iBelge),
                Borc = Ondalik(Al(d, iBorc)) ?? 0m, Alacak = Ondalik(Al(d, iAlacak)) ?? 0m,
            };
            // Tek tutar kolonu: eksi tutar alacak yazılır.
            if (s.Borc < 0) { s.Alacak += -s.Borc; s.Borc = 0; }
            // A negative amount moves to the other side. For example, Borç -250 becomes Alacak
            // 250, and Borç 100 with Alacak -40 becomes Borç 140 with Alacak 0.
            if (s.Alacak < 0) { s.Borc += -s.Alacak; s.Alacak = 0; }
            // Rows with no code and no amount are dropped silently and are not counted in the
            // summary.
            if (s.Kodu.Length == 0 && s.Borc == 0 && s.Alacak == 0) continue;
            // The dictionary ignores case, so a code typed in different letter case still finds
            // its account.
            if (_dbKod.TryGetValue(s.Kodu, out var h)) { s.HesapId = h.Id; s.HesapAdi = h.Ad; }
            // The first failing check sets the status. A row with both Borç 100 and Alacak 50 gets
            // "Borç ve alacak birlikte", because each row becomes a single one-sided voucher.
            s.Durum = iKodu < 0 ? "Cari kod kolonu eşlenmedi"
                    : s.Kodu.Length == 0 ? "Cari kod boş"
                    : s.HesapId == 0 ? "Cari bulunamadı"
                    : s.Tarih == null ? "Tarih okunamadı"
                    : s.Borc == 0 && s.Alacak == 0 ? "Tutar yok"
                    : s.Borc != 0 && s.Alacak != 0 ? "Borç ve alacak birlikte" : "";
            // Only rows without problems start ticked.
            s.Sec = s.Durum == "";
            _satirlar.Add(s);
        }
        GridDoldur();
    }

    /// <summary>
    /// Non-deleted accounts of the logged-in user's firm, named by ACIKLAMA, else UNVANI, else
    /// empty. Ordering by HESAPID together with `TryAdd` means that on a duplicate code (ignoring
    /// case) the lowest id wins, and empty codes are skipped.
    /// </summary>
    static Dictionary<string, (int, string)> DbKodlar()
    {
        var k = Oturum.Kullanici!;
        var sozluk = new Dictionary<string, (int, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in SpHelper.SorguTablo(
                     "SELECT HESAPID, KODU, ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) AS ADI FROM MUH_HESAP WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY HESAPID",
                     ("@F", k.FirmaId)).Rows)
        {
            string kod = (r["KODU"]?.ToString() ?? "").Trim();
            if (kod.Length > 0) sozluk.TryAdd(kod, (Convert.ToInt32(r["HESAPID"]), (r["ADI"]?.ToString() ?? "").Trim()));
        }
        return sozluk;
    }

    static DateTime? Tarih(string s)
    {
        if (s.Length == 0) return null;
        // Excel tarih hücresi sayı (OLE tarihi) olarak da gelebilir.
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ole) && ole > 20000 && ole < 80000)
            return DateTime.FromOADate(ole).Date;
        // Both branches drop the time part; text that cannot be parsed gives null.
        return DateTime.TryParse(s, Tr, System.Globalization.DateTimeStyles.None, out var t) ? t.Date : null;
    }

    /// <summary>
    /// Uses the shared amount parser; callers treat null as 0.
    /// </summary>
    static decimal? Ondalik(string s) => ExcelCariAktarForm.Ondalik(s);

    void GridDoldur()
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var s in _satirlar)
        {
            // Values follow the column order defined in the constructor; zero amounts show blank,
            // and an empty status shows as "Aktarılacak".
            int r = _grid.Rows.Add(s.Sec, s.Kodu, s.HesapAdi, s.Tarih?.ToString("dd.MM.yyyy") ?? "",
                s.Borc == 0 ? "" : s.Borc.ToString("N2", Tr), s.Alacak == 0 ? "" : s.Alacak.ToString("N2", Tr),
                s.Aciklama, s.BelgeNo, s.Durum.Length == 0 ? "Aktarılacak" : s.Durum);
            // Any row with a status, including rows already written (✓) or failed (HATA), cannot
            // be ticked, so they cannot be sent again in this session.
            _grid.Rows[r].Cells[0].ReadOnly = s.Durum.Length > 0;
            // Pending and ✓ rows are shown in the success colour, HATA rows in the danger colour,
            // and any other status in the warning colour.
            _grid.Rows[r].Cells[8].Style.ForeColor = s.Durum.Length == 0 || s.Durum.StartsWith('✓') ? UiTema.Basari
                : s.Durum.StartsWith("HATA") ? UiTema.Tehlike : UiTema.Uyari;
        }
        _grid.ResumeLayout();
        OzetGuncelle();
    }

    void OzetGuncelle()
    {
        // Counts and totals include only ticked rows with an empty status; the error count leaves
        // out rows marked ✓.
        var secili = _satirlar.Where(s => s.Sec && s.Durum.Length == 0).ToList();
        _ozet.Text = $"{_satirlar.Count} satır · {secili.Count} aktarılacak · borç {secili.Sum(s => s.Borc).ToString("N2", Tr)} · alacak {secili.Sum(s => s.Alacak).ToString("N2", Tr)} · {_satirlar.Count(s => s.Durum.Length > 0 && !s.Durum.StartsWith('✓'))} hatalı/eksik";
        _aktar.Text = secili.Count > 0 ? $"AKTAR ({secili.Count} işlem)" : "AKTAR";
        // AKTAR stays disabled while a write is running, even when rows are ticked.
        _aktar.Enabled = secili.Count > 0 && !_calisiyor;
    }

    void Aktar()
    {
        // The list is taken on the UI thread; the worker then changes `Durum` and `Sec` on these
        // same objects, and the grid is redrawn only afterwards.
        var yazilacak = _satirlar.Where(s => s.Sec && s.Durum.Length == 0).ToList();
        if (yazilacak.Count == 0) return;
        // The worker captures this local copy, so choosing another counter account during a run
        // does not affect it.
        var karsi = _karsi;
        if (karsi == null)
        {
            Mesaj.Goster(this, "Önce “Karşı Hesap” seçin (genel işlem / devir hesabı).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The customer and counter account of a voucher must differ.
        if (yazilacak.Any(s => s.HesapId == karsi.HesapId))
        {
            Mesaj.Goster(this, "Karşı hesap, aktarılacak carilerden biri olamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"{yazilacak.Count} cari işlem, karşı hesap “{karsi.Ad}” ile Borç/Alacak Dekontu olarak yazılacak.\n\nDevam edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The flag is set before the task starts, so `FormClosing` and `OzetGuncelle` see it at
        // once.
        _calisiyor = true; _aktar.Enabled = _gozat.Enabled = false; _spinner.Baslat("Aktarılıyor…");
        // The task is not awaited; each row catches its own exception, so one failed row does not
        // stop the rest.
        Task.Run(() =>
        {
            int ok = 0, hata = 0;
            foreach (var s in yazilacak)
            {
                try
                {
                    // After `Onizle`, exactly one side of a writable row is positive. For example,
                    // Alacak 250 gives type 6 with an amount of 250.
                    bool borc = s.Borc > 0;
                    decimal tutar = borc ? s.Borc : s.Alacak;
                    // The row's date has a value here, because rows without one carry a status and
                    // are not in the list; currency is TL at rate 1, so the TL and currency
                    // amounts are equal.
                    var (fisId, fisNo) = FisServis.FisEkle(s.HesapId, karsi.HesapId, borc ? 5 : 6, borc ? "Borç Dekontu" : "Alacak Dekontu",
                        s.Tarih!.Value, s.BelgeNo, s.Aciklama.Length > 0 ? s.Aciklama : "Cari İşlem (Excel Aktarım)", "TL", 1m, tutar, tutar);
                    // A non-positive id is turned into an exception, so the row is marked HATA
                    // like any other failure.
                    if (fisId <= 0) throw new InvalidOperationException("Fiş yazılamadı.");
                    s.Durum = "✓ Aktarıldı (Fiş " + fisNo + ")"; ok++;
                }
                catch (Exception ex) { s.Durum = "HATA: " + ex.Message; hata++; }
                // Every attempted row is unticked, whether it succeeded or not.
                s.Sec = false;
            }
            // Grid and message work must run on the UI thread, so the results are sent back with
            // `BeginInvoke`.
            BeginInvoke(new Action(() =>
            {
                // `_calisiyor` is cleared before `GridDoldur` so that `OzetGuncelle` can enable
                // AKTAR again when unwritten ticked rows remain.
                _spinner.Bitir(); _calisiyor = false; _gozat.Enabled = true;
                GridDoldur();
                Mesaj.Goster(this, $"{ok} cari işlem aktarıldı." + (hata > 0 ? $"\n\n{hata} satırda hata oluştu — listede HATA olarak işaretlendi." : ""),
                    "CyvoDor", MessageBoxButtons.OK, hata > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }));
        });
    }
}
