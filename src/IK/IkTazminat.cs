/*
 * Computes severance (kıdem), notice (ihbar) and unused-leave pay for a departing employee, saves
 * the result and posts each nonzero amount as a pay item for the exit month. Oner builds an
 * unsaved draft from personnel data, the latest wage movement, dated parameters and fixed
 * allowances, then calls Hesapla for the amounts. Kaydet recalculates, deletes the pay items
 * written by a previous save, writes new ones, and inserts or updates the IK_TAZMINAT row. Liste
 * reads saved rows back with display names, and Sil removes the posted items before soft-deleting
 * the row. Company and user come from the current session.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.IK;

/// <summary>İşten çıkışta kıdem, ihbar ve kullanılmamış izin (YIZINUCR) tazminatı.
/// Çıplak brüt + giydirme ek, çıkış tarihindeki tavan.</summary>
public sealed class IkTazminat
{
    public int Id;
    public int PersonelId;
    public DateTime CikisTarihi = DateTime.Today;
    public string CikisKodu = "";
    public int Yil;
    public int Ay;
    public DateTime? KidemBaslangic;
    public int KidemGun;
    /// <summary>
    /// CiplakBrut is the monthly base gross, GiydirmeEk the fixed allowances added on top, and
    /// KidemTavan the severance ceiling; Hesapla treats a ceiling of zero as no cap.
    /// </summary>
    public decimal CiplakBrut, GiydirmeEk, KidemTavan;
    public bool KidemHak, IhbarHak;
    public decimal KidemEsas, KidemTutar, IhbarHafta, IhbarTutar, IzinGun, IzinTutar;
    /// <summary>
    /// Ids of the pay items written by the last Kaydet, with zero meaning none; Kaydet and Sil
    /// delete the items these point to.
    /// </summary>
    public int KidemKalemId, IhbarKalemId, IzinKalemId;
    public decimal Giydirilmis => CiplakBrut + GiydirmeEk;
    public decimal Toplam => KidemTutar + IhbarTutar + IzinTutar;
    public string Aciklama = "";

    /// <summary>
    /// Uses 365-day years and 30-day months, e.g. 800 days gives 2 yıl 2 ay 10 gün (800/365=2,
    /// remainder 70, 70/30=2, 70%30=10).
    /// </summary>
    public string KidemSure => $"{KidemGun / 365} yıl {(KidemGun % 365) / 30} ay {(KidemGun % 365) % 30} gün";

    // Gösterim alanları
    public string PersonelAdi = "";
    public string SicilNo = "";
    public string DepartmanAdi = "";
}

public static class IkTazminatServis
{
    /// <summary>Ek ödeme tanım kodları.</summary>
    public const string KodKidem = "KIDEM", KodIhbar = "IHBAR", KodIzin = "YIZINUCR";
    /// <summary>Kıdem ödeneğine hak veren ayrılma kodları.</summary>
    public static readonly HashSet<string> KidemKodlari = ["04", "05", "08", "09", "10", "11", "12", "13", "14", "15", "17", "18", "23", "24", "25"];
    /// <summary>İhbar ödeneğine hak veren ayrılma kodları.</summary>
    public static readonly HashSet<string> IhbarKodlari = ["04", "15", "17", "18"];

    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;
    /// <summary>
    /// Rounds half away from zero to two decimals, so 2.345 becomes 2.35.
    /// </summary>
    private static decimal R(decimal d) => Math.Round(d, 2, MidpointRounding.AwayFromZero);
    private static DateTime? Tarih(DataRow r, string kol) => r[kol] is DBNull ? null : Convert.ToDateTime(r[kol]);

    /// <summary>İhbar süresi (hafta) — çalışma gün sayısına göre.</summary>
    public static decimal IhbarHaftasi(int gun) => gun < 182 ? 2 : gun < 548 ? 4 : gun < 1095 ? 6 : 8;

    /// <summary>Çıkış tarihine göre taslak: brüt, kıdem, ihbar ve izin hesabı — kaydedilmez.</summary>
    public static IkTazminat Oner(int personelId, DateTime cikis, string cikisKodu)
    {
        // The draft exposes wages, so the wage-view permission is checked before anything is read.
        if (!IkYetki.Al().UcretGor) throw new Exception("Tazminat hesabı için İK “Ücret” yetkisi gerekir.");
        var p = IkServis.PersonelGetir(personelId) ?? throw new Exception("Personel bulunamadı.");
        var x = new IkTazminat
        {
            PersonelId = p.Id, PersonelAdi = p.AdSoyad, SicilNo = p.SicilNo, DepartmanAdi = p.DepartmanAdi,
            CikisTarihi = cikis.Date, CikisKodu = cikisKodu, Yil = cikis.Year, Ay = cikis.Month
        };
        // After an earlier severance payment, seniority restarts the day after that payment;
        // otherwise the card's seniority start is used, falling back to the hire date.
        x.KidemBaslangic = p.OncekiKidemOdemeTarihi.HasValue ? p.OncekiKidemOdemeTarihi.Value.AddDays(1)
            : (p.KidemBaslangic ?? p.IseGirisTarihi);
        // Inclusive day count, so both the start and exit days are counted, plus any days carried
        // over from earlier service. A start of 1 January and an exit of 31 December in a non-leap
        // year gives 365. A start after the exit clamps to 0, and no start date gives 0.
        x.KidemGun = x.KidemBaslangic.HasValue ? Math.Max(0, (int)(cikis.Date - x.KidemBaslangic.Value.Date).TotalDays + 1) + Math.Max(0, p.OncekiKidemGun) : 0;
        // Actual service since hiring, used only for notice weeks, so an earlier severance payment
        // does not shorten it; without a hire date the seniority days are used instead.
        int calismaGun = p.IseGirisTarihi.HasValue ? Math.Max(0, (int)(cikis.Date - p.IseGirisTarihi.Value.Date).TotalDays + 1) : x.KidemGun;

        var prm = IkTanimServis.Parametre(cikis);
        // With no parameter set for the date, the ceiling becomes 0, which Hesapla reads as
        // uncapped.
        x.KidemTavan = prm?["KIDEMTAVAN"] ?? 0;
        x.CiplakBrut = CiplakBrut(p, cikis, prm);
        // Giydirme — çıkış tarihinde geçerli sabit ek ödeme kalemlerinin toplamı.
        x.GiydirmeEk = IkBordroServis.SabitKalemler(p.Id, false)
            .Where(s => s.KalemTur == 0 && s.Hesaplama == 0 && s.HesapSekli == 0
                        && (s.Baslangic == null || s.Baslangic <= cikis) && (s.Bitis == null || s.Bitis >= cikis))
            .Sum(s => s.Tutar);
        // Severance requires a full year of seniority and an eligible exit code; notice depends
        // only on the code.
        x.KidemHak = x.KidemGun >= 365 && KidemKodlari.Contains(cikisKodu);
        x.IhbarHak = IhbarKodlari.Contains(cikisKodu);
        // Under 182 days gives 2 weeks, under 548 gives 4, under 1095 gives 6, otherwise 8; 600
        // days gives 6 weeks.
        x.IhbarHafta = IhbarHaftasi(calismaGun);
        // A missing or negative leave balance counts as zero days.
        x.IzinGun = Math.Max(0, IkIzinServis.Bakiye(p.Id)?.Kalan ?? 0);
        Hesapla(x);
        return x;
    }

    /// <summary>Çıplak brüt — tarihe kadarki son ücret hareketi, yoksa personel kartındaki ücret;
    /// günlük/saatlik ücret aylığa çevrilir, net ücret brütlenir.</summary>
    private static decimal CiplakBrut(IkPersonel p, DateTime tarih, IkBordroParametre prm)
    {
        // Picks the newest type-3 movement carrying a wage on or before the date; on equal dates
        // the highest id wins.
        var h = SpHelper.SorguTablo(
            @"SELECT TOP 1 UCRET, ISNULL(UCRETTIPI,0) UT, ISNULL(UCRETBRUTNET,0) UBN FROM IK_PERSONEL_HAREKET WITH (NOLOCK)
              WHERE FIRMAID=@F AND PERSONELID=@P AND TIP=3 AND ISNULL(SIL,0)=0 AND UCRET IS NOT NULL AND TARIH<=@T
              ORDER BY TARIH DESC, IK_PERSONEL_HAREKETID DESC",
            ("@F", FirmaId), ("@P", p.Id), ("@T", tarih.Date));
        // Card values are the fallback when no such movement exists.
        decimal ucret = p.Ucret; int tip = p.UcretTipi; int bn = p.UcretBrutNet;
        if (h.Rows.Count > 0)
        {
            ucret = h.Rows[0].Ondalik("UCRET"); tip = h.Rows[0].Tam("UT"); bn = h.Rows[0].Tam("UBN");
        }
        // Daily working hours come from the parameters, defaulting to 7.5 when missing or not
        // positive.
        decimal s = prm != null && prm["GUNLUKSAAT"] > 0 ? prm["GUNLUKSAAT"] : 7.5m;
        // Type 1 is a daily wage times 30, type 2 an hourly wage times daily hours times 30,
        // anything else is already monthly; 100 per hour at 7.5 hours gives 22,500.
        decimal br = tip switch { 1 => ucret * 30, 2 => ucret * s * 30, _ => ucret };
        // A net wage is grossed up by simulating payroll for the month of the date; insurance type
        // falls back to 1. Without parameters the amount is left as entered.
        if (bn == 1 && br > 0 && prm != null)
        {
            var donem = new DateTime(tarih.Year, tarih.Month, 1);
            br = IkBordroServis.Simule(donem, br, true, p.SigortaTuru > 0 ? p.SigortaTuru : 1, 0m, 0m, 30m, 0)["BRUTUCRET"];
        }
        return R(br);
    }

    public static void Hesapla(IkTazminat x)
    {
        decimal giydirilmis = x.Giydirilmis;
        // The severance base is the dressed wage, capped by the ceiling only when one is set.
        x.KidemEsas = x.KidemTavan > 0 ? Math.Min(giydirilmis, x.KidemTavan) : giydirilmis;
        // Base 30,000 over 730 days gives 30,000 × 730 / 365 = 60,000.
        x.KidemTutar = x.KidemHak ? R(x.KidemEsas * x.KidemGun / 365m) : 0;
        // Daily dressed wage times notice days: 30,000 / 30 × 4 weeks × 7 = 28,000.
        x.IhbarTutar = x.IhbarHak ? R(giydirilmis / 30m * x.IhbarHafta * 7) : 0;
        // Leave pay uses the bare gross without allowances and does not depend on the exit code.
        x.IzinTutar = R(x.CiplakBrut / 30m * x.IzinGun);
    }

    public static List<IkTazminat> Liste(int yil, bool silinen = false)
    {
        // Year 0 lists all years; silinen switches to soft-deleted rows. The name columns come
        // from left joins, so a missing person or department yields empty strings.
        var dt = SpHelper.SorguTablo($@"SELECT X.*, LTRIM(ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) PERAD, ISNULL(P.SICILNO,'') SICIL, ISNULL(D.ADI,'') DEP
               FROM IK_TAZMINAT X WITH (NOLOCK)
               LEFT JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=X.PERSONELID AND P.FIRMAID=X.FIRMAID
               LEFT JOIN IK_DEPARTMAN D WITH (NOLOCK) ON D.IK_DEPARTMANID=P.DEPARTMANID AND D.FIRMAID=P.FIRMAID
               WHERE X.FIRMAID=@F AND {(silinen ? "ISNULL(X.SIL,0)<>0" : "ISNULL(X.SIL,0)=0")} {(yil > 0 ? "AND X.YIL=@Y" : "")}
               ORDER BY X.CIKISTARIHI DESC", ("@F", FirmaId), ("@Y", yil));
        return dt.Rows.Cast<DataRow>().Select(r => new IkTazminat
        {
            Id = r.Tam("IK_TAZMINATID"), PersonelId = r.Tam("PERSONELID"), CikisTarihi = Convert.ToDateTime(r["CIKISTARIHI"]),
            CikisKodu = r.Str("CIKISKODU"), Yil = r.Tam("YIL"), Ay = r.Tam("AY"), KidemBaslangic = Tarih(r, "KIDEMBASLANGIC"),
            KidemGun = r.Tam("KIDEMGUN"), CiplakBrut = r.Ondalik("CIPLAKBRUT"), GiydirmeEk = r.Ondalik("GIYDIRMEEK"),
            KidemTavan = r.Ondalik("KIDEMTAVAN"), KidemHak = r.Bool("KIDEMHAK"), KidemEsas = r.Ondalik("KIDEMESAS"),
            KidemTutar = r.Ondalik("KIDEMTUTAR"), IhbarHak = r.Bool("IHBARHAK"), IhbarHafta = r.Ondalik("IHBARHAFTA"),
            IhbarTutar = r.Ondalik("IHBARTUTAR"), IzinGun = r.Ondalik("IZINGUN"), IzinTutar = r.Ondalik("IZINTUTAR"),
            KidemKalemId = r.Tam("KIDEMKALEMID"), IhbarKalemId = r.Tam("IHBARKALEMID"), IzinKalemId = r.Tam("IZINKALEMID"),
            Aciklama = r.Str("ACIKLAMA"), PersonelAdi = r.Str("PERAD"), SicilNo = r.Str("SICIL"), DepartmanAdi = r.Str("DEP")
        }).ToList();
    }

    public static int Kaydet(IkTazminat x)
    {
        if (!IkYetki.Al().UcretGor) throw new Exception("Tazminat için İK “Ücret” yetkisi gerekir.");
        if (x.PersonelId <= 0) throw new Exception("Personel seçin.");
        // Recomputing here keeps stored amounts consistent with any inputs edited after the draft.
        Hesapla(x);
        var tanimlar = IkTanimServis.EkOdemeler(KayitDurum.Aktif);
        // Returns 0 for a non-positive amount so no item is written; otherwise it looks up the
        // active definition by code, ignoring case, and throws if it is absent.
        int Tanim(string kod, decimal tutar) => tutar <= 0 ? 0
            : tanimlar.FirstOrDefault(k => k.Kodu.Equals(kod, StringComparison.OrdinalIgnoreCase))?.Id
              ?? throw new Exception($"Ek Ödeme tanımlarında “{kod}” yok — Bordro Tanımları → Ek Ödeme / Kesinti → Merkezden Güncelle.");
        int Yaz(int tanim, decimal tutar, string ad) => tanim <= 0 ? 0 : IkBordroServis.DonemKaydet(new IkPersonelKalem
        {
            Yil = x.Yil, Ay = x.Ay, PersonelId = x.PersonelId, EkOdemeId = tanim,
            Tutar = tutar, PersonelAdi = x.PersonelAdi, KalemAdi = ad, Aciklama = $"İşten çıkış {x.CikisTarihi:dd.MM.yyyy}"
        });
        // All three definitions are resolved before old items are deleted, so a missing definition
        // aborts the save without touching existing pay items.
        int kK = Tanim(KodKidem, x.KidemTutar), kI = Tanim(KodIhbar, x.IhbarTutar), kZ = Tanim(KodIzin, x.IzinTutar);
        // yeniden kaydederken bir önceki hesabın otomatik kalemleri temizlenir
        foreach (int k in new[] { x.KidemKalemId, x.IhbarKalemId, x.IzinKalemId }.Where(i => i > 0))
            IkBordroServis.DonemSil(new IkPersonelKalem { Id = k, PersonelId = x.PersonelId, Yil = x.Yil, Ay = x.Ay, PersonelAdi = x.PersonelAdi, KalemAdi = "tazminat" });
        // Yaz returns 0 when no definition was resolved, so an amount that dropped to zero also
        // clears its stored item id.
        x.KidemKalemId = Yaz(kK, x.KidemTutar, "Kıdem Tazminatı");
        x.IhbarKalemId = Yaz(kI, x.IhbarTutar, "İhbar Tazminatı");
        x.IzinKalemId = Yaz(kZ, x.IzinTutar, "Kullanılmayan İzin Ücreti");

        // Zero item ids are stored as NULL rather than 0.
        object N(int i) => i > 0 ? i : (object)DBNull.Value;
        var ps = new (string, object)[] {
            ("@P", x.PersonelId), ("@CT", x.CikisTarihi.Date), ("@CK", x.CikisKodu.Length > 0 ? x.CikisKodu : DBNull.Value),
            ("@Y", x.Yil), ("@A", x.Ay), ("@KB", (object?)x.KidemBaslangic?.Date ?? DBNull.Value), ("@KG", x.KidemGun),
            ("@CB", x.CiplakBrut), ("@GE", x.GiydirmeEk), ("@GI", x.Giydirilmis), ("@KT", x.KidemTavan),
            ("@KH", x.KidemHak), ("@KE", x.KidemEsas), ("@KTU", x.KidemTutar), ("@IH", x.IhbarHak), ("@IHH", x.IhbarHafta),
            ("@IHT", x.IhbarTutar), ("@IZG", x.IzinGun), ("@IZT", x.IzinTutar), ("@K1", N(x.KidemKalemId)), ("@K2", N(x.IhbarKalemId)),
            ("@K3", N(x.IzinKalemId)), ("@ACK", x.Aciklama.Trim().Length > 0 ? x.Aciklama.Trim() : DBNull.Value),
            ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id)
        };
        // A new record is inserted, and SCOPE_IDENTITY returns its id into x.Id.
        if (x.Id <= 0)
        {
            const string sqlE =
                @"INSERT INTO IK_TAZMINAT (FIRMAID, PERSONELID, CIKISTARIHI, CIKISKODU, YIL, AY, KIDEMBASLANGIC, KIDEMGUN, CIPLAKBRUT, GIYDIRMEEK,
                                          GIYDIRILMIS, KIDEMTAVAN, KIDEMHAK, KIDEMESAS, KIDEMTUTAR, IHBARHAK, IHBARHAFTA, IHBARTUTAR, IZINGUN, IZINTUTAR,
                                          KIDEMKALEMID, IHBARKALEMID, IZINKALEMID, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @CT, @CK, @Y, @A, @KB, @KG, @CB, @GE, @GI, @KT, @KH, @KE, @KTU, @IH, @IHH, @IHT, @IZG, @IZT, @K1, @K2, @K3, @ACK,
                          0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)";
            x.Id = Convert.ToInt32(SpHelper.Skaler(sqlE, ps));
            LogServis.Ekle("IK_TAZMINAT", x.Id, $"Tazminat Hesabı Eklendi {'\\'} {x.PersonelAdi} {'\\'} {x.Toplam:N2}" );
        }
        else
        {
            const string sqlG = @"UPDATE IK_TAZMINAT SET PERSONELID=@P, CIKISTARIHI=@CT, CIKISKODU=@CK, YIL=@Y, AY=@A, KIDEMBASLANGIC=@KB, KIDEMGUN=@KG, CIPLAKBRUT=@CB,
                     GIYDIRMEEK=@GE, GIYDIRILMIS=@GI, KIDEMTAVAN=@KT, KIDEMHAK=@KH, KIDEMESAS=@KE, KIDEMTUTAR=@KTU, IHBARHAK=@IH, IHBARHAFTA=@IHH,
                     IHBARTUTAR=@IHT, IZINGUN=@IZG, IZINTUTAR=@IZT, KIDEMKALEMID=@K1, IHBARKALEMID=@K2, IZINKALEMID=@K3, ACIKLAMA=@ACK,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_TAZMINATID=@ID AND FIRMAID=@F";
            // Captures the row before the update so the change log can compare old and new values.
            var eski = LogServis.Izle("IK_TAZMINAT", "IK_TAZMINATID", x.Id);
            SpHelper.SorguCalistir(sqlG, ps);
            eski.DuzeltLogla(null);
        }
        return x.Id;
    }

    public static void Sil(IkTazminat x)
    {
        foreach (int k in new[] { x.KidemKalemId, x.IhbarKalemId, x.IzinKalemId }.Where(i => i > 0))
            IkBordroServis.DonemSil(new IkPersonelKalem { Id = k, PersonelId = x.PersonelId, Yil = x.Yil, Ay = x.Ay, PersonelAdi = x.PersonelAdi, KalemAdi = "tazminat" });
        // The row is marked with SIL=-2 instead of being deleted, which Liste with silinen set
        // still returns.
        SpHelper.SorguCalistir("UPDATE IK_TAZMINAT SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_TAZMINATID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_TAZMINAT", x.Id, "Tazminat Hesabı Silindi " + '\\' + " " + x.PersonelAdi);
    }
}
