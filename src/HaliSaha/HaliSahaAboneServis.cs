/*
 * Manages weekly pitch subscriptions: loading them with their weekly slots, creating one and
 * booking its free weeks, ending one, and changing its prepaid balance. Header rows go through Oku
 * and slot rows through SlotlarGetir, and every query is limited to the firm of the logged-in
 * session. Creation first validates the input and checks each week's availability through
 * HaliSahaServis. It then inserts the subscription, then its slots, then one reservation per free
 * week, because the later rows need the new subscription id. Ending a subscription flags it and
 * cancels its future open reservations through HaliSahaServis.
 */
using System.Linq;
using ElmeMex.Masaustu.Data;
using static ElmeMex.Masaustu.Satis.TanimServis;

namespace ElmeMex.Masaustu.HaliSaha;

/// <summary>Haftalık saha aboneliği — güne + saate bağlı, dönemlik çakışmasız rezervasyon.</summary>
public static class HaliSahaAboneServis
{
    /// <summary>
    /// Column list that Oku expects. CARIUNVAN falls back to the account's ACIKLAMA when UNVANI is
    /// null, empty or only spaces, and a null SIL is read as 0.
    /// </summary>
    private const string SecKolonlari =
        "A.ABONEID, A.CARIID,\n          " +
        "CASE WHEN LTRIM(RTRIM(ISNULL(H.UNVANI,'')))='' THEN ISNULL(H.ACIKLAMA,'') ELSE H.UNVANI END CARIUNVAN,\n          " +
        "A.BASTARIH, A.BITTARIH, A.ODEMETIPI, A.TOPLAMTUTAR, A.ONODEMEBAKIYE, A.ACIKLAMA, ISNULL(A.SIL,0) SIL";

    /// <summary>
    /// Both properties read the current session on every access, so they follow whoever is logged
    /// in at call time.
    /// </summary>
    private static int FirmaId => ElmeMex.Masaustu.Auth.Oturum.Kullanici.FirmaId;
    private static int UserId => ElmeMex.Masaustu.Auth.Oturum.Kullanici.NovaUserId;

    /// <summary>
    /// Maps one header row to a SahaAbone. Slotlar is left for the caller to fill with
    /// SlotlarGetir.
    /// </summary>
    private static SahaAbone Oku(System.Data.DataRow r) => new()
    {
        Id = r.Tam("ABONEID"), CariId = r.Tam("CARIID"), CariUnvan = r.Str("CARIUNVAN"),
        BasTarih = (System.DateTime)r["BASTARIH"], BitTarih = (System.DateTime)r["BITTARIH"],
        OdemeTipi = r.Tam("ODEMETIPI"), ToplamTutar = r.Ondalik("TOPLAMTUTAR"),
        OnOdemeBakiye = r.Ondalik("ONODEMEBAKIYE"), Aciklama = r.Str("ACIKLAMA"), Sil = r.Tam("SIL")
    };

    /// <summary>
    /// Returns the subscription's slots ordered by weekday and then start minute, each joined with
    /// its pitch name. An id with no slots gives an empty list.
    /// </summary>
    private static System.Collections.Generic.List<SahaAboneSlot> SlotlarGetir(int aboneId)
    {
        var liste = new System.Collections.Generic.List<SahaAboneSlot>();
        var dt = SpHelper.SorguTablo(
            "SELECT Z.SLOTID, Z.SAHAID, S.ADI SAHAADI, Z.HAFTANINGUNU, Z.BASDAKIKA, Z.SUREDAKIKA, Z.SEANSUCRETI\n" +
            "              FROM SAHA_ABONE_SLOT Z WITH (NOLOCK)\n" +
            "              JOIN SAHA S WITH (NOLOCK) ON S.SAHAID=Z.SAHAID\n" +
            "              WHERE Z.ABONEID=@A\n" +
            "              ORDER BY Z.HAFTANINGUNU, Z.BASDAKIKA", ("@A", aboneId));
        foreach (System.Data.DataRow r in dt.Rows)
            liste.Add(new SahaAboneSlot
            {
                Id = r.Tam("SLOTID"), SahaId = r.Tam("SAHAID"), SahaAdi = r.Str("SAHAADI"),
                HaftaninGunu = r.Tam("HAFTANINGUNU"), BasDakika = r.Tam("BASDAKIKA"),
                SureDakika = r.Tam("SUREDAKIKA"), SeansUcreti = r.Ondalik("SEANSUCRETI")
            });
        return liste;
    }

    public static System.Collections.Generic.List<SahaAbone> Listele(ElmeMex.Masaustu.Common.KayitDurum durum)
    {
        var liste = new System.Collections.Generic.List<SahaAbone>();
        // Newest subscriptions come first. The deleted/active filter comes from SilKosul for the
        // given state, applied to alias A.
        var dt = SpHelper.SorguTablo(
            $"SELECT {SecKolonlari}\n               FROM SAHA_ABONE A WITH (NOLOCK)\n               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=A.CARIID\n               WHERE A.FIRMAID=@F AND {SilKosul(durum, "A")}\n               ORDER BY A.ADD_DATE DESC", ("@F", FirmaId));
        foreach (System.Data.DataRow r in dt.Rows) liste.Add(Oku(r));
        // Slots are loaded with one extra query per subscription, after all header rows have been
        // read.
        foreach (var a in liste) a.Slotlar = SlotlarGetir(a.Id);
        return liste;
    }

    public static SahaAbone? Getir(int aboneId)
    {
        // Selects the same columns as SecKolonlari so Oku can read the row. The firm filter makes
        // an id from another firm return null.
        var dt = SpHelper.SorguTablo(
            "SELECT A.ABONEID, A.CARIID,\n          CASE WHEN LTRIM(RTRIM(ISNULL(H.UNVANI,'')))='' THEN ISNULL(H.ACIKLAMA,'') ELSE H.UNVANI END CARIUNVAN,\n          A.BASTARIH, A.BITTARIH, A.ODEMETIPI, A.TOPLAMTUTAR, A.ONODEMEBAKIYE, A.ACIKLAMA, ISNULL(A.SIL,0) SIL\n               FROM SAHA_ABONE A WITH (NOLOCK)\n               LEFT JOIN MUH_HESAP H WITH (NOLOCK) ON H.HESAPID=A.CARIID\n               WHERE A.ABONEID=@ID AND A.FIRMAID=@F", ("@ID", aboneId), ("@F", FirmaId));
        if (dt.Rows.Count == 0) return null;
        var a = Oku(dt.Rows[0]);
        a.Slotlar = SlotlarGetir(a.Id);
        return a;
    }

    /// <summary>Aboneliği oluşturur ve TÜM dönemi çakışmasız şekilde rezervasyona açar.
    /// Dönüş: (abone id, oluşan rezervasyon sayısı, atlanan haftalar listesi).</summary>
    public static (int AboneId, int RezSayisi, System.Collections.Generic.List<(string Detay, System.DateTime Tarih)> Atlanan) AboneKaydet(SahaAbone a)
    {
        if (a.CariId <= 0) throw new System.Exception("Cari seçiniz.");
        if (a.Slotlar.Count == 0) throw new System.Exception("En az bir Saha/Gün/Saat satırı ekleyin.");
        // Compares dates only, so the end must be at least one calendar day after the start.
        if (a.BitTarih.Date <= a.BasTarih.Date) throw new System.Exception("Bitiş tarihi başlangıçtan sonra olmalı.");
        foreach (var s in a.Slotlar)
        {
            if (s.SahaId <= 0) throw new System.Exception("Saha seçiniz.");
            if (s.SureDakika <= 0) throw new System.Exception("Süre 0 olamaz.");
            // BasDakika is minutes from midnight. A start such as 1110 (18:30) is rejected only on
            // pitches that require whole-hour starts.
            if (s.BasDakika % 60 != 0 && HaliSahaServis.SahaTamSaatZorunlu(s.SahaId))
                throw new System.Exception("“" + s.SahaAdi + "” sahası yalnız tam saatte (ör. 18:00) başlayan seans kabul ediyor.");
        }

        var uygun = new System.Collections.Generic.List<(SahaAboneSlot Slot, System.DateTime Tarih)>();
        var atlanan = new System.Collections.Generic.List<(string, System.DateTime)>();
        foreach (var s in a.Slotlar)
        {
            // Converts .NET DayOfWeek (Sunday 0) to a Monday-based 0–6 index and counts the days
            // forward to the slot's weekday. For example, a Wednesday start gives (3+6)%7 = 2, and
            // a slot day of 4 gives (4−2+7)%7 = 2, so the first session falls on Friday.
            int fark = (s.HaftaninGunu - ((int)a.BasTarih.DayOfWeek + 6) % 7 + 7) % 7; // ilk uygun güne kalan gün sayısı
            var baslangicTarihi = a.BasTarih.Date;
            // Steps one week at a time. The last date is included if it falls on the slot's
            // weekday.
            for (var t = baslangicTarihi.AddDays(fark); t <= a.BitTarih.Date; t = t.AddDays(7))
            {
                var bas = t.AddMinutes(s.BasDakika);
                var bit = bas.AddMinutes(s.SureDakika);
                // A conflicting week does not fail the whole request. It is recorded with a
                // readable label and its date so the caller can report it.
                if (HaliSahaServis.SahaMusaitMi(s.SahaId, bas, bit))
                    uygun.Add((s, t));
                else
                    atlanan.Add(($"{s.SahaAdi} {s.GunAdi} {s.SaatAraligi}", t));
            }
        }
        // Nothing has been written yet at this point, so this failure leaves the database
        // untouched.
        if (uygun.Count == 0) throw new System.Exception("Seçilen aralıkta hiçbir hafta uygun değil — hepsi çakışıyor.");

        // The total counts only the sessions that will actually be booked, at each slot's session
        // price.
        decimal toplam = uygun.Sum(x => x.Slot.SeansUcreti);
        // The INSERT and SCOPE_IDENTITY run in one batch, which returns the new subscription id.
        // The prepaid balance starts at 0.
        int aboneId = System.Convert.ToInt32(SpHelper.Skaler(
            "INSERT INTO SAHA_ABONE (FIRMAID, CARIID, BASTARIH, BITTARIH, ODEMETIPI, TOPLAMTUTAR,\n" +
            "                     ONODEMEBAKIYE, ACIKLAMA, SIL, ADD_DATE, ADD_USERID)\n" +
            "              VALUES (@F, @CARI, @BAS, @BIT, @ODTIP, @TOPLAM, 0, @ACK, 0, GETDATE(), @U);\n" +
            "              SELECT CAST(SCOPE_IDENTITY() AS INT)",
            ("@F", FirmaId), ("@CARI", a.CariId), ("@BAS", a.BasTarih.Date), ("@BIT", a.BitTarih.Date),
            ("@ODTIP", a.OdemeTipi), ("@TOPLAM", toplam), ("@ACK", a.Aciklama.Trim()), ("@U", UserId)));

        // Every slot definition is stored, including slots whose weeks were all skipped.
        foreach (var s in a.Slotlar)
            SpHelper.SorguCalistir(
                "INSERT INTO SAHA_ABONE_SLOT (ABONEID, SAHAID, HAFTANINGUNU, BASDAKIKA, SUREDAKIKA, SEANSUCRETI)\n" +
                "                  VALUES (@ABONE, @SAHA, @GUN, @BASDK, @SUREDK, @UCRET)",
                ("@ABONE", aboneId), ("@SAHA", s.SahaId), ("@GUN", s.HaftaninGunu), ("@BASDK", s.BasDakika),
                ("@SUREDK", s.SureDakika), ("@UCRET", s.SeansUcreti));

        string mustAd = a.CariUnvan.Trim();
        foreach (var (s, tarih) in uygun)
        {
            var bas = tarih.AddMinutes(s.BasDakika);
            var bit = bas.AddMinutes(s.SureDakika);
            // Converts the session price into an hourly subscription rate. A 90-minute slot priced
            // 900 gives 900 / 1.5 = 600.
            decimal sa = s.SureDakika > 0 ? s.SeansUcreti / (s.SureDakika / 60m) : 0m;   // slotun saatlik ABONE ücreti
            // Each booked week becomes a reservation with status 0 and an empty phone number. It
            // carries the subscription id and hourly rate so it can be traced back to the
            // subscription.
            SpHelper.SorguCalistir(
                "INSERT INTO SAHA_REZERVASYON (FIRMAID, SAHAID, TARIH, BASLANGIC, BITIS, CARIID,\n" +
                "                         MUSTERIADI, MUSTERITEL, DURUM, ACIKLAMA, ABONEID, ABONEUCRET, SIL, ADD_DATE, ADD_USERID)\n" +
                "                  VALUES (@F, @SAHA, @TARIH, @BAS, @BIT, @CARI, @MAD, '', 0, @ACK, @ABONE, @AUCRET, 0, GETDATE(), @U)",
                ("@F", FirmaId), ("@SAHA", s.SahaId), ("@TARIH", tarih), ("@BAS", bas), ("@BIT", bit),
                ("@CARI", a.CariId), ("@MAD", mustAd), ("@ACK", "Abonelik"), ("@ABONE", aboneId), ("@AUCRET", sa), ("@U", UserId));
        }
        Data.LogServis.Ekle("SAHA_ABONE", aboneId, $"Abonelik Oluşturuldu \\ {mustAd} \\ {a.Slotlar.Count} slot \\ {uygun.Count} seans");
        return (aboneId, uygun.Count, atlanan);
    }

    /// <summary>Aboneliği sonlandırır; ileri tarihli açık rezervasyonları iptal eder.</summary>
    public static void AboneSonlandir(int aboneId)
    {
        // SIL = -1 marks the subscription as ended, not removed.
        SpHelper.SorguCalistir("UPDATE SAHA_ABONE SET SIL=-1, EDIT_DATE=GETDATE(), EDIT_USERID=@U WHERE ABONEID=@ID AND FIRMAID=@F",
            ("@U", UserId), ("@ID", aboneId), ("@F", FirmaId));
        // Only reservations dated after today with status 0 or 1 and not deleted are cancelled.
        // Today's and past sessions stay as they are.
        var acik = SpHelper.SorguTablo(
            "SELECT REZERVASYONID FROM SAHA_REZERVASYON WITH (NOLOCK)\n" +
            "              WHERE FIRMAID=@F AND ABONEID=@AID AND DURUM IN (0,1) AND ISNULL(SIL,0)=0\n" +
            "                AND TARIH > CAST(GETDATE() AS DATE)", ("@F", FirmaId), ("@AID", aboneId));
        foreach (System.Data.DataRow r in acik.Rows)
            HaliSahaServis.RezervasyonIptal(System.Convert.ToInt32(r["REZERVASYONID"]));
        Data.LogServis.Sil("SAHA_ABONE", aboneId, "Abonelik Sonlandırıldı");
    }

    /// <summary>Maçta kullanılan ön ödeme bakiyesini düşer.</summary>
    public static void OnOdemeDus(int aboneId, decimal tutar)
    {
        // Zero or negative amounts are ignored. The subtraction runs in SQL against the stored
        // balance, not a value read earlier.
        if (tutar <= 0) return;
        SpHelper.SorguCalistir(
            "UPDATE SAHA_ABONE SET ONODEMEBAKIYE=ONODEMEBAKIYE-@T, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n              WHERE ABONEID=@ID AND FIRMAID=@F",
            ("@T", tutar), ("@U", UserId), ("@ID", aboneId), ("@F", FirmaId));
    }

    /// <summary>Abonelik ön ödeme bakiyesine tahsilat ekler.</summary>
    public static void OnOdemeBakiyeArtir(int aboneId, decimal tutar)
    {
        // Zero or negative amounts are ignored, and only a real top-up is written to the log.
        if (tutar <= 0) return;
        SpHelper.SorguCalistir(
            "UPDATE SAHA_ABONE SET ONODEMEBAKIYE=ONODEMEBAKIYE+@T, EDIT_DATE=GETDATE(), EDIT_USERID=@U\n              WHERE ABONEID=@ID AND FIRMAID=@F",
            ("@T", tutar), ("@U", UserId), ("@ID", aboneId), ("@F", FirmaId));
        Data.LogServis.Ekle("SAHA_ABONE", aboneId, $"Ön Ödeme Bakiyesi Yüklendi \\ {tutar:N2}");
    }
}
