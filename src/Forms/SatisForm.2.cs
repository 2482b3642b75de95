/*
 * Builds the sales form's visible controls: the cart grid, a hidden receipt-discount strip, the
 * payment button row and the numpad panel. Each builder configures controls and returns a panel or
 * the grid for the caller to place. _grid, _fisStrip and _numpadBufLbl are existing fields that
 * are configured in place, so calling a builder twice would add the columns, child controls and
 * event handlers again. Most buttons wrap their handler so that focus returns to _barkod after the
 * click, which keeps typed input going to barcode entry.
 */
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class SatisForm : Form
{
    /// <summary>Sepet tablosu; ayarlı sepet yazı boyutu 9-18 arasındaysa kullanılır.</summary>
    private DataGridView SepetGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.BackgroundColor = UiTema.Panel;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        _grid.EnableHeadersVisualStyles = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        int sy = Ayarlar.Tam("SepetYazi", 0);
        // A SepetYazi setting from 9 to 18 inclusive is used as the font size. Any other value
        // falls back to K(10.5f, 9.5f), including the default 0 and out-of-range values such as 8
        // or 20.
        float gY = sy >= 9 && sy <= 18 ? sy : K(10.5f, 9.5f);
        _grid.ColumnHeadersHeight = K(38, 30);
        // Row height scales with the chosen font. With the first arguments (46 and 10.5) and a
        // setting of 14, the height is 46*14/10.5 ≈ 61.3, rounded to 61. At the fallback size the
        // ratio is 1, so the height is K(46, 32) itself.
        _grid.RowTemplate.Height = (int)Math.Round(K(46, 32) * gY / K(10.5f, 9.5f));
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = UiTema.GriButon;
        _grid.Font = new Font("Segoe UI", gY);
        _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        _grid.DefaultCellStyle.SelectionBackColor = UiTema.Vurgu;
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        _grid.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
        _grid.AllowUserToResizeColumns = false;
        // The FillWeights add up to 42+8+12+8+15+15 = 100. Under Fill auto-size mode, each weight
        // is therefore that column's percentage of the grid width.
        var adiCol = new DataGridViewTextBoxColumn { Name = "adi", HeaderText = "Ürün / Hizmet", FillWeight = 42 };
        // UseColumnTextForButtonValue shows "−" on every row whatever the cell holds. Its clicks,
        // like those on the "+" column, arrive through the CellClick handler wired below.
        var eksiCol = new DataGridViewButtonColumn
        {
            Name = "eksi",
            HeaderText = "",
            FillWeight = 8,
            Text = "−",
            UseColumnTextForButtonValue = true,
            FlatStyle = FlatStyle.Flat,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };
        // The "0.###" format shows up to three decimals and drops trailing zeros, so 2 shows as
        // "2" and 1.250 as "1.25". The quantity is drawn half a point larger than the grid font
        // and in bold.
        var mikCol = new DataGridViewTextBoxColumn
        {
            Name = "miktar",
            HeaderText = "Mik.",
            FillWeight = 12,
            DefaultCellStyle =
            {
                Alignment = DataGridViewContentAlignment.MiddleCenter,
                Format = "0.###",
                FormatProvider = Tr,
                Font = new Font("Segoe UI", gY + 0.5f, FontStyle.Bold)
            }
        };
        var ptlCol = new DataGridViewButtonColumn
        {
            Name = "arti",
            HeaderText = "",
            FillWeight = 8,
            Text = "+",
            UseColumnTextForButtonValue = true,
            FlatStyle = FlatStyle.Flat,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };
        // N2 shows two decimals with group separators as the FormatProvider Tr defines them. The
        // total column below uses the same format, but in bold.
        var fioCol = new DataGridViewTextBoxColumn
        {
            Name = "fiyat",
            HeaderText = "TL Fiyat",
            FillWeight = 15,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N2", FormatProvider = Tr }
        };
        var tutCol = new DataGridViewTextBoxColumn
        {
            Name = "tutar",
            HeaderText = "TL Toplam",
            FillWeight = 15,
            DefaultCellStyle =
            {
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Format = "N2",
                FormatProvider = Tr,
                Font = new Font("Segoe UI", gY, FontStyle.Bold)
            }
        };
        // AddRange order is the display order: name, minus button, quantity, plus button, unit
        // price, line total.
        _grid.Columns.AddRange(adiCol, eksiCol, mikCol, ptlCol, fioCol, tutCol);
        _grid.CellClick += GridCellClick;
        // Grid serbest alanına tıklanınca barkod odağı
        _grid.MouseUp += (_, e) => { if (_grid.HitTest(e.X, e.Y).RowIndex < 0) _barkod.Focus(); };
        _grid.CellDoubleClick += GridCellDoubleClick;
        // While _gridYenileniyor is set, the typed buffer is kept. Selection changes raised during
        // that time therefore do not clear it.
        _grid.SelectionChanged += (_, _) => { if (_gridYenileniyor) return; _numpadBuf = ""; NumpadBufGuncelle(); }; // seçim değişince tampon sil
        return _grid;
    }

    /// <summary>
    /// The strip starts hidden and holds a caption, three discount-type chips and the status label
    /// _fisStripLbl in one non-wrapping row. FisChipGuncelle paints the chip objects created here.
    /// </summary>
    private Panel FisStrip()
    {
        _fisStrip.Dock = DockStyle.Fill;
        _fisStrip.BackColor = Color.FromArgb(255, 247, 237);
        _fisStrip.Visible = false; // başlangıçta gizli
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(6, 4, 0, 0) };
        row.Controls.Add(new Label { Text = "FİŞ İND:", AutoSize = true, ForeColor = Color.FromArgb(194, 65, 12), Font = new Font("Segoe UI", 9f, FontStyle.Bold), Margin = new Padding(0, 6, 8, 0) });
        _fcOran = FisChip("% Oran", "oran"); _fcTutar = FisChip("₺ Tutar", "tutar"); _fcSon = FisChip("Son Fiyat", "son");
        row.Controls.Add(_fcOran); row.Controls.Add(_fcTutar); row.Controls.Add(_fcSon);
        _fisStripLbl.AutoSize = true; _fisStripLbl.TextAlign = ContentAlignment.MiddleLeft; _fisStripLbl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); _fisStripLbl.ForeColor = Color.FromArgb(194, 65, 12); _fisStripLbl.Margin = new Padding(14, 6, 0, 0);
        row.Controls.Add(_fisStripLbl);
        _fisStrip.Controls.Add(row);
        return _fisStrip;
    }

    /// <summary>
    /// Each chip passes its own key ("oran", "tutar" or "son") to FisIndirimAc. FisChipGuncelle
    /// compares these same strings with _fisIndTip.
    /// </summary>
    private PosButton FisChip(string metin, string tip)
    {
        var b = new PosButton { Text = metin, Size = new Size(76, 24), Yaricap = 12, Margin = new Padding(2, 3, 2, 0), Font = new Font("Segoe UI", 8f, FontStyle.Bold) };
        b.Click += (_, _) => FisIndirimAc(tip);
        return b;
    }

    private void FisChipGuncelle()
    {
        // An active chip gets an orange fill with a darker second colour and white text. An
        // inactive chip is white, has no second colour and uses dark brown text.
        void Boya(PosButton b, bool aktif)
        {
            b.Renk = aktif ? Color.FromArgb(249, 115, 22) : Color.White;
            b.RenkAlt = aktif ? Color.FromArgb(194, 65, 12) : null;
            b.UstMetin = aktif ? Color.White : Color.FromArgb(120, 53, 15);
        }
        // At most one chip is highlighted. If _fisIndTip matches none of the three keys, for
        // example when it is null, all three are painted inactive.
        Boya(_fcOran, _fisIndTip == "oran"); Boya(_fcTutar, _fisIndTip == "tutar"); Boya(_fcSon, _fisIndTip == "son");
    }

    private Panel OdemeButonlari()
    {
        // Ödeme/aksiyon tuşları
        PosButton B(string txt, Color a, Color b, EventHandler tik)
        {
            var bt = new PosButton { Text = txt, Renk = a, RenkAlt = b, Dock = DockStyle.Fill, Margin = new Padding(2), Font = new Font("Segoe UI", K(13f, 11f), FontStyle.Bold) };
            // The finally block returns focus to the barcode box even if the handler throws; the
            // exception still propagates after that.
            bt.Click += (s, e) => { try { tik(s, e); } finally { _barkod.Focus(); } };
            return bt;
        }
        var strip = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 2) };
        var h = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1 };
        // Five equal 20% columns, one per button, in a single row.
        for (int i = 0; i < 5; i++) h.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
        h.Controls.Add(B("F2 Nakit", Color.FromArgb(16, 185, 129), Color.FromArgb(4, 120, 87), (_, _) => OdemeAc(1, true)), 0, 0);
        // The cash and card buttons differ only in the arguments passed to OdemeAc.
        h.Controls.Add(B("F3 Kart", Color.FromArgb(59, 130, 246), Color.FromArgb(29, 78, 216), (_, _) => OdemeAc(2, false)), 1, 0);
        // The F4, return and actions buttons are kept in fields, unlike the cash and card buttons,
        // so they stay reachable after building.
        _f4Btn = B("F4 Parçalı", Color.FromArgb(168, 85, 247), Color.FromArgb(126, 34, 206), (_, _) => F4Tetikle());
        h.Controls.Add(_f4Btn, 2, 0);
        _iadeBtn = B("F9 Ürün İade", Color.FromArgb(249, 115, 22), Color.FromArgb(194, 65, 12), (_, _) => IadeToggle());
        h.Controls.Add(_iadeBtn, 3, 0);
        _islemlerBtn = B("İŞLEMLER", Color.FromArgb(100, 116, 139), Color.FromArgb(51, 65, 85), (_, _) => IslemlerAc());
        // This only sets the starting state from the cart count at build time. Nothing here
        // updates it when _sepet changes later.
        _islemlerBtn.Enabled = _sepet.Count == 0; // sepetliyken aksiyonlar devre dışı
        h.Controls.Add(_islemlerBtn, 4, 0);
        strip.Controls.Add(h);
        return strip;
    }

    /// <summary>Sayı tuş takımı, modül tuşları ve miktar/fiyat/işlem tuşları.</summary>
    private Panel NumpadPaneli()
    {
        // Num forwards to NumBtn with sil left false.
        PosButton Num(string an) => NumBtn(an);
        PosButton Akt(string txt, Color a, Color b, EventHandler tik)
        {
            var bt = new PosButton { Text = txt, Renk = a, RenkAlt = b, Dock = DockStyle.Fill, Margin = new Padding(2), Font = new Font("Segoe UI", K(12f, 10.5f), FontStyle.Bold) };
            bt.Click += (s, e) => { try { tik(s, e); } finally { _barkod.Focus(); } };
            return bt;
        }
        var np = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Marka, Padding = new Padding(4) };
        // The numpad area is split 54% for digits and the module row, and 46% for action keys.
        var ana = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 }; // sol: sayılar, sağ: işlem tuşları
        ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
        ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
        ana.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        np.Controls.Add(ana);
        // Sol: 3x3 + (0,SİL)(1,0)(2,.)
        var sol = new Panel { Dock = DockStyle.Fill };
        // Four equal rows of a 3-column grid: rows 0 to 2 hold 7-8-9, 4-5-6 and 1-2-3, and row 3
        // holds SİL, 0 and the decimal point.
        var n = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(0, 4, 0, 0) };
        for (int i = 0; i < 3; i++) n.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
        for (int i = 0; i < 4; i++) n.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
        n.Controls.Add(Num("7"), 0, 0); n.Controls.Add(Num("8"), 1, 0); n.Controls.Add(Num("9"), 2, 0);
        n.Controls.Add(Num("4"), 0, 1); n.Controls.Add(Num("5"), 1, 1); n.Controls.Add(Num("6"), 2, 1);
        n.Controls.Add(Num("1"), 0, 2); n.Controls.Add(Num("2"), 1, 2); n.Controls.Add(Num("3"), 2, 2);
        // Only SİL gets the sil styling. Every key, including SİL and ".", sends its own label
        // text to NumpadTikla.
        n.Controls.Add(NumBtn("SİL", true), 0, 3); n.Controls.Add(Num("0"), 1, 3); n.Controls.Add(Num("."), 2, 3);
        // Yazdır + fiyat/stok güncelle modülü
        _yazdirBtn = ModChip("Yazdır Pasif", YazdirToggle);
        YazdirGorunum();
        var btnFiyat = ModChip("Fiyat Güncelle", FiyatGuncelle); btnFiyat.Renk = Color.FromArgb(14, 165, 233); btnFiyat.RenkAlt = Color.FromArgb(3, 105, 161);
        var btnStok = ModChip("Stok Güncelle", StokGuncelle); btnStok.Renk = Color.FromArgb(99, 102, 241); btnStok.RenkAlt = Color.FromArgb(67, 56, 202);
        // ModChip gives these chips a fixed Size; setting Dock to Fill lets the table cell decide
        // their size instead.
        foreach (var b in new[] { _yazdirBtn, btnFiyat, btnStok }) { b.Dock = DockStyle.Fill; b.Margin = new Padding(2); } // hücreyi doldurur
        var modul = new TableLayoutPanel { Dock = DockStyle.Top, Height = K(42, 36), ColumnCount = 3, RowCount = 1 };
        for (int i = 0; i < 3; i++) modul.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
        modul.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        modul.Controls.Add(_yazdirBtn, 0, 0); modul.Controls.Add(btnFiyat, 1, 0); modul.Controls.Add(btnStok, 2, 0);
        // The grid n is added before modul because the last-added control is docked first. That
        // way modul claims its top strip and n's Fill takes the remaining space. Swapping these
        // two lines would let n fill the whole panel, with modul drawn over it.
        sol.Controls.Add(n);
        sol.Controls.Add(modul);
        // Sağ: üstte giriş satırı; MİKTAR/FİYAT iki satır yüksek, yanlarında işlem tuşları
        var sag = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5 };
        sag.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
        sag.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39f));
        sag.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 39f));
        sag.RowStyles.Add(new RowStyle(SizeType.Absolute, K(15, 13))); // küçük giriş satırı
        for (int i = 0; i < 4; i++) sag.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
        var btnMiktar = Akt("MİKTAR", Color.FromArgb(16, 185, 129), Color.FromArgb(4, 120, 87), (_, _) => MiktarUygula());
        var btnFiyatUygula = Akt("FİYAT", Color.FromArgb(245, 158, 11), Color.FromArgb(180, 83, 9), (_, _) => FiyatUygula());
        // Giriş satırı: sağa dayalı tampon
        _numpadBufLbl.AutoSize = false; _numpadBufLbl.Dock = DockStyle.Fill; _numpadBufLbl.Margin = new Padding(0);
        _numpadBufLbl.TextAlign = ContentAlignment.MiddleRight;
        _numpadBufLbl.Font = new Font("Segoe UI", K(9f, 8f), FontStyle.Bold);
        _numpadBufLbl.ForeColor = Color.FromArgb(252, 211, 77);
        _numpadBufLbl.Padding = new Padding(0, 0, 6, 0);
        sag.Controls.Add(_numpadBufLbl, 0, 0); sag.SetColumnSpan(_numpadBufLbl, 3);
        sag.Controls.Add(btnMiktar, 0, 1); sag.SetRowSpan(btnMiktar, 2);
        sag.Controls.Add(Akt("F5 Satır Sil", Color.FromArgb(239, 68, 68), Color.FromArgb(153, 27, 27), (_, _) => SatirSil()), 1, 1);
        sag.Controls.Add(Akt("F10 Fiş İptal", Color.FromArgb(244, 63, 94), Color.FromArgb(159, 18, 57), (_, _) => FisIptal()), 2, 1);
        // F11 Beklet + F6 Çağır: yalnız BekletCagir ayarı açıkken görünür
        var btnBeklet = Akt("F11 Beklet", Color.FromArgb(245, 158, 11), Color.FromArgb(180, 83, 9), (_, _) => Beklet());
        var btnCagir = Akt("F6 Çağır", Color.FromArgb(20, 184, 166), Color.FromArgb(15, 118, 110), (_, _) => CagirAc());
        // Visibility is set once from BekletCagirAktif when the panel is built. When it is false,
        // cells (1,2) and (2,2) show no button.
        btnBeklet.Visible = btnCagir.Visible = BekletCagirAktif;
        sag.Controls.Add(btnBeklet, 1, 2);
        sag.Controls.Add(btnCagir, 2, 2);
        sag.Controls.Add(btnFiyatUygula, 0, 3); sag.SetRowSpan(btnFiyatUygula, 2);
        sag.Controls.Add(Akt("F7 Fiş İnd.", Color.FromArgb(249, 115, 22), Color.FromArgb(194, 65, 12), (_, _) => FisIndToggle()), 1, 3);
        sag.Controls.Add(Akt("F12 Fiyat Gör", Color.FromArgb(14, 165, 233), Color.FromArgb(3, 105, 161), (_, _) => F12Ac()), 2, 3);
        sag.Controls.Add(Akt("Ctrl+Z Son Fiş", Color.FromArgb(139, 92, 246), Color.FromArgb(109, 40, 217), (_, _) => SonFisYaz(false)), 1, 4);
        // The F8 caption is chosen once at build time from KantinModuAktif. The click always goes
        // to F8Tetikle either way.
        _f8Btn = Akt(KantinModuAktif ? "F8 Kart Okut" : "F8 Fiyat (1)", Color.FromArgb(100, 116, 139), Color.FromArgb(51, 65, 85), (_, _) => F8Tetikle());
        sag.Controls.Add(_f8Btn, 2, 4);
        ana.Controls.Add(sol, 0, 0);
        ana.Controls.Add(sag, 1, 0);
        return np;
    }

    /// <summary>
    /// This takes an Action rather than an EventHandler, but uses the same try/finally so that
    /// focus returns to _barkod.
    /// </summary>
    private PosButton ModChip(string txt, Action tik)
    {
        var b = new PosButton { Text = txt, Size = new Size(K(80, 72), K(38, 32)), Yaricap = K(17, 14), Font = new Font("Segoe UI", K(10f, 9f), FontStyle.Bold) };
        b.Click += (_, _) => { try { tik(); } finally { _barkod.Focus(); } };
        return b;
    }

    /// <summary>Sayı tuşu; SİL tuşu koyu zeminli ve daha küçük yazılı.</summary>
    private PosButton NumBtn(string t, bool sil = false)
    {
        var b = new PosButton { Text = t, Dock = DockStyle.Fill, Margin = new Padding(2) };
        // SİL uses a fixed slate colour with white text. Digit keys use the theme's key colours.
        b.Renk = sil ? Color.FromArgb(71, 85, 105) : UiTema.Tus;
        b.UstMetin = sil ? Color.White : UiTema.TusMetin;
        b.Font = new Font("Segoe UI", sil ? K(13f, 11f) : K(17f, 14f), FontStyle.Bold);
        // Focus returns to _barkod after each key press, so the numpad never keeps keyboard focus.
        b.Click += (_, _) => { NumpadTikla(t); _barkod.Focus(); };
        return b;
    }
}
