/*
 * Shows a pitch report for a date range, chosen with two date pickers or with preset buttons. It
 * fills summary cards, a per-pitch table and, when the range spans more than one day, a per-day
 * table. Every change of range goes through Yenile, which fetches one summary from
 * HaliSahaServis.OzetGetir using the range and the constructor's hour bounds, then clears and
 * refills all three areas from it. The pickers are the only state the refresh reads. Their
 * ValueChanged handlers are attached in UstBar, so the first report is built on Load rather than
 * in the constructor.
 */
using ElmeMex.Masaustu.HaliSaha;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Halı saha — seçili tarih aralığı (tek gün veya çok günlük dönem) için gelir özeti:
/// kartlar (saha + ekstra + toplam + doluluk) + saha bazında tablo; dönem birden fazla
/// gün ise gün gün kırılım da gelir.
/// </summary>
public sealed class HaliSahaGunlukRaporForm : Form
{
    /// <summary>
    /// Fixed Turkish culture for every number and date shown, so output does not depend on the
    /// machine's regional settings; N2 turns 1234.5 into "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// The hour bounds are never changed after construction and are passed as they are to OzetGetir
    /// on each refresh.
    /// </summary>
    private readonly int _baslangicSaat;
    private readonly int _bitisSaat;

    /// <summary>
    /// The two pickers hold the report period; preset buttons write into them, and Yenile reads
    /// only their Date parts.
    /// </summary>
    private readonly DateTimePicker _bas = new()
    { Format = DateTimePickerFormat.Short, Width = 130, Font = new Font("Segoe UI", 10f) };
    private readonly DateTimePicker _bit = new()
    { Format = DateTimePickerFormat.Short, Width = 130, Font = new Font("Segoe UI", 10f) };
    private readonly FlowLayoutPanel _kartlar = new();
    private readonly DataGridView _sahaGrid = new();
    private readonly Label _trendBaslik = new()
    { Text = "Gün Gün Kırılım", AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    private readonly DataGridView _trendGrid = new();

    /// <summary>
    /// Both pickers start on the given day, so the first report covers a single day and the per-day
    /// section starts hidden.
    /// </summary>
    public HaliSahaGunlukRaporForm(DateTime gun, int baslangicSaat = 8, int bitisSaat = 24)
    {
        _baslangicSaat = baslangicSaat;
        _bitisSaat = bitisSaat;

        Text = "CyvoDor — Halı Saha Raporu";
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        MinimumSize = new Size(880, 680);
        Size = new Size(960, 760);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;

        // These values are set before UstBar attaches the ValueChanged handlers, so no refresh
        // runs here; the Load handler below triggers the first one.
        _bas.Value = gun.Date;
        _bit.Value = gun.Date;

        // Docked controls are laid out from the last added to the first, so the Fill body added
        // first only gets the space the bars added after it leave.
        Controls.Add(Govde());
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "Halı Saha Raporu"));
        Load += (_, _) => Yenile();
    }

    /// <summary>Üstte dönem kısayolları + başlangıç/bitiş tarih aralığı.</summary>
    private Panel UstBar()
    {
        // Local factory for the grey preset buttons; each button gets its own click handler that
        // sets the range and refreshes.
        PosButton B(string t, int w, EventHandler tik)
        {
            var b = new PosButton
            {
                Text = t, Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
                Size = new Size(w, 34), Margin = new Padding(0, 0, 6, 0),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            b.Click += tik;
            return b;
        }

        var panel = new Panel
        {
            Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(12, 10, 12, 10)
        };

        // WrapContents is false, which keeps the presets, label and pickers on one line inside the
        // 54-pixel bar.
        var solTas = new FlowLayoutPanel
        { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        // Each assignment that changes a picker's value also raises ValueChanged and refreshes;
        // the explicit Yenile covers the case where neither value changed.
        solTas.Controls.Add(B("Bugün", 70, (_, _) => { _bas.Value = DateTime.Today; _bit.Value = DateTime.Today; Yenile(); }));
        solTas.Controls.Add(B("Bu Hafta", 84, (_, _) =>
        {
            var bugun = DateTime.Today;
            // Days elapsed since Monday: DayOfWeek counts Sunday as 0, so Sunday gives (0+6)%7 = 6
            // and Wednesday gives (3+6)%7 = 2.
            int pzt = ((int)bugun.DayOfWeek + 6) % 7;
            _bas.Value = bugun.AddDays(-pzt);
            _bit.Value = bugun;
            Yenile();
        }));
        solTas.Controls.Add(B("Bu Ay", 70, (_, _) =>
        {
            _bas.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _bit.Value = DateTime.Today;
            Yenile();
        }));
        solTas.Controls.Add(B("Son 7 Gün", 90, (_, _) =>
        {
            // Both ends are inclusive, so -6 yields seven days ending today; -29 below yields
            // thirty.
            _bas.Value = DateTime.Today.AddDays(-6);
            _bit.Value = DateTime.Today;
            Yenile();
        }));
        solTas.Controls.Add(B("Son 30 Gün", 96, (_, _) =>
        {
            _bas.Value = DateTime.Today.AddDays(-29);
            _bit.Value = DateTime.Today;
            Yenile();
        }));

        var etk = new Label
        { Text = "Aralık:", AutoSize = true, ForeColor = UiTema.Metin, Margin = new Padding(10, 8, 4, 0) };
        solTas.Controls.Add(etk);

        _bas.Margin = new Padding(0, 3, 6, 0);
        _bas.ValueChanged += (_, _) => Yenile();
        solTas.Controls.Add(_bas);

        var etk2 = new Label { Text = "—", AutoSize = true, ForeColor = UiTema.Metin, Margin = new Padding(0, 8, 6, 0) };
        solTas.Controls.Add(etk2);
        _bit.Margin = new Padding(0, 3, 0, 0);
        _bit.ValueChanged += (_, _) => Yenile();
        solTas.Controls.Add(_bit);

        panel.Controls.Add(solTas);
        return panel;
    }

    private Control Govde()
    {
        var kok = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
            Padding = new Padding(14, 10, 14, 10)
        };
        // The cards row is fixed at 110 pixels and the title row at 28. The two grids split the
        // remaining height 45 to 55.
        kok.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f)); // metrik kartları
        kok.RowStyles.Add(new RowStyle(SizeType.Percent, 45f)); // saha tablosu
        kok.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f)); // trend başlığı
        kok.RowStyles.Add(new RowStyle(SizeType.Percent, 55f)); // gün gün trend (çok günde görünür)

        _kartlar.Dock = DockStyle.Fill;
        _kartlar.WrapContents = true;
        _kartlar.BackColor = UiTema.Arkaplan;

        SahaGridKur();
        TrendGridKur();
        _trendBaslik.Dock = DockStyle.Top;
        _trendBaslik.Padding = new Padding(2, 6, 0, 0);
        _trendBaslik.ForeColor = UiTema.Metin;

        kok.Controls.Add(_kartlar, 0, 0);
        kok.Controls.Add(_sahaGrid, 0, 1);
        kok.Controls.Add(_trendBaslik, 0, 2);
        kok.Controls.Add(_trendGrid, 0, 3);
        return kok;
    }

    private void SahaGridKur()
    {
        _sahaGrid.Dock = DockStyle.Fill;
        UiTema.IzgaraTema(_sahaGrid);
        // FillWeight values are relative shares of the width (28, 16, 16, 14, 14, 14) and apply
        // when the grid sizes its columns in fill mode.
        _sahaGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "saha", HeaderText = "Saha", FillWeight = 28 });
        _sahaGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "rez", HeaderText = "Rezervasyon", FillWeight = 16,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _sahaGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "dolu", HeaderText = "Dolu Süre", FillWeight = 16,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _sahaGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "sahagelir", HeaderText = "Saha Geliri", FillWeight = 14,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _sahaGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "ekstragelir", HeaderText = "Ekstra Geliri", FillWeight = 14,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _sahaGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "toplam", HeaderText = "Toplam", FillWeight = 14,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) } });
        // Rows are only ever added from code in Yenile, so editing and the blank new-row line are
        // turned off.
        _sahaGrid.ReadOnly = true;
        _sahaGrid.AllowUserToAddRows = false;
        _sahaGrid.RowHeadersVisible = false;
    }

    private void TrendGridKur()
    {
        _trendGrid.Dock = DockStyle.Fill;
        UiTema.IzgaraTema(_trendGrid);
        _trendGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "tarih", HeaderText = "Tarih", FillWeight = 22 });
        _trendGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "rez", HeaderText = "Rezervasyon", FillWeight = 18,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _trendGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "sahagelir", HeaderText = "Saha Geliri", FillWeight = 20,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _trendGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "ekstragelir", HeaderText = "Ekstra Geliri", FillWeight = 20,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _trendGrid.Columns.Add(new DataGridViewTextBoxColumn
        { Name = "toplam", HeaderText = "Toplam", FillWeight = 20,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) } });
        _trendGrid.ReadOnly = true;
        _trendGrid.AllowUserToAddRows = false;
        _trendGrid.RowHeadersVisible = false;
    }

    private void Yenile()
    {
        // A reversed range is clamped to one day. The assignment raises _bit's ValueChanged, which
        // re-enters Yenile with the corrected range before this call continues.
        if (_bit.Value.Date < _bas.Value.Date) _bit.Value = _bas.Value; // ters aralık düzelt

        HaliSahaServis.HaliSahaOzet ozet;
        try
        {
            // Both bounds are truncated to midnight, so the time part of a picker never affects
            // which days are included.
            ozet = HaliSahaServis.OzetGetir(_bas.Value.Date, _bit.Value.Date, _baslangicSaat, _bitisSaat);
        }
        catch (Exception ex)
        {
            // On failure the method returns before clearing anything, so the previous report's
            // cards and rows stay on screen.
            Mesaj.Hata(this, $"Rapor okunamadı:\n{ex.Message}");
            return;
        }

        // Cards are rebuilt from scratch on every refresh. Their order here is the order they
        // appear in the wrapping panel.
        _kartlar.Controls.Clear();
        Kart("Rezervasyon", ozet.RezervasyonSayisi.ToString(), UiTema.Vurgu);
        Kart("Tamamlanan", ozet.TamamlananSayisi.ToString(), UiTema.Basari);
        Kart("Açık/Devam Eden", ozet.AcikSayisi.ToString(), UiTema.Uyari);
        Kart("Blokaj (Arızalı)", ozet.BlokajSayisi.ToString(), UiTema.Tehlike);
        Kart("Saha Geliri", ozet.SahaGeliri.ToString("N2", Tr) + " ₺", Color.FromArgb(8, 145, 178));
        Kart("Ekstra (Büfe) Geliri", ozet.EkstraGeliri.ToString("N2", Tr) + " ₺", Color.FromArgb(147, 51, 234));
        Kart("Toplam Gelir", ozet.ToplamGeliri.ToString("N2", Tr) + " ₺", UiTema.Basari);
        Kart("Açık Tutar", ozet.AcikTutar.ToString("N2", Tr) + " ₺", UiTema.Uyari);
        // "0.#" drops a zero fraction and keeps one digit otherwise: 80 shows as "80 %" and 66.67
        // as "66,7 %".
        Kart("Doluluk", ozet.DolulukYuzde.ToString("0.#", Tr) + " %", Color.FromArgb(79, 70, 229));

        _sahaGrid.Rows.Clear();
        foreach (var s in ozet.Sahalar)
        {
            // DoluDakika is in minutes. Casting TotalHours instead of using Hours keeps days in
            // the hour count, so 150 gives "2 saat 30 dk" and 1500 gives "25 saat 0 dk".
            var sure = TimeSpan.FromMinutes(s.DoluDakika);
            _sahaGrid.Rows.Add(s.SahaAdi, s.RezSayisi, $"{(int)sure.TotalHours} saat {sure.Minutes} dk",
                s.SahaGeliri.ToString("N2", Tr) + " ₺",
                s.EkstraGeliri.ToString("N2", Tr) + " ₺",
                s.ToplamGeliri.ToString("N2", Tr) + " ₺");
        }

        // Gün gün kırılım yalnızca çok günlük dönemlerde anlamlı; tek günde gizle.
        bool cokGunlu = _bit.Value.Date > _bas.Value.Date;
        // The flag is taken after the reversed-range clamp, so equal dates always count as a
        // single day.
        _trendBaslik.Visible = cokGunlu;
        _trendGrid.Visible = cokGunlu;
        // The trend grid is cleared even when hidden, so switching back to a single day leaves no
        // stale rows behind.
        _trendGrid.Rows.Clear();
        if (cokGunlu)
            foreach (var g in ozet.Trend)
                _trendGrid.Rows.Add(g.Tarih.ToString("dd.MM.yyyy (ddd)", Tr), g.RezSayisi,
                    g.SahaGeliri.ToString("N2", Tr) + " ₺",
                    g.EkstraGeliri.ToString("N2", Tr) + " ₺",
                    g.ToplamGeliri.ToString("N2", Tr) + " ₺");
    }

    /// <summary>
    /// Builds one metric tile, with the accent colour used for both the top stripe and the value
    /// text.
    /// </summary>
    private void Kart(string baslik, string deger, Color renk)
    {
        var p = new Panel { Size = new Size(148, 90), Margin = new Padding(6), BackColor = UiTema.Panel };
        var serit = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = renk };
        var lblDeger = new Label
        {
            Text = deger, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = renk, Font = new Font("Segoe UI", 13.5f, FontStyle.Bold)
        };
        var lblBaslik = new Label
        {
            Text = baslik, Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        // Controls are docked from the last added to the first: the stripe takes the top edge, the
        // title sits under it, and the value label fills what remains.
        p.Controls.Add(lblDeger);
        p.Controls.Add(lblBaslik);
        p.Controls.Add(serit);
        _kartlar.Controls.Add(p);
    }
}
