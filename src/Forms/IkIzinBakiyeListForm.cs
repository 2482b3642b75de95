/*
 * Lists each employee's annual leave balance from IkIzinServis.Bakiyeler, filtered by the search
 * text, with a coloured remaining-days cell and a summary line. IkIzinServis.HakedisleriBirKez is
 * called when the form is constructed. The toolbar button writes pending entitlements through
 * HakedisleriYaz and reloads the grid. Each row action opens the detail,
 * opening-balance/adjustment or leave entry form, then calls Yenile so the balances reflect what
 * was changed there.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkIzinBakiyeListForm : BaseListForm<IkIzinBakiye>
{
    protected override string EkranBaslik => "İzin Bakiyeleri";
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Personel, sicil no, departman…";

    public IkIzinBakiyeListForm() => IkIzinServis.HakedisleriBirKez();

    protected override void KolonlariKur()
    {
        Kol("sicil", "Sicil", 6);
        Kol("ad", "Personel", 16);
        Kol("dep", "Departman", 11);
        Kol("isy", "SGK İşyeri", 10);
        Kol("bas", "Kıdem Başlangıcı", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("kidem", "Kıdem (yıl)", 6, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("hak", "Toplam Hak", 7, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("kul", "Kullanılan", 7, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("kalan", "Kalan", 7, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("bek", "Onay Bekleyen", 7, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("sonraki", "Sonraki Hakediş", 12);
    }

    protected override IEnumerable<IkIzinBakiye> Getir(GridSorgu sorgu)
    {
        var liste = IkIzinServis.Bakiyeler();
        var q = sorgu.Arama.Trim();
        // A blank or whitespace-only search returns the whole list. Name and department match
        // ignoring case under the current culture, while SicilNo uses the plain Contains overload,
        // so it matches exactly as typed.
        return q.Length == 0
            ? liste
            : liste.Where(x => x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                               || x.SicilNo.Contains(q) || x.DepartmanAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Values must stay in the same order as the columns in KolonlariKur. A null SonrakiHak leaves
    /// the cell empty; otherwise it reads like "dd.MM.yyyy (+14 gün)".
    /// </summary>
    protected override object[] SatirDegerleri(IkIzinBakiye x) =>
    [
        x.SicilNo, x.PersonelAdi, x.DepartmanAdi, x.IsyeriAdi, IkUi.T(x.KidemBaslangic), (decimal)x.KidemYil,
        x.Hak, x.Kullanilan, x.Kalan, x.Bekleyen,
        x.SonrakiHak == null ? "" : $"{x.SonrakiHak:dd.MM.yyyy} (+{x.SonrakiHakGun} gün)",
    ];

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // Only the "kalan" column is coloured, and its text is parsed with the IkUi.Tr culture.
        // Text that does not parse returns null, which keeps the default colour.
        if (kolonAd != "kalan" || !decimal.TryParse(metin, System.Globalization.NumberStyles.Number, IkUi.Tr, out var d)) return null;
        // Negative balances get the danger colour, anything above 30 is amber, and 0 to 30 is
        // green. For example, -2 shows as danger, 31.5 as amber and 30 as green.
        return d < 0 ? UiTema.Tehlike : d > 30 ? Color.FromArgb(217, 119, 6) : Color.FromArgb(22, 163, 74);
    }

    /// <summary>
    /// Shows the row count, the sum of Kalan over the listed rows, and how many of those rows are
    /// below zero.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkIzinBakiye> k) =>
        $"{k.Count} personel  ·  toplam kalan {k.Sum(x => x.Kalan):0.##} gün  ·  eksi bakiyeli {k.Count(x => x.Kalan < 0)}";

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar =>
    [
        ("Hakedişleri Güncelle", _ =>
        {
            // A failure in HakedisleriYaz is shown as a message instead of propagating, and the
            // grid is then not refreshed.
            try
            {
                var yeni = IkIzinServis.HakedisleriYaz();
                Yenile();
                // yeni is the number of entries written; when it is 0, the user is told everything
                // is already up to date.
                Bilgi(yeni > 0 ? $"{yeni} yeni yıllık izin hakedişi yazıldı." : "Yazılacak yeni hakediş yok — hepsi güncel.");
            }
            catch (Exception ex) { Bilgi(ex.Message); }
        })
    ];

    protected override IEnumerable<(string, Action<IkIzinBakiye>)> EkIslemler =>
    [
        ("Hakediş / İzin Detayı", x =>
        {
            using var f = new IkIzinDetayForm(x.PersonelId, x.PersonelAdi);
            f.ShowDialog(this);
            // Refreshes whatever the dialog result was, because entitlement rows can be deleted
            // inside the detail form.
            Yenile();
        }),
        ("Açılış Devri / Düzeltme", x =>
        {
            // Requires the "new record" permission before the entitlement form opens.
            if (!YetkiKontrol(EkranYetkisi.Yeni, "Kayıt Ekleme")) return;
            using var f = new IkIzinHakedisForm(x.PersonelId, x.PersonelAdi);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }),
        ("İzin Gir", x =>
        {
            // Pre-fills the new leave record with this row's person so the card opens bound to
            // them.
            var k = new IkIzin { PersonelId = x.PersonelId, PersonelAdi = x.PersonelAdi };
            using var f = new IkIzinKartForm(k);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        })
    ];
}
