/*
 * Handles time-clock movements for the firm of the logged-in session. It lists, edits and
 * soft-deletes them, bulk-imports them while skipping same-person same-minute repeats, and matches
 * them against the shift plan to build per-person per-day summaries. The monthly engine combines
 * plan cells, approved leave, public holidays and, optionally, those summaries into day codes and
 * weekly overtime amounts held in an IkPuantajVeri. Kaydet writes that object back in one
 * transaction by deleting and reinserting the month's detail rows. The usual order is Yukle, then
 * Hesapla, then Ozet per person for display, then Kaydet and optionally KilitDegistir.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.IK;

// ============================================================================
//  PDKS hareketleri + günlük özet + puantaj motoru
// ----------------------------------------------------------------------------
//  Toplu aktarımda aynı personelin aynı dakikadaki ikinci hareketi atlanır.
//  Günlük özet: İlk/Son hareket + (varsa) vardiya planı üzerinden
//  çalışma/geç kalma/erken çıkış.
//  Puantaj motoru: Plan + onaylı izin + resmi tatil (+ PDKS) → puantaj hücreleri.
//  Elle değiştirilen hücreler ELLE işaretiyle korunur.
// ============================================================================
public static class IkPuantajServis
{
    /// <summary>
    /// Key of the absent-day code: Kodlar appends a code with this key, and Hesapla finds it by
    /// this key rather than by type.
    /// </summary>
    public const string Devamsiz = "DEVAMSIZ";

    /// <summary>
    /// Firm and user ids are read from the current session on every access, so a user must be
    /// logged in before any method here runs; every query filters on the firm.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Null becomes an empty string, which is then trimmed and cut to n characters, e.g. "  ABCDEF
    /// " with n = 3 gives "ABC".
    /// </summary>
    private static string Kirp(string s, int n) { s = (s ?? "").Trim(); return s.Length <= n ? s : s[..n]; }
    /// <summary>
    /// Text that is blank after trimming becomes DBNull, so the column stores NULL rather than an
    /// empty string.
    /// </summary>
    private static object NulStr(string s, int n) { var x = Kirp(s, n); return x.Length > 0 ? x : DBNull.Value; }

    // ------------------------------ PDKS hareketleri --------------------------
    public static List<IkPdks> Hareketler(DateTime bas, DateTime bit, int personelId = 0, bool silinen = false)
    {
        // The range is widened to whole days, from bas.Date inclusive to the day after bit.Date
        // exclusive: bas 5 Mar 14:00 and bit 7 Mar give 5 Mar 00:00 <= ZAMAN < 8 Mar 00:00.
        // silinen switches between live rows (SIL null or 0) and rows marked -2 by HareketSil;
        // personelId 0 means everyone. Results are newest first.
        var t = SpHelper.SorguTablo(
            @"SELECT H.*, LTRIM(ISNULL(P.ADI,'')+' '+ISNULL(P.SOYADI,'')) AD, ISNULL(P.SICILNO,'') SICILNO, ISNULL(D.ADI,'') DEP
               FROM IK_PDKS H WITH (NOLOCK)
               JOIN IK_PERSONEL P WITH (NOLOCK) ON P.IK_PERSONELID=H.PERSONELID
               LEFT JOIN IK_DEPARTMAN D WITH (NOLOCK) ON D.IK_DEPARTMANID=P.DEPARTMANID
               WHERE H.FIRMAID=@F AND " + (silinen ? "ISNULL(H.SIL,0)=-2" : "ISNULL(H.SIL,0)=0") + @"
                 AND H.ZAMAN >= @B AND H.ZAMAN < @E AND (@P=0 OR H.PERSONELID=@P)
               ORDER BY H.ZAMAN DESC",
            ("@F", FirmaId), ("@B", bas.Date), ("@E", bit.Date.AddDays(1)), ("@P", personelId));
        return t.Rows.Cast<DataRow>().Select(r => new IkPdks
        {
            Id = r.Tam("IK_PDKSID"), PersonelId = r.Tam("PERSONELID"), Zaman = Convert.ToDateTime(r["ZAMAN"]),
            Yon = r.Tam("YON"), Kaynak = r.Tam("KAYNAK"), Cihaz = r.Str("CIHAZ"), Aciklama = r.Str("ACIKLAMA"),
            PersonelAdi = r.Str("AD"), SicilNo = r.Str("SICILNO"), DepartmanAdi = r.Str("DEP")
        }).ToList();
    }

    /// <summary>
    /// An Id of zero or less inserts and returns the new identity; otherwise the existing row of
    /// this firm is updated and the same Id is returned.
    /// </summary>
    public static int HareketKaydet(IkPdks x)
    {
        // Throws a plain Exception whose message is meant to be shown to the user.
        if (x.PersonelId <= 0) throw new Exception("Personel seçin.");
        // One parameter array serves both statements. Device and note are cut to 50 and 250
        // characters and stored as NULL when blank. The UPDATE does not use @K, so editing never
        // changes a movement's source.
        var prm = new[] { ("@P", (object)x.PersonelId), ("@Z", (object)x.Zaman), ("@Y", (object)x.Yon),
            ("@K", (object)x.Kaynak), ("@C", NulStr(x.Cihaz, 50)), ("@A", NulStr(x.Aciklama, 250)),
            ("@F", (object)FirmaId), ("@U", (object)UserId), ("@ID", (object)x.Id) };
        if (x.Id <= 0)
        {
            // SCOPE_IDENTITY in the same batch returns the id made by this INSERT.
            var yeni = Convert.ToInt32(SpHelper.Skaler(
                @"INSERT INTO IK_PDKS (FIRMAID, PERSONELID, ZAMAN, YON, KAYNAK, CIHAZ, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)
                  VALUES (@F, @P, @Z, @Y, @K, @C, @A, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", prm)!);
            LogServis.Ekle("IK_PDKS", yeni, $"PDKS Hareketi Eklendi \\ {x.PersonelAdi} \\ {x.Zaman:dd.MM.yyyy HH:mm}");
            return yeni;
        }
        // The row is captured before the UPDATE so that DuzeltLogla can log the difference
        // afterwards; taking the snapshot later would record no change.
        var df = LogServis.Izle("IK_PDKS", "IK_PDKSID", x.Id);
        SpHelper.SorguCalistir(
            @"UPDATE IK_PDKS SET PERSONELID=@P, ZAMAN=@Z, YON=@Y, CIHAZ=@C, ACIKLAMA=@A, EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE IK_PDKSID=@ID AND FIRMAID=@F", prm);
        df.DuzeltLogla();
        return x.Id;
    }

    public static void HareketSil(IkPdks x)
    {
        // Soft delete with SIL = -2. Live queries and the duplicate check in TopluEkle ignore
        // these rows, so the same minute can be imported again later.
        SpHelper.SorguCalistir(@"UPDATE IK_PDKS SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_PDKSID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil("IK_PDKS", x.Id, $"PDKS Hareketi Silindi \\ {x.PersonelAdi} \\ {x.Zaman:dd.MM.yyyy HH:mm}");
    }

    /// <summary>PDKS Excel'inden satır satır içeri alım: (personelId, zaman, yon).
    /// Aynı personel-aynı dakika kayıtları atlanır (rapordaki çift/üçlü okumalar için).</summary>
    public static (int eklenen, int atlanan) TopluEkle(IReadOnlyList<(int personelId, DateTime zaman, int yon)> liste, string kaynakAdi)
    {
        // Returns early on an empty list, because Min and Max below would throw on it.
        if (liste.Count == 0) return (0, 0);
        // Mevcut (personel,dakika) kümesi — tek sorguda tüm aralık
        var bas = liste.Min(x => x.zaman).Date;
        var bit = liste.Max(x => x.zaman).Date;
        // Loads once, for the whole day span of the batch, the set of live (person, minute) pairs
        // already stored for this firm.
        var mevcut = SpHelper.SorguTablo(
            "SELECT PERSONELID, ZAMAN FROM IK_PDKS WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ZAMAN >= @B AND ZAMAN < @E",
            ("@F", FirmaId), ("@B", bas), ("@E", bit.AddDays(1)))
            .Rows.Cast<DataRow>().Select(r => (r.Tam("PERSONELID"), Dakika(Convert.ToDateTime(r["ZAMAN"])))).ToHashSet();
        // All inserts share one connection and transaction. If any insert throws, Commit is never
        // reached and disposing the transaction undoes the earlier inserts, so the batch goes in
        // whole or not at all.
        int ekli = 0, atlanan = 0;
        using var con = DbBaglanti.Ac(Oturum.Dize);
        using var tx = con.BeginTransaction();
        // Imported rows always get KAYNAK 1, and the source name goes into CIHAZ.
        using var cmd = new SqlCommand(@"INSERT INTO IK_PDKS (FIRMAID, PERSONELID, ZAMAN, YON, KAYNAK, CIHAZ, SIL, ADD_DATE, ADD_USERID)
              VALUES (@F, @P, @Z, @Y, 1, @C, 0, GETDATE(), @U)", con, tx);
        cmd.Parameters.Add("@F", System.Data.SqlDbType.Int).Value = FirmaId;
        cmd.Parameters.Add("@U", System.Data.SqlDbType.Int).Value = UserId;
        cmd.Parameters.Add("@C", System.Data.SqlDbType.NVarChar, 50).Value = Kirp(kaynakAdi, 50);
        // The command and its typed parameters are built once; only the values change per row.
        cmd.Parameters.Add("@P", System.Data.SqlDbType.Int); cmd.Parameters.Add("@Z", System.Data.SqlDbType.DateTime); cmd.Parameters.Add("@Y", System.Data.SqlDbType.SmallInt);
        foreach (var (pid, zaman, yon) in liste)
        {
            // HashSet.Add returns false for a pair that is already present, so both stored
            // movements and earlier rows of this same batch are skipped. For one person, 08:01:10
            // and 08:01:50 both map to 08:01 and the second is skipped; 08:02:00 is inserted.
            if (!mevcut.Add((pid, Dakika(zaman)))) { atlanan++; continue; }
            cmd.Parameters["@P"].Value = pid; cmd.Parameters["@Z"].Value = zaman; cmd.Parameters["@Y"].Value = yon;
            cmd.ExecuteNonQuery(); ekli++;
        }
        tx.Commit();
        // The log is written only after a successful commit.
        LogServis.Yaz("IK_PDKS", "Excel Aktarım", $"PDKS: {ekli} hareket eklendi, {atlanan} tekrar atlandı ({kaynakAdi})");
        return (ekli, atlanan);
    }

    /// <summary>
    /// Drops seconds and fractions of a second, so two readings in the same clock minute compare
    /// equal.
    /// </summary>
    private static DateTime Dakika(DateTime z) => new(z.Year, z.Month, z.Day, z.Hour, z.Minute, 0);

    // ------------------------------ Günlük özet -------------------------------
    /// <summary>Personel anahtar sözlüğü: anahtar → personelId. tip: TC/PDKSKART/PDKSID, diğer durumlarda sicil no.</summary>
    public static Dictionary<string, int> PersonelAnahtarlari(string tip)
    {
        // The interpolated column name comes only from this fixed switch; any other tip falls back
        // to SICILNO.
        string kolon = tip switch { "TC" => "TCKN", "PDKSKART" => "PDKSKARTNO", "PDKSID" => "PDKSID", _ => "SICILNO" };
        // Takes rows whose SIL is null, 0 or -1. The key is cast to text and a null key becomes an
        // empty string.
        var t = SpHelper.SorguTablo(
            $"SELECT IK_PERSONELID, ISNULL(CAST({kolon} AS NVARCHAR(50)),'') K FROM IK_PERSONEL WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0) IN (0,-1)",
            ("@F", FirmaId));
        // Keys are compared case-insensitively after trimming, and blank keys are dropped. When
        // two people share a key, TryAdd keeps the first row read and silently ignores the rest.
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in t.Rows)
        {
            var k = r.Str("K").Trim(); if (k.Length > 0) d.TryAdd(k, r.Tam("IK_PERSONELID"));
        }
        return d;
    }

    /// <summary>Aralık + seçili işyeri/departman için: personel×gün özet satırları.</summary>
    public static List<IkPdksGun> GunlukOzet(DateTime bas, DateTime bit, int isyeriId, int departmanId,
        IReadOnlyList<IkPersonel>? personel = null)
    {
        // A caller-supplied list skips the plan-based personnel lookup; Hesapla uses this to pass
        // its own month list.
        var kisiler = personel ?? IkVardiyaServis.PlanPersoneli(bas, bit, isyeriId, departmanId);
        // Both active and passive shifts are loaded so that plan cells pointing to a shift later
        // made passive still resolve. Ids must be distinct across the two lists, because
        // ToDictionary rejects duplicates.
        var vardiyaMap = IkVardiyaServis.Vardiyalar(KayitDurum.Aktif).Concat(IkVardiyaServis.Vardiyalar(KayitDurum.Pasif)).ToDictionary(v => v.Id);
        var plan = IkVardiyaServis.Plan(bas, bit);
        var izinler = IkVardiyaServis.PlanIzinleri(bas, bit);
        // Personel-id → ham hareket listesi (kenar günleri için bas−1 ... bit+1)
        var ham = Hareketler(bas.AddDays(-1), bit.AddDays(1))
            .GroupBy(h => h.PersonelId).ToDictionary(g => g.Key, g => g.OrderBy(h => h.Zaman).ToList());

        var liste = new List<IkPdksGun>();
        foreach (var p in kisiler)
        {
            // A person with no movements still gets a row for each day.
            var hpList = ham.TryGetValue(p.Id, out var hp) ? hp : new List<IkPdks>();
            // Gece vardiyasının sabah çıkışı ertesi gün başlayan pencereye düşebilmesin diye hareket kullanım işaretçisi
            var kullanilan = new HashSet<int>();
            // Days are walked in ascending order. An earlier day's window therefore claims
            // movements first: a 22:00–06:00 shift takes the next morning's exit before the next
            // day's window is built.
            for (var d = bas.Date; d <= bit.Date; d = d.AddDays(1))
            {
                // Days before hiring or after leaving produce no row at all.
                if (p.IseGirisTarihi.HasValue && d < p.IseGirisTarihi.Value.Date) continue;
                if (p.CikisTarihi.HasValue && d > p.CikisTarihi.Value.Date) continue;

                var gun = new IkPdksGun { PersonelId = p.Id, PersonelAdi = p.AdSoyad, SicilNo = p.SicilNo, DepartmanAdi = p.DepartmanAdi, Tarih = d };
                // With no plan cell, hucre stays at its default (GunTip 0, VardiyaId 0), so the
                // day is treated as unplanned.
                plan.TryGetValue((p.Id, d), out var hucre);
                // A shift is used only on working-type cells (GunTip 0) whose shift id is known.
                var vrd = hucre.GunTip == 0 && hucre.VardiyaId > 0 && vardiyaMap.TryGetValue(hucre.VardiyaId, out var v) ? v : null;
                DateTime pencereBas, pencereBit;
                if (vrd != null)
                {
                    gun.VardiyaKodu = vrd.Kodu;
                    gun.PlanBas = d + vrd.Baslangic;
                    // An end at or before the start moves to the next day. For a 22:00–06:00 shift
                    // on 10 Mar, PlanBas is 10 Mar 22:00, PlanBit is 11 Mar 06:00 and the window
                    // runs from 10 Mar 18:00 to 11 Mar 12:00. Equal start and end give a 24-hour
                    // shift.
                    gun.PlanBit = d + vrd.Bitis + (vrd.Bitis <= vrd.Baslangic ? TimeSpan.FromDays(1) : TimeSpan.Zero);
                    // Pencere: plan başlangıcından 4 saat önce → plan bitişinden 6 saat sonra
                    pencereBas = gun.PlanBas.Value.AddHours(-4);
                    pencereBit = gun.PlanBit.Value.AddHours(6);
                }
                else
                {
                    // Planlı değil: gün penceresi = o gün (00:00 → ertesi gün 00:00)
                    pencereBas = d;
                    pencereBit = d.AddDays(1);
                }
                // hpList is sorted by time, so the first and last matches are the earliest and
                // latest movements in the window.
                var satirlar = hpList.Where(x => x.Zaman >= pencereBas && x.Zaman < pencereBit && !kullanilan.Contains(x.Id)).ToList();
                foreach (var an in satirlar) kullanilan.Add(an.Id);
                gun.HareketSayisi = satirlar.Count;
                // Son is set only when there are two or more movements, so a single reading yields
                // no minutes. YON is not looked at: first and last are taken whatever their
                // direction.
                if (satirlar.Count > 0) { gun.Ilk = satirlar[0].Zaman; gun.Son = satirlar.Count > 1 ? satirlar[^1].Zaman : null; }

                if (gun.Ilk.HasValue && gun.Son.HasValue)
                {
                    var ilk = gun.Ilk.Value; var son = gun.Son.Value;
                    int mola = vrd?.MolaDk ?? 0;
                    // Work time is the span from first to last movement minus the shift break,
                    // never below zero. From 08:10 to 17:30 is 560 minutes; with a 60-minute break
                    // the result is 500.
                    gun.CalismaDk = Math.Max(0, (int)(son - ilk).TotalMinutes - mola);
                    // Casting to int truncates partial minutes: arriving at 08:10:40 against 08:00
                    // counts as 10 minutes late.
                    if (gun.PlanBas.HasValue && ilk > gun.PlanBas.Value) gun.GecKalmaDk = (int)(ilk - gun.PlanBas.Value).TotalMinutes;
                    if (gun.PlanBit.HasValue && son < gun.PlanBit.Value) gun.ErkenCikisDk = (int)(gun.PlanBit.Value - son).TotalMinutes;
                    // Overtime is work minus net shift hours. With NetSaat 7.5 the limit is 450
                    // minutes, so 500 worked gives 50.
                    if (vrd != null) gun.FazlaDk = Math.Max(0, gun.CalismaDk - (int)(vrd.NetSaat * 60));
                }

                // ---- Durum sınıflandırması ----
                var izinBaz = izinler.Any(z => z.PersonelId == p.Id && d >= z.Bas && d <= z.Bit && z.Durum == 3);
                // The first matching branch wins. Approved leave overrides even recorded
                // movements. Weekly rest applies only without movements. A single movement is
                // flagged before anything else. A planned shift up to today with no movements
                // means absent, while a future planned day stays blank. Lateness is checked before
                // early exit, so a day with both reads as late.
                gun.Durum = izinBaz ? "İzinli"
                    : hucre.GunTip == 1 && gun.HareketSayisi == 0 ? "Hafta tatili"
                    : gun.HareketSayisi == 1 ? "Eksik kayıt (tek hareket)"
                    : gun.HareketSayisi == 0 && vrd != null && d <= DateTime.Today ? "Gelmedi"
                    : gun.HareketSayisi == 0 ? (vrd == null ? "Plan / kayıt yok" : "")
                    : gun.GecKalmaDk > 0 ? "Geç kaldı"
                    : gun.ErkenCikisDk > 0 ? "Erken çıktı"
                    : "Tamam";
                liste.Add(gun);
            }
        }
        return liste;
    }

    // ------------------------------ Puantaj motoru ----------------------------
    /// <summary>Puantajda kullanılan kodlar — gün birimli aktif mesai tanımlarından türetilir.
    /// Ücretsiz izin ve rapor eksik gün sayılır; sona Devamsız kodu eklenir.</summary>
    public static List<IkPuantajKod> Kodlar()
    {
        // Only active day-unit definitions (Birim 1) become codes. Their type picks the label and
        // colour; any other type uses up to the first three characters of its code.
        var kodlar = new List<IkPuantajKod>();
        foreach (var m in IkTanimServis.Mesailer(KayitDurum.Aktif).Where(m => m.Birim == 1))
        {
            var (etiket, renk) = m.Tur switch {
                5 => ("N", System.Drawing.Color.FromArgb(37, 99, 235)), 6 => ("HT", System.Drawing.Color.FromArgb(100, 116, 139)),
                7 => ("RT", System.Drawing.Color.FromArgb(220, 38, 38)), 3 => ("RÇ", System.Drawing.Color.FromArgb(234, 88, 12)),
                8 => (m.Kodu == "YIZIN" ? "Yİ" : "Üİ", System.Drawing.Color.FromArgb(13, 148, 136)), 10 => ("ÜZ", System.Drawing.Color.FromArgb(124, 58, 237)),
                11 => ("R", System.Drawing.Color.FromArgb(219, 39, 119)), _ => (m.Kodu.Length <= 3 ? m.Kodu : m.Kodu[..3], System.Drawing.Color.FromArgb(71, 85, 105))
            };
            // Types 10 and 11 count as missing days, with default missing-day codes "21" and "01";
            // all other types have none.
            kodlar.Add(new IkPuantajKod(m.Kodu, etiket, m.Adi, m.Tur, m.Id, renk, m.Tur is 10 or 11,
                m.Tur == 11 ? "01" : m.Tur == 10 ? "21" : ""));
        }
        // The absent code is appended last with type -1, so Bul in Hesapla never finds it by type;
        // it is always found by Devamsiz.
        kodlar.Add(new IkPuantajKod(Devamsiz, "D", "Devamsız", -1, 0, System.Drawing.Color.FromArgb(127, 29, 29), true, "15"));
        return kodlar;
    }

    /// <summary>
    /// Returns null when no header exists for this firm, year, month and workplace. Kaydet then
    /// inserts a header, and KilitDegistir refuses to act.
    /// </summary>
    public static IkPuantajBaslik? Baslik(int yil, int ay, int isyeriId)
    {
        var t = SpHelper.SorguTablo(
            @"SELECT P.*, ISNULL(U.ADSOYAD,'') KILITLEYEN FROM IK_PUANTAJ P WITH (NOLOCK)
              LEFT JOIN NOVAUSER U WITH (NOLOCK) ON U.NOVAUSERID=P.KILITUSERID
              WHERE P.FIRMAID=@F AND P.YIL=@Y AND P.AY=@A AND P.ISYERIID=@I",
            ("@F", FirmaId), ("@Y", yil), ("@A", ay), ("@I", isyeriId));
        if (t.Rows.Count == 0) return null;
        var r = t.Rows[0];
        // A NULL lock date stays null rather than failing the conversion.
        return new IkPuantajBaslik { Id = r.Tam("IK_PUANTAJID"), Yil = yil, Ay = ay, IsyeriId = isyeriId,
            Durum = r.Tam("DURUM"), KilitTarihi = r["KILITTARIHI"] is DBNull ? null : Convert.ToDateTime(r["KILITTARIHI"]), Kilitleyen = r.Str("KILITLEYEN") };
    }

    /// <summary>Puantaj tablosunu veritabanından yükler. Personel listesi: o ayın planıyla kesişen çalışanlar.</summary>
    public static IkPuantajVeri Yukle(int yil, int ay, int isyeriId)
    {
        var v = new IkPuantajVeri { Yil = yil, Ay = ay, IsyeriId = isyeriId };
        // The month bounds come from v. Workplace 0 means no filter; any other value also keeps
        // only people whose own workplace matches.
        v.Personel = IkVardiyaServis.PlanPersoneli(v.AyBas, v.AySon, isyeriId, 0).Where(p => isyeriId == 0 || p.IsyeriId == isyeriId).ToList();
        v.Baslik = Baslik(yil, ay, isyeriId);
        // Without a saved header, v comes back with personnel but empty cells and values, so
        // Hesapla fills everything from scratch.
        if (v.Baslik == null) return v;
        foreach (DataRow r in SpHelper.SorguTablo(
            "SELECT PERSONELID, TARIH, KOD, ISNULL(EKSIKGUNKODU,'') EK, ISNULL(ELLE,0) ELLE FROM IK_PUANTAJ_GUN WITH (NOLOCK) WHERE FIRMAID=@F AND PUANTAJID=@P",
            ("@F", FirmaId), ("@P", v.Baslik.Id)).Rows)
            v.Gun[(r.Tam("PERSONELID"), Convert.ToDateTime(r["TARIH"]).Date)] =
                new IkPuantajHucre(r.Str("KOD"), r.Str("EK"), r.Bool("ELLE"));
        foreach (DataRow r in SpHelper.SorguTablo(
            "SELECT PERSONELID, MESAIID, MIKTAR, ISNULL(ELLE,0) ELLE FROM IK_PUANTAJ_DEGER WITH (NOLOCK) WHERE FIRMAID=@F AND PUANTAJID=@P",
            ("@F", FirmaId), ("@P", v.Baslik.Id)).Rows)
            v.Deger[(r.Tam("PERSONELID"), r.Tam("MESAIID"))] = (r.Ondalik("MIKTAR"), r.Bool("ELLE"));
        // Gün/Değer kayıtlarında olup plan sorgusunda gelmeyen personeli listeye de al
        var eksik = v.Gun.Keys.Select(k => k.Item1).Concat(v.Deger.Keys.Select(k => k.Item1)).Distinct()
            .Where(pid => v.Personel.All(p => p.Id != pid)).ToList();
        if (eksik.Count > 0) v.Personel.AddRange(IkServis.TumPersonel().Where(p => eksik.Contains(p.Id)));
        return v;
    }

    /// <summary>Plan, onaylı izin, resmi tatil ve (istenirse) PDKS özetinden puantaj hücrelerini ve fazla mesaiyi hesaplar.
    /// elleriEz=false → elle girilmiş hücreler korunur.</summary>
    public static List<string> Hesapla(IkPuantajVeri v, bool elleriEz, bool pdksDevamsiz, bool pdksFazlaMesai)
    {
        var uyari = new List<string>();
        var kodlar = Kodlar();
        // Bul returns the first code of a type, optionally with an exact code, or null when there
        // is none.
        IkPuantajKod? Bul(int tur, string? kod = null) => kodlar.FirstOrDefault(k => k.Tur == tur && (kod == null || k.Kod == kod));
        var nNormal = Bul(5);
        var nHaftaTatil = Bul(6);
        var nResmiTatil = Bul(7);
        var nRtCalisma = Bul(3);
        // Yearly leave prefers the code YIZIN and otherwise takes any type-8 code. Paid leave
        // takes the first type-8 code other than YIZIN and falls back to yearly, so when only
        // YIZIN exists both map to it.
        var nYillik = Bul(8, "YIZIN") ?? Bul(8);
        var nUcretli = kodlar.FirstOrDefault(k => k.Tur == 8 && k.Kod != "YIZIN") ?? nYillik;
        var nUcretsiz = Bul(10);
        var nRapor = Bul(11);
        // Without normal or weekly-rest codes, calculation stops before touching v and only the
        // warning is returned.
        if (nNormal == null || nHaftaTatil == null) { uyari.Add("Mesai tanımlarında Normal Çalışma / Hafta Tatili (gün birimli) yok — Mesai Tanımları → Merkezden Güncelle."); return uyari; }

        var plan = IkVardiyaServis.Plan(v.AyBas, v.AySon);
        // Only the holidays of v.Yil are loaded, as date → half-day flag; half-day holidays are
        // not treated as holidays below.
        var resmi = IkTanimServis.Tatiller(KayitDurum.Aktif, v.Yil).ToDictionary(t => t.Tarih.Date, t => t.YarimGun);
        var izinGun = OnayliIzinler(v.AyBas, v.AySon);
        // PDKS özeti (yalnız gerekiyorsa)
        var ozet = (pdksDevamsiz || pdksFazlaMesai) ? GunlukOzet(v.AyBas.AddDays(-6), v.AySon, 0, 0, v.Personel)
            : new List<IkPdksGun>();
        var ozetSozluk = ozet.ToDictionary(g => (g.PersonelId, g.Tarih));
        // Only people with at least one movement in the range can be marked absent, so someone
        // with no time-clock data at all is not marked absent on every day.
        var hareketli = ozet.Where(g => g.HareketSayisi > 0).Select(g => g.PersonelId).ToHashSet();

        foreach (var p in v.Personel)
        {
            for (var d = v.AyBas; d <= v.AySon; d = d.AddDays(1))
            {
                // Manual cells are skipped unless elleriEz is set, and this happens before the
                // hire/exit check, so a manual cell outside employment survives.
                if (v.Gun.TryGetValue((p.Id, d), out var mevcut) && mevcut.Elle && !elleriEz) continue;
                // Cells outside employment are removed rather than coded.
                if (p.IseGirisTarihi.HasValue && d < p.IseGirisTarihi.Value.Date) { v.Gun.Remove((p.Id, d)); continue; }
                if (p.CikisTarihi.HasValue && d > p.CikisTarihi.Value.Date) { v.Gun.Remove((p.Id, d)); continue; } // ayrıldıktan sonra boş bırak

                IkPuantajKod kod; string ek = "";
                // The first approved leave covering the day wins. When nothing matches, the
                // default tuple has personelId 0, and the check below relies on that.
                var zaman = izinGun.FirstOrDefault(z => z.personelId == p.Id && d >= z.bas && d <= z.bit);

                plan.TryGetValue((p.Id, d), out var hucre);
                bool planVar = plan.ContainsKey((p.Id, d));
                // With a plan cell only GunTip 1 is weekly rest; without one, Sunday is.
                bool haftaTatili = planVar ? hucre.GunTip == 1 : d.DayOfWeek == DayOfWeek.Sunday;
                bool resmiTatil = resmi.TryGetValue(d, out var yarim) && !yarim;

                if (zaman.personelId != 0)
                {
                    // Onaylı izin
                    if (zaman.yillik) kod = nYillik ?? nNormal;                                   // Yıllık İzin (Yİ)
                    else if (zaman.ucretli) kod = nUcretli ?? nNormal;                            // Ücretli İzin (Üİ)
                    else if (zaman.sgkKod == "01" && nRapor != null) { kod = nRapor; ek = "01"; } // Rapor (01)
                    else { kod = nUcretsiz ?? nNormal; ek = zaman.sgkKod.Length > 0 ? zaman.sgkKod : "21"; } // ücretsiz/diğer → eksik kodu
                    // Tatile denk gelen yıllık/ücretli izin günü tatil koduyla yazılır
                    if ((zaman.yillik || zaman.ucretli) && haftaTatili) kod = nHaftaTatil;
                    else if ((zaman.yillik || zaman.ucretli) && resmiTatil && nResmiTatil != null) kod = nResmiTatil;
                }
                else if (haftaTatili) kod = nHaftaTatil;
                else if (resmiTatil) kod = (planVar && hucre.GunTip == 0 && hucre.VardiyaId > 0 && nRtCalisma != null) ? nRtCalisma : (nResmiTatil ?? nNormal);
                else
                {
                    // Normal çalışma günü
                    kod = nNormal;
                    // A normal day becomes absent only when the option is on, the person has some
                    // movement in range, the day is not in the future, and the day's summary
                    // exists with zero movements. One movement is not absent.
                    if (pdksDevamsiz && hareketli.Contains(p.Id) && d <= DateTime.Today &&
                        ozetSozluk.TryGetValue((p.Id, d), out var g0) && g0.HareketSayisi == 0)
                    { kod = kodlar.First(k => k.Kod == Devamsiz); ek = "15"; }
                }
                // Every calculated cell is stored as not manual. An empty ek falls back to the
                // code's own missing-day code.
                v.Gun[(p.Id, d)] = new IkPuantajHucre(kod.Kod, ek.Length > 0 ? ek : kod.EksikKodu, false);
            }

            // ---- Fazla mesai: pazar günü biten her haftada 45 saati aşan çalışma ----
            if (pdksFazlaMesai && kodlar.Count > 0)
            {
                // The first active hour-unit definition of type 0 holds overtime; without one, no
                // overtime is written.
                var fm = IkTanimServis.Mesailer(KayitDurum.Aktif).FirstOrDefault(m => m.Tur == 0 && m.Birim == 0);
                if (fm != null)
                {
                    // This continue moves on to the next person, so a manual overtime value is
                    // kept unless elleriEz is set.
                    if (v.Deger.TryGetValue((p.Id, fm.Id), out var mevcutFm) && mevcutFm.Item2 && !elleriEz) continue;
                    decimal toplam = 0;
                    for (var d = v.AyBas; d <= v.AySon; d = d.AddDays(1))
                    {
                        // Only Sundays inside the month close a week, so the days after the
                        // month's last Sunday add nothing this month. A week of 2,880 minutes is
                        // 48 hours and gives 3 hours of overtime.
                        if (d.DayOfWeek != DayOfWeek.Sunday) continue;
                        var haftaCalisma = 0;
                        for (var k = d.AddDays(-6); k <= d; k = k.AddDays(1))
                            if (ozetSozluk.TryGetValue((p.Id, k), out var g)) haftaCalisma += g.CalismaDk;
                        toplam += Math.Max(0m, haftaCalisma / 60m - 45m);
                    }
                    // Rounds to the nearest half hour with midpoints going up: 3.25 becomes 6.5,
                    // rounds to 7 and gives 3.5; 3.2 becomes 6.4, rounds to 6 and gives 3.0.
                    toplam = Math.Round(toplam * 2, MidpointRounding.AwayFromZero) / 2; // yarım saate yuvarla
                    // A zero total removes any stored value, so stale overtime does not linger.
                    if (toplam > 0) v.Deger[(p.Id, fm.Id)] = (toplam, false); else v.Deger.Remove((p.Id, fm.Id));
                }
            }
        }
        if (v.Personel.Count == 0) uyari.Add("Bu işyerinde bu ay çalışan personel yok.");
        return uyari;
    }

    /// <summary>
    /// Finds approved (DURUM 3), undeleted leave with a positive day count that overlaps the range,
    /// with start and end cut to dates.
    /// </summary>
    private static List<(int personelId, DateTime bas, DateTime bit, bool yillik, bool ucretli, string sgkKod)> OnayliIzinler(DateTime bas, DateTime bit)
    {
        var t = SpHelper.SorguTablo(
            @"SELECT Z.PERSONELID, Z.BASLANGIC, Z.BITIS, ISNULL(T.YILLIKIZIN,0) YIL, ISNULL(T.UCRETLI,0) UCR, ISNULL(T.SGKEKSIKGUNKODU,'') EK
              FROM IK_IZIN Z WITH (NOLOCK) JOIN IK_IZINTURU T WITH (NOLOCK) ON T.IK_IZINTURUID=Z.IZINTURUID
              WHERE Z.FIRMAID=@F AND ISNULL(Z.SIL,0)=0 AND Z.DURUM=3 AND ISNULL(Z.GUN,0) > 0 AND Z.BASLANGIC <= @E AND Z.BITIS >= @B",
            ("@F", FirmaId), ("@B", bas.Date), ("@E", bit.Date));
        return t.Rows.Cast<DataRow>().Select(r => (r.Tam("PERSONELID"), Convert.ToDateTime(r["BASLANGIC"]).Date, Convert.ToDateTime(r["BITIS"]).Date,
            r.Bool("YIL"), r.Bool("UCR"), r.Str("EK"))).ToList();
    }

    /// <summary>Personel özet satırı: kod başına gün sayısı + eksik gün + SGK eksik gün kodu + SGK gün.</summary>
    public static IkPuantajOzet Ozet(IkPuantajVeri v, IkPersonel p, IReadOnlyList<IkPuantajKod> kodlar)
    {
        // Only days with a cell are counted; a day without a cell adds to neither the code counts
        // nor gunSayisi.
        var sayim = new Dictionary<string, decimal>();
        decimal eksik = 0;
        var ekSet = new HashSet<string>();
        int gunSayisi = 0;
        for (var d = v.AyBas; d <= v.AySon; d = d.AddDays(1))
            if (v.Gun.TryGetValue((p.Id, d), out var hcr))
            {
                gunSayisi++;
                sayim[hcr.Kod] = sayim.TryGetValue(hcr.Kod, out var s) ? s + 1 : 1;
                var k = kodlar.FirstOrDefault(x => x.Kod == hcr.Kod);
                // A missing day takes the cell's own missing-day code, or the code's default when
                // the cell has none.
                if (k?.Eksik == true) { eksik++; ekSet.Add(hcr.EksikKodu.Length > 0 ? hcr.EksikKodu : k.EksikKodu); }
            }
        // Tam ay çalışan: 30 − eksik; ay içinde giriş/çıkış: puantajdaki gün − eksik
        bool tamAy = (!p.IseGirisTarihi.HasValue || p.IseGirisTarihi.Value.Date <= v.AyBas)
            && (!p.CikisTarihi.HasValue || p.CikisTarihi.Value.Date >= v.AySon);
        // A full month always starts from 30, whatever the month's length. Two absent days give
        // 28. Someone hired on the 10th of a 30-day month has 21 cells; one unpaid day gives 20.
        // The result is kept between 0 and 30.
        var sgkGun = Math.Clamp((tamAy ? 30 : gunSayisi) - eksik, 0, 30);
        // One distinct missing-day code is used as it is; two or more become "12".
        var ek = ekSet.Count == 0 ? "" : ekSet.Count == 1 ? ekSet.First() : "12";
        return new IkPuantajOzet(sayim, eksik, ek, sgkGun);
    }

    public static void Kaydet(IkPuantajVeri v)
    {
        var baslik = Baslik(v.Yil, v.Ay, v.IsyeriId);
        // The header is read again from the database rather than taken from v.Baslik, so a lock
        // set elsewhere is seen.
        if (baslik?.Kilitli == true) throw new Exception("Bu puantaj kilitli — önce kilidi açın.");
        var kodlar = Kodlar(); // Ozet() içinde de kullanılır; tek sefer
        using var con = DbBaglanti.Ac(Oturum.Dize);
        using var tx = con.BeginTransaction();
        // Every command is bound to the same connection and transaction.
        SqlCommand Hfp(string sql) => new(sql, con, tx);
        int baslikId;
        if (baslik == null)
        {
            using var c1 = Hfp(@"INSERT INTO IK_PUANTAJ (FIRMAID, YIL, AY, ISYERIID, DURUM, ADD_DATE, ADD_USERID)
                              VALUES (@F, @Y, @A, @I, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)");
            c1.Parameters.AddWithValue("@F", FirmaId); c1.Parameters.AddWithValue("@Y", v.Yil); c1.Parameters.AddWithValue("@A", v.Ay);
            c1.Parameters.AddWithValue("@I", v.IsyeriId); c1.Parameters.AddWithValue("@U", UserId);
            baslikId = Convert.ToInt32(c1.ExecuteScalar());
        }
        else
        {
            baslikId = baslik.Id;
            using var c2 = Hfp("UPDATE IK_PUANTAJ SET EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_PUANTAJID=@ID AND FIRMAID=@F");
            c2.Parameters.AddWithValue("@U", UserId); c2.Parameters.AddWithValue("@ID", baslikId); c2.Parameters.AddWithValue("@F", FirmaId);
            c2.ExecuteNonQuery();
        }
        // All detail rows of the header are deleted and rebuilt from v, so anything absent from v
        // is gone after saving. Table names come only from this fixed array.
        foreach (var tablo in new[] { "IK_PUANTAJ_GUN", "IK_PUANTAJ_DEGER", "IK_PUANTAJ_PERSONEL" })
        {
            using var c = Hfp($"DELETE FROM {tablo} WHERE FIRMAID=@F AND PUANTAJID=@P");
            c.Parameters.AddWithValue("@F", FirmaId); c.Parameters.AddWithValue("@P", baslikId); c.ExecuteNonQuery();
        }
        using (var cg = Hfp(@"INSERT INTO IK_PUANTAJ_GUN (FIRMAID, PUANTAJID, PERSONELID, TARIH, KOD, EKSIKGUNKODU, ELLE)
                           VALUES (@F, @P, @PER, @T, @K, @E, @L)"))
        {
            cg.Parameters.Add("@F", System.Data.SqlDbType.Int).Value = FirmaId; cg.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = baslikId;
            cg.Parameters.Add("@PER", System.Data.SqlDbType.Int); cg.Parameters.Add("@T", System.Data.SqlDbType.Date);
            cg.Parameters.Add("@K", System.Data.SqlDbType.NVarChar, 10); cg.Parameters.Add("@E", System.Data.SqlDbType.NVarChar, 5);
            cg.Parameters.Add("@L", System.Data.SqlDbType.Bit);
            // Only cells inside the month are written; an empty missing-day code is stored as
            // NULL.
            foreach (var ((pid, t), hcr) in v.Gun.Where(g => g.Key.Item2 >= v.AyBas && g.Key.Item2 <= v.AySon))
            {
                cg.Parameters["@PER"].Value = pid; cg.Parameters["@T"].Value = t; cg.Parameters["@K"].Value = hcr.Kod;
                cg.Parameters["@E"].Value = hcr.EksikKodu.Length > 0 ? hcr.EksikKodu : DBNull.Value;
                cg.Parameters["@L"].Value = hcr.Elle; cg.ExecuteNonQuery();
            }
        }
        using (var cd = Hfp("INSERT INTO IK_PUANTAJ_DEGER (FIRMAID, PUANTAJID, PERSONELID, MESAIID, MIKTAR, ELLE) VALUES (@F, @P, @PER, @M, @MK, @L)"))
        {
            cd.Parameters.Add("@F", System.Data.SqlDbType.Int).Value = FirmaId; cd.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = baslikId;
            cd.Parameters.Add("@PER", System.Data.SqlDbType.Int); cd.Parameters.Add("@M", System.Data.SqlDbType.Int);
            cd.Parameters.Add("@MK", System.Data.SqlDbType.Decimal); cd.Parameters["@MK"].Precision = 9; cd.Parameters["@MK"].Scale = 2;
            cd.Parameters.Add("@L", System.Data.SqlDbType.Bit);
            // Zero amounts are not stored.
            foreach (var ((pid, mid), (miktar, elle)) in v.Deger.Where(x => x.Value.Item1 != 0))
            { cd.Parameters["@PER"].Value = pid; cd.Parameters["@M"].Value = mid; cd.Parameters["@MK"].Value = miktar; cd.Parameters["@L"].Value = elle; cd.ExecuteNonQuery(); }
        }
        using (var cp = Hfp(@"INSERT INTO IK_PUANTAJ_PERSONEL (FIRMAID, PUANTAJID, PERSONELID, SGKGUN, EKSIKGUN, EKSIKGUNKODU) VALUES (@F, @P, @PER, @S, @E, @K)"))
        {
            cp.Parameters.Add("@F", System.Data.SqlDbType.Int).Value = FirmaId; cp.Parameters.Add("@P", System.Data.SqlDbType.Int).Value = baslikId;
            cp.Parameters.Add("@PER", System.Data.SqlDbType.Int); cp.Parameters.Add("@S", System.Data.SqlDbType.Decimal);
            cp.Parameters.Add("@E", System.Data.SqlDbType.Decimal); cp.Parameters["@S"].Precision = 5; cp.Parameters["@S"].Scale = 2;
            cp.Parameters["@E"].Precision = 5; cp.Parameters["@E"].Scale = 2; cp.Parameters.Add("@K", System.Data.SqlDbType.NVarChar, 5);
            // A summary row is written for every listed person, including those without any cells.
            foreach (var p in v.Personel)
            {
                var ozet = Ozet(v, p, kodlar);
                cp.Parameters["@PER"].Value = p.Id; cp.Parameters["@S"].Value = ozet.SgkGun; cp.Parameters["@E"].Value = ozet.EksikGun;
                cp.Parameters["@K"].Value = ozet.EksikGunKodu.Length > 0 ? ozet.EksikGunKodu : DBNull.Value; cp.ExecuteNonQuery();
            }
        }
        // If anything throws before this point, disposing the transaction undoes the header insert
        // and the deletes as well.
        tx.Commit();
        // Reloads the header after commit so that v carries the new id and its state.
        v.Baslik = Baslik(v.Yil, v.Ay, v.IsyeriId);
        LogServis.Yaz("IK_PUANTAJ", "Puantaj Kaydet", $"Puantaj {v.Ay:00}/{v.Yil} işyeri {v.IsyeriId}: {v.Personel.Count} personel", baslikId);
    }

    public static void KilitDegistir(IkPuantajVeri v, bool kilitle)
    {
        // The permission is checked first, then whether a saved header exists.
        if (!IkYetki.Al().BordroOnay) throw new Exception("Puantaj kilitleme yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri → Bordro Onay).");
        if (v.Baslik == null) throw new Exception("Önce puantajı kaydedin.");
        // Locking and unlocking run the same update: DURUM becomes 1 or 0, and both stamp the
        // current user and time.
        SpHelper.SorguCalistir(
            @"UPDATE IK_PUANTAJ SET DURUM=@D, KILITUSERID=@U, KILITTARIHI=GETDATE() WHERE IK_PUANTAJID=@ID AND FIRMAID=@F",
            ("@D", kilitle ? 1 : 0), ("@U", UserId), ("@ID", v.Baslik.Id), ("@F", FirmaId));
        LogServis.Yaz("IK_PUANTAJ", kilitle ? "Kilitle" : "Kilidi Aç", $"Puantaj {v.Ay:00}/{v.Yil} işyeri {v.IsyeriId}", v.Baslik.Id);
        // Refreshes v so that the lock state shown matches the database.
        v.Baslik = Baslik(v.Yil, v.Ay, v.IsyeriId);
    }
}
