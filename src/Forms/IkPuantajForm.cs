/*
 * Loads one month's attendance sheet for the chosen year, month and workplace and shows it as a
 * grid: one row per employee, one column per day, then per-code day totals, shortfall and sgk
 * summaries, and editable hour columns for hour-type overtime. Palette buttons, digit keys and
 * hour cells change the in-memory `_veri` dictionaries (`Gun` keyed by employee id and date,
 * `Deger` keyed by employee id and overtime id), and `SatirYaz` then redraws the affected rows.
 * `Hesapla` refills the sheet through `IkPuantajServis`, and `Kaydet` persists it. `_degisti`
 * tracks unsaved work and guards period changes, closing and locking. `YazmaYetkisi` gates every
 * write path.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Puantaj cetveli.</summary>
/// <remarks>
/// Personel × gün cetveli; seçili günler renkli puantaj kodu düğmeleriyle boyanır.
/// Resmî tatil günlerinin kolon başlığı kırmızı, Pazar günleri koyu. Otomatik doldurma vardiya planı,
/// izinler ve resmî tatillerden yapılır; PDKS opsiyonel. Kilitli ayın puantajı değiştirilemez ve
/// bordroya hazır sayılır.
///
/// Kısayollar (cetvelde gün hücresi seçiliyken): 1-9 → boya; Delete veya
/// Backspace → temizle; F5 → Kaydet; Esc → kapat.
/// </remarks>
public sealed class IkPuantajForm : Form
{
    /// <summary>
    /// Day i of the month sits at grid index 3 + i, so the 1st is at index 3 and the 31st at index
    /// 33. This holds only while `IzgaraKur` adds exactly three frozen columns before the day
    /// columns.
    /// </summary>
    private const int IlkGunKolon = 3; // 0 sicil, 1 ad, 2 departman, 3.. günler, sonra özetler

    /// <summary>
    /// Filled in `Ilk`. `_yil` holds plain ints, while `_ay` and `_isyeri` hold `IkUi.Secim` items
    /// whose id is read back with `IkUi.Id`.
    /// </summary>
    private readonly ComboBox _yil = IkUi.Combo(80), _ay = IkUi.Combo(110), _isyeri = IkUi.Combo(220);
    /// <summary>
    /// Its `Checked` value is only passed to `IkPuantajServis.Hesapla`, so it affects auto-fill and
    /// is not stored with the sheet.
    /// </summary>
    private readonly CheckBox _pdksDevamsiz = new()
    {
        Text = "PDKS kaydı olmayan iş günü = devamsız",
        AutoSize = true,
        Margin = new Padding(10, 9, 0, 0),
    };
    /// <summary>
    /// Like `_pdksDevamsiz`, it is read only when `Hesapla` runs.
    /// </summary>
    private readonly CheckBox _pdksFm = new()
    {
        Text = "PDKS'ten fazla mesai (haftalık 45 saat üstü)",
        AutoSize = true,
        Margin = new Padding(10, 9, 0, 0),
    };
    /// <summary>
    /// Each row's `Tag` holds its `IkPersonel`. `SatirYaz`, `Uygula` and `SaatYaz` find the
    /// employee only through that `Tag`.
    /// </summary>
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Rebuilt by `PaletKur` on every load and every lock change, because the codes and the write
    /// permission can differ each time.
    /// </summary>
    private readonly FlowLayoutPanel _palet = new()
    {
        Dock = DockStyle.Top,
        Height = 46,
        Padding = new Padding(8, 6, 8, 0),
        WrapContents = false,
        AutoScroll = true,
    };
    private readonly Label _durum = new()
    {
        AutoSize = true,
        Margin = new Padding(14, 9, 0, 0),
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };
    /// <summary>
    /// Its text and colour are not fixed here; `DurumYaz` sets them from `_veri.Kilitli` on each
    /// refresh.
    /// </summary>
    private readonly PosButton _kilit = new()
    {
        Size = new Size(130, 32),
        Margin = new Padding(4, 1, 0, 0),
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };
    /// <summary>
    /// Read once per form instance, so a rights change takes effect only when the form is reopened.
    /// </summary>
    private readonly EkranYetki _yetki = EkranYetkiBaglami.Al();
    /// <summary>
    /// Replaced wholesale by each `Yukle`; the edit paths change its `Gun` and `Deger` dictionaries
    /// in place.
    /// </summary>
    private IkPuantajVeri _veri = new();
    /// <summary>
    /// Order matters: the first nine codes map to keys 1-9 in `GridTus` and to the numbered palette
    /// buttons.
    /// </summary>
    private List<IkPuantajKod> _kodlar = [];
    private List<IkMesaiTanim> _saatMesai = [];     // saat tipi mesailer → puantaj ızgarasında sütun
    private List<DateTime> _gunler = [];            // ızgara kolon sırasına karşılık gelen günler
    /// <summary>
    /// `_yukleniyor` stops the combo selection handlers from reloading while `Ilk` fills the
    /// combos.
    /// </summary>
    private bool _degisti, _yukleniyor;
    /// <summary>Palet düğmeleri + saat sütunları: ekran yazma yetkisiyle ve kilitle birlikte yönetilir.</summary>
    private bool YazmaYetkisi => (_yetki.Yeni || _yetki.Duzelt || _yetki.Kaydet) && !_veri.Kilitli;

    public IkPuantajForm()
    {
        Text = "CyvoDor — Puantaj";
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        foreach (var k in new[] { _pdksDevamsiz, _pdksFm })
        {
            k.ForeColor = UiTema.Metin;
            k.Font = new Font("Segoe UI", 9f);
        }
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.MultiSelect = true;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // Typing starts an edit only in non-read-only cells, which are the hour columns. Day cells
        // stay read-only, so digit keys there reach `GridTus` instead of opening an editor.
        _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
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
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(250, 204, 21);
        _grid.DefaultCellStyle.SelectionForeColor = Color.Black;
        _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _grid.RowTemplate.Height = 26;
        _grid.GridColor = UiTema.Cizgi;
        _grid.KeyDown += GridTus;
        _grid.CellValidating += SaatDogrula;
        _grid.CellEndEdit += SaatYaz;
        _kilit.Click += (_, _) => KilitDegistir();
        // Docked controls are laid out in reverse order of adding. The title bar ends up topmost,
        // then the top bar, then the palette, and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(_palet);
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "Puantaj"));
        Load += (_, _) => Ilk();
        // Cancels the close when unsaved changes exist and the user does not confirm.
        FormClosing += (_, e) =>
        {
            if (_degisti && !Mesaj.Onay(this, "Kaydedilmemiş puantaj değişikliği var. Kaydetmeden kapatılsın mı?"))
                e.Cancel = true;
        };
    }

    private Panel UstBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = UiTema.Panel, Padding = new Padding(10, 6, 10, 4) };
        var bir = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, BackColor = UiTema.Panel };
        bir.Controls.Add(SpaUi.BarEtiket("Dönem:"));
        bir.Controls.Add(_yil);
        bir.Controls.Add(_ay);
        bir.Controls.Add(SpaUi.BarEtiket("SGK İşyeri:"));
        bir.Controls.Add(_isyeri);
        bir.Controls.Add(Dugme("Otomatik Doldur", Color.FromArgb(124, 58, 237), () => Hesapla(sessiz: false), 150));
        bir.Controls.Add(Dugme("Kaydet (F5)", UiTema.Basari, Kaydet, 120));
        bir.Controls.Add(_kilit);
        bir.Controls.Add(Dugme("Excel", UiTema.GriButon, ExcelAktar, 80));
        // Breaks the flow after the Excel button, so the two checkboxes and the status label wrap
        // to a second line inside the 92-pixel bar.
        bir.SetFlowBreak(bir.Controls[^1], true);
        bir.Controls.Add(_pdksDevamsiz);
        bir.Controls.Add(_pdksFm);
        bir.Controls.Add(_durum);
        foreach (Control c in bir.Controls)
            if (c is ComboBox) c.Margin = new Padding(4, 4, 6, 0);
        bar.Controls.Add(bir);
        return bar;
    }

    private static PosButton Dugme(string metin, Color renk, Action tikla, int w)
    {
        var d = new PosButton
        {
            Text = metin,
            Renk = renk,
            Size = new Size(w, 32),
            Margin = new Padding(4, 1, 0, 0),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        };
        // Grey buttons get the normal text colour instead of the default, so their caption stays
        // readable.
        if (renk == UiTema.GriButon)
            d.UstMetin = UiTema.Metin;
        d.Click += (_, _) => tikla();
        return d;
    }

    /// <summary>
    /// Fills the combos from the current period and workplace, attaches the change handlers, then
    /// performs the first load.
    /// </summary>
    private void Ilk()
    {
        _yukleniyor = true;
        try
        {
            var donem = IkDonemServis.Al();
            var ay = donem.AyBas;
            // Lists years from whichever is later, next year or the period's year, down to
            // whichever is earlier, three years ago or the period's year. When the period year is
            // close to today, that gives five entries, newest first.
            for (var y = Math.Max(DateTime.Today.Year + 1, ay.Year); y >= Math.Min(DateTime.Today.Year - 3, ay.Year); y--)
                _yil.Items.Add(y);
            _yil.SelectedItem = ay.Year;
            for (var i = 1; i <= 12; i++) _ay.Items.Add(new IkUi.Secim(i, IkUi.Tr.DateTimeFormat.GetMonthName(i)));
            IkUi.Sec(_ay, ay.Month);
            _isyeri.Items.Clear();
            foreach (var i in IkServis.Isyerleri(KayitDurum.Aktif))
                _isyeri.Items.Add(new IkUi.Secim(i.Id, i.Adi));
            // Id 0 lets employees without an assigned workplace be loaded as their own group.
            _isyeri.Items.Add(new IkUi.Secim(0, "— işyeri atanmamış —"));
            IkUi.Sec(_isyeri, donem.IsyeriId);
        }
        finally { _yukleniyor = false; }
        // Handlers are attached only after filling, and `_yukleniyor` guards them as well, so the
        // initial selections do not trigger extra loads.
        foreach (var c in new[] { _yil, _ay, _isyeri })
            c.SelectedIndexChanged += (_, _) =>
            {
                // A reload happens only when there are no unsaved changes or the user agrees to
                // discard them.
                if (!_yukleniyor && KayitsizOnay()) Yukle();
            };
        Yukle();
    }

    /// <summary>Kaydedilmemiş değişiklik varsa dönem/işyeri değiştirmeden önce onay — yoksa sessizce kaybolurdu.</summary>
    private bool KayitsizOnay()
    {
        // When the user confirms, the flag is cleared so the following reload starts clean.
        if (!_degisti) return true;
        if (!Mesaj.Onay(this, "Kaydedilmemiş değişiklik var. Kaydedilmeden devam edilsin mi? (değişiklikler kaybolur)"))
            return false;
        _degisti = false;
        return true;
    }

    private void Yukle()
    {
        try
        {
            UseWaitCursor = true;
            // Falls back to the current year when nothing is selected.
            var yil = _yil.SelectedItem is int y ? y : DateTime.Today.Year;
            var ay = IkUi.Id(_ay);
            _kodlar = IkPuantajServis.Kodlar();
            _saatMesai = IkTanimServis.Mesailer(KayitDurum.Aktif).Where(m => m.Birim == MesaiBirim.Saat).ToList();
            _veri = IkPuantajServis.Yukle(yil, ay, IkUi.Id(_isyeri));
            // Builds one date per day starting from the loaded `AyBas`, so a 28-day month yields
            // 28 day columns.
            _gunler = Enumerable.Range(0, DateTime.DaysInMonth(yil, ay)).Select(i => _veri.AyBas.AddDays(i)).ToList();
            _degisti = false;
            // `Baslik` is null when the period has never been saved. This is captured before
            // `Hesapla`, which may fill the sheet.
            var elBos = _veri.Baslik == null;
            PaletKur();
            IzgaraKur();
            // A silent fill never asks about manual entries and leaves `_degisti` true, so the
            // suggestion counts as unsaved until the user saves it.
            if (elBos && _veri.Personel.Count > 0)
                Hesapla(sessiz: true); // hiç kaydedilmemiş dönem → plan/izin/tatilden öneri
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Puantaj okunamadı:\n" + ex.Message, icon: MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            // Runs even after a failed load, so the status line and lock button always reflect
            // whatever `_veri` now holds.
            DurumYaz();
        }
    }

    /// <summary>
    /// Adds one button per code in `_kodlar` order, then a clear button. The whole panel is
    /// disabled when writing is not allowed.
    /// </summary>
    private void PaletKur()
    {
        _palet.Controls.Clear();
        _palet.BackColor = UiTema.Panel;
        _palet.Controls.Add(SpaUi.BarEtiket("Seçili günlere:"));
        var i = 1;
        foreach (var k in _kodlar)
        {
            // Only the first nine codes get a "n) " prefix, matching the keys `GridTus` accepts.
            // The width of 0 passed here is replaced on the next line.
            var d = Dugme((i <= 9 ? i + ") " : "") + k.Kisa + " " + k.Ad, k.Renk, () => Uygula(k), 0);
            // Fits the width to the caption plus padding, with a minimum of 90 pixels.
            d.Width = Math.Max(90, TextRenderer.MeasureText(d.Text, d.Font).Width + 22);
            d.RenkAlt = UiTema.Koyult(k.Renk, 30);
            _palet.Controls.Add(d);
            i++;
        }
        _palet.Controls.Add(Dugme("Del) Temizle", UiTema.Tehlike, () => Uygula(null), 110));
        _palet.Enabled = YazmaYetkisi;
    }

    /// <summary>
    /// Column order is fixed: three frozen identity columns, days named "g"+day, code totals named
    /// "t"+code, "eksik", "ekod", "sgk", then hour columns named "m"+id. No other column name
    /// starts with "m", and `SaatDogrula`, `SaatYaz` and `DurumYaz` rely on that prefix.
    /// </summary>
    private void IzgaraKur()
    {
        _grid.SuspendLayout();
        _grid.Columns.Clear();
        _grid.Rows.Clear();
        Kolon("sicil", "Sicil", 54, dondur: true, saltOkunur: true);
        Kolon("ad", "Personel", 160, dondur: true, saltOkunur: true);
        Kolon("dep", "Departman", 100, dondur: true, saltOkunur: true);
        // Holidays are keyed by date. A holiday header takes precedence over the Sunday colour,
        // and its name appears as the tooltip.
        var tatil = IkTanimServis.Tatiller(KayitDurum.Aktif, _veri.Yil).ToDictionary(t => t.Tarih.Date, t => t.Adi);
        foreach (var gun in _gunler)
        {
            var k = Kolon("g" + gun.Day, $"{gun.Day}\n{gun.ToString("ddd", IkUi.Tr)}", 34, saltOkunur: true);
            k.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            if (tatil.TryGetValue(gun, out var ad))
            {
                k.HeaderCell.Style.BackColor = UiTema.Tehlike;
                k.HeaderCell.ToolTipText = ad;
            }
            else if (gun.DayOfWeek == DayOfWeek.Sunday)
            {
                k.HeaderCell.Style.BackColor = UiTema.MarkaKoyu;
            }
        }
        foreach (var k in _kodlar)
        {
            var kol = Kolon("t" + k.Kod, k.Kisa, 40, saltOkunur: true);
            kol.HeaderCell.Style.BackColor = k.Renk;
            kol.HeaderCell.ToolTipText = k.Ad + " (gün)";
            kol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            kol.DefaultCellStyle.BackColor = UiTema.Panel; // özet kolonu
        }
        foreach (var (ad, baslik) in new[] { ("eksik", "Eksik\nGün"), ("ekod", "Eksik\nKod"), ("sgk", "SGK\nGün") })
        {
            var k = Kolon(ad, baslik, 48, saltOkunur: true);
            k.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            k.DefaultCellStyle.BackColor = UiTema.Panel; // özet kolonları
            k.HeaderCell.Style.BackColor = UiTema.MarkaKoyu;
        }
        // Saat tipi mesai kolonları — hücrede saat sayısı (ör. 4,5)
        foreach (var m in _saatMesai)
        {
            // Hour columns are the only ones created editable; `DurumYaz` later sets their
            // `ReadOnly` from `YazmaYetkisi`.
            var k = Kolon("m" + m.Id, m.Kodu + "\n(saat)", 56, saltOkunur: false);
            k.HeaderCell.ToolTipText = m.Adi + " — hücreye saat yazın";
            k.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            k.HeaderCell.Style.BackColor = Color.FromArgb(0x25, 0x63, 0xEB);
        }
        foreach (var p in _veri.Personel)
        {
            var satir = _grid.Rows.Add();
            // The `Tag` must be set before `SatirYaz`, which returns early on rows without an
            // `IkPersonel`.
            _grid.Rows[satir].Tag = p;
            _grid.Rows[satir].Cells["sicil"].Value = p.SicilNo;
            _grid.Rows[satir].Cells["ad"].Value = p.AdSoyad;
            _grid.Rows[satir].Cells["dep"].Value = p.DepartmanAdi;
            SatirYaz(satir);
        }
        _grid.ResumeLayout();
    }

    /// <summary>
    /// Adds a non-sortable column; sorting would break the index-to-day mapping. Frozen columns are
    /// added first, so they form the leftmost block, and get the panel background.
    /// </summary>
    private DataGridViewColumn Kolon(string ad, string baslik, int w, bool dondur = false, bool saltOkunur = false)
    {
        var i = _grid.Columns.Add(ad, baslik);
        var k = _grid.Columns[i];
        k.Width = w;
        k.Frozen = dondur;
        k.ReadOnly = saltOkunur;
        k.SortMode = DataGridViewColumnSortMode.NotSortable;
        if (dondur)
        {
            k.DefaultCellStyle.BackColor = UiTema.Panel;
            k.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
        }
        return k;
    }

    /// <summary>
    /// Redraws one row from `_veri`. Each day shows its code's short text with a colour, or a dash
    /// outside the employment window. The row's summary cells and hour cells are then refreshed
    /// from `IkPuantajServis.Ozet` and `Deger`.
    /// </summary>
    private void SatirYaz(int satir)
    {
        if (_grid.Rows[satir].Tag is not IkPersonel p) return;
        for (var i = 0; i < _gunler.Count; i++)
        {
            var gun = _gunler[i];
            var hucre = _grid.Rows[satir].Cells[IlkGunKolon + i];
            // An entry whose code is no longer in `_kodlar` falls through to the empty or dash
            // branch.
            if (_veri.Gun.TryGetValue((p.Id, gun), out var h) && _kodlar.FirstOrDefault(x => x.Kod == h.Kod) is { } kod)
            {
                // A trailing "*" marks a manual entry, so a manual day with code "X" shows "X*".
                hucre.Value = kod.Kisa + (h.Elle ? "*" : "");
                hucre.Style.BackColor = kod.Renk;
                hucre.Style.ForeColor = Color.White;
                hucre.ToolTipText = kod.Ad + (h.EksikKodu.Length > 0 ? " — eksik gün kodu " + h.EksikKodu : "") + (h.Elle ? " (elle)" : "");
            }
            else
            {
                // Days before the hire date or after the exit date show "—" and cannot be painted
                // by `Uygula`.
                var girisce = (p.IseGirisTarihi != null && gun < p.IseGirisTarihi.Value.Date)
                              || (p.CikisTarihi != null && gun > p.CikisTarihi.Value.Date);
                hucre.Value = girisce ? "—" : "";
                hucre.Style.BackColor = girisce ? UiTema.Panel : UiTema.KutuZemin;
                hucre.Style.ForeColor = UiTema.MetinSoluk;
                hucre.ToolTipText = girisce ? "İşe giriş öncesi / çıkış sonrası" : "";
            }
        }
        var ozet = IkPuantajServis.Ozet(_veri, p, _kodlar);
        foreach (var k in _kodlar)
            _grid.Rows[satir].Cells["t" + k.Kod].Value = ozet.Gunler.TryGetValue(k.Kod, out var g) && g > 0 ? g.ToString("0.#", IkUi.Tr) : "";
        _grid.Rows[satir].Cells["eksik"].Value = ozet.EksikGun > 0 ? ozet.EksikGun.ToString("0.#", IkUi.Tr) : "";
        _grid.Rows[satir].Cells["ekod"].Value = ozet.EksikGunKodu;
        var sgkCell = _grid.Rows[satir].Cells["sgk"];
        sgkCell.Value = ozet.SgkGun.ToString("0.#", IkUi.Tr);
        // The sgk value is always shown: amber below 30 and green at 30 or above, so 28 appears
        // amber.
        sgkCell.Style.ForeColor = ozet.SgkGun < 30 ? Color.FromArgb(0xD9, 0x77, 0x06) : Color.FromArgb(0x16, 0xA3, 0x4A);
        foreach (var m in _saatMesai)
        {
            var hucre = _grid.Rows[satir].Cells["m" + m.Id];
            // When there is no entry, `d` holds its default, so `Manuel` is false and the normal
            // text colour is used.
            hucre.Value = _veri.Deger.TryGetValue((p.Id, m.Id), out var d) && d.Deger != 0 ? d.Deger.ToString("0.##", IkUi.Tr) : "";
            hucre.Style.ForeColor = d.Manuel ? Color.FromArgb(0xD9, 0x77, 0x06) : UiTema.Metin;
        }
    }

    /// <summary>
    /// Writes `kod` into every selected day cell, or removes the entry when `kod` is null. New
    /// entries are marked manual and carry the code's shortfall code. Each affected row is redrawn
    /// once.
    /// </summary>
    private void Uygula(IkPuantajKod? kod)
    {
        if (!YazmaYetkisi)
        {
            Mesaj.Goster(this, _veri.Kilitli ? "Puantaj kilitli." : "Puantaj değiştirme yetkiniz yok.", icon: MessageBoxIcon.Warning);
            return;
        }
        var satirlar = new HashSet<int>();
        foreach (DataGridViewCell c in _grid.SelectedCells)
        {
            // Selected cells outside the day columns, such as summary or hour cells, are skipped.
            if (c.ColumnIndex < IlkGunKolon || c.ColumnIndex >= IlkGunKolon + _gunler.Count) continue;
            if (_grid.Rows[c.RowIndex].Tag is not IkPersonel p) continue;
            var gun = _gunler[c.ColumnIndex - IlkGunKolon];
            if (p.IseGirisTarihi != null && gun < p.IseGirisTarihi.Value.Date) continue;
            if (p.CikisTarihi != null && gun > p.CikisTarihi.Value.Date) continue;
            if (kod == null) _veri.Gun.Remove((p.Id, gun));
            else _veri.Gun[(p.Id, gun)] = new IkPuantajHucre(kod.Kod, kod.EksikKodu, Elle: true);
            satirlar.Add(c.RowIndex);
        }
        // When nothing applied, for example when only out-of-employment days were selected,
        // `_degisti` stays unchanged.
        if (satirlar.Count == 0) return;
        foreach (var s in satirlar) SatirYaz(s);
        _degisti = true;
        DurumYaz();
    }

    /// <summary>Cetvel tuşları: 1-9 → Uygula, Delete/Backspace → temizle.</summary>
    private void GridTus(object? sender, KeyEventArgs e)
    {
        // While a cell is being edited, keys belong to the editor, so typing digits into an hour
        // cell is not treated as painting.
        if (_grid.IsCurrentCellInEditMode) return;
        var c = _grid.CurrentCell;
        // The shortcuts work only when the current cell is a day column; `Uygula` still acts on
        // the whole selection.
        if (c == null || c.ColumnIndex < IlkGunKolon || c.ColumnIndex >= IlkGunKolon + _gunler.Count) return;
        if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
        {
            Uygula(null);
            e.Handled = true;
            return;
        }
        if ((e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D9) || (e.KeyCode >= Keys.NumPad1 && e.KeyCode <= Keys.NumPad9))
        {
            // Maps a key to a zero-based code index: D1 or NumPad1 gives 0, and NumPad3 gives 2.
            // The numpad codes are higher than the digit codes, which is why the first comparison
            // chooses the branch.
            var n = e.KeyCode >= Keys.NumPad1 ? e.KeyCode - Keys.NumPad1 : e.KeyCode - Keys.D1;
            if (n < _kodlar.Count) Uygula(_kodlar[n]);
            // The key is consumed even when there is no code at that index, so it does nothing
            // else in the grid.
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>Saat hücreleri: boş ya da 0 veya pozitif sayı kabul edilir.</summary>
    private void SaatDogrula(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        // Only hour columns are checked; other columns are either read-only or carry no typed
        // values.
        if (!_grid.Columns[e.ColumnIndex].Name.StartsWith("m")) return;
        var s = (e.FormattedValue?.ToString() ?? "").Trim();
        if (s.Length == 0) return;
        // When the text has no comma, a '.' is turned into ',' before parsing with `IkUi.Tr`, so
        // "4.5" is parsed as "4,5". Unparseable or negative input keeps the editor open with a row
        // error.
        if (!decimal.TryParse(s.Contains(',') ? s : s.Replace('.', ','), System.Globalization.NumberStyles.Number, IkUi.Tr, out var d) || d < 0)
        {
            e.Cancel = true;
            _grid.Rows[e.RowIndex].ErrorText = "Saat sayısı girin.";
            return;
        }
        _grid.Rows[e.RowIndex].ErrorText = "";
    }

    /// <summary>Saat hücresi yazıldı/silindi → veriye alınır, ızgarada turuncuyla işaretlenir (el girdisi).</summary>
    private void SaatYaz(object? sender, DataGridViewCellEventArgs e)
    {
        var kolon = _grid.Columns[e.ColumnIndex].Name;
        // The overtime id is the part of the column name after "m", so "m12" gives 12.
        if (!kolon.StartsWith("m") || !int.TryParse(kolon.Substring(1), out var mesaiId)) return;
        if (_grid.Rows[e.RowIndex].Tag is not IkPersonel p) return;
        if (!YazmaYetkisi)
        {
            // Without write rights, the row is redrawn from `_veri`, which discards the typed
            // text.
            SatirYaz(e.RowIndex);
            return;
        }
        var metin = (_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value?.ToString() ?? "").Trim();
        // Uses the same comma handling as `SaatDogrula`. A blank cell leaves `saat` at 0, which
        // removes the entry instead of storing zero.
        decimal.TryParse(metin.Contains(',') ? metin : metin.Replace('.', ','), System.Globalization.NumberStyles.Number, IkUi.Tr, out var saat);
        if (saat == 0) _veri.Deger.Remove((p.Id, mesaiId));
        else _veri.Deger[(p.Id, mesaiId)] = (saat, true);
        _degisti = true;
        // Satır, düzenleme tamamen bittikten sonra yeniden yazılır.
        BeginInvoke(new Action(() => { SatirYaz(e.RowIndex); DurumYaz(); }));
    }

    /// <summary>
    /// Refills the sheet through `IkPuantajServis.Hesapla` and redraws every row. In silent mode it
    /// shows no warnings and never overwrites manual entries, because `elle` stays false.
    /// </summary>
    private void Hesapla(bool sessiz = false)
    {
        if (!YazmaYetkisi)
        {
            if (!sessiz) Mesaj.Goster(this, _veri.Kilitli ? "Puantaj kilitli." : "Puantaj değiştirme yetkiniz yok.", icon: MessageBoxIcon.Warning);
            return;
        }
        var elle = false;
        // The question is asked only when manual day or hour entries exist. Answering no keeps
        // them.
        if (!sessiz && (_veri.Gun.Values.Any(h => h.Elle) || _veri.Deger.Values.Any(d => d.Manuel)))
            elle = Mesaj.Onay(this, "Elle değiştirilmiş (*) günler / saatler var.\n\nOnlar da yeniden hesaplansın mı?\n(Hayır = elle girilenler korunur)");
        try
        {
            UseWaitCursor = true;
            var eksik = IkPuantajServis.Hesapla(_veri, elleriEz: elle, _pdksDevamsiz.Checked, _pdksFm.Checked);
            for (var i = 0; i < _grid.Rows.Count; i++) SatirYaz(i);
            // Set even if the fill changed nothing, so the result must be saved or discarded
            // explicitly.
            _degisti = true;
            DurumYaz(sessiz ? "Vardiya planı, izinler ve resmî tatillerden dolduruldu — kontrol edip kaydedin." : "Otomatik dolduruldu.");
            // The returned messages are shown only for a user-started fill.
            if (eksik.Count > 0 && !sessiz)
                Mesaj.Goster(this, string.Join("\n", eksik), icon: MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Hesaplanamadı:\n" + ex.Message, icon: MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void Kaydet()
    {
        if (!YazmaYetkisi)
        {
            Mesaj.Goster(this, _veri.Kilitli ? "Puantaj kilitli — önce kilidi açın." : "Puantaj kaydetme yetkiniz yok.", icon: MessageBoxIcon.Warning);
            return;
        }
        // Commits any open hour-cell edit first, so `SaatYaz` puts its value into `_veri` before
        // the save.
        _grid.EndEdit();
        try
        {
            UseWaitCursor = true;
            IkPuantajServis.Kaydet(_veri);
            _degisti = false;
            DurumYaz("Kaydedildi.");
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Kaydedilemedi:\n" + ex.Message, icon: MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Toggles the lock through `IkPuantajServis.KilitDegistir` after confirmation. Locking is
    /// refused while unsaved changes exist; unlocking is allowed at any time.
    /// </summary>
    private void KilitDegistir()
    {
        var kilitle = !_veri.Kilitli;
        if (kilitle && _degisti)
        {
            Mesaj.Goster(this, "Önce değişiklikleri kaydedin.", icon: MessageBoxIcon.Warning);
            return;
        }
        if (!Mesaj.Onay(this, kilitle
                ? "Puantaj kilitlensin mi? Kilitli puantaj değiştirilemez ve bordroya hazır sayılır."
                : "Puantajın kilidi açılsın mı? (Bu ayın bordrosu hesaplandıysa yeniden hesaplanmalı.)"))
            return;
        try
        {
            IkPuantajServis.KilitDegistir(_veri, kilitle);
            // Rebuilds the palette and then refreshes the status, both from the lock state now in
            // `_veri`, so the paint buttons and hour columns follow the new state.
            PaletKur();
            DurumYaz(kilitle ? "Kilitlendi." : "Kilit açıldı.");
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, ex.Message, icon: MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Exports exactly what the grid displays, including markers such as "*" and "—" and the
    /// summary columns, rather than the raw `_veri`.
    /// </summary>
    private void ExcelAktar()
    {
        // Düz CSV; Excel için UTF-8 (BOM) + ';' ayraç.
        using var d = new SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = $"Puantaj_{_veri.Yil}_{_veri.Ay:00}.csv" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(string.Join(";", _grid.Columns.Cast<DataGridViewColumn>().Select(c => CsvAlan(c.HeaderText))));
        foreach (DataGridViewRow r in _grid.Rows)
            sb.AppendLine(string.Join(";", r.Cells.Cast<DataGridViewCell>().Select(c => CsvAlan(c.Value))));
        try
        {
            // `UTF8Encoding(true)` writes a byte-order mark at the start of the file.
            System.IO.File.WriteAllText(d.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            Mesaj.Goster(this, "Kaydedildi:\n" + d.FileName, icon: MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Yazılamadı:\n" + ex.Message, icon: MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Central refresh after every change: it sets the lock button, the palette's enabled state,
    /// the status text and colour, and the hour columns' `ReadOnly`. `ek` appends an extra note for
    /// this refresh only.
    /// </summary>
    private void DurumYaz(string? ek = null)
    {
        _kilit.Text = _veri.Kilitli ? "Kilidi Aç" : "Kilitle";
        _kilit.Renk = _veri.Kilitli ? Color.FromArgb(0xD9, 0x77, 0x06) : Color.FromArgb(0x47, 0x55, 0x69);
        _kilit.Invalidate();
        _palet.Enabled = YazmaYetkisi;
        var durum = _veri.Baslik == null ? "Kaydedilmemiş (yeni)"
            : _veri.Kilitli ? $"KİLİTLİ — {_veri.Baslik.Kilitleyen} {_veri.Baslik.KilitTarihi:dd.MM.yyyy HH:mm}"
            : "Açık";
        _durum.Text = $"{IkUi.Tr.DateTimeFormat.GetMonthName(_veri.Ay)} {_veri.Yil}  ·  {_veri.Personel.Count} personel  ·  {durum}"
                      + (_degisti ? "  ·  KAYDEDİLMEMİŞ değişiklik" : "")
                      + (ek != null ? "  ·  " + ek : "")
                      + "   |   Gün hücresi seç → kod düğmesi / 1-9, Del = temizle; saat kolonlarına yazılır; * = elle";
        // Green when locked, amber when there are unsaved changes, and muted otherwise; the locked
        // state takes precedence.
        _durum.ForeColor = _veri.Kilitli ? Color.FromArgb(0x16, 0xA3, 0x4A) : _degisti ? Color.FromArgb(0xD9, 0x77, 0x06) : UiTema.MetinSoluk;
        foreach (DataGridViewColumn k in _grid.Columns)
            if (k.Name.StartsWith("m"))
                k.ReadOnly = !YazmaYetkisi;
    }

    /// <summary>
    /// Handled before the focused control sees the key, so F5 saves from anywhere on the form.
    /// Escape closes only outside a cell edit, so it can still cancel an edit.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F5) { Kaydet(); return true; }
        if (keyData == Keys.Escape && !_grid.IsCurrentCellInEditMode) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Formats one value as a field for a ';'-separated line. Newlines become spaces, so the
    /// two-line headers stay on one line. A field containing ';' or '"' is quoted with its quotes
    /// doubled, so `a"b` becomes `"a""b"`.
    /// </summary>
    internal static string CsvAlan(object? o)
    {
        var s = (Convert.ToString(o, IkUi.Tr) ?? "").Replace("\n", " ");
        return s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }
}
