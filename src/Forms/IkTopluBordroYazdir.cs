/*
 * Builds one landscape print document of payroll rows: two identity columns, then a fixed set of
 * amount columns. Rows are sorted by name, or grouped by department with a total row for each
 * department and a grand total at the end. Kur assembles the BaskiBelge; Belge hands back a
 * PrintDocument for a caller's own preview, and Onizle previews it directly. Hucre leaves zero
 * amounts blank.
 */
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Dönemdeki tüm bordro satırları tek belgede — isteğe bağlı departman gruplu,
/// sağa hizalı sayılar ve toplamlar.
/// </summary>
public static class IkTopluBordroYazdir
{
    /// <summary>Raporlama sihirbazı kendi önizleme penceresinde gösterir.</summary>
    public static System.Drawing.Printing.PrintDocument Belge(
        IReadOnlyList<IkBordroSatir> liste, string donem, string isyeri, bool gruplu) =>
        Kur(liste, donem, isyeri, gruplu).Belge();

    /// <summary>
    /// Unlike Belge, this refuses an empty list with a message before building anything.
    /// </summary>
    public static void Onizle(IReadOnlyList<IkBordroSatir> liste,
                              string donem, string isyeri, bool gruplu)
    {
        if (liste.Count == 0)
        {
            Mesaj.Goster(null, "Yazdırılacak satır yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
        }
        Kur(liste, donem, isyeri, gruplu).Onizle(1250, 850);
    }

    private static BaskiBelge Kur(IReadOnlyList<IkBordroSatir> liste, string donem, string isyeri, bool gruplu)
    {
        // Sorting uses Turkish-culture, case-insensitive comparison. GroupBy keeps
        // first-appearance order, so departments come out alphabetically with names sorted inside
        // each group.
        var satirlar = (gruplu
                ? liste.OrderBy(x => x.Departman, StringComparer.Create(IkUi.Tr, true))
                       .ThenBy(x => x.AdSoyad, StringComparer.Create(IkUi.Tr, true))
                : liste.OrderBy(x => x.AdSoyad, StringComparer.Create(IkUi.Tr, true)))
            .ToList();

        var b = new BaskiBelge("Aylık Toplu Bordro Raporu",
            isyeri + (gruplu ? "  ·  departman gruplu" : ""), donem, yatay: true);

        // Two fixed identity columns come first, followed by one narrow right-aligned column for
        // each Kolonlar entry.
        var basliklar = new List<BaskiKolon>
        {
            new("T.C. KİMLİK NO", 9), new("ADI SOYADI", 14),
        };
        basliklar.AddRange(Kolonlar.Select(k => new BaskiKolon(k.Baslik, 5.2f, saga: true)));

        // Cell order must match basliklar: identity number, name, then Kolonlar in order.
        string[] Satir(IkBordroSatir s) => new[] { s.Tckn, s.AdSoyad }
            .Concat(Kolonlar.Select(k => Hucre(s, k.Kod))).ToArray();

        // The first two cells hold the label and head count. UCRET stays blank, SGKGUN is
        // formatted without decimals, and all other columns with two. Unlike Hucre, zero totals
        // are still printed.
        string[] Toplam(string ad, IReadOnlyList<IkBordroSatir> grup) => new[] { ad, $"{grup.Count} kişi" }
            .Concat(Kolonlar.Select(k => k.Kod switch
            {
                "UCRET" => "",
                "SGKGUN" => BaskiBelge.N0(grup.Sum(z => z[k.Kod])),
                _ => BaskiBelge.N2(grup.Sum(z => z[k.Kod])),
            })).ToArray();

        if (gruplu)
        {
            foreach (var grp in satirlar.GroupBy(x => x.Departman))
            {
                var gs = grp.ToList();
                // Rows with an empty department are titled "Departmansız".
                b.Bolum(grp.Key.Length > 0 ? grp.Key : "Departmansız");
                b.Tablo(basliklar.ToArray(), gs.Select(Satir), Toplam("Toplam", gs), 6.5f);
                b.Bosluk(2);
            }
            b.Bosluk(2);
            // The grand total is printed as a separate table with headers and only the total row,
            // summed over every row.
            b.Tablo(basliklar.ToArray(), Array.Empty<string[]>(), Toplam("GENEL TOPLAM", satirlar), 7);
        }
        else
        {
            b.Tablo(basliklar.ToArray(), satirlar.Select(Satir), Toplam("GENEL TOPLAM", satirlar), 6.5f);
        }
        return b;
    }

    /// <summary>
    /// Codes index IkBordroSatir values; the "\n" in headers splits them over two lines.
    /// </summary>
    private static readonly (string Kod, string Baslik)[] Kolonlar =
    {
        ("SGKGUN", "SGK\nGÜN"), ("UCRET", "ÜCRET"), ("BRUTUCRET", "AYLIK\nBRÜT"), ("SGKMATRAH", "SGK\nMATRAH"),
        ("SGKISCI", "SGK\nİŞÇİ"), ("SGKISVEREN", "SGK\nİŞVEREN"), ("ISSIZLIKISCI", "İŞSİZLİK\nİŞÇİ"),
        ("ISSIZLIKISVEREN", "İŞSİZLİK\nİŞVEREN"), ("DV", "DAMGA\nVERGİSİ"), ("DVISTISNA", "DV\nİSTİSNA"),
        ("GVHESAPLANAN", "GV\nHESAPLANAN"), ("GVISTISNA", "GV\nİSTİSNA"), ("GV", "GELİR\nVERGİSİ"),
        ("MESAITUTAR", "MESAİ\nKAZANÇ"), ("EKODEMETUTAR", "EK\nKAZANÇ"), ("TOPLAMBRUT", "TOPLAM\nKAZANÇ"),
        ("KESINTITOPLAM", "AVANS / İCRA\nKESİNTİ"), ("NET", "NET\nÜCRET"), ("TESVIK", "TEŞVİK"),
        ("ELEGECEN", "NET\nÖDENEN"),
    };

    /// <summary>
    /// Zero becomes an empty cell; otherwise SGKGUN goes through N0 and every other code through
    /// N2.
    /// </summary>
    internal static string Hucre(IkBordroSatir s, string k)
        => s[k] == 0m ? "" : k == "SGKGUN" ? BaskiBelge.N0(s[k]) : BaskiBelge.N2(s[k]);
}
