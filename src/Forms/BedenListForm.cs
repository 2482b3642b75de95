/*
 * Lists size definitions in a grid: the service fetches them by record status, and the search text
 * then narrows them in memory. Adding and editing open BedenKartForm modally and reload the grid
 * only when the dialog closes with OK. Deleting first refuses rows in the deleted status and users
 * without full permission. It then counts the active barcodes that use the size so the
 * confirmation can carry a warning, and after a Yes it deletes and reloads.
 */
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Beden Tanımları (BEDENLER). Barkod kartı Beden listesi bu sözlükten gelir.</summary>
public sealed class BedenListForm : BaseListForm<BedenTanim>
{
    protected override string EkranBaslik => "Beden Tanımları";
    protected override string AramaIpucu => "Beden ya da açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "BEDENLER";
    protected override int LogKayitId(BedenTanim b) => b.Id;
    protected override (string, string)? GeriAlHedef => ("BEDENLER", "BEDENLERID");

    protected override void KolonlariKur()
    {
        Kol("beden", "Beden", 15);
        Kol("acik", "Açıklama", 30);
    }

    protected override System.Collections.Generic.IEnumerable<BedenTanim> Getir(GridSorgu sorgu)
    {
        var k = TanimServis.Bedenler(sorgu.Durum);
        // The query is trimmed, so a blank or whitespace-only search returns the status-filtered
        // list as is. Matching is a case-insensitive ordinal substring test on Kod or Ad, so " xl
        // " becomes "xl" and finds a size coded "XL".
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return k;
        return k.Where(b => b.Kod.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                         || b.Ad.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(BedenTanim b) => new object[] { b.Kod, b.Ad };

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<BedenTanim> k)
        => $"{k.Count} beden";

    protected override string DosyaAdi() => "BedenTanimlari";

    protected override void YeniEkle()
    {
        using var f = new BedenKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(BedenTanim b)
    {
        using var f = new BedenKartForm(b);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(BedenTanim b)
    {
        // The deleted-status check runs before the permission check, so an already deleted row
        // only gets the info message.
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Beden silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        int kullanan = 0;
        // If the usage count fails, the error is swallowed and kullanan stays 0. The confirmation
        // then appears without the warning and deletion is not blocked.
        try { kullanan = TanimServis.BedenKullanan(b.Id); } catch { /* uyarı öğesi */ }
        var uyari = kullanan > 0
            ? $"\n\n⚠ Bu bedene bağlı {kullanan} AKTİF BARKOD var — barkodlardaki beden ataması etkilenmez, yalnız yeni seçimde bu beden listede çıkmaz."
            : "";
        if (Mesaj.Goster(this, $"“{b.Kod} — {b.Ad}” bedeni silinsin mi?{uyari}", "CyvoDor",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The service receives both the id and the size code.
        TanimServis.BedenSil(b.Id, b.Kod);
        Yenile();
    }
}
