/*
 * List screen for branch definitions. Getir loads branches for the selected state from TanimServis
 * and filters them by the search text. SatirDegerleri reduces the three WSDL addresses and the SQL
 * IP to marker words, and HucreRengi colours cells by those words. Add and edit open SubeKartForm.
 * Delete checks the record state, the user's rights and any assigned users before calling
 * TanimServis.SubeSil, and each change reloads the grid with Yenile.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Şube tanımları ana ekranı. e-Fatura/e-Arşiv/e-İrsaliye WSDL adreslerinin
/// tanımlı olup olmadığı liste kolonlarında gösterilir.
/// </summary>
public sealed class SubeListForm : BaseListForm<SubeKayit>
{
    protected override string EkranBaslik => "Şube Tanımları";
    protected override string AramaIpucu => "Şube kodu ya da adı ara…";

    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    protected override string LogKaynak => "SUBELER";
    protected override int LogKayitId(SubeKayit s) => s.Id;
    protected override (string, string)? GeriAlHedef => ("SUBELER", "SUBEID");

    protected override void KolonlariKur()
    {
        // There are nine columns. SatirDegerleri returns its values in this same order, and
        // HucreRengi refers to the efat, ears, eirs and bag keys.
        Kol("subeid", "Şube ID", 7, DataGridViewContentAlignment.MiddleRight);
        Kol("firmaid", "Firma ID", 7, DataGridViewContentAlignment.MiddleRight);
        Kol("kodu", "Şube Kodu", 10);
        Kol("adi", "Şube Adı", 26);
        Kol("vdno", "VKN", 12);
        Kol("efat", "E-Fatura WSDL", 14, DataGridViewContentAlignment.MiddleCenter);
        Kol("ears", "E-Arşiv WSDL", 14, DataGridViewContentAlignment.MiddleCenter);
        Kol("eirs", "E-İrsaliye WSDL", 14, DataGridViewContentAlignment.MiddleCenter);
        Kol("bag", "Bağlantı", 12, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<SubeKayit> Getir(GridSorgu sorgu)
    {
        var veri = TanimServis.Subeler(sorgu.Durum);
        var aranan = sorgu.Arama.Trim();
        // Search text is trimmed. Blank text returns all branches; otherwise the code or name must
        // contain the text, ignoring case.
        return aranan.Length == 0
            ? veri
            : veri.Where(s => s.Kodu.Contains(aranan, StringComparison.OrdinalIgnoreCase)
                           || s.Adi.Contains(aranan, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(SubeKayit s) => new object?[]
    {
        s.Id,
        s.FirmaId,
        s.Kodu,
        s.Adi,
        s.SubeVdNo,
        s.EfaturaWsdl.Length > 0 ? "Tanımlı" : "",
        s.EarsivWsdl.Length > 0 ? "Tanımlı" : "",
        s.EirsaliyeWsdl.Length > 0 ? "Tanımlı" : "",
        s.SqlIp.Length > 0 ? "Uzak" : "",
    };

    /// <summary>
    /// The colour is chosen from the displayed text, so these literals must match those in
    /// SatirDegerleri. A WSDL cell reading Tanımlı gets UiTema.Basari and an empty one gets
    /// UiTema.Uyari. The bag cell gets Basari only for Uzak and null otherwise, as do all other
    /// columns.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "efat" or "ears" or "eirs" => metin == "Tanımlı" ? UiTema.Basari : UiTema.Uyari,
        "bag" => metin == "Uzak" ? UiTema.Basari : null,
        _ => null,
    };

    protected override string? OzetMetni(IReadOnlyList<SubeKayit> k) => $"{k.Count} şube";

    protected override string? DosyaAdi() => "SubeTanimlari";

    protected override void YeniEkle()
    {
        using var form = new SubeKartForm(null);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(SubeKayit s)
    {
        using var form = new SubeKartForm(s);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(SubeKayit s)
    {
        // The deleted view and missing full rights both stop the delete before any prompt.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Şube silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Bu şubeye atanmış aktif kullanıcı varsa uyarı gösterilir, silme engellenmez.
        int atanan = 0;
        // Errors while counting users are swallowed, leaving the count at 0 and adding no warning
        // text.
        try { atanan = TanimServis.SubeKullanan(s.Id); } catch { }

        // For example, with 3 assigned users the warning names 3 and is added to the question
        // after a blank line.
        var uyari = atanan > 0
            ? $"\n\n⚠ Bu şubeye atanmış {atanan} AKTİF KULLANICI var — kullanıcılar giriş yapınca şube çözülemeyebilir."
            : "";

        if (Mesaj.Goster(this, $"“{s.Kodu} — {s.Adi}” şubesi silinsin mi?{uyari}", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // The name is passed along with the id, and the grid reloads afterwards.
        TanimServis.SubeSil(s.Id, s.Adi);
        Yenile();
    }
}
