/*
 * Builds a semicolon-separated text report for one payroll header. The report has a title line, a
 * column header, one row per payroll line sorted by name, a blank line, a totals row and three
 * closing summary lines. Personnel cards, looked up by id, supply the name parts and the hire and
 * exit dates. The header's payroll items supply the SGK-subject extra payments that split each
 * row's SGK base into a wage part and a bonus part. Text cells go through H and amounts through N.
 */
namespace ElmeMex.Masaustu.IK;

/// <summary>
/// Beyanname öncesi kontrol dökümü, noktalı virgülle ayrılmış metin (CSV) olarak.
/// Sayılar Türkçe ondalık ayırıcısı olsun diye virgüllü yazılıyor.
/// </summary>
public static class IkBeyannameDokum
{
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Replaces line breaks with spaces so a cell cannot break a row, and turns null into an empty
    /// string. It quotes the value only when it contains a semicolon or a quote, doubling any inner
    /// quotes, so a"b;c becomes "a""b;c".
    /// </summary>
    private static string H(string s)
    {
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
        return s.Contains(';') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>
    /// Writes two fixed decimals with the Turkish comma and no group separator, so 1234.5 becomes
    /// 1234,50.
    /// </summary>
    private static string N(decimal d) => d.ToString("0.00", Tr);

    /// <summary>Bordronun MUHSGK sigortalı dökümünü ve özet toplamlarını üretir.</summary>
    public static string Muhsgk(IkBordroBaslik b, IReadOnlyList<IkBordroSatir> satirlar, string isyeriAdi)
    {
        // ToDictionary throws if two personnel share an Id.
        var kart = IkServis.TumPersonel().ToDictionary(p => p.Id);
        var kalem = IkBordroServis.TumKalemler(b.Id);
        // The first and last day of the payroll month bound the hire and exit checks below; for
        // month 2 of a leap year, ayBit is the 29th.
        var ay = new DateTime(b.Yil, b.Ay, 1);
        var ayBit = ay.AddMonths(1).AddDays(-1);

        var rap = new System.Text.StringBuilder();
        rap.AppendLine($"MUHSGK SİGORTALI DÖKÜMÜ;{b.Ay:00}/{b.Yil};{H(isyeriAdi)}");
        rap.AppendLine("Sıra;TC Kimlik No;Adı;Soyadı;Belge Türü;Kanun No;Prim Gün;"
            + "Hak Edilen Ücret (PEK);Prim İkramiye (PEK);Toplam PEK;Eksik Gün;Eksik Gün Nedeni;"
            + "İşe Giriş Günü;İşten Çıkış Günü;İşten Çıkış Nedeni;Meslek Kodu;"
            + "GV Matrahı;Hesaplanan GV;Asgari Ücret GV İstisnası;Kesilecek GV;"
            + "Hesaplanan DV;DV İstisnası;Kesilecek DV;Toplam Brüt;"
            + "SGK İşçi;İşsizlik İşçi;SGK İşveren;İşsizlik İşveren;Teşvik");

        int sira = 0;
        // Sorts case-insensitively under Turkish rules, so İ and ı order as Turkish expects.
        foreach (var s in satirlar.OrderBy(x => x.AdSoyad, StringComparer.Create(Tr, true)))
        {
            // If no card is found, p stays null: the name falls back to AdSoyad, the surname is
            // empty and the hire and exit cells stay blank.
            kart.TryGetValue(s.PersonelId, out var p);
            // SGK'ya tabi ek ödemelerin toplamı; prim ikramiye sütununa gider.
            decimal pek = kalem.Where(k => k.Item1 == s.PersonelId && k.Item2.Tip == IkKalemTip.EkOdeme && k.Item2.SgkTabi)
                               .Sum(k => k.Item2.Tutar);
            // The bonus is clamped to the range 0 to prim. With pek 1500 and prim 1000, the bonus
            // is 1000 and the wage is 0; a negative pek gives a bonus of 0.
            decimal prim = s["SGKMATRAH"];
            // İkramiye SGK matrahını aşamaz; matrahın kalanı hak edilen ücret sayılır.
            decimal ikr = Math.Min(Math.Max(0, pek), prim);

            // Only the day number is written, and only when the date falls inside the payroll
            // month.
            string giris = p?.IseGirisTarihi is { } g && g.Date >= ay && g.Date <= ayBit ? g.Day.ToString() : "";
            string cikis = p?.CikisTarihi is { } c && c.Date >= ay && c.Date <= ayBit ? c.Day.ToString() : "";
            // The cell order must match the header; the exit reason is written only when an exit
            // day is shown.
            rap.AppendLine(string.Join(";",
                (++sira).ToString(),
                H(s.Tckn),
                H(p?.Adi ?? s.AdSoyad),
                H(p?.Soyadi ?? ""),
                s.SigortaTuru.ToString(),
                H(s.KanunKodu),
                s["SGKGUN"].ToString("0.##", Tr),
                N(prim - ikr), N(ikr), N(prim),
                s["EKSIKGUN"].ToString("0.##", Tr), H(s.EksikGunKodu),
                giris, cikis, cikis.Length > 0 ? H(p?.CikisKodu) : "",
                H(s.MeslekKodu),
                N(s["GVMATRAH"]), N(s["GVHESAPLANAN"]), N(s["GVISTISNA"]), N(s["GV"]),
                N(s["DVHESAPLANAN"]), N(s["DVISTISNA"]), N(s["DV"]), N(s["TOPLAMBRUT"]),
                N(s["SGKISCI"]), N(s["ISSIZLIKISCI"]), N(s["SGKISVEREN"]), N(s["ISSIZLIKISVEREN"]), N(s["TESVIK"])));
        }

        rap.AppendLine();
        // Six empty cells skip the columns from Sıra to Kanun No, so each total lands under its
        // own header.
        rap.AppendLine("ÖZET;;;;;;" + string.Join(";",
            satirlar.Sum(x => x["SGKGUN"]).ToString("0.##", Tr), "", "",
            N(satirlar.Sum(x => x["SGKMATRAH"])), "", "", "", "", "", "",
            N(satirlar.Sum(x => x["GVMATRAH"])), N(satirlar.Sum(x => x["GVHESAPLANAN"])),
            N(satirlar.Sum(x => x["GVISTISNA"])), N(satirlar.Sum(x => x["GV"])),
            N(satirlar.Sum(x => x["DVHESAPLANAN"])), N(satirlar.Sum(x => x["DVISTISNA"])),
            N(satirlar.Sum(x => x["DV"])), N(satirlar.Sum(x => x["TOPLAMBRUT"])),
            N(satirlar.Sum(x => x["SGKISCI"])), N(satirlar.Sum(x => x["ISSIZLIKISCI"])),
            N(satirlar.Sum(x => x["SGKISVEREN"])), N(satirlar.Sum(x => x["ISSIZLIKISVEREN"])),
            N(satirlar.Sum(x => x["TESVIK"]))));
        // The payable SGK amount is the sum of the worker and employer SGK and unemployment
        // shares, minus the incentive, over all rows.
        rap.AppendLine($"Ödenecek SGK primi (işçi + işveren − teşvik);"
            + N(satirlar.Sum(x => x["SGKISCI"] + x["ISSIZLIKISCI"] + x["SGKISVEREN"] + x["ISSIZLIKISVEREN"] - x["TESVIK"])));
        rap.AppendLine($"Muhtasar — ücret ödemelerinden kesilen GV (011);{N(satirlar.Sum(x => x["GV"]))}");
        rap.AppendLine($"Damga vergisi (ücret bordrosu);{N(satirlar.Sum(x => x["DV"]))}");
        return rap.ToString();
    }
}
