/*
 * Signs a user in by company code, user code and password. It tries an API first, then the central
 * database. If neither can be reached and online sign-in is not forced, it falls back to a locally
 * stored login record. GirisYap drives the flow: FirmaCozApiOncelikli, with FirmaCoz behind it,
 * resolves the company connection and whether the centre answered; the licence is then checked,
 * and only after that do PR_LOGINKONTROL and YetkiOku build the Kullanici that Oturum.Baslat
 * installs. KasiyerDegistir reuses the running session's connection to switch users, and all
 * methods report failure as an unsuccessful GirisSonuc rather than throwing.
 */
using System.Data;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Auth;

/// <summary>Firma kodu + kullanıcı kodu + şifre doğrulaması (yerel veya merkez).</summary>
public static class AuthService
{
    /// <summary>Yerel (çevrimdışı) giriş kaydının geçerli sayıldığı gün sayısı.</summary>
    private const int OfflineTazelikGun = 3;

    /// <summary>
    /// Firma kodu + kullanıcı kodu + şifre doğrulaması. Önce API, ardından merkez denenir; merkeze ulaşılamazsa ve
    /// <paramref name="online"/> işaretsizse son başarılı yerel giriş kaydıyla çevrimdışı doğrulanır.
    /// Lisans engelliyse giriş reddedilir.
    /// </summary>
    public static GirisSonuc GirisYap(string firmaKodu, string kullaniciKodu, string sifre, bool online = false)
    {
        // Blank or whitespace-only input is rejected before any network or database work. Only the
        // company code is trimmed afterwards, so the user code and password reach the API and the
        // stored procedure exactly as typed.
        if (string.IsNullOrWhiteSpace(firmaKodu) || string.IsNullOrWhiteSpace(kullaniciKodu) || string.IsNullOrWhiteSpace(sifre))
            return new GirisSonuc(false, "Tüm alanlar zorunludur.");
        firmaKodu = firmaKodu.Trim();

        try
        {
            // The tuple separates three cases: fb set (company resolved), fb null with
            // merkezErisildi true (the API or centre answered with a refusal or "company not
            // found"), and fb null with merkezErisildi false (nothing answered).
            var (fb, merkezErisildi, hataMesaji, apiLisans) = FirmaCozApiOncelikli(firmaKodu, kullaniciKodu, sifre, online);

            // The stored-login fallback runs only when nothing answered, so a refusal from the API
            // or centre is returned as is and is never overridden by a local record.
            if (fb == null)
            {
                // Merkeze ulaşılamadı: online işaretsizse yerel giriş kaydıyla dene
                if (!merkezErisildi && !online && TryOfflineKimlikGirisi(firmaKodu, kullaniciKodu, sifre, out var offlineSonuc))
                    return offlineSonuc!;

                if (!merkezErisildi && online)
                    YerelGirisDepo.TanilaYaz($"Offline giriş denenmedi — \"Online giriş\" işaretliydi [{firmaKodu}|{kullaniciKodu}].");

                return new GirisSonuc(false, hataMesaji);
            }

            // DbTuru 1 is a central company, and MerkezDizesi receives YerelDb only when YerelSql
            // is blank, otherwise null. For DbTuru 0, a reached centre yields
            // YerelLoginDizesi(fb), while an offline resolution builds the string directly from
            // the stored local server, database, user and password.
            var loginDize = fb.DbTuru == 1
                ? DbBaglanti.MerkezDizesi(string.IsNullOrWhiteSpace(fb.YerelSql) ? fb.YerelDb : null)
                : (merkezErisildi ? DbBaglanti.YerelLoginDizesi(fb) : DbBaglanti.YerelDizesi(fb.YerelSql, fb.YerelDb, fb.YerelUser, fb.YerelPass));

            // Example: DbTuru 1 with YerelSql "" and YerelDb set gives merkezDb true, so
            // cevrimdisi is true. DbTuru 1 with both fields blank gives false, and any DbTuru 0
            // gives true.
            bool merkezDb = fb.DbTuru == 1 && string.IsNullOrWhiteSpace(fb.YerelSql)
                            && !string.IsNullOrWhiteSpace(fb.YerelDb);
            bool cevrimdisi = fb.DbTuru == 0 || merkezDb;

            // Lisans oturum açılmadan önce değerlendirilir; API lisans döndürdüyse o kullanılır.
            LisansSonuc lisans;
            // apiLisans is only produced on the API path for DbTuru 0 companies, so this write
            // always goes through a local login connection string; an unreadable licence is not
            // written, and a failing write is ignored.
            if (apiLisans is not null)
            {
                lisans = apiLisans;
                try { if (lisans.Durum != LisansDurum.Okunamadi) LisansServis.YereleYaz(loginDize, firmaKodu, lisans); } catch { /* yerele yazamazsa önemli değil */ }
            }
            else
            {
                lisans = LisansKontrol(fb, loginDize, firmaKodu, merkezErisildi);
            }
            if (lisans.GirisEngelli)
            {
                // Pasif takes precedence over demo expiry, and demo expiry over an ordinary
                // expiry. The licence is attached to the failed result, but no session is started.
                var neden = lisans.Durum == LisansDurum.Pasif ? "Firma pasif durumda. Sistem yöneticinizle görüşün."
                          : lisans.DemoMu ? "Demo süreniz sona ermiştir. Lisans satın alınız."
                                          : "Lisansınız sona ermiştir. Sistem yöneticinizle görüşün.";
                if (lisans.UyariMesaji.Length > 0) neden += "\n\n" + lisans.UyariMesaji;
                return new GirisSonuc(false, neden, null, lisans);
            }

            // Credentials are checked only after the licence passes. Only the first returned row
            // is used, and an empty result is reported as a wrong user name or password.
            var dt = SpHelper.SpTablo(loginDize, "PR_LOGINKONTROL",
                ("@FIRMAKODU", firmaKodu), ("@KULLANICIKODU", kullaniciKodu), ("@SIFRESI", sifre));
            if (dt.Rows.Count == 0)
                return new GirisSonuc(false, "Kullanıcı adı veya şifre hatalı.");

            DataRow r = dt.Rows[0];
            var novaUserId = r.Tam("NOVAUSERID");
            var yetki = YetkiOku(loginDize, novaUserId);

            var kullanici = new Kullanici
            {
                NovaUserId = novaUserId,
                Kodu = r.Str("KODU"),
                AdSoyad = r.Str("ADSOYAD"),
                FirmaKodu = firmaKodu.ToUpperInvariant(),
                FirmaId = r.Tam("FIRMAID"),
                SubeId = r.Tam("SUBEID"),
                DepoId = r.Tam("DEPOID", 1),
                DepId = r.Tam("DEPID"),
                GarsonId = r.Tam("GARSONID"),
                Yetki = yetki
            };

            // The session is started before the local login record, module sync and log entries
            // below, which follow it.
            Oturum.Baslat(kullanici, loginDize, fb.DbTuru, cevrimdisi);

            // Yerel giriş kaydı yalnız merkeze ulaşılan oturumda yazılır
            if (merkezErisildi)
            {
                // aktifler starts empty, so if the module lookup throws, the login record is
                // stored with no active modules and the restaurant cache refresh is skipped.
                var aktifler = new HashSet<int>();
                try { aktifler = Satis.FirmaModulServis.Getir(kullanici.FirmaId); } catch { }
                // Stores the credentials, user, licence and active modules that
                // TryOfflineKimlikGirisi later reads back when the centre cannot be reached; a
                // failing write is ignored.
                try { YerelGirisDepo.Kaydet(firmaKodu, kullaniciKodu, sifre, kullanici, fb.DbTuru, lisans, aktifler); } catch { }

                // Restoran modülü etkinse önbellek arka planda yenilenir
                if (aktifler.Contains(14))
                    _ = Task.Run(() => Satis.RestoranOfflineServis.OnbellekYenile(kullanici.FirmaId, loginDize));
            }

            if (merkezErisildi) Satis.BayiServis.DurumCoz(kullanici.FirmaKodu);

            // Module sync into the local database runs only for DbTuru 0 companies and only after
            // the centre was reached, using the login connection string.
            if (fb.DbTuru == 0 && merkezErisildi)
                Satis.FirmaModulServis.YereleSenkron(kullanici.FirmaId, loginDize, true);

            // When the company was resolved without the centre, the log text gets a trailing
            // ÇEVRİMDIŞI marker.
            LogServis.Yaz("NOVAUSER", "GIRIS",
                $"Giriş Yapıldı \\ {kullanici.Kodu} — {kullanici.AdSoyad} ({kullanici.FirmaKodu})" + (merkezErisildi ? "" : " \\ ÇEVRİMDIŞI"), kullanici.NovaUserId);
            LogServis.ErisimYaz(1, "Login");    // oturum açıldı

            return new GirisSonuc(true, merkezErisildi ? "Giriş başarılı." : "Giriş başarılı (çevrimdışı / yerel).", kullanici, lisans);
        }
        catch (Exception ex)
        {
            // Bağlantı hatasında online işaretsizse yerel giriş kaydıyla dene
            if (!online && TryOfflineKimlikGirisi(firmaKodu, kullaniciKodu, sifre, out var offlineSonuc))
                return offlineSonuc!;
            // Any exception in the flow above, including one from the stored procedure, gets the
            // same stored-login fallback as an unreachable centre. When online was forced, the
            // skipped attempt is recorded instead, and the exception text is returned as a server
            // error.
            if (online)
                YerelGirisDepo.TanilaYaz($"Offline giriş denenmedi (DB hatası sonrası) — \"Online giriş\" işaretliydi [{firmaKodu}|{kullaniciKodu}].");
            return new GirisSonuc(false, "Sunucu hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Çevrimdışı giriş: kullanıcı son <see cref="OfflineTazelikGun"/> gün içinde yerelde kaydedilmiş bir girişle doğrulanırsa
    /// son bilinen lisansla oturum açılır.
    /// </summary>
    private static bool TryOfflineKimlikGirisi(string firmaKodu, string kullaniciKodu, string sifre, out GirisSonuc? sonuc)
    {
        // true means "a result was produced", not "login succeeded". When the stored licence
        // blocks entry, this returns true with a failed GirisSonuc, and the caller returns that
        // instead of its own error.
        sonuc = null;
        // Dogrula is given the freshness limit of OfflineTazelikGun days. Null means no matching
        // stored login within that window, and the caller then falls back to its own message.
        var sonucYerel = YerelGirisDepo.Dogrula(firmaKodu, kullaniciKodu, sifre, OfflineTazelikGun);
        if (sonucYerel is null)
            return false;

        // The licence is rebuilt from the fields saved with the login record; no database is read
        // here.
        var lisans = LisansServis.Degerlendir(sonucYerel.LisansAktif, sonucYerel.LisansUyariMesaji,
                                              sonucYerel.LisansDemoMu, sonucYerel.LisansDemoBitis, sonucYerel.LisansBitis);
        if (lisans.GirisEngelli)
        {
            sonuc = new GirisSonuc(false, "Lisans (son bilinen durum) engelli görünüyor — internet bağlantısıyla giriş yapıp tekrar deneyin.", null, lisans);
            return true;
        }

        // Only the user code is taken from the input (trimmed). Name, company code, IDs and
        // permissions all come from the stored record.
        var kullanici = new Kullanici
        {
            NovaUserId = sonucYerel.NovaUserId,
            Kodu = (kullaniciKodu ?? "").Trim(),
            AdSoyad = sonucYerel.AdSoyad,
            FirmaKodu = sonucYerel.FirmaKodu,
            FirmaId = sonucYerel.FirmaId,
            SubeId = sonucYerel.SubeId,
            DepoId = sonucYerel.DepoId,
            DepId = sonucYerel.DepId,
            GarsonId = sonucYerel.GarsonId,
            Yetki = sonucYerel.Yetki
        };
        // The connection string is rebuilt from BaglantiDepo using the same DbTuru rule as
        // GirisYap, without the YerelLoginDizesi case. If nothing is stored or building throws,
        // the session starts with an empty string.
        string baglantiDize = "";
        try { var fbY = BaglantiDepo.Al(firmaKodu); if (fbY != null) baglantiDize = fbY.DbTuru == 1 ? DbBaglanti.MerkezDizesi(string.IsNullOrWhiteSpace(fbY.YerelSql) ? fbY.YerelDb : null) : DbBaglanti.YerelDizesi(fbY.YerelSql, fbY.YerelDb, fbY.YerelUser, fbY.YerelPass); } catch { }

        // The session gets cevrimdisi false, the extra true flag and the stored active modules,
        // matching the success message that limits the user to the sales screen.
        Oturum.Baslat(kullanici, baglantiDize, sonucYerel.DbTuru, false, true, sonucYerel.AktifModuller);
        sonuc = new GirisSonuc(true, "Giriş başarılı (OFFLINE — yalnız Satış ekranı kullanılabilir).", kullanici, lisans);
        return true;
    }

    /// <summary>
    /// <paramref name="cevrimici"/> ise lisans merkezden okunur ve yerel DB'li firmada yerele de yazılır; değilse giriş bağlantısından okunur.
    /// </summary>
    private static LisansSonuc LisansKontrol(FirmaBaglanti fb, string loginDize, string firmaKodu, bool cevrimici)
    {
        // Online, the licence is read from the central connection rather than loginDize, and it is
        // copied into a local company's login database unless it was unreadable. Offline, it comes
        // from whatever the login database holds.
        if (cevrimici)
        {
            var merkez = LisansServis.Oku(DbBaglanti.MerkezDizesi(), firmaKodu);
            if (fb.DbTuru == 0 && merkez.Durum != LisansDurum.Okunamadi) LisansServis.YereleYaz(loginDize, firmaKodu, merkez);
            return merkez;
        }
        return LisansServis.Oku(loginDize, firmaKodu);
    }

    /// <summary>
    /// Önce API ile giriş denenir. API olumsuz yanıt verirse hata döner; yerel DB'li firma API yanıtından kurulur,
    /// aksi hâlde firma merkezden çözülür.
    /// </summary>
    private static (FirmaBaglanti? fb, bool merkezErisildi, string? hataMesaji, LisansSonuc? apiLisans) FirmaCozApiOncelikli(
        string firmaKodu, string kullaniciKodu, string sifre, bool zorunluOnline)
    {
        ApiGirisYaniti? api = null;
        // Any exception from the API call leaves api null, so the central-database path below
        // runs.
        try { api = AuthApiServis.GirisDene(firmaKodu, kullaniciKodu, sifre); }
        catch { /* API yoksa merkez yoluna düş */ }

        if (api is not null)
        {
            // A refusal is reported with merkezErisildi true, which stops GirisYap from trying the
            // stored-login fallback.
            if (!api.Basarili)
                return (null, true, api.Mesaj, null);

            // API'nin bildirdiği merkez bağlantısı bu oturum için kullanılır
            if (!string.IsNullOrWhiteSpace(api.MerkezServer))
                Config.OturumGecici(api.MerkezServer!, api.MerkezDatabase ?? "", api.MerkezUser ?? "", api.MerkezPassword ?? "", api.MerkezPort ?? 1433);

            // Only a DbTuru 0 reply is turned into a connection here; it is saved for later
            // offline use, and MerkezPort defaults to 1433 above. A successful reply for a central
            // company falls through to FirmaCoz.
            if (api.DbTuru == 0)
            {
                var fbYerel = new FirmaBaglanti
                {
                    DbTuru = 0,
                    YerelSql = api.YerelSql ?? "",
                    YerelDb = api.YerelDb ?? "",
                    YerelUser = api.YerelUser ?? "",
                    YerelPass = api.YerelPass ?? "",
                    UzakSql = api.UzakSql ?? ""
                };
                BaglantiDepo.Kaydet(firmaKodu, fbYerel);
                // Lisans API yanıtından değerlendirilir
                var lisansYerel = LisansServis.Degerlendir(api.Aktif, api.UyariMesaji, api.DemoModu, api.DemoBitis, api.UyelikBitis);
                return (fbYerel, true, null, lisansYerel);
            }
        }

        // Reached when the API gave no reply, or a successful reply for DbTuru 1. FirmaCoz's tuple
        // order differs, so it is reordered here.
        var (fb, hata, merkezErisildi) = FirmaCoz(firmaKodu, zorunluOnline);
        return (fb, merkezErisildi, hata, null);
    }

    /// <summary>
    /// Firmayı merkezden çözer ve yerel depoya kaydeder. Merkeze ulaşılamazsa, <paramref name="zorunluOnline"/> işaretsizken
    /// yerel DB'li firmanın son kayıtlı bağlantısı döner.
    /// </summary>
    private static (FirmaBaglanti? fb, string? hata, bool merkezErisildi) FirmaCoz(string firmaKodu, bool zorunluOnline)
    {
        string merkezDize;
        // This early return skips the stored-connection fallback in the catch below, though
        // GirisYap can still try the stored login record because merkezErisildi is false.
        try { merkezDize = DbBaglanti.MerkezDizesi(); }
        catch (Exception ex) { return (null, "Merkez bağlantı bilgisi okunamadı (appsettings.json / merkez.dat):\n" + ex.Message, false); }

        try
        {
            // The company code is upper-cased and its single quotes are doubled because it is
            // placed inside a quoted literal in the PARAMETRE text.
            var dt = SpHelper.SpTablo(merkezDize, "PRL_FIRMALAR",
                ("@LIMIT", "1"), ("@PARAMETRE", $"AND UPPER(FIRMAKODU)='{firmaKodu.ToUpperInvariant().Replace("'", "''")}'"));
            if (dt.Rows.Count == 0)
                return (null, "Firma bulunamadı.", true);
            DataRow fr = dt.Rows[0];
            // DBTURU gives 0 only when it reads exactly false; true or null gives 1, so a NULL
            // column is treated as a central company.
            var fb = new FirmaBaglanti
            {
                DbTuru = fr.Bool("DBTURU") != false ? 1 : 0,
                YerelSql = fr.Str("YERELSQL"), YerelDb = fr.Str("YERELSQLDB"),
                YerelUser = fr.Str("YERELSQLUSER"), YerelPass = fr.Str("YERELSQLPASS"),
                UzakSql = fr.Str("UZAKSQL")
            };
            // Each successful central lookup overwrites the stored connection that the catch below
            // and TryOfflineKimlikGirisi read later.
            BaglantiDepo.Kaydet(firmaKodu, fb);
            return (fb, null, true);
        }
        catch
        {
            // Merkeze ulaşılamadı: online seçiliyse açık hata ver
            if (zorunluOnline)
                return (null, "“Online giriş” seçili ama merkeze (Azure) ulaşılamadı.\nİnternet olmadan giriş için işareti kaldırın (yerel firma).", false);
            var yerel = BaglantiDepo.Al(firmaKodu); // son başarılı bağlantı
            if (yerel == null)
                return (null, "Merkeze ulaşılamadı ve bu firma için yerel kayıt yok.\nEn az bir kez internete bağlı giriş yapın.", false);
            // Only a DbTuru 0 stored connection is returned, flagged as not reached, so GirisYap
            // builds a direct local connection string from it.
            if (yerel.DbTuru == 1)
                // merkez DB'li firma internetsiz açılamaz
                return (null, "Bu firma merkez (Azure) üzerinde; giriş için internet gerekli.", false);
            return (yerel, null, false);
        }
    }

    // ==================== KASİYER DEĞİŞTİR ====================

    /// <summary>
    /// Aynı firma ve bağlantı üzerinde oturumu başka bir kullanıcıya devreder.
    /// </summary>
    public static GirisSonuc KasiyerDegistir(string kullaniciKodu, string sifre)
    {
        if (string.IsNullOrWhiteSpace(kullaniciKodu) || string.IsNullOrWhiteSpace(sifre))
            return new GirisSonuc(false, "Kullanıcı ve şifre zorunludur.");

        var eski = Oturum.Kullanici;
        if (eski == null) return new GirisSonuc(false, "Aktif oturum yok.");

        try
        {
            // The new user is checked against the running session's connection and company code,
            // with no licence check or company resolution.
            var dt = SpHelper.SpTablo(Oturum.Dize, "PR_LOGINKONTROL",
                ("@FIRMAKODU", eski.FirmaKodu), ("@KULLANICIKODU", kullaniciKodu.Trim()), ("@SIFRESI", sifre));
            if (dt.Rows.Count == 0)
                return new GirisSonuc(false, "Kullanıcı adı veya şifre hatalı.");

            DataRow r = dt.Rows[0];
            var novaUserId = r.Tam("NOVAUSERID");
            var yetki = YetkiOku(Oturum.Dize, novaUserId);
            var yeni = new Kullanici
            {
                NovaUserId = novaUserId,
                Kodu = r.Str("KODU"),
                AdSoyad = r.Str("ADSOYAD"),
                FirmaKodu = eski.FirmaKodu,
                FirmaId = r.Tam("FIRMAID"),
                SubeId = r.Tam("SUBEID"),
                DepoId = r.Tam("DEPOID", 1),
                DepId = r.Tam("DEPID"),
                GarsonId = r.Tam("GARSONID"),
                Yetki = yetki
            };

            // Çıkış ve giriş kayıtları
            LogServis.Yaz("NOVAUSER", "KASIYER_DEGISTIR",
                $"Kasiyer Değiştirildi \\ {eski.Kodu} — {eski.AdSoyad}  >>  {yeni.Kodu} — {yeni.AdSoyad}", yeni.NovaUserId);
            LogServis.ErisimYaz(0, "Logout");   // oturum kapandı

            // The arguments are read before Baslat replaces the session, so the new user keeps the
            // existing connection, DbTuru and BakimYerelSayilir values.
            Oturum.Baslat(yeni, Oturum.Dize, Oturum.DbTuru, Oturum.BakimYerelSayilir);
            LogServis.ErisimYaz(1, "Login");    // yeniden açıldı
            return new GirisSonuc(true, "Hoş geldiniz, " + yeni.AdSoyad + ".", yeni);
        }
        catch (Exception ex)
        {
            return new GirisSonuc(false, "Sunucu hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Reads the permission flags directly from NOVAUSER by ID. No row, or any exception, yields
    /// Yetki.Bos, so login proceeds with the empty permission set.
    /// </summary>
    private static Yetki YetkiOku(string dize, int novaUserId)
    {
        try
        {
            string sql = """
                SELECT FIYATDEGISTIR, FIYAT123, OZELFIYAT, INDIRIMVER, TUTARSALINDIRIM,
                         SATISIPTAL, SATISDUZELT, SATIRSIL, KAPALISATIS, KASAGOREBILIR, TAMYETKI, ISLEMMENU
                  FROM NOVAUSER WITH (NOLOCK) WHERE NOVAUSERID=@UID
                """;
            var dt = SpHelper.SorguTablo(dize, sql, ("@UID", novaUserId));
            return dt.Rows.Count > 0 ? Yetki.Oku(dt.Rows[0]) : Yetki.Bos;
        }
        catch { return Yetki.Bos; }
    }
}
