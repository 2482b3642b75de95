/*
 * Stores and reads leave data for the session's firm: leave types, leave requests with their
 * approval states, annual leave accrual rows and per-person balances, all through SQL on the IK_
 * tables. Day counts come from GunTipleri, which merges the shift plan and the public holiday
 * calendar, and GunHesapla, which turns that into a day total and a return-to-work date. A request
 * is saved in status 1 and then moved through DurumYaz: Onayla goes 1→2→3, Reddet sets 8 and
 * IptalEt sets 9. HakedisleriYaz writes the missing yearly accrual rows, and Bakiyeler sums
 * accruals against approved and pending annual-leave days. Every query is scoped by the session's
 * FirmaId, deletions set SIL=-2 rather than removing rows, and _hakedisFirma records which firm's
 * accruals have already been written.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.IK;

/// <summary>
/// İzin türleri, izin talepleri, onay akışı, yıllık izin hakedişleri ve bakiyeleri.
/// </summary>
public static class IkIzinServis
{
    /// <summary>Merkezden gelen bir kayıt firmada değiştirildiğinde işaretlenir.</summary>
    private const string FirmaDegistiSet =
        "FIRMADEGISTI = CASE WHEN MERKEZID IS NULL THEN NULL ELSE 1 END";
    /// <summary>
    /// Shared SELECT for leave rows; the personnel join is inner, so a leave whose personnel row is
    /// missing is not returned. The four NOVAUSER joins supply the names of the manager approver,
    /// the HR approver, the rejecter and the creator, which IzinOku reads.
    /// </summary>
    private const string IzinSelect = @"
        SELECT Z.*, LTRIM(ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) PERSONELADI, ISNULL(P.SICILNO,'') SICILNO,
               ISNULL(D.ADI,'') DEPARTMANADI, ISNULL(I.ADI,'') ISYERIADI, ISNULL(T.ADI,'') TURADI,
               ISNULL(T.YILLIKIZIN,0) TYILLIK, ISNULL(T.UCRETLI,0) TUCRETLI, ISNULL(T.SAATLIK,0) TSAATLIK,
               LTRIM(ISNULL(V.ADI,'')+' '+ISNULL(V.SOYADI,'')) VEKILADI,
               ISNULL(U1.ADSOYAD,'') YONETICIONAYLAYAN, ISNULL(U2.ADSOYAD,'') IKONAYLAYAN, ISNULL(U3.ADSOYAD,'') REDDEDEN,
               ISNULL(U4.ADSOYAD,'') GIREN
        FROM IK_IZIN Z WITH (NOLOCK)
        JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=Z.PERSONELID
        LEFT JOIN IK_DEPARTMAN D WITH (NOLOCK) ON D.IK_DEPARTMANID=P.DEPARTMANID
        LEFT JOIN IK_ISYERI I WITH (NOLOCK) ON I.IK_ISYERIID=P.ISYERIID
        LEFT JOIN IK_IZINTURU T WITH (NOLOCK) ON T.IK_IZINTURUID=Z.IZINTURUID
        LEFT JOIN IK_PERSONEL V WITH (NOLOCK) ON V.IK_PERSONELID=Z.VEKILPERSONELID
        LEFT JOIN NOVAUSER U1 WITH (NOLOCK) ON U1.NOVAUSERID=Z.YONETICIONAYUSERID
        LEFT JOIN NOVAUSER U2 WITH (NOLOCK) ON U2.NOVAUSERID=Z.IKONAYUSERID
        LEFT JOIN NOVAUSER U3 WITH (NOLOCK) ON U3.NOVAUSERID=Z.RETUSERID
        LEFT JOIN NOVAUSER U4 WITH (NOLOCK) ON U4.NOVAUSERID=Z.ADD_USERID";
    /// <summary>
    /// Read from the session on every access, so every query follows whichever firm and user are
    /// logged in at call time.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Treats null as empty, trims, then cuts to at most n characters; for example, Kirp("  abcd ",
    /// 2) gives "ab".
    /// </summary>
    private static string Kirp(string s, int n)
    {
        s = (s ?? "").Trim();
        return s.Length > n ? s[..n] : s;
    }

    /// <summary>
    /// A string that is empty after trimming is stored as SQL NULL instead of "".
    /// </summary>
    private static object NulStr(string s, int n) => Kirp(s, n) is { Length: > 0 } v ? v : DBNull.Value;
    /// <summary>
    /// Ids of zero or below mean "not chosen" and are written as SQL NULL.
    /// </summary>
    private static object Nul(int id) => id <= 0 ? DBNull.Value : id;

    /// <summary>
    /// Returns null both when the column is missing from the row and when its value is DBNull.
    /// </summary>
    private static DateTime? Tarih(DataRow r, string kol) =>
        r.Table.Columns.Contains(kol) && r[kol] is not DBNull ? Convert.ToDateTime(r[kol]) : null;

    // ── İZİN TÜRLERİ ──────────────────────────────────────────

    public static List<IkIzinTuru> Turler(KayitDurum durum = KayitDurum.Aktif) => SpHelper.SorguTablo(
        $"SELECT * FROM IK_IZINTURU WITH (NOLOCK) WHERE FIRMAID=@F AND {TanimServis.SilKosul(durum)} ORDER BY ISNULL(SIRA,999), ADI",
        ("@F", FirmaId)).Rows.Cast<DataRow>().Select(r => new IkIzinTuru
    {
        Id = DrUzanti.Tam(r, "IK_IZINTURUID"), MerkezId = DrUzanti.Tam(r, "MERKEZID"),
        FirmaDegisti = DrUzanti.Bool(r, "FIRMADEGISTI"),
        Kodu = DrUzanti.Str(r, "KODU"), Adi = DrUzanti.Str(r, "ADI"),
        Ucretli = DrUzanti.Bool(r, "UCRETLI"), YillikIzin = DrUzanti.Bool(r, "YILLIKIZIN"),
        SgkEksikGunKodu = DrUzanti.Str(r, "SGKEKSIKGUNKODU"), VarsayilanGun = DrUzanti.Ondalik(r, "VARSAYILANGUN"),
        BelgeZorunlu = DrUzanti.Bool(r, "BELGEZORUNLU"), HaftaTatiliSayilir = DrUzanti.Bool(r, "HAFTATATILISAYILIR"),
        Saatlik = DrUzanti.Bool(r, "SAATLIK"), Renk = DrUzanti.Tam(r, "RENK"), Sira = DrUzanti.Tam(r, "SIRA"),
        Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
    }).ToList();

    /// <summary>
    /// Inserts when Id &lt;= 0, otherwise updates; returns the record id either way.
    /// </summary>
    public static int TurKaydet(IkIzinTuru x)
    {
        // Truncates to 10 characters before upper-casing with Turkish culture, so the duplicate
        // check and the stored value use the same form.
        var kod = Kirp(x.Kodu, 10).ToUpper(Tr);
        if (kod.Length == 0) throw new Exception("Kod boş olamaz.");
        if (Kirp(x.Adi, 100).Length == 0) throw new Exception("Ad boş olamaz.");
        // The duplicate check ignores soft-deleted types and the record being edited, so saving a
        // type with its own code passes.
        if (Convert.ToInt32(SpHelper.Skaler(
            "SELECT COUNT(*) FROM IK_IZINTURU WITH (NOLOCK) WHERE FIRMAID=@F AND KODU=@K AND ISNULL(SIL,0)=0 AND IK_IZINTURUID<>@ID",
            ("@F", FirmaId), ("@K", kod), ("@ID", x.Id))) > 0)
            throw new Exception($"“{kod}” kodu zaten kullanılıyor.");

        var p = new[]
        {
            ("@KOD", (object)kod), ("@AD", Kirp(x.Adi, 100)), ("@UCR", x.Ucretli), ("@YIL", x.YillikIzin),
            ("@EKS", NulStr(x.SgkEksikGunKodu, 5)), ("@GUN", x.VarsayilanGun), ("@BEL", x.BelgeZorunlu),
            ("@HT", x.HaftaTatiliSayilir), ("@SAAT", x.Saatlik), ("@RENK", x.Renk), ("@S", x.Sira),
            ("@ACK", NulStr(x.Aciklama, 250)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id)
        };
        // The IDENTITY of the new row comes back from SCOPE_IDENTITY in the same batch.
        if (x.Id <= 0)
        {
            var id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_IZINTURU (FIRMAID, KODU, ADI, UCRETLI, YILLIKIZIN, SGKEKSIKGUNKODU, VARSAYILANGUN, BELGEZORUNLU, HAFTATATILISAYILIR,
                                          SAATLIK, RENK, SIRA, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @KOD, @AD, @UCR, @YIL, @EKS, @GUN, @BEL, @HT, @SAAT, @RENK, @S, @ACK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_IZINTURU", id, $"İzin Türü Eklendi \\ {kod}");
            return id;
        }
        // The change watcher is created before the UPDATE and DuzeltLogla is called after it, so
        // this order has to stay.
        var izle = LogServis.Izle("IK_IZINTURU", "IK_IZINTURUID", x.Id);
        // Unlike the insert, an update also applies FirmaDegistiSet, which flags rows that came
        // from the head office once the firm edits them.
        SpHelper.SorguCalistir(@"UPDATE IK_IZINTURU SET KODU=@KOD, ADI=@AD, UCRETLI=@UCR, YILLIKIZIN=@YIL, SGKEKSIKGUNKODU=@EKS, VARSAYILANGUN=@GUN,
                      BELGEZORUNLU=@BEL, HAFTATATILISAYILIR=@HT, SAATLIK=@SAAT, RENK=@RENK, SIRA=@S, ACIKLAMA=@ACK, " + FirmaDegistiSet + ", " + @"
                      EDIT_DATE=GETDATE(), EDIT_USERID=@U
               WHERE IK_IZINTURUID=@ID AND FIRMAID=@F", p);
        izle.DuzeltLogla();
        return x.Id;
    }

    /// <summary>
    /// Refuses when any non-deleted leave still uses the type; otherwise soft-deletes with SIL=-2
    /// and applies the head-office change flag.
    /// </summary>
    public static void TurSil(IkIzinTuru x)
    {
        var kullanan = Convert.ToInt32(SpHelper.Skaler(
            "SELECT COUNT(*) FROM IK_IZIN WITH (NOLOCK) WHERE FIRMAID=@F AND IZINTURUID=@ID AND ISNULL(SIL,0)=0",
            ("@F", FirmaId), ("@ID", x.Id)));
        if (kullanan > 0) throw new Exception("Bu izin türüyle girilmiş izin kayıtları var — silinemez (Pasif yapabilirsiniz).");
        SpHelper.SorguCalistir("UPDATE IK_IZINTURU SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U, " + FirmaDegistiSet + " WHERE IK_IZINTURUID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_IZINTURU", x.Id, $"İzin Türü Silindi \\ {x.Kodu}");
    }

    // ── GÜN HESABI ─────────────────────────────────────────────

    /// <summary>Tarih aralığının gün tipleri (vardiya planı ve resmi tatil takviminden) → tarih-tip sözlüğü.
    /// Planda kayıt olmayan günlerde pazar hafta tatili sayılır.</summary>
    public static Dictionary<DateTime, int> GunTipleri(int personelId, DateTime bas, DateTime bit)
    {
        // Holds one entry for every calendar day from bas to bit inclusive, with an IkGunTipi
        // value.
        var sonuc = new Dictionary<DateTime, int>();
        // 1) Vardiya takvimi — personeli hafta sonu çalıştırıyor olabilir.
        var plan = new Dictionary<DateTime, int>();
        // A failing shift-plan query is swallowed, which leaves plan empty so every day falls back
        // to the Sunday rule.
        try
        {
            foreach (DataRow r in SpHelper.SorguTablo(
                "SELECT TARIH, GUNTIP FROM IK_VARDIYA_PLAN WITH (NOLOCK) WHERE FIRMAID=@F AND PERSONELID=@P AND TARIH BETWEEN @B AND @E",
                ("@F", FirmaId), ("@P", personelId), ("@B", bas.Date), ("@E", bit.Date)).Rows)
                plan[Convert.ToDateTime(r["TARIH"]).Date] = DrUzanti.Tam(r, "GUNTIP");
        }
        catch { /* vardiya planı yoksa — pazar hafta tatili varsayılır */ }
        // 2) Resmi tatil takvimi.
        var resmi = new Dictionary<DateTime, bool>();
        // A failing holiday query is swallowed in the same way, leaving no public holidays.
        try
        {
            foreach (DataRow r in SpHelper.SorguTablo(
                "SELECT TARIH, ISNULL(YARIMGUN,0) YARIMGUN FROM IK_RESMITATIL WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND TARIH BETWEEN @B AND @E",
                ("@F", FirmaId), ("@B", bas.Date), ("@E", bit.Date)).Rows)
                resmi[Convert.ToDateTime(r["TARIH"]).Date] = DrUzanti.Bool(r, "YARIMGUN");
        }
        catch { }
        // Weekly rest wins over a public holiday: a holiday on a rest day stays HaftaTatili.
        // Otherwise a holiday becomes YarimGun or ResmiTatil depending on its YARIMGUN flag, and
        // every other day is Normal. Example with no plan rows: Friday→Normal, Sunday→HaftaTatili.
        for (var t = bas.Date; t <= bit.Date; t = t.AddDays(1))
        {
            // Planda yazılı tip varsa hafta tatili ondan okunur; yoksa pazar hafta tatilidir.
            bool hs = plan.TryGetValue(t, out var p) ? p == (int)IkGunTipi.HaftaTatili : t.DayOfWeek == DayOfWeek.Sunday;
            sonuc[t] = hs ? (int)IkGunTipi.HaftaTatili : resmi.TryGetValue(t, out var yarim) ? (yarim ? (int)IkGunTipi.YarimGun : (int)IkGunTipi.ResmiTatil) : (int)IkGunTipi.Normal;
        }
        return sonuc;
    }

    /// <summary>İzin günü: normal çalışma günleri 1, yarım günler 0,5 sayılır; türde hafta tatili
    /// sayılıyorsa her takvim günü 1 sayılır. Dönüş: (gün, dönüş tarihi = bitişten sonraki ilk iş günü).</summary>
    public static (decimal Gun, DateTime DonusTarihi) GunHesapla(int personelId, DateTime bas, DateTime bit, IkIzinTuru tur)
    {
        // An end date before the start returns zero days with the start date as the return date.
        if ((bit.Date - bas.Date).TotalDays < 0) return (0, bas.Date);
        // Day types are fetched 15 days past the end so the return-date search below can look
        // ahead.
        var tip = GunTipleri(personelId, bas, bit.AddDays(15));
        decimal gun = 0;
        // Without the type flag, Normal counts 1, YarimGun 0.5 and any rest or holiday day 0.
        // Example with no plan and no holidays, Monday to Sunday: six Normal days plus a Sunday at
        // 0 gives 6.
        for (var t = bas.Date; t <= bit.Date; t = t.AddDays(1))
        {
            // Türde hafta tatili ve resmi tatil de sayılıyorsa her gün tam gündür.
            if (tur?.HaftaTatiliSayilir == true) { gun++; continue; }
            // tip always holds t here because the map covers bas to bit+15.
            gun += tip[t] switch { (int)IkGunTipi.Normal => 1, (int)IkGunTipi.YarimGun => 0.5m, _ => 0 };
        }
        // Dönüş: bitişten sonraki ilk hafta tatili / resmi tatil olmayan gün (en çok 15 gün ileri bakılır).
        var d = bit.Date.AddDays(1);
        // Skips forward over rest and full holiday days only; a half day is accepted as the return
        // day. The loop stops after 15 steps or when a day falls outside the fetched range.
        // Example: ending on a Saturday with no plan, Sunday is skipped and Monday is returned.
        for (int i = 0; i < 15 && tip.TryGetValue(d, out var g) && g is (int)IkGunTipi.HaftaTatili or (int)IkGunTipi.ResmiTatil; i++) d = d.AddDays(1);
        return (gun, d);
    }

    // ── İZİN KAYITLARI ─────────────────────────────────────────

    private static IkIzin IzinOku(DataRow r) => new()
    {
        Id = DrUzanti.Tam(r, "IK_IZINID"), PersonelId = DrUzanti.Tam(r, "PERSONELID"),
        IzinTuruId = DrUzanti.Tam(r, "IZINTURUID"), Durum = DrUzanti.Tam(r, "DURUM"),
        VekilPersonelId = DrUzanti.Tam(r, "VEKILPERSONELID"), Baslangic = Convert.ToDateTime(r["BASLANGIC"]),
        Bitis = Convert.ToDateTime(r["BITIS"]), IsBasi = Tarih(r, "ISBASI"),
        YoneticiOnayTarihi = Tarih(r, "YONETICIONAYTARIHI"), IkOnayTarihi = Tarih(r, "IKONAYTARIHI"),
        RetTarihi = Tarih(r, "RETTARIHI"), Gun = DrUzanti.Ondalik(r, "GUN"), Saat = DrUzanti.Ondalik(r, "SAAT"),
        IzinAdresi = DrUzanti.Str(r, "IZINADRESI"), Telefon = DrUzanti.Str(r, "TELEFON"),
        Aciklama = DrUzanti.Str(r, "ACIKLAMA"), RetNedeni = DrUzanti.Str(r, "RETNEDENI"),
        PersonelAdi = DrUzanti.Str(r, "PERSONELADI"), SicilNo = DrUzanti.Str(r, "SICILNO"),
        DepartmanAdi = DrUzanti.Str(r, "DEPARTMANADI"), IsyeriAdi = DrUzanti.Str(r, "ISYERIADI"),
        IzinTuruAdi = DrUzanti.Str(r, "TURADI"), VekilAdi = DrUzanti.Str(r, "VEKILADI"),
        YoneticiOnaylayan = DrUzanti.Str(r, "YONETICIONAYLAYAN"), IkOnaylayan = DrUzanti.Str(r, "IKONAYLAYAN"),
        Reddeden = DrUzanti.Str(r, "REDDEDEN"), Giren = DrUzanti.Str(r, "GIREN"),
        YillikIzin = DrUzanti.Bool(r, "TYILLIK"), Ucretli = DrUzanti.Bool(r, "TUCRETLI"), Saatlik = DrUzanti.Bool(r, "TSAATLIK"),
    };

    /// <summary>
    /// Optional filters are added only when set: durumlar as an IN list of integers, a year matched
    /// against either the start or the end year, and a person. A leave that crosses New Year
    /// therefore appears under both years. silinen switches to rows soft-deleted with SIL=-2.
    /// </summary>
    public static List<IkIzin> Izinler(int[] durumlar = null, int yil = 0, int personelId = 0, bool silinen = false)
    {
        var sarti = new List<string> { "Z.FIRMAID=@F", silinen ? "ISNULL(Z.SIL,0)=-2" : "ISNULL(Z.SIL,0)=0" };
        if (durumlar is { Length: > 0 }) sarti.Add("Z.DURUM IN (" + string.Join(",", durumlar) + ")");
        if (yil > 0) sarti.Add("(YEAR(Z.BASLANGIC)=@Y OR YEAR(Z.BITIS)=@Y)");
        if (personelId > 0) sarti.Add("Z.PERSONELID=@P");
        // @Y and @P are always passed even when their condition is absent. Results are ordered
        // newest start date first.
        return SpHelper.SorguTablo(IzinSelect + " WHERE " + string.Join(" AND ", sarti) +
                                   " ORDER BY Z.BASLANGIC DESC", ("@F", FirmaId), ("@Y", yil), ("@P", personelId))
            .Rows.Cast<DataRow>().Select(IzinOku).ToList();
    }

    /// <summary>
    /// Has no SIL filter, so a soft-deleted leave is still returned; returns null when no row
    /// matches.
    /// </summary>
    public static IkIzin IzinGetir(int id)
    {
        var tablo = SpHelper.SorguTablo(IzinSelect + " WHERE Z.FIRMAID=@F AND Z.IK_IZINID=@ID",
            ("@F", FirmaId), ("@ID", id));
        return tablo.Rows.Count == 0 ? null : IzinOku(tablo.Rows[0]);
    }

    /// <summary>Çakışan izin → açıklama; çakışma yoksa null. Yalnız bekleyen/onaylı izinler sayılır.</summary>
    public static string Cakisma(IkIzin x) => SpHelper.Skaler(
        @"SELECT TOP 1 ISNULL(T.ADI,'') + ' ' + CONVERT(NVARCHAR(10), Z.BASLANGIC, 104) + ' - ' + CONVERT(NVARCHAR(10), Z.BITIS, 104)
              FROM IK_IZIN Z WITH (NOLOCK) LEFT JOIN IK_IZINTURU T WITH (NOLOCK) ON T.IK_IZINTURUID=Z.IZINTURUID
              WHERE Z.FIRMAID=@F AND Z.PERSONELID=@P AND ISNULL(Z.SIL,0)=0 AND Z.DURUM IN (1,2,3) AND Z.IK_IZINID<>@ID
                AND Z.BASLANGIC <= @E AND Z.BITIS >= @B",  // izin tarihleri iki ucu da kapsar
        ("@F", FirmaId), ("@P", x.PersonelId), ("@ID", x.Id), ("@B", x.Baslangic), ("@E", x.Bitis)) as string;

    /// <summary>Yeni talep Bekliyor durumunda kaydedilir; yalnız onay bekleyen talep düzeltilebilir.</summary>
    public static int IzinKaydet(IkIzin x)
    {
        // Gun and Saat are stored as given; nothing here computes them.
        if (x.PersonelId <= 0) throw new Exception("Personel seçin.");
        if (x.IzinTuruId <= 0) throw new Exception("İzin türünü seçin.");
        if (x.Bitis < x.Baslangic) throw new Exception("Bitiş, başlangıçtan önce olamaz.");
        // Before an edit, the current status is reread from the database instead of trusting the
        // caller's copy.
        if (x.Id > 0)
        {
            var mevcut = IzinGetir(x.Id);
            if (mevcut != null && !IkIzinDurum.Bekliyor(mevcut.Durum))
                throw new Exception($"Bu izin “{mevcut.DurumAdi}” durumunda — düzeltilemez.");
        }
        var p = new[]
        {
            ("@P", (object)x.PersonelId), ("@T", x.IzinTuruId), ("@B", x.Baslangic), ("@E", x.Bitis),
            ("@GUN", x.Gun), ("@SAAT", x.Saat), ("@IB", (object)x.IsBasi?.Date ?? DBNull.Value),
            ("@V", Nul(x.VekilPersonelId)), ("@ADR", NulStr(x.IzinAdresi, 250)), ("@TEL", NulStr(x.Telefon, 30)),
            ("@ACK", NulStr(x.Aciklama, 500)), ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id)
        };
        if (x.Id <= 0)
        {
            // New requests are always inserted with DURUM=1.
            var id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_IZIN (FIRMAID, PERSONELID, IZINTURUID, BASLANGIC, BITIS, GUN, SAAT, ISBASI, DURUM, VEKILPERSONELID, IZINADRESI,
                                      TELEFON, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @T, @B, @E, @GUN, @SAAT, @IB, 1, @V, @ADR, @TEL, @ACK, 0, GETDATE(), @U);
                  SELECT CAST(SCOPE_IDENTITY() AS INT)", p));
            LogServis.Ekle("IK_IZIN", id, $"İzin Talebi Eklendi \\ {x.PersonelAdi} \\ {x.Baslangic:dd.MM.yyyy}-{x.Bitis:dd.MM.yyyy}");
            return id;
        }
        var izle = LogServis.Izle("IK_IZIN", "IK_IZINID", x.Id);
        // The UPDATE also requires DURUM IN (1,2), so a row whose status changed after the check
        // above is left untouched.
        SpHelper.SorguCalistir(@"UPDATE IK_IZIN SET PERSONELID=@P, IZINTURUID=@T, BASLANGIC=@B, BITIS=@E, GUN=@GUN, SAAT=@SAAT, ISBASI=@IB, VEKILPERSONELID=@V,
                     IZINADRESI=@ADR, TELEFON=@TEL, ACIKLAMA=@ACK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_IZINID=@ID AND FIRMAID=@F AND DURUM IN (1,2)", p);
        izle.DuzeltLogla();
        return x.Id;
    }

    /// <summary>Onay zinciri: Bekliyor → Yönetici onayı → İK onayı.</summary>
    public static void Onayla(IkIzin x)
    {
        // Uses the status held in x instead of rereading the row. Each call advances one step:
        // status 1 needs IzinYonetici and goes to 2, status 2 needs IzinOnay and goes to 3.
        var yetki = IkYetki.Al();
        if (x.Durum == 1)
        {
            if (!yetki.IzinYonetici) throw new Exception("Yönetici onayı yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri).");
            DurumYaz(x.Id, 2, "YONETICIONAYUSERID=@U, YONETICIONAYTARIHI=GETDATE()", "Yönetici Onayı");
            return;
        }
        if (x.Durum == 2)
        {
            if (!yetki.IzinOnay) throw new Exception("İK onayı yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri).");
            DurumYaz(x.Id, 3, "IKONAYUSERID=@U, IKONAYTARIHI=GETDATE()", "İK Onayı");
            return;
        }
        // Any other status, including 3, 8 or 9, throws.
        throw new Exception($"Bu izin “{x.DurumAdi}” — onay beklemiyor.");
    }

    /// <summary>Ret: yönetici aşamasında yönetici ya da İK onay yetkilisi, İK aşamasında yalnız
    /// İK onay yetkilisi reddedebilir.</summary>
    public static void Reddet(IkIzin x, string neden)
    {
        var yetki = IkYetki.Al();
        // At status 1 either permission is enough; at status 2 only IzinOnay is; at any other
        // status this is false.
        var yetkili = x.Durum == 1 ? yetki.IzinYonetici || yetki.IzinOnay : x.Durum == 2 && yetki.IzinOnay;
        // The status check runs before the permission check, so a closed leave reports its status
        // rather than a missing permission.
        if (!IkIzinDurum.Bekliyor(x.Durum)) throw new Exception($"Bu izin “{x.DurumAdi}” — reddedilemez.");
        if (!yetkili) throw new Exception("Bu aşamada ret yetkiniz yok.");
        // The reason is cut to 250 characters and passed to DurumYaz for RETNEDENI.
        DurumYaz(x.Id, 8, "RETUSERID=@U, RETTARIHI=GETDATE(), RETNEDENI=@N", "Reddedildi", Kirp(neden, 250));
    }

    public static void IptalEt(IkIzin x, string neden)
    {
        // 8 and 9 are the rejected and cancelled states this file writes; neither can be cancelled
        // again.
        if (x.Durum == 8 || x.Durum == 9) throw new Exception("Bu izin zaten kapanmış.");
        if (x.Durum == 3 && !IkYetki.Al().IzinOnay) throw new Exception("Onaylanmış izni yalnız İK onay yetkilisi iptal edebilir.");
        // Cancellation (status 9) reuses the rejection columns for user, date and reason.
        DurumYaz(x.Id, 9, "RETUSERID=@U, RETTARIHI=GETDATE(), RETNEDENI=@N", "İptal", Kirp(neden, 250));
    }

    private static void DurumYaz(int id, int durum, string ekSet, string islem, string neden = null)
    {
        var izle = LogServis.Izle("IK_IZIN", "IK_IZINID", id);
        SpHelper.SorguCalistir($"UPDATE IK_IZIN SET DURUM=@D, {ekSet}, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_IZINID=@ID AND FIRMAID=@F",
            ("@D", durum), ("@U", UserId), ("@N", (object)neden ?? DBNull.Value), ("@ID", id), ("@F", FirmaId));
        izle.DuzeltLogla();
        // The log text is "İzin " plus the action name, with " — " and the reason added when a
        // reason is given.
        LogServis.Yaz("IK_IZIN", islem, "İzin " + islem + (string.IsNullOrEmpty(neden) ? "" : " — " + neden), id);
    }

    /// <summary>
    /// Only status 3 is blocked; pending, rejected and cancelled leaves can be soft-deleted with
    /// SIL=-2, which Izinler(silinen: true) lists.
    /// </summary>
    public static void IzinSil(IkIzin x)
    {
        if (x.Durum == 3) throw new Exception("Onaylanmış izin silinemez — önce iptal edin.");
        SpHelper.SorguCalistir("UPDATE IK_IZIN SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_IZINID=@ID AND FIRMAID=@F", ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_IZIN", x.Id, $"İzin Silindi \\ {x.PersonelAdi} \\ {x.Baslangic:dd.MM.yyyy}");
    }

    // ── HAKEDİŞLER ─────────────────────────────────────────────

    /// <summary>Oturumdaki firma için otomatik hakedişleri bir kez yazar; hata olursa sonraki çağrıda yeniden dener.</summary>
    public static void HakedisleriBirKez()
    {
        // Interlocked.Exchange stores the current firm and returns the previous one; if they
        // match, this firm has already run. Example: firm 5 first call gets -1 and runs, second
        // call gets 5 and returns. Moving to firm 7 and back to 5 runs again, and HakedisleriYaz
        // skips rows that already exist.
        var kullanici = Oturum.Kullanici;
        if (kullanici == null || Interlocked.Exchange(ref _hakedisFirma, kullanici.FirmaId) == kullanici.FirmaId) return;
        // On failure the marker is reset to -1 so the next call retries.
        try { HakedisleriYaz(); }
        catch { _hakedisFirma = -1; }
    }

    /// <summary>Kıdem yılı dolan çalışan personele eksik yıllık izin hakedişlerini yazar; yazılan satır sayısını döner.</summary>
    public static int HakedisleriYaz(int personelId = 0)
    {
        // Only active, not-yet-left personnel with a seniority start (KIDEMBASLANGIC, else hire
        // date) are considered; personelId 0 means all.
        var personeller = SpHelper.SorguTablo(@"SELECT IK_PERSONELID, ISNULL(KIDEMBASLANGIC, ISEGIRISTARIHI) BAS, DOGUMTARIHI
              FROM IK_PERSONEL WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND CIKISTARIHI IS NULL AND ISNULL(KIDEMBASLANGIC, ISEGIRISTARIHI) IS NOT NULL
                AND (@P=0 OR IK_PERSONELID=@P)", ("@F", FirmaId), ("@P", personelId));
        var mevcut = SpHelper.SorguTablo(@"SELECT PERSONELID, TIP, HAKYILI, HAKTARIHI FROM IK_IZIN_HAKEDIS WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND TIP IN (1,2) AND (@P=0 OR PERSONELID=@P)", ("@F", FirmaId), ("@P", personelId));
        // Automatic rows (TIP 1) already written, keyed by person and seniority year. Soft-deleted
        // rows are excluded, so a deleted automatic row is written again on the next run.
        var yazilan = mevcut.Rows.Cast<DataRow>().Where(r => DrUzanti.Tam(r, "TIP") == 1)
            .Select(r => (DrUzanti.Tam(r, "PERSONELID"), DrUzanti.Tam(r, "HAKYILI"))).ToHashSet();
        // Latest opening-transfer (TIP 2) date per person; accrual dates on or before it are
        // treated as covered.
        var devir = mevcut.Rows.Cast<DataRow>().Where(r => DrUzanti.Tam(r, "TIP") == 2)
            .GroupBy(r => DrUzanti.Tam(r, "PERSONELID"))
            .ToDictionary(g => g.Key, g => g.Max(r => Convert.ToDateTime(r["HAKTARIHI"]).Date));
        var sayi = 0;
        var bugun = DateTime.Today;
        foreach (DataRow r in personeller.Rows)
        {
            var pid = DrUzanti.Tam(r, "IK_PERSONELID");
            var bas = Convert.ToDateTime(r["BAS"]).Date;
            DateTime? dogum = r["DOGUMTARIHI"] is DBNull ? null : Convert.ToDateTime(r["DOGUMTARIHI"]);
            // Year n falls on the start date plus n years. The loop ends at the first future date
            // and is capped at 60 years. Example: with the fifth anniversary passed and the sixth
            // still ahead, years 1-5 are checked.
            for (var yil = 1; yil <= 60; yil++)
            {
                var hakTarihi = bas.AddYears(yil);
                if (hakTarihi > bugun) break;
                // Açılış devri bu tarihi kapsıyorsa o yılın hakkı devirle verilmiştir.
                if (devir.TryGetValue(pid, out var devirTarihi) && hakTarihi <= devirTarihi) continue;
                if (yazilan.Contains((pid, yil))) continue;
                // The day count comes from IkSabit.YillikIzinHakki with the seniority year and the
                // age on the accrual date, which is computed from a birth date that may be null.
                var gun = IkSabit.YillikIzinHakki(yil, IkSabit.Yas(dogum, hakTarihi));
                SpHelper.SorguCalistir(@"INSERT INTO IK_IZIN_HAKEDIS (FIRMAID, PERSONELID, HAKTARIHI, HAKYILI, GUN, TIP, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                      VALUES (@F, @P, @T, @K, @G, 1, @A, 0, GETDATE(), @U)",
                    ("@F", FirmaId), ("@P", pid), ("@T", hakTarihi), ("@K", yil), ("@G", gun),
                    ("@A", $"{yil}. kıdem yılı hakedişi (otomatik)"), ("@U", UserId));
                sayi++;
            }
        }
        // A summary log with record id 0 is written only when at least one row was inserted.
        if (sayi > 0) LogServis.Yaz("IK_IZIN_HAKEDIS", "Otomatik Hakediş", $"{sayi} yıllık izin hakediş satırı yazıldı", 0);
        return sayi;
    }

    /// <summary>
    /// Returns the person's non-deleted accruals of every type, ordered by date and then by id.
    /// </summary>
    public static List<IkIzinHakedis> Hakedisler(int personelId) => SpHelper.SorguTablo(
        "SELECT * FROM IK_IZIN_HAKEDIS WITH (NOLOCK) WHERE FIRMAID=@F AND PERSONELID=@P AND ISNULL(SIL,0)=0 ORDER BY HAKTARIHI, IK_IZIN_HAKEDISID",
        ("@F", FirmaId), ("@P", personelId)).Rows.Cast<DataRow>().Select(r => new IkIzinHakedis
    {
        Id = DrUzanti.Tam(r, "IK_IZIN_HAKEDISID"), PersonelId = DrUzanti.Tam(r, "PERSONELID"),
        HakYili = DrUzanti.Tam(r, "HAKYILI"), Tip = DrUzanti.Tam(r, "TIP"),
        HakTarihi = Convert.ToDateTime(r["HAKTARIHI"]), Gun = DrUzanti.Ondalik(r, "GUN"),
        Aciklama = DrUzanti.Str(r, "ACIKLAMA"),
    }).ToList();

    /// <summary>Elle hakediş: tip 2 = açılış devri, tip 3 = düzeltme.</summary>
    public static void HakedisEkle(int personelId, DateTime tarih, decimal gun, int tip, string aciklama)
    {
        // Type 1 is left to HakedisleriYaz. A type 2 row also acts as the cut-off date there, so
        // automatic years up to its date are no longer written.
        if (tip != 2 && tip != 3) throw new Exception("Geçersiz hakediş tipi.");
        // Only zero is rejected, so a negative correction that lowers the balance is accepted.
        if (gun == 0) throw new Exception("Gün sıfır olamaz.");
        // Manual rows have no seniority year (HAKYILI NULL).
        var id = Convert.ToInt32(SpHelper.Skaler(@"INSERT INTO IK_IZIN_HAKEDIS (FIRMAID, PERSONELID, HAKTARIHI, HAKYILI, GUN, TIP, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @P, @T, NULL, @G, @TIP, @A, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", FirmaId), ("@P", personelId), ("@T", tarih.Date), ("@G", gun), ("@TIP", tip),
            ("@A", NulStr(aciklama, 250)), ("@U", UserId)));
        LogServis.Ekle("IK_IZIN_HAKEDIS", id, $"İzin Hakedişi Eklendi \\ {(tip == 2 ? "Açılış devri" : "Düzeltme")} \\ {gun:0.##} gün");
    }

    public static void HakedisSil(IkIzinHakedis h)
    {
        // Soft delete; the row no longer counts in HAK or in the HakedisleriYaz checks.
        SpHelper.SorguCalistir("UPDATE IK_IZIN_HAKEDIS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_IZIN_HAKEDISID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", h.Id), ("@F", FirmaId));
        LogServis.Sil("IK_IZIN_HAKEDIS", h.Id, $"İzin Hakedişi Silindi \\ {h.TipAdi} \\ {h.Gun:0.##} gün");
    }

    // ── BAKİYE ─────────────────────────────────────────────────

    /// <summary>Yıllık izin bakiyeleri — hakedişler toplamı, onaylı ve bekleyen yıllık izin günleri, sonraki hak.</summary>
    public static List<IkIzinBakiye> Bakiyeler(int personelId = 0, bool ayrilanlarDahil = false)
    {
        // HAK sums all non-deleted accrual rows of any type, negatives included. KULLANILAN sums
        // GUN of status-3 leaves whose type is marked YILLIKIZIN, and BEKLEYEN does the same for
        // statuses 1 and 2. ayrilanlarDahil widens the person filter from SIL 0 to SIL 0 or -1.
        var tablo = SpHelper.SorguTablo(@"SELECT P.IK_PERSONELID, ISNULL(P.SICILNO,'') SICILNO, LTRIM(ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) AD,
                      ISNULL(D.ADI,'') DEPARTMANADI, ISNULL(I.ADI,'') ISYERIADI, ISNULL(P.KIDEMBASLANGIC, P.ISEGIRISTARIHI) BAS, P.DOGUMTARIHI,
                      ISNULL((SELECT SUM(H.GUN) FROM IK_IZIN_HAKEDIS H WITH (NOLOCK)
                              WHERE H.FIRMAID=P.FIRMAID AND H.PERSONELID=P.IK_PERSONELID AND ISNULL(H.SIL,0)=0),0) HAK,
                      ISNULL((SELECT SUM(Z.GUN) FROM IK_IZIN Z WITH (NOLOCK) JOIN IK_IZINTURU T WITH (NOLOCK) ON T.IK_IZINTURUID=Z.IZINTURUID
                              WHERE Z.FIRMAID=P.FIRMAID AND Z.PERSONELID=P.IK_PERSONELID AND ISNULL(Z.SIL,0)=0 AND Z.DURUM=3
                                AND ISNULL(T.YILLIKIZIN,0)=1),0) KULLANILAN,
                      ISNULL((SELECT SUM(Z.GUN) FROM IK_IZIN Z WITH (NOLOCK) JOIN IK_IZINTURU T WITH (NOLOCK) ON T.IK_IZINTURUID=Z.IZINTURUID
                              WHERE Z.FIRMAID=P.FIRMAID AND Z.PERSONELID=P.IK_PERSONELID AND ISNULL(Z.SIL,0)=0 AND Z.DURUM IN (1,2)
                                AND ISNULL(T.YILLIKIZIN,0)=1),0) BEKLEYEN
               FROM IK_PERSONEL P WITH (NOLOCK)
               LEFT JOIN IK_DEPARTMAN D WITH (NOLOCK) ON D.IK_DEPARTMANID=P.DEPARTMANID
               LEFT JOIN IK_ISYERI I WITH (NOLOCK) ON I.IK_ISYERIID=P.ISYERIID
               WHERE P.FIRMAID=@F AND " + (ayrilanlarDahil ? "ISNULL(P.SIL,0) IN (0,-1)" : "ISNULL(P.SIL,0)=0") + @" AND (@P=0 OR P.IK_PERSONELID=@P)
               ORDER BY P.ADI, P.SOYADI", ("@F", FirmaId), ("@P", personelId));
        var bugun = DateTime.Today;
        return tablo.Rows.Cast<DataRow>().Select(r =>
        {
            DateTime? bas = r["BAS"] is DBNull ? null : Convert.ToDateTime(r["BAS"]).Date;
            DateTime? dogum = r["DOGUMTARIHI"] is DBNull ? null : Convert.ToDateTime(r["DOGUMTARIHI"]);
            // kidem is the first element of IkSabit.Kidem up to today. The next accrual is the
            // start date plus kidem+1 years, and its days are computed from the age on that date.
            // Without a start date, kidem is 0, SonrakiHak is null and SonrakiHakGun is 0.
            var kidem = bas.HasValue ? IkSabit.Kidem(bas.Value, bugun).Item1 : 0;
            DateTime? sonraki = bas?.AddYears(kidem + 1);
            return new IkIzinBakiye
            {
                PersonelId = DrUzanti.Tam(r, "IK_PERSONELID"), SicilNo = DrUzanti.Str(r, "SICILNO"),
                PersonelAdi = DrUzanti.Str(r, "AD"), DepartmanAdi = DrUzanti.Str(r, "DEPARTMANADI"),
                IsyeriAdi = DrUzanti.Str(r, "ISYERIADI"), KidemBaslangic = bas, KidemYil = kidem, SonrakiHak = sonraki,
                SonrakiHakGun = sonraki.HasValue ? IkSabit.YillikIzinHakki(kidem + 1, IkSabit.Yas(dogum, sonraki.Value)) : 0,
                Hak = DrUzanti.Ondalik(r, "HAK"), Kullanilan = DrUzanti.Ondalik(r, "KULLANILAN"),
                Bekleyen = DrUzanti.Ondalik(r, "BEKLEYEN"),
            };
        }).ToList();
    }

    /// <summary>Tek personelin yıllık izin bakiyesi (ayrılmış personel dahil).</summary>
    public static IkIzinBakiye Bakiye(int personelId) => personelId <= 0 ? null
        : Bakiyeler(personelId, true).FirstOrDefault();

    /// <summary>
    /// Used by TurKaydet's ToUpper so codes follow Turkish casing, where "i" becomes "İ".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Firm id whose automatic accruals ran in this process; -1 means none yet or the last attempt
    /// failed.
    /// </summary>
    private static int _hakedisFirma = -1;
}
