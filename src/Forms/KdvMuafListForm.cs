/*
 * List screen for exemption and withholding codes. Getir loads codes for the selected state from
 * TanimServis and filters them by the search text. Each row shows the code, description, rate and
 * a type name taken from KdvMuafKartForm.TipAdi. Add and edit go through KdvMuafKartForm, delete
 * goes through TanimServis.KdvMuafSil, and each change reloads with Yenile.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// KDV muafiyet tanımları: fatura satırına yazılan Kdv(sız),
/// Tevkifat kanun kodları ve Özel Matrah kodları.
/// </summary>
public sealed class KdvMuafListForm : BaseListForm<KdvMuafTanim>
{
    protected override string EkranBaslik => "KDV Muafiyet / Tevkifat Kanun Kodları";
    protected override string AramaIpucu => "Kod ya da açıklama ara…";

    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    protected override string LogKaynak => "KDVMUAFTANIM";
    protected override int LogKayitId(KdvMuafTanim k) => k.Id;
    protected override (string, string)? GeriAlHedef => ("KDVMUAFTANIM", "ID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Kod", 10);
        Kol("acik", "Açıklama", 36);
        // The rate column is right-aligned even though the rate is text and may hold a fraction
        // such as 9/10.
        Kol("oran", "Oran", 10, DataGridViewContentAlignment.MiddleRight);
        Kol("tip", "Tip", 16);
    }

    protected override IEnumerable<KdvMuafTanim> Getir(GridSorgu sorgu)
    {
        var veri = TanimServis.KdvMuafKodlari(sorgu.Durum);
        // Search text is trimmed. Blank text returns everything; otherwise the code or description
        // must contain the text, ignoring case.
        var aranan = sorgu.Arama.Trim();
        return aranan.Length == 0
            ? veri
            : veri.Where(k => k.Kodu.Contains(aranan, StringComparison.OrdinalIgnoreCase)
                           || k.Aciklama.Contains(aranan, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(KdvMuafTanim k) =>
        new object?[] { k.Kodu, k.Aciklama, k.Oran, KdvMuafKartForm.TipAdi(k.Tip) };

    protected override string? OzetMetni(IReadOnlyList<KdvMuafTanim> k) => $"{k.Count} kod";

    protected override string? DosyaAdi() => "KdvMuafiyetTanimlari";

    protected override void YeniEkle()
    {
        using var form = new KdvMuafKartForm(null);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(KdvMuafTanim k)
    {
        using var form = new KdvMuafKartForm(k);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(KdvMuafTanim k)
    {
        // Records already in the deleted view and users without full rights are stopped before the
        // confirmation.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Muafiyet kodu silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // No usage count is fetched here; the question only notes that invoice lines keep their
        // stored value.
        if (Mesaj.Goster(this, $"“{k.Kodu} — {k.Aciklama}” kodu silinsin mi?\n" +
                               "(Bu kodu kullanan fatura satırları etkilenmez — satırdaki kayıtlı değer kalır.)",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The code, not the description, is passed with the id.
        TanimServis.KdvMuafSil(k.Id, k.Kodu);
        Yenile();
    }
}
