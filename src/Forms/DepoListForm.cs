/*
 * List screen for warehouse definitions built on BaseListForm. Getir loads warehouses for the
 * selected state from TanimServis and filters them by the search text. SatirDegerleri turns each
 * warehouse into the five cells declared in KolonlariKur. Add and edit open DepoKartForm, delete
 * calls TanimServis.DepoSil, and each change reloads the list with Yenile.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Depo tanımları — DEPO tablosu.
/// </summary>
public sealed class DepoListForm : BaseListForm<DepoKayit>
{
    protected override string EkranBaslik => "Depo Tanımları";
    protected override string AramaIpucu => "Depo kodu ya da adı ara…";

    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    protected override string LogKaynak => "DEPO";
    protected override int LogKayitId(DepoKayit d) => d.Id;
    protected override (string, string)? GeriAlHedef => ("DEPO", "DEPOID");

    protected override void KolonlariKur()
    {
        // Column order here must match the order of values returned by SatirDegerleri.
        Kol("kodu", "Depo Kodu", 10);
        Kol("adi", "Depo Adı", 30);
        Kol("sube", "Şube", 20);
        Kol("ana", "Ana Depo", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("sfk", "Şube Fiyatı", 12, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<DepoKayit> Getir(GridSorgu sorgu)
    {
        var veri = TanimServis.Depolar(sorgu.Durum);
        // Search text is trimmed. Blank text returns the whole list; otherwise the code or name
        // must contain the text, ignoring case, so " ana " matches "ANA DEPO".
        var aranan = sorgu.Arama.Trim();
        return aranan.Length == 0
            ? veri
            : veri.Where(d => d.Kodu.Contains(aranan, StringComparison.OrdinalIgnoreCase)
                           || d.Adi.Contains(aranan, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(DepoKayit d) => new object?[]
    {
        d.Kodu,
        d.Adi,
        d.SubeId > 0 ? d.SubeAdi : "(Şube bağlı değil)",
        d.AnaDepo ? "Evet" : "",
        d.SubeFiyatKullan ? "Evet" : "",
    };

    protected override string? OzetMetni(IReadOnlyList<DepoKayit> k) => $"{k.Count} depo";

    protected override string? DosyaAdi() => "DepoTanimlari";

    protected override void YeniEkle()
    {
        using var form = new DepoKartForm(null);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(DepoKayit d)
    {
        using var form = new DepoKartForm(d);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(DepoKayit d)
    {
        // Records already in the deleted view and users without full rights are both turned away
        // before any confirmation.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Depo silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Bu depoya atanmış aktif kullanıcı varsa uyarı gösterilir, silme engellenmez.
        int atanan = 0;
        // If the count fails, the error is ignored and the count stays 0, so the delete goes ahead
        // with no user warning.
        try { atanan = TanimServis.DepoKullanan(d.Id); } catch { }

        var uyari = atanan > 0
            ? $"\n\n⚠ Bu depoya atanmış {atanan} AKTİF KULLANICI var — kullanıcılar giriş yapınca depo çözülemeyebilir."
            : "";

        if (Mesaj.Goster(this, $"“{d.Kodu} — {d.Adi}” deposu silinsin mi?{uyari}", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // The name is passed along with the id, and the list is reloaded afterwards.
        TanimServis.DepoSil(d.Id, d.Adi);
        Yenile();
    }
}
