/*
 * Builds a monthly payroll summary for a workplace and department and renders it as fixed-width
 * text. Hazirla loads the period's payroll rows, counts staff movements by gender from personnel
 * cards, and groups the payroll line items into tables for overtime, extra earnings, deductions,
 * payroll type and law code. Metin lays those lists out as aligned sections, along with totals of
 * named row columns from T. Csv converts that text by replacing spaces. Only Hazirla fills an
 * instance; a plain `new()` holds empty lists and zero counts.
 */
using System.Text;
using ElmeMex.Masaustu.IK;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

// Klasik aylık icmal belgesindeki çizelgenin düz metnidir: deftere döküp
// kağıda vurmak yetiyor olsun diye. Verinin kendisi IkBordroServis'ten gelir.
public sealed class IkIcmal
{
    public int Yil, Ay;
    public IkIsyeri? Isyeri;
    public string IsyeriAdi = "", DepartmanAdi = "", Unvan = "";
    public List<IkBordroSatir> Satirlar = new();
    // [cinsiyet 0=Bay/1=Bayan, 0=Önceki devir/1=Başlayan/2=Çalışan/3=Ayrılan/4=Sonraki]
    public int[,] Analiz = new int[2, 5];
    /// <summary>
    /// Gun sums the Miktar of type 1 items and Saat sums the Miktar of type 2 items under the same
    /// name.
    /// </summary>
    public List<(string Ad, decimal Gun, decimal Saat, decimal Tutar)> Mesailer = new();
    public List<(string Ad, int Kisi, decimal Tutar)> Ekler = new();
    public List<(string Tip, int Sayi, decimal Gun, decimal Matrah, decimal Is, decimal Veren, decimal Tesvik)> Tipler = new();
    public List<(string Kanun, int Sayi, decimal Tesvik)> Kanunlar = new();
    public List<(string Ad, decimal Tutar)> Kesintiler = new();

    /// <summary>
    /// An id of 0 means no filter, both in the personnel filter below and in the call to
    /// DonemSatirlari.
    /// </summary>
    public static IkIcmal Hazirla(int yil, int ay, int isyeriId, int departmanId,
        string isyeriAdi, string departmanAdi)
    {
        IkIcmal r = new() { Yil = yil, Ay = ay, IsyeriAdi = isyeriAdi, DepartmanAdi = departmanAdi,
            Unvan = EkstreRapor.FirmaUnvan() };
        // Stays null when the id is 0 or matches no active workplace, and then Metin leaves the
        // SGK and tax details out of its header.
        if (isyeriId > 0)
            r.Isyeri = IkServis.Isyerleri(Common.KayitDurum.Aktif).FirstOrDefault(i => i.Id == isyeriId);
        r.Satirlar = IkBordroServis.DonemSatirlari(yil, ay, isyeriId, departmanId);
        // son is the last day of the month, so for month 2 of a leap year it is day 29.
        DateTime ilk = new(yil, ay, 1), son = ilk.AddMonths(1).AddDays(-1);
        // Personel analizi, ay hareketlerinden değil personel kartından çıkar.
        foreach (IkPersonel p in IkServis.TumPersonel().Where(p =>
            (isyeriId == 0 || p.IsyeriId == isyeriId) && (departmanId == 0 || p.DepartmanId == departmanId)))
        {
            // Index 1 only when Cinsiyet starts with K, in any case; any other value, including an
            // empty string, counts under index 0.
            int c = p.Cinsiyet.StartsWith("K", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Someone with no start date is never counted as carried over, starting or working,
            // but still counts as leaving if their exit date falls in the month.
            bool onceki = p.IseGirisTarihi is { } a1 && a1.Date < ilk &&
                          (p.CikisTarihi is not { } c1 || c1.Date >= ilk);
            bool baslayan = p.IseGirisTarihi is { } b && b.Date >= ilk && b.Date <= son;
            bool ayrilan = p.CikisTarihi is { } cc && cc.Date >= ilk && cc.Date <= son;
            bool calisan = p.IseGirisTarihi is { } d1 && d1.Date <= son &&
                           (p.CikisTarihi is not { } d2 || d2.Date >= ilk);
            // A person who leaves on son counts as working and leaving but not as carried forward,
            // because the exit must fall after son.
            bool sonraki = calisan && (p.CikisTarihi is not { } d3 || d3.Date > son);
            if (onceki) r.Analiz[c, 0]++;
            if (baslayan) r.Analiz[c, 1]++;
            if (calisan) r.Analiz[c, 2]++;
            if (ayrilan) r.Analiz[c, 3]++;
            if (sonraki) r.Analiz[c, 4]++;
        }

        // Each payroll's items are fetched once per BordroId and kept only for personnel present
        // in that group's rows. This drops items for people excluded by the workplace or
        // department filter.
        List<IkBordroKalem> kalemler = r.Satirlar
            .GroupBy(s => s.BordroId)
            .SelectMany(g => IkBordroServis.TumKalemler(g.Key)
                .Where(k => g.Any(s => s.PersonelId == k.Per))
                .Select(k => k.Kalem))
            .ToList();

        r.Mesailer = kalemler.Where(k => k.Tip is 1 or 2)
            .GroupBy(k => k.Adi)
            .Select(g => (g.Key, g.Where(k => k.Tip == 1).Sum(k => k.Miktar),
                g.Where(k => k.Tip == 2).Sum(k => k.Miktar), g.Sum(k => k.Tutar)))
            .ToList();
        // Groups by code when one is set, otherwise by name. The label is the first item's name
        // cut before " (", and Kisi counts items, not distinct people.
        r.Ekler = kalemler.Where(k => k.Tip is 3 or 4)
            .GroupBy(k => k.Kodu.Length > 0 ? k.Kodu : k.Adi)
            .Select(g => (g.First().Adi.Split(" (")[0], g.Count(), g.Sum(k => k.Tutar)))
            .ToList();
        // Every item whose type IkKalemTip.Brut rejects lands here, grouped by type name, with the
        // item count added to the label.
        r.Kesintiler = kalemler.Where(k => !IkKalemTip.Brut(k.Tip))
            .GroupBy(k => k.TipAdi)
            .Select(g => ($"{g.Key} ({g.Count()})", g.Sum(k => k.Tutar)))
            .ToList();

        // A blank payroll type is grouped as NORMAL. The employee and employer shares each add the
        // SGK and unemployment columns.
        r.Tipler = r.Satirlar.GroupBy(s => s.BordroTipi.Length > 0 ? s.BordroTipi : "NORMAL")
            .Select(g => (g.Key, g.Count(), g.Sum(s => s["SGKGUN"]), g.Sum(s => s["SGKMATRAH"]),
                g.Sum(s => s["SGKISCI"] + s["ISSIZLIKISCI"]), g.Sum(s => s["SGKISVEREN"] + s["ISSIZLIKISVEREN"]),
                g.Sum(s => s["TESVIK"])))
            .ToList();
        // A blank law code is grouped as 00000 before sorting by code.
        r.Kanunlar = r.Satirlar.GroupBy(s => s.KanunKodu.Length > 0 ? s.KanunKodu : "00000")
            .Select(g => (g.Key, g.Count(), g.Sum(s => s["TESVIK"])))
            .OrderBy(g => g.Key)
            .ToList();
        return r;
    }

    /// <summary>
    /// Sums the named column over all rows and gives 0 when Satirlar is empty.
    /// </summary>
    public decimal T(string k) => Satirlar.Sum(s => s[k]);

    public string Metin()
    {
        // Uses two decimals with the group and decimal separators of IkUi.Tr.
        string N(decimal v) => v.ToString("N2", IkUi.Tr);
        StringBuilder sb = new();
        sb.AppendLine($"{Ay} / {Yil} AYLIK İCMALİ   —   {IsyeriAdi}   —   {DepartmanAdi}");
        sb.AppendLine(Unvan + (Isyeri != null ? $"   SGK sicil: {Isyeri.SgkSicilNo}   "
            + $"Tehlike: {Isyeri.TehlikeSinifi}   VD: {Isyeri.VergiDairesi} {Isyeri.VergiNo}" : ""));
        sb.AppendLine();

        sb.AppendLine("PERSONEL ANALİZİ      Önceki Devir   İşe Başlayan   Ay İçi Çalışan   İşten Ayrılan   Sonraki Devir");
        string[] kisiler = ["Bay", "Bayan"];
        // The field widths line up under the header columns above.
        for (int c = 0; c < 2; c++)
            sb.AppendLine($"{kisiler[c],-20}{Analiz[c, 0],14}{Analiz[c, 1],15}{Analiz[c, 2],17}{Analiz[c, 3],16}{Analiz[c, 4],16}");
        sb.AppendLine($"{"Toplam",-20}{Analiz[0, 0] + Analiz[1, 0],14}{Analiz[0, 1] + Analiz[1, 1],15}"
            + $"{Analiz[0, 2] + Analiz[1, 2],17}{Analiz[0, 3] + Analiz[1, 3],16}{Analiz[0, 4] + Analiz[1, 4],16}");

        sb.AppendLine();
        sb.AppendLine("MESAİ KAZANÇLARI                        Gün        Saat             Kazanç");
        foreach (var (ad, gun, saat, tutar) in Mesailer)
            sb.AppendLine($"{ad,-32}{gun,11:0.##}{saat,12:0.##}{N(tutar),19}");
        sb.AppendLine($"{"Toplam",-32}{Mesailer.Sum(m => m.Gun),11:0.##}{Mesailer.Sum(m => m.Saat),12:0.##}"
            + $"{N(Mesailer.Sum(m => m.Tutar)),19}");

        sb.AppendLine();
        sb.AppendLine("EK KAZANÇLAR                            Kişi              Tutar");
        foreach (var (ad, kisi, tutar) in Ekler)
            sb.AppendLine($"{ad,-32}{kisi,12}{N(tutar),19}");
        // The person column is left blank in the total row.
        sb.AppendLine($"{"Toplam",-32}{"",12}{N(Ekler.Sum(e => e.Tutar)),19}");

        sb.AppendLine();
        sb.AppendLine("KESİNTİLER                  SGK           İşsizlik          Damga           GV Taahhuk        GV İstisna          GV Beyan");
        // The unemployment base reuses SGKMATRAH and the declared income tax base reuses GVMATRAH.
        // The exemption base cell is blank.
        sb.AppendLine($"{"Matrah",-20}{N(T("SGKMATRAH")),15}{N(T("SGKMATRAH")),18}{N(T("DVMATRAH")),15}{N(T("GVMATRAH")),20}{"",18}{N(T("GVMATRAH")),18}");
        sb.AppendLine($"{"İşçi Kesintisi",-20}{N(T("SGKISCI")),15}{N(T("ISSIZLIKISCI")),18}{N(T("DV")),15}{N(T("GVHESAPLANAN")),20}{N(T("GVISTISNA")),18}{N(T("GV")),18}");
        sb.AppendLine($"{"İşveren Kesintisi",-20}{N(T("SGKISVEREN")),15}{N(T("ISSIZLIKISVEREN")),18}{"",15}{"",20}{"",18}{"",18}");
        sb.AppendLine($"{"Toplam Kesinti",-20}{N(T("SGKISCI") + T("SGKISVEREN")),15}{N(T("ISSIZLIKISCI") + T("ISSIZLIKISVEREN")),18}"
            + $"{N(T("DV")),15}{N(T("GVHESAPLANAN")),20}{N(T("GVISTISNA")),18}{N(T("GV")),18}");

        sb.AppendLine();
        sb.AppendLine("BORDRO TİPİNE GÖRE SGK PRİM ANALİZİ   Sayı     T.Gün        SGK Matrah         İşçi Payı       İşveren Payı          Teşvik");
        foreach (var (tip, sayi, gun, matrah, isci, veren, tesvik) in Tipler)
            sb.AppendLine($"{tip,-36}{sayi,6}{gun,10:0.##}{N(matrah),18}{N(isci),18}{N(veren),19}{N(tesvik),16}");

        sb.AppendLine();
        sb.AppendLine("KANUNA GÖRE TOPLAMLAR     Sayı          Teşvik");
        foreach (var (kanun, sayi, tesvik) in Kanunlar)
            sb.AppendLine($"{kanun,-24}{sayi,6}{N(tesvik),16}");

        sb.AppendLine();
        sb.AppendLine("DİĞER KESİNTİLER");
        foreach (var (ad, tutar) in Kesintiler)
            sb.AppendLine($"{ad,-32}{N(tutar),19}");

        sb.AppendLine();
        // Sums employee and employer SGK and unemployment. Net Prim Tutarı below subtracts TESVIK
        // from this figure.
        decimal prim = T("SGKISCI") + T("ISSIZLIKISCI") + T("SGKISVEREN") + T("ISSIZLIKISVEREN");
        sb.AppendLine($"{"Toplam Kişi",-28}{Satirlar.Count,20}");
        sb.AppendLine($"{"Toplam SGK Gün",-28}{T("SGKGUN"),20:0.##}");
        sb.AppendLine($"{"Mesai Kazancı",-28}{N(T("TEMELUCRET") + T("MESAITUTAR")),20}");
        sb.AppendLine($"{"Ek Kazanç",-28}{N(T("EKODEMETUTAR")),20}");
        sb.AppendLine($"{"Toplam Kazanç",-28}{N(T("TOPLAMBRUT")),20}");
        // Adds employee SGK and unemployment, income tax, stamp tax and the extra deductions
        // (KESINTITOPLAM).
        sb.AppendLine($"{"Toplam Kesinti",-28}{N(T("SGKISCI") + T("ISSIZLIKISCI") + T("GV") + T("DV") + T("KESINTITOPLAM")),20}");
        sb.AppendLine($"{"Toplam Net Ücret",-28}{N(T("NET")),20}");
        sb.AppendLine($"{"Toplam Ek Kesinti",-28}{N(T("KESINTITOPLAM")),20}");
        sb.AppendLine($"{"Ödenecek Net",-28}{N(T("ELEGECEN")),20}");
        sb.AppendLine($"{"Toplam Prim",-28}{N(prim),20}");
        sb.AppendLine($"{"Teşvik İndirimi",-28}{N(T("TESVIK")),20}");
        sb.AppendLine($"{"Net Prim Tutarı",-28}{N(prim - T("TESVIK")),20}");
        sb.AppendLine($"{"Toplam Maliyet",-28}{N(T("MALIYET")),20}");
        return sb.ToString();
    }

    /// <summary>
    /// Each pair of spaces becomes ";", then one pass turns ";;" into ";". Five spaces become ";; "
    /// and then "; ", while single spaces inside labels are kept.
    /// </summary>
    public string Csv() => Metin().Replace("  ", ";").Replace(";;", ";");
}
