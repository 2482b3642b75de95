/*
 * Manages restaurant table reservations for the logged-in firm: reading them with their assigned
 * tables, finding table time clashes, suggesting tables by party size, saving, changing status and
 * soft-deleting. Every read except the two scalar lookups goes through Oku, which filters by firm
 * and the SIL flag and attaches each reservation's table ids and numbers. Listele, Getir,
 * MasaCakismalari and YaklasanMasaRezervasyonlari all build on it. Kaydet normalises and validates
 * input, checks seat capacity and clashing tables in the database, then writes the reservation and
 * its table rows in one transaction. Time windows come from ParamServis settings clamped to fixed
 * ranges.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Reservation record. MasaIdler holds the linked table ids; MasaNolar holds only the joined table
/// numbers for display.
/// </summary>
public sealed class RestoranRezervasyon
{
    public int Id, FisCounter; public string AdSoyad = "", Telefon = ""; public int Kisi = 2; public DateTime Baslangic, Bitis;
    public int DepId; public string DepAdi = ""; public string Aciklama = ""; public int Durum;
    public List<int> MasaIdler = new();
    public string MasaNolar = "";   // STRING_AGG ile dolar (görüntüleme)
    public string DurumAdi => RestoranRezervasyonServis.DurumAdi(Durum);
    /// <summary>
    /// True only for a waiting reservation more than GelmediToleransDk minutes past its start. For
    /// example, a 19:00 start with a 30-minute tolerance becomes late just after 19:30 local time.
    /// </summary>
    public bool Gecikti => Durum == RestoranRezervasyonServis.Bekliyor
                           && DateTime.Now > Baslangic.AddMinutes(RestoranRezervasyonServis.GelmediToleransDk);
}

/// <summary>Rezervasyon CRUD + masaya eşleştirme.
/// Çakışma = zaman aralığı kesişimi.</summary>
public static class RestoranRezervasyonServis
{
    /// <summary>
    /// Status codes stored in DURUM. The SQL below uses the literals 0 and 1 for Bekliyor and
    /// Geldi, so these values must stay in step with those queries.
    /// </summary>
    public const int Bekliyor = 0, Geldi = 1, Gelmedi = 2, Iptal = 3;
    /// <summary>
    /// Firm, branch and user are read from the session on every access, so Oturum.Kullanici must be
    /// set before any method here runs.
    /// </summary>
    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int SubeId => Oturum.Kullanici.SubeId;
    private static int UserId => Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// s must not be null; callers null-coalesce before calling.
    /// </summary>
    private static string Kirp(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

    /// <summary>Masanın oturma süresi (dk) — ParamServis (varsayılan 120, ~2 saat).</summary>
    public static int SureDk => Math.Clamp((int)ParamServis.Sayi("Rezervasyon Oturma Süresi (dk)", 120), 15, 720);
    /// <summary>Masa, rezervasyon saatinden kaç dk önce sarıya döner (varsayılan 60 dakika).</summary>
    public static int RezerveGosterDk => Math.Clamp((int)ParamServis.Sayi("Rezervasyon Masa Rezerve Gösterimi (dk)", 60), 0, 720);
    /// <summary>Rezervasyon saatinden kaç dk sonra hâlâ "Bekliyor" ise Gelmedi sayılır (varsayılan 30 dk).</summary>
    public static int GelmediToleransDk => Math.Clamp((int)ParamServis.Sayi("Rezervasyon Gelmedi Toleransı (dk)", 30), 0, 720);

    /// <summary>
    /// Unknown codes yield "?".
    /// </summary>
    public static string DurumAdi(int durum) => durum switch
    {
        Bekliyor => "Bekliyor", Geldi => "Geldi", Gelmedi => "Gelmedi", Iptal => "İptal", _ => "?"
    };

    // ---------- okuma ----------
    /// <summary>[bas, bit) zaman aralığıyla kesişen, silinmemiş rezervasyonlar (masa listesiyle birleşik, zamana göre sıralı).</summary>
    public static List<RestoranRezervasyon> Listele(DateTime bas, DateTime bit)
        => Oku("R.BASLANGIC < @BIT AND R.BITIS > @BAS", ("@BAS", bas), ("@BIT", bit));

    /// <summary>
    /// Returns null when the id is missing, belongs to another firm, or is soft-deleted.
    /// </summary>
    public static RestoranRezervasyon Getir(int id) => Oku("R.REZID=@ID", ("@ID", id)).FirstOrDefault();

    private static List<RestoranRezervasyon> Oku(string kosul, params (string, object)[] ekParam)
    {
        var pr = new List<(string, object)> { ("@F", FirmaId) };
        pr.AddRange(ekParam);
        // Two correlated subqueries give each row comma-joined table ids for parsing and ",
        // "-joined table numbers for display. A reservation with no tables gets empty strings
        // through ISNULL.
        DataTable dt = SpHelper.SorguTablo(
            @"SELECT R.REZID, R.BASLANGIC, R.BITIS, R.ADSOYAD, R.TELEFON, R.KISI, ISNULL(R.DEPID,0) DEPID,
                      ISNULL(D.ADI,'') DEPADI, R.ACIKLAMA, R.DURUM, ISNULL(R.FISCOUNTER,0) FISCOUNTER,
                      ISNULL((SELECT STRING_AGG(CAST(RM.MASAID AS NVARCHAR(12)), ',') FROM RESTORAN_REZMASA RM WITH (NOLOCK)
                               WHERE RM.REZID=R.REZID),'') MASAIDLER,
                      ISNULL((SELECT STRING_AGG(M.MASANO, ', ') FROM RESTORAN_REZMASA RM WITH (NOLOCK)
                               JOIN MASALAR M WITH (NOLOCK) ON M.MASAID=RM.MASAID
                               WHERE RM.REZID=R.REZID),'') MASANOLAR
               FROM RESTORAN_REZERVASYON R WITH (NOLOCK)
               LEFT JOIN DEPART D WITH (NOLOCK) ON D.DEPARTMANID=R.DEPID AND D.FIRMAID=R.FIRMAID
               WHERE R.FIRMAID=@F AND ISNULL(R.SIL,0)=0 AND " + kosul + @"
               ORDER BY R.BASLANGIC, R.REZID", pr.ToArray());
        var liste = new List<RestoranRezervasyon>();
        // An id string such as "3,7" parses to [3, 7]; non-numeric or non-positive parts are
        // dropped.
        foreach (DataRow r in dt.Rows)
            liste.Add(new RestoranRezervasyon
            {
                Id = r.Tam("REZID"), Baslangic = Convert.ToDateTime(r["BASLANGIC"]), Bitis = Convert.ToDateTime(r["BITIS"]),
                AdSoyad = r.Str("ADSOYAD"), Telefon = r.Str("TELEFON"), Kisi = r.Tam("KISI"),
                DepId = r.Tam("DEPID"), DepAdi = r.Str("DEPADI"), Aciklama = r.Str("ACIKLAMA"),
                Durum = r.Tam("DURUM"), FisCounter = r.Tam("FISCOUNTER"),
                MasaIdler = r.Str("MASAIDLER").Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => int.TryParse(s, out int v) ? v : 0).Where(i => i > 0).ToList(),
                MasaNolar = r.Str("MASANOLAR")
            });
        return liste;
    }

    /// <summary>Verilen zaman aralığında bekleyen/geldi rezervasyonu olan masalar → rezervasyon
    /// (çakışma uyarısı/otomatik masa seçimi için). <paramref name="haricRezId"/> düzenlenen kaydın kendisi.</summary>
    public static Dictionary<int, RestoranRezervasyon> MasaCakismalari(DateTime bas, DateTime bit, int haricRezId)
    {
        var harita = new Dictionary<int, RestoranRezervasyon>();
        foreach (var r in Listele(bas, bit))
        {
            // The reservation being edited and those marked Gelmedi or Iptal do not block a table.
            if (r.Id == haricRezId || r.Durum is not (Bekliyor or Geldi)) continue;
            // TryAdd keeps the first reservation per table, which is the earliest start because
            // Listele sorts by BASLANGIC.
            foreach (int m in r.MasaIdler) harita.TryAdd(m, r);
        }
        return harita;
    }

    /// <summary>Masa rezerve görünümü için: başlangıcı şu andan <see cref="RezerveGosterDk"/> dk sonrasına
    /// kadar olan (gelmedi toleransı kadar geçmişi de kapsayan) bekleyen rezervasyonları masaya göre döndür.</summary>
    public static Dictionary<int, RestoranRezervasyon> YaklasanMasaRezervasyonlari()
    {
        var simdi = DateTime.Now;
        var harita = new Dictionary<int, RestoranRezervasyon>();
        // Window on start time, both ends inclusive. For example, at 18:00 with RezerveGosterDk 60
        // and tolerance 30, it covers starts from 17:30 to 19:00.
        var liste = Oku("R.DURUM=0 AND R.BASLANGIC <= @UST AND R.BASLANGIC >= @ALT",
            ("@UST", simdi.AddMinutes(RezerveGosterDk)), ("@ALT", simdi.AddMinutes(-GelmediToleransDk)));
        // When a table has several reservations, the earliest start wins.
        foreach (var r in liste) foreach (int m in r.MasaIdler) harita.TryAdd(m, r);
        return harita;
    }

    /// <summary>
    /// Counts waiting reservations starting from today's local midnight up to, but not including,
    /// the next midnight.
    /// </summary>
    public static int BugunBekleyenSayisi()
        => Convert.ToInt32(SpHelper.Skaler(
            @"SELECT COUNT(*) FROM RESTORAN_REZERVASYON WITH (NOLOCK)
              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND DURUM=0 AND BASLANGIC >= @BAS AND BASLANGIC < @BIT",
            ("@F", FirmaId), ("@BAS", DateTime.Today), ("@BIT", DateTime.Today.AddDays(1))));

    /// <summary>Telefon (kayıtlı hâli) için en son girilen rezervasyonun Ad Soyad'ı.</summary>
    public static string SonAdSoyad(string telefon)
    {
        // Normalised the same way Kaydet stores TELEFON, so the equality match works. Fewer than 7
        // characters after cleaning returns "" without a query.
        telefon = TelefonTemizle(telefon);
        if (telefon.Length < 7) return "";
        // The latest reservation is the one with the highest REZID; rows with an empty name are
        // skipped.
        object? sonuc = SpHelper.Skaler(
            @"SELECT TOP 1 ADSOYAD FROM RESTORAN_REZERVASYON WITH (NOLOCK)
              WHERE FIRMAID=@F AND TELEFON=@T AND ISNULL(SIL,0)=0 AND ADSOYAD<>''
              ORDER BY REZID DESC", ("@F", FirmaId), ("@T", telefon));
        // No matching row gives an empty string.
        return Convert.ToString(sonuc) ?? "";
    }

    // ---------- normalize + masa önerisi ----------
    public static string TelefonTemizle(string tel)
    {
        // Null becomes "".
        tel = (tel ?? "").Trim();
        string rakam = new string(tel.Where(char.IsDigit).ToArray());
        // Keeps digits only, plus a leading '+' when the trimmed input started with one. For
        // example, " +1 (555) 010-2000 " becomes "+15550102000".
        return tel.StartsWith('+') ? "+" + rakam : rakam;
    }

    /// <summary>Salonun boş masalarından kişi sayısına göre önerilen set:
    /// yeterli en küçük tekil masa varsa o; yoksa en büyük masadan aşağı doğru
    /// toplam &gt;= kişi olana kadar.</summary>
    public static List<int> MasaOner(IEnumerable<MasaTanim> salonMasalari, IReadOnlyDictionary<int, RestoranRezervasyon> cakismalar, int kisi)
    {
        // Candidates are non-virtual tables with a positive seat count that are not in the clash
        // map.
        var bos = salonMasalari.Where(m => !m.Sanal && m.KisiSayisi > 0 && !cakismalar.ContainsKey(m.Id)).ToList();
        // Picks the smallest single table that seats everyone. For example, 5 people with free
        // tables of 2, 4, 6 and 8 seats gets the 6.
        var tekil = bos.Where(m => m.KisiSayisi >= kisi).OrderBy(m => m.KisiSayisi).FirstOrDefault();
        if (tekil != null) return new List<int> { tekil.Id };
        var sonuc = new List<int>();
        int toplam = 0;
        // Otherwise adds tables largest first until the seats are enough. For example, 10 people
        // with 2, 4 and 6 seats gets the 6 and then the 4, giving 10.
        foreach (var m in bos.OrderByDescending(m => m.KisiSayisi))
        {
            sonuc.Add(m.Id); toplam += m.KisiSayisi;
            if (toplam >= kisi) return sonuc;
        }
        // All free seats together are too few.
        return new List<int>();       // yetmiyorsa boş
    }

    // ---------- yazma ----------
    /// <summary>Yeni (Id=0) ya da güncelleme. Kapasite ve masa çakışması (bekleyen/geldi
    /// kayıtlar) kaydetmeden önce sunucuda doğrulanır; kayıt ve masa satırları tek transaction'da yazılır.</summary>
    public static int Kaydet(RestoranRezervasyon r)
    {
        // Trims and truncates to the column lengths. Telefon gets the same normalisation
        // SonAdSoyad looks up by.
        r.AdSoyad = Kirp((r.AdSoyad ?? "").Trim(), 100);
        r.Telefon = Kirp(TelefonTemizle(r.Telefon), 30);
        r.Aciklama = Kirp((r.Aciklama ?? "").Trim(), 250);
        // Duplicates are removed so the capacity sum and the table inserts count each table once.
        r.MasaIdler = r.MasaIdler.Distinct().ToList();
        // Each check throws a plain Exception whose message is meant for the user.
        if (r.AdSoyad.Length == 0) throw new Exception("Ad Soyad girin.");
        if (r.Kisi <= 0) throw new Exception("Kişi sayısı girin.");
        if (r.Bitis <= r.Baslangic) throw new Exception("Bitiş saati başlangıçtan sonra olmalı.");
        if (r.MasaIdler.Count == 0) throw new Exception("En az bir masa seçin.");
        // The past-time check applies only to new records, so existing past reservations can still
        // be edited.
        if (r.Id == 0 && r.Bitis < DateTime.Now) throw new Exception("Geçmiş bir saate rezervasyon yapılamaz.");

        // The ids are joined into the SQL IN lists below.
        string inList = string.Join(",", r.MasaIdler);

        // Kapasite: tüm masaların kişi sayısı tanımlıysa toplam koltuk kişi sayısından az olamaz
        DataTable kap = SpHelper.SorguTablo(
            @"SELECT ISNULL(SUM(CASE WHEN ISNULL(KISIS,0) > 0 THEN KISIS ELSE 0 END),0) TOPLAM,
                      SUM(CASE WHEN ISNULL(KISIS,0) <= 0 THEN 1 ELSE 0 END) TANIMSIZ
               FROM MASALAR WITH (NOLOCK) WHERE FIRMAID=@F AND MASAID IN (" + inList + ")", ("@F", FirmaId));
        // TOPLAM sums only the positive seat counts; TANIMSIZ counts selected tables with no seat
        // count.
        int topKoltuk = kap.Rows[0].Tam("TOPLAM");
        // The capacity check runs only when every selected table has a seat count. For example,
        // tables of 4 and 2 seats with 7 people throws an exception.
        if (kap.Rows[0].Tam("TANIMSIZ") == 0 && r.Kisi > topKoltuk)
            throw new Exception($"Kapasite yetersiz: seçili masalar {topKoltuk} kişilik, rezervasyon {r.Kisi} kişi. Masa ekleyin.");

        // Çakışma: zaman aralığıyla kesişen başka bekleyen/geldi rezervasyonda aynı masa var mı?
        DataTable cak = SpHelper.SorguTablo(
            @"SELECT TOP 1 M.MASANO, R.ADSOYAD, R.BASLANGIC, R.BITIS
               FROM RESTORAN_REZMASA RM WITH (NOLOCK)
               JOIN RESTORAN_REZERVASYON R WITH (NOLOCK) ON R.REZID=RM.REZID
               JOIN MASALAR M WITH (NOLOCK) ON M.MASAID=RM.MASAID
               WHERE R.FIRMAID=@F AND ISNULL(R.SIL,0)=0 AND R.DURUM IN (0,1) AND R.REZID<>@ID
                 AND RM.MASAID IN (" + inList + ") AND R.BASLANGIC < @BIT AND R.BITIS > @BAS",
            ("@F", FirmaId), ("@ID", r.Id), ("@BAS", r.Baslangic), ("@BIT", r.Bitis));
        // Only the first clash found is reported.
        if (cak.Rows.Count > 0)
        {
            var c = cak.Rows[0];
            throw new Exception($"Masa {c.Str("MASANO")} bu saatte dolu: {c.Str("ADSOYAD")} " +
                $"({Convert.ToDateTime(c["BASLANGIC"]):HH:mm}-{Convert.ToDateTime(c["BITIS"]):HH:mm}).");
        }

        // One INSERT per table, each referring to @REZ, which is declared inside the batch.
        string masalar = string.Join(" ", r.MasaIdler.Select(m => $"INSERT INTO RESTORAN_REZMASA (REZID, MASAID) VALUES (@REZ, {m});"));
        var ptr = new (string, object)[]
        {
            ("@F", FirmaId), ("@S", SubeId), ("@BAS", r.Baslangic), ("@BIT", r.Bitis), ("@AD", r.AdSoyad),
            ("@TEL", r.Telefon), ("@KISI", r.Kisi), ("@DEP", r.DepId), ("@ACIK", r.Aciklama),
            ("@U", UserId), ("@ID", r.Id)
        };
        if (r.Id == 0)
        {
            // XACT_ABORT rolls back the whole transaction on any error, so the reservation and its
            // table rows are written together or not at all. SCOPE_IDENTITY supplies the new REZID
            // returned by the final SELECT.
            object? yeni = SpHelper.Skaler(
                $@"SET XACT_ABORT ON;
                   BEGIN TRAN;
                   INSERT INTO RESTORAN_REZERVASYON (FIRMAID, SUBEID, BASLANGIC, BITIS, ADSOYAD, TELEFON, KISI, DEPID,
                                                     ACIKLAMA, DURUM, SIL, ADD_DATE, ADD_USERID)
                   VALUES (@F, @S, @BAS, @BIT, @AD, @TEL, @KISI, @DEP, @ACIK, 0, 0, GETDATE(), @U);
                   DECLARE @REZ INT = CAST(SCOPE_IDENTITY() AS INT);
                   {masalar}
                   COMMIT;
                   SELECT @REZ", ptr);
            // The new id is written back onto the passed object.
            r.Id = Convert.ToInt32(yeni);
            LogServis.Ekle("RESTORAN_REZERVASYON", r.Id, $"Rezervasyon Eklendi \\ {r.AdSoyad} \\ {r.Baslangic:dd.MM.yyyy HH:mm} \\ {r.Kisi} kişi");
        }
        else
        {
            // Izle is called before the UPDATE and DuzeltLogla after it, so the update must stay
            // between them.
            var log = LogServis.Izle("RESTORAN_REZERVASYON", "REZID", r.Id);
            // The table set is replaced by deleting all existing table rows and reinserting them.
            // DURUM and SIL are not touched here.
            SpHelper.SorguCalistir(
                $@"SET XACT_ABORT ON;
                   BEGIN TRAN;
                   UPDATE RESTORAN_REZERVASYON SET BASLANGIC=@BAS, BITIS=@BIT, ADSOYAD=@AD, TELEFON=@TEL, KISI=@KISI,
                          DEPID=@DEP, ACIKLAMA=@ACIK, EDIT_DATE=GETDATE(), EDIT_USERID=@U
                    WHERE REZID=@ID AND FIRMAID=@F;
                   DECLARE @REZ INT = @ID;
                   DELETE FROM RESTORAN_REZMASA WHERE REZID=@REZ;
                   {masalar}
                   COMMIT;", ptr);
            log.DuzeltLogla(null);
        }
        return r.Id;
    }

    /// <summary>Durum: 0=Bekliyor, 1=Geldi, 2=Gelmedi, 3=İptal. <paramref name="fisCounter"/> &gt; 0 ise
    /// FISCOUNTER alanına yazılır.</summary>
    public static void DurumGuncelle(int id, int durum, int fisCounter = 0)
    {
        // FISCOUNTER is overwritten only when fisCounter is greater than 0, so 0 keeps the stored
        // value. DURUMZAMAN is stamped on every call.
        SpHelper.SorguCalistir(
            @"UPDATE RESTORAN_REZERVASYON SET DURUM=@D, DURUMZAMAN=GETDATE(),
                     FISCOUNTER=CASE WHEN @FC > 0 THEN @FC ELSE FISCOUNTER END,
                     EDIT_DATE=GETDATE(), EDIT_USERID=@U
              WHERE REZID=@ID AND FIRMAID=@F",
            ("@D", durum), ("@FC", fisCounter), ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        LogServis.Ekle("RESTORAN_REZERVASYON", id, "Rezervasyon Durumu \\ " + DurumAdi(durum) + (fisCounter > 0 ? $" \\ Fiş #{fisCounter}" : ""));
    }

    /// <summary>Sil = SIL=-2 + silme logu.</summary>
    public static void Sil(int id, string adSoyad)
    {
        // Soft delete: with SIL=-2, the ISNULL(SIL,0)=0 filters in Oku, the count and the clash
        // query no longer see the reservation.
        SpHelper.SorguCalistir(
            "UPDATE RESTORAN_REZERVASYON SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE REZID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", id), ("@F", FirmaId));
        // adSoyad is used only in the log text.
        LogServis.Sil("RESTORAN_REZERVASYON", id, "Rezervasyon Silindi \\ " + adSoyad);
    }
}
