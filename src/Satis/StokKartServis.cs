/*
 * Creates, reads, updates and soft-deletes stock cards in STOK for the session user's firm
 * (Oturum.Kullanici.FirmaId), and supplies the lookups and number generators the card form uses.
 * Ekle and Guncelle each work in two stages: a stored procedure writes the core fields, then a
 * direct UPDATE writes the remaining columns on the same STOKID. Guncelle takes a log snapshot
 * before both stages and writes the changes after them. SIL carries the card state: 0 active, -1
 * passive, -2 deleted. Lookup lists fall back to broader queries or fixed defaults instead of
 * failing. New PLU numbers come from a locked SAYACLAR counter inside one transaction, and new
 * barcodes come from a stored procedure with an EAN-8 check digit appended.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;

using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>Mobil'deki StokKartYonetim.cs'in port'u — stok ekle/düzelt/sil işlemleri.</summary>
    public static class StokKartServis
    {
        /// <summary>Yeni stok ekle — Mobil StokEkle akışı (MOBIL_STOK_EKLE + sonra UPDATE). Döner: STOKID.</summary>
        public static int Ekle(YeniStok s)
        {
            var k = Oturum.Kullanici;
            string barkod = (s.Barkod ?? "").Trim();
            // KODU falls back to the trimmed barcode when blank; it is not sent to the SP and is
            // written only by the UPDATE below.
            string kod    = string.IsNullOrWhiteSpace(s.Kodu) ? barkod : s.Kodu.Trim();

            // The SP receives only the core fields: group, barcode, name, the first three prices,
            // the unit (default ADET), the first currency (default TL) and the VAT values. Every
            // other card column is written by the UPDATE below, so a new form field belongs there.
            var dt = SpHelper.SpTablo("MOBIL_STOK_EKLE",
                ("@FIRMAID", k.FirmaId), ("@SUBEID", k.SubeId), ("@GRUPID", s.GrupId),
                ("@BARKOD", barkod), ("@ADI", (s.Adi ?? "").Trim()), ("@SFIYAT1", s.SFiyat1),
                ("@BIRIM", string.IsNullOrWhiteSpace(s.Birim) ? "ADET" : s.Birim),
                ("@SDOVIZ1", string.IsNullOrWhiteSpace(s.SDoviz1) ? "TL" : s.SDoviz1),
                ("@SFIYAT1KDV", s.SFiyat1Kdv ? 1 : 0), ("@ALISKDV", s.AlisKdv), ("@SATISKDV", s.SatisKdv),
                ("@ADD_USERID", k.NovaUserId),
                ("@SFIYAT2", s.SFiyat2), ("@SFIYAT3", s.SFiyat3));

            // Example: if the SP returns a row with STOKID 57, stokId is 57. With no row or a
            // non-positive value, the barcode lookup on the next line runs.
            int stokId = dt.Rows.Count > 0 ? DrUzanti.Tam(dt.Rows[0], "STOKID") : 0;
            // The lookup considers only active cards (SIL 0), and takes the highest STOKID when
            // several share the barcode.
            if (stokId <= 0) stokId = BarkoddanId(k.FirmaId, barkod); // SP STOKID döndürmezse kart BARKOD ile bulunur
            // Raised after the SP call, so neither the second-stage UPDATE, the barcode
            // registration nor the log entry runs.
            if (stokId <= 0) throw new Exception("Stok eklendi ama STOKID alınamadı.");

            // STOKTURUID and TURU are set only here, not in Guncelle. TURU keeps any non-empty
            // existing value and is filled with 'Hammadde' only when NULL or empty. MALIYET and
            // SALISFIYAT both get the same purchase price, and FIRMAID in the WHERE limits the
            // update to the session firm.
            const string upd = @"UPDATE STOK SET
                KODU=@KODU, STOKGRUPID=@STOKGRUPID,
                SFIYAT4=@SF4, SFIYAT5=@SF5,
                SDOVIZ2=@D2, SDOVIZ3=@D3, SDOVIZ4=@D4, SDOVIZ5=@D5,
                SFIYAT2KDV=@K2, SFIYAT3KDV=@K3, SFIYAT4KDV=@K4, SFIYAT5KDV=@K5,
                BIRIM2=@BIRIM2, KATSAYI2=@KATSAYI2, FATURABIRIMI=@FBIRIM,
                GGRUP=@GGRUP, MARKAID=@MARKAID, STOKTURUID=@STOKTURU,
                ETERAZI=@ETERAZI, SERILOTVAR=@SERILOT, PLUNO=@PLUNO,
                OTV=@OTV, OIV=@OIV, STEVORAN=@STEV,
                DSATIS=@DSATIS, INDVERILIR=@INDV, KKALDIR=@KKALDIR,
                SATISIND=@MAXIND, ALISIND=@ALISIND, SKOMORAN=@KOMORAN,
                SALISFIYAT=@ALISFIYAT, MALIYET=@ALISFIYAT, POSYAZICIID1=@SIPYAZ,
                TURU=ISNULL(NULLIF(TURU,''),'Hammadde'), SIL=@SIL
              WHERE STOKID=@STOKID AND FIRMAID=@FIRMAID";
            // Booleans are sent as 1/0. SIL is -1 when Pasif and 0 otherwise. POSYAZICIID1 is -1
            // when SiparisYazicisi and NULL otherwise. A blank GGrup becomes NULL, while blank
            // BIRIM2, FATURABIRIMI and PLUNO become empty strings. STOKGRUPID uses GrupId when
            // StokGrupId is 0 or less, and STOKTURUID becomes 1 when 0 or less.
            SpHelper.SorguCalistir(upd,
                ("@KODU", kod), ("@STOKGRUPID", s.StokGrupId > 0 ? s.StokGrupId : s.GrupId),
                ("@SF4", s.SFiyat4), ("@SF5", s.SFiyat5),
                ("@D2", D(s.SDoviz2)), ("@D3", D(s.SDoviz3)), ("@D4", D(s.SDoviz4)), ("@D5", D(s.SDoviz5)),
                ("@K2", s.SFiyat2Kdv ? 1 : 0), ("@K3", s.SFiyat3Kdv ? 1 : 0),
                ("@K4", s.SFiyat4Kdv ? 1 : 0), ("@K5", s.SFiyat5Kdv ? 1 : 0),
                ("@BIRIM2", s.Birim2 ?? ""), ("@KATSAYI2", s.Katsayi2),
                ("@FBIRIM", s.FaturaBirim ?? ""),
                ("@GGRUP", string.IsNullOrWhiteSpace(s.GGrup) ? (object)null : s.GGrup.Trim()),
                ("@MARKAID", s.MarkaId),
                ("@STOKTURU", s.StokTuruId <= 0 ? 1 : s.StokTuruId),
                ("@ETERAZI", s.ETerazi ? 1 : 0), ("@SERILOT", s.SeriLot ? 1 : 0),
                ("@PLUNO", s.Pluno ?? ""),
                ("@OTV", s.Otv), ("@OIV", s.Oiv), ("@STEV", s.StevOran),
                ("@DSATIS", s.Dsatis ? 1 : 0), ("@INDV", s.IndVerilir ? 1 : 0), ("@KKALDIR", s.KKaldir ? 1 : 0),
                ("@MAXIND", s.MaxInd), ("@ALISIND", s.AlisInd), ("@KOMORAN", s.KomOran),
                ("@ALISFIYAT", s.AlisFiyat),
                ("@SIPYAZ", s.SiparisYazicisi ? -1 : (int?)null),
                ("@SIL", s.Pasif ? -1 : 0),
                ("@STOKID", stokId), ("@FIRMAID", k.FirmaId));

            // Çoklu barkod desteği — yazılan ANA barkodu FIRMABARKOD tablosunda da "kayıtlı" işaretle
            // (Satış'taki Barkodlar'a kendi barkodunu tekrar girmesin/yeniden eklemesin diye).
            try { BarkodServis.AnaBarkodGaranti(stokId, barkod, s.Birim); } catch { }

            // The log text has the form "Stok Kaydedildi \ <barcode> — <name>".
            if (stokId > 0) LogServis.Ekle("STOK", stokId, "Stok Kaydedildi \\ " + barkod + " — " + (s.Adi ?? "").Trim());
            return stokId;
        }

        /// <summary>Stok kartını oku — Mobil StokKartYonetim.StokKartGetir/StokKartGetirByBarkod
        /// ile aynı kolonlar; DBNull ya da beklenmedik değerlere dayanıklı tip dönüşümü
        /// (DrUzanti.Ondalik/Tam/Bool vb.).</summary>
        public static YeniStok? Getir(int stokId)
        {
            var k = Oturum.Kullanici;
            // Most columns get their defaults in SQL through ISNULL, for example DSATIS and
            // INDVERILIR 1, SATISIND 100, STOKTURUID 1 and trimmed currencies TL. KATSAYI2,
            // MARKAID, OTV, OIV, STEVORAN and POSYAZICIID1 come back raw, so the mapping below
            // checks them for DBNull and turns that into null.
            var dt = SpHelper.SorguTablo(@"SELECT TOP 1 ISNULL(GRUPID,0) AS GRUPID, ISNULL(STOKGRUPID,0) AS STOKGRUPID,
                     ISNULL(BARKOD,'') AS BARKOD, ISNULL(KODU,'') AS KODU, ISNULL(ADI,'') AS ADI,
                     ISNULL(SFIYAT1,0) AS SFIYAT1, ISNULL(SFIYAT2,0) AS SFIYAT2, ISNULL(SFIYAT3,0) AS SFIYAT3,
                     ISNULL(SFIYAT4,0) AS SFIYAT4, ISNULL(SFIYAT5,0) AS SFIYAT5,
                     LTRIM(RTRIM(ISNULL(SDOVIZ1,'TL'))) AS SDOVIZ1, LTRIM(RTRIM(ISNULL(SDOVIZ2,'TL'))) AS SDOVIZ2,
                     LTRIM(RTRIM(ISNULL(SDOVIZ3,'TL'))) AS SDOVIZ3, LTRIM(RTRIM(ISNULL(SDOVIZ4,'TL'))) AS SDOVIZ4,
                     LTRIM(RTRIM(ISNULL(SDOVIZ5,'TL'))) AS SDOVIZ5,
                     ISNULL(SFIYAT1KDV,0) AS SFIYAT1KDV, ISNULL(SFIYAT2KDV,0) AS SFIYAT2KDV,
                     ISNULL(SFIYAT3KDV,0) AS SFIYAT3KDV, ISNULL(SFIYAT4KDV,0) AS SFIYAT4KDV,
                     ISNULL(SFIYAT5KDV,0) AS SFIYAT5KDV,
                     ISNULL(ALISKDV,0) AS ALISKDV, ISNULL(SATISKDV,0) AS SATISKDV,
                     ISNULL(BIRIM,'ADET') AS BIRIM, ISNULL(BIRIM2,'') AS BIRIM2, KATSAYI2,
                     ISNULL(FATURABIRIMI,'') AS FATURABIRIMI, ISNULL(GGRUP,'') AS GGRUP, MARKAID,
                     ISNULL(STOKTURUID,1) AS STOKTURUID, ISNULL(ETERAZI,0) AS ETERAZI,
                     ISNULL(SERILOTVAR,0) AS SERILOTVAR, ISNULL(PLUNO,'') AS PLUNO, OTV, OIV, STEVORAN,
                     POSYAZICIID1,
                     ISNULL(DSATIS,1) AS DSATIS, ISNULL(INDVERILIR,1) AS INDVERILIR, ISNULL(KKALDIR,0) AS KKALDIR,
                     ISNULL(SATISIND,100) AS SATISIND, ISNULL(ALISIND,0) AS ALISIND,
                     ISNULL(SKOMORAN,0) AS SKOMORAN, ISNULL(SALISFIYAT,0) AS SALISFIYAT,
                     ISNULL(SIL,0) AS SIL
              FROM STOK WITH (NOLOCK)
              WHERE STOKID=@STOKID AND FIRMAID=@FIRMAID",
                ("@STOKID", stokId), ("@FIRMAID", k.FirmaId));
            // A card with this id that belongs to another firm also gives null, because of the
            // FIRMAID filter.
            if (dt.Rows.Count == 0) return null;
            var r = dt.Rows[0];
            // Pasif is true only when SIL is exactly -1, so a deleted card (SIL -2) is returned
            // with Pasif false. SiparisYazicisi is true only for -1, so a positive POS printer id
            // reads as false.
            var s = new YeniStok
            {
                GrupId = DrUzanti.Tam(r, "GRUPID"), StokGrupId = DrUzanti.Tam(r, "STOKGRUPID"),
                Barkod = DrUzanti.Str(r, "BARKOD", "").Trim(), Kodu = DrUzanti.Str(r, "KODU", "").Trim(),
                Adi = DrUzanti.Str(r, "ADI", "").Trim(),
                SFiyat1 = DrUzanti.Ondalik(r, "SFIYAT1"), SFiyat2 = DrUzanti.Ondalik(r, "SFIYAT2"), SFiyat3 = DrUzanti.Ondalik(r, "SFIYAT3"),
                SFiyat4 = DrUzanti.Ondalik(r, "SFIYAT4"), SFiyat5 = DrUzanti.Ondalik(r, "SFIYAT5"),
                SDoviz1 = DrUzanti.Str(r, "SDOVIZ1", "TL"), SDoviz2 = DrUzanti.Str(r, "SDOVIZ2", "TL"), SDoviz3 = DrUzanti.Str(r, "SDOVIZ3", "TL"),
                SDoviz4 = DrUzanti.Str(r, "SDOVIZ4", "TL"), SDoviz5 = DrUzanti.Str(r, "SDOVIZ5", "TL"),
                SFiyat1Kdv = DrUzanti.Bool(r, "SFIYAT1KDV"), SFiyat2Kdv = DrUzanti.Bool(r, "SFIYAT2KDV"), SFiyat3Kdv = DrUzanti.Bool(r, "SFIYAT3KDV"),
                SFiyat4Kdv = DrUzanti.Bool(r, "SFIYAT4KDV"), SFiyat5Kdv = DrUzanti.Bool(r, "SFIYAT5KDV"),
                AlisKdv = DrUzanti.Ondalik(r, "ALISKDV"), SatisKdv = DrUzanti.Ondalik(r, "SATISKDV"),
                Birim = DrUzanti.Str(r, "BIRIM", "ADET"), Birim2 = DrUzanti.Str(r, "BIRIM2", "").Trim(),
                Katsayi2 = r["KATSAYI2"] != DBNull.Value ? DrUzanti.Ondalik(r, "KATSAYI2") : (decimal?)null,
                FaturaBirim = DrUzanti.Str(r, "FATURABIRIMI", "").Trim(),
                GGrup = DrUzanti.Str(r, "GGRUP", "").Trim(),
                MarkaId = r["MARKAID"] != DBNull.Value ? DrUzanti.Tam(r, "MARKAID") : (int?)null,
                StokTuruId = DrUzanti.Tam(r, "STOKTURUID", 1),
                ETerazi = DrUzanti.Bool(r, "ETERAZI"), SeriLot = DrUzanti.Bool(r, "SERILOTVAR"),
                SiparisYazicisi = r["POSYAZICIID1"] != DBNull.Value && DrUzanti.Tam(r, "POSYAZICIID1") == -1, // -1 = Sipariş Yazıcısı
                Pluno = DrUzanti.Str(r, "PLUNO", "").Trim(),
                Otv = r["OTV"! ] != DBNull.Value ? DrUzanti.Ondalik(r, "OTV") : (decimal?)null,
                Oiv = r["OIV"] != DBNull.Value ? DrUzanti.Ondalik(r, "OIV") : (decimal?)null,
                StevOran = r["STEVORAN"] != DBNull.Value ? DrUzanti.Ondalik(r, "STEVORAN") : (decimal?)null,
                Dsatis = DrUzanti.Bool(r, "DSATIS"), IndVerilir = DrUzanti.Bool(r, "INDVERILIR"), KKaldir = DrUzanti.Bool(r, "KKALDIR"),
                Pasif = DrUzanti.Tam(r, "SIL") == -1,
                MaxInd = DrUzanti.Ondalik(r, "SATISIND", 100), AlisInd = DrUzanti.Ondalik(r, "ALISIND"), KomOran = DrUzanti.Ondalik(r, "SKOMORAN"),
                AlisFiyat = DrUzanti.Ondalik(r, "SALISFIYAT")
            };
            return s;
        }

        /// <summary>
        /// Updates an existing card in the same two stages as Ekle. Unlike Ekle, it sends SDOVIZ1
        /// through D, leaves STOKTURUID and TURU untouched, and does not call BarkodServis. The
        /// CASE expressions in the UPDATE keep some stored values regardless of the form.
        /// </summary>
        public static void Guncelle(int stokId, YeniStok s)
        {
            var k = Oturum.Kullanici;
            // Stok'un ESKİ değerleri UPDATE'ten ÖNCE okunur, sonra ALAN \ ESKİ → YENİ şeklinde LOG'a yazılır.
            var izle = LogServis.Izle("STOK", "STOKID", stokId);

            // This SP gets the core fields plus EDIT_USERID. The columns it does not take are
            // covered by the UPDATE that follows.
            SpHelper.SpCalistir("MOBIL_STOK_DUZELT",
                ("@STOKID", stokId), ("@GRUPID", s.GrupId),
                ("@BARKOD", (s.Barkod ?? "").Trim()), ("@ADI", (s.Adi ?? "").Trim()),
                ("@SFIYAT1", s.SFiyat1), ("@SFIYAT2", s.SFiyat2), ("@SFIYAT3", s.SFiyat3),
                ("@BIRIM", string.IsNullOrWhiteSpace(s.Birim) ? "ADET" : s.Birim),
                ("@SDOVIZ1", D(s.SDoviz1)),
                ("@SFIYAT1KDV", s.SFiyat1Kdv ? 1 : 0), ("@ALISKDV", s.AlisKdv), ("@SATISKDV", s.SatisKdv),
                ("@EDIT_USERID", k.NovaUserId));

            // Example for POSYAZICIID1: a stored value of 5 stays 5 whatever the checkbox says,
            // while NULL or -1 becomes -1 (checked) or NULL (unchecked). Example for SIL: a stored
            // -2 stays -2 even when Pasif is false.
            const string upd = @"UPDATE STOK SET
                KODU=@KODU, STOKGRUPID=@STOKGRUPID,
                SFIYAT4=@SF4, SFIYAT5=@SF5,
                SDOVIZ2=@D2, SDOVIZ3=@D3, SDOVIZ4=@D4, SDOVIZ5=@D5,
                SFIYAT2KDV=@K2, SFIYAT3KDV=@K3, SFIYAT4KDV=@K4, SFIYAT5KDV=@K5,
                BIRIM2=@BIRIM2, KATSAYI2=@KATSAYI2, FATURABIRIMI=@FBIRIM,
                GGRUP=@GGRUP, MARKAID=@MARKAID,
                ETERAZI=@ETERAZI, SERILOTVAR=@SERILOT, PLUNO=@PLUNO,
                OTV=@OTV, OIV=@OIV, STEVORAN=@STEV,
                DSATIS=@DSATIS, INDVERILIR=@INDV, KKALDIR=@KKALDIR,
                SATISIND=@MAXIND, ALISIND=@ALISIND, SKOMORAN=@KOMORAN, SALISFIYAT=@ALISFIYAT, MALIYET=@ALISFIYAT,
                -- POSYAZICIID1: yalnız NULL ya da bizim -1 sentinelimizken üzerine yazılır — gerçek
                -- bir Restoran POS ataması (>0) varsa KORUNUR (bkz. YeniStok.SiparisYazicisi doc'u).
                POSYAZICIID1 = CASE WHEN POSYAZICIID1 IS NULL OR POSYAZICIID1 = -1 THEN @SIPYAZ ELSE POSYAZICIID1 END,
                -- Aktif(0) <-> Pasif(-1) geçişi; Silinen (-2) kayıt bu yoldan geri getirilmez.
                SIL = CASE WHEN ISNULL(SIL,0) IN (0,-1) THEN @SIL ELSE SIL END
              WHERE STOKID=@STOKID AND FIRMAID=@FIRMAID";
            // KODU uses the same fallback as Ekle: a blank Kodu becomes the trimmed barcode.
            SpHelper.SorguCalistir(upd,
                ("@KODU", string.IsNullOrWhiteSpace(s.Kodu) ? (s.Barkod ?? "").Trim() : s.Kodu.Trim()),
                ("@STOKGRUPID", s.StokGrupId > 0 ? s.StokGrupId : s.GrupId),
                ("@SF4", s.SFiyat4), ("@SF5", s.SFiyat5),
                ("@D2", D(s.SDoviz2)), ("@D3", D(s.SDoviz3)), ("@D4", D(s.SDoviz4)), ("@D5", D(s.SDoviz5)),
                ("@K2", s.SFiyat2Kdv ? 1 : 0), ("@K3", s.SFiyat3Kdv ? 1 : 0),
                ("@K4", s.SFiyat4Kdv ? 1 : 0), ("@K5", s.SFiyat5Kdv ? 1 : 0),
                ("@BIRIM2", s.Birim2 ?? ""), ("@KATSAYI2", s.Katsayi2),
                ("@FBIRIM", s.FaturaBirim ?? ""),
                ("@GGRUP", string.IsNullOrWhiteSpace(s.GGrup) ? (object)null : s.GGrup.Trim()),
                ("@MARKAID", s.MarkaId), ("@ETERAZI", s.ETerazi ? 1 : 0), ("@SERILOT", s.SeriLot ? 1 : 0),
                ("@PLUNO", s.Pluno ?? ""),
                ("@OTV", s.Otv), ("@OIV", s.Oiv), ("@STEV", s.StevOran),
                ("@DSATIS", s.Dsatis ? 1 : 0), ("@INDV", s.IndVerilir ? 1 : 0), ("@KKALDIR", s.KKaldir ? 1 : 0),
                ("@MAXIND", s.MaxInd), ("@ALISIND", s.AlisInd), ("@KOMORAN", s.KomOran), ("@ALISFIYAT", s.AlisFiyat),
                ("@SIPYAZ", s.SiparisYazicisi ? -1 : (int?)null),
                ("@SIL", s.Pasif ? -1 : 0), // 0=AKTİF, -1=Pasif (mobil konvansiyonu — Silinen'in -2'sini ezmez)
                ("@STOKID", stokId), ("@FIRMAID", k.FirmaId));

            // Must run after both stages so that the difference against the snapshot covers the SP
            // changes and the UPDATE changes together.
            izle.DuzeltLogla();
        }

        /// <summary>
        /// Soft delete: the row stays, with SIL -2, the delete time and the deleting user. Getir
        /// still returns it, Guncelle's CASE never changes its SIL, and BarkoddanId and the PLU
        /// checks skip it because they require ISNULL(SIL,0)=0.
        /// </summary>
        public static void Sil(int stokId)
        {
            var k = Oturum.Kullanici;
            SpHelper.SorguCalistir("UPDATE STOK SET SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@USERID WHERE STOKID=@STOKID AND FIRMAID=@FIRMAID",
                ("@USERID", k.NovaUserId), ("@STOKID", stokId), ("@FIRMAID", k.FirmaId));
            // Logged after the UPDATE, with no ALAN \ ESKİ → YENİ snapshot as in Guncelle.
            LogServis.Sil("STOK", stokId);
        }

        /// <summary>
        /// Normalises a currency code: null or whitespace gives "TL", and anything else is trimmed,
        /// for example " USD " becomes "USD".
        /// </summary>
        private static string D(string? d) => string.IsNullOrWhiteSpace(d) ? "TL" : d.Trim();

        /// <summary>
        /// Returns the newest active (SIL 0) card id for the barcode, or 0 when none exists.
        /// Passive cards (SIL -1) are not matched.
        /// </summary>
        private static int BarkoddanId(int firmaId, string barkod)
        {
            object? v = SpHelper.Skaler(
                @"SELECT TOP 1 STOKID FROM STOK WITH (NOLOCK) WHERE FIRMAID=@F AND BARKOD=@B AND ISNULL(SIL,0)=0 ORDER BY STOKID DESC",
                ("@F", firmaId), ("@B", barkod));
            // Skaler's result is null when no row matched, and that becomes 0.
            return v != null ? Convert.ToInt32(v) : 0;
        }

        /// <summary>FU_STOKTURU (kart "Tipi" combo'su). Okuma başarısız ya da boşsa sabit
        /// varsayılan liste döner.</summary>
        public static List<(int TurId, string Tur)> StokTurleri()
        {
            try
            {
                // TURID order is the order the combo shows, and names are trimmed.
                var dt = SpHelper.SorguTablo("SELECT TURID, ISNULL(STOKTURU,'') STOKTURU FROM FU_STOKTURU ORDER BY TURID");
                var liste = new List<(int, string)>();
                foreach (DataRow r in dt.Rows) liste.Add((DrUzanti.Tam(r, "TURID"), DrUzanti.Str(r, "STOKTURU", "").Trim()));
                // An empty table falls through to the same fixed list as an exception does.
                if (liste.Count > 0) return liste;
            }
            catch { }
            // The fixed list holds five types with ids 1 to 5; id 1 matches the STOKTURUID default
            // used in Ekle and Getir.
            return new List<(int, string)> { (1, "HAMMADDE"), (2, "YARI MAMUL"), (3, "MAMUL"), (4, "TİCARİ MAL"), (5, "DEMİRBAŞ") };
        }

        /// <summary>
        /// Tries three queries from narrowest to broadest: this firm's non-deleted brands, then
        /// non-deleted brands of all firms, then every row. It moves on only when a query throws,
        /// for example over a missing column. If all three throw, the result is an empty list.
        /// </summary>
        public static List<StokMarka> Markalar()
        {
            var k = Oturum.Kullanici;
            foreach (var (sql, filtreFirma) in new[] {
                ("SELECT MARKAID, ISNULL(MARKAADI,'') AS MARKAADI FROM STOKMARKA WITH (NOLOCK) WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 ORDER BY MARKAADI", true),
                ("SELECT MARKAID, ISNULL(MARKAADI,'') AS MARKAADI FROM STOKMARKA WITH (NOLOCK) WHERE ISNULL(SIL,0)=0 ORDER BY MARKAADI", false),
                ("SELECT MARKAID, ISNULL(MARKAADI,'') AS MARKAADI FROM STOKMARKA WITH (NOLOCK) ORDER BY MARKAADI", false),
            })
            {
                try
                {
                    var dt = filtreFirma ? SpHelper.SorguTablo(sql, ("@FIRMAID", k.FirmaId)) : SpHelper.SorguTablo(sql);
                    var liste = new List<StokMarka>();
                    foreach (DataRow r in dt.Rows)
                        liste.Add(new StokMarka(DrUzanti.Tam(r, "MARKAID"), DrUzanti.Str(r, "MARKAADI", "").Trim()));
                    // A successful query returns here even with zero rows, so an empty firm list
                    // does not fall through to the broader queries.
                    return liste;
                }
                catch { /* sonraki denemeye geç */ }
            }
            return new List<StokMarka>();
        }

        /// <summary>ÖKC ürün kesimi — Mobil'deki GELIRGRUP tablosuyla birebir aynı kaynak
        /// (OkcKarttakiUrunKesimleriniGetir). Eski/farklı şemalarda FIRMAID/SIL kolonu yoksa filtresiz
        /// da dener; hepsi başarısız olursa boş liste döner (hiçbir özellik sessizce patlamasın).</summary>
        public static List<OkcKisim> OkcKisimlar()
        {
            var k = Oturum.Kullanici;
            foreach (var (sql, filtreFirma) in new[] {
                ("SELECT KODU, ISNULL(ADI,'') AS ADI, ISNULL(KDV,0) AS KDV, ISNULL(OKCKDVID,0) AS OKCKDVID FROM GELIRGRUP WITH (NOLOCK) WHERE FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0 ORDER BY KODU", true),
                ("SELECT KODU, ISNULL(ADI,'') AS ADI, ISNULL(KDV,0) AS KDV, ISNULL(OKCKDVID,0) AS OKCKDVID FROM GELIRGRUP WITH (NOLOCK) WHERE ISNULL(SIL,0)=0 ORDER BY KODU", false),
                ("SELECT KODU, ISNULL(ADI,'') AS ADI, ISNULL(KDV,0) AS KDV, ISNULL(OKCKDVID,0) AS OKCKDVID FROM GELIRGRUP WITH (NOLOCK) ORDER BY KODU", false),
            })
            {
                try
                {
                    var dt = filtreFirma ? SpHelper.SorguTablo(sql, ("@FIRMAID", k.FirmaId)) : SpHelper.SorguTablo(sql);
                    var liste = new List<OkcKisim>();
                    foreach (DataRow r in dt.Rows)
                        liste.Add(new OkcKisim(DrUzanti.Str(r, "KODU", "").Trim(), DrUzanti.Str(r, "ADI", "").Trim(), DrUzanti.Ondalik(r, "KDV"), DrUzanti.Tam(r, "OKCKDVID")));
                    // As in Markalar, an empty but successful result is returned at once. Missing
                    // KDV and OKCKDVID values arrive as 0 because of ISNULL in the query.
                    return liste;
                }
                catch { /* sonraki denemeye geç */ }
            }
            return new List<OkcKisim>();
        }

        /// <summary>Birim seçeneklerini MOBIL_SBIRIM saklı yordamından çeker —
        /// istemci tarafında sabit birim listesi tutulmaması için. Hata/boşsa varsayılan
        /// (ADET/KG/LT/PAKET/KOLI) döner; ekran hiçbir zaman birimsiz kalmaz.</summary>
        public static List<string> Birimler()
        {
            var k = Oturum.Kullanici;
            var liste = new List<string>();
            try
            {
                var dt = SpHelper.SpTablo("MOBIL_SBIRIM", ("@FIRMAID", k.FirmaId));
                foreach (DataRow r in dt.Rows)
                {
                    string b = DrUzanti.Str(r, "BIRIM", "").Trim();
                    // Blank names are skipped, and duplicates are compared case-insensitively with
                    // the first spelling kept: "Adet" followed by "ADET" yields only "Adet".
                    if (b.Length > 0 && !liste.Contains(b, StringComparer.OrdinalIgnoreCase)) liste.Add(b);
                }
            }
            catch { }
            // The defaults also apply when the SP succeeds but returns only blank or no units.
            if (liste.Count == 0) liste.AddRange(new[] { "ADET", "KG", "LT", "PAKET", "KOLI" });
            return liste;
        }

        /// <summary>Bir stoğun fişlerdeki hareket geçmişi — Mobil'deki StokHareketleri.cs ile aynı SP
        /// (MOBIL_STOKHAREKET). depoId verilirse yalnız o deponun hareketleri gelir.</summary>
        public static DataTable Hareketler(int stokId, DateTime tarih1, DateTime tarih2, int depoId = 0)
        {
            var k = Oturum.Kullanici;
            // Every parameter is passed as text. The dates use yyyy-MM-dd, so their time part is
            // dropped. @PARAMETRE is " AND DEPOID=n" when depoId is positive and empty otherwise.
            var dt = SpHelper.SpTablo("MOBIL_STOKHAREKET",
                ("@TARIH1", tarih1.ToString("yyyy-MM-dd")), ("@TARIH2", tarih2.ToString("yyyy-MM-dd")),
                ("@FIRMAID", k.FirmaId.ToString()), ("@STOKID", stokId.ToString()),
                ("@PARAMETRE", depoId > 0 ? $" AND DEPOID={depoId}" : ""));
            // The columns are added only when the SP lacks them; if it already returns them, the
            // loop overwrites their values.
            if (!dt.Columns.Contains("TOPLAM")) dt.Columns.Add("TOPLAM", typeof(decimal));
            if (!dt.Columns.Contains("MTOPLAM")) dt.Columns.Add("MTOPLAM", typeof(decimal));
            foreach (DataRow r in dt.Rows)
            {
                decimal miktar = D(r, "MIKTAR");
                // Example: MIKTAR 2.5 and FBFIYAT 10.333 give 25.8325, which rounds to 25.83. A
                // missing or NULL column counts as 0, so its total is 0.
                r["TOPLAM"]  = System.Math.Round(miktar * D(r, "FBFIYAT"), 2);
                r["MTOPLAM"] = System.Math.Round(miktar * D(r, "FBMALIYET"), 2);
            }
            // The sort needs a TARIH column in the SP result. ToTable returns a new table in that
            // order, newest first.
            dt.DefaultView.Sort = "TARIH DESC";
            return dt.DefaultView.ToTable();

            // Returns 0 when the column is absent or DBNull, and Convert.ToDecimal of the value
            // otherwise.
            decimal D(DataRow r, string c) => r.Table.Columns.Contains(c) && r[c] != DBNull.Value ? Convert.ToDecimal(r[c]) : 0;
        }

        /// <summary>Bir sonraki sıra PLU no. (4 haneli) — SAYACLAR'daki PLUNO sayacından. "haricStokId"
        /// (düzenlenen kartın kendisi) çakışma kontrolüne DAHİL EDİLMEZ; yeni kart için 0 verilir.</summary>
        public static string YeniPluNo(int haricStokId)
        {
            // Tek transaction + UPDLOCK ile — numaralandırma yarışı kapanır, aynı PLU iki kez dönmez.
            var k = Oturum.Kullanici;
            // Uses its own connection and transaction. Every command is created through cmd and so
            // enlists in tran, and any exception rolls back and rethrows.
            using var con = DbBaglanti.Ac(Oturum.Dize);
            using var tran = con.BeginTransaction();
            try
            {
                int sayacId = 0, sayacSira = 0; string sonuc;
                // UPDLOCK with HOLDLOCK keeps the counter row locked until commit, so a concurrent
                // caller waits here. The counter of the user's own branch (SUBEID=@S) is
                // preferred, otherwise the firm's lowest SAYACLARID.
                using (var rd = cmd("SELECT TOP 1 SAYACLARID, ISNULL(SIRANO,0) SIRANO FROM SAYACLAR WITH (UPDLOCK, HOLDLOCK)\n                                 WHERE TABLENAME='PLUNO' AND FIRMAID=@F AND ISNULL(SIL,0)=0\n                                 ORDER BY CASE WHEN SUBEID=@S THEN 0 ELSE 1 END, SAYACLARID").ExecuteReader())
                {
                    if (rd.Read()) { sayacId = Convert.ToInt32(rd["SAYACLARID"]); sayacSira = Convert.ToInt32(rd["SIRANO"]); }
                }

                // Example: with no counter row and a highest active numeric PLUNO of "0042",
                // sayacSira starts at 42 and the first candidate is 0043. TRY_CONVERT ignores PLU
                // values that are not numeric.
                if (sayacId == 0)
                {
                    // Sayaç satırı hiç yokken mevcut en yüksek PLU'dan başlat — kullanımdaki PLU'larla çakışmasın.
                    sayacSira = Convert.ToInt32(cmd("SELECT ISNULL(MAX(TRY_CONVERT(INT, LTRIM(RTRIM(PLUNO)))),0) FROM STOK WITH (NOLOCK)\n                                  WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(PLUNO,'')<>''").ExecuteScalar());
                    // The new row is inserted with SIRANO 0, and SCOPE_IDENTITY supplies its id
                    // for the final UPDATE, which writes the real value.
                    sayacId = Convert.ToInt32(cmd("INSERT INTO SAYACLAR (TABLENAME, FIRMAID, SUBEID, SIRANO, SIL)\n                                                VALUES ('PLUNO', @F, @S, 0, 0); SELECT CAST(SCOPE_IDENTITY() AS INT)").ExecuteScalar());
                }

                sonuc = "";
                // Each pass increments the counter and checks the candidate against active cards
                // other than haricStokId. The comparison is numeric, so "12" and "0012" collide.
                // The loop stops at the first free number or after 1000 tries, keeping the last
                // candidate.
                for (int i = 0; i < 1000; i++)
                {
                    sayacSira++;
                    // D4 pads to at least four digits: 7 becomes "0007", and 12345 stays "12345".
                    sonuc = sayacSira.ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
                    // Sayaç kaymasına karşı çakışma sigortası (Mobil YeniBarkod kalıbı gibi):
                    // bu numara zaten başka bir aktif kartta varsa atla.
                    var chk = cmd("SELECT COUNT(*) FROM STOK WITH (NOLOCK)\n                                    WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND STOKID<>@HARIC\n                                      AND TRY_CONVERT(INT, LTRIM(RTRIM(PLUNO))) = @N");
                    chk.Parameters.AddWithValue("@N", sayacSira);
                    if (Convert.ToInt32(chk.ExecuteScalar()) == 0) break;
                }

                // The counter is saved as the number being returned, so the next call starts after
                // it. The change persists only on commit.
                var upd = cmd("UPDATE SAYACLAR SET SIRANO=@N WHERE SAYACLARID=@ID");
                upd.Parameters.AddWithValue("@N", sayacSira);
                upd.Parameters.AddWithValue("@ID", sayacId);
                upd.ExecuteNonQuery();
                tran.Commit();
                return sonuc;
            }
            catch { tran.Rollback(); throw; }

            // Each command gets @F, @S and @HARIC whether its SQL uses them or not. Binding to con
            // and tran keeps every statement inside the locked transaction.
            SqlCommand cmd(string sql)
            {
                var c = new SqlCommand(sql, con, tran);
                c.Parameters.AddWithValue("@F", k.FirmaId);
                c.Parameters.AddWithValue("@S", k.SubeId);
                c.Parameters.AddWithValue("@HARIC", haricStokId);
                return c;
            }
        }

        /// <summary>Bir sonraki sıra numarası + EAN-8 check digit, MOBIL_BARKOD_GETIR SP'sinden
        /// (Mobil StokKartYonetim.YeniBarkodAl ile aynı SP — masaüstü de aynı barkod havuzunu
        /// paylaşsın diye). Boşsa firmanın hiç STOK-tip FIRMABARKOD satırı yok demektir; o zaman
        /// 1000000 başlangıç numarasıyla bir satır tohumlanır ve SP yeniden çağrılır.
        /// Başarılıysa EAN-8 biçiminde (7 hane + check digit), değilse boş döner.</summary>
        public static string YeniBarkod()
        {
            var k = Oturum.Kullanici;
            try
            {
                string son = SpYeniBarkod(k.FirmaId, k.SubeId, k.NovaUserId);
                if (son.Length == 0)
                {
                    // The seed row is inserted only when the firm has no active STOK-type
                    // FIRMABARKOD row, so a repeat call inserts nothing.
                    FirmaBarkodTohumla(k.FirmaId, k.SubeId, k.NovaUserId);
                    son = SpYeniBarkod(k.FirmaId, k.SubeId, k.NovaUserId);
                }
                if (son.Length > 0) return Ean8(son);
            }
            catch { }
            // An exception anywhere above also ends here, so a caller sees "" for both failure and
            // no result.
            return "";
        }

        private static string SpYeniBarkod(int firmaId, int subeId, int userId)
        {
            var dt = SpHelper.SpTablo("MOBIL_BARKOD_GETIR",
                ("@FIRMAID", firmaId), ("@SUBEID", subeId), ("@ADD_USERID", userId));
            // No row gives "", which YeniBarkod takes as the signal to seed and retry once.
            if (dt.Rows.Count == 0) return "";
            return DrUzanti.Str(dt.Rows[0], "BARKOD", "").Trim();
        }

        private static void FirmaBarkodTohumla(int firmaId, int subeId, int userId)
        {
            SpHelper.SorguCalistir(@"IF NOT EXISTS (SELECT 1 FROM FIRMABARKOD WITH (NOLOCK)
                             WHERE FIRMAID=@F AND TUR='STOK' AND ISNULL(SIL,0)=0)
                INSERT INTO FIRMABARKOD (FIRMAID, SUBEID, BARKOD, TUR, SIL, ADD_DATE, ADD_USERID)
                VALUES (@F, @S, 1000000, 'STOK', 0, GETDATE(), @U)",
                ("@F", firmaId), ("@S", subeId), ("@U", userId));
        }

        /// <summary>7 haneye sabitlenmiş (EKSİK/FAZLA olursa) bir barkoda GS1 EAN-8 check digit ekler.</summary>
        private static string Ean8(string barkod7)
        {
            // Shorter input is left-padded with zeros: "42" becomes "0000042".
            string t = barkod7.PadLeft(7, '0');
            // Longer input keeps its first seven characters: "123456789" becomes "1234567".
            if (t.Length > 7) t = t.Substring(0, 7);
            int toplam = 0;
            for (int i = 0; i < 7; i++)
            {
                int sirali = (t[i] - '0');
                // Even positions (0, 2, 4, 6) are weighted 3 and odd positions 1. For "1234567":
                // 3+2+9+4+15+6+21 = 60.
                toplam += ((i % 2) == 0) ? sirali * 3 : sirali;
            }
            // The outer % 10 turns a remainder of 0 into check digit 0 instead of 10: 60 gives 0,
            // so the result is "12345670".
            int check = (10 - (toplam % 10)) % 10;
            return t + check;
        }
    }
}
