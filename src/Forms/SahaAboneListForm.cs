/*
 * Lists pitch subscriptions through the shared list-screen base, which gets its columns, row
 * values, search and add/delete behaviour from these overrides. Getir loads subscriptions for the
 * query's status filter and then filters them in memory by account name or pitch summary, ignoring
 * case. Adding opens SahaAboneKartForm and refreshes the list only on OK. Deleting ends the
 * subscription through HaliSahaAboneServis.AboneSonlandir after a confirmation.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.HaliSaha;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Halı Saha abonelik (haftalık sabit rezervasyon) listesi. "Sil" aboneliği SONLANDIRIR: geçmiş/kapanmış
/// haftalara dokunmaz, kalan (henüz oynanmamış) haftaları iptal eder.</summary>
public sealed class SahaAboneListForm : BaseListForm<SahaAbone>
{
    protected override string EkranBaslik =>
        "Abonelikler";

    protected override string AramaIpucu =>
        "Cari ya da saha adı ara…";

    protected override bool EkleVar =>
        true;

    protected override bool SilVar =>
        true;

    protected override string LogKaynak =>
        "SAHA_ABONE";

    protected override int LogKayitId(SahaAbone kayit) =>
        kayit.Id;

    protected override void KolonlariKur()
    {
        // The column order must match the value order in SatirDegerleri: there are nine columns
        // and nine values.
        Kol("cari", "Cari", 20, DataGridViewContentAlignment.MiddleLeft);
        Kol("saha", "Saha(lar)", 16, DataGridViewContentAlignment.MiddleLeft);
        Kol("seans", "Seanslar", 26, DataGridViewContentAlignment.MiddleLeft);
        Kol("bas", "Başlangıç", 11, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Bitiş", 11, DataGridViewContentAlignment.MiddleCenter);
        Kol("odeme", "Ödeme Tipi", 14, DataGridViewContentAlignment.MiddleLeft);
        // Amount columns use the "N2" format, so SatirDegerleri passes the decimals unformatted.
        Kol("toplam", "Toplam Tutar", 13, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("onodeme", "Ön Ödeme Bak.", 13, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("durum", "Durum", 11, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<SahaAbone> Getir(GridSorgu sorgu)
    {
        List<SahaAbone> tum = HaliSahaAboneServis.Listele(sorgu.Durum);
        // A search that is empty or only whitespace returns the whole status-filtered list.
        string q = sorgu.Arama.Trim();
        return q.Length == 0
            ? tum
            : tum.Where(a =>
                a.CariUnvan.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.SahaOzet.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(SahaAbone a) =>
    [
        a.CariUnvan,
        a.SahaOzet,
        a.SeansOzet,
        a.BasTarih.ToString("dd.MM.yyyy", Tr),
        a.BitTarih.ToString("dd.MM.yyyy", Tr),
        a.OdemeTipiAdi,
        a.ToplamTutar,
        a.OnOdemeBakiye,
        a.DurumAdi,
    ];

    protected override string OzetMetni(IReadOnlyList<SahaAbone> goster) =>
        $"{goster.Count} abonelik";

    protected override string DosyaAdi() =>
        "SahaAbonelikleri";

    protected override void YeniEkle()
    {
        using SahaAboneKartForm form = new();
        // The list is refreshed only when the card form closes with OK.
        if (form.ShowDialog(this) == DialogResult.OK)
        {
            Yenile();
        }
    }

    protected override void SilKaydi(SahaAbone kayit)
    {
        // Sil -1 is reported as already ended and -2 as already deleted. Any other value goes on
        // to the confirmation.
        if (kayit.Sil == -1)
        {
            Bilgi("Bu abonelik zaten sonlandırılmış.");
            return;
        }
        if (kayit.Sil == -2)
        {
            Bilgi("Bu kayıt zaten silinmiş.");
            return;
        }
        if (!Mesaj.Onay(this, $"“{kayit.CariUnvan}” — {kayit.SahaOzet} aboneliği SONLANDIRILSIN mı?\n\n"
                              + "Gelecekteki, henüz oynanmamış haftalar iptal edilir; geçmiş/kapanmış haftalara dokunulmaz."))
        {
            return;
        }
        try
        {
            // On failure the error is shown and the list is not refreshed.
            HaliSahaAboneServis.AboneSonlandir(kayit.Id);
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, ex.Message);
            return;
        }
        Yenile();
    }
}
