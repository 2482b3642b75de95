/*
 * Shows one day of pitch bookings as a grid, with one row per hour between two configured hours
 * and one column per active pitch. The grid is rebuilt from HaliSahaServis whenever the day
 * changes. Each pitch column's Tag holds its SahaTanim, each row's Tag its start time, and each
 * booked cell's Tag its Rezervasyon. HucreAc reads these Tags to open either the booking's account
 * form or a new booking card prefilled with that pitch and hour. Search finds bookings by text and
 * moves the date picker to the chosen one, which refreshes the grid.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.HaliSaha;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Saha ajandası: seçili günün saatleri (satır) × sahalar (sütun). Dolu hücreye çift tık
/// rezervasyonun hesabını, boş hücreye çift tık o saha ve saat için yeni rezervasyonu açar.
/// "Ara" müşteri adı/telefonla rezervasyon bulur ve gününe gider.
/// </summary>
public sealed class SahaAjandaForm : Form
{
    /// <summary>
    /// The hour window comes from the settings, 8 to 24 by default. The end is exclusive, so the
    /// default gives 16 rows, 08:00 through 23:00.
    /// </summary>
    private readonly int _basSaat = Ayarlar.Tam("SahaAjandaBaslangicSaat", 8);
    private readonly int _bitSaat = Ayarlar.Tam("SahaAjandaBitisSaat", 24);
    private readonly DateTimePicker _gun = new() { Format = DateTimePickerFormat.Long, Width = 220, Font = new Font("Segoe UI", 10F) };
    private readonly TextBox _ara = new() { Width = 200, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F) };
    private readonly DataGridView _grid = new();
    private readonly Label _ozet = new() { AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F), Margin = new Padding(12, 10, 0, 0) };
    private List<SahaTanim> _sahalar = new();

    public SahaAjandaForm()
    {
        Text = "CyvoDor — Saha Ajandası";
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        Size = new Size(1100, 760);
        StartPosition = FormStartPosition.CenterParent;

        UretimUi.GridStil(_grid, false);
        _grid.ReadOnly = true;
        _grid.Dock = DockStyle.Fill;
        _grid.RowTemplate.Height = 34;
        _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // Column 0 holds the hour label and row -1 is the header, so neither opens anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex > 0) HucreAc(e.RowIndex, e.ColumnIndex); };

        _gun.Value = DateTime.Today;
        // Every date change rebuilds the grid, whether it comes from the arrows, Bugün or a search
        // result.
        _gun.ValueChanged += (_, _) => Yenile();
        // Enter runs the search and is not passed on to the text box.
        _ara.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Ara(); } };

        Controls.Add(_grid);
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "Saha Ajandası"));
        Load += (_, _) => Yenile();
    }

    private Control UstBar()
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Panel, Padding = new Padding(8, 6, 8, 2), WrapContents = false };
        PosButton B(string t, int w, Action tik)
        {
            var b = new PosButton { Text = t, Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(w, 34), Margin = new Padding(0, 0, 6, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            b.Click += (_, _) => tik();
            return b;
        }
        // The arrow buttons move the day by one. The refresh comes through ValueChanged.
        bar.Controls.Add(B("◀", 44, () => _gun.Value = _gun.Value.AddDays(-1)));
        _gun.Margin = new Padding(0, 4, 6, 0);
        bar.Controls.Add(_gun);
        bar.Controls.Add(B("▶", 44, () => _gun.Value = _gun.Value.AddDays(1)));
        bar.Controls.Add(B("Bugün", 80, () => _gun.Value = DateTime.Today));
        // Yenile reloads the same day, which a date change alone would not do.
        bar.Controls.Add(B("Yenile", 80, Yenile));
        _ara.Margin = new Padding(16, 5, 6, 0);
        bar.Controls.Add(_ara);
        bar.Controls.Add(B("Ara", 70, Ara));
        bar.Controls.Add(B("Saha Raporu", 120, () =>
        {
            // The report uses the same day and hour window as the grid.
            using var f = new HaliSahaGunlukRaporForm(_gun.Value.Date, _basSaat, _bitSaat);
            f.ShowDialog(this);
        }));
        bar.Controls.Add(_ozet);
        return bar;
    }

    private void Yenile()
    {
        List<Rezervasyon> rezler;
        try
        {
            _sahalar = HaliSahaServis.Sahalar(KayitDurum.Aktif);
            // Both lists are read before the grid is touched, so a failed read leaves the previous
            // day on screen.
            rezler = HaliSahaServis.RezervasyonlarGun(_gun.Value.Date);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Ajanda okunamadı:\n" + ex.Message); return; }

        // Columns are rebuilt every time because the set of active pitches may have changed.
        _grid.Columns.Clear();
        _grid.Rows.Clear();
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "saat", HeaderText = "Saat", FillWeight = 8, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        foreach (var s in _sahalar)
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "s" + s.Id, HeaderText = s.Adi, FillWeight = 30, SortMode = DataGridViewColumnSortMode.NotSortable, Tag = s });

        var gun = _gun.Value.Date;
        for (int saat = _basSaat; saat < _bitSaat; saat++)
        {
            int ri = _grid.Rows.Add();
            var satir = _grid.Rows[ri];
            // The hour wraps at 24. If the end setting is 26, hour 25 shows "01:00", while the row
            // Tag becomes 01:00 on the next day.
            satir.Cells[0].Value = $"{saat % 24:00}:00";
            satir.Tag = gun.AddHours(saat);
            DateTime dilimBas = gun.AddHours(saat), dilimBit = dilimBas.AddHours(1);
            for (int ci = 1; ci < _grid.Columns.Count; ci++)
            {
                var saha = (SahaTanim)_grid.Columns[ci].Tag!;
                // A booking fills every hour it overlaps. For example, 18:30–19:30 appears in both
                // the 18:00 and 19:00 rows. Only the first matching booking per cell is shown.
                var r = rezler.FirstOrDefault(x => x.SahaId == saha.Id && x.Baslangic < dilimBit && x.Bitis > dilimBas);
                if (r == null) continue;
                var hucre = satir.Cells[ci];
                hucre.Tag = r;
                hucre.Value = $"{r.MusteriGoster}  {r.Baslangic:HH:mm}-{r.Bitis:HH:mm}  ({r.DurumAdi})";
                // The fill colour depends on the booking status. Any status not listed gets the
                // last colour.
                hucre.Style.BackColor = r.Durum switch
                {
                    RezervasyonDurum.Oynaniyor => Color.FromArgb(220, 252, 231),
                    RezervasyonDurum.Kapandi => Color.FromArgb(226, 232, 240),
                    RezervasyonDurum.Arizali => Color.FromArgb(254, 226, 226),
                    _ => Color.FromArgb(254, 243, 199),
                };
            }
        }
        // The count leaves out Arizali bookings, but the debt total sums every booking of the day.
        _ozet.Text = $"{rezler.Count(r => r.Durum != RezervasyonDurum.Arizali)} rezervasyon · borç {rezler.Sum(r => r.Borc):N2} ₺";
    }

    private void HucreAc(int ri, int ci)
    {
        // A booked cell opens its account form, and the grid reloads only if that form reports a
        // change.
        if (_grid.Rows[ri].Cells[ci].Tag is Rezervasyon r)
        {
            using var f = new RezervasyonHesapForm(r);
            f.ShowDialog(this);
            if (f.Degisti) Yenile();
            return;
        }
        var saha = (SahaTanim)_grid.Columns[ci].Tag!;
        // An empty cell opens a new booking card for this column's pitch at the row's start time.
        using var kart = new RezervasyonKartForm(null, _sahalar, saha.Id, (DateTime)_grid.Rows[ri].Tag!);
        if (kart.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void Ara()
    {
        string q = _ara.Text.Trim();
        if (q.Length == 0) { Mesaj.Uyari(this, "Aranacak müşteri adı ya da telefonu giriniz."); _ara.Focus(); return; }
        // A parameter decides whether the search starts from the shown day. Otherwise the lower
        // bound is null.
        DateTime? alt = ParamServis.Bool("Ajanda Arama Sadece Dönem ve İleri", true) ? _gun.Value.Date : null;
        var sonuc = HaliSahaServis.RezervasyonAra(q, alt);
        if (sonuc.Count == 0) { Mesaj.Bilgi(this, "Eşleşen rezervasyon bulunamadı."); return; }
        var secilen = UretimUi.Sec(this, sonuc, "Rezervasyon Ara", ["Tarih", "Saat", "Saha", "Müşteri", "Telefon", "Durum"],
            r => [r.Tarih.ToString("dd.MM.yyyy"), $"{r.Baslangic:HH:mm}-{r.Bitis:HH:mm}", r.SahaAdi, r.MusteriGoster, r.MusteriTel, r.DurumAdi]);
        // Setting the date triggers Yenile through ValueChanged. If the booking is on the day
        // already shown, the value does not change and no reload happens.
        if (secilen != null) _gun.Value = secilen.Tarih.Date;
    }
}
