/*
 * Shows sales figures for a date range: six KPI cards, a payment pie chart and seven breakdown
 * grids. The constructor builds the layout and wires the quick-range buttons, the refresh button,
 * F5 and the Load event to Yenile. Yenile validates the range and fetches everything with a single
 * RaporServis.SatisOzet call. It then pushes the figures into the cards, the chart and, through
 * Doldur, each grid. A failure marks the cards as unreadable and shows the error.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Satış Dashboard: seçilen tarih aralığında perakende satışların özeti (fiş, ciro, nakit/kart/açık),
/// ödeme dağılımı ve saat, grup, ürün, kasiyer, kasa (döviz), açık hesap ve iade dökümleri.
/// Veri <see cref="RaporServis.SatisOzet"/>'ten; yazarkasa resmi görünümü açıksa yalnız resmi fişler.
/// </summary>
public sealed class DashboardForm : Form
{
    /// <summary>
    /// Turkish culture is used for every number shown here, giving comma decimals and dot thousands
    /// separators.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly CheckBox _fatura = new() { Text = "Faturalar dahil", AutoSize = true };
    private readonly KpiKart _kNet = new("Net Ciro", Color.FromArgb(16, 185, 129));
    private readonly KpiKart _kFis = new("Fiş Adedi", Color.FromArgb(59, 130, 246));
    private readonly KpiKart _kOrt = new("Fiş Ortalaması", Color.FromArgb(139, 92, 246));
    private readonly KpiKart _kNakit = new("Nakit", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kKart = new("Kredi Kartı", Color.FromArgb(37, 99, 235));
    private readonly KpiKart _kAcik = new("Açık Hesap", Color.FromArgb(234, 88, 12));
    private readonly HalkaGrafik _odeme = new();
    /// <summary>
    /// There are seven grids. Their columns are set once in the constructor through Izgara, and
    /// their rows are replaced on each Yenile.
    /// </summary>
    private readonly DataGridView _saat = new(), _grup = new(), _urun = new(), _kasiyer = new(), _kasa = new(), _acik = new(), _iade = new();

    public DashboardForm()
    {
        Text = "CyvoDor — Satış Dashboard";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1240, 760);
        MinimumSize = new Size(960, 600);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 9.5F);
        Icon = UiTema.UygulamaSimgesi;
        KeyPreview = true;

        // The six cards sit in equal columns, each 100/6 ≈ 16.7 % wide.
        var kartlar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 104, ColumnCount = 6, Padding = new Padding(8, 4, 8, 4) };
        KpiKart[] kk = { _kNet, _kFis, _kOrt, _kNakit, _kKart, _kAcik };
        for (int i = 0; i < kk.Length; i++)
        {
            kartlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / kk.Length));
            kk[i].Dock = DockStyle.Fill; kk[i].Margin = new Padding(4);
            kartlar.Controls.Add(kk[i], i, 0);
        }

        // The body is a 4 × 2 grid of boxes, each a quarter wide and half high.
        var govde = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Padding = new Padding(8) };
        for (int i = 0; i < 4; i++) govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        govde.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        govde.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        govde.Controls.Add(Kutu("Ödeme Dağılımı", _odeme), 0, 0);
        govde.Controls.Add(Kutu("Saatlik Satış", Izgara(_saat, ("Saat", 30, null), ("Fiş", 30, "N0"), ("Tutar", 40, "N2"))), 1, 0);
        govde.Controls.Add(Kutu("Stok Grupları", Izgara(_grup, ("Grup", 50, null), ("Miktar", 20, "N2"), ("Net", 30, "N2"))), 2, 0);
        govde.Controls.Add(Kutu("En Çok Satan Ürünler", Izgara(_urun, ("Ürün", 55, null), ("Miktar", 20, "N2"), ("Net", 25, "N2"))), 3, 0);
        govde.Controls.Add(Kutu("Kasiyerler", Izgara(_kasiyer, ("Kasiyer", 34, null), ("Toplam", 22, "N2"), ("Nakit", 22, "N2"), ("Kart", 22, "N2"))), 0, 1);
        govde.Controls.Add(Kutu("Kasa (Ödeme / Döviz)", Izgara(_kasa, ("Ödeme", 30, null), ("Döviz", 16, null), ("Döviz Tutar", 27, "N2"), ("TL", 27, "N2"))), 1, 1);
        // Date cells use a day.month hour:minute format. Izgara leaves them left-aligned, since it
        // right-aligns only "N" formats.
        govde.Controls.Add(Kutu("Açık Hesap Satışları", Izgara(_acik, ("Tarih", 26, "dd.MM HH:mm"), ("Kasiyer", 20, null), ("Cari", 32, null), ("Tutar", 22, "N2"))), 2, 1);
        govde.Controls.Add(Kutu("İadeler", Izgara(_iade, ("Ürün", 55, null), ("Miktar", 20, "N2"), ("Tutar", 25, "N2"))), 3, 1);

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 8, 12, 4), WrapContents = false };
        foreach (var (ad, bas) in new (string, Func<DateTime>)[] {
            ("Bugün", () => DateTime.Today), ("Dün", () => DateTime.Today.AddDays(-1)),
            ("Bu Ay", () => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)) })
        {
            var b = new PosButton { Text = ad, Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(80, 30), Margin = new Padding(0, 0, 6, 0) };
            // "Dün" sets both ends of the range to yesterday. "Bugün" and "Bu Ay" end at today,
            // e.g. "Bu Ay" runs from the first of the month to today. Every button refreshes at
            // once.
            b.Click += (_, _) => { _t1.Value = bas(); _t2.Value = ad == "Dün" ? bas() : DateTime.Today; Yenile(); };
            ust.Controls.Add(b);
        }
        ust.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(12, 6, 6, 0) });
        ust.Controls.Add(_t1);
        ust.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(6, 6, 6, 0) });
        ust.Controls.Add(_t2);
        _fatura.Margin = new Padding(12, 6, 0, 0);
        ust.Controls.Add(_fatura);
        var yenile = new PosButton { Text = "Yenile", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(100, 30), Margin = new Padding(12, 0, 0, 0) };
        yenile.Click += (_, _) => Yenile();
        ust.Controls.Add(yenile);

        // The fill body is added first and the title bar last. Docking therefore stacks the title,
        // toolbar and cards from the top down, and the body takes the rest.
        Controls.Add(govde);
        Controls.Add(kartlar);
        Controls.Add(ust);
        Controls.Add(UiTema.BaslikBar(this, "Satış Dashboard", 44));

        // Both pickers start on today before the first refresh.
        _t1.Value = DateTime.Today; _t2.Value = DateTime.Today;
        // KeyPreview lets the form see Esc and F5 even while a grid has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); else if (e.KeyCode == Keys.F5) Yenile(); };
        // The first query runs when the form loads, using today's range.
        Load += (_, _) => Yenile();
    }

    private static Control Kutu(string baslik, Control icerik)
    {
        var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(4), Padding = new Padding(6), BackColor = UiTema.Arkaplan };
        icerik.Dock = DockStyle.Fill;
        p.Controls.Add(icerik);
        p.Controls.Add(new Label { Text = baslik, Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = UiTema.MetinSoluk });
        return p;
    }

    private static DataGridView Izgara(DataGridView g, params (string Baslik, int Agirlik, string? Fmt)[] kolonlar)
    {
        UiTema.IzgaraStil(g);
        foreach (var (b, a, f) in kolonlar)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = a, ReadOnly = true };
            if (f != null)
            {
                c.DefaultCellStyle.Format = f; c.DefaultCellStyle.FormatProvider = Tr;
                // Only "N" formats are right-aligned, so text and date columns stay on the left.
                if (f.StartsWith("N")) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            g.Columns.Add(c);
        }
        return g;
    }

    private static string N2(decimal d) => d.ToString("N2", Tr);

    private void Yenile()
    {
        // A reversed range is rejected before any query is sent.
        if (_t2.Value.Date < _t1.Value.Date) { Mesaj.Uyari(this, "Bitiş tarihi başlangıçtan önce olamaz."); return; }
        try
        {
            Cursor = Cursors.WaitCursor;
            // The dates are passed day-only, together with the official-view flag from SatisForm
            // and the invoices checkbox.
            DashboardVerisi d = RaporServis.SatisOzet(_t1.Value.Date, _t2.Value.Date, SatisForm.ResmiGorunum, 0, _fatura.Checked);
            RaporOzet o = d.Ozet;
            _kNet.Ayarla(N2(o.Net) + " ₺", "Brüt " + N2(o.Brut) + " ₺");
            _kFis.Ayarla($"{o.FisAdedi:N0}");
            _kOrt.Ayarla(N2(o.Ortalama) + " ₺");
            _kNakit.Ayarla(N2(o.Nakit) + " ₺");
            _kKart.Ayarla(N2(o.Karti) + " ₺");
            _kAcik.Ayarla(N2(o.Acik) + " ₺");
            // Only payment types above zero become slices, so an empty range gives the chart an
            // empty list.
            var od = new List<(string, decimal, Color)>();
            if (o.Nakit > 0) od.Add(("Nakit", o.Nakit, Color.FromArgb(5, 150, 105)));
            if (o.Karti > 0) od.Add(("Kredi Kartı", o.Karti, Color.FromArgb(37, 99, 235)));
            if (o.Acik > 0) od.Add(("Açık Hesap", o.Acik, Color.FromArgb(234, 88, 12)));
            _odeme.Ayarla(od);

            // The hour is padded to two digits, e.g. 9 shows as "09:00".
            Doldur(_saat, d.Saatlik.Select(s => new object[] { $"{s.Saat:00}:00", s.FisAdedi, s.Tutar }));
            Doldur(_grup, d.Grup.Select(s => new object[] { s.Grup, s.Miktar, s.Net }));
            Doldur(_urun, d.Urun.Select(s => new object[] { s.Ad, s.Miktar, s.Net }));
            Doldur(_kasiyer, d.Kasiyer.Select(s => new object[] { s.Ad, s.Toplam, s.Nakit, s.Kkarti }));
            Doldur(_kasa, d.KasaDoviz.Select(s => new object[] { s.OdemeTuru, s.Doviz, s.DvzTutar, s.Tutar }));
            Doldur(_acik, d.AcikHesap.Select(s => new object[] { s.Tarih, s.Kasiyer, s.Cari, s.Tutar }));
            Doldur(_iade, d.Iade.Select(s => new object[] { s.Ad, s.Miktar, s.Tutar }));
        }
        catch (Exception ex)
        {
            // On failure only the cards are reset. The grids keep the rows from the last
            // successful refresh.
            foreach (var k in new[] { _kNet, _kFis, _kOrt, _kNakit, _kKart, _kAcik }) k.Ayarla("okunamadı");
            Mesaj.Hata(this, "Satış özeti alınamadı:\n" + ex.Message);
        }
        finally { Cursor = Cursors.Default; }
    }

    private static void Doldur(DataGridView g, IEnumerable<object[]> satirlar)
    {
        // Old rows are removed first, so each refresh shows only the new data.
        g.Rows.Clear();
        foreach (var s in satirlar) g.Rows.Add(s);
    }
}
