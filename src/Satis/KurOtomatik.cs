using System;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    // Günün kurları veritabanında henüz yoksa "Kurları Otomatik Al" parametresine göre
    // TCMB'den alıp yazar. Hata yutulur: ağ/TCMB sorunu açılışı bozmamalı.
    public static class KurOtomatik
    {
        public static void GunlukDene()
        {
            try
            {
                // When any rate already exists for today, nothing is fetched, so TCMB is called at
                // most until one day's rates are saved. Only USD, EUR, GBP and RUB are requested.
                if (!ParamServis.Bool("Kurları Otomatik Al", false)) return;
                if (SatisServis.KurDetay(DateTime.Today).Count > 0) return;
                var kurlar = TcmbKur.Getir(DateTime.Today, new[] { "USD", "EUR", "GBP", "RUB" });
                // An empty result writes nothing and logs nothing, so the next run tries again.
                if (kurlar.Count == 0) return;
                SatisServis.KurKaydet(DateTime.Today, kurlar);
                LogServis.Yaz("DOVIZISL", "KAYDET",
                    $"TCMB kurları otomatik alındı ({kurlar.Count} döviz)", 0);
            }
            catch
            {
            }
        }
    }
}
