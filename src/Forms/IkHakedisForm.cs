/*
 * Shows and edits one month's grid of personnel against days, for one site or for all sites, plus
 * the wage totals derived from it. Ilk fills the period and site pickers. Yukle then loads the
 * codes and the month into _veri and rebuilds the palette and grid. Every edit (palette buttons,
 * digit keys, amount cells, the two fill buttons) changes _veri directly, and SatirYaz redraws the
 * touched row from it, recomputing totals through IkHakedisServis.Hesap. _degisti marks unsaved
 * edits: Kaydet writes _veri back and clears it, while changing the period or site, or closing the
 * form, asks before the edits are dropped.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Hakediş takibi (yevmiye) — aylık personel×gün ızgarası. Puantajdan ya da
/// vardiyadan doldurulabilir, sonradan elle de düzenlenebilir.
///
/// Gün hücresine kod paletten ya da 1-9 tuşlarıyla yazılır; F ile seçili
/// günlere fazla mesai saati eklenir.
/// </summary>
public sealed class IkHakedisForm : Form
{
    /// <summary>
    /// _atanacakProje is not placed in the top bar; PaletKur puts it in the palette, where it picks
    /// the site that new day entries are written to, with id 0 meaning "fall back" as described in
    /// Uygula.
    /// </summary>
    private readonly ComboBox _yil = IkUi.Combo(80), _ay = IkUi.Combo(110), _proje = IkUi.Combo(220), _atanacakProje = IkUi.Combo(200);
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel _palet = new() { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 6, 8, 0), WrapContents = false, AutoScroll = true };
    private readonly Label _durum = new() { AutoSize = true, Margin = new Padding(4, 8, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    /// <summary>
    /// Both permission objects are read once here; YazmaYetkisi and ParaGoster are derived from
    /// them for the life of the form.
    /// </summary>
    private readonly EkranYetki _yetki = EkranYetkiBaglami.Al();
    private readonly IkYetki _ik = IkYetki.Al();

    /// <summary>
    /// Holds the whole loaded month (personnel, day cells keyed by personnel id and date, manual
    /// monthly values, payments); it is replaced by each Yukle and every edit mutates it in place.
    /// </summary>
    private IkHakedisVeri _veri = new();
    /// <summary>
    /// The order of this list fixes the palette numbering and the 1-9 shortcuts in GridTus.
    /// </summary>
    private List<IkHakedisKod> _kodlar = [];
    private List<IkProje> _projeler = [];
    /// <summary>
    /// One entry per calendar day; entry i is shown in grid column IlkGunKolon + i, which SatirYaz,
    /// SeciliGunler and GridTus all rely on.
    /// </summary>
    private List<DateTime> _gunler = [];
    /// <summary>
    /// Overtime multiplier used by Hesap; 1.5 until Ilk finds a positive value in the definitions.
    /// </summary>
    private decimal _fmKatsayi = 1.5m;
    /// <summary>
    /// _yukleniyor stops the combo handlers from reloading while Ilk fills the combos itself.
    /// </summary>
    private bool _degisti, _yukleniyor;

    /// <summary>Grid'de gün kolonları 3. indeksten başlar (sicil, ad, görev'den sonra).</summary>
    private const int IlkGunKolon = 3;

    /// <summary>
    /// Any one of the new, edit or save rights counts as permission to change hakediş data.
    /// </summary>
    private bool YazmaYetkisi => _yetki.Yeni || _yetki.Duzelt || _yetki.Kaydet;
    private bool ParaGoster => _ik.UcretGor;

    public IkHakedisForm()
    {
        Text = "CyvoDor — Hakediş Takibi";
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        _grid.AllowUserToAddRows = _grid.AllowUserToDeleteRows = _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = true;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;   // hücre hücre — kolondan kolon gezerek doldur
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.RowHeadersVisible = false;
        _grid.BackgroundColor = UiTema.Panel;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = 44;
        _grid.DefaultCellStyle.BackColor = UiTema.KutuZemin;
        _grid.DefaultCellStyle.ForeColor = UiTema.Metin;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(250, 204, 21);   // sarı — seçili hücreler net görünsün
        _grid.DefaultCellStyle.SelectionForeColor = Color.Black;
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _grid.RowTemplate.Height = 26;
        _grid.GridColor = UiTema.Cizgi;
        // Day cells are read-only and take codes through GridTus; CellValidating rejects
        // non-numbers in the amount columns and CellEndEdit stores accepted values into _veri.
        _grid.KeyDown += GridTus;
        _grid.CellValidating += SayiDogrula;
        _grid.CellEndEdit += DegerYaz;
        // The payment columns exist only when wages may be shown, and Odemeler checks that right
        // again.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name is "banka" or "elden" or "avans" or "kalan") Odemeler(); };

        // With docking, the control added last takes its edge first, so from top to bottom the
        // form shows title bar, top bar, palette, then the grid filling the rest; reordering these
        // calls changes the layout.
        Controls.Add(_grid);
        Controls.Add(_palet);
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "Hakediş Takibi (Yevmiye)"));

        Load += (_, _) => Ilk();
        // Closing is cancelled only when there are unsaved edits and the user declines the prompt.
        FormClosing += (_, e) => { if (_degisti && !Mesaj.Onay(this, "Kaydedilmemiş değişiklik var. Kaydetmeden kapatılsın mı?")) e.Cancel = true; };
    }

    /// <summary>Ay/proje seçimi + işlem düğmeleri.</summary>
    private Panel UstBar()
    {
        // Height 84 leaves room for two flow rows: the pickers and buttons, then the status label
        // pushed below by the flow break.
        var bar = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = UiTema.Panel, Padding = new Padding(10, 6, 10, 4) };
        var satirlar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = UiTema.Panel };
        satirlar.Controls.Add(SpaUi.BarEtiket("Dönem:"));
        satirlar.Controls.Add(_yil);
        satirlar.Controls.Add(_ay);
        satirlar.Controls.Add(SpaUi.BarEtiket("Şantiye / Proje:"));
        satirlar.Controls.Add(_proje);
        satirlar.Controls.Add(Dugme("Puantajdan Doldur", Color.FromArgb(124, 58, 237), () => Doldur(1), 150));
        satirlar.Controls.Add(Dugme("Vardiyadan Doldur", Color.FromArgb(79, 70, 229), () => Doldur(2), 150));
        satirlar.Controls.Add(Dugme("Ödemeler", Color.FromArgb(13, 148, 136), Odemeler, 100));
        satirlar.Controls.Add(Dugme("Kaydet (F5)", UiTema.Basari, Kaydet, 120));
        // Print preview uses the in-memory _veri, so unsaved edits appear in it.
        satirlar.Controls.Add(Dugme("Yazdır", UiTema.GriButon, () => IkHakedisYazdir.Onizle(_veri, _kodlar, _projeler, _fmKatsayi, ParaGoster), 80));
        var excel = Dugme("Excel", UiTema.GriButon, ExcelAktar, 80);
        satirlar.Controls.Add(excel);
        satirlar.SetFlowBreak(excel, true);                       // durum şeridi yeni satıra insin
        satirlar.Controls.Add(_durum);
        foreach (Control c in satirlar.Controls)
            if (c is ComboBox) c.Margin = new Padding(4, 4, 6, 0);
        bar.Controls.Add(satirlar);
        return bar;
    }

    /// <summary>
    /// A width of 0 is passed by PaletKur, which sets the real width afterwards; grey buttons get
    /// the dark text colour instead of the default.
    /// </summary>
    private static PosButton Dugme(string metin, Color renk, Action tikla, int w)
    {
        var d = new PosButton { Text = metin, Renk = renk, Size = new Size(w, 32), Margin = new Padding(4, 1, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        if (renk == UiTema.GriButon) d.UstMetin = UiTema.Metin;
        d.Click += (_, _) => tikla();
        return d;
    }

    private void Ilk()
    {
        _yukleniyor = true;
        try
        {
            // Five years are offered: if the current year is Y, the list runs Y+1, Y, Y-1, Y-2,
            // Y-3.
            for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 3; y--) _yil.Items.Add(y);
            _yil.SelectedItem = DateTime.Today.Year;
            for (int m = 1; m <= 12; m++) _ay.Items.Add(new IkUi.Secim(m, IkUi.Tr.DateTimeFormat.GetMonthName(m)));
            IkUi.Sec(_ay, DateTime.Today.Month);

            _projeler = IkHakedisServis.Projeler();
            // The leading item is overwritten with id 0, which Yukle passes on as "all sites".
            IkUi.Doldur(_proje, _projeler.Select(j => (j.Id, j.ToString())), 0, true);
            _proje.Items[0] = new IkUi.Secim(0, "— tüm şantiyeler —");
            _proje.SelectedIndex = 0;
            IkUi.Doldur(_atanacakProje, _projeler.Select(j => (j.Id, j.ToString())), 0, true);
            _atanacakProje.Items[0] = new IkUi.Secim(0, "— personelin şantiyesi —");
            _atanacakProje.SelectedIndex = 0;

            // The multiplier comes from the first overtime definition with Tur 0 and Birim 0; a
            // missing, zero or negative multiplier keeps 1.5.
            var mesai = IkTanimServis.Mesailer().FirstOrDefault(m => m.Tur == 0 && m.Birim == 0);
            _fmKatsayi = mesai?.Katsayi is { } k && k > 0 ? k : 1.5m;
        }
        catch (Exception ex) { Mesaj.Goster(this, "Tanımlar okunamadı (DB Bakım — 128_IK_HAKEDIS.sql):\n" + ex.Message); }
        finally { _yukleniyor = false; }

        // These handlers are attached only after the combos are filled, so the initial selections
        // above do not trigger Yukle.
        foreach (var c in new[] { _yil, _ay, _proje })
            c.SelectedIndexChanged += (_, _) => { if (!_yukleniyor && KayitsizOnay()) Yukle(); };
        // This second handler copies the filter site into the site used for new entries.
        _proje.SelectedIndexChanged += (_, _) =>
        {
            // Filtrede seçilen şantiye, atanacak şantiye olarak da seçilsin.
            if (!_yukleniyor) IkUi.Sec(_atanacakProje, IkUi.Id(_proje));
        };
        // First load for the current month and all sites.
        Yukle();
    }

    /// <summary>Ay/proje değişirse kaydedilmemiş elle giriş (ücret, prim...) kaybolurdu — sor.</summary>
    private bool KayitsizOnay()
    {
        if (!_degisti) return true;
        if (!Mesaj.Onay(this, "Kaydedilmemiş değişiklik var. Kaydedilmeden devam edilsin mi? (değişiklikler kaybolur)")) return false;
        // Clearing the flag here means the caller's reload proceeds without asking again.
        _degisti = false;
        return true;
    }

    private void Yukle()
    {
        try
        {
            UseWaitCursor = true;
            // Falls back to the current year if no int item is selected.
            int yil = _yil.SelectedItem is int y ? y : DateTime.Today.Year;
            int ay = IkUi.Id(_ay);
            _kodlar = IkHakedisServis.Kodlar();
            _veri = IkHakedisServis.Yukle(yil, ay, IkUi.Id(_proje));
            // Days are counted from _veri.AyBas for the number of days in the chosen month, for
            // example 30 columns for a 30-day month.
            _gunler = Enumerable.Range(0, DateTime.DaysInMonth(yil, ay)).Select(i => _veri.AyBas.AddDays(i)).ToList();
            _degisti = false;
            // The palette is rebuilt before the grid so it matches the newly loaded code list; the
            // status line in finally is refreshed even after a failed load.
            PaletKur();
            IzgaraKur();
        }
        catch (Exception ex) { Mesaj.Goster(this, "Hakediş okunamadı:\n" + ex.Message); }
        finally { UseWaitCursor = false; DurumYaz(); }
    }

    private void PaletKur()
    {
        _palet.Controls.Clear();
        _palet.BackColor = UiTema.Panel;
        _palet.Controls.Add(SpaUi.BarEtiket("Seçili günlere:"));
        // i numbers only the first nine codes, matching the D1-D9 and NumPad1-9 keys in GridTus.
        int i = 1;
        foreach (var k in _kodlar)
        {
            // Passing null for overtime keeps each cell's existing overtime hours when its code is
            // replaced.
            var d = Dugme((i <= 9 ? i + ") " : "") + k.Kodu + " " + k.Adi, k.RenkC, () => Uygula(k.Kodu, null), 0);
            // Width is the measured text width plus 22, never below 90.
            d.Width = Math.Max(90, TextRenderer.MeasureText(d.Text, d.Font).Width + 22);
            d.RenkAlt = UiTema.Koyult(k.RenkC, 30);   // hover/basış tonları kod rengiyle aynı aileden türesin
            _palet.Controls.Add(d);
            i++;
        }
        _palet.Controls.Add(Dugme("F) Fazla Mesai Saati…", Color.FromArgb(37, 99, 235), FmGir, 170));
        // Empty code with 0 hours makes Uygula remove the day entries entirely.
        _palet.Controls.Add(Dugme("Del) Temizle", UiTema.Tehlike, () => Uygula("", 0), 110));
        _palet.Controls.Add(SpaUi.BarEtiket("Şantiye:"));
        // Controls.Clear above detached the combo; the same instance is added again on every
        // rebuild, so its selection survives a reload.
        _atanacakProje.Margin = new Padding(4, 4, 0, 0);
        _palet.Controls.Add(_atanacakProje);
        // Without write rights the whole palette, including the site picker, is disabled.
        _palet.Enabled = YazmaYetkisi;
    }

    private void IzgaraKur()
    {
        _grid.SuspendLayout();
        _grid.Columns.Clear();
        _grid.Rows.Clear();

        // Three frozen read-only columns come first; IlkGunKolon = 3 depends on exactly this
        // count.
        Kolon("sicil", "Sicil", 54, true, true);
        Kolon("ad", "Ad Soyad", 150, true, true);
        Kolon("gorev", "Görevi", 100, true, true);
        foreach (var g in _gunler)
        {
            // Day columns are named "g" plus the day number, with a header showing the day and its
            // short weekday name; they stay read-only, so values are never typed in directly.
            var kolon = Kolon("g" + g.Day, $"{g.Day}\n{g.ToString("ddd", IkUi.Tr)}", 36, false, true);
            kolon.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            if (g.DayOfWeek == DayOfWeek.Sunday)
                kolon.HeaderCell.Style.BackColor = UiTema.MarkaKoyu;
        }
        HesapKolon("gun", "Gün", 46);
        // The per-site day count exists only when a single site is filtered.
        if (_veri.ProjeId > 0) HesapKolon("pgun", "Bu\nŞantiye", 54);   // bu şantiyede geçen — kalanı başka şantiyede
        HesapKolon("fm", "FM\nSaat", 46);
        // Only yev, ek and gr are editable (blue header). Without wage rights every para column is
        // skipped, so later code must check that a column exists before writing to it.
        HesapKolon("yev", "Yevmiye", 76, true, para: true);
        HesapKolon("gtut", "Gün\nTutarı", 86, para: true);
        HesapKolon("fmt", "FM\nTutarı", 76, para: true);
        HesapKolon("ek", "Ek /\nPrim", 76, true, para: true);
        HesapKolon("gr", "Gayri\nResmî", 80, true, para: true);
        HesapKolon("top", "TOPLAM\nHAKEDİŞ", 96, para: true);
        HesapKolon("banka", "Bankadan", 82, para: true);
        HesapKolon("elden", "Elden", 82, para: true);
        HesapKolon("avans", "Avans", 76, para: true);
        HesapKolon("kalan", "KALAN", 92, para: true);

        foreach (var p in _veri.Personel)
        {
            int r = _grid.Rows.Add();
            // The row Tag carries the IkPersonel that SatirYaz, SeciliGunler, DegerYaz and
            // Odemeler read back.
            _grid.Rows[r].Tag = p;
            _grid.Rows[r].Cells["sicil"].Value = p.SicilNo;
            _grid.Rows[r].Cells["ad"].Value = p.AdSoyad;
            // Falls back to the position name when the duty text is empty.
            _grid.Rows[r].Cells["gorev"].Value = p.Gorevi.Length > 0 ? p.Gorevi : p.PozisyonAdi;
            SatirYaz(r);
        }
        _grid.ResumeLayout();
    }

    private DataGridViewColumn Kolon(string ad, string baslik, int w, bool sabit = false, bool saltOkunur = false)
    {
        int i = _grid.Columns.Add(ad, baslik);
        var c = _grid.Columns[i];
        c.Width = w;
        c.Frozen = sabit;
        c.ReadOnly = saltOkunur;
        c.SortMode = DataGridViewColumnSortMode.NotSortable;
        if (sabit)
        {
            c.DefaultCellStyle.BackColor = UiTema.Panel;
            c.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
        }
        return c;
    }

    /// <summary>Hesap/tutar kolonu — ücret yetkisi yoksa tutar kolonları hiç eklenmez.</summary>
    private void HesapKolon(string ad, string baslik, int w, bool duzenlenir = false, bool para = false)
    {
        // Skipping the column here is why hucreYaz and ExcelAktar work only with the columns that
        // exist.
        if (para && !ParaGoster) return;
        var kolon = Kolon(ad, baslik, w, saltOkunur: !duzenlenir);
        kolon.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        if (!duzenlenir) kolon.DefaultCellStyle.BackColor = UiTema.Panel;
        kolon.HeaderCell.Style.BackColor = duzenlenir ? Color.FromArgb(37, 99, 235) : UiTema.MarkaKoyu;   // mavi başlık = elle yazılan kolon
    }

    /// <summary>Sıfır tutar boş görünsün.</summary>
    private static string P(decimal d) => d == 0 ? "" : d.ToString("N2", IkUi.Tr);

    private void SatirYaz(int satir)
    {
        // Redraws one row's day cells and total cells from _veri; rows without a personnel Tag are
        // left as they are.
        if (_grid.Rows[satir].Tag is not IkPersonel p) return;
        for (int i = 0; i < _gunler.Count; i++)
        {
            var g = _gunler[i];
            var hucre = _grid.Rows[satir].Cells[IlkGunKolon + i];
            // && binds tighter than ||, so each date comparison pairs with its own null test; a
            // day before hire or after exit counts as outside employment.
            bool personelDisi = p.IseGirisTarihi is { } giris && g < giris.Date || p.CikisTarihi is { } cikis && g > cikis.Date;
            // An entry with an empty code and zero hours is drawn as a blank day.
            if (_veri.Gun.TryGetValue((p.Id, g), out var h) && (h.Kod.Length > 0 || h.FmSaat > 0))
            {
                var tarife = _kodlar.FirstOrDefault(x => x.Kodu == h.Kod);
                // Başka şantiyede geçen gün soluk boyansın
                bool baskaProje = _veri.ProjeId > 0 && h.ProjeId > 0 && h.ProjeId != _veri.ProjeId;
                // The cell shows the code with overtime appended to one decimal, while the tooltip
                // shows up to two decimals.
                hucre.Value = h.Kod + (h.FmSaat > 0 ? $"+{h.FmSaat:0.#}" : "");
                // A code missing from the tariff list keeps the default colours; a day worked at
                // another site while one site is filtered is blended toward the panel colour.
                hucre.Style.BackColor = tarife is null ? UiTema.KutuZemin : baskaProje ? UiTema.Karistir(tarife.RenkC, UiTema.Panel, 0.6f) : tarife.RenkC;
                hucre.Style.ForeColor = tarife is null ? UiTema.Metin : Color.White;
                var projeAdi = _projeler.FirstOrDefault(j => j.Id == h.ProjeId);
                hucre.ToolTipText = (tarife?.Adi ?? h.Kod) + (h.FmSaat > 0 ? $" + {h.FmSaat:0.##} saat fazla mesai" : "") + (projeAdi is not null ? $"\nŞantiye: {projeAdi}" : "") + (baskaProje ? " (başka şantiye)" : "");
            }
            else
            {
                // Days outside employment show a dash, and SeciliGunler refuses to write to them.
                hucre.Value = personelDisi ? "—" : "";
                hucre.Style.BackColor = personelDisi ? UiTema.Panel : g.DayOfWeek == DayOfWeek.Sunday ? UiTema.Karistir(UiTema.KutuZemin, UiTema.Panel, 0.5f) : UiTema.KutuZemin;
                hucre.Style.ForeColor = UiTema.MetinSoluk;
                hucre.ToolTipText = "";
            }
        }
        // Totals are recomputed for this person from the whole of _veri on every redraw.
        var h2 = IkHakedisServis.Hesap(_veri, p, _kodlar, _fmKatsayi);
        var satirY = _grid.Rows[satir];
        void hucreYaz(string kol, string deger, Color? renk = null)
        {
            if (!_grid.Columns.Contains(kol)) return;
            satirY.Cells[kol].Value = deger;
            if (renk is { } rk) satirY.Cells[kol].Style.ForeColor = rk;
        }
        hucreYaz("gun", h2.Gun.ToString("0.#", IkUi.Tr));
        hucreYaz("pgun", h2.ProjeGun > 0 ? h2.ProjeGun.ToString("0.#", IkUi.Tr) : "");
        hucreYaz("fm", h2.FmSaat > 0 ? h2.FmSaat.ToString("0.#", IkUi.Tr) : "");
        // Amber marks a month-specific yevmiye stored in AyDeger; a null Yevmiye means the value
        // comes from Hesap's default.
        bool elle = _veri.AyDeger.TryGetValue(p.Id, out var a) && a.Yevmiye.HasValue;
        hucreYaz("yev", P(h2.Yevmiye), elle ? Color.FromArgb(217, 119, 6) : UiTema.Metin);   // amber — elle girilmiş yevmiye ayrı görünsün
        hucreYaz("gtut", P(h2.GunTutari));
        hucreYaz("fmt", P(h2.FmTutari));
        hucreYaz("ek", P(h2.EkPrim));
        hucreYaz("gr", P(h2.GayriResmi));
        hucreYaz("top", P(h2.Toplam), Color.FromArgb(37, 99, 235));
        hucreYaz("banka", P(h2.Banka));
        hucreYaz("elden", P(h2.Elden));
        hucreYaz("avans", P(h2.Avans));
        // KALAN is always shown, even at zero: red when negative, amber when positive, green when
        // zero.
        hucreYaz("kalan", h2.Kalan.ToString("N2", IkUi.Tr), h2.Kalan < 0 ? UiTema.Tehlike : h2.Kalan > 0 ? Color.FromArgb(217, 119, 6) : Color.FromArgb(22, 163, 74));
        if (_grid.Columns.Contains("yev")) satirY.Cells["yev"].ToolTipText = elle ? "Bu ay elle girildi (boşaltırsanız sicildeki ücretten gelir)" : "Sicildeki ücretten (günlük / aylık÷30 / saatlik×7,5)";
    }

    /// <summary>
    /// Turns the grid selection into (person, date, row) triples, keeping only day columns on
    /// personnel rows and skipping days outside employment with the same test as SatirYaz.
    /// </summary>
    private (IkPersonel p, DateTime g, int rowIndex)[] SeciliGunler()
    {
        var sonuc = new List<(IkPersonel, DateTime, int)>();
        foreach (DataGridViewCell c in _grid.SelectedCells)
        {
            if (c.ColumnIndex < IlkGunKolon || c.ColumnIndex >= IlkGunKolon + _gunler.Count) continue;
            if (_grid.Rows[c.RowIndex].Tag is not IkPersonel p) continue;
            var g = _gunler[c.ColumnIndex - IlkGunKolon];
            if (p.IseGirisTarihi is { } giris && g < giris.Date || p.CikisTarihi is { } cikis && g > cikis.Date) continue;
            sonuc.Add((p, g, c.RowIndex));
        }
        return sonuc.ToArray();
    }

    /// <summary>Seçili gün(ler)e kod — <paramref name="kod"/> null ise eski kod, <paramref name="fm"/> null ise eski saat korunur.
    /// Hangi şantiyeye yazılacağı: seçili şantiye varsa o, yoksa hücrede şu an ne varsa o, o da yoksa personelin kendi şantiyesi.</summary>
    private void Uygula(string? kod, decimal? fm)
    {
        // Without write rights nothing changes and a warning is shown.
        if (!YazmaYetkisi) { Mesaj.Goster(this, "Hakediş değiştirme yetkiniz yok.", icon: MessageBoxIcon.Warning); return; }
        // A set, so a row with many selected days is redrawn only once.
        var dokunulan = new HashSet<int>();
        int atanacak = IkUi.Id(_atanacakProje);
        foreach (var (p, g, satir) in SeciliGunler().ToList())
        {
            _veri.Gun.TryGetValue((p.Id, g), out var eski);
            // Site priority: the chosen target site, else the site already on the cell, else the
            // person's entry in PersonelProje, else 0.
            int proje = atanacak > 0 ? atanacak : eski is not null && eski.ProjeId > 0 ? eski.ProjeId : _veri.PersonelProje.TryGetValue(p.Id, out var pp) ? pp : 0;
            // Only the exact pair "" and 0 deletes an entry. Otherwise a new cell replaces the old
            // one; for example, old code A with 2 hours plus palette code B gives B with 2 hours,
            // and F with 0 gives A with 0 hours.
            if (kod == "" && fm == 0) _veri.Gun.Remove((p.Id, g));
            else _veri.Gun[(p.Id, g)] = new IkHakedisHucre(kod ?? eski?.Kod ?? "", proje, fm ?? eski?.FmSaat ?? 0);
            dokunulan.Add(satir);
        }
        // With no usable day selected, nothing is redrawn and the form is not marked changed.
        if (dokunulan.Count == 0) return;
        foreach (int s in dokunulan) SatirYaz(s);
        _degisti = true;
        DurumYaz();
    }

    private void FmGir()
    {
        // Checks the selection before opening the dialog, so an empty selection never prompts for
        // hours.
        if (!SeciliGunler().Any()) { DurumYaz("Önce gün hücrelerini seçin."); return; }
        using var dlg = new IkMetinDialog("Fazla Mesai Saati", "Saat (0 = sil)", true);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A dot becomes a decimal comma only when no comma is present, so "1.5" reads as 1.5
        // hours; negative input is rejected, and 0 clears the hours but keeps the code.
        bool oldu = decimal.TryParse(dlg.Metin.Contains(',') ? dlg.Metin : dlg.Metin.Replace('.', ','), System.Globalization.NumberStyles.Number, IkUi.Tr, out var saat) && saat >= 0;
        if (!oldu) { Mesaj.Goster(this, "Geçerli bir saat girin.", icon: MessageBoxIcon.Warning); return; }
        Uygula(null, saat);
    }

    private void GridTus(object? sender, KeyEventArgs e)
    {
        // Keys are ignored while an amount cell is being edited, and also when the current cell is
        // not a day column.
        if (_grid.IsCurrentCellInEditMode) return;
        var c = _grid.CurrentCell;
        if (c is null || c.ColumnIndex < IlkGunKolon || c.ColumnIndex >= IlkGunKolon + _gunler.Count) return;
        // Delete and Backspace clear every selected day cell, not only the current one.
        if (e.KeyCode is Keys.Delete or Keys.Back) { Uygula("", 0); e.Handled = true; return; }
        if (e.KeyCode == Keys.F) { FmGir(); e.Handled = true; return; }
        if (e.KeyCode is >= Keys.D1 and <= Keys.D9 or >= Keys.NumPad1 and <= Keys.NumPad9)
        {
            // Keypad codes are numerically above the top-row digits, so the >= NumPad1 test
            // selects the keypad offset; both map 1 to index 0.
            int i = e.KeyCode >= Keys.NumPad1 ? e.KeyCode - Keys.NumPad1 : e.KeyCode - Keys.D1;
            // A digit with no matching code is still swallowed and does nothing.
            if (i < _kodlar.Count) Uygula(_kodlar[i].Kodu, null);
            e.Handled = e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Parses a typed amount: blank gives null; "12.5" becomes "12,5" and parses as 12.5, while
    /// "1.234,5" keeps its comma, so the dot is read as a group separator; unparsable text gives
    /// null.
    /// </summary>
    private static decimal? Sayi(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return null;
        if (!s.Contains(',')) s = s.Replace('.', ',');
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number, IkUi.Tr, out var d) ? d : null;
    }

    private void SayiDogrula(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        // Only the three editable amount columns are validated; a blank is allowed and means "no
        // value".
        if (_grid.Columns[e.ColumnIndex].Name is not ("yev" or "ek" or "gr")) return;
        string t = (e.FormattedValue?.ToString() ?? "").Trim();
        // Cancelling keeps the user in the cell and shows the row error until a number or a blank
        // is entered.
        if (t.Length > 0 && Sayi(t) is null) { e.Cancel = true; _grid.Rows[e.RowIndex].ErrorText = "Tutar girin."; return; }
        _grid.Rows[e.RowIndex].ErrorText = "";
    }

    private void DegerYaz(object? sender, DataGridViewCellEventArgs e)
    {
        string ad = _grid.Columns[e.ColumnIndex].Name;
        if (ad is not ("yev" or "ek" or "gr")) return;
        if (_grid.Rows[e.RowIndex].Tag is not IkPersonel p) return;
        // Without write rights the typed text is replaced by redrawing the row from unchanged
        // _veri.
        if (!YazmaYetkisi) { SatirYaz(e.RowIndex); return; }          // yetkisiz tuşlama geri alınsın
        decimal? deger = Sayi(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "");
        // A monthly value record is created on first edit for this person.
        if (!_veri.AyDeger.TryGetValue(p.Id, out var a)) _veri.AyDeger[p.Id] = a = new IkHakedisAyDeger();
        switch (ad)
        {
            // A blank yevmiye stores null, returning to the default wage, while blank bonus or
            // informal pay stores 0.
            case "yev": a.Yevmiye = deger; break;
            case "ek": a.EkPrim = deger ?? 0; break;
            case "gr": a.GayriResmi = deger ?? 0; break;
        }
        _degisti = true;
        // The redraw is queued with BeginInvoke so it runs after the grid finishes ending the
        // edit.
        BeginInvoke(() => { SatirYaz(e.RowIndex); DurumYaz(); });
    }

    /// <summary>
    /// Source 1 is the timesheet and 2 is the shift plan, as the button labels show; the service
    /// returns how many days it filled.
    /// </summary>
    private void Doldur(int kaynak)
    {
        if (!YazmaYetkisi) return;
        try
        {
            int n = IkHakedisServis.Doldur(_veri, kaynak, _kodlar);
            // Every row is redrawn because a fill can touch any person.
            for (int r = 0; r < _grid.Rows.Count; r++) SatirYaz(r);
            if (n > 0) _degisti = true;
            DurumYaz(n > 0 ? $"{n} boş gün dolduruldu — kontrol edip kaydedin." : "Doldurulacak boş gün bulunamadı.");
        }
        catch (Exception ex) { Mesaj.Goster(this, "Doldurulamadı:\n" + ex.Message); }
    }

    private void Odemeler()
    {
        if (_grid.CurrentRow?.Tag is not IkPersonel p) { DurumYaz("Önce bir personel satırı seçin."); return; }
        if (!ParaGoster) { Mesaj.Goster(this, "Ücret görme yetkiniz yok (İK Yetkileri → Ücret).", icon: MessageBoxIcon.Warning); return; }
        // The row index is captured before the modal dialog so the same row is redrawn afterwards.
        int satir = _grid.CurrentRow!.Index;
        using var f = new IkHakedisOdemeForm(p, _veri.Yil, _veri.Ay, YazmaYetkisi);
        f.ShowDialog(this);
        // Payments for the whole month are reloaded after the dialog closes, however it was
        // closed, so the payment columns reflect what the dialog stored.
        _veri.Odemeler = IkHakedisServis.Odemeler(_veri.Yil, _veri.Ay);
        SatirYaz(satir);
        DurumYaz();
    }

    private void Kaydet()
    {
        if (!YazmaYetkisi) { Mesaj.Goster(this, "Hakediş kaydetme yetkiniz yok.", icon: MessageBoxIcon.Warning); return; }
        // Committing a pending cell edit first lets DegerYaz put it into _veri before saving.
        _grid.EndEdit();
        try
        {
            UseWaitCursor = true;
            // If saving throws, _degisti stays set and the edits remain in memory.
            IkHakedisServis.Kaydet(_veri);
            _degisti = false;
            DurumYaz("Kaydedildi.");
        }
        catch (Exception ex) { Mesaj.Goster(this, "Kaydedilemedi:\n" + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Exports the grid's displayed text, so hidden wage columns are left out and zero amounts
    /// appear as blanks.
    /// </summary>
    private void ExcelAktar()
    {
        using var sfd = new SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = $"Hakedis_{_veri.Yil}_{_veri.Ay:00}.csv" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        var sb = new System.Text.StringBuilder();
        // Cells are separated by semicolons, and each header and value goes through CsvAlan.
        sb.AppendLine(string.Join(";", _grid.Columns.Cast<DataGridViewColumn>().Select(c => CsvAlan(c.HeaderText))));
        foreach (DataGridViewRow r in _grid.Rows)
            sb.AppendLine(string.Join(";", r.Cells.Cast<DataGridViewCell>().Select(c => CsvAlan(c.Value))));
        try
        {
            // Written as UTF-8 with a byte order mark.
            System.IO.File.WriteAllText(sfd.FileName, sb.ToString(), new System.Text.UTF8Encoding(true)); // BOM — Excel Türkçe açsın
            Mesaj.Goster(this, "Kaydedildi:\n" + sfd.FileName, icon: MessageBoxIcon.Information);
        }
        catch (Exception ex) { Mesaj.Goster(this, "Yazılamadı:\n" + ex.Message); }
    }

    /// <summary>
    /// Builds the status line; wage totals are summed over all personnel through Hesap, and elden
    /// plus avans are reported together.
    /// </summary>
    private void DurumYaz(string? ek = null)
    {
        decimal toplam = 0, kalan = 0, odenen = 0, banka = 0;
        if (ParaGoster) foreach (var p in _veri.Personel)
        {
            var h = IkHakedisServis.Hesap(_veri, p, _kodlar, _fmKatsayi);
            toplam += h.Toplam; kalan += h.Kalan; odenen += h.Elden + h.Avans; banka += h.Banka;
        }
        _durum.Text = $"{IkUi.Tr.DateTimeFormat.GetMonthName(_veri.Ay)} {_veri.Yil}  ·  {_veri.Personel.Count} personel"
            + (ParaGoster ? $"  ·  hakediş {toplam:N2}  ·  bankadan {banka:N2}  ·  elden + avans {odenen:N2}  ·  kalan {kalan:N2}" : "")
            + (_degisti ? "  ·  KAYDEDİLMEMİŞ" : "")
            + (ek is not null ? "  ·  " + ek : "")
            + "   |   Gün seç → kod / 1-9, F = fazla mesai saati, Del = temizle; mavi başlıklı kolonlara yazılır";
        // Amber text signals unsaved edits.
        _durum.ForeColor = _degisti ? Color.FromArgb(217, 119, 6) : UiTema.MetinSoluk;
    }

    /// <summary>F5 kaydeder; Esc (hücre düzenlenmiyorsa) formu kapatır.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F5 saves from anywhere in the form, including while a cell is being edited, since Kaydet
        // commits the edit first.
        if (keyData == Keys.F5) { Kaydet(); return true; }
        // Close still raises FormClosing, so the unsaved-changes prompt applies.
        if (keyData == Keys.Escape && !_grid.IsCurrentCellInEditMode) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>CSV hücresindeki ;" gibi karakterler dosya sınırlarını bozardı — tırnak içine al.</summary>
    internal static string CsvAlan(object? o)
    {
        // Line breaks, such as those in the two-line headers, become spaces.
        string s = Convert.ToString(o, IkUi.Tr)?.Replace("\n", " ") ?? "";
        // A value with a semicolon or quote is wrapped in quotes with inner quotes doubled, for
        // example a"b becomes "a""b".
        return s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
