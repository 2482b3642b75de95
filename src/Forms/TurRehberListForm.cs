/*
 * Lists tour guides with search, add, edit and delete: Getir loads the guides for the selected
 * status and filters them in memory, SatirDegerleri turns each one into a grid row, and the add
 * and edit actions open TurRehberKartForm and reload the list only when it returns OK.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

public sealed class TurRehberListForm : BaseListForm<TurRehber>
{
    protected override string EkranBaslik => "Tur Rehberleri";
    protected override string AramaIpucu => "Ad soyad ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string? LogKaynak => "T_REHBER";
    protected override int LogKayitId(TurRehber r) => r.Id;
    /// <summary>
    /// Pairs the table name with its key column, matching the log source above.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("T_REHBER", "REHBERID");

    protected override void KolonlariKur()
    {
        Kol("acentaUnvani", "Otel / Acente", 24);
        Kol("adSoyad", "Ad Soyad", 22);
        Kol("adres", "Adres", 28);
        Kol("telefon", "Telefon", 14);
        Kol("email", "E-Posta", 20);
    }

    protected override IEnumerable<TurRehber> Getir(GridSorgu sorgu)
    {
        IReadOnlyList<TurRehber> tum = TurRehberServis.Rehberler(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        // An empty or blank search returns the full list; otherwise the text may appear anywhere
        // in the name or agency title, ignoring case, so "ali" finds "Ali Veli".
        return q.Length == 0 ? tum : tum.Where(r => r.AdSoyad.Contains(q, StringComparison.OrdinalIgnoreCase) || r.AcentaUnvani.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Values must follow the column order set in KolonlariKur.
    /// </summary>
    protected override object[] SatirDegerleri(TurRehber r) => new object[] { r.AcentaUnvani, r.AdSoyad, r.Adres, r.Telefon, r.Email };

    protected override string OzetMetni(IReadOnlyList<TurRehber> k) => $"{k.Count} rehber";

    protected override string DosyaAdi() => "TurRehberleri";

    protected override void YeniEkle()
    {
        using var form = new TurRehberKartForm(null);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurRehber r)
    {
        using var form = new TurRehberKartForm(r);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurRehber r)
    {
        // Deletion stops early when deleted records are already being viewed, when the user lacks
        // full rights, or when the confirmation is not answered Yes.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!ElmeMex.Masaustu.Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Rehber silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, "\"" + r.AdSoyad + "\" rehberi silinsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The name is passed along with the Id, and the list is reloaded afterwards so the removed
        // guide disappears.
        TurRehberServis.RehberSil(r.Id, r.AdSoyad);
        Yenile();
    }
}
