/*
 * Turns one payroll run into accounting voucher lines and posts them as a single voucher. Ayarlar
 * merges the default account codes with the firm's stored settings. Satirlar uses those settings
 * to total debits and credits per (account code, group) key from the payroll rows and items. It
 * then resolves the codes through Hesaplar, reports unresolved ones and nets each key onto one
 * side. FisKes requires an approved run with no live voucher, rejects missing accounts or an
 * unbalanced total, writes the voucher and stores its id on the payroll header so MevcutFis finds
 * it afterwards. Every query is filtered by the session user's firm.
 */
using System.Data;
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.IK;

/// <summary>Muhasebe satırı — fişe, mutabakat tahakkuk'una ortak</summary>
public sealed class IkMuhasebeSatir
{
    /// <summary>
    /// HesapId stays 0 and HesapAdi empty when the code was not found among the accounting
    /// accounts.
    /// </summary>
    public int HesapId;
    public decimal Borc, Alacak;
    public string HesapKodu = "", HesapAdi = "", Aciklama = "";
}

/// <summary>
/// Bordro → muhasebe fişi. Satırlar burada üretilir, fiş de buradan kesilir.
///
/// Tasarım (tek bordro için):
///   • Mesai / ek ödeme kalemleri → kalem tanımındaki hesap, yoksa ücret gider hesabı (borç).
///   • Kalan brüt ücret → departman gider hesabı, yoksa ayardaki gider hesabı (borç).
///   • SGK işveren payı + işveren işsizlik (teşvik gelir hesabı yoksa − teşvik) → SGK işveren gideri.
///   • Ele geçen → personele borçlar; GV, DV, SGK primleri → ilgili hesaplar (alacak).
///   • Net kesintiler (avans, icra, BES, diğer) → ilgili hesaplar (alacak).
/// Tüm hesap kodları Muhasebe Ayarları'ndan (IK_MUHASEBE_AYAR) okunur; kod muhasebede yoksa
/// "hangi hesaplar eksik" diye dönülür, fiş kesilmez.
/// </summary>
public static class IkBordroMuhasebe
{
    /// <summary>Fiş üzerindeki ENTKAYNAK — bordro fişleri diğer fiş türlerinden bu sayede ayrılır.</summary>
    public const string EntKaynak = "IKBORDRO";

    /// <summary>
    /// The ids match the detay argument of Satirlar: 1 groups lines by department name, 2 by
    /// personnel id, and any other value puts everything in one group.
    /// </summary>
    public static readonly (int Id, string Ad)[] DetayTurleri =
    {
        (0, "Özet (hesap bazında tek satır)"),
        (1, "Departman bazında"),
        (2, "Personel bazında"),
    };

    /// <summary>Ayar anahtarı → (etiket, varsayılan kod, açıklama)</summary>
    public static readonly (string Key, string Ad, string Normal, string Bilgi)[] AyarAlanlari =
    {
        ("GIDER", "Ücret Gider Hesabı", "770", "Departmanda / kalem tanımında gider hesabı yoksa kullanılır"),
        ("SGKGIDER", "İşveren SGK Gider Hesabı", "", "Boş = ücret gider hesabıyla aynı"),
        ("PERSONELBORC", "Personele Borçlar", "335", "Ele geçen tutar"),
        ("PERSONELONEK", "Personel Alt Hesap Öneki", "", "Personel bazında fişte: önek + sicil no hesabı varsa ona yazılır (ör. 335.01.)"),
        ("GV", "Ödenecek Gelir Vergisi", "360", ""),
        ("DV", "Ödenecek Damga Vergisi", "360", ""),
        ("SGK", "Ödenecek SGK Primleri", "361", "İşçi + işveren + işsizlik − teşvik"),
        ("TESVIK", "Teşvik Gelir Hesabı", "", "Boş = teşvik SGK işveren giderinden düşülür"),
        ("AVANS", "Personel Avansları", "196", ""),
        ("ICRA", "İcra / Nafaka Kesintileri", "336", ""),
        ("BES", "BES Kesintileri", "336", ""),
        ("KESINTI", "Diğer Net Kesintiler", "336", "Kesinti tanımında hesap yoksa"),
    };

    /// <summary>
    /// Both are read from the current session on every access, so results always follow the
    /// logged-in user's firm.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Keys from AyarAlanlari start at their default codes and DETAY starts at "0". Every stored
    /// row then overwrites its key, case-insensitively. A stored empty value also overwrites the
    /// default, so clearing GIDER yields an empty code that Satirlar reports as missing. Stored
    /// keys not listed in AyarAlanlari are added too.
    /// </summary>
    public static Dictionary<string, string> Ayarlar()
    {
        var a = AyarAlanlari.ToDictionary(x => x.Key, x => x.Normal, StringComparer.OrdinalIgnoreCase);
        a["DETAY"] = "0";
        foreach (DataRow r in SpHelper.SorguTablo("SELECT ANAHTAR, ISNULL(DEGER,'') DEGER FROM IK_MUHASEBE_AYAR WITH (NOLOCK) WHERE FIRMAID=@F", ("@F", FirmaId)).Rows)
            a[DrUzanti.Str(r, "ANAHTAR")] = DrUzanti.Str(r, "DEGER").Trim();
        return a;
    }

    public static void AyarKaydet(Dictionary<string, string> ayar)
    {
        // Each key is upserted by its own statement, and a null value is stored as an empty
        // string. The log entry is written once, after all keys.
        foreach (var (k, v) in ayar)
            SpHelper.SorguCalistir(
                @"IF EXISTS (SELECT 1 FROM IK_MUHASEBE_AYAR WHERE FIRMAID=@F AND ANAHTAR=@K)
                      UPDATE IK_MUHASEBE_AYAR SET DEGER=@D, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE FIRMAID=@F AND ANAHTAR=@K
                  ELSE INSERT INTO IK_MUHASEBE_AYAR (FIRMAID, ANAHTAR, DEGER, EDIT_DATE, EDIT_USERID) VALUES (@F, @K, @D, GETDATE(), @U)",
                ("@F", FirmaId), ("@K", k), ("@D", (v ?? "").Trim()), ("@U", UserId));
        LogServis.Yaz("IK_MUHASEBE_AYAR", "Bordro Muhasebe Ayarları", "Bordro muhasebe hesap kodları kaydedildi");
    }

    /// <returns>Kod → (hesapId, hesapAdı); muhasebede olmayanlar listede YOK.</returns>
    private static Dictionary<string, (int Id, string Ad)> Hesaplar(IEnumerable<string> kodlar)
    {
        // Empty codes are dropped and duplicates removed case-insensitively. Chunks of 400 keep
        // each query at 401 parameters, far below the SQL Server limit. Codes are compared trimmed
        // on the database side, and TryAdd keeps the first row when two accounts share a code.
        var dto = kodlar.Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var sonuc = new Dictionary<string, (int, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var parca in dto.Chunk(400)) // sql üst sınırı 2100 parametre
        {
            var p = new List<(string, object)> { ("@F", FirmaId) };
            for (int i = 0; i < parca.Length; i++) p.Add(($"@K{i}", parca[i]));
            foreach (DataRow r in SpHelper.SorguTablo(
                "SELECT HESAPID, LTRIM(RTRIM(KODU)) KODU, ISNULL(ACIKLAMA, ISNULL(UNVANI,'')) AD FROM MUH_HESAP WITH (NOLOCK)\r\n                   WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND LTRIM(RTRIM(KODU)) IN (" + string.Join(",", parca.Select((_, i) => $"@K{i}")) + ")",
                p.ToArray()).Rows)
                sonuc.TryAdd(DrUzanti.Str(r, "KODU"), (DrUzanti.Tam(r, "HESAPID"), DrUzanti.Str(r, "AD").Trim()));
        }
        return sonuc;
    }

    /// <summary>Bordrodan muhasebe satırları. Eksik hesaplar <paramref name="eksikler"/>'e yazılır (boş değilse fiş kesilmez).</summary>
    public static List<IkMuhasebeSatir> Satirlar(IkBordroBaslik b, int detay, string donemAdi, out List<string> eksikler)
    {
        // G returns the trimmed setting, or an empty string when the key is absent.
        var ayar = Ayarlar();
        string G(string k) => ayar.TryGetValue(k, out var v) ? v.Trim() : "";

        var satirlar = IkBordroServis.Satirlar(b.Id);
        var kalemler = IkBordroServis.TumKalemler(b.Id); // (PERSONELID, kalem)

        // Passive definitions are included so items pointing at a definition that is no longer
        // active still find its account. GroupBy keeps the first entry per id, so the active one
        // wins.
        var mesai = IkTanimServis.Mesailer(KayitDurum.Aktif).Concat(IkTanimServis.Mesailer(KayitDurum.Pasif))
                                 .GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First().MuhHesapKodu.Trim());
        var ekOdeme = IkTanimServis.EkOdemeler(KayitDurum.Aktif).Concat(IkTanimServis.EkOdemeler(KayitDurum.Pasif))
                                   .GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First().MuhHesapKodu.Trim());
        var departman = DepartmanGiderleri();

        // Amounts for the same (code, group) pair are summed, and the description from the first
        // Ekle call for that pair is kept.
        var top = new Dictionary<(string Kod, string Grup), (string Ack, decimal B, decimal A)>();
        void Ekle(string kod, string grup, string ack, decimal borc, decimal alacak)
        {
            // A call with both amounts zero adds nothing and creates no key.
            if (borc == 0 && alacak == 0) return; // boş hesaplar yaratılmasın
            var anahtar = (kod, grup);
            top[anahtar] = top.TryGetValue(anahtar, out var e)
                ? (e.Ack, e.B + borc, e.A + alacak)
                : (ack, borc, alacak);
        }

        foreach (var s in satirlar)
        {
            // In department mode, departments with the same name share one group, and personnel
            // without a department go to the empty group.
            var grupKodu = detay switch { 1 => s.Departman, 2 => s.PersonelId.ToString(), _ => "" };
            var grupAdi = detay switch
            {
                1 => donemAdi + " bordro — " + (s.Departman.Length > 0 ? s.Departman : "departmansız"),
                2 => donemAdi + " bordro — " + s.AdSoyad + (s.SicilNo.Length > 0 ? " (" + s.SicilNo + ")" : ""),
                _ => donemAdi + " bordro",
            };

            // The personnel's department expense code wins when non-empty. Otherwise, including
            // for personnel missing from the lookup, the GIDER setting is used.
            var gider = departman.TryGetValue(s.PersonelId, out var gk) && gk.Length > 0 ? gk : G("GIDER");
            var sgkGider = G("SGKGIDER").Length > 0 ? G("SGKGIDER") : gider;

            var brutEk = 0m;
            // Item types 1 and 2 look up the overtime definition only when KaynakId is positive;
            // other gross types use the extra-payment definition. Both fall back to the expense
            // account.
            foreach (var (_, k) in kalemler.Where(x => x.Item1 == s.PersonelId && IkKalemTip.Brut(x.Item2.Tip)))
            {
                var hesap = k.Tip is 1 or 2
                    ? (k.KaynakId > 0 && mesai.TryGetValue(k.KaynakId, out var mk) && mk.Length > 0 ? mk : gider)
                    : (ekOdeme.TryGetValue(k.KaynakId, out var ek) && ek.Length > 0 ? ek : gider);
                Ekle(hesap, grupKodu, grupAdi, k.Tutar, 0);
                brutEk += k.Tutar;
            }

            // Ücret = brüt − mesai/ek gelir kalemleri
            var ucret = s["TOPLAMBRUT"] - brutEk;
            // Only the gross left after the items goes to the expense account. Example: TOPLAMBRUT
            // 30000, overtime 2000 and bonus 1000 give a debit of 27000. If the items exceed the
            // gross, the debit is negative and nets toward the credit side later.
            if (ucret != 0) Ekle(gider, grupKodu, grupAdi, ucret, 0);

            // With a TESVIK account set, the full employer cost is debited and the incentive is
            // credited to that account. Without one, the incentive lowers the employer debit.
            // Example: employer 5000, unemployment 600, incentive 1000 gives a debit of 4600, or
            // 5600 plus a 1000 credit. The SGK payable credit subtracts the incentive in both
            // cases.
            var teSvik = s["TESVIK"];
            var tesvikGelir = G("TESVIK").Length > 0;
            Ekle(sgkGider, grupKodu, grupAdi + " — işveren SGK",
                s["SGKISVEREN"] + s["ISSIZLIKISVEREN"] - (tesvikGelir ? 0 : teSvik), 0);

            var personelBorc = G("PERSONELBORC");
            // Example: prefix "335.01." and sicil "123" give "335.01.123". Personnel without a
            // sicil number stay on the main account.
            if (detay == 2 && G("PERSONELONEK").Length > 0 && s.SicilNo.Length > 0)
                personelBorc = G("PERSONELONEK") + s.SicilNo;
            Ekle(personelBorc, grupKodu, grupAdi, 0, s["ELEGECEN"]);
            Ekle(G("GV"), grupKodu, grupAdi + " — gelir vergisi", 0, s["GV"]);
            Ekle(G("DV"), grupKodu, grupAdi + " — damga vergisi", 0, s["DV"]);
            Ekle(G("SGK"), grupKodu, grupAdi + " — SGK primleri", 0,
                s["SGKISCI"] + s["ISSIZLIKISCI"] + s["SGKISVEREN"] + s["ISSIZLIKISVEREN"] - teSvik);
            if (tesvikGelir) Ekle(G("TESVIK"), grupKodu, grupAdi + " — SGK teşviki", 0, teSvik);

            foreach (var (_, k) in kalemler.Where(x => x.Item1 == s.PersonelId && !IkKalemTip.Brut(x.Item2.Tip)))
            {
                var kod = k.Tip switch { 6 => G("AVANS"), 7 => G("ICRA"), 8 => G("BES"),
                                         _ => ekOdeme.TryGetValue(k.KaynakId, out var ek) && ek.Length > 0 ? ek : G("KESINTI") };
                Ekle(kod, grupKodu, grupAdi + " — " + k.TipAdi.ToLower(CultureInfo.GetCultureInfo("tr-TR")), 0, k.Tutar);
            }
        }

        // PERSONELBORC is added so the fallback target of the roll-up below is resolved even when
        // no key uses it yet.
        var hesaplar = Hesaplar(top.Keys.Select(k => k.Kod).Append(G("PERSONELBORC")));

        // Personel bazında detayda önekli alt hesap muhasebede yoksa tutar ana personel borç hesabına aktarılır.
        if (detay == 2 && G("PERSONELONEK").Length > 0)
        {
            // ToList is needed because top is modified inside the loop. A moved amount is added to
            // any existing main-account key for the same group, keeping that key's description.
            foreach (var k in top.Keys.Where(k => k.Kod.StartsWith(G("PERSONELONEK")) && !hesaplar.ContainsKey(k.Kod)).ToList())
            {
                var v = top[k];
                top.Remove(k);
                var ana = (G("PERSONELBORC"), k.Grup);
                top[ana] = top.TryGetValue(ana, out var a) ? (a.Ack, a.B + v.B, a.A + v.A) : v;
            }
        }

        // This runs after the roll-up, so unopened personnel sub-accounts are not reported. Empty
        // codes are shown as one placeholder text, and Distinct here is case-sensitive.
        eksikler = top.Keys.Select(k => k.Kod)
                      .Where(k => k.Length == 0 || !hesaplar.ContainsKey(k))
                      .Distinct().Select(k => k.Length == 0 ? "(boş hesap kodu — Muhasebe Ayarları)" : k).ToList();

        var liste = new List<IkMuhasebeSatir>();
        // Keys with any debit come first, then they are ordered by code and group. Each key is
        // netted and rounded to two decimals: debit 500 with credit 1200 becomes a single 700
        // credit line. Keys netting to zero are skipped.
        foreach (var ((kod, grup), (ack, bor, alac)) in
                 top.OrderBy(k => k.Value.B > 0 ? 0 : 1).ThenBy(k => k.Key.Kod).ThenBy(k => k.Key.Grup))
        {
            var fark = Math.Round(bor - alac, 2, MidpointRounding.AwayFromZero);
            if (fark == 0) continue;
            hesaplar.TryGetValue(kod, out var h);
            liste.Add(new IkMuhasebeSatir
            {
                HesapKodu = kod, HesapId = h.Id, HesapAdi = h.Ad ?? "", Aciklama = ack,
                Borc = fark > 0 ? fark : 0, Alacak = fark < 0 ? -fark : 0,
            });
        }
        return liste;
    }

    /// <summary>
    /// The left join returns an empty code for personnel without a department.
    /// </summary>
    private static Dictionary<int, string> DepartmanGiderleri() =>
        SpHelper.SorguTablo(
            @"SELECT P.IK_PERSONELID, LTRIM(RTRIM(ISNULL(D.GIDERHESAPKODU,''))) KOD FROM IK_PERSONEL P WITH (NOLOCK)
              LEFT JOIN IK_DEPARTMAN D WITH (NOLOCK) ON D.IK_DEPARTMANID=P.DEPARTMANID AND D.FIRMAID=P.FIRMAID
              WHERE P.FIRMAID=@F", ("@F", FirmaId)).Rows.Cast<DataRow>()
           .ToDictionary(r => DrUzanti.Tam(r, "IK_PERSONELID"), r => DrUzanti.Str(r, "KOD"));

    /// <summary>Fiş varsa (fişid, fisno); yoksa null.</summary>
    public static (int FisId, string FisNo)? MevcutFis(IkBordroBaslik b)
    {
        // Only a voucher not marked deleted counts, so deleting the voucher in accounting makes
        // this null again and allows a new voucher.
        var d = SpHelper.SorguTablo(
            @"SELECT F.FISID, ISNULL(F.FISNO,'') FISNO FROM IK_BORDRO B WITH (NOLOCK)
              JOIN MUH_FIS F WITH (NOLOCK) ON F.FISID=B.MUHFISID AND F.FIRMAID=B.FIRMAID AND ISNULL(F.SIL,0)=0
              WHERE B.IK_BORDROID=@B AND B.FIRMAID=@F", ("@B", b.Id), ("@F", FirmaId));
        return d.Rows.Count == 0 ? null : (DrUzanti.Tam(d.Rows[0], "FISID"), DrUzanti.Str(d.Rows[0], "FISNO").Trim());
    }

    public static (int FisId, string FisNo) FisKes(IkBordroBaslik b, int detay, DateTime tarih, string aciklama, string donemAdi)
    {
        // The guards run in order: approval, no live voucher, no missing accounts, then equal
        // debit and credit totals of the rounded lines.
        if (!b.Onayli) throw new Exception("Muhasebe fişi yalnız ONAYLI bordrodan kesilir.");
        if (MevcutFis(b) is { } mevcut) throw new Exception("Bu bordronun muhasebe fişi zaten var (Fiş No " + mevcut.FisNo + ") — yenisi için önce o fişi Muhasebe Fişleri ekranından silin.");

        var satirlar = Satirlar(b, detay, donemAdi, out var eksikler);
        if (eksikler.Count > 0)
            throw new Exception("Muhasebede bulunamayan hesap kodları:\n" + string.Join("\n", eksikler) +
                                "\n\nHesapları açın ya da Muhasebe Ayarları'nı düzeltin.");
        var borc = satirlar.Sum(s => s.Borc);
        var alacak = satirlar.Sum(s => s.Alacak);
        if (borc != alacak) throw new Exception($"Fiş dengesiz (borç {borc:N2}, alacak {alacak:N2}) — bordroyu yeniden hesaplayıp onaylayın.");

        // BelgeNo pads the month to two digits. The voucher is written with the payroll id and
        // EntKaynak, which mark it as a payroll voucher.
        var fisId = MuhasebeFisAktarServis.Yaz(new MuhasebeFisBaslik
        {
            FisTurId = 41,
            Tarih = tarih.Date,
            BelgeNo = $"BORDRO {b.Ay:00}/{b.Yil}",
            Aciklama = aciklama,
            Satirlar = satirlar.Select(s => new MuhasebeFisSatir
            {
                HesapId = s.HesapId, HesapKodu = s.HesapKodu, Aciklama = s.Aciklama,
                Borc = s.Borc, Alacak = s.Alacak,
            }).ToList(),
        }, b.Id, EntKaynak);

        // Aynı bordrodan ikinci fiş çıkmasın
        SpHelper.SorguCalistir("UPDATE IK_BORDRO SET MUHFISID=@M WHERE IK_BORDROID=@B AND FIRMAID=@F", ("@M", fisId), ("@B", b.Id), ("@F", FirmaId));

        // The returned FisNo is read back through MevcutFis after MUHFISID is set. It is empty if
        // no live voucher is found.
        LogServis.Yaz("IK_BORDRO", "Muhasebe Fişi", $"Bordro {b.Ay:00}/{b.Yil} işyeri {b.IsyeriId} → fiş {fisId}", b.Id);
        return (fisId, MevcutFis(b)?.FisNo ?? "");
    }
}
