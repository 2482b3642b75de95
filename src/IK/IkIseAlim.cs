/*
 * Manages job candidates in IK_ADAY for the signed-in user's company: filtered listing, saving,
 * soft-deleting, status changes and conversion into a personnel record. IkAday carries one
 * candidate row, with the joined depot, department and position names and the count of attached
 * BELGELER files. IkYetki decides which sensitive fields are read and written: previous salary
 * needs UcretGor, and the smoking, alcohol and criminal-record fields need OzelBilgi. Kaydet
 * builds one column list and derives the INSERT, the UPDATE and the positional @P parameters from
 * it. PersoneleDonustur saves a personnel card through IkServis and then links it back to the
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.IK;

/// <summary>Personel adayı — IK_ADAY tablosu.</summary>
public sealed class IkAday
{
    public int Id;
    /// <summary>
    /// New candidates default to today's date; a null date is saved as NULL.
    /// </summary>
    public DateTime? BasvuruTarihi = DateTime.Today;
    public string Adi = "", Soyadi = "", Tckn = "", Tel = "", Email = "", Il = "", Ilce = "", Adres = "", Notlar = "";
    public int Durum;                    // 0 Başvurdu,1 Görüşmede,2 Olumlu,3 Olumsuz,4 İşe Alındı,5 Beklemede
    /// <summary>
    /// Zero means unset, and Kaydet writes zero or negative ids as NULL through Nul. PersonelId is
    /// set only by PersoneleDonustur, never by Kaydet.
    /// </summary>
    public int DepoId, DepartmanId, PozisyonId, PersonelId;
    public string OncekiIsyeri = "", OncekiGorevi = "";
    public decimal OncekiMaas;
    public string BasvuruSekli = "";
    public bool Sigara, Alkol, AdliSicil;
    public string AdliSicilSebebi = "", YabanciDil = "";
    /// <summary>
    /// Kaydet reads indexes 0 to 2 of each array, so each array must keep at least three entries.
    /// </summary>
    public string[] RefAd = { "", "", "" }, RefGorev = { "", "", "" }, RefTel = { "", "", "" };
    /// <summary>
    /// Adaylar fills this with the count of non-deleted BELGELER rows for the candidate; Kaydet
    /// does not write it.
    /// </summary>
    public int DosyaSayisi;
    public string DepoAdi = "", DepartmanAdi = "", PozisyonAdi = "";

    public string AdSoyad => $"{Adi} {Soyadi}".Trim();
    public string DurumAdi => IkAdayServis.DurumAdi(Durum);
}

public static class IkAdayServis
{
    public const string BelgeTablo = "IK_ADAY";

    /// <summary>
    /// The entries are in display order, not code order: Beklemede (5) sits between Görüşmede and
    /// Olumlu.
    /// </summary>
    public static readonly (int Id, string Ad)[] Durumlar =
    {
        (0, "Başvurdu"), (1, "Görüşmede"), (5, "Beklemede"), (2, "Olumlu"), (3, "Olumsuz"), (4, "İşe Alındı") };
    /// <summary>
    /// For an unknown code, FirstOrDefault yields a default tuple whose Ad is null, so the number
    /// itself is returned; for example, 7 gives "7".
    /// </summary>
    public static string DurumAdi(int d) => Durumlar.FirstOrDefault(x => x.Id == d).Ad ?? d.ToString();

    private static int FirmaId => Oturum.Kullanici.FirmaId;
    private static int UserId => Oturum.Kullanici.NovaUserId;
    /// <summary>
    /// Null becomes empty, then the text is trimmed, then cut to n characters; for example, Kirp("
    /// Ankara ", 3) gives "Ank".
    /// </summary>
    private static string Kirp(string s, int n) { s = (s ?? "").Trim(); return s.Length > n ? s.Substring(0, n) : s; }
    /// <summary>
    /// Text that is blank after trimming becomes DBNull, so the column is stored as NULL rather
    /// than as an empty string.
    /// </summary>
    private static object NulStr(string s, int n) { var t = Kirp(s, n); return t.Length > 0 ? (object)t : DBNull.Value; }
    /// <summary>
    /// Non-positive ids become DBNull, so unset foreign keys are stored as NULL.
    /// </summary>
    private static object Nul(int id) => id > 0 ? (object)id : DBNull.Value;

    // ---------- LİSTE ----------
    public static List<IkAday> Adaylar(KayitDurum durum, DateTime? bas, DateTime? bit, int[] durumlar)
    {
        // Permissions are read once per call and decide which sensitive fields are filled in the
        // results.
        var yetki = IkYetki.Al();
        // SilKosul supplies the deleted-state condition for alias A according to durum.
        var wh = new List<string> { "A.FIRMAID=@F", TanimServis.SilKosul(durum, "A") };
        if (bas != null) wh.Add("A.BASVURUTARIHI >= @B");
        if (bit != null) wh.Add("A.BASVURUTARIHI <= @E");
        // Status codes are placed directly into an IN list; a null or empty array applies no
        // status filter.
        if (durumlar != null && durumlar.Length > 0)
            wh.Add("ISNULL(A.DURUM,0) IN (" + string.Join(",", durumlar) + ")");
        string sql = "SELECT A.*, ISNULL(D.DEPOADI,'') DEPOADI, ISNULL(DP.ADI,'') DEPARTMANADI, ISNULL(Z.ADI,'') POZISYONADI,\n                      (SELECT COUNT(*) FROM BELGELER B WITH (NOLOCK) WHERE B.FIRMAID=A.FIRMAID AND B.TABLO='IK_ADAY' AND B.TABLOID=A.IK_ADAYID AND ISNULL(B.SIL,0)=0) DOSYA\n               FROM IK_ADAY A WITH (NOLOCK)\n               LEFT JOIN DEPO D WITH (NOLOCK) ON D.DEPOID=A.DEPOID\n               LEFT JOIN IK_DEPARTMAN DP WITH (NOLOCK) ON DP.IK_DEPARTMANID=A.DEPARTMANID\n               LEFT JOIN IK_POZISYON Z WITH (NOLOCK) ON Z.IK_POZISYONID=A.POZISYONID\n               WHERE " + string.Join(" AND ", wh)
                   + " ORDER BY A.BASVURUTARIHI DESC, A.IK_ADAYID DESC";
        // @B and @E are always passed, as DBNull when unused. Both bounds are cut to their date
        // part and are inclusive.
        var t = SpHelper.SorguTablo(sql, ("@F", FirmaId), ("@B", bas?.Date ?? (object)DBNull.Value),
                                    ("@E", bit?.Date ?? (object)DBNull.Value));
        // Without UcretGor the previous salary comes back as 0. Without OzelBilgi the smoking,
        // alcohol and record fields come back false or empty, whatever is stored.
        return t.Rows.Cast<DataRow>().Select(r => new IkAday {
            Id = r.Tam("IK_ADAYID"), BasvuruTarihi = r["BASVURUTARIHI"] is DBNull ? null : Convert.ToDateTime(r["BASVURUTARIHI"]),
            Adi = r.Str("ADI"), Soyadi = r.Str("SOYADI"), Tckn = r.Str("TCKN"), Tel = r.Str("TEL"), Email = r.Str("EMAIL"),
            Il = r.Str("IL"), Ilce = r.Str("ILCE"), Adres = r.Str("ADRES"), Notlar = r.Str("NOTLAR"),
            Durum = r.Tam("DURUM"), DepoId = r.Tam("DEPOID"), DepartmanId = r.Tam("DEPARTMANID"),
            PozisyonId = r.Tam("POZISYONID"), PersonelId = r.Tam("PERSONELID"),
            OncekiIsyeri = r.Str("ONCEKIISYERI"), OncekiGorevi = r.Str("ONCEKIGOREVI"),
            OncekiMaas = yetki.UcretGor ? r.Ondalik("ONCEKIMAAS") : 0,
            BasvuruSekli = r.Str("BASVURUSEKLI"),
            Sigara = yetki.OzelBilgi && r.Bool("SIGARA"), Alkol = yetki.OzelBilgi && r.Bool("ALKOL"),
            AdliSicil = yetki.OzelBilgi && r.Bool("ADLISICIL"), AdliSicilSebebi = yetki.OzelBilgi ? r.Str("ADLISICILSEBEBI") : "",
            YabanciDil = r.Str("YABANCIDIL"),
            RefAd = new[] { r.Str("REF1AD"), r.Str("REF2AD"), r.Str("REF3AD") },
            RefGorev = new[] { r.Str("REF1GOREV"), r.Str("REF2GOREV"), r.Str("REF3GOREV") },
            RefTel = new[] { r.Str("REF1TEL"), r.Str("REF2TEL"), r.Str("REF3TEL") },
            DepoAdi = r.Str("DEPOADI"), DepartmanAdi = r.Str("DEPARTMANADI"), PozisyonAdi = r.Str("POZISYONADI"),
            DosyaSayisi = r.Tam("DOSYA") }).ToList();
    }

    // ---------- KAYDET ----------
    public static int Kaydet(IkAday x)
    {
        // Here the permissions decide which columns are written, not only which are shown.
        var yetki = IkYetki.Al();
        // Only the first name is required; a name that is blank after trimming throws before any
        // SQL runs.
        if (Kirp(x.Adi, 50).Length == 0) throw new Exception("Adı boş olamaz.");
        // Each entry's position i becomes its parameter name @P{i}. The column list, the INSERT
        // values and the UPDATE SET clause stay aligned because all three are built from this one
        // list.
        var cols = new List<(string Ad, object V)> {
            ("BASVURUTARIHI", (object?)x.BasvuruTarihi?.Date ?? DBNull.Value),
            ("ADI", Kirp(x.Adi, 50)), ("SOYADI", NulStr(x.Soyadi, 50)), ("TCKN", NulStr(x.Tckn, 11)),
            ("TEL", NulStr(x.Tel, 30)), ("EMAIL", NulStr(x.Email, 100)), ("IL", NulStr(x.Il, 30)),
            ("ILCE", NulStr(x.Ilce, 30)), ("ADRES", NulStr(x.Adres, 300)), ("NOTLAR", NulStr(x.Notlar, 500)),
            ("ONCEKIISYERI", NulStr(x.OncekiIsyeri, 100)), ("ONCEKIGOREVI", NulStr(x.OncekiGorevi, 100)),
            ("BASVURUSEKLI", NulStr(x.BasvuruSekli, 50)), ("YABANCIDIL", NulStr(x.YabanciDil, 100)),
            ("DURUM", x.Durum), ("DEPOID", Nul(x.DepoId)), ("DEPARTMANID", Nul(x.DepartmanId)),
            ("POZISYONID", Nul(x.PozisyonId)) };
        // The three reference slots map to the REF1 to REF3 columns; an array shorter than three
        // throws IndexOutOfRangeException.
        for (int i = 0; i < 3; i++) {
            cols.Add(($"REF{i + 1}AD", NulStr(x.RefAd[i], 100)));
            cols.Add(($"REF{i + 1}GOREV", NulStr(x.RefGorev[i], 100)));
            cols.Add(($"REF{i + 1}TEL", NulStr(x.RefTel[i], 30)));
        }
        // Without UcretGor the column is left out entirely, so an UPDATE keeps the stored salary
        // instead of clearing it. A salary of 0 is saved as NULL.
        if (yetki.UcretGor) cols.Add(("ONCEKIMAAS", x.OncekiMaas != 0m ? (object)x.OncekiMaas : DBNull.Value));
        // Without OzelBilgi these columns are neither inserted nor overwritten, so the masked
        // false or empty values from Adaylar are never written back.
        if (yetki.OzelBilgi)
        {
            cols.Add(("SIGARA", x.Sigara)); cols.Add(("ALKOL", x.Alkol));
            cols.Add(("ADLISICIL", x.AdliSicil)); cols.Add(("ADLISICILSEBEBI", NulStr(x.AdliSicilSebebi, 250)));
        }
        // @ID is passed to both statements; only the UPDATE uses it.
        var prm = new List<(string, object?)> { ("@F", FirmaId), ("@U", UserId), ("@ID", x.Id) };
        // Parameter @P{i} carries cols[i]; for example, ADI is the second entry, so it travels as
        // @P1.
        for (int i = 0; i < cols.Count; i++) prm.Add(($"@P{i}", cols[i].V ?? DBNull.Value));
        if (x.Id <= 0)
        {
            // The column names and placeholders are joined from the same list in the same order.
            // SCOPE_IDENTITY returns the new IK_ADAYID.
            int id = Convert.ToInt32(SpHelper.Skaler(
                $"INSERT INTO IK_ADAY (FIRMAID, {string.Join(", ", cols.Select(c => c.Ad))}, SIL, ADD_DATE, ADD_USERID)\n                   VALUES (@F, {string.Join(", ", cols.Select((_, i) => $"@P{i}"))}, 0, GETDATE(), @U); SELECT CAST(SCOPE_IDENTITY() AS INT)", prm.ToArray()));
            LogServis.Ekle(BelgeTablo, id, "Personel Adayı Eklendi \\ " + x.AdSoyad);
            return id;
        }
        else
        {
            // Izle is called before the UPDATE and DuzeltLogla after it, so the edit log brackets
            // the change.
            var logIzle = LogServis.Izle(BelgeTablo, "IK_ADAYID", x.Id);
            // The FIRMAID condition limits the update to the current company's rows.
            SpHelper.SorguCalistir("UPDATE IK_ADAY SET " + string.Join(", ", cols.Select((c, i) => $"{c.Ad}=@P{i}"))
                + ", EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_ADAYID=@ID AND FIRMAID=@F", prm.ToArray());
            logIzle.DuzeltLogla();
            return x.Id;
        }
    }

    public static void Sil(IkAday x)
    {
        // This is a soft delete with SIL=-2; the candidate's BELGELER rows are left as they are.
        SpHelper.SorguCalistir("UPDATE IK_ADAY SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@U WHERE IK_ADAYID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        LogServis.Sil(BelgeTablo, x.Id, "Personel Adayı Silindi \\ " + x.AdSoyad);
    }

    /// <summary>Adayın yalnız durumunu günceller; değişiklik loglanır.</summary>
    public static void DurumYaz(IkAday x, int durum)
    {
        // The status code is written as given, and DurumAdi shows an unknown code as its number.
        var logIzle = LogServis.Izle(BelgeTablo, "IK_ADAYID", x.Id);
        SpHelper.SorguCalistir("UPDATE IK_ADAY SET DURUM=@D, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_ADAYID=@ID AND FIRMAID=@F",
            ("@D", durum), ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        logIzle.DuzeltLogla();
    }

    /// <summary>"Personele Dönüştür": aday bilgileriyle personel kartı oluşturur, adayı "İşe Alındı" (4) durumuna alır,
    /// IK_ADAY kaydına PERSONELID'yi yazar. Aday dosyaları (BELGELER) dokunulmadan kalır.</summary>
    public static int PersoneleDonustur(IkAday x, DateTime iseGiris)
    {
        // This check uses the PersonelId held on this object, so it only sees a link already
        // loaded into x.
        if (x.PersonelId > 0) throw new Exception("Bu adaydan zaten sicil kartı oluşturulmuş.");
        // The TC number is checked for clashes only when one is given. TcknCakisma returns a
        // description of the clashing record, or null when there is none.
        if (x.Tckn.Trim().Length > 0)
        {
            string cakisan = IkServis.TcknCakisma(x.Tckn, 0)!;
            if (cakisan != null) throw new Exception("Bu TC ile kayıtlı sicil var: " + cakisan);
        }
        // An empty surname is replaced with "-". Nationality, insurance and payment fields get
        // fixed defaults, and the description stamps the application date, which is empty when
        // BasvuruTarihi is null.
        var p = new IkPersonel {
            Adi = x.Adi, Soyadi = x.Soyadi.Length > 0 ? x.Soyadi : "-", Tckn = x.Tckn,
            CepTel = x.Tel, Email = x.Email, Il = x.Il, Ilce = x.Ilce, Adres = x.Adres,
            DepoId = x.DepoId, DepoAdi = x.DepoAdi, DepartmanId = x.DepartmanId, DepartmanAdi = x.DepartmanAdi,
            PozisyonId = x.PozisyonId, PozisyonAdi = x.PozisyonAdi, YabanciDil = x.YabanciDil,
            IseGirisTarihi = iseGiris.Date, Uyruk = "T.C.", SigortaTuru = 1,
            OdemeSekli = "Banka", OdemeDoviz = "TL", BordroTipi = "Normal",
            Aciklama = $"Aday kaydından oluşturuldu (başvuru {x.BasvuruTarihi:dd.MM.yyyy})" };
        // The personnel card is saved first so that its new id can be written to the candidate.
        int pid = IkServis.PersonelKaydet(p, null);
        // Status 4 is İşe Alındı. The passed object's PersonelId and Durum are left unchanged
        // here, so x still shows the old values.
        SpHelper.SorguCalistir("UPDATE IK_ADAY SET DURUM=4, PERSONELID=@P, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE IK_ADAYID=@ID AND FIRMAID=@F",
            ("@P", pid), ("@U", UserId), ("@ID", x.Id), ("@F", FirmaId));
        // The transfer is logged against the candidate row, with the candidate's name and the new
        // personnel id.
        LogServis.Yaz(BelgeTablo, "Sicile Aktar", $"Aday {x.AdSoyad} → sicil {pid}", x.Id);
        return pid;
    }
}
