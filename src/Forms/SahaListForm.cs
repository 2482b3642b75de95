/*
 * Lists pitch definitions in a BaseListForm grid, loading the service's pitches for the selected
 * status and filtering them by a case-insensitive match on code or name. Adding and editing open
 * SahaKartForm modally and refresh the grid only when it returns OK. Deleting refuses rows already
 * deleted and users without full rights, asks for confirmation, then calls HaliSahaServis.SahaSil
 * and refreshes.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.HaliSaha;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Halı Saha tanımları (HS.2.4) — saha ekle / düzelt / sil.</summary>
public sealed class SahaListForm : BaseListForm<SahaTanim>
{
    protected override string EkranBaslik => "Saha Tanımları";
    protected override string AramaIpucu => "Saha kodu ya da adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "SAHA";
    /// <summary>
    /// Log entries from this list use source "SAHA" and the pitch Id as the record key.
    /// </summary>
    protected override int LogKayitId(SahaTanim s) => s.Id;

    // NKB-BULUT-01.1: pasif → aktif geri al.
    protected override (string, string)? GeriAlHedef
        => ("SAHA", "SAHAID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Saha Kodu", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("adi", "Saha Adı", 28, DataGridViewContentAlignment.MiddleLeft);
        // N2 shows the fee with two decimals, so 150.5 appears as 150.50.
        Kol("ucret", "Saatlik Ücret", 14, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("sira", "Sıra", 8, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<SahaTanim> Getir(GridSorgu sorgu)
    {
        var tum = HaliSahaServis.Sahalar(sorgu.Durum);
        // The search runs in memory after the whole list for the status is loaded; an empty or
        // all-space search returns every row unfiltered.
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? tum
            : tum.Where(s => s.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || s.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The values follow the column order set in KolonlariKur: code, name, fee, order.
    /// </summary>
    protected override object?[] SatirDegerleri(SahaTanim s) => new object?[] { s.Kodu, s.Adi, s.SaatlikUcret, s.Sira };
    protected override string OzetMetni(IReadOnlyList<SahaTanim> k) => $"{k.Count} saha";
    protected override string DosyaAdi() => "SahaTanimlari";

    protected override void YeniEkle()
    {
        using var f = new SahaKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(SahaTanim s)
    {
        using var f = new SahaKartForm(s);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(SahaTanim s)
    {
        // This is checked before rights, so a deleted row gets an info note instead of a
        // permission warning.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Saha silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this,
            $"“{s.Adi}” sahası silinsin mi?\n(Bu sahaya ait geçmiş rezervasyonlar etkilenmez.)",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        HaliSahaServis.SahaSil(s.Id, s.Adi);
        Yenile();
    }
}
