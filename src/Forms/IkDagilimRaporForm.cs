/*
 * Builds a report of how active staff are spread across the dimension picked in the combo box. The
 * base list form calls Getir, which loads the active staff once and chooses a key function by
 * combo index. It then groups by that key and works out, for each group, the headcount, its share
 * of the total, the female and male counts, the average age and the average seniority, sorted by
 * headcount with the largest first. Changing the selection calls Yenile to rebuild the rows.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;
using Syncfusion.WinForms.DataGrid;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// İ4 — Çalışan Dağılımı. Seçilen boyuta göre aktif personelin kaçar kişi,
/// yüzde kaçı, kadın–erkek dağılımı, ortalama yaş ve ortalama kıdem.
/// </summary>
public sealed class IkDagilimRaporForm : BaseListForm<IkDagilimSatir>
{
    /// <summary>
    /// Gruplar is static, so it is already initialized when this instance field initializer reads
    /// it.
    /// </summary>
    private readonly ComboBox _grup = IkRaporUi.Secim(Gruplar, 2, 180);

    /// <summary>
    /// The order of these labels must match the index cases in Getir's key switch; for example,
    /// index 0 "Şube" groups by DepoAdi.
    /// </summary>
    private static readonly string[] Gruplar =
        ["Şube", "SGK İşyeri", "Departman", "Pozisyon", "Cinsiyet", "Yaş Grubu",
        "Kıdem Grubu", "Eğitim Durumu", "Sözleşme Türü", "Çalışma Şekli"];

    protected override string EkranBaslik => "Personel Dağılımı";
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;
    protected override string RaporDonem => "Gruplama: " + _grup.Text;

    protected override Control UstFiltreBar()
    {
        var bar = IkRaporUi.Bar();
        bar.Controls.Add(SpaUi.BarEtiket("Gruplama:"));
        bar.Controls.Add(_grup);
        // The handler is added each time this bar is built, and every selection change reloads the
        // grid.
        _grup.SelectedIndexChanged += (_, _) => Yenile();
        return bar;
    }

    protected override void KolonlariKur()
    {
        // Column order must match the value array returned by SatirDegerleri.
        Kol("grup", "Grup", agirlik: 30);
        Kol("sayi", "Personel", 9, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("oran", "Oran %", 8, DataGridViewContentAlignment.MiddleRight, "N1");
        Kol("k", "Kadın", 8, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("e", "Erkek", 8, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("yas", "Ort. Yaş", 8, DataGridViewContentAlignment.MiddleRight, "N1");
        Kol("kidem", "Ort. Kıdem (yıl)", 9, DataGridViewContentAlignment.MiddleRight, "N1");
    }

    /// <summary>
    /// Each upper bound is exclusive: age 24 gives "18-24" and age 25 gives "25-34".
    /// </summary>
    private static string YasGrubu(int? y)
    {
        if (y is null) return "(doğum tarihi yok)";
        return y switch
        {
            < 18 => "18 altı",
            < 25 => "18-24",
            < 35 => "25-34",
            < 45 => "35-44",
            < 55 => "45-54",
            _ => "55 ve üzeri",
        };
    }

    /// <summary>
    /// Bounds are exclusive: 4.9 years gives "1-5 yıl" and 5.0 gives "5-10 yıl". A negative value
    /// from a future start date falls into "1 yıldan az".
    /// </summary>
    private static string KidemGrubu(double yil) => yil switch
    {
        < 1 => "1 yıldan az",
        < 5 => "1-5 yıl",
        < 10 => "5-10 yıl",
        < 15 => "10-15 yıl",
        _ => "15 yıl ve üzeri",
    };

    protected override IEnumerable<IkDagilimSatir> Getir(GridSorgu sorgu)
    {
        var bugun = DateTime.Today;
        var tumu = IkServis.Personeller(KayitDurum.Aktif);
        // The total across all active staff is the denominator for every group's Oran.
        var toplam = tumu.Count;

        // Kıdemin kaynağı: "Kıdem Başlangıç" varsa o, yoksa işe giriş tarihi.
        static double Kidem(IkPersonel p, DateTime bugun)
        {
            var t = p.KidemBaslangic ?? p.IseGirisTarihi;
            // Days are divided by 365.25, so 730.5 days gives 2.0 years. With no date the result
            // is 0, and that zero still counts in the group's average seniority.
            return t is null ? 0 : (bugun - t.Value).TotalDays / 365.25;
        }

        // Any index outside 0–9, such as -1 when nothing is selected, falls back to grouping by
        // department.
        Func<IkPersonel, string> anahtar = _grup.SelectedIndex switch
        {
            0 => p => p.DepoAdi,
            1 => p => p.IsyeriAdi,
            2 => p => p.DepartmanAdi,
            3 => p => p.PozisyonAdi,
            4 => p => p.Cinsiyet == "K" ? "Kadın" : p.Cinsiyet == "E" ? "Erkek" : "",
            5 => p => YasGrubu(IkSabit.Yas(p.DogumTarihi, bugun)),
            6 => p => KidemGrubu(Kidem(p, bugun)),
            7 => p => p.EgitimDurumu,
            8 => p => IkSabit.Ad(IkSabit.SozlesmeTurleri, p.SozlesmeTuru),
            9 => p => IkSabit.Ad(IkSabit.CalismaSekilleri, p.CalismaSekli),
            _ => p => p.DepartmanAdi,
        };

        // An empty key, including a gender code other than "K" or "E", is gathered under
        // "(belirtilmemiş)".
        return tumu.GroupBy(p => { var g = anahtar(p); return g.Length > 0 ? g : "(belirtilmemiş)"; })
            .Select(g =>
            {
                // Staff with no computable age are left out, so the average age uses only known
                // ages.
                var yaslar = g.Select(p => IkSabit.Yas(p.DogumTarihi, bugun))
                    .Where(y => y is not null).Select(y => (decimal)y!.Value).ToList();
                // As an example, 7 people out of 40 give an Oran of 17.5.
                return new IkDagilimSatir
                {
                    Grup = g.Key,
                    Sayi = g.Count(),
                    Oran = toplam > 0 ? Math.Round(g.Count() * 100m / toplam, 1) : 0,
                    Kadin = g.Count(p => p.Cinsiyet == "K"),
                    Erkek = g.Count(p => p.Cinsiyet == "E"),
                    OrtYas = yaslar.Count > 0 ? Math.Round(yaslar.Average(), 1) : 0,
                    OrtKidemYil = Math.Round((decimal)g.Average(p => Kidem(p, bugun)), 1),
                };
            })
            .OrderByDescending(s => s.Sayi).ToList();
    }

    protected override object?[] SatirDegerleri(IkDagilimSatir s) =>
        [s.Grup, (decimal)s.Sayi, s.Oran, (decimal)s.Kadin, (decimal)s.Erkek, s.OrtYas, s.OrtKidemYil];

    /// <summary>
    /// The summed Sayi equals the active total, because every person lands in exactly one group.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkDagilimSatir> k) =>
        $"{k.Count} grup  ·  {k.Sum(x => x.Sayi)} aktif personel";
}
