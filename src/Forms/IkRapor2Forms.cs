/*
 * Two HR report grids built on BaseListForm: one tracks document expiry dates, the other checks
 * each SGK workplace's quota of disabled employees. Each form declares its columns in
 * KolonlariKur, loads rows in Getir, and returns from SatirDegerleri one value per column in the
 * same order. HucreRengi colours cells by matching the exact status strings that SatirDegerleri
 * produces, so renaming a status text means changing the colour switch too.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Belge geçerlilik takibi — yaklaşan/geçmiş son tarihler.</summary>
public sealed class IkBelgeGecerlilikRaporForm : BaseListForm<IkBelge>
{
    private readonly ComboBox _aralik = IkRaporUi.Secim(
        ["Süresi geçmiş", "30 gün içinde dolacak", "90 gün içinde dolacak", "Geçmiş + 30 gün", "Tüm süreli belgeler"], 3, 200);

    protected override string EkranBaslik => "Belge Geçerlilik Takibi";
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;
    protected override string RaporDonem => _aralik.Text;

    protected override Control? UstFiltreBar()
    {
        var bar = IkRaporUi.Bar();
        bar.Controls.Add(SpaUi.BarEtiket("Göster:"));
        bar.Controls.Add(_aralik);
        _aralik.SelectedIndexChanged += (_, _) => Yenile();
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("per", "Personel", 16);
        Kol("sicil", "Sicil", 6);
        Kol("sube", "Şube", 10);
        Kol("tur", "Belge Türü", 16);
        Kol("no", "Belge No", 10);
        Kol("vt", "Veriliş", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("gt", "Geçerlilik", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("kalan", "Kalan Gün", 7, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("durum", "Durum", 10);
        Kol("dosya", "Dosya", 5, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<IkBelge> Getir(GridSorgu sorgu)
    {
        // Documents without a KalanGun are dropped first, so the range filters, the sort and the
        // day column only see documents with a known remaining-day count.
        IEnumerable<IkBelge> list = IkServis.AktifPersonelBelgeleri().Where(b => b.KalanGun.HasValue);
        // Getir switches on SelectedIndex, so the five labels must stay in this order. Range 3 has
        // no lower bound and so also includes overdue documents: one at -12 days appears under
        // indices 0 and 3 but not 1 or 2. Any other index keeps every dated document.
        list = _aralik.SelectedIndex switch
        {
            0 => list.Where(b => b.KalanGun < 0),
            1 => list.Where(b => b.KalanGun >= 0 && b.KalanGun <= 30),
            2 => list.Where(b => b.KalanGun >= 0 && b.KalanGun <= 90),
            3 => list.Where(b => b.KalanGun <= 30),
            _ => list,
        };
        // Ascending sort puts the most overdue documents first; each row's search text joins
        // PersonelAdi, BelgeTuru and SicilNo with spaces.
        return IkRaporUi.Ara(list.OrderBy(b => b.KalanGun), sorgu.Arama, b => b.PersonelAdi + " " + b.BelgeTuru + " " + b.SicilNo);
    }

    /// <summary>
    /// Status uses the same thresholds as the filters: -1 gives Süresi geçti, 0 through 30 give
    /// Yaklaşıyor, and 31 or more give Geçerli. The day count is passed as decimal for the
    /// N0-formatted Kalan Gün column.
    /// </summary>
    protected override object[] SatirDegerleri(IkBelge b) => new object[]
    {
        b.PersonelAdi, b.SicilNo, b.DepoAdi, b.BelgeTuru, b.BelgeNo,
        IkUi.T(b.VerilisTarihi), IkUi.T(b.GecerlilikTarihi), (decimal)(b.KalanGun ?? 0),
        b.KalanGun is < 0 ? "Süresi geçti" : b.KalanGun <= 30 ? "Yaklaşıyor" : "Geçerli",
        b.DosyaSayisi > 0 ? "Var" : "Yok",
    };

    /// <summary>
    /// Expired documents and missing files (Yok) both get the danger colour; Yaklaşıyor and Geçerli
    /// get fixed RGB colours.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "durum" => metin == "Süresi geçti" ? UiTema.Tehlike : metin == "Yaklaşıyor" ? Color.FromArgb(217, 119, 6) : Color.FromArgb(22, 163, 74),
        "dosya" => metin == "Yok" ? UiTema.Tehlike : null,
        _ => null,
    };

    /// <summary>
    /// Overdue means below 0 and the 30-day figure covers 0 to 30 inclusive, so the two counts
    /// never overlap.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkBelge> k)
        => $"{k.Count} belge  ·  süresi geçmiş {k.Count(x => x.KalanGun < 0)}  ·  30 gün içinde {k.Count(x => x.KalanGun is >= 0 and <= 30)}";
}

public sealed class IkKontenjanSatir
{
    public string Isyeri = "";
    public int Calisan;
    public int Zorunlu;
    public int Engelli;
    /// <summary>
    /// The shortfall never goes negative: with Zorunlu 2 it is 1 for Engelli 1, and 0 rather than
    /// -1 for Engelli 3.
    /// </summary>
    public int Eksik => Math.Max(0, Zorunlu - Engelli);
}

/// <summary>Engelli çalıştırma kontenjanı — 50+ işçide zorunlu %3 (kesir yarımdan azsa dikkate alınmaz).</summary>
public sealed class IkEngelliKontenjanRaporForm : BaseListForm<IkKontenjanSatir>
{
    protected override string EkranBaslik => "Engelli Çalıştırma Kontenjanı";
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;

    protected override Control? UstFiltreBar()
    {
        var bar = IkRaporUi.Bar();
        bar.Controls.Add(new Label
        {
            Text = "50 ve üzeri işçi çalıştırılan işyerinde işçi sayısının %3'ü kadar engelli çalıştırma zorunluluğu (kesir yarımdan azsa dikkate alınmaz).",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9), Margin = new Padding(6, 11, 0, 0),
        });
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("isy", "SGK İşyeri", 30);
        Kol("cal", "Çalışan", 10, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("zor", "Zorunlu Engelli", 10, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("eng", "Çalışan Engelli", 10, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("eks", "Eksik", 8, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("durum", "Durum", 14);
    }

    protected override IEnumerable<IkKontenjanSatir> Getir(GridSorgu sorgu)
        => IkServis.EngelliSayilari().Select(x => new IkKontenjanSatir
        {
            Isyeri = x.IsYeri, Calisan = x.Calisan, Engelli = x.Engelli,
            Zorunlu = x.Calisan >= 50 ? (int)Math.Round(x.Calisan * 0.03m, MidpointRounding.AwayFromZero) : 0,
        }).ToList();

    protected override object[] SatirDegerleri(IkKontenjanSatir s) => new object[]
    {
        s.Isyeri, (decimal)s.Calisan, (decimal)s.Zorunlu, (decimal)s.Engelli, (decimal)s.Eksik,
        s.Zorunlu == 0 ? "Zorunluluk yok" : s.Eksik > 0 ? "EKSİK" : "Uygun",
    };

    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "durum" => metin == "EKSİK" ? UiTema.Tehlike
            : metin == "Uygun" ? Color.FromArgb(22, 163, 74) : null,
        _ => null,
    };
}
