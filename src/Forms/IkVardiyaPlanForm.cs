/*
 * Builds an editable weekly or monthly shift plan: one row per employee and one column per day.
 * Yukle loads shift definitions, employees, saved plan cells (from seven days before the period),
 * leaves and holidays, then rebuilds the palette and the grid. Every edit goes into the _degisen
 * overlay rather than into _plan, and Hucre always reads the overlay first. SatirYaz repaints a
 * row from these sources and totals its hours and days off. Kaydet sends the overlay to the
 * service and merges it into _plan; reloading, shifting the period or closing asks first while
 * edits are pending.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Üst personel için haftalık vardiya planlama.
/// Personel × gün tablosu; her güne vardiya atanır. Hücre kopyalama, hafta kopyalama,
/// 45 saat ve 7 günde hafta tatili uyarıları.</summary>
public sealed class IkVardiyaPlanForm : Form
{
    private readonly ComboBox _isyeri = IkUi.Combo(200);
    private readonly ComboBox _dep = IkUi.Combo(200);
    /// <summary>
    /// Period length selector: index 0 is one week, 1 is two weeks, 2 is a calendar month; Donem
    /// and Kaydir both branch on this index.
    /// </summary>
    private readonly ComboBox _sure = IkUi.Combo(110);
    private readonly DateTimePicker _bas = IkUi.Tarih(false);
    private readonly DataGridView _grid;
    private readonly FlowLayoutPanel _palet;
    private readonly Label _durum;
    private readonly PosButton _kaydet;

    private List<IkVardiya> _vardiyalar = new();
    private List<IkPersonel> _personel = new();
    private List<DateTime> _gunler = new();
    /// <summary>
    /// Saved plan cells keyed by employee id and day, covering the period plus the seven days
    /// before it so week-copying has a source; updated in place after a successful save.
    /// </summary>
    private Dictionary<(int Pid, DateTime Gun), IkPlanHucre> _plan = new();
    /// <summary>
    /// Pending edits; a null value means the cell is cleared. Degistir keeps an entry only while it
    /// differs from _plan, so Count is the number of real unsaved differences.
    /// </summary>
    private readonly Dictionary<(int Pid, DateTime Gun), IkPlanHucre?> _degisen = new();
    private List<IkPlanIzin> _izinler = new();
    private Dictionary<DateTime, (string Adi, bool Yarim)> _tatiller = new();
    /// <summary>
    /// Set while selectors are changed from code, so their change handlers neither prompt nor
    /// reload.
    /// </summary>
    private bool _yukleniyor;
    private readonly EkranYetki _yetki = EkranYetkiBaglami.Al();
    /// <summary>
    /// Any one of the three rights allows editing; Uygula, OncekiHaftayiKopyala and Kaydet check
    /// it, and Ilk uses it to disable the save button.
    /// </summary>
    private bool YazmaYetkisi => _yetki.Yeni || _yetki.Duzelt || _yetki.Kaydet;
    /// <summary>
    /// Day columns start at this index; day i of _gunler sits in column IlkGunKolon + i, followed
    /// by the "saat" and "ht" total columns.
    /// </summary>
    private const int IlkGunKolon = 3;   // 0 sicil, 1 ad, 2 departman

    public IkVardiyaPlanForm()
    {
        Text = "CyvoDor — Vardiya Planlama";
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        _grid = new DataGridView { Dock = DockStyle.Fill };
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        // Cells are never edited in place; values arrive only through the palette buttons and the
        // key shortcuts, which act on the whole selection.
        _grid.ReadOnly = true;
        _grid.MultiSelect = true;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.RowHeadersVisible = false;
        _grid.BackgroundColor = UiTema.Panel;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersHeight = 44;
        _grid.DefaultCellStyle.BackColor = UiTema.KutuZemin;
        _grid.DefaultCellStyle.ForeColor = UiTema.Metin;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(250, 204, 21);
        _grid.DefaultCellStyle.SelectionForeColor = Color.Black;
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _grid.RowTemplate.Height = 28;
        _grid.GridColor = UiTema.Cizgi;
        _grid.KeyDown += GridTus;
        // A right click on an unselected cell selects just that cell, while a right click inside
        // an existing selection keeps the multi-cell selection intact.
        _grid.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0 && !_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected)
            { _grid.ClearSelection(); _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected = true; }
        };

        _palet = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 6, 8, 0), WrapContents = false, AutoScroll = true };
        _durum = new Label { AutoSize = true, Margin = new Padding(14, 9, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.MetinSoluk };
        _kaydet = new PosButton { Text = "Kaydet (F5)", Size = new Size(130, 32), Margin = new Padding(8, 1, 0, 0), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        _kaydet.Renk = UiTema.Basari;
        _kaydet.RenkAlt = UiTema.BasariKoyu;
        _kaydet.Click += (_, _) => Kaydet();

        Controls.Add(_grid);
        Controls.Add(_palet);
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "Vardiya Planlama"));

        Load += (_, _) => Ilk();
        // Closing is cancelled when pending edits exist and the user declines; F5 or the save
        // button must be used to keep them.
        FormClosing += (_, e) =>
        {
            if (_degisen.Count > 0 && !Mesaj.Onay(this, $"{_degisen.Count} kaydedilmemiş plan değişikliği var. Kaydetmeden kapatılsın mı?", "CyvoDor"))
                e.Cancel = true;
        };
    }

    /// <summary>Üst bar: seçiciler ve aksiyonlar üst satırda, durum metni alt satırda.</summary>
    private Panel UstBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = UiTema.Panel, Padding = new Padding(10, 6, 10, 4) };
        var satir1 = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = UiTema.Panel };
        satir1.Controls.Add(SpaUi.BarEtiket("SGK İşyeri:"));
        satir1.Controls.Add(_isyeri);
        satir1.Controls.Add(SpaUi.BarEtiket("Departman:"));
        satir1.Controls.Add(_dep);
        satir1.Controls.Add(SpaUi.BarEtiket("Başlangıç:"));
        satir1.Controls.Add(_bas);
        satir1.Controls.Add(_sure);
        satir1.Controls.Add(Dugme("< Önceki", UiTema.GriButon, () => Kaydir(-1), 90));
        satir1.Controls.Add(Dugme("Sonraki >", UiTema.GriButon, () => Kaydir(1), 90));
        satir1.Controls.Add(Dugme("Yenile", UiTema.Vurgu, () => { if (KayitsizOnay()) Yukle(); }, 90));
        satir1.Controls.Add(Dugme("Önceki Haftayı Kopyala", Color.FromArgb(124, 58, 237), OncekiHaftayiKopyala, 190));
        satir1.Controls.Add(_kaydet);
        // The break after the save button pushes _durum onto a second line beneath the selectors
        // and buttons.
        satir1.SetFlowBreak(_kaydet, true);
        _durum.Margin = new Padding(4, 8, 0, 0);
        satir1.Controls.Add(_durum);
        foreach (Control c in satir1.Controls) if (c is ComboBox or DateTimePicker) c.Margin = new Padding(4, 4, 6, 0);
        bar.Controls.Add(satir1);
        return bar;
    }

    private static PosButton Dugme(string metin, Color renk, Action tikla, int w)
    {
        var d = new PosButton { Text = metin, Renk = renk, Size = new Size(w, 32), Margin = new Padding(4, 1, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        // Grey buttons get the normal text colour instead of their default text colour.
        if (renk == UiTema.GriButon) d.UstMetin = UiTema.Metin;
        d.Click += (_, _) => tikla();
        return d;
    }

    private void Ilk()
    {
        _yukleniyor = true;
        try
        {
            IkUi.Doldur(_isyeri, IkServis.Isyerleri(KayitDurum.Aktif).Select(i => (i.Id, i.Adi)), 0, true);
            // Item 0 is replaced by an "all" entry with id 0; when exactly one workplace follows
            // it, that workplace is preselected instead.
            _isyeri.Items[0] = new IkUi.Secim(0, "— tümü —");
            _isyeri.SelectedIndex = _isyeri.Items.Count == 2 ? 1 : 0;
            IkUi.Doldur(_dep, IkServis.Departmanlar(KayitDurum.Aktif).Select(d => (d.Id, d.ToString())), 0, true);
            _dep.Items[0] = new IkUi.Secim(0, "— tümü —");
            _dep.SelectedIndex = 0;
            _sure.Items.AddRange(new object[] { "1 Hafta", "2 Hafta", "Ay" });
            _sure.SelectedIndex = 0;
            var bugun = DateTime.Today;
            // Steps back to Monday: for a Wednesday (DayOfWeek 3), (3+6)%7 = 2 days back; for a
            // Sunday (0), 6 days back.
            _bas.Value = bugun.AddDays(-(((int)bugun.DayOfWeek + 6) % 7));   // bu haftanın pazartesisi
        }
        finally { _yukleniyor = false; }
        // Handlers are attached only after the initial values are set, so Ilk triggers exactly one
        // load, the explicit Yukle below.
        _isyeri.SelectedIndexChanged += (_, _) => { if (!_yukleniyor && KayitsizOnay()) Yukle(); };
        _dep.SelectedIndexChanged += (_, _) => { if (!_yukleniyor && KayitsizOnay()) Yukle(); };
        _sure.SelectedIndexChanged += (_, _) => { if (!_yukleniyor && KayitsizOnay()) Yukle(); };
        _bas.ValueChanged += (_, _) => { if (!_yukleniyor && KayitsizOnay()) Yukle(); };
        _kaydet.Enabled = YazmaYetkisi;
        Yukle();
    }

    private bool KayitsizOnay()
    {
        if (_degisen.Count == 0) return true;
        if (!Mesaj.Onay(this, $"{_degisen.Count} kaydedilmemiş değişiklik var. Kaydedilmeden devam edilsin mi? (değişiklikler kaybolur)", "CyvoDor")) return false;
        // Accepting discards the edits here, so the Yukle that follows does not find them and
        // prompt a second time.
        _degisen.Clear();
        return true;
    }

    /// <summary>Hafta/ay kaydır: +1 sonraki, −1 önceki.</summary>
    private void Kaydir(int yon)
    {
        if (!KayitsizOnay()) return;
        // The flag stops ValueChanged from reloading mid-change; Yukle runs once afterwards.
        _yukleniyor = true;
        try
        {
            // In week modes the step is (index+1)*7 days: 7 for one week, 14 for two weeks, times
            // the direction.
            if (_sure.SelectedIndex == 2) _bas.Value = _bas.Value.AddMonths(yon);
            else _bas.Value = _bas.Value.AddDays((_sure.SelectedIndex + 1) * 7 * yon);
        }
        finally { _yukleniyor = false; }
        Yukle();
    }

    private (DateTime Bas, DateTime Bit) Donem()
    {
        var b = _bas.Value.Date;
        // Month mode snaps to the first of the picked month, so 15 March gives 1 to 31 March; week
        // modes end (index+1)*7−1 days after the start, e.g. 13 days later for two weeks.
        if (_sure.SelectedIndex == 2)
        {
            b = new DateTime(b.Year, b.Month, 1);
            return (b, b.AddMonths(1).AddDays(-1));
        }
        return (b, b.AddDays((_sure.SelectedIndex + 1) * 7 - 1));
    }

    private void Yukle()
    {
        try
        {
            UseWaitCursor = true;
            var (bas, bit) = Donem();
            _vardiyalar = IkVardiyaServis.Vardiyalar(KayitDurum.Aktif);
            _personel = IkVardiyaServis.PlanPersoneli(bas, bit, IkUi.Id(_isyeri), IkUi.Id(_dep));
            _plan = IkVardiyaServis.Plan(bas.AddDays(-7), bit);   // önceki hafta kopyalaması için bir önceki hafta dâhil
            _izinler = IkVardiyaServis.PlanIzinleri(bas, bit);
            _tatiller = new Dictionary<DateTime, (string, bool)>();
            // Holidays are fetched per calendar year, so a period spanning New Year gets both
            // years.
            for (int y = bas.Year; y <= bit.Year; y++)
                foreach (var t in IkTanimServis.Tatiller(KayitDurum.Aktif, y))
                    _tatiller[t.Tarih.Date] = (t.Adi, t.YarimGun);
            // Loaded data replaces anything pending; callers confirm discarding through
            // KayitsizOnay first.
            _degisen.Clear();
            // Inclusive list of days: a one-week period gives 7 dates, a 31-day month 31.
            _gunler = Enumerable.Range(0, (bit - bas).Days + 1).Select(i => bas.AddDays(i)).ToList();
            PaletKur();
            IzgaraKur();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Plan okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; DurumYaz(); }
    }

    /// <summary>Yapışkan vardiya paleti: seçili hücrelere hangi vardiya yazılacak.
    /// Kendi içinde kaydırılabilir — 12+ vardiya tanımı olsa da tüm toolbar görünür.</summary>
    private void PaletKur()
    {
        _palet.Controls.Clear();
        _palet.BackColor = UiTema.Panel;
        _palet.Controls.Add(SpaUi.BarEtiket("Seçili hücrelere:"));
        int i = 1;
        foreach (var v in _vardiyalar)
        {
            // Only the first nine shifts get a numeric prefix, matching the 1–9 shortcuts in
            // GridTus, which index _vardiyalar in the same order.
            var d = Dugme((i <= 9 ? i + ") " : "") + v.Kodu + "  " + v.SaatMetni, v.RenkC,
                () => Uygula(new IkPlanHucre(0, v.Id)), 0);
            // Width fits the label plus padding but never drops below 110 pixels.
            d.Width = Math.Max(110, TextRenderer.MeasureText(d.Text, d.Font).Width + 24);
            d.RenkAlt = UiTema.Koyult(v.RenkC, 30);
            _palet.Controls.Add(d);
            i++;
        }
        _palet.Controls.Add(Dugme("H) Hafta Tatili", Color.FromArgb(100, 116, 139), () => Uygula(new IkPlanHucre(1, 0)), 130));
        _palet.Controls.Add(Dugme("Del) Temizle", UiTema.Tehlike, () => Uygula(null), 110));
        if (_vardiyalar.Count == 0)
            _palet.Controls.Add(new Label { Text = "Vardiya tanımı yok — Bordro Tanımları → Vardiya Tanımları'ndan ekleyin.", AutoSize = true, ForeColor = UiTema.Tehlike, Margin = new Padding(10, 9, 0, 0) });
    }

    private void IzgaraKur()
    {
        _grid.SuspendLayout();
        _grid.Columns.Clear();
        _grid.Rows.Clear();

        Kolon("sicil", "Sicil", 60, true);
        Kolon("ad", "Personel", 170, true);
        Kolon("dep", "Departman", 120, true);
        var tr = IkUi.Tr;
        foreach (var d in _gunler)
        {
            var c = Kolon("g" + d.ToString("yyyyMMdd"), d.ToString("ddd", tr) + "\n" + d.ToString("dd.MM"), 58, false);
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Holiday colouring takes precedence over weekend colouring for the same header.
            if (_tatiller.ContainsKey(d)) c.HeaderCell.Style.BackColor = UiTema.Tehlike;
            else if (d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday) c.HeaderCell.Style.BackColor = UiTema.MarkaKoyu;
            if (d == DateTime.Today) c.HeaderCell.Style.ForeColor = Color.FromArgb(250, 204, 21);
            c.HeaderCell.ToolTipText = _tatiller.TryGetValue(d, out var t) ? t.Adi + (t.Yarim ? " (yarım gün)" : "") : d.ToString("dd MMMM yyyy dddd", tr);
        }
        var co = Kolon("saat", "Saat", 64, false);
        co.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        var ch = Kolon("ht", "H.T.", 48, false);
        ch.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

        foreach (var pr in _personel)
        {
            var r = _grid.Rows.Add();
            // The row Tag carries the employee record; SatirYaz and Uygula skip rows without one.
            _grid.Rows[r].Tag = pr;
            _grid.Rows[r].Cells[0].Value = pr.SicilNo;
            _grid.Rows[r].Cells[1].Value = pr.AdSoyad;
            _grid.Rows[r].Cells[2].Value = pr.DepartmanAdi;
            SatirYaz(r);
        }
        _grid.ResumeLayout();
    }

    private DataGridViewColumn Kolon(string ad, string baslik, int w, bool sabit)
    {
        int i = _grid.Columns.Add(ad, baslik);
        var c = _grid.Columns[i];
        c.Width = w;
        c.Frozen = sabit;
        c.SortMode = DataGridViewColumnSortMode.NotSortable;
        if (sabit)
        {
            c.DefaultCellStyle.BackColor = UiTema.Panel;
            c.DefaultCellStyle.Font = new Font("Segoe UI", 9.5f);
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        }
        return c;
    }

    /// <summary>
    /// The overlay wins even when it holds null, so a cleared cell reads as empty instead of
    /// falling back to the saved value.
    /// </summary>
    private IkPlanHucre? Hucre(int pid, DateTime g)
        => _degisen.TryGetValue((pid, g), out var d) ? d : (_plan.TryGetValue((pid, g), out var db) ? db : null);

    /// <summary>
    /// First leave whose range contains the day, with both ends inclusive.
    /// </summary>
    private IkPlanIzin? Izin(int pid, DateTime g)
        => _izinler.FirstOrDefault(z => z.PersonelId == pid && g >= z.Bas && g <= z.Bit);

    /// <summary>Bir personel satırını (hücreler + saat + uyarı) yeniden çiz.</summary>
    private void SatirYaz(int satir)
    {
        if (_grid.Rows[satir].Tag is not IkPersonel p) return;
        decimal top = 0;
        int ht = 0;
        bool uyari = false;
        var haftalar = new Dictionary<int, (decimal Saat, bool Hty, int Adet)>();   // TR haftası indeksi
        for (int i = 0; i < _gunler.Count; i++)
        {
            var g = _gunler[i];
            var hucre = _grid.Rows[satir].Cells[IlkGunKolon + i];
            var pl = Hucre(p.Id, g);
            var z = Izin(p.Id, g);
            // Days before the hire date or after the exit date count as outside employment; they
            // are shown as a dash and Uygula and the week copy never change them.
            bool girmemis = (p.IseGirisTarihi is DateTime gi && g < gi.Date) || (p.CikisTarihi is DateTime ck && g > ck.Date);
            string metin = "";
            var arka = UiTema.KutuZemin;
            var yazi = UiTema.Metin;
            // Display priority: outside employment, then leave, then day off, then shift; leave
            // hides a planned shift and keeps its hours out of the total.
            if (girmemis)
            {
                metin = "—"; arka = UiTema.Panel; yazi = UiTema.MetinSoluk;
            }
            else if (z != null)
            {
                // A question mark is appended unless the leave's Durum is 3.
                metin = Kisa(z.Tur) + (z.Durum == 3 ? "" : "?");
                // A leave colour of 0 falls back to the fixed teal colour.
                arka = z.Renk != 0 ? Color.FromArgb(z.Renk) : Color.FromArgb(13, 148, 136);
                yazi = Color.White;
            }
            else if (pl is { GunTip: 1 })
            {
                metin = "HT"; arka = Color.FromArgb(100, 116, 139); yazi = Color.White;
            }
            else if (pl is { GunTip: 0, VardiyaId: var vid })
            {
                var v = _vardiyalar.FirstOrDefault(x => x.Id == vid);
                if (v != null) { metin = v.Kodu; arka = v.RenkC; yazi = Color.White; top += v.NetSaat; }
            }
            // A holiday tints only cells still on the default background, so shifts and leaves
            // keep their own colours.
            if (_tatiller.ContainsKey(g) && arka == UiTema.KutuZemin) arka = Color.FromArgb(254, 226, 226);
            // An asterisk marks a cell with a pending edit, as the status line explains.
            if (_degisen.ContainsKey((p.Id, g))) metin += "*";
            hucre.Value = metin;
            hucre.Style.BackColor = arka;
            hucre.Style.ForeColor = yazi;
            hucre.ToolTipText = Ipucu(p, g);

            // 45 saat / 7 gün uyarısı için hafta biriktir (pazartesi başlangıçlı).
            int hafta = (int)(g - _gunler[0].AddDays(-(((int)_gunler[0].DayOfWeek + 6) % 7))).TotalDays / 7;
            var h = haftalar.TryGetValue(hafta, out var hv) ? hv : (Saat: 0M, Hty: false, Adet: 0);
            // Weekly hours add shift net hours only on working days without leave, the same days
            // that feed the row total.
            h.Saat += pl is { GunTip: 0, VardiyaId: var vv, } && girmemis == false && z == null
                ? _vardiyalar.FirstOrDefault(v => v.Id == vv)?.NetSaat ?? 0 : 0;
            // A week counts as having rest if any of its days is a day off, on leave or outside
            // employment.
            h.Hty = h.Hty || (pl is { GunTip: 1 } || z != null || girmemis);
            // Adet counts only the days of that week inside the period, so partial weeks at month
            // edges stay below 7 and never raise the no-rest warning.
            h.Adet++;
            haftalar[hafta] = h;
            // The H.T. column counts day-off cells not covered by a leave.
            if (pl is { GunTip: 1 } && z == null) ht++;
        }
        // 45 saat aşımı veya 7 günlük haftada hiç tatil yok → uyarı
        foreach (var h in haftalar.Values)
            if (h.Saat > 45m || (h.Adet == 7 && !h.Hty)) uyari = true;
        var co = _grid.Rows[satir].Cells["saat"];
        // Format "0.#" shows at most one decimal, so 40 shows as "40".
        co.Value = top.ToString("0.#", IkUi.Tr);
        co.Style.BackColor = uyari ? UiTema.Tehlike : UiTema.Panel;
        co.Style.ForeColor = uyari ? Color.White : UiTema.Metin;
        co.ToolTipText = uyari ? "Uyarı: bir haftada 45 saat aşılıyor ya da 7 günlük dönemde hafta tatili yok." : "";
        _grid.Rows[satir].Cells["ht"].Value = ht.ToString();
        _grid.Rows[satir].Cells["ht"].Style.BackColor = UiTema.Panel;
    }

    /// <summary>
    /// Leave label is the first word of the type, cut to five characters; a blank type gives "İZ".
    /// </summary>
    private static string Kisa(string tur)
    {
        var k = tur.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return k.Length > 0 ? (k[0].Length > 5 ? k[0][..5] : k[0]) : "İZ";
    }

    /// <summary>
    /// Builds a multi-line tooltip: name and date, then leave, plan value and holiday lines when
    /// present.
    /// </summary>
    private string Ipucu(IkPersonel p, DateTime g)
    {
        var l = new List<string> { $"{p.AdSoyad} — {g.ToString("dd.MM.yyyy dddd", IkUi.Tr)}" };
        var z = Izin(p.Id, g);
        if (z != null) l.Add($"İzin: {z.Tur} ({IkIzinDurum.Ad(z.Durum)})");
        var pl = Hucre(p.Id, g);
        if (pl is { GunTip: 1 }) l.Add("Hafta tatili");
        else if (pl is { GunTip: 0, VardiyaId: var vid })
        {
            var v = _vardiyalar.FirstOrDefault(x => x.Id == vid);
            if (v != null) l.Add($"{v.Adi} {v.SaatMetni} ({v.NetSaat:0.##} saat)");
        }
        if (_tatiller.TryGetValue(g, out var t)) l.Add("Resmî tatil: " + t.Adi + (t.Yarim ? " (yarım gün)" : ""));
        return string.Join("\n", l);
    }

    /// <summary>Seçili hücrelere bir plan değeri uygular (null = temizle).</summary>
    private void Uygula(IkPlanHucre? deger)
    {
        if (!YazmaYetkisi)
        {
            Mesaj.Goster(this, "Vardiya planı değiştirme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Collects touched rows so each is repainted once, however many of its cells were
        // selected.
        var degisti = new HashSet<int>();
        foreach (DataGridViewCell c in _grid.SelectedCells)
        {
            // Selected cells in the fixed columns or the total columns are ignored.
            if (c.ColumnIndex < IlkGunKolon || c.ColumnIndex >= IlkGunKolon + _gunler.Count) continue;
            if (_grid.Rows[c.RowIndex].Tag is not IkPersonel p) continue;
            var g = _gunler[c.ColumnIndex - IlkGunKolon];
            if (p.IseGirisTarihi is DateTime gi && g < gi.Date) continue;
            if (p.CikisTarihi is DateTime co && g > co.Date) continue;
            Degistir(p.Id, g, deger);
            degisti.Add(c.RowIndex);
        }
        foreach (var r in degisti) SatirYaz(r);
        DurumYaz();
    }

    private void Degistir(int pid, DateTime g, IkPlanHucre? deger)
    {
        // Plandaki mevcut değerle aynıysa izleme dışı tut.
        var orijinal = _plan.TryGetValue((pid, g), out var o) ? (IkPlanHucre?)o : null;
        if (Nullable.Equals(orijinal, deger)) _degisen.Remove((pid, g));
        else _degisen[(pid, g)] = deger;
    }

    /// <summary>Kısayollar: 1-9 vardiya, H hafta tatili, Del/Backspace temizle.</summary>
    private void GridTus(object? sender, KeyEventArgs e)
    {
        // Delete and Backspace clear the selection, H marks a day off; both are marked handled so
        // the grid does nothing else with them.
        if (e.KeyCode is Keys.Delete or Keys.Back) { Uygula(null); e.Handled = true; return; }
        if (e.KeyCode == Keys.H) { Uygula(new IkPlanHucre(1, 0)); e.Handled = true; return; }
        if (e.KeyCode is >= Keys.D1 and <= Keys.D9 or >= Keys.NumPad1 and <= Keys.NumPad9)
        {
            // Maps both digit rows to a zero-based index: D3 and NumPad3 give 2, the third shift;
            // digits beyond the shift count are swallowed without effect.
            int idx = e.KeyCode >= Keys.NumPad1 ? e.KeyCode - Keys.NumPad1 : e.KeyCode - Keys.D1;
            if (idx < _vardiyalar.Count) Uygula(new IkPlanHucre(0, _vardiyalar[idx].Id));
            e.Handled = true;
        }
    }

    private void OncekiHaftayiKopyala()
    {
        if (!YazmaYetkisi)
        {
            Mesaj.Goster(this, "Vardiya planı değiştirme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Yes overwrites filled cells; No fills only cells that read empty, overlay included.
        bool ustune = Mesaj.Onay(this, "Önceki haftanın planı bu döneme haftalık tekrar olarak kopyalanacak.\n\nDolu hücrelerin ÜZERİNE de yazılsın mı?\n(Hayır = yalnız boş hücreler doldurulur)", "CyvoDor");
        int sayac = 0;
        foreach (var p in _personel)
            foreach (var g in _gunler)
            {
                if (p.IseGirisTarihi is DateTime gi && g < gi.Date) continue;
                if (p.CikisTarihi is DateTime co && g > co.Date) continue;
                if (!ustune && Hucre(p.Id, g) != null) continue;
                // Days are visited in ascending order per employee, so later weeks copy from cells
                // already copied in this loop; the first week reads the week before, loaded into
                // _plan by Yukle.
                var onceki = Hucre(p.Id, g.AddDays(-7));
                if (onceki == null) continue;
                Degistir(p.Id, g, onceki);
                sayac++;
            }
        for (int r = 0; r < _grid.Rows.Count; r++) SatirYaz(r);
        DurumYaz();
        if (sayac == 0) Mesaj.Goster(this, "Kopyalanacak plan bulunamadı (önceki haftada plan yok).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Kaydet()
    {
        if (!YazmaYetkisi)
        {
            Mesaj.Goster(this, "Vardiya planı kaydetme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_degisen.Count == 0) { DurumYaz("Kaydedilecek değişiklik yok."); return; }
        try
        {
            UseWaitCursor = true;
            // The service receives the whole overlay, null entries included; the returned count
            // goes into the status line.
            int n = IkVardiyaServis.PlanKaydet(_degisen);
            // Merging into _plan makes saved values the new baseline for Degistir and Hucre
            // without a reload.
            foreach (var ((pid, g), v) in _degisen)
            {
                if (v is { } hv) _plan[(pid, g)] = hv; else _plan.Remove((pid, g));
            }
            _degisen.Clear();
            // Every row is repainted so the asterisks disappear.
            for (int r = 0; r < _grid.Rows.Count; r++) SatirYaz(r);
            DurumYaz($"{n} hücre kaydedildi.");
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Kaydedilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    private void DurumYaz(string? ek = null)
    {
        var (bas, bit) = Donem();
        _durum.Text = $"{bas:dd.MM.yyyy} - {bit:dd.MM.yyyy}  ·  {_personel.Count} personel"
            + (_degisen.Count > 0 ? $"  ·  {_degisen.Count} kaydedilmemiş değişiklik (*)" : "")
            + (ek != null ? "  ·  " + ek : "")
            + "   |   Hücre seç → vardiya düğmesi / 1-9, H = hafta tatili, Del = temizle";
        // Amber text signals unsaved changes; otherwise the muted colour is used.
        _durum.ForeColor = _degisen.Count > 0 ? Color.FromArgb(217, 119, 6) : UiTema.MetinSoluk;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F5) { Kaydet(); return true; }
        // Escape goes through Close, so the unsaved-changes prompt in FormClosing still applies.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
