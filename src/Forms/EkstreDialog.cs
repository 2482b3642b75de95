/*
 * Shows a maximized modal statement window in which the user picks a date range, and the rows for
 * that range are listed in a grid with a summary line of totals and balance. The static Goster
 * overloads pass optional hooks for row detail, bulk action, delete, new entry, a filter list,
 * carry-over and group toggles to one private constructor that builds the whole layout. Yenile
 * sits at the centre: it calls the supplied query with the two dates, rebinds the grid, reapplies
 * the text search, restores the cursor position and refreshes the summary. Print, PDF and Excel
 * all work on the search-filtered rows, and PDF and Excel use only the visible columns in their
 * on-screen order. Hidden columns and column fill weights are stored through Ayarlar under keys
 * built from the data source's Anahtar.
 */
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;
using Syncfusion.XlsIO;
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Cari / Stok ekstresi: tarih aralığı seçilip o aralığın hareketleri listelenir; liste
/// grid üzerinde gösterilir, isteğe göre yazdırılır, PDF'e basılır veya
/// Excel'e aktarılır.
/// </summary>
public sealed class EkstreDialog : Form
{
    /// <summary>
    /// Turkish culture, used both for upper-casing the title (so 'i' becomes 'İ') and for N2
    /// amounts with Turkish separators, e.g. 1500 → "1.500,00".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Describes the grid columns (name, header, weight, numeric flag, format); it is also reused
    /// as the print data source, with its Tablo replaced before each print.
    /// </summary>
    private readonly RaporVeriKaynak _kaynak;
    /// <summary>
    /// Query that returns the rows for a start and end date; it receives only the date parts of the
    /// two pickers.
    /// </summary>
    private readonly Func<DateTime, DateTime, DataTable> _getir;
    /// <summary>
    /// Column names whose values are summed into the summary line and passed to the PDF report.
    /// </summary>
    private readonly string[] _toplaAlanlari;
    private readonly string _baslik, _altBaslik;
    private readonly Action<Form, DataRow>? _satirDetay;
    private readonly Action<Form, DateTime, DateTime>? _topluDetay;
    private readonly Action<Form, DataRow>? _satirSil;
    private readonly Action<Form>? _islemGiris;
    private readonly string? _filtreEtiket;
    private readonly IReadOnlyList<(int Id, string Ad)>? _filtreSecenekleri;
    private readonly int _filtreBaslangic;
    private readonly Action<int>? _filtreDegisti;
    private readonly Action<bool>? _devirDegisti;
    private readonly bool _devirBaslangic;
    private readonly Action<bool>? _grupDegisti;
    private readonly string? _grupEtiket;
    /// <summary>
    /// True while the group checkbox is ticked; HesapKolonuGuncelle reads it to show or hide
    /// GRP_HESAPADI.
    /// </summary>
    private bool _grupAcik;

    private readonly DateTimePicker _t1, _t2;
    private readonly DataGridView _grid;
    private readonly Label _ozet;
    private readonly TextBox _ara;
    /// <summary>
    /// Replaced on every reload; it starts as an empty table so that search and summary code can
    /// run before the first load.
    /// </summary>
    private DataTable _tablo = new();

    /// <summary>
    /// Ekstre ekranını gösterir. <paramref name="getir"/> aralığa ait hareketleri döndürür
    /// (alanlar <paramref name="kaynak"/> ile uyumlu olmalı).
    /// </summary>
    public static void Goster(IWin32Window? sahip, string baslik, string altBaslik,
        RaporVeriKaynak kaynak, Func<DateTime, DateTime, DataTable> getir,
        params string[] toplaAlanlari)
        => Goster(sahip, baslik, altBaslik, kaynak, getir, null, "", null, "", null, null, toplaAlanlari);

    /// <summary>
    /// Ek olarak seçili satır için bir detay/işlem ekranı açan kancadan geçirilebilir.
    /// </summary>
    public static void Goster(IWin32Window? sahip, string baslik, string altBaslik,
        RaporVeriKaynak kaynak, Func<DateTime, DateTime, DataTable> getir,
        Action<Form, DataRow>? satirDetay, string detayButonAd,
        Action<Form, DateTime, DateTime>? topluDetay, string topluButonAd,
        Action<Form, DataRow>? satirSil,
        Action<Form>? islemGiris,
        params string[] toplaAlanlari)
    {
        // The dialog is disposed as soon as ShowDialog returns; the caller gets no result back,
        // and every effect goes through the hooks.
        using var f = new EkstreDialog(baslik, altBaslik, kaynak, getir, satirDetay, detayButonAd, topluDetay, topluButonAd, satirSil, islemGiris, toplaAlanlari);
        f.ShowDialog(sahip);
    }

    /// <summary>
    /// Depot variant: the filter list is labelled "Depo:" and no row hooks are offered.
    /// </summary>
    public static void Goster(IWin32Window? sahip, string baslik, string altBaslik,
        RaporVeriKaynak kaynak, Func<DateTime, DateTime, DataTable> getir,
        IReadOnlyList<(int Id, string Ad)> depoSecenekleri, int depoBaslangic, Action<int> depoDegisti,
        params string[] toplaAlanlari)
    {
        // Passes empty button names and null hooks, so only the fixed buttons and the depot combo
        // appear.
        using var f = new EkstreDialog(baslik, altBaslik, kaynak, getir, null, "", null, "", null, null,
            toplaAlanlari, "Depo:", depoSecenekleri, depoBaslangic, depoDegisti);
        f.ShowDialog(sahip);
    }

    /// <summary>
    /// Detay/toplu/sil/yeni-işlem ekstresi; sipariş/teklif gibi depo dışı filtre verilebilir.
    /// </summary>
    public static void Goster(IWin32Window? sahip, string baslik, string altBaslik,
        RaporVeriKaynak kaynak, Func<DateTime, DateTime, DataTable> getir,
        Action<Form, DataRow>? satirDetay, string detayButonAd,
        Action<Form, DateTime, DateTime>? topluDetay, string topluButonAd,
        Action<Form, DataRow>? satirSil,
        Action<Form>? islemGiris,
        string? filtreEtiket, IReadOnlyList<(int Id, string Ad)>? filtreSecenekleri,
        int filtreBaslangic, Action<int>? filtreDegisti,
        params string[] toplaAlanlari)
    {
        using var f = new EkstreDialog(baslik, altBaslik, kaynak, getir, satirDetay, detayButonAd, topluDetay, topluButonAd, satirSil, islemGiris,
            toplaAlanlari, filtreEtiket, filtreSecenekleri, filtreBaslangic, filtreDegisti);
        f.ShowDialog(sahip);
    }

    /// <summary>
    /// Devir satırı gösterilip gösterilmeyeceği kontrol edilebilen sürüm.
    /// </summary>
    public static void GosterDevirli(IWin32Window? sahip, string baslik, string altBaslik,
        RaporVeriKaynak kaynak, Func<DateTime, DateTime, DataTable> getir,
        Action<Form, DataRow>? satirDetay, string detayButonAd,
        Action<Form, DateTime, DateTime>? topluDetay, string topluButonAd,
        Action<Form, DataRow>? satirSil,
        Action<Form>? islemGiris,
        string? filtreEtiket, IReadOnlyList<(int Id, string Ad)>? filtreSecenekleri,
        int filtreBaslangic, Action<int>? filtreDegisti,
        bool devirBaslangic, Action<bool>? devirDegisti,
        params string[] toplaAlanlari)
    {
        using var f = new EkstreDialog(baslik, altBaslik, kaynak, getir, satirDetay, detayButonAd, topluDetay, topluButonAd, satirSil, islemGiris,
            toplaAlanlari, filtreEtiket, filtreSecenekleri, filtreBaslangic, filtreDegisti,
            devirBaslangic, devirDegisti);
        f.ShowDialog(sahip);
    }

    /// <summary>
    /// Grup ekstresi: GRP_HESAPADI kolonu gizlenip check edilince gösterilir.
    /// </summary>
    public static void GosterGrupDevirli(IWin32Window? sahip, string baslik, string altBaslik,
        RaporVeriKaynak kaynak, Func<DateTime, DateTime, DataTable> getir,
        Action<Form, DataRow>? satirDetay, string detayButonAd,
        Action<Form, DateTime, DateTime>? topluDetay, string topluButonAd,
        Action<Form, DataRow>? satirSil,
        Action<Form>? islemGiris,
        string? filtreEtiket, IReadOnlyList<(int Id, string Ad)>? filtreSecenekleri,
        int filtreBaslangic, Action<int>? filtreDegisti,
        bool devirBaslangic, Action<bool>? devirDegisti,
        string grupEtiket, Action<bool>? grupDegisti,
        params string[] toplaAlanlari)
    {
        using var f = new EkstreDialog(baslik, altBaslik, kaynak, getir, satirDetay, detayButonAd, topluDetay, topluButonAd, satirSil, islemGiris,
            toplaAlanlari, filtreEtiket, filtreSecenekleri, filtreBaslangic, filtreDegisti,
            devirBaslangic, devirDegisti, grupEtiket, grupDegisti);
        f.ShowDialog(sahip);
    }

    /// <summary>
    /// Every Goster variant ends here; optional parameters left out by a caller take the defaults
    /// shown, e.g. no filter options means no combo and a null devirDegisti means no carry-over
    /// checkbox.
    /// </summary>
    private EkstreDialog(string baslik, string altBaslik, RaporVeriKaynak kaynak,
        Func<DateTime, DateTime, DataTable> getir, Action<Form, DataRow>? satirDetay,
        string detayButonAd, Action<Form, DateTime, DateTime>? topluDetay, string topluButonAd,
        Action<Form, DataRow>? satirSil,
        Action<Form>? islemGiris,
        string[] toplaAlanlari,
        string? filtreEtiket = "Depo:",
        IReadOnlyList<(int Id, string Ad)>? filtreSecenekleri = null,
        int filtreBaslangic = 0, Action<int>? filtreDegisti = null,
        bool devirBaslangic = true, Action<bool>? devirDegisti = null,
        string? grupEtiket = "Grup Ekstresi", Action<bool>? grupDegisti = null)
    {
        _filtreEtiket = "Depo:";
        _devirBaslangic = true;
        _grupEtiket = "Grup Ekstresi";
        _t1 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110 };
        _t2 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110 };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        _ozet = new Label { AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _ara = new TextBox { Width = 190, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
        UiTema.Ipucu(_ara, "Açıklama / belge ara…");
        _devirBaslangic = devirBaslangic;
        _devirDegisti = devirDegisti;
        _grupEtiket = grupEtiket;
        _grupDegisti = grupDegisti;
        _satirDetay = satirDetay;
        _topluDetay = topluDetay;
        _satirSil = satirSil;
        _islemGiris = islemGiris;
        _kaynak = kaynak; _getir = getir; _toplaAlanlari = toplaAlanlari;
        _baslik = baslik; _altBaslik = altBaslik;
        _filtreEtiket = filtreEtiket;
        _filtreSecenekleri = filtreSecenekleri;
        _filtreBaslangic = filtreBaslangic;
        _filtreDegisti = filtreDegisti;

        Text = "CyvoDor — " + baslik;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable; MinimizeBox = false;
        ClientSize = new Size(1220, 740); MinimumSize = new Size(760, 420);
        WindowState = FormWindowState.Maximized;
        BackColor = UiTema.Arkaplan; Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;

        // ---- Marka başlık şeridi ----
        var bant = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
        // Header text is the upper-cased title plus the subtitle, e.g. "CARİ EKSTRE   —
        // subtitle" under tr-TR rules.
        bant.Controls.Add(new Label
        {
            Text = baslik.ToUpper(Tr) + "   —   " + altBaslik, ForeColor = Color.White, AutoSize = true,
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold), Location = new Point(12, 12), AutoEllipsis = true
        });

        // ---- Araç çubuğu: tarih aralığı + hızlı aralıklar solda, işlemler sağda ----
        var arac = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 8) };

        var sol = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        // Default range runs from January 1 of the current year to today; the first load uses it
        // when the form is shown.
        _t1.Value = new DateTime(DateTime.Today.Year, 1, 1); _t2.Value = DateTime.Today;
        var dtMargin = new Padding(0, 5, 8, 0);
        _t2.Margin = dtMargin;
        _t1.Margin = dtMargin;
        sol.Controls.Add(Etiket("Başlangıç:"));
        sol.Controls.Add(_t1);
        sol.Controls.Add(Etiket("Bitiş:"));
        sol.Controls.Add(_t2);
        // The quick-range buttons go through Aralik, which reloads; changing a picker by hand only
        // takes effect after Listele or F5, because no ValueChanged handler is attached.
        sol.Controls.Add(Dugme("Listele (F5)", UiTema.Vurgu, UiTema.VurguKoyu, (_, _) => Yenile(), w: 108));
        sol.Controls.Add(Dugme("Bugün", UiTema.GriButon, null, (_, _) => Aralik(DateTime.Today, DateTime.Today), 70));
        sol.Controls.Add(Dugme("Bu Ay", UiTema.GriButon, null, (_, _) => Aralik(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 70));
        sol.Controls.Add(Dugme("Bu Yıl", UiTema.GriButon, null, (_, _) => Aralik(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today), 70));
        // "Tümü" sets the range from 2000-01-01 to today.
        sol.Controls.Add(Dugme("Tümü", UiTema.GriButon, null, (_, _) => Aralik(new DateTime(2000, 1, 1), DateTime.Today), 66));

        // Filtre açılır listesi (depo vb.) tarih alanlarının yanında durur.
        if (_filtreSecenekleri != null && _filtreSecenekleri.Count > 0)
        {
            var filtreCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 160,
                Margin = new Padding(10, 5, 0, 0),
                Font = new Font("Segoe UI", 9.5f)
            };
            // Each tuple is wrapped in FiltreSecenek so the combo shows Ad and keeps Id for the
            // callback.
            foreach (var (Id, Ad) in _filtreSecenekleri)
                filtreCombo.Items.Add(new FiltreSecenek(Id, Ad));
            
            // Selects the option whose Id equals the initial value; if none matches, the first
            // option stays selected.
            var varsayilanIndex = 0;
            for (var i = 0; i < filtreCombo.Items.Count; i++)
                if (filtreCombo.Items[i] is FiltreSecenek fs && fs.Id == _filtreBaslangic)
                {
                    varsayilanIndex = i;
                    break;
                }
            // The index is set before the SelectedIndexChanged handler is attached, so the initial
            // choice neither calls the filter callback nor triggers a reload.
            filtreCombo.SelectedIndex = varsayilanIndex;
            // With a single option there is nothing to choose, so the combo is shown but disabled.
            filtreCombo.Enabled = filtreCombo.Items.Count > 1;
            
            filtreCombo.SelectedIndexChanged += (_, _) =>
            {
                // Tells the caller the new Id first, so that the reload below already runs the
                // query with the new filter in place.
                _filtreDegisti?.Invoke(((FiltreSecenek)filtreCombo.SelectedItem!).Id);
                Yenile();
            };
            sol.Controls.Add(Etiket(_filtreEtiket!));
            sol.Controls.Add(filtreCombo);
        }
        // Width grows with each optional button, e.g. with detail and delete hooks only it is 380
        // + 120 + 72 = 572 pixels.
        var sag = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            BackColor = UiTema.Panel,
            Width = 380 + (_satirDetay != null ? 120 : 0) + (_topluDetay != null ? 156 : 0)
                + (_satirSil != null ? 72 : 0) + (_islemGiris != null ? 124 : 0)
        };
        // The panel flows right to left, so Kapat ends up rightmost and each later button sits to
        // the left of the previous one.
        sag.Controls.Add(Dugme("Kapat (Esc)", UiTema.GriButon, null, (_, _) => Close(), 100));
        sag.Controls.Add(Dugme("Yazdır", UiTema.Basari, UiTema.BasariKoyu, (_, _) => Yazdir(), 90));
        sag.Controls.Add(Dugme("PDF", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => Pdf(), 66));
        sag.Controls.Add(Dugme("Excel", UiTema.GriButon, null, (_, _) => ExcelAktar(), 74));
        if (_satirSil != null) sag.Controls.Add(Dugme("Sil", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => SatirKanca(_satirSil), 64));
        // An empty button name falls back to "Detay"; the toplu button below does the same with
        // "Toplu".
        if (_satirDetay != null) sag.Controls.Add(Dugme(detayButonAd.Length > 0 ? detayButonAd : "Detay", UiTema.Mor, Color.FromArgb(126, 34, 206), (_, _) => SatirKanca(_satirDetay), 112));
        // The bulk hook gets the date parts of the current picker values, not the loaded rows.
        if (_topluDetay != null) sag.Controls.Add(Dugme(topluButonAd.Length > 0 ? topluButonAd : "Toplu", Color.FromArgb(217, 119, 6), Color.FromArgb(154, 52, 18), (_, _) => _topluDetay(this, _t1.Value.Date, _t2.Value.Date), 148));
        // After the new-entry hook returns the list is reloaded so the new movement shows up.
        if (_islemGiris != null) sag.Controls.Add(Dugme("Yeni İşlem", UiTema.Vurgu, UiTema.VurguKoyu, (_, _) => { _islemGiris(this); Yenile(); }, 116));

        arac.Controls.Add(sol);
        arac.Controls.Add(sag);

        // ---- Grid & altbilgi (UserControl referansı yok, saf grid) ----
        UiTema.IzgaraStil(_grid);
        // Only columns described by _kaynak.Alanlar appear; extra columns in the returned table
        // are bound but not shown.
        _grid.AutoGenerateColumns = false; _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false; _grid.AllowUserToResizeColumns = true;
        foreach (var a in _kaynak.Alanlar)
        {
            // Column Name and DataPropertyName both use the field name, which is how the settings
            // keys, GorunenKaynak and the Excel export find the field again.
            var col = new DataGridViewTextBoxColumn
            {
                Name = a.Ad, DataPropertyName = a.Ad, HeaderText = a.Baslik,
                FillWeight = Math.Max(4, a.Agirlik),
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (a.Sayisal) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            if (!string.IsNullOrEmpty(a.Fmt)) col.DefaultCellStyle.Format = a.Fmt!;
            _grid.Columns.Add(col);
        }
        // Saved visibility is applied before the saved widths; HesapKolonuGuncelle later overrides
        // visibility for GRP_HESAPADI.
        KolonGorunurlukYukle();
        KolonGenislikleriYukle();
        // Fill weights are written back for every column whenever the dialog closes.
        FormClosing += (_, _) => KolonGenislikleriKaydet();
        if (_satirDetay != null)
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) SatirKanca(_satirDetay); };

        // ---- Gridin üzerindeki tablo tepsisi: kolon seçici (☰) düğmesi ----
        var gridIcGovde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(12, 8, 12, 4) };
        var tabloTepsisi = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = UiTema.Arkaplan };
        var kolonGete = new Button
        {
            Text = "☰", FlatStyle = FlatStyle.Flat,
            Location = new Point(0, 2), Size = new Size(26, 24), Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };
        kolonGete.FlatAppearance.BorderSize = 0;
        kolonGete.Click += (_, _) => KolonSeciciGoster();
        tabloTepsisi.Controls.Add(kolonGete);
        // The Fill grid is added before the Top tray; WinForms docks later-added controls first,
        // so the tray takes the top strip and the grid fills the rest.
        gridIcGovde.Controls.Add(_grid);
        gridIcGovde.Controls.Add(tabloTepsisi);

        var altCubuk = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = UiTema.Panel, Padding = new Padding(12, 7, 12, 0) };
        _ozet.Location = new Point(12, 9);
        // Arama kutusu: yazılan metinle eşleşmeyen satırlar gizlenir.
        var aramaSol = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, WrapContents = false, Width = 244,
            BackColor = UiTema.Panel, Padding = new Padding(0, 4, 6, 0)
        };
        aramaSol.Controls.Add(new Label
        {
            Text = "Ara:", AutoSize = true, Margin = new Padding(0, 5, 4, 0),
            ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = UiTema.Panel
        });
        _ara.Margin = new Padding(0);
        _ara.TextChanged += (_, _) => AramaUygula();
        aramaSol.Controls.Add(_ara);
        // _ozet uses a fixed location, while the checkboxes and the search panel dock right; since
        // aramaSol is added last it is docked first and ends up rightmost.
        altCubuk.Controls.Add(_ozet);
        if (_devirDegisti != null)
        {
            var devirCb = new CheckBox
            {
                Text = "Devri Göster",
                Checked = _devirBaslangic,
                Dock = DockStyle.Right,
                Width = 130,
                ForeColor = UiTema.Metin,
                BackColor = UiTema.Panel,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            // The caller's flag is updated before the reload so the query can use it.
            devirCb.CheckedChanged += (_, _) => { _devirDegisti(devirCb.Checked); Yenile(); };
            altCubuk.Controls.Add(devirCb);
        }
        if (_grupDegisti != null)
        {
            var grupCb = new CheckBox
            {
                Text = _grupEtiket,
                Checked = false,
                Dock = DockStyle.Right,
                Width = 150,
                ForeColor = UiTema.Metin,
                BackColor = UiTema.Panel,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            grupCb.CheckedChanged += (_, _) =>
            {
                // The column is shown or hidden here, and the query is re-run after the caller has
                // been told the new state.
                _grupAcik = grupCb.Checked;
                _grupDegisti(grupCb.Checked);
                HesapKolonuGuncelle();
                Yenile();
            };
            altCubuk.Controls.Add(grupCb);
        }
        altCubuk.Controls.Add(aramaSol);

        // Added in reverse docking order: bant docks topmost, then arac below it, altCubuk at the
        // bottom, and the grid fills what is left.
        Controls.Add(gridIcGovde);
        Controls.Add(altCubuk);
        Controls.Add(arac);
        Controls.Add(bant);

        // _grupAcik is still false here, so the group account column starts hidden even if saved
        // settings left it visible.
        HesapKolonuGuncelle();
        // The first query runs only once the window is on screen.
        Shown += (_, _) => Yenile();
    }

    private void HesapKolonuGuncelle()
    {
        // Sources without GRP_HESAPADI are left untouched.
        if (_grid.Columns.Contains("GRP_HESAPADI"))
            _grid.Columns["GRP_HESAPADI"]!.Visible = _grupAcik;
    }

    private void SatirKanca(Action<Form, DataRow> kanca)
    {
        // Goes through DataRowView because the grid is bound to the table's view; the hook gets
        // the underlying DataRow even while a search filter is active.
        var r = (_grid.CurrentRow?.DataBoundItem as DataRowView)?.Row;
        if (r == null) { Mesaj.Goster(this, "Önce listeden bir satır seçin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Reloads after every row hook so edits or deletions show at once.
        kanca(this, r); Yenile();
    }

    private void Aralik(DateTime t1, DateTime t2)
    {
        // No check that the start date comes before the end; the query receives whatever the
        // pickers hold.
        _t1.Value = t1;
        _t2.Value = t2;
        Yenile();
    }

    private static Label Etiket(string t) => new()
    {
        Text = t, AutoSize = true, Margin = new Padding(0, 9, 4, 0),
        ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = UiTema.Panel
    };

    // ---------------- Veri ----------------
    private void Yenile()
    {
        // Current cell and scroll position are captured before rebinding, because assigning a new
        // DataSource resets them.
        var satirIndex = _grid.CurrentCell?.RowIndex ?? -1;
        var kolonIndex = _grid.CurrentCell?.ColumnIndex ?? 0;
        var kaydirIndex = _grid.FirstDisplayedScrollingRowIndex;
        try
        {
            UseWaitCursor = true;
            // Only the date parts are passed, so the time held by the pickers never narrows the
            // range.
            _tablo = _getir(_t1.Value.Date, _t2.Value.Date);
            // Binding a DataTable shows its DefaultView, so the RowFilter set by AramaUygula
            // applies to the grid.
            _grid.DataSource = _tablo;
            // The search must be reapplied because the old RowFilter belonged to the previous
            // table's view.
            AramaUygula();
            KonumGeriYukle(satirIndex, kolonIndex, kaydirIndex);
        }
        catch (Exception ex) { Mesaj.Goster(this, "Hareketler alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Restores the cursor after a reload; nothing is done if no cell was current before or the new
    /// list is empty.
    /// </summary>
    private void KonumGeriYukle(int satirIndex, int kolonIndex, int kaydirIndex)
    {
        if (satirIndex < 0 || _grid.Rows.Count == 0)
            return;
        try
        {
            // Indexes are clamped to the new list, e.g. row 40 with 25 rows now gives row 24, and
            // column −1 gives 0.
            var row = Math.Min(satirIndex, _grid.Rows.Count - 1);
            var col = Math.Min(Math.Max(kolonIndex, 0), _grid.Columns.Count - 1);
            // Setting CurrentCell throws if the target column is hidden; the empty catch below
            // then keeps whatever position the rebind left.
            _grid.CurrentCell = _grid.Rows[row].Cells[col];
            if (kaydirIndex >= 0)
                _grid.FirstDisplayedScrollingRowIndex = Math.Min(kaydirIndex, _grid.Rows.Count - 1);
        }
        catch { }
    }

    /// <summary>
    /// Builds a DataView RowFilter that keeps rows in which any string column contains the search
    /// text.
    /// </summary>
    private void AramaUygula()
    {
        var q = _ara.Text.Trim();
        if (q.Length == 0) _tablo.DefaultView.RowFilter = "";
        else
        {
            // Yalnızca metin kolonları; RowFilter LIKE ile (literal arama için önce % kaçışı).
            var esc = q.Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]").Replace("'", "''");
            // Only string columns take part, and ISNULL turns null cells into empty text so they
            // simply fail the match.
            var parcalar = _tablo.Columns.Cast<DataColumn>()
                .Where(c => c.DataType == typeof(string))
                .Select(c => $"ISNULL([{c.ColumnName}],'') LIKE '%{esc}%'")
                .ToList();
            // If the table has no string columns, the filter is cleared and every row stays
            // visible.
            _tablo.DefaultView.RowFilter = parcalar.Count == 0 ? "" : string.Join(" OR ", parcalar);
        }
        OzetGuncelle();
    }

    /// <summary>
    /// With no active search it returns the loaded table itself; otherwise it returns a new table
    /// holding only the matching rows, in view order.
    /// </summary>
    private DataTable FiltreliTablo()
        => string.IsNullOrEmpty(_tablo.DefaultView.RowFilter) ? _tablo : _tablo.DefaultView.ToTable();

    /// <summary>
    /// Builds the summary text from the rows currently visible, so totals follow the search.
    /// </summary>
    private void OzetGuncelle()
    {
        var g = _tablo.DefaultView;
        // The count shows the filtered and full counts when they differ, e.g. "12 / 40 hareket",
        // and just "40 hareket" otherwise.
        var ozet = g.Count + (g.Count != _tablo.Rows.Count ? $" / {_tablo.Rows.Count}" : "") + " hareket";
        var toplamlar = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var ad in _toplaAlanlari)
        {
            // Requested sum columns missing from the returned table are skipped silently and get
            // no entry in toplamlar.
            if (!_tablo.Columns.Contains(ad)) continue;
            decimal toplam = 0;
            foreach (DataRowView r in g)
                if (r.Row[ad] != DBNull.Value) toplam += Convert.ToDecimal(r.Row[ad]);
            toplamlar[ad] = toplam;
            // Uses the field header when one exists, otherwise the raw column name.
            var baslik = _kaynak.Alanlar.FirstOrDefault(a => a.Ad == ad)?.Baslik ?? ad;
            ozet += "   ·   " + baslik + ": " + toplam.ToString("N2", Tr);
        }

        // Borç ve Alacak toplanıyorsa bakiye = Borç − Alacak; döviz kolonları varsa döviz bakiyesi de eklenir.
        if (toplamlar.TryGetValue("BORC", out var toplamBorc)
            && toplamlar.TryGetValue("ALACAK", out var toplamAlacak))
        {
            // Example: Borç 1500, Alacak 2000 gives −500, shown as "500,00 (A)"; a positive result
            // is marked (B) and zero gets no mark.
            var bakiye = toplamBorc - toplamAlacak;
            ozet += "   ·   Bakiye: " + Math.Abs(bakiye).ToString("N2", Tr) + (bakiye > 0 ? " (B)" : bakiye < 0 ? " (A)" : "");
            // Currency totals are computed here directly, whether or not DBORC and DALACAK are
            // among the sum columns, and only when BORC and ALACAK are both summed.
            if (_tablo.Columns.Contains("DBORC") && _tablo.Columns.Contains("DALACAK"))
            {
                decimal toplamDBorc = 0, toplamDAlacak = 0;
                foreach (DataRowView r in g)
                {
                    if (r.Row["DBORC"] != DBNull.Value) toplamDBorc += Convert.ToDecimal(r.Row["DBORC"]);
                    if (r.Row["DALACAK"] != DBNull.Value) toplamDAlacak += Convert.ToDecimal(r.Row["DALACAK"]);
                }
                // When both currency totals are zero the currency part is left out entirely.
                if (toplamDBorc != 0 || toplamDAlacak != 0)
                {
                    var dBakiye = toplamDBorc - toplamDAlacak;
                    ozet += $"   ·   Dvz Borç: {toplamDBorc.ToString("N2", Tr)}   Dvz Alacak: {toplamDAlacak.ToString("N2", Tr)}   Dvz Bakiye: {Math.Abs(dBakiye).ToString("N2", Tr)}{(dBakiye > 0 ? " (B)" : dBakiye < 0 ? " (A)" : "")}";
                }
            }
        }
        _ozet.Text = ozet;
    }

    // ---------------- Eylemler ----------------
    private void Yazdir()
    {
        var t = FiltreliTablo();
        if (t.Rows.Count == 0) { Mesaj.Goster(this, "Yazdırılacak hareket yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        try
        {
            // The shared source is pointed at the filtered rows so the template dialog and the
            // print engine see the same data as the grid.
            _kaynak.Tablo = t;
            var (secildi, sablon) = SablonSecDialog.Sec(this, _kaynak, SablonTuru.Liste, true, null);
            // A cancelled template choice ends the print silently.
            if (!secildi) return;
            // A confirmed choice without a template falls back to the default list layout.
            sablon ??= RaporSablon.VarsayilanListe(_kaynak);
            using var p = RaporMotor.ListeDoc(sablon, _kaynak);
            RaporMotor.Onizle(this, p);
        }
        catch (Exception ex) { Mesaj.Goster(this, "Yazdırma hatası:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Writes the visible rows and columns to a user-chosen PDF file, with the date range printed
    /// on the report.
    /// </summary>
    private void Pdf()
    {
        var t = FiltreliTablo();
        if (t.Rows.Count == 0) { Mesaj.Goster(this, "PDF için hareket yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var s = new SaveFileDialog
        {
            Filter = "PDF Dosyası|*.pdf",
            FileName = $"{_baslik.Replace(' ', '_')}_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (s.ShowDialog(this) != DialogResult.OK) return;
        // The range text uses the full picker values in dd.MM.yyyy form, e.g. "01.01.… - 31.12.…".
        var aralik = $"{_t1.Value:dd.MM.yyyy} - {_t2.Value:dd.MM.yyyy}";
        var gorunen = GorunenKaynak(t);
        try
        {
            using (var belge = EkstreRapor.Belge(_baslik, _altBaslik, aralik, gorunen, _toplaAlanlari))
            {
                // When PdfKaydet returns false, a warning is shown and a second document built
                // from the same inputs opens in preview instead; no file is written.
                if (!EkstreRapor.PdfKaydet(belge, s.FileName))
                {
                    Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    using var bel2 = EkstreRapor.Belge(_baslik, _altBaslik, aralik, gorunen, _toplaAlanlari);
                    RaporMotor.Onizle(this, bel2);
                    return;
                }

                if (Mesaj.Goster(this, "PDF kaydedildi:\n" + s.FileName + "\n\nDosya açılsın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo(s.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex) { Mesaj.Goster(this, "PDF oluşturulamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Ekranda görünür duran kolonlarla, ekrandaki sırayla eşleşen bir rapor
    /// kaynağı üretir; PDF düzeni grid'deki görünümle aynı kalır.
    /// </summary>
    private RaporVeriKaynak GorunenKaynak(DataTable tablo)
    {
        // Walks the visible grid columns in display order and maps each back to its field by name,
        // so user reordering and hiding carry over to the report.
        var alanlar = _grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible)
            .OrderBy(c => c.DisplayIndex)
            .Select(c => _kaynak.Alanlar.FirstOrDefault(a => a.Ad == c.Name))
            .Where(a => a != null).Cast<RaporAlan>().ToList();
        // If no visible column matches a field, the export falls back to every field in source
        // order.
        if (alanlar.Count == 0) alanlar = _kaynak.Alanlar.ToList();
        // Returns a new source object, leaving _kaynak itself unchanged.
        return new RaporVeriKaynak { Anahtar = _kaynak.Anahtar, Baslik = _kaynak.Baslik, Alanlar = alanlar, Tablo = tablo };
    }

    private void ExcelAktar()
    {
        var t = FiltreliTablo();
        if (t.Rows.Count == 0) { Mesaj.Goster(this, "Excel için hareket yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var s = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"{_baslik.Replace(' ', '_')}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (s.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Builds a one-sheet XLSX workbook through Syncfusion XlsIO; the engine is disposed
            // when the method ends.
            using var engine = new ExcelEngine();
            engine.Excel.DefaultVersion = ExcelVersion.Xlsx;
            var book = engine.Excel.Workbooks.Create(1);
            var sheet = book.Worksheets[0];
            // Excel limits sheet names to 31 characters, so longer titles are cut.
            sheet.Name = _baslik.Length > 31 ? _baslik[..31] : _baslik;
            // Excel'e de yalnızca ekranda görünür kolonlar geçer (grupta gizli GRP_HESAPADI vb.).
            var gorunen = GorunenKaynak(t);
            var alanlar = gorunen.Alanlar;
            for (int i = 0; i < alanlar.Count; i++)
            {
                // Row 1 holds bold headers; data starts at row 2 through the satir counter below.
                sheet.Range[1, i + 1].Text = alanlar[i].Baslik;
                sheet.Range[1, i + 1].CellStyle.Font.Bold = true;
            }
            int satir = 1;
            foreach (DataRow dr in t.Rows)
            {
                satir++;
                for (int c = 0; c < alanlar.Count; c++)
                {
                    var a = alanlar[c];
                    // A field whose column is missing from the table, or whose value is null,
                    // leaves its cell empty but keeps the column position.
                    if (!t.Columns.Contains(a.Ad)) continue;
                    var v = dr[a.Ad];
                    if (v == DBNull.Value) continue;
                    // Numeric fields go in as real numbers so Excel can sum them, and dates are
                    // written as text in the field format or dd.MM.yyyy.
                    if (a.Sayisal) sheet.Range[satir, c + 1].Number = Convert.ToDouble(v);
                    else if (v is DateTime dt) sheet.Range[satir, c + 1].Text = dt.ToString(a.Fmt ?? "dd.MM.yyyy", Tr);
                    else sheet.Range[satir, c + 1].Text = v.ToString();
                }
            }
            sheet.UsedRange.AutofitColumns();
            book.SaveAs(s.FileName);
            if (Mesaj.Goster(this, "Aktarıldı. Dosya açılsın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(s.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Mesaj.Goster(this, "Excel'e aktarılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // ------------- Kolon seçici / sıra -------------

    private string KolonAyarAnahtari => "EkstreKolon_" + _kaynak.Anahtar;

    /// <summary>
    /// Opens a checkable menu at the mouse pointer listing the columns in display order; each
    /// toggle shows or hides its column and is saved at once.
    /// </summary>
    private void KolonSeciciGoster()
    {
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        foreach (DataGridViewColumn col in _grid.Columns.Cast<DataGridViewColumn>().OrderBy(x => x.DisplayIndex))
        {
            var it = new ToolStripMenuItem(col.HeaderText) { Checked = col.Visible, CheckOnClick = true };
            it.CheckedChanged += (_, _) =>
            {
                // Unticking the last visible column is undone; re-ticking fires this handler
                // again, which keeps the column visible and saves.
                if (!it.Checked && _grid.Columns.Cast<DataGridViewColumn>().Count(x => x.Visible) <= 1)
                { it.Checked = true; return; }
                col.Visible = it.Checked;
                KolonGorunurlukKaydet();
            };
            menu.Items.Add(it);
        }
        menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Stores the names of hidden columns as one comma-separated string under a key tied to the
    /// source's Anahtar, so each statement kind keeps its own choice.
    /// </summary>
    private void KolonGorunurlukKaydet()
    {
        try
        {
            var gizli = string.Join(",", _grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => !c.Visible).Select(c => c.Name));
            // Any failure while saving is ignored and the change lasts only for this session.
            Ayarlar.Yaz(KolonAyarAnahtari, gizli);
        }
        catch { }
    }

    /// <summary>
    /// Only hides columns; names are matched without case, and names that no longer exist are
    /// ignored.
    /// </summary>
    private void KolonGorunurlukYukle()
    {
        var gizli = Ayarlar.Al(KolonAyarAnahtari);
        if (string.IsNullOrWhiteSpace(gizli)) return;
        var anahtarlar = gizli.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewColumn col in _grid.Columns)
            if (anahtarlar.Contains(col.Name)) col.Visible = false;
    }

    /// <summary>
    /// One key per column, e.g. "EkstreGenislik_" + Anahtar + ".BORC".
    /// </summary>
    private string KolonGenislikAnahtari(string kolonAdi) => "EkstreGenislik_" + _kaynak.Anahtar + "." + kolonAdi;

    private void KolonGenislikleriYukle()
    {
        foreach (DataGridViewColumn col in _grid.Columns)
        {
            // The current weight is passed as the second argument, and only a positive result
            // replaces it.
            var genislik = Ayarlar.Cift(KolonGenislikAnahtari(col.Name), col.FillWeight);
            if (genislik > 0) col.FillWeight = (float)genislik;
        }
    }

    /// <summary>
    /// Called from FormClosing; it writes every column's weight, visible or not.
    /// </summary>
    private void KolonGenislikleriKaydet()
    {
        foreach (DataGridViewColumn col in _grid.Columns)
            Ayarlar.Yaz(KolonGenislikAnahtari(col.Name), (double)col.FillWeight);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                // The first Esc clears the search box and a second Esc closes the window; F5
                // reloads with the current pickers.
                if (_ara.TextLength > 0) { _ara.Clear(); return true; }
                Close(); return true;
            case Keys.F5:
                Yenile(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private sealed record FiltreSecenek(int Id, string Ad)
    {
        /// <summary>
        /// The combo box shows items through ToString, so the name appears while the Id stays
        /// available.
        /// </summary>
        public override string ToString() => Ad;
    }

    // ---------------- Buton üretici ----------------
    internal static PosButton Dugme(string t, Color renk, Color? alt, EventHandler tik, int w = 84)
    {
        // Buttons without a second color get the theme text color, and those with one get white
        // text; every button is 32 pixels high with a 6-pixel gap on its right.
        var b = new PosButton { Text = t, Renk = renk, RenkAlt = alt };
        b.UstMetin = alt == null ? UiTema.Metin : Color.White;
        b.Size = new Size(w, 32); b.Margin = new Padding(0, 0, 6, 0);
        b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        b.Click += tik; return b;
    }
}
