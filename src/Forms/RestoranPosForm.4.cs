/*
 * Builds the restaurant POS form's menu area: a search box, grid-size buttons, category buttons,
 * paged group tabs, a paged product grid and a quantity keypad. A category click calls
 * GrupSekmeleriKur, which filters the groups and picks the active one. It then calls
 * GrupSayfaDoldur, which lays out the current page of tabs, and GrupSekmeVurgula, which highlights
 * the active tab and refills the product grid through UrunGridDoldur. Keypad keys edit the text
 * buffer _miktarBuf, copy any positive value it parses to into _adetTamponu, and redraw the
 * quantity label. SagMenuPaneliKur configures _kategoriSatiri before it calls MiktarNumpadKur,
 * which places that row into the keypad table.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class RestoranPosForm
{
    /// <summary>
    /// The returned root is a one-column table: a 40px row for search and grid size, a 112px row
    /// for the group tab band, and the rest for the keypad and product grid.
    /// </summary>
    private Panel SagMenuPaneliKur()
    {
        var sag = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(6) };

        _aramaKutusu.Dock = DockStyle.Fill;
        _aramaKutusu.Font = new Font("Segoe UI", 10f);
        // Typing trims the text and resets to the first product page, so a shorter result list is
        // not shown from a page beyond its end.
        _aramaKutusu.TextChanged += (_, _) => { _urunArama = _aramaKutusu.Text.Trim(); _urunSayfa = 0; UrunGridDoldur(); };

        // Ürün ızgarası boyutu düğmeleri (S=satır, K=kolon); değer ayarlara kaydedilir.
        PosButton UrunAyarMini(string t, Action tik)
        {
            var b2 = new PosButton { Text = t, Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
                Size = new Size(24, 24), Margin = new Padding(1, 2, 1, 0), Yaricap = 6, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            // Each click runs the action passed in.
            b2.Click += (_, _) => tik();
            return b2;
        }
        Label UrunAyarEt(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), Margin = new Padding(4, 6, 1, 0) };
        // The Fill search box goes in before the right-docked panel, so the 176px panel docks
        // first and the search box takes the remaining width.
        sag.Controls.Add(_aramaKutusu);

        var urunAyar = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 176, WrapContents = false, BackColor = UiTema.Panel };
        urunAyar.Controls.Add(UrunAyarEt("S:"));
        // The "S" pair changes rows (second argument of UrunGridBoyut) and the "K" pair changes
        // columns (first argument).
        urunAyar.Controls.Add(UrunAyarMini("−", () => UrunGridBoyut(0, -1)));
        urunAyar.Controls.Add(UrunAyarMini("+", () => UrunGridBoyut(0, 1)));
        urunAyar.Controls.Add(UrunAyarEt(" K:"));
        urunAyar.Controls.Add(UrunAyarMini("−", () => UrunGridBoyut(-1, 0)));
        urunAyar.Controls.Add(UrunAyarMini("+", () => UrunGridBoyut(1, 0)));
        sag.Controls.Add(urunAyar);

        _kategoriSatiri.Dock = DockStyle.Fill;
        _kategoriSatiri.FlowDirection = FlowDirection.TopDown;
        _kategoriSatiri.WrapContents = false;
        _kategoriSatiri.Margin = new Padding(0);
        _kategoriSatiri.BackColor = UiTema.Panel;
        _kategoriSatiri.Padding = new Padding(0);
        // A null code means all categories; the code is kept in Tag so KategoriVurgula can compare
        // it with _kategoriFiltre, and GrupSekmeleriKur matches groups on PosTuru.
        foreach (var (kod, ad) in new (string? kod, string ad)[] { (null, "Tümü"), ("1", "Yiyecek"), ("2", "İçecek") })
        {
            var k = kod;
            var kategoriBtn = new PosButton { Text = ad, Size = new Size(74, 32), Margin = new Padding(2), Yaricap = 8,
                Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Tag = k };
            // GrupSekmeleriKur already reaches UrunGridDoldur through GrupSayfaDoldur and
            // GrupSekmeVurgula, and the grid is then filled once more here.
            kategoriBtn.Click += (_, _) => { _kategoriFiltre = k; _urunSayfa = 0; GrupSekmeleriKur(); UrunGridDoldur(); };
            _kategoriSatiri.Controls.Add(kategoriBtn);
        }

        _grupSekme.Dock = DockStyle.Fill;
        _grupSekme.WrapContents = true;
        _grupSekme.BackColor = UiTema.Panel;
        _grupSekme.Padding = new Padding(4);
        // A new band size changes how many tabs fit per page, so the current page is laid out
        // again.
        _grupSekme.Resize += (_, _) => GrupSayfaDoldur();
        _grupOncekiBtn = new PosButton { Text = "◀", Dock = DockStyle.Left, Width = 34,
            Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Font = new Font("Segoe UI", 14f, FontStyle.Bold) };
        _grupSonrakiBtn = new PosButton { Text = "▶", Dock = DockStyle.Right, Width = 34,
            Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Font = new Font("Segoe UI", 14f, FontStyle.Bold) };
        // The page index is changed without bounds here; GrupSayfaDoldur clamps it into the valid
        // range.
        _grupOncekiBtn.Click += (_, _) => { _grupSayfa--; GrupSayfaDoldur(); };
        _grupSonrakiBtn.Click += (_, _) => { _grupSayfa++; GrupSayfaDoldur(); };
        var bandKab = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        bandKab.Controls.Add(_grupSekme);
        // The Fill tab area is added first so both arrow buttons dock to the edges before it takes
        // the middle.
        bandKab.Controls.Add(_grupOncekiBtn);
        bandKab.Controls.Add(_grupSonrakiBtn);

        var grupUrunAlan = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan };
        _urunGrid.Dock = DockStyle.Fill;
        _urunGrid.BackColor = UiTema.Arkaplan;
        _urunGrid.Padding = new Padding(2);
        grupUrunAlan.Controls.Add(_urunGrid);

        // Sayfa gezinme düğmeleri ızgaradan ayrı, sabit yükseklikli alt çubukta durur.
        var urunAltBar = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = UiTema.KutuZemin };
        _urunGeriBtn = new PosButton { Text = "◀", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(56, 26), Location = new Point(6, 5) };
        _urunIleriBtn = new PosButton { Text = "▶", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(56, 26) };
        // Back stops at page zero; forward increments with no upper check here.
        _urunGeriBtn.Click += (_, _) => { if (_urunSayfa > 0) { _urunSayfa--; UrunGridDoldur(); } };
        _urunIleriBtn.Click += (_, _) => { _urunSayfa++; UrunGridDoldur(); };
        _urunSayfaLbl.AutoSize = false;
        _urunSayfaLbl.TextAlign = ContentAlignment.MiddleCenter;
        _urunSayfaLbl.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _urunSayfaLbl.ForeColor = UiTema.MetinSoluk;
        urunAltBar.Controls.Add(_urunGeriBtn);
        urunAltBar.Controls.Add(_urunSayfaLbl);
        urunAltBar.Controls.Add(_urunIleriBtn);
        urunAltBar.Resize += (_, _) =>
        {
            // İleri: sağa yaslı, kenara 6px; sayfa etiketi aradaki alanı doldurur.
            _urunIleriBtn.Location = new Point(urunAltBar.Width - _urunIleriBtn.Width - 6, 5);
            // The label starts at 66 (6px margin, 56px back button, 4px gap) and is 132 narrower
            // than the bar; for a 400px bar it spans 66–334 and the forward button sits at 338.
            _urunSayfaLbl.Bounds = new Rectangle(66, 0, urunAltBar.Width - 132, urunAltBar.Height);
        };
        grupUrunAlan.Controls.Add(urunAltBar);

        var solGovde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan };
        solGovde.Controls.Add(grupUrunAlan);
        // The left-docked keypad is added after the Fill product area, so it takes its 84px first.
        solGovde.Controls.Add(MiktarNumpadKur());

        var kok = new Panel { Dock = DockStyle.Fill };
        var duzen = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        duzen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));
        duzen.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        duzen.Controls.Add(sag, 0, 0);
        duzen.Controls.Add(bandKab, 0, 1);
        duzen.Controls.Add(solGovde, 0, 2);
        kok.Controls.Add(duzen);
        return kok;
    }

    /// <summary>
    /// Adet tuş takımı: kategori düğmeleri, miktar göstergesi, 0-9 rakamlar, virgül, SİL, 0,5 / 1,5
    /// ve (varsa) ürün fiyat / resim düğmeleri.
    /// </summary>
    private Panel MiktarNumpadKur()
    {
        var sol = new Panel { Dock = DockStyle.Left, Width = 84, BackColor = UiTema.Panel };
        var numIc = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Panel };
        // Rows: 108px for categories, 26px for the display, seven 40px rows for the 14 keys, then
        // rows 9 and 10 for the price and picture buttons; 108+26+9×40 plus 6px padding makes the
        // 500px height.
        var numd = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 11, Padding = new Padding(3), Height = 500 };
        numd.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        numd.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        numd.RowStyles.Add(new RowStyle(SizeType.Absolute, 108f));
        numd.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
        for (int i = 0; i < 7; i++) numd.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        numd.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        numd.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        numd.Controls.Add(_kategoriSatiri, 0, 0); numd.SetColumnSpan(_kategoriSatiri, 2);
        _miktarGosterge.Dock = DockStyle.Fill; _miktarGosterge.BackColor = Color.FromArgb(254, 249, 195); _miktarGosterge.ForeColor = Color.FromArgb(30, 41, 59);
        _miktarGosterge.TextAlign = ContentAlignment.MiddleCenter; _miktarGosterge.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        numd.Controls.Add(_miktarGosterge, 0, 1); numd.SetColumnSpan(_miktarGosterge, 2);
        var tuslar = new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", ",", "SİL", "0,5", "1,5" };
        for (int i = 0; i < tuslar.Length; i++)
        {
            var t = tuslar[i];
            // Only single-digit keys get the larger font and darker colours; ",", "SİL", "0,5" and
            // "1,5" use the lighter style.
            bool rakam = t.Length == 1 && char.IsDigit(t[0]);
            var b = new PosButton
            {
                Text = t, Dock = DockStyle.Fill, Margin = new Padding(2), Yaricap = 6,
                Font = new Font("Segoe UI", rakam ? 12f : 9f, FontStyle.Bold),
                Renk = rakam ? Color.FromArgb(71, 85, 105) : Color.FromArgb(148, 163, 184),
                RenkAlt = rakam ? Color.FromArgb(51, 65, 85) : Color.FromArgb(100, 116, 139),
            };
            b.Click += (_, _) => MiktarTikla(t);
            // Keys fill two per row from row 2; for example "SİL" at index 11 lands in column 1,
            // row 7.
            numd.Controls.Add(b, i % 2, i / 2 + 2);
        }
        // Either optional button is skipped when null, leaving its row empty.
        foreach (var (mergi, row) in new[] { (_urunFiyatBtn, 9), (_urunResimBtn, 10) })
        {
            if (mergi == null) continue;
            mergi.Margin = new Padding(2);
            numd.Controls.Add(mergi, 0, row); numd.SetColumnSpan(mergi, 2);
        }

        numIc.Controls.Add(numd); sol.Controls.Add(numIc);
        // Shows "Mik." at start when there is no buffer and no pending quantity.
        MiktarGostergeGuncelle();
        return sol;
    }

    /// <summary>
    /// "SİL" clears both the buffer and the pending quantity. "0,5" and "1,5" replace the buffer. A
    /// comma on an empty buffer becomes "0,", and a second comma is ignored. Digits are appended
    /// only while the buffer is under 7 characters.
    /// </summary>
    private void MiktarTikla(string t)
    {
        switch (t)
        {
            case "SİL": _miktarBuf = ""; _adetTamponu = null; break;
            case "0,5":
            case "1,5": _miktarBuf = t; MiktarCanliUygula(); break;
            case ",":
                if (_miktarBuf.Length == 0) _miktarBuf = "0,";
                else if (!_miktarBuf.Contains(',')) _miktarBuf += ",";
                MiktarCanliUygula();
                break;
            default:
                if (_miktarBuf.Length < 7) _miktarBuf += t;
                MiktarCanliUygula();
                break;
        }
        MiktarGostergeGuncelle();
    }

    private void MiktarCanliUygula()
    {
        // The buffer is parsed with the Tr format provider and NumberStyles.Any; only a positive
        // result is stored, so a buffer like "0" leaves the previous _adetTamponu unchanged.
        if (_miktarBuf.Length > 0 && decimal.TryParse(_miktarBuf, NumberStyles.Any, Tr, out var miktar) && miktar > 0)
            _adetTamponu = miktar;
    }

    private void MiktarGostergeGuncelle()
    {
        // While typing, the raw buffer is shown; otherwise a pending quantity shows as "x" plus up
        // to two decimals (2 → "x2"), and with neither the placeholder "Mik." appears.
        _miktarGosterge.Text = _miktarBuf.Length > 0
            ? _miktarBuf
            : _adetTamponu is decimal adet ? "x" + adet.ToString("0.##", Tr) : "Mik.";
    }

    private void KategoriVurgula()
    {
        // Equals(object, object) treats two nulls as equal, so the "Tümü" button (null Tag) lights
        // up when no category filter is set. Unselected buttons get a null RenkAlt.
        foreach (PosButton b in _kategoriSatiri.Controls)
        {
            bool secili = Equals(b.Tag, _kategoriFiltre);
            b.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
            b.RenkAlt = secili ? UiTema.VurguKoyu : null;
            b.UstMetin = secili ? Color.White : UiTema.GriButonMetin;
        }
    }

    private void GrupSekmeleriKur()
    {
        // With no filter every group is kept; if the active group is filtered out, the first
        // remaining group becomes active, or 0 when none remain. The tab page then resets to zero.
        _grupListesiFiltreli = _menuGruplari.Where(g => _kategoriFiltre == null || g.PosTuru == _kategoriFiltre).ToList();
        if (!_grupListesiFiltreli.Any(g => g.Id == _aktifGrupId))
            _aktifGrupId = _grupListesiFiltreli.Count > 0 ? _grupListesiFiltreli[0].Id : 0;
        _grupSayfa = 0;
        KategoriVurgula();
        GrupSayfaDoldur();
    }

    private void GrupSayfaDoldur()
    {
        _grupSekme.Controls.Clear();
        // Before the band has a size, 500×112 is assumed. With 4px padding that gives 492/128 = 3
        // columns and 104/48 = 2 rows, so 6 tabs per page and 3 pages for 14 groups.
        int genislik = _grupSekme.ClientSize.Width > 0 ? _grupSekme.ClientSize.Width : 500;
        int yukseklik = _grupSekme.ClientSize.Height > 0 ? _grupSekme.ClientSize.Height : 112;
        int icGenislik = genislik - _grupSekme.Padding.Horizontal;
        int icYukseklik = yukseklik - _grupSekme.Padding.Vertical;
        // 128 and 48 are a 120×40 tab plus its 4px margin on each side.
        int sutun = Math.Max(1, icGenislik / 128);
        int satir = Math.Max(1, icYukseklik / 48);
        int sayfaBasi = sutun * satir;
        int sayfaSayisi = _grupListesiFiltreli.Count == 0 ? 1 : (int)Math.Ceiling(_grupListesiFiltreli.Count / (double)sayfaBasi);
        // An empty list still counts as one page, so the page is clamped into 0..pages−1.
        if (_grupSayfa >= sayfaSayisi) _grupSayfa = sayfaSayisi - 1;
        if (_grupSayfa < 0) _grupSayfa = 0;

        foreach (var grup in _grupListesiFiltreli.Skip(_grupSayfa * sayfaBasi).Take(sayfaBasi))
        {
            var sekme = new PosButton { Text = grup.Adi, Size = new Size(120, 40), Margin = new Padding(4), Yaricap = 8,
                Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Font = new Font("Segoe UI", 9f, FontStyle.Bold), Tag = grup.Id };
            sekme.Click += (_, _) =>
            {
                _aktifGrupId = grup.Id;
                _urunArama = "";
                // Clearing the box also fires its TextChanged handler when it held text, which
                // refills the grid before GrupSekmeVurgula does.
                _aramaKutusu.Text = "";
                _urunSayfa = 0;
                GrupSekmeVurgula();
            };
            _grupSekme.Controls.Add(sekme);
        }

        // The arrows are disabled on the first and last page.
        if (_grupOncekiBtn != null) _grupOncekiBtn.Enabled = _grupSayfa > 0;
        if (_grupSonrakiBtn != null) _grupSonrakiBtn.Enabled = _grupSayfa < sayfaSayisi - 1;
        GrupSekmeVurgula();
    }

    private void GrupSekmeVurgula()
    {
        foreach (PosButton b in _grupSekme.Controls)
        {
            // Only tabs whose int Tag equals _aktifGrupId are highlighted; the product grid is
            // then refilled for that group.
            bool secili = b.Tag is int id && id == _aktifGrupId;
            b.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
            b.RenkAlt = secili ? UiTema.VurguKoyu : null;
            b.UstMetin = secili ? Color.White : UiTema.GriButonMetin;
        }
        UrunGridDoldur();
    }

    private void UrunGridBoyut(int dCol, int dRow)
    {
        // Columns stay within 1–8 and rows within 1–6, so pressing "+" at 8 columns leaves 8. Both
        // values are saved under the "restoran_urun_cols" and "restoran_urun_rows" settings keys.
        _urunCols = Math.Clamp(_urunCols + dCol, 1, 8);
        _urunRows = Math.Clamp(_urunRows + dRow, 1, 6);
        _urunSayfa = 0;
        Ayarlar.Yaz("restoran_urun_cols", _urunCols);
        Ayarlar.Yaz("restoran_urun_rows", _urunRows);
        UrunGridDoldur();
    }
}
