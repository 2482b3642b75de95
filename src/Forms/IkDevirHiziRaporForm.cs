/*
 * Builds a month-by-month staff turnover table for the selected year, using hire and exit
 * movements. For each month up to today, Getir counts employees on the day before the month starts
 * and on its last day, counts hires and exits dated within the month, and derives the month's
 * average headcount and turnover percentage. Getir also stores a yearly rate in _yillik, which
 * OzetMetni reads afterwards, so the summary depends on Getir having run first.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;
using Syncfusion.WinForms.DataGrid;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Holds one month's row; the Ay field holds the month name in Turkish.
/// </summary>
public sealed class IkDevirSatir
{
    public int AyBasi;
    public int Giren;
    public int Cikan;
    public int AySonu;
    public decimal Ortalama;
    public decimal DevirHizi;
    public string Ay = "";
}

/// <summary>
/// İ6 — Devir Hızı. Devir hızı = ay içinde çıkan ÷ ortalama çalışan
/// (ay başı + ay sonu) / 2; yıl içindeki giriş–çıkış akışıyla birlikte.
/// </summary>
public sealed class IkDevirHiziRaporForm : BaseListForm<IkDevirSatir>
{
    /// <summary>
    /// Offers the current year and the five years before it as text.
    /// </summary>
    private readonly ComboBox _yil = IkRaporUi.Secim(
        Enumerable.Range(0, 6).Select(i => (DateTime.Today.Year - i).ToString()), 0, 100);
    /// <summary>
    /// Set only at the end of Getir and used only in OzetMetni.
    /// </summary>
    private decimal _yillik;

    protected override string EkranBaslik => "Personel Devir Hızı";
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;
    protected override string RaporDonem => _yil.Text;

    protected override Control UstFiltreBar()
    {
        var bar = IkRaporUi.Bar();
        bar.Controls.Add(SpaUi.BarEtiket("Yıl:"));
        bar.Controls.Add(_yil);
        bar.Controls.Add(new Label
        {
            Text = "Devir hızı = ay içinde çıkan ÷ ortalama çalışan (ay başı + ay sonu) / 2",
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f),
            Margin = new Padding(14, 11, 0, 0),
        });
        _yil.SelectedIndexChanged += (_, _) => Yenile();
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("ay", "Ay", agirlik: 14);
        Kol("bas", "Ay Başı", 9, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("giren", "Giren", 9, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("cikan", "Çıkan", 9, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("son", "Ay Sonu", 9, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("ort", "Ortalama", 9, DataGridViewContentAlignment.MiddleRight, "N1");
        Kol("hiz", "Devir Hızı %", 9, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<IkDevirSatir> Getir(GridSorgu sorgu)
    {
        // If the text does not parse, the current year is used.
        var yil = int.TryParse(_yil.Text, out var y) ? y : DateTime.Today.Year;
        // Hareket tipleri: 1 = giriş, 2 = çıkış.
        var hareketler = IkServis.Hareketler(0, [1, 2]);
        // Movements are indexed by person so IkRaporUi.CalisanSayisi can look up each person's
        // history.
        var yaklar = hareketler.ToLookup(h => h.PersonelId);
        var liste = new List<IkDevirSatir>();

        var yillikCikan = 0;
        decimal ortalamaToplam = 0;
        var aktifAy = 0;

        for (var ay = 1; ay <= 12; ay++)
        {
            var bas = new DateTime(yil, ay, 1);
            // Months that start after today end the loop, so the current year shows only the
            // months so far.
            if (bas > DateTime.Today) break;
            // This is the month's last day; for example, February 2024 gives 29 February.
            var son = bas.AddMonths(1).AddDays(-1);

            var aySonu = IkRaporUi.CalisanSayisi(yaklar, son);
            // The month-start headcount is the count at the end of the previous month's last day.
            var ayBasi = IkRaporUi.CalisanSayisi(yaklar, bas.AddDays(-1));
            // Comparing on Tarih.Date includes movements at any time on the last day.
            var giren = hareketler.Count(h => h.Tip == 1 && h.Tarih.Date >= bas && h.Tarih.Date <= son);
            var cikan = hareketler.Count(h => h.Tip == 2 && h.Tarih.Date >= bas && h.Tarih.Date <= son);
            // For example, 40 at the start and 44 at the end give 42; 3 exits then give 3×100/42 =
            // 7.14%.
            var ortalama = (ayBasi + aySonu) / 2m;

            liste.Add(new IkDevirSatir
            {
                Ay = bas.ToString("MMMM", IkRaporUi.Tr),
                AyBasi = ayBasi,
                Giren = giren,
                Cikan = cikan,
                AySonu = aySonu,
                Ortalama = ortalama,
                DevirHizi = ortalama > 0 ? Math.Round(cikan * 100m / ortalama, 2) : 0,
            });
            yillikCikan += cikan;
            ortalamaToplam += ortalama;
            aktifAy++;
        }

        // The yearly rate is all exits in the shown months divided by the mean of the monthly
        // averages.
        var yillikOrt = aktifAy > 0 ? ortalamaToplam / aktifAy : 0;
        _yillik = yillikOrt > 0 ? Math.Round(yillikCikan * 100m / yillikOrt, 2) : 0;
        return liste;
    }

    protected override object?[] SatirDegerleri(IkDevirSatir s) =>
        [s.Ay, (decimal)s.AyBasi, (decimal)s.Giren, (decimal)s.Cikan, (decimal)s.AySonu, s.Ortalama, s.DevirHizi];

    protected override string OzetMetni(IReadOnlyList<IkDevirSatir> k) =>
        $"{k.Sum(x => x.Giren)} giriş  ·  {k.Sum(x => x.Cikan)} çıkış  ·  " +
        $"yıllık devir hızı %{_yillik.ToString("N2", IkRaporUi.Tr)}";
}
