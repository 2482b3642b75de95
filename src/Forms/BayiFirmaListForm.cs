/*
 * Shows the firms visible to the current dealer in a searchable grid built on BaseListForm. It
 * also adds per-row actions for entering payments, listing payments, managing the firm and local
 * server setup, plus moving a firm for the main dealer only. Getir loads the full list from
 * BayiServis and filters it in memory. SatirDegerleri turns each firm into display values that
 * HucreRengi and OzetMetni read back, so texts such as the dash, "KAPALI" and the empty badge must
 * stay consistent across these methods. Each action opens a modal dialog, and most reload the grid
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Bayi lisans listesi + hızlı ödeme girişi.</summary>
public sealed class BayiFirmaListForm : BaseListForm<BayiFirma>
{
    /// <summary>
    /// Used for every non-empty badge cell.
    /// </summary>
    private static readonly Color RozetMor = Color.FromArgb(147, 51, 234);
    /// <summary>
    /// Used for licences with 0 to 15 days left.
    /// </summary>
    private static readonly Color UyariSari = Color.FromArgb(202, 138, 4);

    /// <summary>
    /// The title depends on whether the logged-in dealer is the main dealer, and it is re-evaluated
    /// on every read.
    /// </summary>
    protected override string EkranBaslik =>
        BayiServis.Durum.AnaBayi ? "Bayi Yönetimi — Tüm Firmalar" : "Bayi Yönetimi — Firmalarım";

    protected override string AramaIpucu => "Kod, ünvan, yetkili veya GSM ara…";
    protected override bool DurumSekmeleriVar => false;
    protected override bool EkleVar => true;
    protected override string LogKaynak => "FIRMALAR";
    protected override int LogKayitId(BayiFirma f) => f.FirmaId;
    /// <summary>
    /// Log rows are read per firm through BayiServis; the first argument (the source name) is
    /// ignored.
    /// </summary>
    protected override Func<string, int, DataTable>? LogOzelOkuyucu =>
        (_, firmaId) => BayiServis.LogOku(firmaId);

    protected override IEnumerable<(string, Action<BayiFirma>)> EkIslemler
    {
        get
        {
            var liste = new List<(string, Action<BayiFirma>)>
            {
                ("Ödeme Gir", OdemeGir),
                ("Ödemeler", Odemeler),
                ("Firma Yönet", Yonet),
                ("Yerel Kurulum", YerelKurulum)
            };
            // Firma taşıma yalnızca ana bayide gösterilir.
            if (BayiServis.Durum.AnaBayi) liste.Add(("Firma Taşı", FirmaTasi));
            return liste;
        }
    }

    protected override void KolonlariKur()
    {
        Kol("firmaid", "FirmaID", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("kodu", "Kod", 8);
        Kol("unvan", "Ünvan", 20);
        Kol("yetkili", "Yetkili", 11);
        Kol("gsm", "GSM", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("il", "İl", 7);
        Kol("tur", "Tür", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("bayi", "Bağlı Bayi", 12);
        Kol("bitis", "Lisans Bitiş", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("kalan", "Kalan Gün", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("durum", "Durum", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("rozet", "İşaret", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("sonodeme", "Son Ödeme", 9, DataGridViewContentAlignment.MiddleCenter);
        // Only the total column gets a format string (N2), which is why SatirDegerleri leaves it
        // as a number.
        Kol("toplam", "Toplam Ödeme", 10, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<BayiFirma> Getir(GridSorgu sorgu)
    {
        var liste = BayiServis.Firmalar();
        // The search text is trimmed, so an empty or whitespace-only search returns the unfiltered
        // list.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        // Matching is a case-insensitive substring test on ID, code, title, contact or GSM; for
        // example, "12" matches FirmaId 112. Province and dealer name are not searched.
        return liste.Where(f => f.FirmaId.ToString().Contains(q, StringComparison.OrdinalIgnoreCase)
                                || f.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || f.Unvan.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || f.Yetkili.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || f.Gsm.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(BayiFirma f) => new object[]
    {
        f.FirmaId.ToString(),
        f.Kodu,
        f.Unvan,
        f.Yetkili,
        f.Gsm,
        f.Il,
        f.Bulut ? "Bulut" : "Yerel",
        f.BayiId > 0 ? f.BayiAdi : "Merkez",
        f.UyelikBitis?.ToString("dd.MM.yyyy") ?? "Süresiz",
        f.GunKalan == int.MaxValue ? "—" : f.GunKalan.ToString(),
        f.Aktif ? "Aktif" : "KAPALI",
        Rozet(f),
        f.SonOdeme?.ToString("dd.MM.yyyy") ?? "",
        f.ToplamOdeme
    };

    /// <summary>
    /// The combined case is checked first; otherwise a firm with both flags would only show "ALT
    /// BAYİ".
    /// </summary>
    private static string Rozet(BayiFirma f) =>
        f.AltBayi && f.Sablon ? "BAYİ+ŞAB" : f.AltBayi ? "ALT BAYİ" : f.Sablon ? "ŞABLON" : "";

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        switch (kolonAd)
        {
            case "kalan":
                // Non-numeric text, such as the dash for open-ended licences, gets no colour.
                if (!int.TryParse(metin, out var g)) return null;
                if (g < 0) return UiTema.Tehlike;
                // For example, -3 gets the danger colour, 0 or 15 gets yellow, and 16 gets the
                // default.
                return g <= 15 ? UyariSari : null;
            case "durum":
                // This compares against the exact "KAPALI" text; every other value gets the
                // success colour.
                return metin == "KAPALI" ? UiTema.Tehlike : UiTema.Basari;
            case "rozet":
                return metin.Length > 0 ? RozetMor : null;
            default:
                return null;
        }
    }

    protected override string OzetMetni(IReadOnlyList<BayiFirma> kayitlar)
    {
        var aktif = kayitlar.Count(f => f.Aktif);
        // Only finite negative day counts are counted as expired licences.
        var suresi = kayitlar.Count(f => f.GunKalan != int.MaxValue && f.GunKalan < 0);
        return $"{kayitlar.Count} firma · aktif {aktif} · lisansı biten {suresi}";
    }

    protected override string DosyaAdi() => "BayiFirmaListesi";

    protected override void YeniEkle()
    {
        using var f = new FirmaOlusturForm();
        // The grid is reloaded only when the create dialog returns OK.
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void OdemeGir(BayiFirma f)
    {
        // The dialog label is the code and title joined by a dash, and the current licence end is
        // passed along with it.
        using var odeme = new FirmaOdemeForm(f.FirmaId, f.Kodu + " — " + f.Unvan, f.UyelikBitis, null);
        if (odeme.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void Odemeler(BayiFirma f)
    {
        using var liste = new FirmaOdemeListForm(f.FirmaId, f.Kodu + " — " + f.Unvan);
        liste.ShowDialog(this);
        // Unlike the other actions, this reloads whatever the dialog result.
        Yenile();
    }

    private void Yonet(BayiFirma f)
    {
        using var form = new FirmaYonetForm(f);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>Firmanın yerel sunucusunu kurar. Bulut firmada kapalı.</summary>
    private void YerelKurulum(BayiFirma f)
    {
        // Cloud firms are stopped with an information message before the card is read.
        if (f.Bulut)
        {
            Mesaj.Goster(this, "Bu firma BULUT türünde — yerel sunucu kurulumu gerekmez.\n\n" +
                             "Yerel çalışacaksa önce Firma Yönet'ten türünü \"Yerel SQL\" yapın.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        FirmaKartBilgi? kart;
        // If the card read throws, the exception message is shown and the method returns; a null
        // card returns silently.
        try { kart = BayiServis.Kart(f.FirmaId); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Firma kartı okunamadı (merkezde BAYI_YONETIM.sql güncel mi?):\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (kart == null) return;
        using var form = new YerelSunucuKurForm(f, kart);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void FirmaTasi(BayiFirma f)
    {
        FirmaKartBilgi? kart;
        // This uses the same card read and error handling as YerelKurulum.
        try { kart = BayiServis.Kart(f.FirmaId); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Firma kartı okunamadı (merkezde BAYI_YONETIM.sql güncel mi?):\n" + ex.Message,
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (kart == null) return;
        using var form = new FirmaTasiForm(f, kart);
        // The dialog result is ignored, and the grid is not reloaded after a move.
        form.ShowDialog(this);
    }
}
