/*
 * Lists payroll parameter sets, one row per set, and opens each set in IkBordroParametreKartForm
 * to add, duplicate or edit it. Adding and duplicating first build a new set with Kopya and pass
 * the source set's Id to the card, while editing passes the set itself. The list is refreshed only
 * when the card closes with OK.
 */
using System.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkBordroParametreListForm : IkMerkezliListForm<IkBordroParametre>
{
    protected override string EkranBaslik => "Bordro Parametreleri";
    protected override string SenkronAd => "PARAM";
    protected override string Tablo => "IK_BORDRO_PARAMETRE";
    protected override string IdKolon => "IK_BORDRO_PARAMETREID";
    protected override bool CogaltVar => true;

    protected override void KolonlariKur()
    {
        Kol("gec", "Geçerlilik", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("ack", "Açıklama", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("asg", "Asgari Ücret", 10, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("tavan", "SGK Tavanı", 10, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("isci", "SGK+İşs. İşçi %", 8, DataGridViewContentAlignment.MiddleRight, fmt: "0.####");
        Kol("isv", "SGK+İşs. İşv. %", 8, DataGridViewContentAlignment.MiddleRight, fmt: "0.####");
        Kol("dv", "Damga ‰", 6, DataGridViewContentAlignment.MiddleRight, fmt: "0.####");
        Kol("dilim1", "1. GV Dilimi", 9, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("kidem", "Kıdem Tavanı", 9, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("kaynak", "Kaynak", 9, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkBordroParametre> Getir(GridSorgu sorgu)
        => IkTanimServis.Parametreler(sorgu.Durum);

    /// <summary>
    /// Values must stay in the same order as the ten columns in KolonlariKur. The worker and
    /// employer percentage columns show the SGK share plus the unemployment share.
    /// </summary>
    protected override object[] SatirDegerleri(IkBordroParametre x) =>
    [
        IkUi.T(x.Gecerlilik), x.Aciklama,
        x["ASGARIUCRETBRUT"], x["SGKTAVAN"],
        x["SGKISCI"] + x["ISSIZLIKISCI"], x["SGKISVEREN"] + x["ISSIZLIKISVEREN"],
        x["DAMGAORAN"], x["GVDILIM1"], x["KIDEMTAVAN"],
        x.Kaynak,
    ];

    protected override void YeniEkle()
    {
        // Boş set açmak yerine varsa ilk aktif set kopyalanarak açılır.
        var son = IkTanimServis.Parametreler(Common.KayitDurum.Aktif).FirstOrDefault();
        // If the service returns no active set, the card opens on an empty set with source id 0.
        if (son == null) Ac(new IkBordroParametre());
        else Ac(Kopya(son), son.Id);
    }

    protected override void Cogalt(IkBordroParametre x) => Ac(Kopya(x), x.Id);
    protected override void Duzenle(IkBordroParametre x) => Ac(x);

    protected override void SilKaydi(IkBordroParametre x)
        => SilOrtak(x, $"{x.Gecerlilik:dd.MM.yyyy} parametre seti", IkTanimServis.ParametreSil);

    /// <summary>
    /// The validity date is six months after the source's date if that is later than today,
    /// otherwise the first of the current month. For example, a 1 January source on 15 March of the
    /// same year gives 1 July, but a source from two years earlier gives 1 March. The dictionary is
    /// a new instance, so editing the copy leaves the source set's values unchanged.
    /// </summary>
    private static IkBordroParametre Kopya(IkBordroParametre x) => new()
    {
        Gecerlilik = x.Gecerlilik.AddMonths(6) > DateTime.Today
            ? x.Gecerlilik.AddMonths(6) : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1),
        D = new Dictionary<string, decimal>(x.D, StringComparer.OrdinalIgnoreCase),
    };

    private void Ac(IkBordroParametre x, int kaynakId = 0)
    {
        using var f = new IkBordroParametreKartForm(x, kaynakId);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }
}
