/*
 * Lists unit definitions: the service fetches them by status, and the search text narrows them in
 * memory over the unit and description fields. Add and edit open BirimKartForm modally and reload
 * the grid only on an OK result. Deleting refuses rows in the deleted status and users without
 * full permission, then asks for confirmation. It deletes by id and unit text and reloads.
 */
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Birim Tanımları (SBIRIM). Kartlar birim METNİ kaydettiği için
/// bu tanımdan silmek kart kayıtlarını etkilemez.
/// </summary>
public sealed class BirimListForm : BaseListForm<BirimTanim>
{
    protected override string EkranBaslik => "Stok Birim Tanımları";
    protected override string AramaIpucu => "Birim ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "SBIRIM";
    protected override int LogKayitId(BirimTanim b) => b.Id;
    protected override (string, string)? GeriAlHedef => ("SBIRIM", "SBIRIMID");

    protected override void KolonlariKur()
    {
        Kol("birim", "Birim", 12);
        Kol("aciklama", "Açıklama", 30);
    }

    protected override System.Collections.Generic.IEnumerable<BirimTanim> Getir(GridSorgu sorgu)
    {
        var b = TanimServis.Birimler(sorgu.Durum);
        // The search is trimmed first, and an empty result after trimming returns every unit of
        // the chosen status. Otherwise a case-insensitive substring match on Birim or Aciklama
        // applies, so "adet" matches "ADET".
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return b;
        return b.Where(x => x.Birim.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                         || x.Aciklama.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(BirimTanim b) => new object[] { b.Birim, b.Aciklama };

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<BirimTanim> k)
        => $"{k.Count} birim";

    protected override string DosyaAdi() => "BirimTanimlari";

    protected override void YeniEkle()
    {
        using var f = new BirimKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(BirimTanim b)
    {
        using var f = new BirimKartForm(b);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(BirimTanim b)
    {
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Birim silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // No usage count is looked up here, unlike the size, colour and section lists. The
        // confirmation text itself states that stock cards keep their unit text.
        if (Mesaj.Goster(this,
            "“" + b.Birim + "” birimi silinsin mi?\n"
            + "(Bu birimi kullanan stok kartları etkilenmez — kart üzerindeki birim metni kalır.)", "CyvoDor",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Both the id and the unit text go to the service, and the grid reloads afterwards.
        TanimServis.BirimSil(b.Id, b.Birim);
        Yenile();
    }
}
