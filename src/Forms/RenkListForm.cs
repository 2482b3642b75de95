/*
 * Lists colour definitions: the service fetches them by status, and the search text narrows them
 * in memory over code and name. Add and edit open RenkKartForm modally and reload only when it
 * closes with OK. Deleting refuses rows in the deleted status and users without full permission.
 * It counts the active barcodes using the colour to warn in the confirmation, then deletes and
 * reloads.
 */
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Renk Tanımları (RENKLER). Barkod kartındaki renk listesi bu sözlükten gelir; aktif
/// barkodlarda kullanılan renk silinirken uyarı verilir, barkodlardaki atama etkilenmez.
/// </summary>
public sealed class RenkListForm : BaseListForm<RenkTanim>
{
    protected override string EkranBaslik => "Renk Tanımları";
    protected override string AramaIpucu => "Renk kodu ya da adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "RENKLER";
    protected override int LogKayitId(RenkTanim r) => r.Id;
    protected override (string, string)? GeriAlHedef => ("RENKLER", "RENKLERID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Renk Kodu", 15);
        Kol("adi", "Renk Adı", 30);
    }

    protected override System.Collections.Generic.IEnumerable<RenkTanim> Getir(GridSorgu sorgu)
    {
        var k = TanimServis.Renkler(sorgu.Durum);
        // The trimmed query returns the unfiltered status list when empty. Otherwise Kod or Ad
        // must contain it, ignoring case, so "kır" matches a colour named "KIRMIZI".
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return k;
        return k.Where(r => r.Kod.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                         || r.Ad.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(RenkTanim r) => new object[] { r.Kod, r.Ad };

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<RenkTanim> k)
        => $"{k.Count} renk";

    protected override string DosyaAdi() => "RenkTanimlari";

    protected override void YeniEkle()
    {
        using var f = new RenkKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(RenkTanim r)
    {
        using var f = new RenkKartForm(r);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(RenkTanim r)
    {
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Renk silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        int kullanan = 0;
        // Usage is counted by colour id. Any error is swallowed, so kullanan stays 0 and the
        // confirmation shows no warning instead of stopping the deletion.
        try { kullanan = TanimServis.RenkKullanan(r.Id); } catch { /* uyarı öğesi */ }
        var uyari = kullanan > 0
            ? $"\n\n⚠ Bu renge bağlı {kullanan} AKTİF BARKOD var — barkodlardaki renk ataması etkilenmez, yalnız yeni seçimde bu renk listede çıkmaz."
            : "";
        if (Mesaj.Goster(this, $"“{r.Kod} — {r.Ad}” rengi silinsin mi?{uyari}", "CyvoDor",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Along with the id, this passes the colour's name, not its code, to the service, while
        // the size and section lists pass their code.
        TanimServis.RenkSil(r.Id, r.Ad);
        Yenile();
    }
}
