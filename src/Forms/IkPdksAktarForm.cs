/*
 * Imports PDKS attendance movements from a device's Excel export. DosyaSec reads the first
 * worksheet into _ham and calls KolonlariDoldur, which fills the column pickers and guesses the
 * mapping from the first row's headers. Every change to a picker, the key type or the header
 * checkbox reruns Onizle. Onizle matches each row to a personnel id, parses the date, time and
 * direction, shows the status in the grid and rebuilds _gecerli. Aktar sends only the current
 * _gecerli list to IkPuantajServis.TopluEkle, tagged with _dosyaAdi, so nothing can be imported
 * until a file has been read and previewed.
 */
using ElmeMex.Masaustu.IK;
using Syncfusion.XlsIO;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// PDKS cihazının Excel çıktısından toplu hareket aktarımı. Akış:
///
///   1. Dosya seç → Excel'in ilk sayfası okunur, ham satırlar saklanır.
///   2. Kolonlar eşleştirilir: Personel (anahtarıyla birlikte) + Tarih + (opsiyonel Saat) + (opsiyonel Yön).
///      Başlıklar tanınınca seçimler kendiliğinden dolar.
///   3. Önizlemede her satırın durumu gösterilir; "Aktar"a basılınca yalnız geçerli satırlar aktarılır,
///      geri kalanı atlanır.
/// </summary>
public sealed class IkPdksAktarForm : Form
{
    /// <summary>
    /// Non-empty rows of the sheet in sheet order, including any header row, all the same width.
    /// Each cell is a DateTime, a double or a trimmed string.
    /// </summary>
    private readonly List<object[]> _ham = [];
    private readonly TextBox _dosya;
    private readonly ComboBox _perKol, _anahtar, _tarihKol, _saatKol, _yonKol;
    private readonly CheckBox _baslik;
    private readonly DataGridView _grid;
    private readonly Label _ozet;

    /// <summary>
    /// Rebuilt from scratch by every Onizle. Aktar sends exactly this list, so what is imported
    /// always matches the latest preview and its summary count.
    /// </summary>
    private List<(int PersonelId, DateTime Zaman, int Islem, string Ad)> _gecerli = [];
    /// <summary>
    /// File name without its folder, passed to TopluEkle with the movements.
    /// </summary>
    private string _dosyaAdi = "";

    public IkPdksAktarForm()
    {
        Text = "PDKS — Excel'den Aktar";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(960, 560);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10);
        KeyPreview = true;

        _dosya = new TextBox { ReadOnly = true, Width = 460, Font = new Font("Segoe UI", 10) };
        _perKol = IkUi.Combo(150); _anahtar = IkUi.Combo(150);
        _tarihKol = IkUi.Combo(150); _saatKol = IkUi.Combo(150); _yonKol = IkUi.Combo(150);
        _baslik = new CheckBox { Text = "İlk satır başlık", Checked = true, AutoSize = true, ForeColor = UiTema.Metin, Margin = new Padding(10, 8, 0, 0) };

        _grid = IkUi.Izgara();
        IkUi.Kolon(_grid, "satir", "Satır", 6, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_grid, "anahtar", "Personel Anahtarı", 14, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_grid, "ad", "Eşleşen Personel", 22, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_grid, "zaman", "Tarih / Saat", 14, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_grid, "yon", "Yön", 7, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_grid, "durum", "Durum", 20, DataGridViewContentAlignment.MiddleLeft);

        var ust = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 92,
            Padding = new Padding(12, 8, 12, 0),
            BackColor = UiTema.Panel,
        };
        ust.Controls.Add(new PosButton
        {
            Text = "Dosya Seç…",
            Renk = UiTema.Vurgu,
            RenkAlt = UiTema.VurguKoyu,
            Size = new Size(130, 32),
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
        });
        // Controls[^1] is the "Dosya Seç…" button added just above, wired here without a variable
        // of its own.
        ust.Controls[^1].Click += (_, _) => DosyaSec();
        ust.Controls.Add(_dosya);
        ust.Controls.Add(_baslik);
        // The flow break pushes the column pickers onto a second line below the file row.
        ust.SetFlowBreak(_baslik, true);
        ust.Controls.Add(SpaUi.BarEtiket("Personel:"));
        ust.Controls.Add(_perKol); ust.Controls.Add(_anahtar);
        ust.Controls.Add(SpaUi.BarEtiket("Tarih:")); ust.Controls.Add(_tarihKol);
        ust.Controls.Add(SpaUi.BarEtiket("Saat:")); ust.Controls.Add(_saatKol);
        ust.Controls.Add(SpaUi.BarEtiket("Yön:")); ust.Controls.Add(_yonKol);

        _perKol.SelectedIndexChanged += (_, _) => Onizle();
        _tarihKol.SelectedIndexChanged += (_, _) => Onizle();
        _saatKol.SelectedIndexChanged += (_, _) => Onizle();
        _yonKol.SelectedIndexChanged += (_, _) => Onizle();
        _anahtar.SelectedIndexChanged += (_, _) => Onizle();
        _baslik.CheckedChanged += (_, _) => Onizle();
        // The item order is the contract: indexes 0–3 are mapped to key modes by the switch in
        // Onizle and chosen by the header guess in KolonlariDoldur.
        _anahtar.Items.AddRange(["Sicil No", "TC Kimlik No", "PDKS Kart No", "PDKS ID"]);
        // This already fires Onizle, but _ham is still empty, so it returns at its guard before
        // touching _ozet, which is only created further down.
        _anahtar.SelectedIndex = 0;

        var alt = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 8),
            BackColor = UiTema.Panel,
        };
        var aktar = new PosButton
        {
            Text = "Aktar",
            Renk = UiTema.Basari,
            RenkAlt = UiTema.BasariKoyu,
            Size = new Size(150, 36),
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        };
        aktar.Click += (_, _) => Aktar();
        var iptal = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Size = new Size(110, 36), Margin = new Padding(0, 0, 8, 0) };
        iptal.Click += (_, _) => Close();
        alt.Controls.Add(aktar);
        alt.Controls.Add(iptal);
        _ozet = new Label { AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Margin = new Padding(0, 8, 20, 0) };
        alt.Controls.Add(_ozet);

        // The Fill grid is added first and the docked bars after it, so the grid takes only the
        // space they leave. The title bar, added last, sits outermost above the top panel.
        Controls.Add(_grid);
        Controls.Add(ust);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "PDKS — Excel'den Aktar"));
    }

    private void DosyaSec()
    {
        using var sec = new OpenFileDialog
        {
            Title = "PDKS hareketleri (Excel)",
            Filter = "Excel dosyaları|*.xlsx;*.xls|Tüm dosyalar|*.*",
        };
        // Cancelling keeps the previously loaded rows and preview as they were.
        if (sec.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            UseWaitCursor = true;
            _ham.Clear();
            using var engine = new ExcelEngine();
            var workbook = engine.Excel.Workbooks.Open(sec.FileName);
            try
            {
                IWorksheet sheet = workbook.Worksheets[0];
                // XlsIO rows and columns are 1-based, so the loops run from 1 to LastRow and
                // LastColumn inclusive.
                int satirSayisi = sheet.UsedRange.LastRow;
                // Gerçek kolon sayısını bil; boş kolon yığması önizlemeyi anlamsız yapar.
                int kolonSayisi = Math.Min(sheet.UsedRange.LastColumn, 20);
                for (int r = 1; r <= satirSayisi; r++)
                {
                    var satir = new object[kolonSayisi];
                    bool dolu = false;
                    for (int c = 1; c <= kolonSayisi; c++)
                    {
                        IRange hucre = sheet.Range[r, c];
                        // Tarih/sayı kolonu GÖRÜNÜM metni değil kendi değeriyle gelsin: aksi hâlde yerel
                        // ayara göre "15.05.2026" ya da "09:31:12" metinleri sapıtır.
                        satir[c - 1] = hucre.HasDateTime ? (object)hucre.DateTime
                            : hucre.HasNumber ? hucre.Number
                            : (hucre.DisplayText ?? "").Trim();
                        // Only null and empty strings count as blank; a numeric 0 makes the row
                        // count as filled.
                        if (satir[c - 1] is not (null or "")) dolu = true;
                    }
                    // Blank rows are dropped, so a row's position in _ham, and the "Satır" number
                    // shown in the preview, can differ from its sheet row.
                    if (dolu) _ham.Add(satir);
                }
            }
            finally
            {
                // The workbook is closed even if reading fails partway; the engine is then
                // disposed by its using.
                workbook.Close();
            }
            _dosya.Text = sec.FileName;
            _dosyaAdi = Path.GetFileName(sec.FileName);
            // The pickers must be refilled before previewing, because Onizle reads their indexes
            // as column positions.
            KolonlariDoldur();
            Onizle();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Dosya okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>Kolon listelerini doldurup tanınan başlıklara göre önerilen seçimi otomatikleştirir.</summary>
    private void KolonlariDoldur()
    {
        // Every row has the same length, so n is the capped column count, or 0 when no rows were
        // kept.
        int n = _ham.Count == 0 ? 0 : _ham.Max(r => r.Length);
        var harfler = Enumerable.Range(0, n).Select(c =>
        {
            // Labels columns by letter, with the first row's text appended. For example, index 2
            // with header "Tarih" becomes "C - Tarih". The 20-column cap keeps the letters within
            // A–T.
            var ad = $"{(char)('A' + c)}";
            if (_ham.Count > 0 && c < _ham[0].Length && _ham[0][c] is string baslik && baslik.Length > 0)
                ad += " - " + baslik;
            return ad;
        }).ToList();
        foreach (var cmb in new[] { _perKol, _tarihKol, _saatKol, _yonKol })
        {
            cmb.Items.Clear();
            // Only Saat and Yön get a leading "— yok —" item. For these two the item index is the
            // column index plus 1, while Personel and Tarih indexes equal the column index.
            if (cmb != _perKol && cmb != _tarihKol) cmb.Items.Add("— yok —");
            foreach (var h in harfler) cmb.Items.Add(h);
        }

        // Returns the first column, left to right, whose first-row text contains any candidate
        // ignoring case, or -1. With n = 0 the range is empty, so _ham[0] is never read.
        int BulAda(params string[] adaylar) => Enumerable.Range(0, n)
            .FirstOrDefault(c => _ham[0][c] is string s && adaylar.Any(a => s.Contains(a, StringComparison.CurrentCultureIgnoreCase)), -1);
        // Example: headers "Sicil No", "Tarih", "Saat", "Yön" give per=0, tar=1, sat=2, yon=3. The
        // pickers then select indexes 0, 1, 3 and 4.
        int per = BulAda("sicil", "tc", "kimlik", "kart", "personel", "id");
        int tar = BulAda("tarih", "zaman", "date");
        int sat = BulAda("saat", "time");
        int yon = BulAda("yön", "yon", "giriş", "durum", "direction");

        _perKol.SelectedIndex = Math.Max(0, per);
        // With no date header this falls back to column B, or A if there is only one column. When
        // n is 0 the index becomes -1, which clears the selection.
        _tarihKol.SelectedIndex = tar >= 0 ? tar : Math.Min(1, n - 1);
        // A single "Tarih Saat" header matches both searches; tar equals sat, so the time is left
        // at none and is taken from the date cell itself.
        _saatKol.SelectedIndex = sat >= 0 && sat != tar ? sat + 1 : 0;   // 0: yok
        _yonKol.SelectedIndex = yon >= 0 ? yon + 1 : 0;                  // 0: yok

        // Guesses the key type from the personnel header. TC/kimlik is tested first, then kart,
        // then id without sicil, and anything else means Sicil. So "Kart ID" gives 2, and "PDKS
        // ID" gives 3.
        if (per >= 0 && _ham[0][per] is string ps)
            _anahtar.SelectedIndex = ps.Contains("tc", StringComparison.CurrentCultureIgnoreCase)
                || ps.Contains("kimlik", StringComparison.CurrentCultureIgnoreCase) ? 1
                : ps.Contains("kart", StringComparison.CurrentCultureIgnoreCase) ? 2
                : ps.Contains("id", StringComparison.CurrentCultureIgnoreCase) && !ps.Contains("sicil", StringComparison.CurrentCultureIgnoreCase) ? 3
                : 0;
    }

    /// <summary>
    /// Numbers at or below 20000 give null instead of an OLE Automation date, so a small numeric
    /// cell is not taken as a date. Strings are parsed with the IkUi.Tr culture.
    /// </summary>
    private static DateTime? TarihOku(object? o) => o switch
    {
        DateTime dt => dt,
        double d when d > 20000 => DateTime.FromOADate(d),
        string s when DateTime.TryParse(s, IkUi.Tr, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var dt) => dt,
        _ => null,
    };

    /// <summary>
    /// A number below 1 is read as a fraction of a day, so 0.5 gives 12:00. Dots in text become
    /// colons, so "09.31" parses as 09:31.
    /// </summary>
    private static TimeSpan? SaatOku(object? o) => o switch
    {
        DateTime dt => dt.TimeOfDay,
        double d when d < 1 => TimeSpan.FromDays(d),
        string s when TimeSpan.TryParse(s.Replace('.', ':'), out var ts) => ts,
        _ => null,
    };

    /// <summary>
    /// Tests run in order with the entry test first, so text matching both entry and exit counts as
    /// Giris. For example, "1" or "giriş" gives Giris, and "2" or "çıkış" gives Cikis.
    /// </summary>
    private static int YonOku(object? o)
    {
        var s = (Convert.ToString(o, IkUi.Tr) ?? "").Trim().ToLower(IkUi.Tr);
        if (s.Length == 0) return (int)ElmeMex.Masaustu.IK.IkIslemTuru.Belirsiz;
        // "Giriş", "Çıkış", "IN", "OUT", "1", "2", "Çıktı"… Bulunamayan her şey Belirsiz — uydurmuyoruz.
        if (s.StartsWith("g") || s.StartsWith("i") || s == "1" || s.Contains("in")) return (int)ElmeMex.Masaustu.IK.IkIslemTuru.Giris;
        if (s.StartsWith("ç") || s.StartsWith("c") || s.StartsWith("o") || s == "2" || s.Contains("out")) return (int)ElmeMex.Masaustu.IK.IkIslemTuru.Cikis;
        return (int)ElmeMex.Masaustu.IK.IkIslemTuru.Belirsiz;
    }

    /// <summary>
    /// Both an out-of-range index and the -1 "none" column yield null, so a missing cell behaves
    /// like an empty one.
    /// </summary>
    private static object? Hucre(object[] satir, int k) => k < 0 || k >= satir.Length ? null : satir[k];

    /// <summary>Seçilen eşlemeyle önizlemeyi yeniler; geçerli olanları toplar.</summary>
    private void Onizle()
    {
        _grid.Rows.Clear();
        _gecerli = [];
        // The grid and _gecerli are already cleared here, so an incomplete mapping leaves nothing
        // that Aktar could import.
        if (_ham.Count == 0 || _perKol.SelectedIndex < 0 || _tarihKol.SelectedIndex < 0) return;
        var anahtarKipi = _anahtar.SelectedIndex switch
        {
            1 => "TC",
            2 => "PDKSKART",
            3 => "PDKSID",
            _ => "SICIL",
        };
        Dictionary<string, int> anahtarlar;
        try
        {
            // Fetched on every preview. If it fails, the preview stays empty and Aktar refuses to
            // run.
            anahtarlar = IkPuantajServis.PersonelAnahtarlari(anahtarKipi);
        }
        catch (Exception ex)
        {
            _ozet.Text = "Personel okunamadı: " + ex.Message;
            return;
        }
        var ad = IkServis.TumPersonel().ToDictionary(p => p.Id, p => p.AdSoyad);
        int perKol = _perKol.SelectedIndex;
        int tarKol = _tarihKol.SelectedIndex;
        // Subtracting 1 undoes the "— yok —" entry, so "none" becomes -1 and the later >= 0 checks
        // skip that column.
        int satKol = _saatKol.SelectedIndex - 1;
        int yonKol = _yonKol.SelectedIndex - 1;
        int atlanan = 0;
        for (int i = 0; i < _ham.Count; i++)
        {
            object[] r = _ham[i];
            int altiKarli = i + 1;
            // Only the first kept row (_ham[0]) is treated as the header; no other row is skipped.
            if (altiKarli == 1 && _baslik.Checked) continue;
            // Anahtarı her zaman metin olarak oku: sayı hücresi ondalıksız metne çevrilir ki
            // personel anahtarlarıyla karşılaştırılabilsin.
            string anahtar = Hucre(r, perKol) is double d ? d.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                : Convert.ToString(Hucre(r, perKol), IkUi.Tr)?.Trim() ?? "";
            // Tarih + saat kolonları ayrı verilmişse birleştir (bazı cihazlar böyle dışa aktarır).
            DateTime? zaman = TarihOku(Hucre(r, tarKol));
            // Keeps the date part and replaces the time. For example, a 15.05 date plus 09:31:12
            // gives that day at 09:31:12. If the time cell is unreadable, the date cell's own time
            // is kept.
            if (zaman is { } z && satKol >= 0 && SaatOku(Hucre(r, satKol)) is { } ss) zaman = z.Date + ss;
            int islem = yonKol >= 0 ? YonOku(Hucre(r, yonKol)) : (int)ElmeMex.Masaustu.IK.IkIslemTuru.Belirsiz;

            // Aktarılmayan satırlar da önizlemede durumuyla görünür; bir hareket düşüyorsa kişinin bunu bilmesi gerekir.
            string durum;
            // Personnel is checked before the date, so a row failing both shows "Personel
            // bulunamadı". A failed lookup leaves perId at 0.
            if (!anahtarlar.TryGetValue(anahtar, out int perId)) durum = "Personel bulunamadı";
            else if (zaman is null) durum = "Tarih okunamadı";
            else
            {
                durum = "Aktarılacak";
                _gecerli.Add((perId, zaman.Value, islem,
                    ad.TryGetValue(perId, out string? adSoyad) ? adSoyad : ""));
            }
            if (durum != "Aktarılacak")
                atlanan++;
            // The cap limits only the grid. _gecerli and atlanan are updated for every row before
            // this check, so the summary and the import cover the whole file.
            if (_grid.Rows.Count < 1000)    // önizleme sınırı — büyük dosyada akıcı kalsın, geri kalanı yine de aktarılıyor
            {
                int s = _grid.Rows.Add(
                    i + 1,
                    anahtar,
                    perId > 0 && ad.TryGetValue(perId, out string? ad2) ? ad2 : "",
                    zaman?.ToString("dd.MM.yyyy HH:mm") ?? "",
                    islem == (int)ElmeMex.Masaustu.IK.IkIslemTuru.Giris ? "Giriş" : islem == (int)ElmeMex.Masaustu.IK.IkIslemTuru.Cikis ? "Çıkış" : "",
                    durum);
                _grid.Rows[s].Cells["durum"].Style.ForeColor = durum == "Aktarılacak" ? Color.FromArgb(22, 163, 74) : UiTema.Tehlike;
            }
        }
        // atlanan counts only rows rejected for personnel or date; duplicates are reported later
        // by Aktar.
        _ozet.Text = $"{_gecerli.Count} hareket aktarılacak" + (atlanan > 0 ? $"  ·  {atlanan} satır atlanacak (personel / tarih)" : "");
    }

    private void Aktar()
    {
        if (_gecerli.Count == 0)
        {
            Mesaj.Goster(this, "Aktarılacak geçerli hareket yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!Mesaj.Onay(this, $"{_gecerli.Count} PDKS hareketi aktarılsın mı? (Aynı personel + aynı dakika tekrarları atlanır.)",
                "CyvoDor"))
            return;
        try
        {
            UseWaitCursor = true;
            (int eklenen, int atlanan) = IkPuantajServis.TopluEkle(
                _gecerli.Select(x => (x.PersonelId, x.Zaman, x.Islem)).ToList(), _dosyaAdi);
            Mesaj.Goster(this, $"{eklenen} hareket aktarıldı" + (atlanan > 0 ? $", {atlanan} tekrar atlandı." : "."),
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // DialogResult OK tells the caller an import happened. On an error the form stays open
            // with its preview, so the import can be retried.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Aktarılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true marks Escape as handled, so it just closes the form without any further
        // processing.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
