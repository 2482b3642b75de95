/*
 * Shows a production analysis screen for a chosen date range and mamul depot, and can export it as
 * a multi-page PDF. The filter bar's buttons set the two date pickers and call Getir, which
 * validates the range and fetches one UretimAnalizi plus the active recipes from UretimServis. It
 * then fills the KPI cards, charts and grids in that order. Pdf snapshots the KPI and chart rows
 * as bitmaps and reads the grids' formatted cells. PlanOlustur then lays images and tables out
 * page by page, keeping its place in shared counters between PrintPage calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Üretim Analizi — üretim fişleri üzerinden KPI, grafik ve tablolar.
/// Reçete tablosu güncel maliyet ve satış fiyatıyla kârlılık gösterir.
/// Veriler servisten gelir; PDF çok sayfalıdır, tablolar sayfa sonunda
/// başlığıyla birlikte kaldığı yerden devam eder.
/// </summary>
public sealed class UretimAnalizForm : Form
{
    /// <summary>
    /// All number formatting goes through this culture, so separators stay Turkish whatever the OS
    /// culture is; for example Tl(1234.5m) gives "1.234,50 ₺".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Starts on the first day of the current month, so the first Getir on Load covers
    /// month-to-date.
    /// </summary>
    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
    /// <summary>
    /// Filled in the Load handler; item 0 is always the "all depots" entry with Id 0.
    /// </summary>
    private readonly ComboBox _depo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Font = new Font("Segoe UI", 10F) };
    private readonly Label _durum = new();

    // KPI kartları — 2 satır
    private readonly KpiKart _kFis = new("Üretim Fişi", Color.FromArgb(124, 58, 237));
    /// <summary>
    /// The ten cards are split into two rows of five by Govde, and KpiDoldur rewrites all of them
    /// on every Getir.
    /// </summary>
    private readonly KpiKart _kMiktar = new("Üretilen Mamul", Color.FromArgb(14, 165, 233));
    private readonly KpiKart _kMaliyet = new("Üretim Maliyeti", Color.FromArgb(220, 38, 38));
    private readonly KpiKart _kSatis = new("Satış Değeri (potansiyel)", Color.FromArgb(37, 99, 235));
    private readonly KpiKart _kKar = new("Brüt Kâr (potansiyel)", Color.FromArgb(22, 163, 74));
    private readonly KpiKart _kMarj = new("Ortalama Kâr Marjı", Color.FromArgb(22, 163, 74));
    private readonly KpiKart _kFire = new("Fire Maliyeti (tahmini)", Color.FromArgb(217, 119, 6));
    private readonly KpiKart _kEnCok = new("En Çok Üretilen", Color.FromArgb(109, 40, 217));
    private readonly KpiKart _kHammadde = new("En Pahalı Hammadde", Color.FromArgb(234, 88, 12));
    private readonly KpiKart _kRiskli = new("Düşük Marjlı Reçete", Color.FromArgb(220, 38, 38));

    private readonly GunBarGrafik _gunluk = new();
    private readonly HalkaGrafik _mamulHalka = new();
    private readonly YatayBarGrafik _hammaddeBar = new();

    private readonly DataGridView _mamulTablo = new();
    private readonly DataGridView _hammaddeTablo = new();
    private readonly DataGridView _receteTablo = new();

    /// <summary>
    /// Kept so Pdf can capture these exact containers as bitmaps; Govde assigns them, and it runs
    /// from the constructor before any click can reach Pdf.
    /// </summary>
    private Control? _kpi1, _kpi2, _grafikSatir, _hammaddeGrafikKutu;

    public UretimAnalizForm()
    {
        Text = "CyvoDor — Üretim Analizi";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1040, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        DoubleBuffered = true;

        // WinForms docks the last-added control first, so the title bar ends up topmost, the
        // filter bar sits under it and the body fills the remaining space.
        Controls.Add(Govde());
        Controls.Add(FiltreBar());
        Controls.Add(UiTema.BaslikBar(this, "Üretim Analizi", 48, null));
        Load += (_, _) =>
        {
            // Getir reads Id 0 from this entry when no specific depot is chosen.
            _depo.Items.Add(new FaturaTanim(0, "Tüm Depolar"));
            // If the depot list cannot be fetched, the exception is swallowed and only the "all
            // depots" entry remains, so the form still opens and loads.
            try { foreach (FaturaTanim d in FaturaServis.Depolar()) _depo.Items.Add(d); }
            catch { }
            // Selecting index 0 before Getir guarantees SelectedItem is non-null on the first
            // load.
            _depo.SelectedIndex = 0;
            Getir();
        };
    }

    private Panel FiltreBar()
    {
        // Local factory for the bold caption labels that sit between the filter controls.
        Label Et(string t) => new() { Text = t, AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(0, 8, 4, 0) };
        Panel bar = new() { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(14, 10, 14, 10) };
        FlowLayoutPanel akis = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };

        akis.Controls.Add(Et("Tarih:"));
        _t1.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_t1);
        akis.Controls.Add(Et("—"));
        _t2.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_t2);
        akis.Controls.Add(Et("Mamul Deposu:"));
        _depo.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_depo);
        PosButton getir = new() { Text = "Getir", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(110, 34), Margin = new Padding(0, 3, 10, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        getir.Click += (_, _) => Getir();
        akis.Controls.Add(getir);
        PosButton pdf = new() { Text = "PDF", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Size = new Size(70, 34), Margin = new Padding(0, 3, 12, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        pdf.Click += (_, _) => Pdf();
        akis.Controls.Add(pdf);

        DateTime bugun = DateTime.Today;
        // Each quick-range button gets a delegate rather than fixed dates, so the range is
        // computed when clicked. It still uses the bugun value captured when the bar was built.
        void Aralik(string ad, Func<(DateTime, DateTime)> aralik)
        {
            PosButton b = new()
            {
                Text = ad,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.Metin,
                Size = new Size(84, 34),
                Margin = new Padding(0, 3, 4, 0),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            };
            b.Click += (_, _) =>
            {
                (DateTime a, DateTime d) = aralik();
                // _t1 is set before _t2. Getir then rejects an end date earlier than the start
                // date.
                _t1.Value = a;
                _t2.Value = d;
                Getir();
            };
            akis.Controls.Add(b);
        }
        Aralik("Bugün", () => (bugun, bugun));
        // Weeks start on Monday: DayOfWeek is 0 for Sunday, so (d+6)%7 is the number of days since
        // Monday. On a Wednesday (3) it gives 2, and on a Sunday it gives 6.
        Aralik("Bu Hafta", () => (bugun.AddDays(-(((int)bugun.DayOfWeek + 6) % 7)), bugun));
        Aralik("Bu Ay", () => (new DateTime(bugun.Year, bugun.Month, 1), bugun));
        // Takes the first of last month, then the day before the first of this month. If today is
        // in March, that yields the 1st to the last day of February, whatever its length.
        Aralik("Geçen Ay", () => { DateTime s = new DateTime(bugun.Year, bugun.Month, 1).AddMonths(-1); return (s, s.AddMonths(1).AddDays(-1)); });
        Aralik("Bu Yıl", () => (new DateTime(bugun.Year, 1, 1), bugun));

        _durum.AutoSize = true;
        _durum.Margin = new Padding(14, 9, 0, 0);
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        akis.Controls.Add(_durum);

        bar.Controls.Add(akis);
        return bar;
    }

    private Panel Govde()
    {
        // The outer panel scrolls because the fixed row heights add up to about 1500 px plus
        // padding, which is taller than most screens.
        Panel dis = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = UiTema.Arkaplan
        };
        // AutoSize with a Top dock lets the table grow to the sum of its row heights, which gives
        // the outer panel something to scroll. FixedSize stops extra rows being created.
        TableLayoutPanel akis = new()
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 6,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(14, 12, 14, 14),
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
        };
        akis.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // 2 satır KPI
        akis.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
        akis.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
        // grafikler
        akis.RowStyles.Add(new RowStyle(SizeType.Absolute, 300F));
        // mamul tablosu
        akis.RowStyles.Add(new RowStyle(SizeType.Absolute, 340F));
        // hammadde
        akis.RowStyles.Add(new RowStyle(SizeType.Absolute, 320F));
        // reçete
        akis.RowStyles.Add(new RowStyle(SizeType.Absolute, 340F));

        // Rows 0 to 5 must match the six RowStyles above; the indices given here place each block.
        akis.Controls.Add(_kpi1 = GrafikOrtak.KpiSatir(12, _kFis, _kMiktar, _kMaliyet, _kSatis, _kKar), 0, 0);
        akis.Controls.Add(_kpi2 = GrafikOrtak.KpiSatir(12, _kMarj, _kFire, _kEnCok, _kHammadde, _kRiskli), 0, 1);
        akis.Controls.Add(_grafikSatir = GrafikOrtak.IkiliSatir(GrafikOrtak.Kutu("Günlük Üretim Maliyeti", _gunluk), GrafikOrtak.Kutu("Mamul Bazında Maliyet Dağılımı", _mamulHalka)), 0, 2);

        GrafikOrtak.GridBicim(_mamulTablo);
        // The third argument is the column weight. TabloBas later divides the PDF width by the
        // visible columns' FillWeight, so these numbers also shape the printed table.
        GrafikOrtak.Kolon(_mamulTablo, "mamul", "Mamul", 24, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_mamulTablo, "fis", "Fiş", 5);
        GrafikOrtak.Kolon(_mamulTablo, "miktar", "Üretilen", 10, fmt: "N2");
        GrafikOrtak.Kolon(_mamulTablo, "birim", "Birim", 6, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_mamulTablo, "maliyet", "Maliyet", 11, fmt: "N2");
        GrafikOrtak.Kolon(_mamulTablo, "bmaliyet", "Birim Maliyet", 10, fmt: "N4");
        GrafikOrtak.Kolon(_mamulTablo, "sfiyat", "Satış Fiyatı", 10, fmt: "N2");
        GrafikOrtak.Kolon(_mamulTablo, "satis", "Satış Değeri", 11, fmt: "N2");
        GrafikOrtak.Kolon(_mamulTablo, "kar", "Brüt Kâr", 11, fmt: "N2");
        GrafikOrtak.Kolon(_mamulTablo, "marj", "Kâr %", 7);
        GrafikOrtak.Kolon(_mamulTablo, "fire", "Fire Maliyeti", 10, fmt: "N2");
        // Column order in each Kolon sequence must match the value order passed to Rows.Add in
        // TablolariDoldur.
        akis.Controls.Add(TekliSatir(GrafikOrtak.Kutu("Mamul Bazında Üretim ve Kârlılık", _mamulTablo)), 0, 3);

        GrafikOrtak.GridBicim(_hammaddeTablo);
        GrafikOrtak.Kolon(_hammaddeTablo, "ad", "Hammadde", 34, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_hammaddeTablo, "miktar", "Tüketim (fire dahil)", 20, fmt: "N3");
        GrafikOrtak.Kolon(_hammaddeTablo, "birim", "Birim", 10, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_hammaddeTablo, "maliyet", "Maliyet", 20, fmt: "N2");
        GrafikOrtak.Kolon(_hammaddeTablo, "pay", "Pay %", 12);
        // Only the chart box is stored, not the pair with the table, because Pdf captures the
        // chart as an image and prints the table separately.
        _hammaddeGrafikKutu = GrafikOrtak.Kutu("Hammadde Maliyet Payı (ilk 10)", _hammaddeBar);
        akis.Controls.Add(GrafikOrtak.IkiliSatir(_hammaddeGrafikKutu, GrafikOrtak.Kutu("Hammadde Tüketimi", _hammaddeTablo)), 0, 4);

        GrafikOrtak.GridBicim(_receteTablo);
        GrafikOrtak.Kolon(_receteTablo, "recete", "Reçete", 22, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_receteTablo, "mamul", "Mamul", 22, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_receteTablo, "bmaliyet", "Birim Maliyet (güncel)", 12, fmt: "N4");
        GrafikOrtak.Kolon(_receteTablo, "sfiyat", "Satış Fiyatı", 11, fmt: "N2");
        GrafikOrtak.Kolon(_receteTablo, "kar", "Birim Kâr", 11, fmt: "N2");
        GrafikOrtak.Kolon(_receteTablo, "marj", "Kâr %", 8);
        GrafikOrtak.Kolon(_receteTablo, "durum", "Durum", 14, DataGridViewContentAlignment.MiddleCenter);
        akis.Controls.Add(TekliSatir(GrafikOrtak.Kutu("Reçete Kârlılığı — güncel maliyet ve satış fiyatıyla (en düşük marj üstte)", _receteTablo)), 0, 5);

        dis.Controls.Add(akis);
        return dis;
    }

    private static TableLayoutPanel TekliSatir(Control c)
    {
        // Wraps a single box in a one-column row so it fills the width like the paired rows do.
        TableLayoutPanel t = GrafikOrtak.SatirTlp(1);
        c.Dock = DockStyle.Fill;
        c.Margin = new Padding(0);
        t.Controls.Add(c, 0, 0);
        return t;
    }

    // ----------------------------------------------------- GETİR / DOLDUR
    private void Getir()
    {
        // The range check happens before any service call, and the previous data is left on
        // screen.
        if (_t2.Value.Date < _t1.Value.Date)
        {
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Bitiş tarihi başlangıçtan önce olamaz.";
            return;
        }
        try
        {
            UseWaitCursor = true;
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Text = "Yükleniyor…";
            // Pumps messages so the wait cursor and "Yükleniyor…" text appear before the blocking
            // service calls.
            Application.DoEvents();

            // Falls back to 0 when nothing is selected, the same Id the "all depots" entry
            // carries.
            int depo = (_depo.SelectedItem as FaturaTanim)?.Id ?? 0;
            UretimAnalizi a = UretimServis.Analiz(_t1.Value.Date, _t2.Value.Date, depo);
            // Recipes are loaded regardless of date or depot, so the recipe grid and the
            // low-margin card reflect current costs and prices, not the period.
            List<UretimRecete> receteler = UretimServis.Receteler(KayitDurum.Aktif);

            // If a later step throws, the panels filled earlier keep their new values and the
            // status line shows the error.
            KpiDoldur(a, receteler);
            GrafikDoldur(a);
            TablolariDoldur(a, receteler);
            // An empty period is not an error; the status shows "no production slip" in the normal
            // colour.
            _durum.Text = a.FisSayisi == 0
                ? "Seçili dönemde üretim fişi yok."
                : $"{_t1.Value:dd.MM.yyyy} – {_t2.Value:dd.MM.yyyy} · {a.FisSayisi} üretim fişi";
        }
        catch (Exception ex)
        {
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Veri alınamadı: " + ex.Message;
        }
        finally { UseWaitCursor = false; }
    }

    private static string Tl(decimal v) => v.ToString("N2", Tr) + " ₺";
    /// <summary>
    /// Null means "no percentage available" and shows as a dash. Otherwise the result is one
    /// decimal with a leading %, e.g. 12.345 gives "%12,3".
    /// </summary>
    private static string Yuzde(decimal? v) => v == null ? "—" : "%" + v.Value.ToString("N1", Tr);

    private void KpiDoldur(UretimAnalizi a, List<UretimRecete> receteler)
    {
        // The same 20 threshold is written as a literal in the risky-recipe count and in the
        // recipe status text, so changing it here alone changes only the margin card.
        int esik = 20; // marj uyarı eşiği
        _kFis.Ayarla(a.FisSayisi.ToString("N0", Tr), $"{a.Mamuller.Count} farklı mamul");
        // This sums raw quantities across mamuls with possibly different units, and the card's
        // subtitle says so.
        _kMiktar.Ayarla(a.Mamuller.Sum(m => m.Miktar).ToString("N2", Tr), "toplam üretim miktarı (birimler karışık olabilir)");
        _kMaliyet.Ayarla(Tl(a.Maliyet), $"{a.Hammaddeler.Count} farklı hammadde");
        _kSatis.Ayarla(Tl(a.SatisDegeri), "güncel satış fiyatı, KDV hariç");
        // Margin is profit over sales value. With Kar 250 and SatisDegeri 1000 it is 25, which is
        // ≥ 20 and labelled "sağlıklı". A zero sales value gives null, not a division by zero.
        decimal? marj = a.SatisDegeri > 0 ? a.Kar / a.SatisDegeri * 100 : null;
        _kKar.Ayarla(Tl(a.Kar), $"marj {Yuzde(marj)}");
        _kMarj.Ayarla(Yuzde(marj), marj == null ? "satış fiyatı tanımlı mamul yok" : marj < 0 ? "ZARAR" : marj < esik ? "düşük marj" : "sağlıklı");
        // Waste share is guarded the same way, so it is null when there was no production cost.
        decimal? firePay = a.Maliyet > 0 ? a.FireMaliyet / a.Maliyet * 100 : null;
        _kFire.Ayarla(Tl(a.FireMaliyet), $"maliyetin {Yuzde(firePay)}'i (reçeteye göre)");

        // Picks the mamul with the highest cost, not the highest quantity. FirstOrDefault returns
        // null for an empty period, and both texts fall back to a dash and an empty string.
        UretimAnalizMamul? encok = a.Mamuller.OrderByDescending(m => m.Maliyet).FirstOrDefault();
        _kEnCok.Ayarla(encok == null ? "—" : Kisalt(encok.Adi, 18),
            encok == null ? "" : $"{encok.Miktar.ToString("N2", Tr)} {encok.Birim} · {Tl(encok.Maliyet)}");
        // Takes the first entry as it arrives, so the card depends on the order the service
        // returns Hammaddeler in.
        UretimAnalizHammadde? pahali = a.Hammaddeler.FirstOrDefault();
        _kHammadde.Ayarla(pahali == null ? "—" : Kisalt(pahali.Adi, 18),
            pahali == null ? "" : $"{Tl(pahali.Maliyet)} · pay {Yuzde(a.Maliyet > 0 ? pahali.Maliyet / a.Maliyet * 100 : null)}");
        int zarar = receteler.Count(r => r.KarYuzde is < 0);
        int zayif = receteler.Count(r => r.KarYuzde >= 0 && r.KarYuzde < 20);
        _kRiskli.Ayarla((zarar + zayif).ToString("N0", Tr), $"{zarar} zararda · {zayif} marjı %20 altında");
    }

    private void GrafikDoldur(UretimAnalizi a)
    {
        // Günlük maliyet — 62 güne kadar boş günler de dahil
        List<(DateTime, decimal)> gunluk = new();
        // ToDictionary needs each date to appear once in Gunluk; a repeated date would throw, and
        // Getir's catch would report it.
        Dictionary<DateTime, decimal> sozluk = a.Gunluk.ToDictionary(g => g.Tarih.Date, g => g.Maliyet);
        // The range is inclusive: 1st to 31st gives 31 days. At 62 days or fewer, every day gets a
        // bar and days without data get 0. Longer ranges plot only the days the service returned.
        int gun = (_t2.Value.Date - _t1.Value.Date).Days + 1;
        if (gun <= 62)
        {
            for (DateTime g = _t1.Value.Date; g <= _t2.Value.Date; g = g.AddDays(1))
                gunluk.Add((g, sozluk.TryGetValue(g, out decimal v) ? v : 0m));
        }
        else gunluk.AddRange(a.Gunluk.Select(g => (g.Tarih, g.Maliyet)));
        _gunluk.Ayarla(gunluk);

        // Mamul dağılımı — ilk 7 + Diğer
        List<(string Etiket, decimal Deger, Color Renk)> dilimler = a.Mamuller.Take(7)
            .Select((m, i) => (Kisalt(m.Adi, 24), m.Maliyet, Palet[i % Palet.Length])).ToList();
        // Everything after the first seven mamuls is merged into one grey "Diğer" slice. With ten
        // mamuls, the last three are summed. No slice is added when that sum is zero.
        decimal digerToplam = a.Mamuller.Skip(7).Sum(m => m.Maliyet);
        if (digerToplam > 0) dilimler.Add(("Diğer", digerToplam, Color.FromArgb(148, 163, 184)));
        _mamulHalka.Ayarla(dilimler);

        // Shows the first ten materials. The palette has eight colours, so i % 8 makes the 9th and
        // 10th bars reuse the first two colours.
        _hammaddeBar.Ayarla(a.Hammaddeler.Take(10).Select((h, i) =>
            (Kisalt(h.Adi, 22), h.Maliyet, Palet[i % Palet.Length])).ToList(), "₺", "N2", null);
    }

    private static readonly Color[] Palet =
    {
        Color.FromArgb(124, 58, 237), Color.FromArgb(14, 165, 233), Color.FromArgb(16, 185, 129),
        Color.FromArgb(245, 158, 11), Color.FromArgb(239, 68, 68), Color.FromArgb(20, 184, 166),
        Color.FromArgb(236, 72, 153), Color.FromArgb(99, 102, 241),
    };

    private void TablolariDoldur(UretimAnalizi a, List<UretimRecete> receteler)
    {
        // Each grid is cleared before refilling so repeated Getir calls do not append.
        _mamulTablo.Rows.Clear();
        foreach (UretimAnalizMamul m in a.Mamuller)
        {
            // Rows.Add returns the new row's index, which is used to fetch the row for colouring.
            // Price, sales value and profit become DBNull when the mamul has no price, so those
            // cells stay blank instead of showing 0.
            DataGridViewRow row = _mamulTablo.Rows[_mamulTablo.Rows.Add(
                m.Adi, m.FisSayisi, m.Miktar, m.Birim, m.Maliyet, m.BirimMaliyet,
                Bos(m.SatisFiyat > 0, m.SatisFiyat),
                Bos(m.SatisFiyat > 0, m.SatisDegeri),
                Bos(m.SatisFiyat > 0, m.Kar), Yuzde(m.KarYuzde), m.FireMaliyet)];
            Renklendir(row, m.KarYuzde, "kar", "marj");
        }

        _hammaddeTablo.Rows.Clear();
        // Shares are against the sum of the listed materials, not a.Maliyet, so the Pay % column
        // adds up to about 100.
        decimal toplam = a.Hammaddeler.Sum(h => h.Maliyet);
        foreach (UretimAnalizHammadde h in a.Hammaddeler)
            _hammaddeTablo.Rows.Add(h.Adi, h.Miktar, h.Birim, h.Maliyet,
                Yuzde(toplam > 0 ? h.Maliyet / toplam * 100 : null));

        _receteTablo.Rows.Clear();
        // A missing margin sorts as -1, so order goes -5%, no price, -0.5%, 10%. Priceless recipes
        // appear among the loss-making ones near the top.
        foreach (UretimRecete r in receteler.OrderBy(r => r.KarYuzde ?? -1))
        {
            string durum = r.KarYuzde == null ? "Satış fiyatı yok"
                : r.KarYuzde < 0 ? "ZARAR" : r.KarYuzde < 20 ? "Düşük marj" : "Sağlıklı";
            // The Durum text uses the same null, below 0 and below 20 cut-offs as the risky-recipe
            // card.
            DataGridViewRow row = _receteTablo.Rows[_receteTablo.Rows.Add(
                r.ReceteAdi, r.MamulAdi, r.BirimMaliyet,
                Bos(r.SatisFiyat > 0, r.SatisFiyat),
                Bos(r.SatisFiyat > 0, r.BirimKar),
                Yuzde(r.KarYuzde), durum)];
            Renklendir(row, r.KarYuzde, "kar", "marj", "durum");
        }
    }

    /// <summary>
    /// Boxes the decimal when the flag is true, otherwise returns DBNull so the grid shows an empty
    /// cell.
    /// </summary>
    private static object Bos(bool varMi, decimal deger) => varMi ? deger : DBNull.Value;

    private static void Renklendir(DataGridViewRow row, decimal? yuzde, params string[] kolonlar)
    {
        // The colour is chosen once per row from the percentage, then applied in bold to the named
        // columns only. TabloBas later reads this ForeColor to colour the PDF text.
        Color renk = UretimUi.KarRengi(yuzde);
        foreach (string k in kolonlar)
        {
            row.Cells[k].Style.ForeColor = renk;
            row.Cells[k].Style.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        }
    }

    // ===================================================== PDF — çok sayfa, kırılımlı
    private void Pdf()
    {
        using SaveFileDialog dlg = new()
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"UretimAnalizi_{_t1.Value:yyyyMMdd}_{_t2.Value:yyyyMMdd}.pdf"
        };
        // Cancelling the dialog returns before any bitmap is created, so there is nothing to
        // dispose.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        List<Bitmap> gorseller = new();
        try
        {
            // Sayfa önü: tüm kutucuk grafik/KPI görselleri
            foreach (Control c in new[] { _kpi1!, _kpi2!, _grafikSatir!, _hammaddeGrafikKutu! })
            {
                // A control that has never been laid out has zero size, and a zero-sized Bitmap
                // would throw, so it is skipped.
                if (c.Width <= 0 || c.Height <= 0) continue;
                Bitmap bmp = new(c.Width, c.Height);
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                gorseller.Add(bmp);
            }

            // The grids are printed as text tables rather than screenshots, so rows beyond the
            // visible area are included.
            List<(string, DataGridView)> tablolar = new()
            {
                ("Mamul Bazında Üretim ve Kârlılık", _mamulTablo),
                ("Hammadde Tüketimi", _hammaddeTablo),
                ("Reçete Kârlılığı (güncel maliyet ve satış fiyatıyla)", _receteTablo),
            };
            // The same "all depots" caption is used when nothing is selected, matching item 0.
            string depo = (_depo.SelectedItem as FaturaTanim)?.Ad ?? "Tüm Depolar";
            string ustBaslik = $"Üretim Analizi   {_t1.Value:dd.MM.yyyy} – {_t2.Value:dd.MM.yyyy}   ·   {depo}";

            // The bitmaps must stay alive until printing ends, which is why they are disposed only
            // in the finally block after both the save and preview paths.
            PrintDocument belge = PlanOlustur(gorseller, tablolar, ustBaslik);
            using (belge)
            {
                // PDF — "Microsoft Print to PDF" yazıcısı üzerinden sessiz kayıt
                if (EkstreRapor.PdfKaydet(belge, dlg.FileName))
                {
                    // Opens the saved file through the shell only if the user answers Yes.
                    if (Mesaj.Goster(this, "PDF kaydedildi:\n" + dlg.FileName + "\n\nDosya açılsın mı?",
                        "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
                else
                {
                    // Sistemde Print-to-PDF yok — sessiz olmasın: önizleme + ipucu.
                    Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    using PrintDocument b2 = PlanOlustur(gorseller, tablolar, ustBaslik);
                    // A second document is built for the preview; BeginPrint resets its counters,
                    // so paging starts from the first block.
                    RaporMotor.Onizle(this, b2);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in capture, layout or saving lands here, and the finally still frees the
            // bitmaps.
            Mesaj.Goster(this, "PDF üretilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { foreach (Bitmap b in gorseller) b.Dispose(); }
    }

    /// <summary>
    /// Builds a document whose PrintPage handler resumes from where the last page stopped. Images
    /// come first, then each table. The caller owns and disposes the returned document.
    /// </summary>
    private PrintDocument PlanOlustur(List<Bitmap> gorseller, List<(string Baslik, DataGridView Grid)> tablolar, string ustBaslik)
    {
        PrintDocument belge = new()
        {
            DocumentName = "CyvoDor — Üretim Analizi",
            DefaultPageSettings = { Landscape = false, Margins = new Margins(36, 36, 40, 40) },
        };
        // These locals are captured by both handlers and persist between PrintPage calls; together
        // they say which block and which table row to continue from.
        int blok = 0;    // hangi görsel/tabloda kaldık
        int satir = 0;   // tablonun kaçıncı satırında kaldık (sayfa taşması)
        int sayfa = 0;
        // Resetting on BeginPrint lets the same document be printed or previewed more than once
        // without starting mid-report.
        belge.BeginPrint += (_, _) => { blok = 0; satir = 0; sayfa = 0; };
        belge.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics!;
            Rectangle alan = e.MarginBounds;
            using Font banFont = new("Segoe UI", 12F, FontStyle.Bold);
            using Font altFont = new("Segoe UI", 7.5F);
            g.DrawString(ustBaslik, banFont, Brushes.Black, alan.Left, alan.Top);
            // The page number is incremented as it is drawn, so the first page shows 1. The
            // timestamp is taken per page at print time.
            g.DrawString($"Sayfa {++sayfa}   ·   {DateTime.Now:dd.MM.yyyy HH:mm}", altFont,
                Brushes.Gray, new RectangleF(alan.Left, alan.Top + 4, alan.Width, 14), new StringFormat { Alignment = StringAlignment.Far });
            // ilkY marks the first usable line below the header; "y > ilkY" below means something
            // has already been drawn on this page.
            float y = alan.Top + banFont.GetHeight(g) + 8;
            float ilkY = y;

            while (blok < gorseller.Count + tablolar.Count)
            {
                if (blok < gorseller.Count)
                {
                    Bitmap b = gorseller[blok];
                    // The image is scaled to the printable width but enlarged by at most 1.5×. A
                    // 1000 px bitmap on a 755 px area gets 0.755; a 400 px one gets 1.5, giving
                    // 600 px.
                    float olcek = Math.Min(1.5f, (float)alan.Width / b.Width);
                    float w = b.Width * olcek, h = b.Height * olcek;
                    // An image that does not fit is moved to the next page. An image taller than a
                    // whole page is still drawn on an empty page, so paging cannot loop forever.
                    if (y + h > alan.Bottom && y > ilkY) { e.HasMorePages = true; return; }
                    g.DrawImage(b, alan.Left, y, w, h);
                    y += h + 8;
                    blok++;
                }
                else
                {
                    (string baslik, DataGridView grid) = tablolar[blok - gorseller.Count];
                    // TabloBas returns false when it runs out of room and leaves satir at the
                    // first unprinted row, so the next page continues that same table.
                    if (!TabloBas(g, alan, ref y, ilkY, baslik, grid, ref satir))
                    { e.HasMorePages = true; return; }
                    // A finished table resets the row cursor before moving on, and 14 units
                    // separate it from the next block.
                    satir = 0;
                    blok++;
                    y += 14;
                }
            }
            // Reached only after every image and table has been fully drawn.
            e.HasMorePages = false;
        };
        return belge;
    }

    /// <summary>Başlık + grid satırları; satırlar sayfa biterse kaldığın yerden devam eder.</summary>
    private static bool TabloBas(Graphics g, Rectangle alan, ref float y, float ilkY, string baslik, DataGridView grid, ref int satir)
    {
        using Font baslikFont = new("Segoe UI", 10F, FontStyle.Bold);
        using Font hucre = new("Segoe UI", 7.5F);
        using Font hucreKalin = new("Segoe UI", 7.5F, FontStyle.Bold);
        // Row height is the cell font height plus 5, and the column-header band is 2 units taller
        // than a data row.
        float baslikH = baslikFont.GetHeight(g) + 4, satH = hucre.GetHeight(g) + 5, basH = satH + 2;
        // This needs room for the title, header band and at least one data row. If there is not
        // enough, it returns before drawing anything, unless the page is still empty.
        if (y + baslikH + basH + satH > alan.Bottom && y > ilkY) return false; // bir satır bile sığmıyorsa yeni sayfa

        // Only visible columns are printed, in the order shown on screen.
        List<DataGridViewColumn> cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        float topAgirlik = cols.Sum(c => c.FillWeight);
        // Widths are proportional to FillWeight. For the mamul grid the weights total 115, so
        // "Mamul" gets 24/115 of the width.
        List<float> wd = cols.Select(c => alan.Width * c.FillWeight / topAgirlik).ToList();

        // satir > 0 means this table was cut on an earlier page, so the title is marked as
        // continued and the header band is repeated.
        g.DrawString(baslik + (satir > 0 ? "  (devam)" : ""), baslikFont, Brushes.Black, alan.Left, y);
        y += baslikH;
        using (SolidBrush kafa = new(Color.FromArgb(124, 58, 237)))
            g.FillRectangle(kafa, alan.Left, y, alan.Width, basH);
        float x = alan.Left;
        for (int i = 0; i < cols.Count; i++)
        {
            Hucre(g, cols[i].HeaderText, hucreKalin, Brushes.White, x, y, wd[i], satH, cols[i].DefaultCellStyle.Alignment);
            x += wd[i];
        }
        y += basH;
        // An empty grid prints one grey placeholder row and counts as complete.
        if (grid.Rows.Count == 0)
        {
            Hucre(g, "Veri yok", hucre, Brushes.Gray, alan.Left, y, alan.Width, satH, DataGridViewContentAlignment.MiddleLeft);
            y += satH;
            return true;
        }
        using SolidBrush seritli = new(Color.FromArgb(245, 243, 255));
        using Pen cizgi = new(Color.FromArgb(226, 232, 240));
        while (satir < grid.Rows.Count)
        {
            // When the next row does not fit, it stops with satir pointing at that row, so the row
            // is printed first on the next page.
            if (y + satH > alan.Bottom) return false;
            DataGridViewRow row = grid.Rows[satir];
            // Stripes follow the absolute row index, so the pattern continues across page breaks.
            if (satir % 2 == 1) g.FillRectangle(seritli, alan.Left, y, alan.Width, satH);
            x = alan.Left;
            for (int i = 0; i < cols.Count; i++)
            {
                // Uses FormattedValue so the PDF shows the grid's N2, N3 or N4 formatting, and
                // DBNull cells print empty. Cells without a ForeColor default to black.
                DataGridViewCell c = row.Cells[cols[i].Index];
                string metin = c.FormattedValue?.ToString() ?? "";
                using SolidBrush fr = new(c.Style.ForeColor.IsEmpty ? Color.Black : c.Style.ForeColor);
                Hucre(g, metin, hucre, fr, x, y, wd[i], satH, cols[i].DefaultCellStyle.Alignment);
                x += wd[i];
            }
            g.DrawLine(cizgi, alan.Left, y + satH, alan.Right, y + satH);
            y += satH;
            satir++;
        }
        return true;
    }

    private static void Hucre(Graphics g, string metin, Font f, Brush b, float x, float hy, float w, float satH, DataGridViewContentAlignment hiz)
    {
        // Text never wraps; overlong text is cut with an ellipsis and centred vertically in the
        // row.
        StringFormat sf = new(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        // Only MiddleRight and MiddleCenter are recognised; every other alignment, including
        // unset, prints left-aligned.
        sf.Alignment = hiz == DataGridViewContentAlignment.MiddleRight ? StringAlignment.Far
            : hiz == DataGridViewContentAlignment.MiddleCenter ? StringAlignment.Center : StringAlignment.Near;
        // Insets the text 3 units on each side so neighbouring columns do not touch.
        g.DrawString(metin, f, b, new RectangleF(x + 3, hy, w - 6, satH), sf);
    }

    /// <summary>
    /// Keeps n-1 characters plus an ellipsis, so the result is never longer than n: "abcdef" with n
    /// = 4 becomes "abc…". Strings of length n or less are returned unchanged.
    /// </summary>
    private static string Kisalt(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";
}
