/*
 * Sends an invoice to the tax authority's system through the Izibiz client. A buyer whose VKN is a
 * registered e-Fatura taxpayer gets an e-Fatura, and any other buyer gets an e-Arşiv; the code
 * also lists, reads and imports incoming e-invoices as purchase invoices. Numbering uses one
 * counter row in SAYACLAR, keyed by branch, type, sender VKN, prefix and year. FATURADETAY holds
 * the per-invoice state (EFATNO, UUID, EDEVLETDURUM, EFATURADURUM) that links the steps: NoVer can
 * reserve a number and UUID with EFATURADURUM 2, Gonder reuses that pair, stores 4 on success, and
 * DurumSorgula later moves the status on from the portal's answer. Each portal session opened here
 * is closed in a finally block, and the EfaturaTest setting switches calls to the fixed test
 * account, where Gonder writes nothing back and no counter row is touched.
 */
using System.Data;
using System.Globalization;
using System.Xml.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Efatura;

/// <summary>Masaüstü e-fatura gönderimi; Nova-V21 <c>EFaturaGonder</c> + <c>FaturaXml</c> + Web <c>EfaturaController</c>.</summary>
public static class EfaturaServis
{
    /// <summary>FATURADETAY.EDEVLETDURUM = 2 (kayıtlı değil — e-Arşiv) varsayılan.</summary>
    public const int DurumNoVerildi = 2;

    /// <summary>EAYARLAR'daki <c>EfaturaTest</c> anahtarı — Web'in "E-Fatura Test Modu" switch'i.</summary>
    public static bool TestModuAcik => Ayarlar.Al("EfaturaTest") == "1";

    /// <summary>Şubenin e-fatura/portal bilgisi (SUBELER kolonları).</summary>
    public static SubeEfaturaBilgi SubeBilgisi(int subeId)
    {
        // Needs a logged-in Oturum.Kullanici. Every text column is wrapped in ISNULL, so each
        // string property comes back non-null, and an empty string means "not configured" to
        // callers that test Length or IsNullOrWhiteSpace. A branch id from another firm, or a
        // deleted branch, returns no row and ends in the exception below.
        var k = Oturum.Kullanici!;
        const string Sql = """
            SELECT TOP 1 SUBEID, ISNULL(SUBEVDNO,'') SUBEVDNO, ISNULL(SUBEVD,'') SUBEVD,
                     ISNULL(YAZUNVANI,'') YAZUNVANI, ISNULL(ADRES1,'') ADRES1,
                     ISNULL(SUBEIL,'') SUBEIL, ISNULL(SUBEILCE,'') SUBEILCE,
                     ISNULL(SUBETEL,'') SUBETEL, ISNULL(SUBEFAX,'') SUBEFAX,
                     ISNULL(EMAIL,'') EMAIL, ISNULL(WEB,'') WEB,
                     ISNULL(EFATURA_AUTWSDL,'') EFATURA_AUTWSDL, ISNULL(EFATURA_WSDL,'') EFATURA_WSDL,
                     ISNULL(EFATURA_KULLANICI,'') EFATURA_KULLANICI, ISNULL(EFATURA_PAROLA,'') EFATURA_PAROLA,
                     ISNULL(EFATURA_PREFIKS,'') EFATURA_PREFIKS, ISNULL(EFATURA_PKUTUSU,'') EFATURA_PKUTUSU,
                     ISNULL(EFATURA_GONETIKET,'') EFATURA_GONETIKET,
                     ISNULL(EARSIV_WSDL,'') EARSIV_WSDL, ISNULL(EARSIV_KULLANICI,'') EARSIV_KULLANICI,
                     ISNULL(EARSIV_PAROLA,'') EARSIV_PAROLA, ISNULL(EARSIV_PREFIKS,'') EARSIV_PREFIKS
              FROM SUBELER WITH (NOLOCK) WHERE SUBEID=@S AND FIRMAID=@F AND ISNULL(SIL,0)=0
            """;
        var t = SpHelper.SorguTablo(Sql, ("@S", subeId), ("@F", k.FirmaId));
        if (t.Rows.Count == 0) throw new InvalidOperationException("Şube bulunamadı.");
        var r = t.Rows[0];

        // SubeVdNo is cleaned with Vkn.Temizle like buyer VKNs, so the counter key built in
        // NumaraAnahtari uses the same cleaned sender VKN on every call.
        var b = new SubeEfaturaBilgi
        {
            SubeId = subeId,
            SubeVdNo = Vkn.Temizle(DrUzanti.Str(r, "SUBEVDNO")),
            SubeVd = DrUzanti.Str(r, "SUBEVD"),
            YazUnvani = DrUzanti.Str(r, "YAZUNVANI"),
            Adres1 = DrUzanti.Str(r, "ADRES1"),
            SubeIl = DrUzanti.Str(r, "SUBEIL"),
            SubeIlce = DrUzanti.Str(r, "SUBEILCE"),
            SubeTel = DrUzanti.Str(r, "SUBETEL"),
            SubeFax = DrUzanti.Str(r, "SUBEFAX"),
            Email = DrUzanti.Str(r, "EMAIL"),
            Web = DrUzanti.Str(r, "WEB"),
            EfaturaAutWsdl = DrUzanti.Str(r, "EFATURA_AUTWSDL"),
            EfaturaWsdl = DrUzanti.Str(r, "EFATURA_WSDL"),
            EfaturaKullanici = DrUzanti.Str(r, "EFATURA_KULLANICI"),
            EfaturaParola = DrUzanti.Str(r, "EFATURA_PAROLA"),
            EfaturaPrefiks = DrUzanti.Str(r, "EFATURA_PREFIKS"),
            EfaturaPkAdresi = DrUzanti.Str(r, "EFATURA_PKUTUSU"),
            EfaturaGondericiEtiketi = DrUzanti.Str(r, "EFATURA_GONETIKET"),
            EarsivWsdl = DrUzanti.Str(r, "EARSIV_WSDL"),
            EarsivKullanici = DrUzanti.Str(r, "EARSIV_KULLANICI"),
            EarsivParola = DrUzanti.Str(r, "EARSIV_PAROLA"),
            EarsivPrefiks = DrUzanti.Str(r, "EARSIV_PREFIKS"),
        };
        return b;
    }

    /// <summary>Web <c>VknKontrol</c>: yereldeki etiket e-Fatura mükellefiyse İzibiz portalına gitmeden kendi adresi döner.</summary>
    private static GibKullanici VknKontrolYerel(string vkn)
    {
        // Answers from the locally stored label only, through EfaturaFirmaServis.PkOku; a
        // registered VKN carries its mailbox address and an unregistered one gets a null address.
        var (kayitli, pk) = EfaturaFirmaServis.PkOku(vkn);
        return kayitli ? new GibKullanici(true, pk) : new GibKullanici(false, null);
    }

    /// <summary>
    /// In test mode the open session asks the portal; otherwise autWsdl and sessionId are ignored
    /// and the answer comes from the local label.
    /// </summary>
    private static GibKullanici VknKontrolEt(string autWsdl, string sessionId, string vkn, bool testMode)
        => testMode ? IzibizClient.GetGibUserList(autWsdl, sessionId, vkn) : VknKontrolYerel(vkn);

    /// <summary>Cari için canlı kontrol: e-Fatura mükellefi mi (null = bilinmiyor). Test modunda İzibiz, gerçekte yerel etiket.</summary>
    public static (bool? kayitli, string? hata) VknMukellefMi(int subeId, string vkn)
    {
        // The tuple has three outcomes: (true/false, null) for an answer, (null, null) when the
        // VKN is empty after cleaning, and (null, message) when anything throws, including a
        // failed login.
        vkn = Vkn.Temizle(vkn);
        if (vkn.Length == 0) return (null, null);
        try
        {
            // Real mode never opens a portal session here; only test mode below logs in.
            if (!TestModuAcik)
            {
                var yerel = VknKontrolYerel(vkn);
                return (yerel.Kayitli, null);
            }
            // Test mode always logs in with the fixed test account, whichever branch was passed;
            // the session is closed in finally even when the lookup throws, and the outer catch
            // then turns the error into the returned message.
            var sid = IzibizClient.Login(TestPortal.AutWsdl, TestPortal.Kullanici, TestPortal.Parola);
            try
            {
                var r = IzibizClient.GetGibUserList("https://efaturatest.izibiz.com.tr/AuthenticationWS?wsdl", sid, vkn);
                return (r.Kayitli, null);
            }
            finally { IzibizClient.Logout("https://efaturatest.izibiz.com.tr/AuthenticationWS?wsdl", sid); }
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Faturayı GİB'e gönderir (Nova <c>EFaturaGonder(FATID, _dag, false)</c>). Gerçek modda sayaçtan (SAYACLAR) sıra no alır.</summary>
    public static EfaturaGonderSonucBaslik Gonder(int fatId)
    {
        // The test flag is read once, so every later step of this send uses the same mode.
        var testMode = TestModuAcik;
        var k = Oturum.Kullanici!;
        var tblFat = SpHelper.SorguTablo("SELECT TOP 1 * FROM FATURA WITH (NOLOCK) WHERE FATID=@F AND FIRMAID=@FIRMAID AND ISNULL(SIL,0)=0", ("@F", fatId), ("@FIRMAID", k.FirmaId));
        if (tblFat.Rows.Count == 0) throw new InvalidOperationException("Fatura bulunamadı.");
        var rf = tblFat.Rows[0];
        // Only a non-deleted invoice of the session user's firm is found; missing TARIH or VADE
        // fall back to today, DOVIZ to TL and KUR to 1.
        var b = new FaturaBaslik
        {
            FatId = fatId,
            FatNo = DrUzanti.Str(rf, "FATNO"),
            Tarih = TarihOku(rf, "TARIH") ?? DateTime.Today,
            Vade = TarihOku(rf, "VADE") ?? DateTime.Today,
            SubeId = DrUzanti.Tam(rf, "SUBEID"),
            HesapId = DrUzanti.Tam(rf, "FISHESAPID"),
            FisTurId = DrUzanti.Tam(rf, "FISTURID"),
            Unvani = DrUzanti.Str(rf, "UNVANI"),
            Adres1 = DrUzanti.Str(rf, "ADRES1", ""),
            Vd = DrUzanti.Str(rf, "VD"),
            VdNo = Vkn.Temizle(DrUzanti.Str(rf, "VDNO")),
            Doviz = DrUzanti.Str(rf, "DOVIZ", "TL"),
            Kur = DrUzanti.Ondalik(rf, "KUR", 1m),
            Iade1No = DrUzanti.Str(rf, "SIPARISNO"),
            Iade1Tarihi = TarihOku(rf, "SIPARISTARIHI"),
            Iade2No = DrUzanti.Str(rf, "YEVNO"),
            Iade2Tarihi = TarihOku(rf, "YEVMTARIH"),
        };

        // An invoice with no lines is refused before any login, so no session or number is spent
        // on it.
        var satirlar = FaturaServis.Satirlar(fatId);
        if (satirlar.Count == 0) throw new InvalidOperationException("Fatura satırı bulunamadı.");

        // FATURADETAY may have no row yet; the defaults below (EDEVLETDURUM 2, EFATTURU 3, status
        // 0, empty delivery method) then stand for an invoice never numbered or sent.
        var tblD = SpHelper.SorguTablo("SELECT TOP 1 EDEVLETDURUM, EFATTURU, EFATURADURUM, EDEVLET_ILETIMYONTEMI, ISNULL(EFATURAACIKLAMA,'') EFATURAACIKLAMA,\r\n                     ISNULL(EFATNO,'') EFATNO, UUID\r\n              FROM FATURADETAY WITH (NOLOCK) WHERE FATID=@F", ("@F", fatId));
        var edevletdurum = DurumNoVerildi;
        var eFaturaTuru = 3;
        var durum = 0;
        var iletimYontemi = "";
        var mevcutEfatNo = "";
        Guid? mevcutUuid = null;
        if (tblD.Rows.Count > 0)
        {
            var rd = tblD.Rows[0];
            edevletdurum = DrUzanti.Tam(rd, "EDEVLETDURUM", DurumNoVerildi);
            eFaturaTuru = DrUzanti.Tam(rd, "EFATTURU", 3);
            durum = DrUzanti.Tam(rd, "EFATURADURUM");
            iletimYontemi = DrUzanti.Str(rd, "EDEVLET_ILETIMYONTEMI");
            b.EFaturaAciklama = DrUzanti.Str(rd, "EFATURAACIKLAMA");
            // Yarım kalan gönderim kurtarma: numara verilmiş ama SendInvoice/WriteToArchive dönmemiş (durum hâlâ <4) →
            // yeni XML/numara üretmek yerine aynı ETTN+numara ile gönder (ALICI MÜKERRERLİĞİ engeli).
            if (durum == 2 && DrUzanti.Str(rd, "EFATNO").Trim().Length > 0)
            {
                mevcutEfatNo = DrUzanti.Str(rd, "EFATNO").Trim();
                // The UUID is kept only when the column holds a Guid; a NULL gives null, and a
                // fresh Guid is made later while the stored number is still reused.
                mevcutUuid = rd["UUID"] is Guid g ? g : (Guid?)null;
            }
        }
        // Status 4 or above, which this method writes after a send and DurumSorgula may raise
        // further, blocks a second send before any login happens.
        if (durum >= 4)
            throw new InvalidOperationException("Bu fatura zaten gönderilmiş.");

        // The invoice's own branch wins, and a zero SUBEID falls back to the session branch. In
        // real mode the e-Fatura user and password are used for both types; only the service
        // address differs.
        var sube = SubeBilgisi(b.SubeId > 0 ? b.SubeId : k.SubeId);
        var autWsdl = testMode ? "https://efaturatest.izibiz.com.tr/AuthenticationWS?wsdl" : sube.EfaturaAutWsdl;
        var user = testMode ? TestPortal.Kullanici : sube.EfaturaKullanici;
        var pass = testMode ? TestPortal.Parola : sube.EfaturaParola;
        var efaturaWsdl = testMode ? "https://efaturatest.izibiz.com.tr/EInvoiceWS?wsdl" : sube.EfaturaWsdl;
        var arsivWsdl = testMode ? "https://efaturatest.izibiz.com.tr/EIArchiveWS/EFaturaArchive?wsdl" : sube.EarsivWsdl;
        // In test mode autWsdl is always filled, so this check can only stop a real-mode send.
        if (string.IsNullOrWhiteSpace(autWsdl)) throw new InvalidOperationException("Şubede e-fatura/İzibiz bağlantı bilgileri tanımlı değil.");

        // This session is closed in the outer finally on every path, including the rethrow after a
        // failed send.
        var sessionId = IzibizClient.Login(autWsdl, user, pass);
        try
        {
            var vkn = Vkn.Temizle(b.VdNo);
            string? pkAdresi = null;
            // With an empty buyer VKN no lookup runs, and edevletdurum keeps the FATURADETAY
            // value, or DurumNoVerildi when there was no row. With a VKN the lookup overrides it:
            // 1 for a registered taxpayer, 2 otherwise.
            if (vkn.Length > 0)
            {
                var gib = VknKontrolEt(autWsdl, sessionId, vkn, testMode);
                if (gib.Kayitli) { edevletdurum = 1; pkAdresi = gib.PkAdresi ?? ""; }
                else edevletdurum = 2;
            }

            // Must follow the VKN check, because the type chooses both the prefix and the counter
            // key, and the reuse branch below compares the stored number against this series.
            var (prefiks, yil, anahtar) = NumaraAnahtari(sube, edevletdurum, b.Tarih);

            int siraNo;
            string fatno;
            string uuid;
            // Test mode never reuses a stored number: test numbers are random and never written
            // back.
            if (mevcutEfatNo.Length > 0 && !testMode)
            {
                // Yarım kalan gönderim: AYNI ETTN + AYNI numarayla yeniden dene (alıcı mükerrerlik kontrolünü koruyarak kurtarır).
                // Sadece aynı GİB tipine (e-Fatura/e-Arşiv) denk geliyorsa; farklıysa açık uyarı, işlem yapılmaz.
                if (!mevcutEfatNo.StartsWith(prefiks + yil, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Bu faturaya önceden \"{mevcutEfatNo}\" numarası verilmiş, ancak şu an alıcı {(edevletdurum == 1 ? "e-Fatura mükellefi" : "e-Fatura mükellefi değil (e-Arşiv)")} görünüyor " +
                        $"ve beklenen seri {prefiks}{yil}… — numara serisi uyuşmuyor (alıcının GİB durumu ya da fatura yılı değişmiş olabilir). " +
                        "Fatura tarihini / alıcı VKN'sini kontrol edin.");
                // siraNo 0 marks that no counter step was taken here, so a failed send has nothing
                // to give back.
                siraNo = 0;
                fatno = mevcutEfatNo;
                uuid = (mevcutUuid ?? Guid.NewGuid()).ToString().ToUpperInvariant();
            }
            else
            {
                // A new number advances the counter in its own committed transaction before the
                // send; a failed send is undone by SiraNoGeriAl in the catch below.
                var (yeniSira, no) = SiraNoUret(sube, anahtar, prefiks, yil, testMode);
                siraNo = yeniSira;
                fatno = no;
                // ETTN her fatura için yeni benzersiz GUID
                uuid = Guid.NewGuid().ToString().ToUpperInvariant();
            }

            if (testMode) sube.SubeVdNo = "4840847211"; // test portalı kendi (gönderici) VKN'si

            // e-Arşiv uses the DefaultArsiv.xslt template and e-Fatura uses Default.xslt. A stored
            // template's text is passed as Base64 of its UTF-8 bytes, and null is passed when none
            // is stored.
            var durumAdi = edevletdurum == 2 ? "DefaultArsiv.xslt" : "Default.xslt";
            var sablonIcerik = EfaturaSablonServis.Getir(k.FirmaId, sube.SubeId, durumAdi).Item1;
            var xsltBase64 = sablonIcerik != null ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sablonIcerik)) : null;

            // The branch data given to the builder already carries the test VKN in test mode; the
            // boolean marks the document as e-Arşiv.
            var xml = UblFaturaOlustur.Uret(b, satirlar, sube, fatno, uuid, eFaturaTuru, xsltBase64, edevletdurum == 2, iletimYontemi);

            try
            {
                // Registered buyers receive SendInvoice at their mailbox address. The sender label
                // falls back to the branch mailbox when EFATURA_GONETIKET is empty.
                if (edevletdurum == 1)
                {
                    var gonderici = sube.EfaturaGondericiEtiketi.Length > 0 ? sube.EfaturaGondericiEtiketi : sube.EfaturaPkAdresi;
                    IzibizClient.SendInvoice(efaturaWsdl, sessionId, xml, fatno, sube.SubeVdNo, gonderici, vkn, pkAdresi ?? "");
                }
                else
                {
                    IzibizClient.WriteToArchive(arsivWsdl, sessionId, xml, fatno);
                }
            }
            catch
            {
                // GİB'e ulaşmadı — sayacı geri al (numara boşa gitmesin), kaydı yapma
                if (!testMode && !(mevcutEfatNo.Length > 0)) SiraNoGeriAl(sube, anahtar, siraNo);
                throw;
            }

            // Database writes run only after the portal call returned and only in real mode. The
            // upsert stores status 4 with number, UUID and type, and FATURA.FATNO is replaced with
            // the e-invoice number.
            if (!testMode)
            {
                SpHelper.SorguCalistir(
                    """
                    IF EXISTS (SELECT 1 FROM FATURADETAY WHERE FATID=@FATID)
                        UPDATE FATURADETAY SET EFATNO=@EFATNO, UUID=@UUID, EDEVLETDURUM=@ED,
                          EFATTURU=@ET, EFATURADURUM=4 WHERE FATID=@FATID
                      ELSE
                        INSERT INTO FATURADETAY (FATID, EFATNO, UUID, EDEVLETDURUM, EFATTURU, EFATURADURUM)
                        VALUES (@FATID, @EFATNO, @UUID, @ED, @ET, 4)
                    """,
                    ("@FATID", fatId), ("@EFATNO", fatno), ("@UUID", Guid.Parse(uuid)), ("@ED", edevletdurum), ("@ET", eFaturaTuru));
                SpHelper.SorguCalistir("UPDATE FATURA SET FATNO=@FATNO WHERE FATID=@FATID", ("@FATNO", fatno), ("@FATID", fatId));
                LogServis.Ekle("FATURA", fatId, "E-Fatura/E-Arşiv Gönderildi \\ " + fatno + " \\ UUID " + uuid);
            }

            // TestModu tells the caller that this number and UUID were not stored.
            return new EfaturaGonderSonucBaslik { FatNo = fatno, Uuid = uuid, EDevletDurum = edevletdurum, EFatTuru = eFaturaTuru, TestModu = testMode };
        }
        finally
        {
            IzibizClient.Logout(autWsdl, sessionId);
        }
    }

    /// <summary>Web <c>EFatFarkliNo</c>: aynı GİB tipi için sabit önek+yıl, tipe göre farklı prefiks.</summary>
    private static (string prefiks, string yil, string anahtar) NumaraAnahtari(SubeEfaturaBilgi sube, int edevletdurum, DateTime tarih)
    {
        // Example: branch 5, type e-Fatura with an empty EFATURA_PREFIKS, cleaned sender VKN V and
        // year yyyy give prefix "TST" and key "5_EFATURA_V_TSTyyyy". An e-Arşiv with an empty
        // prefix uses "TSE". Because the year is part of the key, each new year starts its own
        // counter row at 1.
        var yil = tarih.Year.ToString(CultureInfo.InvariantCulture);
        var tip = edevletdurum == 1 ? "EFATURA" : "EARSIV";
        var prefiks = edevletdurum == 1
            ? (sube.EfaturaPrefiks.Length > 0 ? sube.EfaturaPrefiks : "TST")
            : (sube.EarsivPrefiks.Length > 0 ? sube.EarsivPrefiks : "TSE");
        return (prefiks, yil, $"{sube.SubeId}_{tip}_{sube.SubeVdNo}_{prefiks}{yil}");
    }

    /// <summary>Numarayı ŞİMDİ verir (Web "EFatNoVer"): GİB'e göndermeden FATURANO + EFATNO yazar; gönderim fatura kaydedilince yapılır.
    /// Gerçek mod: sayaçtan sırayla. Test modunda numara verilmez.</summary>
    public static (string EFatNo, int EDevletDurum) NoVer(int fatId)
    {
        // Only real mode can reserve a number. The steps mirror the start of Gonder but stop after
        // storing EFATNO and UUID with status 2, which is the state Gonder later detects and
        // reuses.
        var testMode = TestModuAcik;
        if (testMode)
            throw new InvalidOperationException("Test modunda e-fatura numarası verilmez (numara sayacı gerçek GİB sırasıdır). Parametreler → E-Fatura → \"E-Fatura Test Modu\"nu kapatıp tekrar deneyin.");
        var k = Oturum.Kullanici!;
        const string NoSql = "SELECT TOP 1 F.TARIH, ISNULL(F.SUBEID,0) SUBEID, ISNULL(F.VDNO,'') VDNO,\r\n                     ISNULL(D.EFATNO,'') EFATNO, ISNULL(D.EFATURADURUM,0) EFATURADURUM\r\n              FROM FATURA F WITH (NOLOCK) LEFT JOIN FATURADETAY D WITH (NOLOCK) ON D.FATID=F.FATID\r\n              WHERE F.FATID=@F AND F.FIRMAID=@FIRMAID AND ISNULL(F.SIL,0)=0";
        var tbl = SpHelper.SorguTablo(NoSql, ("@F", fatId), ("@FIRMAID", k.FirmaId));
        if (tbl.Rows.Count == 0) throw new InvalidOperationException("Fatura bulunamadı.");
        var r = tbl.Rows[0];
        var durum = DrUzanti.Tam(r, "EFATURADURUM");
        var mevcut = DrUzanti.Str(r, "EFATNO").Trim();
        if (durum >= 4)
            throw new InvalidOperationException("Bu fatura zaten gönderilmiş.");
        // An invoice that already has a number, even one never sent, is refused rather than given
        // a second one.
        if (mevcut.Length > 0)
            throw new InvalidOperationException("Bu faturaya zaten e-fatura numarası verilmiş: " + mevcut);

        // Web "EFatNoVer" ile aynı hizada: fatura tarihi + şube + cari VKN'den tip belirlenip numara sayacından üretilir
        // (yıl sayacı sıfırlama burada da geçerli) ve DB'ye yazılır.
        var tarih = TarihOku(r, "TARIH") ?? DateTime.Today;
        var subeId = DrUzanti.Tam(r, "SUBEID");
        var sube = SubeBilgisi(subeId > 0 ? subeId : k.SubeId);
        // The branch's portal address is required even when the VKN is empty and no login follows.
        if (string.IsNullOrWhiteSpace(sube.EfaturaAutWsdl)) throw new InvalidOperationException("Şubede e-fatura/İzibiz bağlantı bilgileri tanımlı değil.");

        var edevletdurum = DurumNoVerildi;
        var vkn = Vkn.Temizle(DrUzanti.Str(r, "VDNO"));
        if (vkn.Length > 0)
        {
            // The session is only opened and closed here. VknKontrolEt runs with testMode false,
            // so the answer comes from the local label.
            var sid = IzibizClient.Login(sube.EfaturaAutWsdl, sube.EfaturaKullanici, sube.EfaturaParola);
            try { edevletdurum = VknKontrolEt(sube.EfaturaAutWsdl, sid, vkn, testMode).Kayitli ? 1 : DurumNoVerildi; }
            finally { IzibizClient.Logout(sube.EfaturaAutWsdl, sid); }
        }

        var (prefiks, yil, anahtar) = NumaraAnahtari(sube, edevletdurum, tarih);
        // testMode is always false at this point, so SiraNoUret takes the locked counter path.
        var (sira, fatno) = SiraNoUret(sube, anahtar, prefiks, yil, testMode);
        // Gonder keeps this UUID as the ETTN when it later reuses the number.
        var uuid = Guid.NewGuid(); // ETTN her çağrı için yeni
        try
        {
            // One batch upserts FATURADETAY with status 2 and copies the number into FATURA.FATNO.
            // If the batch throws, the counter step is taken back so the same number can be issued
            // again.
            SpHelper.SorguCalistir(
                "IF EXISTS (SELECT 1 FROM FATURADETAY WHERE FATID=@FATID)\r\n" +
                "                    UPDATE FATURADETAY SET EFATNO=@EFATNO, UUID=@UUID, EDEVLETDURUM=@ED, EFATURADURUM=@DUR WHERE FATID=@FATID\r\n" +
                "                  ELSE\r\n" +
                "                    INSERT INTO FATURADETAY (FATID, EFATNO, UUID, EDEVLETDURUM, EFATURADURUM)\r\n" +
                "                    VALUES (@FATID, @EFATNO, @UUID, @ED, @DUR);\r\n" +
                "                  UPDATE FATURA SET FATNO=@EFATNO WHERE FATID=@FATID;",
                ("@FATID", fatId), ("@EFATNO", fatno), ("@UUID", uuid), ("@ED", edevletdurum), ("@DUR", 2));
        }
        catch { SiraNoGeriAl(sube, anahtar, sira); throw; }
        // The log text marks the invoice as numbered but not sent.
        LogServis.Ekle("FATURA", fatId, "E-" + (edevletdurum == 1 ? "Fatura" : "Arşiv") + " Numarası Verildi (gönderilmedi) \\ " + fatno);
        return (fatno, edevletdurum);
    }

    /// <summary>Her e-fatura numarası verildiğinde artar (prefiks/yıl/seri-şube bazında sayaç). Test modu: rastgele numara. SQL Server UPDLOCK ile (paralel gönderimi engeller).</summary>
    private static (int siraNo, string fatno) SiraNoUret(SubeEfaturaBilgi sube, string sayacKey, string prefiks, string yil, bool testMode)
    {
        // Test mode skips the database. Random.Shared.Next excludes its upper bound, so the value
        // lies in 100000–999998; 123456 gives prefix + year + "000123456".
        if (testMode)
        {
            var rastgele = Random.Shared.Next(100000, 999999);
            return (rastgele, prefiks + yil + rastgele.ToString(CultureInfo.InvariantCulture).PadLeft(9, '0'));
        }

        var k = Oturum.Kullanici!;
        // A dedicated connection and transaction are used so the UPDLOCK taken by the SELECT holds
        // the counter row until Commit; a second caller on the same key waits, then reads the
        // already incremented value.
        using var baglanti = DbBaglanti.Ac(Oturum.Dize);
        using var tx = baglanti.BeginTransaction();
        try
        {
            using var sec = new Microsoft.Data.SqlClient.SqlCommand(
                "SELECT SAYACLARID, SIRANO FROM SAYACLAR WITH (UPDLOCK, ROWLOCK) WHERE TABLENAME=@K AND FIRMAID=@F AND SUBEID=@S AND ISNULL(SIL,0)=0", baglanti, tx);
            sec.Parameters.AddWithValue("@K", sayacKey);
            sec.Parameters.AddWithValue("@F", k.FirmaId);
            sec.Parameters.AddWithValue("@S", sube.SubeId);
            int? sayacId = null;
            var son = 0;
            // The reader is disposed at the end of this block, before the UPDATE or INSERT runs on
            // the same connection.
            using (var r = sec.ExecuteReader())
            {
                if (r.Read())
                {
                    sayacId = Convert.ToInt32(r["SAYACLARID"]);
                    son = Convert.ToInt32(r["SIRANO"]);
                }
            }
            int yeniSira;
            // For an existing row the value goes up by one: SIRANO 41 becomes 42, and the number
            // ends in "000000042". With no row yet, the counter starts at 1.
            if (sayacId != null)
            {
                yeniSira = son + 1;
                using var guncelle = new Microsoft.Data.SqlClient.SqlCommand("UPDATE SAYACLAR SET SIRANO=@S WHERE SAYACLARID=@ID", baglanti, tx);
                guncelle.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@S", yeniSira));
                guncelle.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@ID", sayacId.Value));
                guncelle.ExecuteNonQuery();
            }
            else
            {
                yeniSira = 1;
                using var ekle = new Microsoft.Data.SqlClient.SqlCommand("INSERT INTO SAYACLAR (TABLENAME, FIRMAID, SUBEID, SIRANO) VALUES (@K, @F, @S, 1)", baglanti, tx);
                ekle.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@K", sayacKey));
                ekle.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@F", k.FirmaId));
                ekle.Parameters.Add(new Microsoft.Data.SqlClient.SqlParameter("@S", sube.SubeId));
                ekle.ExecuteNonQuery();
            }
            // Committed before returning, so the step stays even if the later send fails; that
            // case is handled by SiraNoGeriAl, not by this transaction.
            tx.Commit();
            return (yeniSira, prefiks + yil + yeniSira.ToString(CultureInfo.InvariantCulture).PadLeft(9, '0'));
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>GİB'e gitmeden başarısızlıkta sayacı geri al — başkası aynı numarayı almamışsa düş.</summary>
    private static void SiraNoGeriAl(SubeEfaturaBilgi sube, string sayacKey, int beklenenSirano)
    {
        // Decrements only while SIRANO still equals the drawn value. If this call drew 42 and the
        // row still reads 42, it drops to 41 and 42 is issued again. If another call has since
        // drawn 43, nothing matches, the row is unchanged and 42 stays unused. Errors are
        // swallowed so the caller can rethrow its own failure.
        try
        {
            var k = Oturum.Kullanici!;
            SpHelper.SorguCalistir("UPDATE SAYACLAR SET SIRANO=SIRANO-1 WHERE TABLENAME=@K AND FIRMAID=@F AND SUBEID=@S AND SIRANO=@BEK",
                ("@K", sayacKey), ("@F", k.FirmaId), ("@S", sube.SubeId), ("@BEK", beklenenSirano));
        }
        catch { /* geri alma başarısızsa numara boşa gider — paralel gönderimde nadir */ }
    }

    /// <summary>Web <c>StatuSorgulama</c> / <c>EDevletKontrol</c>: GİB'den güncel durum çeker, EFATURADURUM'a yazar. Dönüş: (efaturaDurum, ham statü kodu).</summary>
    public static (int durum, string? statu) DurumSorgula(int fatId)
    {
        // Needs a FATURADETAY row with a UUID, which Gonder or NoVer write; EDEVLETDURUM chooses
        // the e-Fatura or e-Arşiv status call, its service address and its credentials.
        var tbl = SpHelper.SorguTablo("SELECT TOP 1 UUID, EDEVLETDURUM, EFATURADURUM FROM FATURADETAY WITH (NOLOCK) WHERE FATID=@F", ("@F", fatId));
        if (tbl.Rows.Count == 0 || tbl.Rows[0]["UUID"] == DBNull.Value) throw new InvalidOperationException("UUID bulunamadı, önce gönderin.");
        var r = tbl.Rows[0];
        var uuid = r["UUID"].ToString()!;
        var edevletdurum = DrUzanti.Tam(r, "EDEVLETDURUM");
        var durum = DrUzanti.Tam(r, "EFATURADURUM");

        var subeRow = SpHelper.SorguTablo("SELECT TOP 1 SUBEID FROM FATURA WITH (NOLOCK) WHERE FATID=@F", ("@F", fatId));
        // A missing FATURA row and a SUBEID of 0 both end at the session user's branch.
        var subeFat = subeRow.Rows.Count > 0 ? DrUzanti.Tam(subeRow.Rows[0], "SUBEID") : Oturum.Kullanici!.SubeId;
        var sube = SubeBilgisi(subeFat > 0 ? subeFat : Oturum.Kullanici!.SubeId);
        var testMode = TestModuAcik;
        var autWsdl = testMode ? "https://efaturatest.izibiz.com.tr/AuthenticationWS?wsdl" : sube.EfaturaAutWsdl;
        // Real-mode status queries log in with the e-Arşiv user for e-Arşiv invoices and with the
        // e-Fatura user otherwise.
        var user = testMode ? TestPortal.Kullanici : (edevletdurum == 1 ? sube.EfaturaKullanici : sube.EarsivKullanici);
        var pass = testMode ? TestPortal.Parola : (edevletdurum == 1 ? sube.EfaturaParola : sube.EarsivParola);
        var servis = testMode
            ? (edevletdurum == 1 ? "https://efaturatest.izibiz.com.tr/EInvoiceWS?wsdl" : "https://efaturatest.izibiz.com.tr/EIArchiveWS/EFaturaArchive?wsdl")
            : (edevletdurum == 1 ? sube.EfaturaWsdl : sube.EarsivWsdl);

        var sessionId = IzibizClient.Login(autWsdl, user, pass);
        EfaturaDurum? sonuc;
        try
        {
            sonuc = edevletdurum == 1 ? IzibizClient.GetInvoiceStatus(servis, sessionId, uuid) : IzibizClient.GetArchiveStatus(servis, sessionId, uuid);
        }
        finally
        {
            IzibizClient.Logout(autWsdl, sessionId);
        }

        // Traced: GibStatusCode 1210 gives 6; Status text "1300" gives 6 whatever the code; 1150
        // gives 5; 1120 gives 4, because 1140–1199 are already taken by the branch before. A lower
        // code such as 1050 with Status 0 keeps the stored status. A non-numeric Status parses to
        // 0 and has no effect.
        if (sonuc != null)
        {
            var kod = sonuc.GibStatusCode;
            int.TryParse(sonuc.Status, out var metin);
            if (kod >= 1200 || metin >= 1300) durum = 6;
            else if (kod >= 1140 && kod < 1200) durum = 5;
            else if (kod >= 1100 && kod < 1200) durum = 4;
        }
        // The write runs even when no result came back or nothing changed, storing the value read
        // earlier.
        SpHelper.SorguCalistir("UPDATE FATURADETAY SET EFATURADURUM=@D WHERE FATID=@F", ("@D", durum), ("@F", fatId));
        return (durum, sonuc?.Status);
    }

    /// <summary>Gelen e-fatura listesi; daha önce içeri alınanları (UUID → FATURADETAY) işaretler.</summary>
    public static List<GelenFaturaOzet> GelenListele(int subeId, DateTime t1, DateTime t2)
    {
        // The date range goes to the portal as yyyy-MM-dd invariant dates; afterwards each
        // returned item is flagged when its UUID already exists in FATURADETAY.
        var k = Oturum.Kullanici!;
        var sube = SubeBilgisi(subeId > 0 ? subeId : k.SubeId);
        var test = TestModuAcik;
        var autWsdl = test ? "https://efaturatest.izibiz.com.tr/AuthenticationWS?wsdl" : sube.EfaturaAutWsdl;
        var efaturaWsdl = test ? "https://efaturatest.izibiz.com.tr/EInvoiceWS?wsdl" : sube.EfaturaWsdl;
        var user = test ? TestPortal.Kullanici : sube.EfaturaKullanici;
        var pass = test ? TestPortal.Parola : sube.EfaturaParola;
        if (string.IsNullOrWhiteSpace(autWsdl)) throw new InvalidOperationException("Şubede e-fatura/İzibiz bağlantı bilgileri tanımlı değil.");

        var sessionId = IzibizClient.Login(autWsdl, user, pass);
        List<GelenFaturaOzet> list;
        try { list = IzibizClient.GetIncomingInvoices(efaturaWsdl, sessionId, t1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), t2.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        finally { IzibizClient.Logout(autWsdl, sessionId); }

        // Empty UUIDs are dropped and duplicates merged. Only values that parse as a Guid enter
        // the IN list, in the hyphenated "D" form. When none remain, the list is returned without
        // touching IceriAlindi.
        var uuids = list.Select(x => x.Uuid).Where(u => u.Length > 0).Distinct().ToList();
        if (uuids.Count == 0) return list;
        var ids = string.Join(",", uuids.Select(u => Guid.TryParse(u, out var g) ? "'" + g.ToString("D") + "'" : null).Where(s => s != null));
        if (ids.Length == 0) return list;
        var tbl = SpHelper.SorguTablo($"SELECT UUID FROM FATURADETAY WITH (NOLOCK) WHERE UUID IN ({ids})");
        // The set ignores case, because the database Guid comes back as text whose case may differ
        // from the portal's UUID string.
        var icinde = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow r in tbl.Rows)
            icinde.Add(r["UUID"].ToString()!);
        foreach (var it in list)
            it.IceriAlindi = icinde.Contains(it.Uuid);
        return list;
    }

    /// <summary>GİB'e verilen UUID (ETTN) — yoksa null.</summary>
    public static string? UuidGetir(int fatId)
    {
        // The result is uppercased, the same form Gonder sends as the ETTN, and null when no UUID
        // is stored.
        var t = SpHelper.SorguTablo("SELECT TOP 1 UUID FROM FATURADETAY WITH (NOLOCK) WHERE FATID=@F AND UUID IS NOT NULL", ("@F", fatId));
        return t.Rows.Count > 0 && t.Rows[0]["UUID"] != DBNull.Value ? t.Rows[0]["UUID"].ToString()!.ToUpperInvariant() : null;
    }

    /// <summary>Bu fatura, Nova'ya içeri alınmış bir gelen e-faturası mı? (Web: ENTREFNO dolu olan)</summary>
    public static bool GelenMi(int fatId)
    {
        // GelenIceriAl fills EFATURA_ENTREFNO on import, while Gonder and NoVer never set it.
        var t = SpHelper.SorguTablo("SELECT TOP 1 1 FROM FATURADETAY WITH (NOLOCK) WHERE FATID=@F AND EFATURA_ENTREFNO IS NOT NULL", ("@F", fatId));
        return t.Rows.Count > 0;
    }

    /// <summary>Gelen e-fatura XML'i. Önce yerel EFATURA_LOG'a bakar (içeri alınan faturalar için kayıtlıdır), yoksa İzibiz'den çeker
    /// ve loga kaydeder — Web <c>GetXMLData</c> / LogKaydet ile aynı davranış.</summary>
    public static string GelenXmlGetir(string uuid)
    {
        // The newest 'FaturaAlindi' row for the UUID wins (ORDER BY ID DESC); the portal is asked
        // only when no such row exists or its XML is NULL.
        var yerel = SpHelper.SorguTablo("SELECT TOP 1 CAST(XML AS NVARCHAR(MAX)) AS XML FROM EFATURA_LOG WITH (NOLOCK) WHERE UUID=@U AND ISLEM='FaturaAlindi' ORDER BY ID DESC", ("@U", uuid));
        if (yerel.Rows.Count > 0 && yerel.Rows[0]["XML"] != DBNull.Value)
            return DrUzanti.Str(yerel.Rows[0], "XML");

        // The portal fallback uses the session user's branch and its credentials.
        var sube = SubeBilgisi(Oturum.Kullanici!.SubeId);
        var test = TestModuAcik;
        var autWsdl = test ? "https://efaturatest.izibiz.com.tr/AuthenticationWS?wsdl" : sube.EfaturaAutWsdl;
        var efaturaWsdl = test ? "https://efaturatest.izibiz.com.tr/EInvoiceWS?wsdl" : sube.EfaturaWsdl;
        var user = test ? TestPortal.Kullanici : sube.EfaturaKullanici;
        var pass = test ? TestPortal.Parola : sube.EfaturaParola;
        var sid = IzibizClient.Login(autWsdl, user, pass);
        (string? xml, string efatno) r;
        try { r = IzibizClient.GetInvoiceByUuid(efaturaWsdl, sid, uuid); }
        finally { IzibizClient.Logout(autWsdl, sid); }
        if (r.xml == null) throw new InvalidOperationException("Fatura XML verisi İzibiz'de bulunamadı.");
        try
        {
            // IF NOT EXISTS keeps one log row per UUID across repeated fetches. EFATNO falls back
            // to the UUID when the portal returns no number, and a failed insert still lets the
            // fetched XML be returned.
            SpHelper.SorguCalistir("IF NOT EXISTS (SELECT 1 FROM EFATURA_LOG WITH (NOLOCK) WHERE UUID=@U AND ISLEM='FaturaAlindi')\r\n                  INSERT INTO EFATURA_LOG (EFATNO, UUID, ISLEM, TARIH, XML) VALUES (@E, @U, 'FaturaAlindi', GETDATE(), @X)",
                ("@U", uuid), ("@E", r.efatno ?? uuid), ("@X", r.xml));
        }
        catch { /* log opsiyonel */ }
        return r.xml;
    }

    /// <summary>Gelen UBL XML'inden fatura alanları(Web <c>GelenEfaturaKaydet</c> okumasıyla aynı görev).</summary>
    public static GelenFaturaBilgi GelenFaturaOku(string uuid)
    {
        // Reads supplier fields only. Every lookup matches LocalName, so UBL namespaces and
        // prefixes do not matter, and a missing element yields an empty string rather than an
        // exception.
        var xml = GelenXmlGetir(uuid);
        var doc = XDocument.Parse(xml);
        var root = doc.Root ?? throw new InvalidOperationException("Fatura XML'i boş.");

        var asp = AltEleman(root, "AccountingSupplierParty");
        var party = AltEleman(asp, "Party");
        var vkn = "";
        // The first PartyIdentification whose ID has schemeID VKN or TCKN wins; other schemes are
        // skipped, and if none matches the VKN stays empty.
        foreach (var pid in (party?.Elements() ?? Enumerable.Empty<XElement>()).Where(e => e.Name.LocalName == "PartyIdentification"))
        {
            var idel = AltEleman(pid, "ID");
            var scheme = idel?.Attributes().FirstOrDefault(a => a.Name.LocalName == "schemeID")?.Value;
            if (scheme is "VKN" or "TCKN")
            {
                vkn = idel!.Value.Trim();
                break;
            }
        }
        var unvan = AltDeger(AltEleman(party, "PartyName"), "Name");
        if (unvan.Length == 0) unvan = AltDeger(AltEleman(party, "PartyTradeName"), "Name");
        var adresEl = AltEleman(party, "PostalAddress");
        // Street S and city C give "S, C"; an empty street gives just "C", and both empty give an
        // empty address.
        var adres = string.Join(", ", new[] { AltDeger(adresEl, "StreetName"), AltDeger(adresEl, "CityName") }.Where(x => x.Length > 0));
        var vd = AltDeger(AltEleman(AltEleman(party, "PartyTaxScheme"), "TaxScheme"), "Name");

        return new GelenFaturaBilgi
        {
            FatNo = AltDeger(root, "ID"),
            SaticiUnvan = unvan,
            SaticiVkn = vkn,
            SaticiAdres = adres,
            SaticiVd = vd,
        };
    }

    /// <summary>Tanımlı cari (MUH_HESAP, HESAPTIPID=1) — gelen faturanın tedarikçisi — VKN/TCKN → HESAPID; yoksa null (Web <c>HesapBul</c>).</summary>
    public static int? HesapBul(string vkn)
    {
        // Compares both tax-number columns, through Vkn.SqlIfade, with the cleaned input. Only
        // active, non-deleted accounts of the session firm count, and with several matches the
        // lowest HESAPID is returned.
        vkn = Vkn.Temizle(vkn);
        if (vkn.Length == 0) return null;
        var k = Oturum.Kullanici!;
        var t = SpHelper.SorguTablo(
            "SELECT TOP 1 HESAPID FROM MUH_HESAP WITH (NOLOCK)\r\n              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND ISNULL(AKTIF,1)=1\r\n                AND (" + Vkn.SqlIfade("VDNO") + "=@V OR " + Vkn.SqlIfade("TCKIMLIKNO") + "=@V)\r\n              ORDER BY HESAPID",
            ("@F", k.FirmaId), ("@V", vkn));
        return t.Rows.Count > 0 ? DrUzanti.Tam(t.Rows[0], "HESAPID") : null;
    }

    /// <summary>Gelen e-faturayı Nova'ya ALEXT=1 alış faturası olarak içeri alır (Web <c>GelenEfaturaKaydet</c>). Döner: yeni FATID.</summary>
    public static int GelenIceriAl(string uuid, int fisHesapId, int fisTurId, string fisTurAdi)
    {
        // The import runs in one transaction: the header through MOBIL_FATURAEKLE, one
        // MOBIL_FATISLEEKLE call per InvoiceLine, then the FATURADETAY link; any failure rolls all
        // of it back. A uuid that is not GUID text fails in this first query with a
        // FormatException.
        var k = Oturum.Kullanici!;
        var mevcut = SpHelper.SorguTablo("SELECT TOP 1 FATID FROM FATURADETAY WITH (NOLOCK) WHERE UUID=@U", ("@U", Guid.Parse(uuid)));
        if (mevcut.Rows.Count > 0)
            throw new InvalidOperationException($"Bu fatura zaten içeri alınmış (FATID {DrUzanti.Tam(mevcut.Rows[0], "FATID")}).");

        var xml = GelenXmlGetir(uuid);
        var doc = XDocument.Parse(xml);
        var root = doc.Root ?? throw new InvalidOperationException("Fatura XML'i boş.");

        var no = AltMetin(root, "ID");
        var istUuid = AltMetin(root, "UUID");
        if (istUuid.Length == 0) istUuid = uuid;
        // A missing or unparseable IssueDate becomes today; DueDate falls back to the issue date,
        // the currency to TRY, stored as TL, and the profile to TEMELFATURA.
        var tarih = DateTime.TryParse(AltMetin(root, "IssueDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : DateTime.Today;
        var vade = DateTime.TryParse(AltMetin(root, "DueDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd) ? dd : tarih;
        var dovizKod = AltMetin(root, "DocumentCurrencyCode");
        if (dovizKod.Length == 0) dovizKod = "TRY";
        var profil = AltMetin(root, "ProfileID");
        if (profil.Length == 0) profil = "TEMELFATURA";

        // The supplier is read the same way as in GelenFaturaOku: the first VKN or TCKN
        // identification, then PartyName, with PartyTradeName as a fallback.
        var asp = AltOge(root, "AccountingSupplierParty");
        var party = AltOge(asp, "Party");
        var vkn = "";
        foreach (var pid in (party?.Elements() ?? Enumerable.Empty<XElement>()).Where(e => e.Name.LocalName == "PartyIdentification"))
        {
            var idel = AltOge(pid, "ID");
            var scheme = idel?.Attributes().FirstOrDefault(a => a.Name.LocalName == "schemeID")?.Value;
            if (scheme is "VKN" or "TCKN")
            {
                vkn = idel!.Value.Trim();
                break;
            }
        }
        var unvan = AltMetin(AltOge(party, "PartyName"), "Name");
        if (unvan.Length == 0) unvan = AltMetin(AltOge(party, "PartyTradeName"), "Name");
        var adres1 = AltMetin(AltOge(party, "PostalAddress"), "StreetName");
        var adres2 = AltMetin(AltOge(party, "PostalAddress"), "CityName");
        var vd = AltMetin(AltOge(AltOge(party, "PartyTaxScheme"), "TaxScheme"), "Name");

        // Net comes from LineExtensionAmount, VAT from the first TaxTotal's TaxAmount, gross from
        // TaxInclusiveAmount. A missing or zero gross is rebuilt: net 100 and VAT 20 give 120.
        var monetary = AltOge(root, "LegalMonetaryTotal");
        var ara = AltOndalik(monetary, "LineExtensionAmount");
        var kdv = AltOndalik(AltOge(root, "TaxTotal"), "TaxAmount");
        var toplam = AltOndalik(monetary, "TaxInclusiveAmount");
        if (toplam == 0) toplam = ara + kdv;

        // TICARIFATURA maps to 1, TEMELFATURA to 0 and YOLCUBERABER to 2; any other profile also
        // becomes 0.
        var eFaturaTuru = new Dictionary<string, int> { ["TICARIFATURA"] = 1, ["TEMELFATURA"] = 0, ["YOLCUBERABER"] = 2 }.GetValueOrDefault(profil, 0);
        var dovizMap = dovizKod == "TRY" ? "TL" : dovizKod;

        // Lines are direct children of the root; an invoice without any is refused before a
        // connection is opened.
        var satirlar = root.Elements().Where(e => e.Name.LocalName == "InvoiceLine").ToList();
        if (satirlar.Count == 0) throw new InvalidOperationException("Fatura satırı bulunamadı.");

        using var baglanti = DbBaglanti.Ac(Oturum.Dize);
        using var tx = baglanti.BeginTransaction();
        int yeniFatId;
        try
        {
            // The header takes firm, branch and depot from the session, with TUR 1 and a rate of
            // 1.0 whatever the currency. Amounts are passed as double, and the first column
            // returned by the procedure becomes the new FATID.
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand("MOBIL_FATURAEKLE", baglanti, tx) { CommandType = System.Data.CommandType.StoredProcedure, CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@FIRMAID", k.FirmaId);
            cmd.Parameters.AddWithValue("@SUBEID", k.SubeId);
            cmd.Parameters.AddWithValue("@DEPOID", k.DepoId);
            cmd.Parameters.AddWithValue("@TUR", 1);
            cmd.Parameters.AddWithValue("@FISTURID", fisTurId);
            cmd.Parameters.AddWithValue("@FISTURADI", fisTurAdi);
            cmd.Parameters.AddWithValue("@FISHESAPID", fisHesapId);
            cmd.Parameters.AddWithValue("@UNVANI", unvan);
            cmd.Parameters.AddWithValue("@ADRES1", string.Join(", ", new[] { adres1, adres2 }.Where(x => x.Length > 0)));
            cmd.Parameters.AddWithValue("@ADRES2", "");
            cmd.Parameters.AddWithValue("@VD", vd);
            cmd.Parameters.AddWithValue("@VDNO", vkn);
            cmd.Parameters.AddWithValue("@FATNO", no.Length > 0 ? no : uuid);
            cmd.Parameters.AddWithValue("@TARIH", tarih);
            cmd.Parameters.AddWithValue("@VADE", vade);
            cmd.Parameters.AddWithValue("@ACIKLAMA", "");
            cmd.Parameters.AddWithValue("@DOVIZ", dovizMap);
            cmd.Parameters.AddWithValue("@KUR", 1.0);
            cmd.Parameters.AddWithValue("@TOPLAM", (double)ara);
            cmd.Parameters.AddWithValue("@KDV", (double)kdv);
            cmd.Parameters.AddWithValue("@GTOPLAM", (double)toplam);
            cmd.Parameters.AddWithValue("@ADD_USERID", k.NovaUserId);
            yeniFatId = Convert.ToInt32(cmd.ExecuteScalar());
            // UBL unit codes not in this map become ADET.
            var birimMap = new Dictionary<string, string>
            {
                ["C62"] = "ADET", ["BX"] = "KUTU", ["PK"] = "PAKET",
                ["KGM"] = "KG", ["GRM"] = "GR", ["TNE"] = "TON", ["LTR"] = "LT", ["MLT"] = "ML",
                ["MTR"] = "MT", ["CMT"] = "CM", ["MTK"] = "M2", ["MTQ"] = "M3",
                ["HUR"] = "SAAT", ["DAY"] = "GUN", ["MON"] = "AY", ["ANN"] = "YIL",
            };
            foreach (var sat in satirlar)
            {
                var miktarEl = AltOge(sat, "InvoicedQuantity");
                // A quantity that does not parse counts as 1, and a missing unitCode is treated as
                // C62.
                var miktar = decimal.TryParse(miktarEl?.Value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var m) ? m : 1m;
                var birimKod = miktarEl?.Attributes().FirstOrDefault(a => a.Name.LocalName == "unitCode")?.Value ?? "C62";
                var birimFiyat = AltOndalik(AltOge(sat, "Price"), "PriceAmount");
                // UBL-TR carries the rate in TaxSubtotal (as UblFaturaOlustur writes it); TaxCategory's is the fallback.
                var vergiAlt = AltOge(AltOge(sat, "TaxTotal"), "TaxSubtotal");
                // The rate comes from TaxSubtotal/Percent; when that is empty, from
                // TaxSubtotal/TaxCategory/Percent. Unparseable text gives a rate of 0.
                var kdvOran = decimal.TryParse(AltMetin(vergiAlt, "Percent") is { Length: > 0 } yuzde ? yuzde : AltMetin(AltOge(vergiAlt, "TaxCategory"), "Percent"), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var kr) ? kr : 0m;
                var itemName = AltMetin(AltOge(sat, "Item"), "Name");
                var birimAdi = birimMap.GetValueOrDefault(birimKod, "ADET");

                var stokId = -1;
                var hesapId = 0;
                var miktarCarpan = miktar;
                // Lookup is by supplier account and item name. A match overrides stock, account
                // and unit and scales the quantity: 3 with Carpan 12 is sent as 36, while the unit
                // price is passed unchanged. Without a match, stock is -1, account is 0 and the
                // raw quantity is used.
                var eslesme = CariUrunEslestirmeServis.Bul(fisHesapId, itemName);
                if (eslesme != null)
                {
                    if (eslesme.StokId > 0) stokId = eslesme.StokId;
                    if (eslesme.HesapId > 0) hesapId = eslesme.HesapId;
                    if (eslesme.Birim.Length > 0) birimAdi = eslesme.Birim;
                    miktarCarpan = miktar * eslesme.Carpan;
                }

                using var ks = new Microsoft.Data.SqlClient.SqlCommand("MOBIL_FATISLEEKLE", baglanti, tx) { CommandType = System.Data.CommandType.StoredProcedure, CommandTimeout = 60 };
                ks.Parameters.AddWithValue("@FATID", yeniFatId);
                ks.Parameters.AddWithValue("@STOKID", stokId);
                ks.Parameters.AddWithValue("@HESAPID", hesapId);
                ks.Parameters.AddWithValue("@BARKOD", "");
                ks.Parameters.AddWithValue("@ADET", (double)miktarCarpan);
                ks.Parameters.AddWithValue("@BFIYAT", (double)birimFiyat);
                ks.Parameters.AddWithValue("@KDV", (double)kdvOran);
                ks.Parameters.AddWithValue("@FBIRIM", birimAdi);
                ks.Parameters.AddWithValue("@SATIRIND", 0.0);
                ks.Parameters.AddWithValue("@ACIKLAMA", itemName);
                ks.Parameters.AddWithValue("@FATFIRMAID", k.FirmaId);
                ks.ExecuteScalar();
            }

            // The link row marks the import with EDEVLETDURUM 1, EFATURADURUM 4 and a filled
            // EFATURA_ENTREFNO, which GelenMi and the GelenListele flag rely on. Its UUID is the
            // XML's own UUID element when present, otherwise the requested uuid.
            using var kd = new Microsoft.Data.SqlClient.SqlCommand(
                "IF NOT EXISTS (SELECT 1 FROM FATURADETAY WHERE FATID=@FATID)\r\n                  INSERT INTO FATURADETAY (FATID, EFATNO, UUID, EDEVLETDURUM, EFATTURU, EFATURADURUM, EFATURA_ENTREFNO)\r\n                  VALUES (@FATID, @EFATNO, @UUID, 1, @EFATTURU, 4, @ENTREFNO)", baglanti, tx);
            kd.Parameters.AddWithValue("@FATID", yeniFatId);
            kd.Parameters.AddWithValue("@EFATNO", no.Length > 0 ? no : uuid);
            kd.Parameters.AddWithValue("@UUID", Guid.Parse(istUuid));
            kd.Parameters.AddWithValue("@EFATTURU", eFaturaTuru);
            kd.Parameters.AddWithValue("@ENTREFNO", istUuid);
            kd.ExecuteNonQuery();
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        // Logging runs after Commit, so a logging error surfaces as an exception even though the
        // invoice is already stored.
        LogServis.Ekle("FATURA", yeniFatId, $"Gelen E-Fatura İçeri Alındı \\ {no} — {unvan} \\ {toplam:N2}");
        return yeniFatId;
    }

    #region Yardımcılar

    /// <summary>
    /// A missing column and a NULL value both give null, so callers supply their own default with
    /// ??.
    /// </summary>
    private static DateTime? TarihOku(DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? Convert.ToDateTime(r[kolon]) : null;

    // Web EfaturaController'daki XElement uzantılarının ("XmlNameSpaceIrrelevantGeValue" / "ElementValue") karşılığı.
    internal static string AltDeger(XElement? p, string ad) => p?.Elements().FirstOrDefault(e => e.Name.LocalName == ad)?.Value.Trim() ?? "";
    /// <summary>
    /// Returns the first direct child whose local name matches, ignoring the namespace; a null
    /// parent or no match gives null, so calls chain without checks.
    /// </summary>
    internal static XElement? AltEleman(XElement? p, string ad) => p?.Elements().FirstOrDefault(e => e.Name.LocalName == ad);
    /// <summary>
    /// Returns that child's trimmed text, or an empty string, exactly like AltDeger.
    /// </summary>
    internal static string AltMetin(XElement? p, string ad) => p?.Elements().FirstOrDefault(e => e.Name.LocalName == ad)?.Value.Trim() ?? "";
    /// <summary>
    /// Performs the same lookup as AltEleman.
    /// </summary>
    internal static XElement? AltOge(XElement? p, string ad) => p?.Elements().FirstOrDefault(e => e.Name.LocalName == ad);
    /// <summary>
    /// Parses with NumberStyles.Any and the invariant culture, so "1,234.50" reads as 1234.50.
    /// Empty or unparseable text gives 0, which callers cannot tell apart from a real zero.
    /// </summary>
    internal static decimal AltOndalik(XElement? p, string ad) => decimal.TryParse(AltMetin(p, ad), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    #endregion

    /// <summary>
    /// Holds the fixed test-portal endpoints and login used whenever EfaturaTest is on.
    /// </summary>
    private static class TestPortal
    {
        public const string AutWsdl = "https://efaturatest.izibiz.com.tr/AuthenticationWS?wsdl";
        public const string EfWsdl = "https://efaturatest.izibiz.com.tr/EInvoiceWS?wsdl";
        public const string EarWsdl = "https://efaturatest.izibiz.com.tr/EIArchiveWS/EFaturaArchive?wsdl";
        public const string Kullanici = "<IZIBIZ_TEST_KULLANICI>";
        public const string Parola = "<IZIBIZ_TEST_PAROLA>";
    }
}
