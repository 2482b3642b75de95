/*
 * SubeBaglam carries the connection string, firm id, branch id, display name and a remote flag, so
 * one form can work against different branches. SubeBaglantiServis builds three kinds: the
 * session's own branch, another branch on the same server, or a branch on its own server, found
 * through a SubeKayit. SubeFiyatServis lists, adds, updates and deletes depot-specific price rows
 * in SUBEFIYAT, always filtered by the session's firm id. Depolar supplies the DepoTanim list that
 * Listele can use to name depots. Currency codes go through Dv in every read and write.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Aynı formlar birden çok BAĞLANTI ile çalışır — “hangi sunucu/şube/firma”
    /// tek bir <see cref="SubeBaglam"/> değerinde taşınır.
    /// </summary>
    public sealed record SubeBaglam(string Dize, int FirmaId, int SubeId, string Ad, bool Uzak);

    public static class SubeBaglantiServis
    {
        /// <summary>
        /// Everything comes from the session. The name is fixed to "Kendi Şubem" and the remote
        /// flag is false.
        /// </summary>
        public static SubeBaglam Yerel() => new(
            Oturum.Dize, Oturum.Kullanici.FirmaId, Oturum.Kullanici.SubeId, "Kendi Şubem", false);

        /// <summary>Aynı sunucudaki diğer bir şube — yalnız SUBEID değişir, FIRMAID aynı kalır.</summary>
        public static SubeBaglam YerelDigerSube(SubeKayit s) => new(
            Oturum.Dize, Oturum.Kullanici.FirmaId, s.Id, s.Adi, false);

        /// <summary>
        /// Farklı veritabanı sunucusu — şube tanımlarındaki SQL bağlantı bilgisinden ve
        /// o sunucudaki kendi IKSUBEID'sinden üretilir.
        /// </summary>
        public static SubeBaglam Uzak(SubeKayit s)
        {
            // This check runs before any connection string is built, so a missing IkSubeId fails
            // without touching the remote server.
            if (s.IkSubeId <= 0)
                throw new Exception($"'{s.Adi}' için Karşı Şube No (IKSUBEID) tanımlı değil — Şube Tanımları'ndan girin.");

            // The connection string is built only from the SQL fields stored in the branch
            // definition.
            string dize = DbBaglanti.YerelDizesi(s.SqlIp, s.SqlDb, s.SqlUser, s.SqlPass);
            // Uzak şube veritabanı için de bakım taraması çalıştırılır.
            try { ElmeMex.Masaustu.Data.DbBakimServis.TumunuCalistir(dize); } catch { /* best-effort */ }
            // The firm id is read from the remote SUBELER row instead of reusing the session's
            // firm id. The query runs after the maintenance attempt above, whose errors are
            // ignored.
            object? firma = SpHelper.Skaler(dize, "SELECT FIRMAID FROM SUBELER WHERE SUBEID=@ID", ("@ID", s.IkSubeId));
            // A null result means no SUBEID matches IkSubeId on that server, and no context is
            // returned.
            if (firma is null)
                throw new Exception($"Karşı şubede SUBEID={s.IkSubeId} bulunamadı.");
            // Here SubeId is IkSubeId, unlike YerelDigerSube, which uses the local s.Id.
            return new SubeBaglam(dize, Convert.ToInt32(firma), s.IkSubeId, s.Adi, true);
        }
    }

    public sealed record DepoTanim(int Id, string Ad, bool SubeFiyatKullan = false)
    {
        /// <summary>
        /// List and combo controls show only the depot name.
        /// </summary>
        public override string ToString() => Ad;
    }

    /// <summary>
    /// Stok Fiyat Tanımları: bir stokun bir DEPO'ya özel dövizli fiyatları
    /// (5 fiyat + döviz ayrı alanlı).
    /// </summary>
    public sealed class SubeFiyatSatir
    {
        public int SubeFiyatId;
        public int StokId;
        public int DepoId;
        public string DepoAd = "";
        public decimal SFiyat1;
        public decimal SFiyat2;
        public decimal SFiyat3;
        public decimal SFiyat4;
        public decimal SFiyat5;
        /// <summary>
        /// All five currencies default to "TL". Listele and the writes also map blank values to
        /// "TL" through Dv.
        /// </summary>
        public string Doviz1 = "TL";
        public string Doviz2 = "TL";
        public string Doviz3 = "TL";
        public string Doviz4 = "TL";
        public string Doviz5 = "TL";
    }

    public static class SubeFiyatServis
    {
        /// <summary>Firmanın silinmemiş depoları.</summary>
        public static List<DepoTanim> Depolar()
        {
            Kullanici k = Oturum.Kullanici;
            // Any error returns an empty list, so callers cannot tell a failed query from a firm
            // with no depots.
            try
            {
                // ISNULL treats a null SIL as 0, so such depots count as not deleted. A null
                // SUBEFIYATKULLAN counts as false.
                DataTable t = SpHelper.SorguTablo(@"SELECT DEPOID, ISNULL(DEPOADI,'') AS DEPOADI, ISNULL(SUBEFIYATKULLAN,0) AS SUBEFIYATKULLAN
                  FROM DEPO WITH (NOLOCK)
                  WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 ORDER BY DEPOADI",
                    ("@FIRMAID", k.FirmaId));
                return t.Rows.Cast<DataRow>()
                    .Select(d => new DepoTanim(d.Tam("DEPOID"), d.Str("DEPOADI").Trim(), d.Bool("SUBEFIYATKULLAN")))
                    .ToList();
            }
            catch { return new List<DepoTanim>(); }
        }

        public static List<SubeFiyatSatir> Listele(int stokId, IReadOnlyList<DepoTanim>? depolar = null)
        {
            Kullanici k = Oturum.Kullanici;
            // The filter and ordering are passed as a text fragment built from the firm and stock
            // ids, with a @LIMIT argument of "1000".
            DataTable t = SpHelper.SpTablo("MOBIL_SUBEFIYAT",
                ("@LIMIT", "1000"), ("@PARAMETRE", $" AND FIRMAID={k.FirmaId} AND STOKID={stokId} ORDER BY DEPOID"));
            var liste = new List<SubeFiyatSatir>();
            foreach (DataRow r in t.Rows)
            {
                var s = new SubeFiyatSatir
                {
                    SubeFiyatId = r.Tam("SUBEFIYATID"),
                    StokId = r.Tam("STOKID"),
                    DepoId = r.Tam("DEPOID"),
                    SFiyat1 = r.Ondalik("SFIYAT1"),
                    SFiyat2 = r.Ondalik("SFIYAT2"),
                    SFiyat3 = r.Ondalik("SFIYAT3"),
                    SFiyat4 = r.Ondalik("SFIYAT4"),
                    SFiyat5 = r.Ondalik("SFIYAT5"),
                    Doviz1 = Dv(r.Str("DOVIZ1")),
                    Doviz2 = Dv(r.Str("DOVIZ2")),
                    Doviz3 = Dv(r.Str("DOVIZ3")),
                    Doviz4 = Dv(r.Str("DOVIZ4")),
                    Doviz5 = Dv(r.Str("DOVIZ5")),
                };
                // DepoAd stays empty when no depot list is given. A depot missing from the list
                // shows as, for example, "Depo 7".
                if (depolar != null)
                    s.DepoAd = depolar.FirstOrDefault(d => d.Id == s.DepoId)?.Ad ?? $"Depo {s.DepoId}";
                liste.Add(s);
            }
            return liste;
        }

        /// <summary>Yeni satır; bu (firma, stok, depo) için zaten varsa hata.</summary>
        public static int Ekle(SubeFiyatSatir s)
        {
            Kullanici k = Oturum.Kullanici;
            // A depot must be chosen; an id of 0 or less throws before any query runs.
            if (s.DepoId <= 0) throw new Exception("Depo seçin.");
            // Only one row is allowed per firm, stock and depot. An existing row stops the insert
            // with an error.
            object? dup = SpHelper.Skaler(@"SELECT TOP 1 SUBEFIYATID FROM SUBEFIYAT WITH (NOLOCK)
              WHERE FIRMAID=@F AND STOKID=@S AND DEPOID=@D",
                ("@F", k.FirmaId), ("@S", s.StokId), ("@D", s.DepoId));
            if (dup != null) throw new Exception("Bu depo için fiyat satırı zaten var — mevcut satırı düzeltin.");

            // SUBEID comes from the stock's own row. If no such stock row is found for the firm,
            // the session's branch id is used.
            object? sube = SpHelper.Skaler("SELECT SUBEID FROM STOK WITH (NOLOCK) WHERE STOKID=@S AND FIRMAID=@F",
                ("@S", s.StokId), ("@F", k.FirmaId)) ?? k.SubeId;
            // @D1 fills both SDOVIZ and DOVIZ1. SCOPE_IDENTITY returns the id of the row just
            // inserted.
            object? idObj = SpHelper.Skaler(@"
            INSERT INTO SUBEFIYAT (FIRMAID, SUBEID, DEPOID, STOKID,
                                   SFIYAT1, SFIYAT2, SFIYAT3, SFIYAT4, SFIYAT5,
                                   SDOVIZ, DOVIZ1, DOVIZ2, DOVIZ3, DOVIZ4, DOVIZ5)
            VALUES (@FIRMAID, @SUBEID, @DEPOID, @STOKID,
                    @SF1, @SF2, @SF3, @SF4, @SF5,
                    @D1, @D1, @D2, @D3, @D4, @D5);
            SELECT CAST(SCOPE_IDENTITY() AS INT)",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", sube), ("@DEPOID", s.DepoId), ("@STOKID", s.StokId),
                ("@SF1", s.SFiyat1), ("@SF2", s.SFiyat2), ("@SF3", s.SFiyat3), ("@SF4", s.SFiyat4), ("@SF5", s.SFiyat5),
                ("@D1", Dv(s.Doviz1)), ("@D2", Dv(s.Doviz2)), ("@D3", Dv(s.Doviz3)), ("@D4", Dv(s.Doviz4)), ("@D5", Dv(s.Doviz5)));
            // Returns 0 if no id comes back.
            return idObj != null ? Convert.ToInt32(idObj) : 0;
        }

        public static void Guncelle(SubeFiyatSatir s)
        {
            Kullanici k = Oturum.Kullanici;
            // Only an existing row with a positive id can be updated.
            if (s.SubeFiyatId <= 0) throw new Exception("Güncellenecek fiyat satırı seçilmedi.");
            // Stock and SUBEID stay unchanged. Only the depot, the five prices and the currencies
            // change, with SDOVIZ following DOVIZ1 as in Ekle.
            SpHelper.SorguCalistir(@"
            UPDATE SUBEFIYAT SET
                DEPOID=@DEPOID,
                SFIYAT1=@SF1, SFIYAT2=@SF2, SFIYAT3=@SF3, SFIYAT4=@SF4, SFIYAT5=@SF5,
                SDOVIZ=@D1, DOVIZ1=@D1, DOVIZ2=@D2, DOVIZ3=@D3, DOVIZ4=@D4, DOVIZ5=@D5
            WHERE SUBEFIYATID=@ID AND FIRMAID=@FIRMAID",
                ("@DEPOID", s.DepoId),
                ("@SF1", s.SFiyat1), ("@SF2", s.SFiyat2), ("@SF3", s.SFiyat3), ("@SF4", s.SFiyat4), ("@SF5", s.SFiyat5),
                ("@D1", Dv(s.Doviz1)), ("@D2", Dv(s.Doviz2)), ("@D3", Dv(s.Doviz3)), ("@D4", Dv(s.Doviz4)), ("@D5", Dv(s.Doviz5)),
                ("@ID", s.SubeFiyatId), ("@FIRMAID", k.FirmaId));
        }

        public static void Sil(int subeFiyatId)
        {
            Kullanici k = Oturum.Kullanici;
            // The firm filter means an id that belongs to another firm deletes nothing.
            SpHelper.SorguCalistir("DELETE FROM SUBEFIYAT WHERE SUBEFIYATID=@ID AND FIRMAID=@F",
                ("@ID", subeFiyatId), ("@F", k.FirmaId));
        }

        /// <summary>
        /// Null, "" or "  " become "TL", and " USD " becomes "USD".
        /// </summary>
        private static string Dv(string? d) => string.IsNullOrWhiteSpace(d) ? "TL" : d.Trim();
    }
}
