/*
 * Windows Forms screen for running spa sales next to a daily appointment agenda. The left side
 * shows one active sale (_fis) and its line items (_islemler); the right-hand tabs hold a
 * hand-painted agenda grid with one column per staff member, clickable cards for adding services
 * or stock to the sale, and a filtered list of all sales with their payments. All data comes from
 * static SpaServis calls, and after each change the form reloads through FisYukle/FisYenile and
 * AjandaYenile instead of editing its lists in place. Izgara_Paint rebuilds the hit rectangles in
 * _bloklar and _sutunlar, and the mouse handlers use them for selecting, placing and dragging
 * appointments, so hit tests always match the last paint. Ilk runs on Load and attaches most
 * change handlers only after it has set the initial selections.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Spa Ajanda: sol Müşteri + İşlem blokları (Düzelt / İndirim / Fiş / Vazgeç)
/// ve sağ Ajanda ızgarası, Stok ve Hizmetler, Tüm Satışlar.
/// </summary>
public sealed class SpaAjandaForm : Form
{
    /// <summary>
    /// Turkish culture used for every N2 money string built with it here, so amounts show a dot for
    /// thousands and a comma for decimals whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Height of the agenda header row holding staff names; the vertical offset of 34 used in
    /// Izgara_Paint equals this value, and HucreBul subtracts it before converting Y to minutes.
    /// </summary>
    private const int UstBaslikYuk = 34;
    /// <summary>
    /// Width of the time-label column on the left of the agenda; HucreBul treats any X below it as
    /// outside every staff column.
    /// </summary>
    private const int SolSutunGen = 56;
    /// <summary>
    /// Minimum width of one staff column; IzgaraBoyutla widens the grid past the viewport to keep
    /// it, which turns on horizontal scrolling in the container.
    /// </summary>
    private const int MinSutunGen = 120;

    // ---- Aktif satış ----
    private SpaFis? _fis;
    /// <summary>
    /// Line items of the active sale, kept in the same order as the rows of _islemGrid; SeciliIslem
    /// relies on that order to map the current row index back to an item.
    /// </summary>
    private List<SpaIslem> _islemler = new();
    /// <summary>
    /// Id of a sale created through Yeni Satış in this session; Vazgec calls FisVazgec only when
    /// the active sale still has this id and is not closed, and FisTemizle resets it to 0.
    /// </summary>
    private int _yeniSatisId;

    // ---- Ajanda ----
    private List<SpaMekan> _mekanlar = new();
    /// <summary>
    /// Staff shown as agenda columns, in column order; Izgara_Paint finds an entry's column with
    /// FindIndex on this list.
    /// </summary>
    private List<SpaGorevli> _gorevliler = new();
    private List<SpaIslem> _ajanda = new();
    /// <summary>
    /// Rate per currency code, used to convert to TL in the rate strip and passed on to the service
    /// when lines are added, edited or converted.
    /// </summary>
    private Dictionary<string, decimal> _kurlar = new();
    /// <summary>
    /// Minutes per agenda row (15, 30 or 60); it sets the spacing of the grid lines and the step
    /// HucreBul snaps to.
    /// </summary>
    private int _olcek;
    /// <summary>
    /// First and last hour of the visible agenda, computed in AjandaYenile; the end may reach 24 so
    /// the grid can run to midnight.
    /// </summary>
    private int _basSaat, _bitSaat;

    // ---- Sol panel ----
    private readonly ComboBox _mekanCb;
    private readonly DateTimePicker _tarih;
    private readonly CheckBox _yalnizSecili;
    /// <summary>
    /// Scale buttons, each holding its minute value in Tag so OlcekButonlari can find the selected
    /// one.
    /// </summary>
    private readonly List<PosButton> _olcekBtn = new();
    private readonly Label _bilgi, _toplam;
    private readonly FlowLayoutPanel _kurSerit;
    private readonly DataGridView _islemGrid;

    // ---- Sağ panel ----
    private readonly TabControl _tab;
    private readonly Panel _izgaraKap;
    private readonly IzgaraPanel _izgara;
    /// <summary>
    /// Screen rectangle of every painted appointment, rebuilt on each paint; later entries are
    /// painted over earlier ones, which is why BlokBul searches from the end.
    /// </summary>
    private readonly List<(Rectangle Rect, SpaIslem Islem)> _bloklar = new();
    /// <summary>
    /// Area of each staff column below the header together with the staff id, used by HucreBul to
    /// turn a point into a target column.
    /// </summary>
    private readonly List<(Rectangle Rect, int GorevliId)> _sutunlar = new();
    /// <summary>
    /// Pixels per minute, set by IzgaraBoyutla and used for both painting and hit testing.
    /// </summary>
    private float _pxDakika = 1f;
    /// <summary>
    /// Block pressed with the left button; it becomes a drag only after the pointer moves far
    /// enough, see Izgara_MouseMove.
    /// </summary>
    private SpaIslem? _surukle;
    private bool _surukluyor;
    /// <summary>
    /// Set when a drag ends so that the MouseClick raised after MouseUp does not also select the
    /// block or open its menu.
    /// </summary>
    private bool _dragTamamlandi;
    private Point _surukleNokta;
    /// <summary>
    /// Pointer position inside the pressed block; HucreBul subtracts its height so the block's top
    /// edge, not the pointer, snaps to the grid.
    /// </summary>
    private Size _surukleOffset;
    /// <summary>
    /// Staff column and snapped start time under the pointer during a drag; the drag preview is
    /// painted here and MouseUp saves it.
    /// </summary>
    private int? _hedefGorevli;
    private DateTime? _hedefBaslangic;

    // ---- Stok ve Hizmetler ----
    private readonly FlowLayoutPanel _kartlar;
    private readonly ListBox _grupLb;
    private readonly ComboBox _turCb, _fiyatCb;
    private readonly TextBox _hizmetAra;
    /// <summary>
    /// Groups in the same order as the items of _grupLb, so a list index maps directly to a group
    /// id.
    /// </summary>
    private List<(int Id, string Adi)> _gruplar = new();

    // ---- Tüm Satışlar ----
    private readonly ComboBox _satisDurum;
    private readonly DateTimePicker _st1, _st2;
    private readonly DataGridView _satisGrid, _odemeGrid;
    /// <summary>
    /// Sales in the same order as the rows of _satisGrid, read back by SeciliSatis.
    /// </summary>
    private List<SpaFisOzet> _satislar = new();

    /// <summary>
    /// Builds every control and the layout; no data is read here, Ilk does that once the form
    /// loads.
    /// </summary>
    public SpaAjandaForm()
    {
        Text = "CyvoDor — Spa Ajanda";
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new("Segoe UI", 10f);
        WindowState = FormWindowState.Maximized;
        MinimumSize = new(1100, 650);
        KeyPreview = true;
        // Saved agenda scale, 30 minutes by default, clamped to the range 15–60.
        _olcek = Math.Clamp(Ayarlar.Tam("SpaAjandaOlcek", 30), 15, 60);
        // Placeholder hours until AjandaYenile reads the selected venue's opening times.
        _basSaat = 9; _bitSaat = 21;

        // ==================== Sol panel ====================
        _mekanCb = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Font = new("Segoe UI", 10f) };
        _tarih = new() { Format = DateTimePickerFormat.Short, Width = 125, Font = new("Segoe UI", 10f) };
        _yalnizSecili = new() { Text = "Yalnız seçili satış", AutoSize = true, ForeColor = UiTema.Metin, Font = new("Segoe UI", 9.5f) };
        _bilgi = new()
        {
            Dock = DockStyle.Fill,
            Font = new("Segoe UI", 9.5f),
            ForeColor = UiTema.Metin,
            Padding = new(6, 4, 6, 4)
        };
        _toplam = new()
        {
            Dock = DockStyle.Bottom, Height = 46,
            Font = new("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 101, 52),
            BackColor = Color.FromArgb(220, 252, 231),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new(8, 0, 0, 0)
        };
        _kurSerit = new()
        {
            Dock = DockStyle.Top, Height = 40, BackColor = UiTema.Panel,
            WrapContents = false, Padding = new(4, 3, 0, 0)
        };
        _islemGrid = new() { Dock = DockStyle.Fill };
        _tab = new() { Dock = DockStyle.Fill, Font = new("Segoe UI", 10f, FontStyle.Bold) };
        _izgaraKap = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Panel };
        _izgara = new();
        _kartlar = new()
        {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan,
            Padding = new(6)
        };
        _grupLb = new()
        {
            Dock = DockStyle.Fill, Font = new("Segoe UI", 10.5f), IntegralHeight = false,
            BackColor = UiTema.Panel, ForeColor = UiTema.Metin, BorderStyle = BorderStyle.None
        };
        _turCb = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Font = new("Segoe UI", 10f) };
        _fiyatCb = new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Bottom, Font = new("Segoe UI", 10f) };
        _hizmetAra = new() { Dock = DockStyle.Top, Font = new("Segoe UI", 10f) };
        UiTema.Ipucu(_hizmetAra, "Hizmet ara… (Enter)");
        _satisDurum = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = MinSutunGen, Font = new("Segoe UI", 10f), Margin = new(4, 8, 0, 0) };
        _st1 = new() { Format = DateTimePickerFormat.Short, Width = 115, Margin = new(8, 8, 0, 0) };
        _st2 = new() { Format = DateTimePickerFormat.Short, Width = 115, Margin = new(4, 8, 0, 0) };
        _satisGrid = new() { Dock = DockStyle.Fill };
        _odemeGrid = new() { Dock = DockStyle.Fill };

        // ==================== Ana yerleşim ====================
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new(8, 6, 8, 6) };
        govde.Controls.Add(SagPanel());
        govde.Controls.Add(new Splitter { Dock = DockStyle.Left, Width = 6, BackColor = UiTema.Arkaplan });
        govde.Controls.Add(SolPanel());
        Controls.Add(govde);
        // The title bar is added after the toolbar, so it docks first at the top and the toolbar
        // sits below it.
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "Spa Ajanda"));

        // Izgara olayları
        _izgara.Paint += Izgara_Paint;
        _izgara.MouseClick += Izgara_MouseClick;
        _izgara.MouseDoubleClick += Izgara_MouseDoubleClick;
        _izgara.MouseDown += Izgara_MouseDown;
        _izgara.MouseMove += Izgara_MouseMove;
        _izgara.MouseUp += Izgara_MouseUp;
        // Any change in the visible area of the container recomputes the grid size and the pixels
        // per minute.
        _izgaraKap.Resize += (_, _) => IzgaraBoyutla();

        // Data loading waits for Load so message boxes have a shown owner form.
        Load += (_, _) => Ilk();
    }

    /// <summary>
    /// Loads rates and venues, fills the combo boxes, then attaches their change handlers only
    /// after the first selection is set, so nothing refreshes halfway through setup. The refreshes
    /// at the end run once in a fixed order. Any exception shows one error message and leaves the
    /// form open with whatever loaded.
    /// </summary>
    private void Ilk()
    {
        try
        {
            _kurlar = SpaServis.Kurlar();
            // A count of one or less triggers the warning; KurSeridi skips any currency without a
            // positive rate.
            if (_kurlar.Count <= 1)
                Mesaj.Uyari(this, "Döviz kurları girilmemiş — dövizli hizmetler kur 1 ile hesaplanır.");

            // The result of the service call is filtered again on each venue's own Aktif flag.
            _mekanlar = SpaServis.Mekanlar(KayitDurum.Aktif).Where(m => m.Aktif).ToList();
            // Index 0 is a plain string, so `SelectedItem as SpaMekan` gives null for it and the
            // code elsewhere falls back to venue id 0.
            _mekanCb.Items.Add("Tüm Mekanlar");
            foreach (var m in _mekanlar) _mekanCb.Items.Add(m);
            // Selects the first real venue when there is one, otherwise "all venues".
            _mekanCb.SelectedIndex = _mekanlar.Count > 0 ? 1 : 0;
            _mekanCb.SelectedIndexChanged += (_, _) => AjandaYenile();

            // SeciliTur maps these three indexes to the type strings sent to the service.
            _turCb.Items.AddRange(new object[] { "Hizmet", "Stok", "Ürün" }); _turCb.SelectedIndex = 0;
            // The index of this combo is used directly as the index into each SpaStok's Fiyat and
            // Doviz arrays, and HizmetEkle sends it plus one as the price type.
            _fiyatCb.Items.AddRange(new object[] { "Fiyat Türü 1", "Fiyat Türü 2", "Fiyat Türü 3", "Fiyat Türü 4" });
            _fiyatCb.SelectedIndex = 0;
            _turCb.SelectedIndexChanged += (_, _) => GruplariYukle();
            _fiyatCb.SelectedIndexChanged += (_, _) => KartlariYukle();

            // The selected index is sent unchanged to SpaServis.Fisler as the status filter, so
            // the order of these items must not change.
            _satisDurum.Items.AddRange(new object[] { "Aktif", "Biten", "Tümü", "İptal" });
            _satisDurum.SelectedIndex = 0;

            // Dates are set before the ValueChanged handler is attached, so only the AjandaYenile
            // call at the end loads the agenda.
            _tarih.Value = DateTime.Today;
            _st1.Value = DateTime.Today; _st2.Value = DateTime.Today;
            _tarih.ValueChanged += (_, _) => AjandaYenile();
            _yalnizSecili.CheckedChanged += (_, _) => AjandaYenile();

            // Order matters: scale buttons are highlighted, groups and cards loaded, the empty
            // sale panel shown, and finally the agenda queried and sized.
            OlcekButonlari();
            GruplariYukle();
            FisGoster();
            AjandaYenile();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Spa Ajanda açılamadı:\n" + ex.Message); }
    }

    // ============================================================
    //  Üst bar
    // ============================================================
    private Control UstBar()
    {
        // Butonlar satır dolarsa (geniş mekan/tarih kontrolleriyle) taşmasın diye sarılır;
        // bar yüksekliği satır sayısına göre büyür.
        const int minYuk = 54;
        var bar = new Panel { Dock = DockStyle.Top, Height = minYuk, BackColor = UiTema.Panel, Padding = new(10, 9, 10, 9) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = UiTema.Panel };
        // Recomputes the bar height from the preferred height of the wrapped buttons; one row of
        // 36-pixel buttons plus 18 pixels of vertical padding gives 54, the minimum, and a second
        // row makes the bar about twice as tall.
        akis.Layout += (_, _) =>
        {
            // Math.Max(1, …) keeps the width positive before the panel has been laid out.
            var d = Math.Max(minYuk, akis.GetPreferredSize(new Size(Math.Max(1, akis.ClientSize.Width), 0)).Height + bar.Padding.Vertical);
            // The height is set only when it differs, so setting it does not keep starting new
            // layout passes.
            if (bar.Height != d) bar.Height = d;
        };

        // Builds one toolbar button; a button with no second gradient color is a gray button and
        // gets the theme text color, the others get white text.
        PosButton B(string t, Color renk, Color? alt, Action tik, int w)
        {
            var o = new PosButton
            {
                Text = t, Renk = renk, RenkAlt = alt, UstMetin = alt is null ? UiTema.Metin : Color.White,
                Size = new(w, 36), Margin = new(0, 0, 8, 0), Font = new("Segoe UI", 9.5f, FontStyle.Bold)
            };
            o.Click += (_, _) => tik();
            return o;
        }

        akis.Controls.Add(B("Yeni Satış", UiTema.Basari, UiTema.BasariKoyu, YeniSatis, MinSutunGen));
        // Yenile reads the rates again before reloading the sale and the agenda, so rate-dependent
        // strips use the new rates.
        akis.Controls.Add(B("Yenile", Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), () =>
        {
            _kurlar = SpaServis.Kurlar();
            FisYenile(); AjandaYenile();
        }, 90));
        akis.Controls.Add(SpaUi.BarEtiket("Mekan:"));
        _mekanCb.Margin = new(4, 6, 12, 0);
        akis.Controls.Add(_mekanCb);
        // Changing the date fires ValueChanged, which calls AjandaYenile; no extra refresh is
        // needed here.
        akis.Controls.Add(B("◀", UiTema.GriButon, null, () => _tarih.Value = _tarih.Value.AddDays(-1), 40));
        akis.Controls.Add(B("Bugün", UiTema.Vurgu, UiTema.VurguKoyu, () => _tarih.Value = DateTime.Today, 70));
        akis.Controls.Add(B("▶", UiTema.GriButon, null, () => _tarih.Value = _tarih.Value.AddDays(1), 40));
        _tarih.Margin = new(2, 6, 12, 0);
        akis.Controls.Add(_tarih);
        akis.Controls.Add(SpaUi.BarEtiket("Dakika Aralığı:"));
        // A foreach variable is fresh on each pass, so each lambda keeps its own minute value.
        foreach (var d in new[] { 15, 30, 60 })
        {
            var b = B(d.ToString(), UiTema.GriButon, null, () =>
            {
                // Saves the choice for the next session, repaints the highlight and resizes the
                // grid, since pixels per minute depend on the scale.
                _olcek = d; Ayarlar.Yaz("SpaAjandaOlcek", d);
                OlcekButonlari(); IzgaraBoyutla();
            }, 46);
            b.Tag = d;
            _olcekBtn.Add(b);
            akis.Controls.Add(b);
        }
        _yalnizSecili.Margin = new(8, 10, 0, 0);
        akis.Controls.Add(_yalnizSecili);
        bar.Controls.Add(akis);
        return bar;
    }

    /// <summary>
    /// Highlights the scale button whose Tag equals _olcek and resets the others to gray, then asks
    /// each for a repaint with its new colors.
    /// </summary>
    private void OlcekButonlari()
    {
        foreach (var b in _olcekBtn)
        {
            var sec = (int)b.Tag! == _olcek;
            b.Renk = sec ? UiTema.Marka : UiTema.GriButon;
            b.RenkAlt = sec ? UiTema.MarkaKoyu : null;
            b.UstMetin = sec ? Color.White : UiTema.Metin;
            b.Invalidate();
        }
    }

    // ============================================================
    //  Sol panel — Müşteri (Düzelt, toplam) + İşlem (4) + Kayıt İşlem + Hizmet ızgarası
    // ============================================================
    private Control SolPanel()
    {
        // Docking runs from the last added control: the customer group goes to the very top, the
        // İşlem group below it, Kayıt İşlem at the bottom, the rate strip under İşlem, and the
        // line grid fills the rest.
        var p = new Panel { Dock = DockStyle.Left, Width = 470, BackColor = UiTema.Arkaplan };
        var grp = EmlakUi.Grup("Müşteri Bilgileri", 0, 0, 470, 232);
        grp.Dock = DockStyle.Top;
        grp.Padding = new(6, 18, 6, 6);

        var duzelt = new PosButton
        {
            Text = "Düzelt", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216),
            Size = new(90, 30), Dock = DockStyle.Right
        };
        duzelt.Click += (_, _) => MusteriDuzelt();

        PosButton IB(string t, Color renk, Action tik)
        {
            var o = new PosButton
            {
                Text = t, Renk = renk, RenkAlt = ControlPaint.Dark(renk), Dock = DockStyle.Fill,
                Margin = new(3), Font = new("Segoe UI", 10.5f, FontStyle.Bold)
            };
            o.Click += (_, _) => tik();
            return o;
        }

        var lblSarici = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        // _toplam is added second and docks first at the bottom, leaving _bilgi to fill the space
        // above it.
        lblSarici.Controls.Add(_bilgi); lblSarici.Controls.Add(_toplam);
        grp.Controls.Add(lblSarici);
        // The edit button is added after the wrapper, so it takes the right edge first and the
        // wrapper fills what is left.
        grp.Controls.Add(duzelt);

        var islem = EmlakUi.Grup("İşlem", 0, 0, 470, 118);
        islem.Dock = DockStyle.Top; islem.Padding = new(6, 18, 6, 6);
        var tablo = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = UiTema.Panel
        };
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        tablo.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        tablo.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        tablo.Controls.Add(IB("Ödeme Al", Color.FromArgb(22, 163, 74), OdemeAl), 0, 0);
        tablo.Controls.Add(IB("% İndirim Ver", Color.FromArgb(217, 119, 6), IndirimVer), 1, 0);
        // This button only switches to the Stok ve Hizmetler tab; a line is added when one of the
        // cards there is clicked.
        tablo.Controls.Add(IB("Yeni Hizmet / Ürün Ekle", Color.FromArgb(8, 145, 178), () => _tab.SelectedIndex = 1), 0, 1);
        tablo.Controls.Add(IB("Fiş Yazdır", Color.FromArgb(100, 116, 139), FisYazdir), 1, 1);
        islem.Controls.Add(tablo);

        EmlakUi.GridHazirla(_islemGrid, false);
        // Column order must match the argument order of Rows.Add in FisGoster.
        UretimUi.Kol(_islemGrid, "bas", "Başlangıç", 9, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_islemGrid, "bit", "Bitiş", 8, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_islemGrid, "paket", "Paket", 11, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_islemGrid, "hizmet", "Hizmet / Stok", 20, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_islemGrid, "fiyat", "Birim Fiyat", 10, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_islemGrid, "ind", "İnd%", 6, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_islemGrid, "net", "Net", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_islemGrid, "dvz", "Dvz", 6, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_islemGrid, "gorevli", "Spa Görevli", 12, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_islemGrid, "sure", "Süre", 6, true, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_islemGrid, "tlnet", "TL Net", 10, true, DataGridViewContentAlignment.MiddleRight, "N2");
        // The header row has index -1 and is ignored; a double-click on a data row edits the item
        // under the current row.
        _islemGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) IslemAc(SeciliIslem); };

        PosButton KB(string t, Color renk, Action tik, int w)
        {
            var o = new PosButton
            {
                Text = t, Renk = renk, RenkAlt = ControlPaint.Dark(renk), Size = new(w, UstBaslikYuk), Margin = new(0, 0, 6, 0),
                Font = new("Segoe UI", 9.5f, FontStyle.Bold)
            };
            o.Click += (_, _) => tik();
            return o;
        }

        var kayitKap = EmlakUi.Grup("Kayıt İşlem", 0, 0, 470, 62);
        kayitKap.Dock = DockStyle.Bottom; kayitKap.Padding = new(6, 16, 6, 4);
        var kayit = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = UiTema.Panel, WrapContents = false
        };
        kayit.Controls.Add(KB("İşlem Düzelt", Color.FromArgb(37, 99, 235), () => IslemAc(SeciliIslem), 130));
        kayit.Controls.Add(KB("İşlem Sil", Color.FromArgb(220, 38, 38), () => IslemSil(SeciliIslem), 110));
        kayit.Controls.Add(KB("Vazgeç", Color.FromArgb(100, 116, 139), Vazgec, 110));
        kayitKap.Controls.Add(kayit);

        p.Controls.Add(_islemGrid);
        p.Controls.Add(_kurSerit);
        p.Controls.Add(kayitKap);
        p.Controls.Add(islem);
        p.Controls.Add(grp);
        return p;
    }

    /// <summary>
    /// Maps the current grid row to a line item by index; returns null when there is no current row
    /// or the index falls outside _islemler.
    /// </summary>
    private Spa.SpaIslem? SeciliIslem
    {
        get
        {
            var r = _islemGrid.CurrentRow;
            return r is not null && r.Index >= 0 && r.Index < _islemler.Count ? _islemler[r.Index] : null;
        }
    }

    // ============================================================
    //  Sağ panel — Ajanda / Stok ve Hizmetler / Tüm Satışlar
    // ============================================================
    private Control SagPanel()
    {
        // ---------------- Ajanda ----------------
        var gun = new TabPage("Ajanda") { BackColor = UiTema.Panel };
        // The agenda panel sits inside an auto-scrolling container, so a size larger than the
        // viewport, set by IzgaraBoyutla, shows scrollbars.
        _izgaraKap.Controls.Add(_izgara);
        gun.Controls.Add(_izgaraKap);

        // ---------------- Stok ve Hizmetler ----------------
        var hizmet = new TabPage("Stok ve Hizmetler") { BackColor = UiTema.Arkaplan };
        var gruplar = new GroupBox
        {
            Text = "Gruplar", Dock = DockStyle.Right, Width = 230, Font = new("Segoe UI", 9, FontStyle.Bold),
            ForeColor = UiTema.Vurgu, BackColor = UiTema.Panel, Padding = new(6, 18, 6, 6)
        };
        var tum = new PosButton { Text = "Tümünü Göster", Dock = DockStyle.Top, Height = 36, Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216) };
        // Clears the group selection and the search text so KartlariYukle queries with group 0 and
        // an empty filter.
        tum.Click += (_, _) => { _grupLb.ClearSelected(); _hizmetAra.Text = ""; KartlariYukle(); };
        _grupLb.SelectedIndexChanged += (_, _) => KartlariYukle();
        // Enter runs the search; SuppressKeyPress stops the key from reaching the text box.
        _hizmetAra.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; KartlariYukle(); } };

        PosButton SB(string x, Color renk, Action tik, int w)
        {
            var o = new PosButton
            {
                Text = x, Renk = renk, RenkAlt = ControlPaint.Dark(renk), Size = new(w, 38), Margin = new(8, 2, 0, 0),
                Font = new("Segoe UI", 9.5f, FontStyle.Bold)
            };
            o.Click += (_, _) => tik();
            return o;
        }

        // Reverse docking again: the search box ends up at the very top, then the type combo and
        // the show-all button, with the price-type combo at the bottom and the group list filling
        // the middle.
        gruplar.Controls.Add(_grupLb);
        gruplar.Controls.Add(_fiyatCb);
        gruplar.Controls.Add(tum);
        gruplar.Controls.Add(_turCb);
        gruplar.Controls.Add(_hizmetAra);
        hizmet.Controls.Add(_kartlar);
        hizmet.Controls.Add(gruplar);

        // ---------------- Tüm Satışlar ----------------
        var tum2 = new TabPage("Tüm Satışlar") { BackColor = UiTema.Arkaplan };
        var filtre = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel,
            WrapContents = false, Padding = new(6, 4, 6, 0)
        };
        filtre.Controls.Add(SpaUi.BarEtiket("Tür:"));
        filtre.Controls.Add(_satisDurum);
        filtre.Controls.Add(_st1);
        filtre.Controls.Add(_st2);
        filtre.Controls.Add(SB("Filtrele", Color.FromArgb(37, 99, 235), SatislariYukle, 100));
        filtre.Controls.Add(SB("Satışı Aç", Color.FromArgb(22, 163, 74), SatisiAc, 110));
        filtre.Controls.Add(SB("Satış İptal", Color.FromArgb(220, 38, 38), SatisIptal, MinSutunGen));
        _satisDurum.SelectedIndexChanged += (_, _) => SatislariYukle();

        EmlakUi.GridHazirla(_satisGrid, false);
        // One tuple per column: name, header, width value, alignment and format; the order must
        // match the Rows.Add call in SatislariYukle.
        foreach (var (ad, baslik, g, h, bicim) in new (string, string, int, DataGridViewContentAlignment, string?)[]
                 {
                     ("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter, null),
                     ("saat", "Saat", 6, DataGridViewContentAlignment.MiddleCenter, null),
                     ("mekan", "Mekan", 10, DataGridViewContentAlignment.MiddleLeft, null),
                     ("satisci", "Satış Yapan", 11, DataGridViewContentAlignment.MiddleLeft, null),
                     ("oda", "Oda No", 6, DataGridViewContentAlignment.MiddleLeft, null),
                     ("misafir", "Ad Soyad", 16, DataGridViewContentAlignment.MiddleLeft, null),
                     ("not", "Not", 14, DataGridViewContentAlignment.MiddleLeft, null),
                     ("kisi", "Kişi", 5, DataGridViewContentAlignment.MiddleRight, null),
                     ("tutar", "Tutar", 9, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("ind", "%ind", 6, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("net", "Net Tutar", 9, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("dvz", "Dvz", 5, DataGridViewContentAlignment.MiddleCenter, null),
                     ("nettl", "TL Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("kapandi", "Kapandı", 6, DataGridViewContentAlignment.MiddleCenter, null),
                     ("nakit", "Nakit", 8, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("kk", "Kredi Kartı", 8, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("ticket", "Diğer", 7, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("acik", "Açık Hesap", 8, DataGridViewContentAlignment.MiddleRight, "N2"),
                     ("cari", "Cari Hesap", 12, DataGridViewContentAlignment.MiddleLeft, null)
                 })
            UretimUi.Kol(_satisGrid, ad, baslik, g, true, h, bicim);
        // A single click makes the sale the active one and lists its payments; a double-click runs
        // the same open logic as the Satışı Aç button.
        _satisGrid.CellClick += (_, e) => { if (e.RowIndex >= 0) SatisSecildi(); };
        _satisGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) SatisiAc(); };

        var alinan = new GroupBox
        {
            Text = "Alınan", Dock = DockStyle.Bottom, Height = 190, Font = new("Segoe UI", 9, FontStyle.Bold),
            ForeColor = UiTema.Vurgu, BackColor = UiTema.Panel, Padding = new(6, 18, 6, 6)
        };
        EmlakUi.GridHazirla(_odemeGrid, false);
        UretimUi.Kol(_odemeGrid, "zaman", "Tarih/Saat", 14, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_odemeGrid, "not", "Ödeme Not", 12, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_odemeGrid, "tur", "Ödeme Türü", 14, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_odemeGrid, "kasiyer", "Kasiyer", 12, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_odemeGrid, "tutar", "Tutar", 11, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_odemeGrid, "kur", "Kur", 8, true, DataGridViewContentAlignment.MiddleRight, "N4");
        UretimUi.Kol(_odemeGrid, "dvz", "Doviz", 6, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_odemeGrid, "tl", "TL Tutar", 11, true, DataGridViewContentAlignment.MiddleRight, "N2");
        alinan.Controls.Add(_odemeGrid);

        tum2.Controls.Add(_satisGrid);
        tum2.Controls.Add(alinan);
        tum2.Controls.Add(filtre);

        _tab.TabPages.Add(gun);
        _tab.TabPages.Add(hizmet);
        _tab.TabPages.Add(tum2);
        // Tabs load when shown: the card list only while it is empty, the sales list every time
        // its tab opens, and the agenda every time it becomes visible again.
        _tab.SelectedIndexChanged += (_, _) =>
        {
            if (_tab.SelectedIndex == 1 && _kartlar.Controls.Count == 0) KartlariYukle();
            else if (_tab.SelectedIndex == 2) SatislariYukle();
            else if (_tab.SelectedIndex == 0) AjandaYenile();
        };
        return _tab;
    }

    // ============================================================
    //  Aktif satış
    // ============================================================
    private void FisYukle(int fisId)
    {
        try { _fis = SpaServis.FisGetir(fisId); _islemler = _fis is null ? new() : SpaServis.Islemler(fisId); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); _fis = null; _islemler = new(); }
        FisGoster();
        if (_yalnizSecili.Checked) AjandaYenile(); else _izgara.Invalidate();
    }

    /// <summary>
    /// Does nothing when no sale is active.
    /// </summary>
    private void FisYenile() { if (_fis is not null) FisYukle(_fis.Id); }

    /// <summary>
    /// Also resets _yeniSatisId so a later Vazgec cannot cancel the sale that was just dropped.
    /// </summary>
    private void FisTemizle()
    {
        _fis = null; _islemler = new(); _yeniSatisId = 0;
        FisGoster(); AjandaYenile();
    }

    /// <summary>
    /// Writes the header text and totals, then rebuilds the line grid in _islemler order, which
    /// keeps SeciliIslem's index mapping valid, and finally rebuilds the rate strip.
    /// </summary>
    private void FisGoster()
    {
        var f = _fis;
        if (f is null)
        {
            _bilgi.Text = "Satış seçili değil.\n\n• Yeni satış için üstteki “Yeni Satış”.\n" +
                          "• Mevcut satış için ajandadaki bir bloğa ya da “Tüm Satışlar”dan bir satışa tıklayın.";
            _toplam.Text = "";
        }
        else
        {
            // A cancelled sale shows only the cancel flag even if it is also closed.
            var bayrak = f.Iptal ? "  [İPTAL]" : f.Kapandi ? "  [KAPANDI]" : "";
            _bilgi.Text =
                $"Satış No: {f.Id}{bayrak}\n" +
                $"Tarih: {f.Tarih:dd.MM.yyyy}  {f.Saat:HH:mm}      Kişi: {f.Kisi}\n" +
                $"Ad Soyad: {f.Misafir}\n" +
                $"Oda No: {f.OdaNo}      Telefon: {f.Tel}\n" +
                $"Mekan: {f.MekanAdi}      Otel: {f.OtelAdi}\n" +
                $"Satış Personeli: {f.SatisciAdi}\n" +
                (f.CariAdi.Length > 0 ? $"Cari Hesap: {f.CariAdi}\n" : "") +
                (f.Aciklama.Length > 0 ? $"Not: {f.Aciklama}" : "");
            // Shows the values stored on the sale without computing them; for example Tutar 1000,
            // Net 900 and NetTl 900 in TL appear as "Toplam 1.000,00 … Net 900,00 … = 900,00 TL".
            _toplam.Text = $"Toplam {f.Tutar.ToString("N2", Tr)} {f.Doviz}   İnd %{f.IndOran:0.##}   Net {f.NetTutar.ToString("N2", Tr)} {f.Doviz}   =   {f.NetTl.ToString("N2", Tr)} TL";
            // Closed sales get a red totals bar, open ones green.
            _toplam.BackColor = f.Kapandi ? Color.FromArgb(254, 226, 226) : Color.FromArgb(220, 252, 231);
            _toplam.ForeColor = f.Kapandi ? Color.FromArgb(153, 27, 27) : Color.FromArgb(22, 101, 52);
        }

        _islemGrid.Rows.Clear();
        foreach (var i in _islemler)
        {
            var row = _islemGrid.Rows.Add(i.Baslangic?.ToString("HH:mm") ?? "", i.Bitis?.ToString("HH:mm") ?? "",
                i.PaketAdi, i.HizmetAdi, i.BirimFiyat, i.IndOran, i.Net, i.Doviz, i.GorevliAdi, i.Sure, i.NetTl);
            // Lines already placed on the agenda are drawn blue and bold; a double-click on an
            // empty agenda cell only considers lines that are not.
            if (i.Zamanli)
            {
                var sc = _islemGrid.Rows[row].DefaultCellStyle;
                sc.BackColor = Color.FromArgb(37, 99, 235); sc.ForeColor = Color.White; sc.Font = new("Segoe UI", 9.5f, FontStyle.Bold);
            }
        }
        KurSeridi();
    }

    /// <summary>
    /// Shows the sale's TL net in each currency of SpaServis.Dovizler; for example NetTl 3000 at a
    /// rate of 30 reads 100,00. Currencies with a missing or zero rate are skipped, which also
    /// keeps the division away from zero.
    /// </summary>
    private void KurSeridi()
    {
        _kurSerit.Controls.Clear();
        var f = _fis;
        if (f is null) return;
        foreach (var dvz in SpaServis.Dovizler)
        {
            var kur = dvz == "TL" ? 1m : (_kurlar.TryGetValue(dvz, out var k) ? k : 0m);
            if (kur <= 0) continue;
            var b = new PosButton
            {
                Text = dvz + " " + (f.NetTl / kur).ToString("N2", Tr), Size = new(88, 32), Margin = new(0, 0, 3, 0),
                Renk = Color.FromArgb(51, 65, 85), RenkAlt = Color.FromArgb(30, 41, 59),
                Font = new("Segoe UI", 8f, FontStyle.Bold), TabStop = false
            };
            // The lambda keeps the header from when the strip was built; the strip is rebuilt on
            // every FisGoster, so it follows each reload.
            b.Click += (_, _) =>
            {
                if (f.Kapandi) { Mesaj.Uyari(this, "Kapalı satış düzeltilemez."); return; }
                if (!Mesaj.Onay(this, $"Satırların fiyatı {dvz} dövizine çevrilsin mi? (TL karşılığı korunur)")) return;
                // Converts the sale's line prices to the chosen currency using the current rates,
                // then reloads to show the new values.
                try { SpaServis.FisDovizDegistir(f.Id, dvz, _kurlar); FisYenile(); }
                catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
            };
            _kurSerit.Controls.Add(b);
        }
    }

    /// <summary>
    /// Guard shared by the sale actions: there must be an active sale, it must not be cancelled,
    /// and when acikOlmali is true it must also not be closed.
    /// </summary>
    private bool FisVar(bool acikOlmali = false)
    {
        if (_fis is null) { Mesaj.Bilgi(this, "Önce bir satış seçin ya da “Yeni Satış” açın."); return false; }
        if (_fis.Iptal) { Mesaj.Uyari(this, "Bu satış iptal edilmiş."); return false; }
        if (acikOlmali && _fis.Kapandi) { Mesaj.Uyari(this, "Kapalı satış düzeltilemez. (Tüm Satışlar → Satışı Aç)"); return false; }
        return true;
    }

    // ---------------- Yeni satış / Müşteri / Ödeme / İndirim ----------------
    private void YeniSatis()
    {
        var mekanId = (_mekanCb.SelectedItem as SpaMekan)?.Id ?? 0;
        using var f = new SpaFisGirisForm(null, mekanId);
        if (f.ShowDialog(this) != DialogResult.OK || f.KayitliId <= 0) return;
        _yeniSatisId = f.KayitliId;
        FisYukle(f.KayitliId);
        _tab.SelectedIndex = 1;
    }

    /// <summary>
    /// Passing the loaded sale lets the entry form edit it; the agenda is refreshed because the
    /// guest details appear in the block labels.
    /// </summary>
    private void MusteriDuzelt()
    {
        if (!FisVar()) return;
        using var f = new SpaFisGirisForm(_fis, 0);
        if (f.ShowDialog(this) == DialogResult.OK) { FisYenile(); AjandaYenile(); }
    }

    /// <summary>
    /// When the payment dialog reports the sale closed, the active sale is cleared; otherwise the
    /// sale is reloaded, whether the dialog returned OK or was cancelled.
    /// </summary>
    private void OdemeAl()
    {
        if (!FisVar()) return;
        if (_islemler.Count == 0) { Mesaj.Bilgi(this, "Satışta hizmet yok."); return; }
        using var f = new SpaOdemeForm(_fis!);
        if (f.ShowDialog(this) == DialogResult.OK)
        {
            if (f.Kapandi) FisTemizle(); else FisYenile();
        }
        else FisYenile();
    }

    /// <summary>
    /// Discounts need an open sale with at least one line.
    /// </summary>
    private void IndirimVer()
    {
        if (!FisVar(true)) return;
        if (_islemler.Count == 0) { Mesaj.Bilgi(this, "Satışta hizmet yok."); return; }
        using var f = new SpaIndirimForm(_fis!);
        if (f.ShowDialog(this) == DialogResult.OK) FisYenile();
    }

    private void FisYazdir()
    {
        if (!FisVar()) return;
        // Payments are read fresh for the printout instead of being taken from the payment grid.
        try { SpaFisYazdir.Yazdir(this, _fis!, _islemler, SpaServis.Odemeler(_fis!.Id)); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
    }

    // ---------------- Satırdaki işlem (düzelt / sil / vazgeç) ----------------
    private void IslemAc(SpaIslem? x)
    {
        if (x is null) return;
        using var f = new SpaIslemForm(x, _kurlar);
        if (f.ShowDialog(this) == DialogResult.OK) { FisYukle(x.SpaFisId); AjandaYenile(); }
    }

    /// <summary>
    /// Deletion needs an open sale and a confirmation; the sale and agenda are reloaded even when
    /// the delete call fails.
    /// </summary>
    private void IslemSil(SpaIslem? x)
    {
        if (x is null || !FisVar(true)) return;
        if (!Mesaj.Onay(this, $"“{x.HizmetAdi}” işlemi satıştan silinsin mi?")) return;
        try { SpaServis.IslemSil(x.Id); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
        FisYenile(); AjandaYenile();
    }

    /// <summary>
    /// A sale created in this session and still open is cancelled on the server; any other sale is
    /// only dropped from the screen. If the cancel call fails the sale stays loaded.
    /// </summary>
    private void Vazgec()
    {
        if (_fis is null) return;
        if (!Mesaj.Onay(this, "Girilen işlemlerden vazgeçilsin mi?")) return;
        if (_fis.Id == _yeniSatisId && !_fis.Kapandi)
        {
            try { SpaServis.FisVazgec(_fis.Id); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        }
        FisTemizle();
    }

    // ============================================================
    //  Stok ve Hizmetler
    // ============================================================
    private string SeciliTur => _turCb.SelectedIndex switch { 1 => "Hammadde", 2 => "Mamul", _ => "HIZMET" };

    /// <summary>
    /// Reloads the group list for the current type and then the cards; clearing the items also
    /// clears the selection, so the cards load without a group filter.
    /// </summary>
    private void GruplariYukle()
    {
        try { _gruplar = SpaServis.StokGruplari(SeciliTur); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); _gruplar = new(); }
        _grupLb.Items.Clear();
        foreach (var g in _gruplar) _grupLb.Items.Add(g.Adi);
        KartlariYukle();
    }

    /// <summary>
    /// Queries cards for the type, the selected group (0 when none) and the search text, then
    /// replaces the card buttons; a failed query keeps the old cards.
    /// </summary>
    private void KartlariYukle()
    {
        if (_turCb.SelectedIndex < 0) return;
        var grupId = _grupLb.SelectedIndex >= 0 && _grupLb.SelectedIndex < _gruplar.Count ? _gruplar[_grupLb.SelectedIndex].Id : 0;
        List<SpaStok> liste;
        try { liste = SpaServis.SatisStoklari(SeciliTur, grupId, _hizmetAra.Text); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }

        var renkIdx = Math.Max(0, _fiyatCb.SelectedIndex);
        // Layout is suspended while cards are replaced, so the panel arranges them once at
        // ResumeLayout.
        _kartlar.SuspendLayout();
        foreach (Control c in _kartlar.Controls) c.Dispose();
        _kartlar.Controls.Clear();
        foreach (var s in liste)
        {
            // Package items are purple; otherwise services are cyan and stock items green.
            var renk = s.Paket ? Color.FromArgb(124, 58, 237) : SeciliTur == "HIZMET" ? Color.FromArgb(8, 145, 178) : Color.FromArgb(22, 163, 74);
            // When the chosen price type has no currency, the currency of the first price type is
            // shown.
            var dvz = s.Doviz[renkIdx].Length > 0 ? s.Doviz[renkIdx] : s.Doviz[0];
            var kart = new PosButton
            {
                Text = $"{s.Adi}\n{s.Fiyat[renkIdx].ToString("N2", Tr)} {dvz}" +
                       (s.Sure > 0 ? $"  ·  {s.Sure} dk" : "") + (s.Paket ? "  ·  PAKET" : ""),
                Size = new(176, 82), Margin = new(4), Renk = renk, RenkAlt = ControlPaint.Dark(renk),
                Font = new("Segoe UI", 9.5f, FontStyle.Bold), TabStop = false
            };
            // Each card keeps its own SpaStok, so a click adds exactly that item.
            kart.Click += (_, _) => HizmetEkle(s);
            _kartlar.Controls.Add(kart);
        }
        _kartlar.ResumeLayout();
    }

    /// <summary>
    /// The price type is 1-based: with the second price type selected, tur is 2 and s.Fiyat[1] is
    /// checked. When that price is zero or below, the user enters one; otherwise 0 is sent as the
    /// price.
    /// </summary>
    private void HizmetEkle(SpaStok s)
    {
        if (!FisVar(true)) return;
        var tur = Math.Max(0, _fiyatCb.SelectedIndex) + 1;
        decimal fiyat = 0;
        if (s.Fiyat[tur - 1] <= 0)
        {
            var sorulan = AdetNumpadDialog.SorFiyat(this, "Fiyat", $"{s.Adi} — lütfen fiyat girin");
            // Cancelling the dialog (null) or entering a non-positive price adds nothing.
            if (sorulan is null or <= 0) return;
            fiyat = sorulan.Value;
        }
        try { SpaServis.HizmetEkle(_fis!.Id, s, tur, fiyat, _kurlar); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        FisYenile();
    }

    // ============================================================
    //  Tüm Satışlar
    // ============================================================
    private void SatislariYukle()
    {
        try { _satislar = SpaServis.Fisler(_st1.Value.Date, _st2.Value.Date, Math.Max(0, _satisDurum.SelectedIndex)); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        _satisGrid.Rows.Clear();
        foreach (var f in _satislar)
        {
            var row = _satisGrid.Rows.Add(f.Tarih.ToString("dd.MM.yyyy"), f.Saat?.ToString("HH:mm") ?? "",
                f.Mekan, f.Satisci, f.OdaNo, f.Misafir, f.Aciklama, f.Kisi, f.Tutar, f.IndOran, f.Net, f.Doviz,
                f.NetTl, f.Kapandi ? "Evet" : "", f.Nakit, f.KKarti, f.Ticket, f.Acik, f.Cari);
            // Rows with Sil equal to -2 are the ones SatisiAc and SatisIptal treat as cancelled
            // and are shown red; closed sales are gray.
            if (f.Sil == -2) _satisGrid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(220, 38, 38);
            else if (f.Kapandi) _satisGrid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(100, 116, 139);
        }
        _odemeGrid.Rows.Clear();
    }

    private SpaFisOzet? SeciliSatis
    {
        get
        {
            var r = _satisGrid.CurrentRow;
            return r is not null && r.Index >= 0 && r.Index < _satislar.Count ? _satislar[r.Index] : null;
        }
    }

    /// <summary>
    /// Makes the clicked sale active and lists its payments; an error while reading payments is
    /// ignored and the payment grid stays empty.
    /// </summary>
    private void SatisSecildi()
    {
        var f = SeciliSatis;
        if (f is null) return;
        FisYukle(f.Id);
        _odemeGrid.Rows.Clear();
        try
        {
            foreach (var o in SpaServis.Odemeler(f.Id))
                _odemeGrid.Rows.Add(o.Zaman.ToString("dd.MM.yyyy HH:mm"), o.Aciklama, o.Tur, o.Kasiyer, o.Tutar, o.Kur, o.Doviz, o.Tl);
        }
        catch { }
    }

    /// <summary>
    /// Cancelled sales are refused; a closed sale is reopened on the server after confirmation. The
    /// agenda tab is then shown, and its change handler refreshes the agenda.
    /// </summary>
    private void SatisiAc()
    {
        var f = SeciliSatis;
        if (f is null) return;
        if (f.Sil == -2) { Mesaj.Uyari(this, "İptal edilmiş satış açılamaz — önce iptali geri alın."); return; }
        if (f.Kapandi)
        {
            if (!Mesaj.Onay(this, "Kapalı satış düzeltmek için açılsın mı?")) return;
            try { SpaServis.FisAc(f.Id); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        }
        FisYukle(f.Id);
        _tab.SelectedIndex = 0;
    }

    /// <summary>
    /// Toggles cancellation: a cancelled sale is restored, any other one cancelled. If it is the
    /// active sale, the sale panel is cleared before the list is reloaded.
    /// </summary>
    private void SatisIptal()
    {
        var f = SeciliSatis;
        if (f is null) return;
        var iptalli = f.Sil == -2;
        if (!Mesaj.Onay(this, iptalli ? "İptal kayıt geri alınacaktır." : "Seçili satış iptal edilecektir.")) return;
        try { SpaServis.FisIptalDegistir(f.Id, !iptalli); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        if (_fis?.Id == f.Id) FisTemizle();
        SatislariYukle();
    }

    // ============================================================
    //  Ajanda veri + çizim
    // ============================================================
    private void AjandaYenile()
    {
        try
        {
            var mekanId = (_mekanCb.SelectedItem as SpaMekan)?.Id ?? 0;
            _gorevliler = SpaServis.Gorevliler(KayitDurum.Aktif, mekanId, true);
            _ajanda = SpaServis.AjandaKayitlari(_tarih.Value.Date, _yalnizSecili.Checked && _fis is not null ? _fis.Id : 0);

            // The opening hour is taken without its minutes, and the closing time is rounded up to
            // a full hour: a venue open 09:30–20:30 shows 9 to 21.
            _basSaat = (_mekanCb.SelectedItem as SpaMekan)?.Acilis is { } ac ? ac.Hours : 9;
            _bitSaat = (_mekanCb.SelectedItem as SpaMekan)?.Kapanis is { } ka ? (ka.Minutes > 0 ? ka.Hours + 1 : ka.Hours) : 21;
            // A closing time at or before opening, such as 02:00 after 10:00, falls back to twelve
            // hours after opening, capped at 24; here 22.
            if (_bitSaat <= _basSaat) _bitSaat = Math.Min(24, _basSaat + 12);
            foreach (var i in _ajanda)
            {
                // Entries starting earlier on this date pull the start hour back; an entry ending
                // on a later date stretches the grid to 24.
                if (i.Baslangic is { } b && b.Date == _tarih.Value.Date) _basSaat = Math.Min(_basSaat, b.Hour);
                if (i.Bitis is { } e) _bitSaat = Math.Max(_bitSaat, e.Date > _tarih.Value.Date ? 24 : (e.Minute > 0 ? e.Hour + 1 : e.Hour));
            }
            // The range is at least one hour and never past midnight.
            _bitSaat = Math.Min(24, Math.Max(_bitSaat, _basSaat + 1));
        }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
        IzgaraBoyutla();
    }

    /// <summary>
    /// Height of the agenda in minutes, e.g. 9 to 21 gives 720.
    /// </summary>
    private int ToplamDakika => (_bitSaat - _basSaat) * 60;

    /// <summary>
    /// Fits the agenda height into the viewport but never lets a row be shorter than 28 pixels.
    /// With a 700-pixel viewport, 720 minutes and a 30-minute scale, (700−34)/720 ≈ 0.925 is below
    /// 28/30 ≈ 0.933, so 0.933 wins and the grid becomes about 708 pixels tall. The width is at
    /// least 56 + 120 per staff member, so 10 staff need 1256 pixels.
    /// </summary>
    private void IzgaraBoyutla()
    {
        var genislik = Math.Max(200, _izgaraKap.ClientSize.Width);
        var yukseklik = Math.Max(200, _izgaraKap.ClientSize.Height);
        var min = 28f / _olcek;
        // Math.Max(60, …) keeps the divisor at least an hour's worth of minutes.
        _pxDakika = Math.Max((float)(yukseklik - UstBaslikYuk) / Math.Max(60, ToplamDakika), min);
        var toplamYuk = UstBaslikYuk + (int)Math.Ceiling(ToplamDakika * _pxDakika) + 2;
        var w = Math.Max(genislik, SolSutunGen + Math.Max(1, _gorevliler.Count) * MinSutunGen);
        // When the grid is taller than the viewport, the vertical scrollbar's width is taken off
        // so that scrollbar alone does not force a horizontal one.
        _izgara.Size = new(w - (toplamYuk > yukseklik ? SystemInformation.VerticalScrollBarWidth : 0), toplamYuk);
        _izgara.Invalidate();
    }

    /// <summary>
    /// Closed sales and one label code are red; two other codes are green and blue, and every other
    /// code, including the "Bekliyor" value written by BlokMenu, is amber.
    /// </summary>
    private static (Color Arka, Color Sinir) Renk(SpaIslem x)
    {
        if (x.FisKapandi || x.LabelColor == 1510596) return (Color.FromArgb(220, 38, 38), Color.FromArgb(153, 27, 27));
        return x.LabelColor switch
        {
            6610596 => (Color.FromArgb(22, 163, 74), Color.FromArgb(21, 128, 61)),
            9910596 => (Color.FromArgb(30, 64, 175), Color.FromArgb(30, 58, 138)),
            _ => (Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14))
        };
    }

    /// <summary>
    /// Paints in layers: header and off-hours shading per column, then the time lines, the
    /// current-time line, the entries, and the drag preview on top. Both hit lists are cleared
    /// first and refilled as things are drawn.
    /// </summary>
    private void Izgara_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        _bloklar.Clear();
        _sutunlar.Clear();
        var w = _izgara.Width;
        var h = _izgara.Height;
        g.Clear(UiTema.Panel);

        using var fBas = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        using var fSaat = new Font("Segoe UI", 8.5f);
        using var fBlok = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var kalem = new Pen(UiTema.Cizgi);
        using var kesik = new Pen(Color.FromArgb(60, UiTema.Cizgi)) { DashStyle = DashStyle.Dot };
        using var ftm = new SolidBrush(UiTema.MetinSoluk);

        // With no staff only a hint is drawn; the hit lists stay empty, so clicks and drags find
        // nothing.
        if (_gorevliler.Count == 0)
        {
            using var fB = new Font("Segoe UI", 11f, FontStyle.Bold);
            g.DrawString("Ajandada gösterilecek görevli yok — “Spa Görevlileri”nde görevli ekleyip " +
                         "“Ajandada Göster” ve “Aktif Çalışıyor” işaretleyin (mekan filtresine de bakın).",
                fB, ftm, new RectangleF(20, 20, w - 40, 80));
            return;
        }
        // Width left after the time column is split evenly, as a float so the columns together
        // fill the width.
        var sutun = (float)(w - SolSutunGen) / _gorevliler.Count;

        for (int i = 0; i < _gorevliler.Count; i++)
        {
            var gor = _gorevliler[i];
            var bas = new RectangleF(SolSutunGen + i * sutun, 0, sutun, UstBaslikYuk);
            using (var fb = new SolidBrush(UiTema.Marka)) g.FillRectangle(fb, bas);
            using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                g.DrawString(gor.Adi, fBas, Brushes.White, bas, fmt);
            g.DrawLine(kalem, bas.X, 0, bas.X, h);
            // Column areas are stored as integers and start below the header.
            _sutunlar.Add((new((int)bas.X, UstBaslikYuk, (int)sutun, h - UstBaslikYuk), gor.Id));

            // Görevlinin çalışma saatleri dışındaki kısım hafif grileştirilir
            if (gor.Baslangic is { } gb && gor.Bitis is { } ge)
                using (var dis = new SolidBrush(Color.FromArgb(25, 100, 116, 139)))
                {
                    var ustY = 34f + (float)((gb.TotalMinutes - _basSaat * 60) * _pxDakika);
                    var altY = 34f + (float)((ge.TotalMinutes - _basSaat * 60) * _pxDakika);
                    if (ustY > 34f) g.FillRectangle(dis, bas.X + 1, 34, sutun - 1, ustY - 34);
                    if (altY < h) g.FillRectangle(dis, bas.X + 1, altY, sutun - 1, h - altY);
                }
        }

        // Yatay saat çizgileri
        for (int dk = 0; dk <= ToplamDakika; dk += _olcek)
        {
            var y = 34f + dk * _pxDakika;
            var saatBasi = dk % 60 == 0;
            g.DrawLine(saatBasi ? kalem : kesik, saatBasi ? 0 : SolSutunGen, y, w, y);
            if (saatBasi) g.DrawString($"{(_basSaat + dk / 60) % 24:00}:00", fSaat, ftm, 4, y + 2);
            else if (_olcek < 60 && _pxDakika * _olcek >= 18) g.DrawString($":{dk % 60:00}", fSaat, ftm, 22, y + 1);
        }

        // Şimdiki an (bugün ise)
        if (_tarih.Value.Date == DateTime.Today)
        {
            var y = 34f + (float)((DateTime.Now - DateTime.Today.AddHours(_basSaat)).TotalMinutes * _pxDakika);
            if (y > 34 && y < h)
                using (var p = new Pen(Color.FromArgb(220, 38, 38), 2)) g.DrawLine(p, SolSutunGen, y, w, y);
        }

        // Kayıtlar
        foreach (var i in _ajanda)
        {
            // Entries whose staff member has no column, for example after a venue filter, and
            // entries without a start time are skipped.
            var col = _gorevliler.FindIndex(gr => gr.Id == i.GorevliId);
            if (col < 0 || i.Baslangic is not { } bd) continue;
            // The end is taken from Bitis only when it is after the start; otherwise the duration,
            // or 30 minutes when none is set, is added to the start.
            var bit = i.Bitis is { } bt && bt > bd ? bt : bd.AddMinutes(i.Sure > 0 ? i.Sure : 30);
            var yBas = 34f + (float)((bd - _tarih.Value.Date.AddHours(_basSaat)).TotalMinutes * _pxDakika);
            var yBit = 34f + (float)((bit - _tarih.Value.Date.AddHours(_basSaat)).TotalMinutes * _pxDakika);
            // Blocks are at least 20 pixels tall so short entries stay readable and easy to click.
            var dikd = new RectangleF(SolSutunGen + col * sutun + 2, yBas + 1, sutun - 4, Math.Max(20, yBit - yBas - 2));
            var (arka, sinir) = Renk(i);
            // Entries of the active sale get a thick white border instead of their status border.
            var secili = _fis is not null && i.SpaFisId == _fis.Id;
            using (var fb = new SolidBrush(arka)) g.FillRectangle(fb, dikd);
            using (var p = new Pen(secili ? Color.White : sinir, secili ? 3f : 1.5f)) g.DrawRectangle(p, dikd.X, dikd.Y, dikd.Width, dikd.Height);
            var etiket = $"{bd:HH:mm}-{bit:HH:mm}  {(i.OdaNo.Length > 0 ? i.OdaNo + " / " : "")}{i.Misafir}\n{(i.Aciklama.Length > 0 ? i.Aciklama : i.HizmetAdi)}";
            using var fmt = new StringFormat { Trimming = StringTrimming.EllipsisCharacter };
            g.DrawString(etiket, fBlok, Brushes.White, new RectangleF(dikd.X + 4, dikd.Y + 2, dikd.Width - 8, dikd.Height - 4), fmt);
            // Stored with rounded coordinates so BlokBul and the mouse handlers hit what was
            // drawn.
            _bloklar.Add((Rectangle.Round(dikd), i));
        }

        // Sürükleme önizlemesi (mavi, transparan)
        if (_surukluyor && _surukle is not null && _hedefGorevli is { } hg && _hedefBaslangic is { } hb)
        {
            var col = _gorevliler.FindIndex(gr => gr.Id == hg);
            var sure = _surukle.Bitis is { } be && be > _surukle.Baslangic ? (int)(be - _surukle.Baslangic!.Value).TotalMinutes : (_surukle.Sure > 0 ? _surukle.Sure : 30);
            if (col >= 0)
            {
                var y = 34f + (float)((hb - _tarih.Value.Date.AddHours(_basSaat)).TotalMinutes * _pxDakika);
                var dikd = new RectangleF(SolSutunGen + col * sutun + 2, y, sutun - 4, Math.Max(20, sure * _pxDakika));
                using (var fb = new SolidBrush(Color.FromArgb(150, 37, 99, 235))) g.FillRectangle(fb, dikd);
                using var p = new Pen(Color.White, 2) { DashStyle = DashStyle.Dash };
                g.DrawRectangle(p, dikd.X, dikd.Y, dikd.Width, dikd.Height);
                using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString($"{hb:HH:mm}-{hb.AddMinutes(sure):HH:mm}", fBlok, Brushes.White, dikd, fmt);
            }
        }
    }

    /// <summary>
    /// Searches from the last painted block, so the topmost block wins where blocks overlap.
    /// </summary>
    private SpaIslem? BlokBul(Point p)
    {
        for (int i = _bloklar.Count - 1; i >= 0; i--)
            if (_bloklar[i].Rect.Contains(p)) return _bloklar[i].Islem;
        return null;
    }

    /// <summary>
    /// Turns a point into a staff id and a time snapped to the scale. With a 09:00 start, a
    /// 30-minute scale and 1 pixel per minute, Y = 134 gives 100 minutes, which rounds to 90 and
    /// yields 10:30. The clamp keeps the start at or before the last row, and a point above the
    /// body becomes minute 0.
    /// </summary>
    private (int Gorevli, DateTime Zaman)? HucreBul(Point p, int ofsetY = 0)
    {
        if (p.X < SolSutunGen) return null;
        foreach (var (rect, gId) in _sutunlar)
            if (p.X >= rect.Left && p.X < rect.Right)
            {
                var dk = (int)((p.Y - ofsetY - UstBaslikYuk) / _pxDakika);
                dk = (int)Math.Round((double)dk / _olcek) * _olcek;
                dk = Math.Clamp(dk, 0, Math.Max(0, ToplamDakika - _olcek));
                return (gId, _tarih.Value.Date.AddHours(_basSaat).AddMinutes(dk));
            }
        return null;
    }

    /// <summary>
    /// Ignores the click that follows a finished drag. Otherwise it loads the block's sale when it
    /// is not already active, selects the matching line in the left grid, and opens the context
    /// menu for a right click.
    /// </summary>
    private void Izgara_MouseClick(object? sender, MouseEventArgs e)
    {
        if (_dragTamamlandi) { _dragTamamlandi = false; return; }
        var x = BlokBul(e.Location);
        if (x is null) return;
        if (_fis?.Id != x.SpaFisId) FisYukle(x.SpaFisId);
        var index = _islemler.FindIndex(i => i.Id == x.Id);
        if (index >= 0 && index < _islemGrid.Rows.Count) _islemGrid.CurrentCell = _islemGrid.Rows[index].Cells[0];

        if (e.Button == MouseButtons.Right) BlokMenu(x, e.Location);
    }

    /// <summary>
    /// Builds a fresh context menu for one entry; "İşlemi Aç" reads the item again by id so the
    /// editor does not work from the painted copy.
    /// </summary>
    private void BlokMenu(SpaIslem x, Point p)
    {
        var m = new ContextMenuStrip { Font = new("Segoe UI", 10.5f) };
        m.Items.Add("İşlemi Aç", null, (_, _) => IslemAc(SpaServis.IslemGetir(x.Id)));
        m.Items.Add("Satış Fişini Aç", null, (_, _) => FisYukle(x.SpaFisId));
        m.Items.Add(new ToolStripSeparator());
        // Adds a status item that writes the given code and refreshes the agenda, so the block
        // changes color through the Renk method; closed sales are refused.
        void Renk(string t, int renk)
            => m.Items.Add(t, null, (_, _) =>
            {
                if (x.FisKapandi) { Mesaj.Uyari(this, "Kapalı satış."); return; }
                try { SpaServis.IslemDurumYaz(x.Id, renk); AjandaYenile(); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
            });
        Renk("Başladı", 6610596);
        Renk("Bekliyor", 536870912);
        Renk("Bitti", 9910596);
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Ajandadan Kaldır (rezervasyon sil)", null, (_, _) =>
        {
            if (!Mesaj.Onay(this, "Seçili işlem ajandadan kaldırılsın mı? (satışta kalır)")) return;
            try { SpaServis.IslemAjandadanKaldir(x.Id); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
            FisYenile(); AjandaYenile();
        });
        m.Items.Add("İşlem Sil", null, (_, _) =>
        {
            if (!Mesaj.Onay(this, "Seçili işlem ajandadan ve satıştan silinsin mi?")) return;
            try { SpaServis.IslemSil(x.Id); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
            FisYenile(); AjandaYenile();
        });
        // Disposal is posted with BeginInvoke, so the menu is not disposed while the closing and
        // item-click processing is still running.
        m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
        m.Show(_izgara, p);
    }

    /// <summary>
    /// A double-click on a block opens its editor. On an empty cell it schedules a line of an open,
    /// not cancelled sale at the snapped time: the selected line if it is not yet scheduled,
    /// otherwise the first unscheduled line.
    /// </summary>
    private void Izgara_MouseDoubleClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var x = BlokBul(e.Location);
        if (x is not null) { IslemAc(SpaServis.IslemGetir(x.Id)); return; }

        // Boş hücre: seçili hizmeti oraya yerleştir
        var h = HucreBul(e.Location);
        if (h is null) return;
        if (_fis is null) { Mesaj.Bilgi(this, "Önce “Yeni Satış” açın ya da bir satış seçin; sonra boş hücreye çift tıklayarak hizmeti yerleştirin."); return; }
        if (_fis.Kapandi || _fis.Iptal) { Mesaj.Uyari(this, "Kapalı / iptal satışa ajanda kaydı eklenemez."); return; }
        var sec = SeciliIslem;
        var islem = sec is not null && !sec.Zamanli ? sec : _islemler.FirstOrDefault(i => !i.Zamanli);
        if (islem is null) { Mesaj.Bilgi(this, "Satışta ajandaya yerleştirilecek hizmet yok — önce “Yeni Hizmet / Ürün Ekle”."); return; }
        try { SpaServis.IslemZamanla(islem.Id, h.Value.Gorevli, h.Value.Zaman); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        FisYenile(); AjandaYenile();
    }

    // ---------------- Sürükle-bırak (blok taşıma) ----------------
    private void Izgara_MouseDown(object? sender, MouseEventArgs e)
    {
        _surukle = null; _surukluyor = false;
        if (e.Button != MouseButtons.Left) return;
        foreach (var (rect, x) in _bloklar)
            if (rect.Contains(e.Location))
            {
                if (x.FisKapandi) return;
                _surukle = x; _surukleNokta = e.Location;
                _surukleOffset = new(e.X - rect.X, e.Y - rect.Y);
                return;
            }
    }

    /// <summary>
    /// The drag starts only after the pointer moves 6 pixels or more on either axis, so a plain
    /// click is not taken as a drag; after that every move recomputes the snapped target and
    /// repaints the preview.
    /// </summary>
    private void Izgara_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_surukle is null || e.Button != MouseButtons.Left) return;
        if (!_surukluyor)
        {
            if (Math.Abs(e.X - _surukleNokta.X) < 6 && Math.Abs(e.Y - _surukleNokta.Y) < 6) return;
            _surukluyor = true;
            _izgara.Cursor = Cursors.SizeAll;
        }
        var h = HucreBul(e.Location, _surukleOffset.Height);
        _hedefGorevli = h?.Gorevli;
        _hedefBaslangic = h?.Zaman;
        _izgara.Invalidate();
    }

    /// <summary>
    /// Drag state is reset before anything else. A press without movement returns here and is
    /// handled as a normal click. A real drag saves the new staff and start time unless there is no
    /// target or it equals the current position; the active sale is reloaded only when the moved
    /// entry belongs to it.
    /// </summary>
    private void Izgara_MouseUp(object? sender, MouseEventArgs e)
    {
        if (_surukle is null) return;
        var x = _surukle; var surukluyordu = _surukluyor;
        _surukle = null; _surukluyor = false; _izgara.Cursor = Cursors.Default;
        if (!surukluyordu) return;
        _dragTamamlandi = true;

        if (_hedefGorevli is not { } gor || _hedefBaslangic is not { } bas
            || (gor == x.GorevliId && bas == x.Baslangic)) { _izgara.Invalidate(); return; }

        try { SpaServis.IslemZamanla(x.Id, gor, bas); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
        if (_fis?.Id == x.SpaFisId) FisYenile();
        AjandaYenile();
    }

    /// <summary>
    /// Agenda surface painted entirely in Izgara_Paint; double buffering with all painting in
    /// WM_PAINT avoids flicker, since a drag repaints on every mouse move.
    /// </summary>
    private sealed class IzgaraPanel : Panel
    {
        public IzgaraPanel()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = UiTema.Panel;
        }
    }
}
