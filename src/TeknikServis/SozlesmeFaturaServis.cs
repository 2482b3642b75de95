/*
 * Turns contract period rows into sales invoices and can cancel them again. Hazirla keeps rows
 * with no invoice id and a positive total and resolves e-invoice status codes once. For each row
 * it then builds line items through Kalemler, creates the invoice through FaturaServis.Ekle, links
 * the period detail and marks the row in place. A failing row is collected as a message and the
 * loop goes on. Iptal reverses this for rows that carry an invoice id, but stops before deleting
 * anything if an e-invoice number is recorded for any of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.TeknikServis
{
    /// <summary>
    /// Sözleşmeden gelen dönem satırlarından fatura kesme.
    /// </summary>
    public static class SozlesmeFaturaServis
    {
        public const string KdvParametre = "Toplu sözleşme fatura Kdv oranı";

        /// <summary>
        /// Read anew on each access; Hazirla reads it once so every invoice in one run uses the
        /// same rate.
        /// </summary>
        public static decimal KdvOrani => ParamServis.Sayi(KdvParametre, 20m);

        /// <summary>
        /// FATID'si atanmamış + toplamı sıfırdan büyük satırlar için fatura kurar.
        /// </summary>
        public static Sonuc Hazirla(IReadOnlyList<SozlesmeFaturaSatir> satirlar, Action<int, int> ilerleme = null)
        {
            Kullanici o = Oturum.Kullanici;
            decimal kdv = KdvOrani;
            // Rows already linked to an invoice (FatId > 0) or with a total of zero or less are
            // dropped, so rerunning on the same rows does not invoice one twice; progress is
            // reported against this filtered count.
            List<SozlesmeFaturaSatir> calisir = satirlar.Where(s => s.FatId <= 0 && s.Toplam > 0).ToList();
            List<string> hatalar = new List<string>();
            int kesilen = 0;

            // Lookup lists are loaded once per run; if a load fails, Liste gives an empty list,
            // Bul then returns null and the literal fallbacks are used instead.
            List<LookupKod> eTur = Liste(FaturaServis.EFaturaDurumListesi);
            List<LookupKod> eKaynak = Liste(FaturaServis.EDevletDurumListesi);
            int efBekle = Bul(eTur, "Bekle") ?? 1;
            int edEFatura = Bul(eKaynak, "EFatura") ?? 1;
            // Both spellings are tried so a description written with or without the Turkish letter
            // matches.
            int edArsiv = Bul(eKaynak, "Arşiv") ?? Bul(eKaynak, "Arsiv") ?? 2;

            for (int i = 0; i < calisir.Count; i++)
            {
                SozlesmeFaturaSatir s = calisir[i];
                // Progress is reported 1-based before the row is processed, e.g. (1, 5) for the
                // first of five rows.
                ilerleme?.Invoke(i + 1, calisir.Count);
                try
                {
                    List<FaturaKalem> kalemler = Kalemler(s, kdv);
                    decimal net = kalemler.Sum(x => x.Net);
                    decimal kdvTut = kalemler.Sum(x => x.KdvTutar);
                    bool? mukMi = null;
                    // Only a 10- or 11-digit tax number is checked against the e-invoice registry;
                    // any exception leaves mukMi null, which the header below handles like a
                    // non-registered buyer.
                    if (s.VdNo.Length is 10 or 11)
                    {
                        try { mukMi = EfaturaServis.VknMukellefMi(o.SubeId, s.VdNo).Item1; } catch { mukMi = null; }
                    }
                    // A registered buyer gets the e-invoice state and paper delivery; otherwise
                    // the archive state is used, with mail delivery only when an email address is
                    // present.
                    int fatId = FaturaServis.Ekle(new FaturaBaslik
                    {
                        Tur = -1,
                        FisTurId = s.FisTurId,
                        FisTurAdi = s.FisTurId == 52 ? "Stok Satış Faturası" : "Hizmet Satış Faturası",
                        HesapId = s.HesapId, Unvani = s.Unvani, Adres1 = s.Adres1, Adres2 = (s.Adres2 + " " + s.Sehir).Trim(),
                        Vd = s.Vd, VdNo = s.VdNo, Tarih = s.FTarih.Date, Vade = s.FTarih.Date,
                        Doviz = "TL", Kur = 1, Aciklama = s.FtAciklama,
                        Kdv = kdvTut, GToplam = net + kdvTut,
                        SubeId = o.SubeId, DepoId = o.DepoId, Email = s.Email,
                        EfaturaDurum = efBekle, EDevletDurum = mukMi == true ? edEFatura : edArsiv,
                        EdevletIletimYontemi = (mukMi == true || s.Email.Length == 0) ? "KAĞIT" : "MAIL"
                    }, kalemler);
                    // The detail link and the in-place FatId/Kesildi update happen only after the
                    // invoice is created; if linking throws, the invoice already exists but the
                    // row is reported as an error and not counted.
                    TeknikServisServis.DonemFaturaBagla(s.DetayId, fatId);
                    s.FatId = fatId;
                    s.Kesildi = true;
                    kesilen++;
                }
                catch (Exception ex)
                {
                    // Each message is prefixed with the customer name so the caller can tell which
                    // row failed.
                    hatalar.Add(s.Unvani + ": " + ex.Message);
                }
            }
            if (kesilen > 0) LogServis.Yaz("SOZLESME", "TOPLUFATURA", $"Sözleşme Faturaları Hazırlandı \\ {kesilen} fatura");
            return new Sonuc(kesilen, hatalar);
        }

        /// <summary>Dönemdeki bedellerden kalemler — sözleşmede seçilmiş STOK/HESAP olmadan fatura kesilmez.</summary>
        private static List<FaturaKalem> Kalemler(SozlesmeFaturaSatir s, decimal kdv)
        {
            List<FaturaKalem> liste = new List<FaturaKalem>();
            // Adds one item per amount; an amount of zero or less adds nothing and raises no
            // error.
            void Ekle(decimal bedel, int stokId, int hesapId, string varsayilanAd)
            {
                if (bedel <= 0) return;
                // With KdvDahil the gross amount is turned into a net unit price: 120 at 20% gives
                // 120*100/120 = 100, rounded to four decimals.
                FaturaKalem k = new FaturaKalem
                {
                    Adet = 1, KdvOran = kdv, KdvDahil = s.KdvDahil, Birim = "Adet",
                    BFiyat = s.KdvDahil ? Math.Round(bedel * 100 / (100 + kdv), 4) : bedel,
                    Aciklama = s.FtAciklama
                };
                // Type 52 needs a stock card for each billed amount, other types need a ledger
                // account; a missing one throws and the whole invoice for that row is skipped.
                if (s.FisTurId == 52)
                {
                    if (stokId <= 0) throw new Exception("Stok Satış faturası için \"" + varsayilanAd + "\" stoğu sözleşmede seçilmemiş.");
                    FaturaStok st = FaturaServis.StokGetir(stokId) ?? throw new Exception($"Stok bulunamadı (STOKID {stokId}).");
                    k.StokId = st.StokId;
                    k.Adi = st.Adi; k.Kodu = st.Kodu; k.Barkod = st.Barkod;
                    if (st.Birim.Length > 0) k.Birim = st.Birim;
                }
                else
                {
                    if (hesapId <= 0) throw new Exception("Hizmet faturası için \"" + varsayilanAd + "\" hesabı sözleşmede seçilmemiş.");
                    k.StokId = -1;
                    k.HesapId = hesapId; k.Adi = varsayilanAd;
                    // The default name becomes the description only when the row has no invoice
                    // text.
                    if (k.Aciklama.Length == 0) k.Aciklama = varsayilanAd;
                }
                liste.Add(k);
            }
            Ekle(s.YazilimBedeli, s.YazilimStokId, s.YazilimHesapId, "Yazılım Destek");
            Ekle(s.DonanimBedeli, s.DonanimStokId, s.DonanimHesapId, "Yedek Parça Servis Bakım");
            // The other amount falls back to the hardware account when its own account is not set;
            // its stock id has no such fallback.
            Ekle(s.DigerBedeli, s.DigerStokId, s.DigerHesapId > 0 ? s.DigerHesapId : s.DonanimHesapId, "Hizmet Bedeli");
            // Reached when no amount was positive; Hazirla records it as that row's error.
            if (liste.Count == 0) throw new Exception("Dönemde faturalanacak bedel yok.");
            return liste;
        }

        /// <summary>
        /// Kesilmiş faturaları iptal eder; GİB'e gönderilmiş fatura varsa hiçbirine dokunulmaz.
        /// </summary>
        public static int Iptal(IReadOnlyList<SozlesmeFaturaSatir> satirlar)
        {
            List<SozlesmeFaturaSatir> kesilenler = satirlar.Where(s => s.FatId > 0).ToList();
            if (kesilenler.Count == 0) return 0;
            string idListe = string.Join(",", kesilenler.Select(s => s.FatId));
            // Counts joined detail rows of non-deleted invoices among these ids whose e-invoice
            // number is not empty.
            object gittiler = SpHelper.Skaler("SELECT COUNT(*) FROM FATURA F WITH (NOLOCK)\n               LEFT JOIN FATURADETAY D WITH (NOLOCK) ON D.FATID=F.FATID\n               WHERE F.FATID IN (" + idListe + ") AND ISNULL(F.SIL,0)=0\n                 AND ISNULL(D.EFATNO,'')<>''");
            // Any positive count throws before anything is deleted, so either every listed invoice
            // is cancelled or none is.
            if (Convert.ToInt32(gittiler) is int g and > 0) throw new Exception($"Bu dönemde GİB'e gönderilmiş {g} fatura var — dönem faturaları iptal edilemez.");
            foreach (SozlesmeFaturaSatir s in kesilenler)
            {
                FaturaServis.Sil(s.FatId, s.FaturaNo);
                // Passing 0 detaches the period detail from the deleted invoice.
                TeknikServisServis.DonemFaturaBagla(s.DetayId, 0);
            }
            LogServis.Yaz("SOZLESME", "TOPLUIPTAL", $"Sözleşme Faturaları İptal Edildi \\ {kesilenler.Count} fatura");
            return kesilenler.Count;
        }

        /// <summary>
        /// Any exception from the loader becomes an empty list.
        /// </summary>
        private static List<LookupKod> Liste(Func<List<LookupKod>> f)
        {
            try { return f(); } catch { return new List<LookupKod>(); }
        }
        /// <summary>
        /// Case-insensitive substring match on the description; the first match wins and null means
        /// none.
        /// </summary>
        private static int? Bul(List<LookupKod> l, string metin)
        {
            return l.FirstOrDefault(x => x.Aciklama.Contains(metin, StringComparison.OrdinalIgnoreCase))?.Id;
        }

        /// <summary>
        /// Number of invoices created plus one message per failed row.
        /// </summary>
        public sealed record Sonuc(int Kesilen, List<string> Hatalar);
    }
}
