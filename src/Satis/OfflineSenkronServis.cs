using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Çevrimdışı (offline) satışların sunucuya senkronizasyonu + ağ durumu takibi.
/// Yerel kuyruktaki satışlar ağ gelince gönderilir. Senkron olayları LogServis.Yaz ile loglanır.
/// </summary>
public static class OfflineSenkronServis
{
    /// <summary>
    /// Set and cleared only by SenkronDene, so a call made while a pass is running returns at once
    /// instead of sending the same queued sale twice.
    /// </summary>
    private static volatile bool _calisiyor;

    /// <summary>Aktif çevrimdışı oturum mu? (ağ hatası görüldüğünde true olur)</summary>
    public static bool Cevrimdisi { get; private set; }

    /// <summary>Çevrimdışı/çevrimiçi durumu değiştiğinde tetiklenir.</summary>
    public static event Action<bool>? DurumDegisti;

    private static void Isaretle(bool cevrimdisi)
    {
        // The event fires only on a real change, so repeated success or failure marks do not flood
        // subscribers.
        if (Cevrimdisi == cevrimdisi) return;
        Cevrimdisi = cevrimdisi;
        DurumDegisti?.Invoke(cevrimdisi);
    }

    /// <summary>Dış sistemler için: çevrimdışı olduğunu bildir.</summary>
    public static void CevrimdisiIsaretle() => Isaretle(true);
    /// <summary>Dış sistemler için: çevrimiçi olduğunu bildir.</summary>
    public static void CevrimiciIsaretle() => Isaretle(false);

    /// <summary>Yerel kuyruktaki satışları sunucuya gönderir. Reentrance korumalı; sessiz çalışır.</summary>
    public static void SenkronDene()
    {
        if (_calisiyor || !Oturum.GirisYapildi) return;
        _calisiyor = true;
        try
        {
            var k = Oturum.Kullanici;
            var kuyruk = YerelSatisKuyrugu.Listele(k.FirmaId);
            if (kuyruk.Count == 0)
            {
                // Ağ geri geldi mi anlaşılsın: basit bir sağlık sorgusu
                if (Cevrimdisi)
                {
                    // With an empty queue this query is the only way to learn the network is back;
                    // a failure keeps the offline state.
                    try { SpHelper.Skaler("SELECT 1"); CevrimiciIsaretle(); } catch { }
                }
                return;
            }

            foreach (var ys in kuyruk)
            {
                if (!string.Equals(ys.YetkiliKodu, k.Kodu, StringComparison.Ordinal))
                    LogServis.Yaz("TUKETIMFIS", "UYARI",
                        $"Çevrimdışı satış farklı kullanıcı ile senkronlanıyor (kesen: {ys.YetkiliKodu}, senkron: {k.Kodu})", 0);
                int fisId;
                try
                {
                    fisId = SatisServis.SatisKaydet(
                        ys.Sepet, ys.Net, ys.Brut, ys.IslemTipi,
                        ys.Nakit, ys.Karti, ys.Acik, ys.IndOran, ys.IndTutar,
                        ys.CariId, ys.FiyatKademe, 0);
                    CevrimiciIsaretle();
                }
                catch
                {
                    // Sunucuya hâlâ ulaşılamıyor → sonraki zamanlayıcıda tekrar dene
                    CevrimdisiIsaretle();
                    // Stopping at the first failure leaves this sale and all later ones queued in
                    // order for the next attempt.
                    return;
                }

                if (fisId <= 0)
                    return;

                // These follow-up writes may fail without blocking removal, because the sale is
                // already on the server and a retry would duplicate it.
                try { SatisServis.OkcFisNoYaz(fisId, ys.OkcFisNo); } catch { }
                try { SatisServis.OdemeKaydet(fisId, ys.Kalemler); } catch { }
                // Removal comes only after the server returned a positive receipt id.
                YerelSatisKuyrugu.Sil(k.FirmaId, ys.Id);
                LogServis.Yaz("TUKETIMFIS", "UYARI", $"Çevrimdışı satış senkronlandı → Fiş #{fisId}", fisId);
            }
        }
        finally
        {
            _calisiyor = false;
        }
    }
}
