/*
 * Supports offline restaurant work in two directions. OnbellekYenile pulls definitions, menu, open
 * adisyons with their lines, receipt templates and printer routing from the central database into
 * one snapshot and saves it per firm. Each optional section sits in its own try, so a failing
 * section is left unfilled, and no exception reaches the caller. SenkronDene replays the local
 * adisyon queue through AdisyonServis in list order. It deletes each entry after it succeeds,
 * stops at the first failure, and updates the shared online/offline state in OfflineSenkronServis
 * as it goes.
 */
using System.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Satis;

/// <summary>Offline-first Restoran hazırlığı:
/// SENKRON   — kuyrukta bekleyen yerel adisyon işlemlerini AdisyonServis üzerinden merkeze iletir.
///             Kuyruk sırası korunur; hata olan işlemde durulur, sonraki denemede baştan devam edilir.
/// ÖNBELLEK  — departman, masa, garson, menü, açık adisyonlar, fiş şablonları ve yazıcı hedefleri
///             yerel önbelleğe (YerelRestoranOnbellek) yazılır.</summary>
public static class RestoranOfflineServis
{
    /// <summary>
    /// Template source keys under which saved receipt designs are looked up in SablonDepo.
    /// </summary>
    private const string SiparisKaynak = "RESTORAN_SIPARIS";
    private const string AdisyonKaynak = "RESTORAN_ADISYON";

    /// <summary>
    /// Set while a SenkronDene run is in progress so that an overlapping call returns at once;
    /// cleared in finally even when a step throws.
    /// </summary>
    private static volatile bool _calisiyor;

    /// <summary>Önbelleği merkezden yeniler.
    /// Hata fırlatmaz — başarısızlık çağıran akışı etkilememeli.</summary>
    public static void OnbellekYenile(int firmaId, string dize)
    {
        try
        {
            // These four reads sit outside any inner try: if one of them throws, the outer catch
            // skips the save and nothing is written on that run.
            var snap = new YerelRestoranSnapshot
            {
                Departmanlar = RestoranTanimServis.DepartmanlarSecim(),
                Masalar = RestoranTanimServis.Masalar(KayitDurum.Aktif, true),
                Garsonlar = RestoranTanimServis.Garsonlar(KayitDurum.Aktif),
                MenuGruplari = RestoranTanimServis.MenuGruplariSecim()
            };

            // Ürünler — tüm liste + grup bazlı eşleme (offline ürün arama için).
            try
            {
                // One bulk call returns both the flat product list and the per-group mapping.
                var (tumUrunler, grupBaz) = RestoranTanimServis.MenuUrunleriTopluGrupBazli();
                snap.TumUrunler = tumUrunler;
                snap.UrunlerGrupBazli = grupBaz;
            }
            catch { /* katalog okunamazsa ürünler önbelleğe yazılmaz */ }

            // AÇIK ADİSYONLAR — offline: dolu masa görünür, hesap açılıp kapatılabilir.
            try
            {
                // Open headers come back keyed by (table number, department id), which is the key
                // used in the lookup below.
                var acikBasliklar = AdisyonServis.AcikAdisyonlarToplu();
                // Keeps only tables with Statu 1 that have an open header, pairing each table with
                // that header.
                var masalarDb = snap.Masalar.Where(m => m.Statu == 1)
                                            .Select(m => (m, acikBasliklar.GetValueOrDefault((m.MasaNo, m.DepartmanId))))
                                            .Where(x => x.Item2 != null)
                                            .Select(x => (x.m, x.Item2!))
                                            .ToList();
                // Lines for all kept adisyons come from one bulk call keyed by FisCounter; a
                // header with no lines gets an empty list.
                var satirTopluId = AdisyonServis.AdisyonSatirlariToplu(masalarDb.Select(x => x.Item2.FisCounter));
                foreach (var (m, b) in masalarDb)
                    snap.AcikMasalar.Add(new AcikMasaOnbellek
                    {
                        MasaId = m.Id,
                        FisCounter = b.FisCounter,
                        Baslik = b,
                        Satirlar = satirTopluId.GetValueOrDefault(b.FisCounter) ?? new List<AdisyonSatir>()
                    });
            }
            catch { /* adisyon sorgusu olmazsa sadece boş masalar kalır */ }

            // Sipariş/Adisyon şablonları (kayıtlı yoksa varsayılan şablon).
            try
            {
                var siparisKaynak = RestoranYazdirmaServis.SiparisTasarimKaynagi();
                // The first saved list template wins; if there is none, a default order receipt is
                // built from the design source, and the chosen template is stored as JSON under
                // SIPARIS.
                var siparisSablon = SablonDepo.Listele(SiparisKaynak, SablonTuru.Liste).FirstOrDefault()
                                    ?? RaporSablon.VarsayilanSiparisFisi(siparisKaynak);
                snap.Sablonlar["SIPARIS"] = siparisSablon.JsonYaz();

                var adisyonKaynak = RestoranYazdirmaServis.AdisyonTasarimKaynagi();
                // Same choice for the adisyon receipt, stored under ADISYON.
                var adisyonSablon = SablonDepo.Listele(AdisyonKaynak, SablonTuru.Liste).FirstOrDefault()
                                    ?? RaporSablon.VarsayilanAdisyonFisi(adisyonKaynak);
                snap.Sablonlar["ADISYON"] = adisyonSablon.JsonYaz();
            }
            catch { /* şablon tablosu yoksa şablonlar önbelleğe yazılmaz */ }

            // YAZICI HEDEFLERİ — offline sipariş baskısı.
            try
            {
                // Ürün → yazıcı (POSYAZICITIP)
                foreach (DataRow r in SpHelper.SorguTablo(dize,
                    @"SELECT ST.STOKID, ISNULL(P1.YAZICIADI,'') Y1, ISNULL(P2.YAZICIADI,'') Y2,
                             ISNULL(P1.POSYAZICITIPID,0) N1, ISNULL(P2.POSYAZICITIPID,0) N2
                      FROM STOK ST WITH (NOLOCK)
                      LEFT JOIN POSYAZICITIP P1 WITH (NOLOCK) ON P1.POSYAZICITIPID=ST.POSYAZICIID1 AND P1.FIRMAID=ST.FIRMAID
                      LEFT JOIN POSYAZICITIP P2 WITH (NOLOCK) ON P2.POSYAZICITIPID=ST.POSYAZICIID2 AND P2.FIRMAID=ST.FIRMAID
                      WHERE ST.FIRMAID=@F AND ISNULL(ST.SIL,0)=0 AND ISNULL(ST.TURU,'')='Mamul'",
                    ("@F", firmaId)).Rows)
                {
                    // Each finished product (Mamul) has up to two printer names; the query turns a
                    // missing printer into an empty name, which is skipped here, so a product with
                    // neither printer gets no entry.
                    var hedefler = new List<string>();
                    var y1 = r.Str("Y1"); var y2 = r.Str("Y2");
                    if (y1.Length > 0) hedefler.Add(y1);
                    if (y2.Length > 0) hedefler.Add(y2);
                    if (hedefler.Count > 0) snap.UrunYaziciHedefleri[r.Tam("STOKID")] = hedefler;
                    // Ürün → yazıcı noktaları (POSYAZICITIPID) ve nokta adları.
                    var noktalar = new List<int>();
                    var n1 = r.Tam("N1"); var n2 = r.Tam("N2");
                    // Point ids map to printer names across all products, so when several products
                    // share a point, the last row read sets its name; for example N1=3 with Y1
                    // "Bar" gives the point list [3] and NoktaYaziciAdlari[3]="Bar".
                    if (n1 > 0) { noktalar.Add(n1); snap.NoktaYaziciAdlari[n1] = y1; }
                    if (n2 > 0) { noktalar.Add(n2); snap.NoktaYaziciAdlari[n2] = y2; }
                    if (noktalar.Count > 0) snap.UrunYaziciNoktalari[r.Tam("STOKID")] = noktalar;
                }
                // Departman/Tur yazıcıları (DEPYAZICI) — DEPYAZICIID sırasıyla; üretici (TURU=0) ve
                // noktalı kayıtlar ayrıca [depId|nokta] anahtarıyla tutulur (ilk kayıt kalır).
                foreach (DataRow r in SpHelper.SorguTablo(dize,
                    @"SELECT DY.DEPID, ISNULL(DY.TURU,0) TURU, ISNULL(DY.YAZICITIPID,0) NOKTA,
                             ISNULL(NULLIF(DY.YAZICIADI,''),P.YAZICIADI) HEDEF
                      FROM DEPYAZICI DY WITH (NOLOCK)
                      LEFT JOIN POSYAZICITIP P WITH (NOLOCK) ON P.POSYAZICITIPID=DY.YAZICITIPID AND P.FIRMAID=DY.FIRMAID
                      WHERE DY.FIRMAID=@F AND ISNULL(DY.SIL,0)=0
                      ORDER BY DY.DEPYAZICIID",
                    ("@F", firmaId)).Rows)
                {
                    // HEDEF is the row's own printer name or, when that is empty or null, the name
                    // of its printer type; rows with neither are skipped.
                    var hedef = r.Str("HEDEF");
                    if (hedef.Length == 0) continue;
                    var depId = r.Tam("DEPID"); var tur = r.Tam("TURU"); var nokta = r.Tam("NOKTA");
                    // Rows with the same department and type build one list in DEPYAZICIID order;
                    // for example, two rows for department 5 with type 0 give key "5|0" holding
                    // both names.
                    var anahtar = $"{depId}|{tur}";
                    if (!snap.DepYaziciHedefleri.TryGetValue(anahtar, out var liste))
                        snap.DepYaziciHedefleri[anahtar] = liste = new List<string> { hedef };
                    else liste.Add(hedef);
                    if (tur == 0 && nokta > 0) snap.DepNoktaHedefleri.TryAdd($"{depId}|{nokta}", hedef);
                }
            }
            catch { /* yazıcı tabloları eksikse hedefler kısmi kalır */ }

            // Reached only when all four base reads succeeded; the snapshot is saved with whatever
            // optional sections were filled.
            YerelRestoranOnbellek.Kaydet(firmaId, snap);
        }
        catch { /* offline-first: önbellek kırılsa da çağıran akış bozulmasın */ }
    }

    /// <summary>Kuyruktaki yerel işlemleri merkeze iletir; tekrar giriş korumalı.</summary>
    public static void SenkronDene()
    {
        // Nothing happens without a logged-in session, because the queue is read for the session
        // user's firm.
        if (_calisiyor || !Auth.Oturum.GirisYapildi) return;
        _calisiyor = true;
        try
        {
            var k = Auth.Oturum.Kullanici;
            var bekleyenler = YerelAdisyonKuyrugu.Listele(k.FirmaId);
            // With an empty queue the method only probes the connection, and only when the service
            // is marked offline; a successful probe marks it online.
            if (bekleyenler.Count == 0)
            {
                // Kuyruk boş — normal bağlantı kontrolü.
                if (OfflineSenkronServis.Cevrimdisi)
                {
                    try
                    {
                        SpHelper.Skaler("SELECT 1"); // önemsiz sorgu — bağlantı geri geldi mi?
                        OfflineSenkronServis.CevrimiciIsaretle();
                    }
                    catch { /* hâlâ offline */ }
                }
                return;
            }

            // Entries are replayed in the order Listele returns them. Each is removed only after
            // its call returns, so a call that throws leaves that entry and all later ones queued
            // for the next run.
            foreach (var d in bekleyenler)
            {
                try
                {
                    // A Tur that matches none of these cases makes no call, yet the entry is still
                    // marked online and removed from the queue.
                    switch (d.Tur)
                    {
                        case "SATIR_EKLE":
                            AdisyonServis.SatirEkle(d.FisCounter, d.StokId, d.Adet, d.Ikram, d.Zayi, d.KisiNo);
                            break;
                        case "SATIR_SIL":
                            AdisyonServis.SatirSil(d.SilinecekCounter);
                            break;
                        case "ODEME_AL":
                            AdisyonServis.OdemeAl(d.FisCounter, d.MasaId, d.Kalemler, d.AdisyonTuru, null);
                            break;
                        case "GONDERILDI_ISARETLE":
                            AdisyonServis.AdisyonYazIsaretle(d.FisCounter);
                            break;
                    }
                    OfflineSenkronServis.CevrimiciIsaretle();
                    YerelAdisyonKuyrugu.Sil(k.FirmaId, d.Id);
                }
                catch
                {
                    OfflineSenkronServis.CevrimdisiIsaretle();
                    return; // sırayı bozma — aynı işlem sonraki denemede yeniden
                }
            }
        }
        finally { _calisiyor = false; }
    }
}
