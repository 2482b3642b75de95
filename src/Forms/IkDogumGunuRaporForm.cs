/*
 * Lists the birthdays of active staff that fall in the chosen window, nearest date first. Getir
 * turns the combo index into a start and end date, then places each person's birthday either at
 * the next occurrence (for the look-ahead options) or in the window's own year (for the calendar
 * options). It then filters by the window, computes the days remaining and the age that will be
 * reached, and applies the search text. Today's birthdays are shown in bold and counted in the
 * summary.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;
using Syncfusion.WinForms.DataGrid;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkDogumGunuSatir
{
    /// <summary>
    /// Keeps the whole personnel record so the grid can show department, position, branch and
    /// phone.
    /// </summary>
    public IkPersonel P = null!;
    public DateTime Gun;
    public int Kalan;
    public int Yas;
}

/// <summary>
/// İ7 — Doğum Günü Listesi.
/// </summary>
public sealed class IkDogumGunuRaporForm : BaseListForm<IkDogumGunuSatir>
{
    private readonly ComboBox _aralik = IkRaporUi.Secim(
        ["Önümüzdeki 7 gün", "Önümüzdeki 30 gün", "Bu ay", "Gelecek ay", "Tüm yıl"], 1, 180);

    protected override string EkranBaslik => "Doğum Günü Listesi";
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;
    protected override string RaporDonem => _aralik.Text;

    protected override Control UstFiltreBar()
    {
        var bar = IkRaporUi.Bar();
        bar.Controls.Add(SpaUi.BarEtiket("Aralık:"));
        bar.Controls.Add(_aralik);
        _aralik.SelectedIndexChanged += (_, _) => Yenile();
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("gun", "Doğum Günü", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("kalan", "Kalan Gün", 7, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("ad", "Adı Soyadı", agirlik: 18);
        Kol("yas", "Yaşı (olacak)", 7, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("dep", "Departman", 12);
        Kol("poz", "Pozisyon", 12);
        Kol("sube", "Şube", 10);
        Kol("tel", "Cep Telefonu", 10);
    }

    /// <summary>
    /// Bu yıl ya da (önce) gelecek yıldaki doğum günü. 29 Şubat doğanlar
    /// normal yılda 28 Şubat'ta kutlanır.
    /// </summary>
    public static DateTime SonrakiDogumGunu(DateTime dogum, DateTime bugun)
    {
        // Clamps the day to the month's length, so 29 February becomes 28 February in a non-leap
        // year.
        DateTime Yilda(int yil) => new(yil, dogum.Month, Math.Min(dogum.Day, DateTime.DaysInMonth(yil, dogum.Month)));
        var buYil = Yilda(bugun.Year);
        // A birthday today counts as this year's (Kalan becomes 0) rather than moving to next
        // year.
        return buYil >= bugun ? buYil : Yilda(bugun.Year + 1);
    }

    protected override IEnumerable<IkDogumGunuSatir> Getir(GridSorgu sorgu)
    {
        var bugun = DateTime.Today;
        DateTime bas, son;
        switch (_aralik.SelectedIndex)
        {
            // Both ends are inclusive, so this window covers today plus seven more days.
            case 0: (bas, son) = (bugun, bugun.AddDays(7)); break;
            case 2: (bas, son) = (new DateTime(bugun.Year, bugun.Month, 1), new DateTime(bugun.Year, bugun.Month, 1).AddMonths(1).AddDays(-1)); break;
            // In December this gives January of the following year, and birthdays are placed in
            // that year.
            case 3: { var ayBasi = new DateTime(bugun.Year, bugun.Month, 1).AddMonths(1); (bas, son) = (ayBasi, ayBasi.AddMonths(1).AddDays(-1)); break; }
            case 4: (bas, son) = (new DateTime(bugun.Year, 1, 1), new DateTime(bugun.Year, 12, 31)); break;
            default: (bas, son) = (bugun, bugun.AddDays(30)); break;
        }

        var liste = new List<IkDogumGunuSatir>();
        foreach (var p in IkServis.Personeller(KayitDurum.Aktif))
        {
            // Staff with no birth date, or a year before 1900, are skipped.
            if (p.DogumTarihi is not { } d || d.Year < 1900) continue;

            // "Bu ay / gelecek ay / tüm yıl" verilen yıl aralığına göre sayılır;
            // ileriye bakışlarda ise bir sonraki doğum gününe (bu sene geçtiyse
            // gelecek seneye) göre.
            DateTime gun = _aralik.SelectedIndex <= 1
                ? SonrakiDogumGunu(d, bugun)
                : new DateTime(bas.Year, d.Month, Math.Min(d.Day, DateTime.DaysInMonth(bas.Year, d.Month)));

            if (gun < bas || gun > son) continue;
            liste.Add(new IkDogumGunuSatir
            {
                P = p,
                Gun = gun,
                Kalan = (int)(gun - bugun).TotalDays,
                Yas = gun.Year - d.Year,
            });
        }
        // Rows are sorted by date, and the search matches the name together with the department.
        return IkRaporUi.Ara(liste.OrderBy(s => s.Gun), sorgu.Arama, s => s.P.AdSoyad + " " + s.P.DepartmanAdi);
    }

    protected override object?[] SatirDegerleri(IkDogumGunuSatir s) =>
        [s.Gun.ToString("dd MMMM ddd", IkRaporUi.Tr), (decimal)s.Kalan, s.P.AdSoyad, (decimal)s.Yas,
         s.P.DepartmanAdi, s.P.PozisyonAdi, s.P.DepoAdi, s.P.CepTel];

    protected override bool SatirKalin(IkDogumGunuSatir s) => s.Kalan == 0;

    protected override string OzetMetni(IReadOnlyList<IkDogumGunuSatir> k)
    {
        var bugun = k.Count(x => x.Kalan == 0);
        return $"{k.Count} doğum günü" + (bugun > 0 ? $"  ·  bugün {bugun} kişi" : "");
    }
}
