/*
 * Computes a payroll slip from an IkBordroGirdi. Hesapla builds the earning and deduction items.
 * Cekirdek turns any item list into gross, the SGK base with its floor, ceiling and carry-over,
 * income and stamp tax with minimum-wage exemptions, and net pay. Coz inverts Cekirdek by
 * bisection wherever a net amount must be grossed up, while Cekirdek reads the items without
 * changing them. Once the net is fixed, Hesapla adds net deductions, BES, advances and
 * garnishments capped by what is left, then employer shares, the incentive and cost, and writes
 * the keyed result fields and warnings.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElmeMex.Masaustu.IK;

/// <summary>
/// Bordro hesap motoru: net→brüt çözücü, istisnalar, SGK tavan ve devir,
/// teşvikler, icra/nafaka, BES ve işveren maliyeti.
/// TL, iki ondalık.
/// </summary>
public static class IkBordroMotor
{
    /// <summary>
    /// Rounds to kuruş with halves away from zero. Stored amounts pass through it, except the
    /// per-bracket tax in DilimDagilimi.
    /// </summary>
    static decimal R(decimal d) => decimal.Round(d, 2, System.MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns, in percent, employee SGK, employee unemployment, employer SGK and employer
    /// unemployment rates, plus a flag that makes Cekirdek base SGK on the minimum wage for the SGK
    /// days. Types 2 and 13 carry no unemployment share. Types 7, 24, 32 and 48 carry only an
    /// employer short-term rate.
    /// </summary>
    public static (decimal Sgk, decimal Iss, decimal IsSgk, decimal IsIss, bool Aylik) Oranlar(IkBordroParametre p, int sigortaTuru)
    {
        switch (sigortaTuru)
        {
            case 2: return (p["SGDPISCI"], 0, p["SGDPISVEREN"], 0, false);
            case 13: return (p["SGKISCI"], 0, p["SGKISVEREN"], 0, false);
            case 7: case 24: case 32: case 48: return (0, 0, p["KISAVADELI"], 0, true);
            default: return (p["SGKISCI"], p["ISSIZLIKISCI"], p["SGKISVEREN"], p["ISSIZLIKISVEREN"], false);
        }
    }

    /// <summary>
    /// Progressive tax on a cumulative base, with limits GVDILIM1–4, rates GVORAN1–4 and GVORAN5
    /// above the last limit. A limit not above the previous one is skipped, so an unset bracket
    /// merges into the next. Example with limit 100 at 15% and 300 at 20%: base 200 gives 100×15% +
    /// 100×20% = 35.
    /// </summary>
    public static decimal Tarife(IkBordroParametre p, decimal matrah)
    {
        if (matrah <= 0) return 0;
        decimal vergi = 0, onceki = 0;
        for (int i = 1; i <= 4; i++)
        {
            decimal dilim = p[$"GVDILIM{i}"], oran = p[$"GVORAN{i}"];
            if (dilim <= onceki) continue;
            if (matrah <= dilim) return vergi + (matrah - onceki) * oran / 100m;
            vergi += (dilim - onceki) * oran / 100m;
            onceki = dilim;
        }
        return vergi + (matrah - onceki) * p["GVORAN5"] / 100m;
    }

    /// Önceki kümülatif matrahın üstüne bu ayın matrahının dilimlere dağılımı:
    /// (oran, dilim alt sınırı, dilim üst sınırı, bu ay dilimdeki matrah, kesilen).
    /// Dilimler parametreden okunur.
    public static List<(decimal Oran, decimal DilimBasladi, decimal DilimBitti, decimal Matrah, decimal Vergi)> DilimDagilimi(
        IkBordroParametre p, decimal kumOnce, decimal matrah)
    {
        var liste = new List<(decimal, decimal, decimal, decimal, decimal)>();
        if (matrah <= 0) return liste;
        // This month's slice of the cumulative base runs from araAlt to araUst, and a negative
        // prior cumulative counts as zero.
        decimal araAlt = System.Math.Max(0, kumOnce), araUst = araAlt + matrah, onceki = 0;
        for (int i = 1; i <= 5; i++)
        {
            // The fifth bracket has no upper limit, so any remaining base falls into it.
            decimal dilim = i < 5 ? p[$"GVDILIM{i}"] : decimal.MaxValue;
            decimal oran = p[$"GVORAN{i}"];
            if (i < 5 && dilim <= onceki) continue;
            decimal alt = System.Math.Max(araAlt, onceki), ust = System.Math.Min(araUst, dilim);
            // Each row is the overlap of the slice with bracket [onceki, dilim]. For example,
            // prior 80 and matrah 50 with a first limit of 100 give 20 in the first bracket and 30
            // in the second. This tax uses decimal.Round's default midpoint mode, not R.
            if (ust > alt) liste.Add((oran, onceki, dilim, ust - alt, decimal.Round((ust - alt) * oran / 100m, 2)));
            // Stops once the slice ends inside this bracket.
            if (araUst <= dilim) break;
            onceki = dilim;
        }
        return liste;
    }

    /// <summary>
    /// Hours per working day, 7.5 when the parameter is missing or not positive.
    /// </summary>
    static decimal GunlukSaat(IkBordroParametre p) => p["GUNLUKSAAT"] > 0 ? p["GUNLUKSAAT"] : 7.5m;

    /// <summary>
    /// Daily rate: a daily wage as is, an hourly wage times daily hours, a monthly wage divided by
    /// 30.
    /// </summary>
    public static decimal Gunluk(IkBordroGirdi g, decimal ucret) => g.UcretTipi switch
    {
        IkUcretTipi.Gunluk => ucret,
        IkUcretTipi.Saatlik => ucret * GunlukSaat(g.P),
        _ => ucret / 30m,
    };

    public static IkBordroSonuc Hesapla(IkBordroGirdi g)
    {
        var uyari = new List<string>();
        var ucretGirilen = g.Ucret;
        if (g.Ucret <= 0) uyari.Add("Ücret tanımlı değil.");
        // For a net wage, the target is the base item computed from the entered figure as if it
        // were gross, so partial months scale the target. Coz then searches for the gross wage
        // whose base item alone yields that net; other items take no part in this search.
        if (g.UcretBrutNet == IkUcretBrutNet.Net && g.Ucret > 0)
        {
            decimal hedef = R(Temel(g, g.Ucret).Tutar);
            ucretGirilen = Coz(b => Cekirdek(g, new List<IkBordroKalem> { Temel(g, b) }).Net, hedef, g.Ucret);
        }

        var kalemler = new List<IkBordroKalem>();
        var temel = Temel(g, ucretGirilen);
        // Overtime's hourly rate derives from the daily rate of the solved gross wage.
        decimal gunluk = Gunluk(g, ucretGirilen), saatlik = gunluk / GunlukSaat(g.P);

        var ucretleri = g.UcretGunleri.Where(x => x.T.Ucretli && x.Gun > 0).ToList();
        decimal ucretliGun = ucretleri.Sum(x => x.Gun);
        if (ucretleri.Count > 0 && ucretliGun > 0 && temel.Tutar > 0)
        {
            // Gün türleri ücret tutarını gün sayısı ağırlığıyla böler; son tür
            // yuvarlama kalanını alır, toplam her zaman temelle eşleşir. Her dilim
            // ayrı kazanç kalemi olur.
            decimal kalan = temel.Tutar;
            int sira = 2;
            for (int i = 0; i < ucretleri.Count; i++)
            {
                var (m, gun) = ucretleri[i];
                // Example: base 10000 over day types of 20 and 10 days gives 6666.67 to the first
                // and the remaining 3333.33 to the last.
                decimal tut = i == ucretleri.Count - 1 ? kalan : R(temel.Tutar * gun / ucretliGun);
                kalan -= tut;
                kalemler.Add(new IkBordroKalem
                {
                    Tip = IkKalemTip.Gun, KaynakId = m.Id, Kodu = m.Kodu, Adi = m.Adi,
                    Miktar = gun, BirimFiyat = gun > 0 ? R(tut / gun) : 0, Tutar = tut,
                    SgkTabi = m.SgkTabi, GvTabi = m.GvTabi, DvTabi = m.DvTabi, Sira = sira++, UcretParcasi = true,
                });
            }
            // Ücretsiz günler: brüte tutar eklenmez.
            foreach (var (m, gun) in g.UcretGunleri.Where(x => !x.T.Ucretli && x.Gun > 0))
                kalemler.Add(new IkBordroKalem
                {
                    Tip = IkKalemTip.Gun, KaynakId = m.Id, Kodu = m.Kodu, Adi = m.Adi,
                    Miktar = gun, Tutar = 0, Sira = sira++, UcretParcasi = true,
                    SgkTabi = false, GvTabi = false, DvTabi = false,
                });
        }
        else if (temel.Tutar != 0 || temel.Miktar != 0)
            kalemler.Add(temel);

        int s1 = 10;
        // Day items are priced at daily rate times multiplier, with Sira from 10 placing them
        // after the base rows.
        foreach (var (m, gun, kat) in g.GunKalemleri.Where(x => x.Gun != 0))
            kalemler.Add(new IkBordroKalem { Tip = IkKalemTip.Gun, KaynakId = m.Id, Kodu = m.Kodu, Adi = m.Adi, Miktar = gun, BirimFiyat = R(gunluk * kat), Tutar = R(gun * gunluk * kat), SgkTabi = m.SgkTabi, GvTabi = m.GvTabi, DvTabi = m.DvTabi, Sira = s1++ });
        int s2 = 20;
        // Hour items use the hourly rate times multiplier, ordered from Sira 20.
        foreach (var (m, saat, kat) in g.SaatKalemleri.Where(x => x.Saat != 0))
            kalemler.Add(new IkBordroKalem { Tip = IkKalemTip.Mesai, KaynakId = m.Id, Kodu = m.Kodu, Adi = m.Adi, Miktar = saat, BirimFiyat = R(saatlik * kat), Tutar = R(saat * saatlik * kat), SgkTabi = m.SgkTabi, GvTabi = m.GvTabi, DvTabi = m.DvTabi, Sira = s2++ });

        var ekler = new List<IkBordroKalem>();
        int s3 = 40;
        foreach (var e in g.EkKalemler.Where(x => x.Deger != 0))
        {
            var m = e.Tanim;
            // Percentage items take a share of the base wage amount, not of total gross, and daily
            // items multiply by worked days.
            decimal tutar = m.Hesaplama switch
            {
                IkEkHesaplama.Yuzde => R(temel.Tutar * e.Deger / 100m),
                IkEkHesaplama.GunlukYevmiye => R(e.Deger * g.CalisilanGun),
                _ => R(e.Deger),
            };
            var k = new IkBordroKalem
            {
                KaynakId = m.Id, Kodu = m.Kodu, Adi = m.Adi + (e.Kaynak.Length > 0 ? " (" + e.Kaynak + ")" : ""),
                Miktar = m.Hesaplama == IkEkHesaplama.GunlukYevmiye ? g.CalisilanGun : 1, BirimFiyat = m.Hesaplama == IkEkHesaplama.GunlukYevmiye ? e.Deger : tutar,
                SgkTabi = m.SgkTabi, GvTabi = m.GvTabi, DvTabi = m.DvTabi, Sira = s3++,
            };
            if (m.Tur == IkEkKayitTurleri.Kesinti)
            {
                // A gross deduction enters the item list with a negative amount, so Cekirdek sees
                // it before taxes. A net deduction goes to ekler, is stripped of all liabilities
                // and is subtracted only after the net.
                if (m.HesapSekli == IkEkHesapSekli.Brut) { k.Tip = IkKalemTip.BrutKesinti; k.Tutar = -tutar; kalemler.Add(k); }
                else { k.Tip = IkKalemTip.NetKesinti; k.Tutar = tutar; k.SgkTabi = k.GvTabi = k.DvTabi = false; ekler.Add(k); }
            }
            else
            {
                k.Tip = IkKalemTip.EkOdeme;
                // A net-requested payment starts at zero and receives its gross amount in the loop
                // below.
                if (e.Net || m.HesapSekli == IkEkHesapSekli.Net) { k.NetHedef = tutar; k.Tutar = 0; }
                else k.Tutar = tutar;
                kalemler.Add(k);
            }
        }

        // Net-targeted items are grossed up one at a time in list order, and each solve includes
        // earlier solved items, so later ones bear the higher marginal burden. ToList snapshots
        // the set before amounts change.
        foreach (var k in kalemler.Where(k => k.NetHedef > 0).ToList())
        {
            decimal netOnce = Cekirdek(g, kalemler).Net;
            // The lambda writes each trial gross into k.Tutar and measures the net increase over
            // netOnce. The outer assignment then leaves the solved value rather than the last
            // trial.
            k.Tutar = Coz(b => { k.Tutar = b; return Cekirdek(g, kalemler).Net - netOnce; }, k.NetHedef, k.NetHedef);
            k.BirimFiyat = k.Tutar;
            k.Adi += " (net " + k.NetHedef.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + ")";
        }

        // Final evaluation over all items; its net feeds BES, garnishments and the take-home
        // amount.
        var pek = Cekirdek(g, kalemler);

        var sonuc = new IkBordroSonuc();
        // Zero-amount rows are dropped except day rows, which keeps unpaid days visible. Net
        // deductions are appended afterwards, outside the Sira order.
        sonuc.Kalemler.AddRange(kalemler.Where(k => k.Tutar != 0 || k.Tip == IkKalemTip.Gun).OrderBy(k => k.Sira));

        decimal toplamKesinti = 0;
        foreach (var k in ekler) { sonuc.Kalemler.Add(k); toplamKesinti += k.Tutar; }

        decimal bes = 0;
        if (g.BesKatilim)
        {
            decimal oran = g.BesOran > 0 ? g.BesOran : g.P["BESORAN"];
            // BES takes its percentage of the SGK base, plus any fixed extra.
            bes = R(pek.Pek * oran / 100m) + R(g.BesEkTutar);
            if (bes > 0) sonuc.Kalemler.Add(new IkBordroKalem { Tip = IkKalemTip.Bes, Kodu = "BES", Adi = $"BES Kesintisi (%{oran:0.##})", Miktar = 1, BirimFiyat = bes, Tutar = bes, SgkTabi = false, GvTabi = false, DvTabi = false, Sira = 80 });
        }

        decimal avans = 0;
        foreach (var (id, ad, tut) in g.Avanslar.Where(a => a.Tutar > 0))
        {
            sonuc.Kalemler.Add(new IkBordroKalem { Tip = IkKalemTip.Avans, KaynakId = id, Kodu = "AVANS", Adi = ad, Miktar = 1, BirimFiyat = tut, Tutar = tut, SgkTabi = false, GvTabi = false, DvTabi = false, Sira = 85 });
            avans += tut;
        }

        // İcra/nafaka: nafakalar sırayla önce kesilir, ardından tek bir genel icra;
        // tutar kalan borç ve diğer kesintilerden sonra kalan netle sınırlanır.
        decimal icra = 0;
        // Garnishment room is net minus net deductions, BES and advances, yet each garnishment's
        // percentage is taken from full net.
        decimal icraTavan = pek.Net - toplamKesinti - bes - avans;
        foreach (var dosya in g.Icralar.Where(x => x.Nafaka).OrderBy(x => x.Sira))
        {
            // An alimony file uses its monthly amount when set, otherwise its percent of net, or
            // 25% when no percent is set.
            decimal tut = dosya.AylikTutar > 0 ? dosya.AylikTutar : R(pek.Net * (dosya.Oran > 0 ? dosya.Oran : 25m) / 100m);
            if (dosya.KalanBorc is { } kb) tut = System.Math.Min(tut, kb);
            tut = System.Math.Max(0, System.Math.Min(tut, icraTavan - icra));
            if (tut <= 0) continue;
            sonuc.Kalemler.Add(new IkBordroKalem { Tip = IkKalemTip.Icra, KaynakId = dosya.Id, Kodu = "NAFAKA", Adi = dosya.Ad, Miktar = 1, BirimFiyat = tut, Tutar = tut, SgkTabi = false, GvTabi = false, DvTabi = false, Sira = 90 });
            icra += tut;
        }
        // Only one general garnishment is taken: the first non-alimony file by Sira then Id whose
        // remaining debt is positive or unknown, since a missing debt counts as 1. Its monthly
        // amount is not read.
        var normal = g.Icralar.Where(x => !x.Nafaka && x.KalanBorc.GetValueOrDefault(1) > 0).OrderBy(x => x.Sira).ThenBy(x => x.Id).FirstOrDefault();
        if (normal != null)
        {
            decimal tut = R(pek.Net * (normal.Oran > 0 ? normal.Oran : 25m) / 100m);
            if (normal.KalanBorc is { } kb) tut = System.Math.Min(tut, kb);
            // Example: net 20000 with no other deductions and a 25% alimony of 5000 leaves room of
            // 15000, so a 25% garnishment takes its full 5000.
            tut = System.Math.Max(0, System.Math.Min(tut, icraTavan - icra));
            if (tut > 0)
            {
                sonuc.Kalemler.Add(new IkBordroKalem { Tip = IkKalemTip.Icra, KaynakId = normal.Id, Kodu = "ICRA", Adi = normal.Ad, Miktar = 1, BirimFiyat = tut, Tutar = tut, SgkTabi = false, GvTabi = false, DvTabi = false, Sira = 91 });
                icra += tut;
            }
        }

        decimal kesintiToplam = toplamKesinti + bes + avans + icra;
        var (sgkOran, issOran, sgkOranIs, issOranIs, aylik) = Oranlar(g.P, g.SigortaTuru);
        // Employer shares use the final SGK base and the rates of the insurance type.
        decimal sgkIs = R(pek.Pek * sgkOranIs / 100m);
        decimal issIs = R(pek.Pek * issOranIs / 100m);
        decimal tesvik = Tesvik(g, pek, sgkIs, issIs);

        // Gross deductions are negative, so this total is payments reduced by them.
        decimal ekOdeme = sonuc.Kalemler.Where(k => k.Tip is IkKalemTip.EkOdeme or IkKalemTip.BrutKesinti).Sum(k => k.Tutar);

        sonuc["UCRET"] = g.Ucret;
        sonuc["BRUTUCRET"] = R(ucretGirilen);
        sonuc["SGKGUN"] = g.SgkGun;
        sonuc["EKSIKGUN"] = g.EksikGun;
        sonuc["UCRETGUN"] = g.UcretGun;
        sonuc["TEMELUCRET"] = temel.Tutar;
        // Counts overtime rows plus day rows that are neither the base item nor split wage parts,
        // that is, the priced day items. k != temel compares references.
        sonuc["MESAITUTAR"] = sonuc.Kalemler.Where(k => k.Tip == IkKalemTip.Mesai || (k.Tip == IkKalemTip.Gun && k != temel && !k.UcretParcasi)).Sum(k => k.Tutar);
        sonuc["EKODEMETUTAR"] = ekOdeme;
        sonuc["TOPLAMBRUT"] = pek.Brut;
        sonuc["SGKMATRAH"] = pek.Pek;
        sonuc["SGKDEVIRKULLANILAN"] = pek.DevirKullanilan;
        sonuc["SGKDEVIR0"] = pek.YeniDevir0;
        sonuc["SGKDEVIR1"] = pek.YeniDevir1;
        sonuc["SGKISCI"] = pek.SgkIsci;
        sonuc["ISSIZLIKISCI"] = pek.IssIsci;
        sonuc["GVMATRAH"] = pek.GvMatrah;
        // Cumulative income tax base to be carried into the next month.
        sonuc["KUMGVMATRAH"] = R(g.KumGvMatrah + pek.GvMatrah);
        sonuc["GVHESAPLANAN"] = pek.GvHes;
        sonuc["ASGARIGVMATRAH"] = pek.AsgariMatrah;
        sonuc["GVISTISNA"] = pek.GvIst;
        sonuc["GVINDIRIM"] = pek.GvInd;
        sonuc["GV"] = pek.Gv;
        sonuc["ENGELLIINDIRIM"] = pek.Engelli;
        sonuc["DVMATRAH"] = pek.DvMatrah;
        sonuc["DVHESAPLANAN"] = pek.DvHes;
        sonuc["DVISTISNA"] = pek.DvIst;
        sonuc["DV"] = pek.Dv;
        sonuc["NET"] = pek.Net;
        sonuc["KESINTITOPLAM"] = kesintiToplam;
        sonuc["AVANS"] = avans;
        sonuc["ICRA"] = icra;
        sonuc["BES"] = bes;
        sonuc["ELEGECEN"] = R(pek.Net - kesintiToplam);
        sonuc["SGKISVEREN"] = sgkIs;
        sonuc["ISSIZLIKISVEREN"] = issIs;
        sonuc["TESVIK"] = tesvik;
        sonuc["ASGARIDESTEK"] = g.SgkGun > 0 ? R(g.P["ASGARIDESTEK"] * g.SgkGun) : 0;
        // Employer cost is gross plus employer shares less the incentive, and net deductions do
        // not affect it.
        sonuc["MALIYET"] = R(pek.Brut + sgkIs + issIs - tesvik);

        if (sonuc["ELEGECEN"] < 0) uyari.Add("Kesintiler netten büyük — ele geçen eksi.");
        if (g.UcretTipi == IkUcretTipi.Aylik && g.UcretBrutNet == IkUcretBrutNet.Brut && g.Ucret > 0 && g.Ucret < g.P["ASGARIUCRETBRUT"])
            uyari.Add("Aylık brüt ücret asgari ücretin altında.");
        if (pek.TabandanYukseltildi) uyari.Add("SGK matrahı asgari ücret tabanına yükseltildi.");
        if (pek.TavanAsildi > 0) uyari.Add($"SGK tavanı aşıldı ({pek.TavanAsildi:N2}).");
        sonuc.Uyarilar.AddRange(uyari);
        return sonuc;
    }

    /// Ücret tipine ve ücret gününe göre temel ücret kalemi.
    static IkBordroKalem Temel(IkBordroGirdi g, decimal ucret)
    {
        decimal gunluk = Gunluk(g, ucret);
        // A monthly wage with 30 or more wage days pays in full; otherwise it is daily rate times
        // days. For example, 30000 monthly with 20 days gives 1000×20 = 20000.
        decimal tut = g.UcretTipi == IkUcretTipi.Aylik && g.UcretGun >= 30 ? ucret : gunluk * g.UcretGun;
        return new IkBordroKalem { Tip = IkKalemTip.Gun, Kodu = "UCRET", Adi = g.UcretTipi == IkUcretTipi.Gunluk ? "Günlük Ücret" : g.UcretTipi == IkUcretTipi.Saatlik ? "Saatlik Ücret" : "Aylık Ücret", Miktar = g.UcretGun, BirimFiyat = R(gunluk), Tutar = R(tut), Sira = 1 };
    }

    /// <summary>
    /// Intermediate results of one payroll evaluation, copied by Hesapla into result fields and
    /// read by Tesvik.
    /// </summary>
    sealed class Ara
    {
        public decimal Brut, Pek, DevirKullanilan, YeniDevir0, YeniDevir1, TavanAsildi, SgkIsci, IssIsci, Engelli, GvMatrah, GvHes, AsgariMatrah, AsgariBrut, GvIst, GvInd, Gv, DvMatrah, DvHes, DvIst, Dv, Net;
        public bool TabandanYukseltildi;
    }

    /// <summary>
    /// Evaluates gross, SGK, taxes and net for an item list without modifying any item, so Coz may
    /// call it repeatedly.
    /// </summary>
    static Ara Cekirdek(IkBordroGirdi g, List<IkBordroKalem> kalemler)
    {
        var p = g.P;
        var c = new Ara();
        var brut = kalemler.Where(k => IkKalemTip.Brut(k.Tip)).ToList();
        c.Brut = R(brut.Sum(k => k.Tutar));

        decimal istGv = 0, istDv = 0, hamGv = 0;
        // Daily exemption allowances times worked days form pools shared, in list order, by
        // qualifying payment items.
        decimal yemegi = p["YEMEKISTISNA"] * g.CalisilanGun;
        decimal sgkYemegi = p["SGKYEMEKISTISNA"] * g.CalisilanGun;
        decimal yolu = p["YOLISTISNA"] * g.CalisilanGun;
        foreach (var k in brut.Where(k => k.Tip == IkKalemTip.EkOdeme && k.Tutar > 0))
        {
            // The exemption type comes from the first extra-item definition with the same Id: 1
            // meal, 2 transport, anything else none.
            int ist = g.EkKalemler.FirstOrDefault(e => e.Tanim.Id == k.KaynakId)?.Tanim.IstisnaTuru ?? 0;
            if (ist == 1)
            {
                // Meal amounts draw on both the income tax and the SGK meal pools, and the income
                // tax part also leaves the stamp duty base through hamGv.
                decimal t = System.Math.Min(k.Tutar, yemegi); yemegi -= t; istGv += t; hamGv += t;
                decimal s = System.Math.Min(k.Tutar, sgkYemegi); sgkYemegi -= s; istDv += s;
            }
            else if (ist == 2) { decimal t = System.Math.Min(k.Tutar, yolu); yolu -= t; istGv += t; }
        }

        var (sgkOran, issOran, _, _, aylikSabit) = Oranlar(p, g.SigortaTuru);
        decimal abmBrut = p["ASGARIUCRETBRUT"] / 30m;
        decimal calisGun = System.Math.Clamp(g.SgkGun, 0, 30);
        decimal net = brut.Where(k => k.Tip == IkKalemTip.EkOdeme && k.SgkTabi).Sum(k => k.Tutar);

        // With no SGK days, the SGK base is zero and Devir0 moves to Devir1 unused. The
        // fixed-monthly type bases SGK on the minimum wage for the days and sets no carry-over.
        if (calisGun <= 0) { c.Pek = 0; c.YeniDevir1 = g.Devir0; }
        else if (aylikSabit) { c.Pek = R(abmBrut * calisGun); }
        else
        {
            // The SGK meal portion gathered in istDv is removed from the SGK base.
            decimal pekIcin = brut.Where(k => k.SgkTabi).Sum(k => k.Tutar) - istDv;
            decimal taban = R(abmBrut * calisGun);
            decimal tavan = R(p["SGKTAVAN"] / 30m * calisGun);
            // The floor flag is set only when the base was positive, so an empty base raised to
            // the floor gives no warning.
            if (pekIcin < taban) { c.TabandanYukseltildi = pekIcin > 0; pekIcin = taban; }
            decimal ustu = System.Math.Max(0, pekIcin - tavan);
            c.TavanAsildi = ustu;
            decimal temiz = System.Math.Min(pekIcin, tavan);
            decimal hak = tavan - temiz;
            // Unused ceiling room is filled first from Devir1, then from Devir0.
            decimal devir1Kul = System.Math.Min(hak, System.Math.Max(0, g.Devir1));
            decimal devir0Kul = System.Math.Min(hak - devir1Kul, System.Math.Max(0, g.Devir0));
            c.DevirKullanilan = R(devir1Kul + devir0Kul);
            c.Pek = R(temiz + devir1Kul + devir0Kul);
            // New carry-over is the excess above the ceiling, limited to SGK-liable payment items.
            // For example, ceiling 100000 and base 120000 with 30000 of such payments gives 20000.
            // Unused Devir0 becomes Devir1, and unused Devir1 is not kept.
            c.YeniDevir0 = R(System.Math.Min(ustu, System.Math.Max(0, net)));
            c.YeniDevir1 = R(System.Math.Max(0, g.Devir0 - devir0Kul));
        }

        c.SgkIsci = R(c.Pek * sgkOran / 100m);
        c.IssIsci = R(c.Pek * issOran / 100m);

        c.Engelli = g.Engellilik is >= 1 and <= 3 ? p[$"ENGELLI{g.Engellilik}"] : 0;
        decimal gvMatrah = brut.Where(k => k.GvTabi).Sum(k => k.Tutar) - istGv;
        // The income tax base is liable items less exemptions, employee shares and the disability
        // deduction, floored at zero.
        c.GvMatrah = R(System.Math.Max(0, gvMatrah - c.SgkIsci - c.IssIsci - c.Engelli));
        // A month crossing a bracket limit is taxed partly at each rate, because the tax is the
        // difference of two cumulative tariffs.
        decimal gvNormal = Tarife(p, g.KumGvMatrah + c.GvMatrah) - Tarife(p, g.KumGvMatrah);
        c.GvHes = R(gvNormal);

        c.AsgariBrut = R(abmBrut * calisGun);
        // The minimum-wage exemption base is minimum gross for the SGK days less the standard
        // employee SGK and unemployment rates, whatever the insurance type. It is taxed on its own
        // cumulative base.
        c.AsgariMatrah = R(c.AsgariBrut * (1 - (p["SGKISCI"] + p["ISSIZLIKISCI"]) / 100m));
        decimal gvAsgari = Tarife(p, g.KumAsgariGvMatrah + c.AsgariMatrah) - Tarife(p, g.KumAsgariGvMatrah);
        // The exemption is capped at the computed tax.
        c.GvIst = System.Math.Min(c.GvHes, R(gvAsgari));
        decimal gvFark = c.GvHes - c.GvIst;
        // İndirim istisna düştükten sonra uygulanır.
        c.GvInd = R(gvFark * g.GvIndOran / 100m);
        c.Gv = R(gvFark - c.GvInd);

        decimal dvMatrah = brut.Where(k => k.DvTabi).Sum(k => k.Tutar) - hamGv;
        c.DvMatrah = R(System.Math.Max(0, dvMatrah));
        decimal oran = p["DAMGAORAN"];
        // The stamp duty rate is per mille.
        c.DvHes = R(c.DvMatrah * oran / 1000m);
        // The stamp exemption is the duty on minimum gross for the SGK days, capped at the
        // computed duty.
        c.DvIst = System.Math.Min(c.DvHes, R(c.AsgariBrut * oran / 1000m));
        decimal dvFark = c.DvHes - c.DvIst;
        // İndirim sadece kanuni istisna düştükten sonra uygulanır.
        decimal dvInd = R(dvFark * g.DvIndOran / 100m);
        c.Dv = R(dvFark - dvInd);

        // Net deducts only employee shares and the two taxes; other deductions come later in
        // Hesapla.
        c.Net = R(c.Brut - c.SgkIsci - c.IssIsci - c.Gv - c.Dv);
        return c;
    }

    /// <summary>
    /// Incentive reduction from the worker's law record, capped at the contributions it may offset.
    /// </summary>
    static decimal Tesvik(IkBordroGirdi g, Ara c, decimal sgkIsv, decimal issIsv)
    {
        var k = g.Kanun;
        if (k == null || c.Pek <= 0) return 0;
        // Reuses Oranlar: b5 and b10 are the employee SGK and unemployment rates, b55 and b105 the
        // employer ones.
        var (b5, b10, b55, b105, _) = Oranlar(g.P, g.SigortaTuru);
        decimal abm = System.Math.Min(c.Pek, c.AsgariBrut);
        // Type 0 is a percent of the base, 1 the employer SGK share of the limited base times
        // Oran%, 2 all four shares, 3 the employer SGK share of the full base, 4 the fixed Oran.
        // For example, type 1 with base 30000, minimum gross 26000, employer rate 20 and Oran 25
        // gives 26000×20%×25% = 1300.
        decimal indirim = k.IndirimTuru switch
        {
            0 => c.Pek * k.Oran / 100m,
            1 => abm * b55 / 100m * k.Oran / 100m,
            2 => abm * (b5 + b10 + b55 + b105) / 100m * k.Oran / 100m,
            3 => c.Pek * b55 / 100m * k.Oran / 100m,
            4 => k.Oran,
            _ => 0,
        };
        // The cap is the employer shares, and type 2 also includes the employee shares.
        decimal isve = sgkIsv + issIsv + (k.IndirimTuru == 2 ? c.SgkIsci + c.IssIsci : 0);
        return R(System.Math.Max(0, System.Math.Min(indirim, isve)));
    }

    /// f'in hedefe ulaştığı değeri ikili aramayla bulur ve kuruşa yuvarlar;
    /// bir kuruş yukarısı hedefe daha yakınsa onu seçer.
    static decimal Coz(System.Func<decimal, decimal> f, decimal hedef, decimal ipucu)
    {
        // A non-positive target returns 0 without a search. The search relies on f rising with its
        // input.
        if (hedef <= 0) return 0;
        decimal lo = 0;
        // The upper bound starts above both hint and target and doubles up to 20 times until f
        // reaches the target.
        decimal hi = System.Math.Max(ipucu, hedef) * 2 + 100;
        for (int enGenis = 0; enGenis < 20 && f(hi) < hedef; enGenis++) hi *= 2;
        // Bisection moves lo while f is below the target and hi otherwise, until the width is
        // 0.001 or less or 80 steps pass.
        for (int i = 0; i < 80 && hi - lo > 0.001m; i++)
        {
            decimal mid = (lo + hi) / 2;
            if (f(mid) < hedef) lo = mid; else hi = mid;
        }
        decimal sonuc = R(hi);
        // After rounding hi to a cent, the result may fall short. One cent up is taken only when
        // it lands closer to the target.
        if (f(sonuc) < hedef && f(sonuc + 0.01m) - hedef < hedef - f(sonuc)) sonuc += 0.01m;
        return sonuc;
    }
}
