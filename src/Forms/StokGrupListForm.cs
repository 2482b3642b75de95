/*
 * Lists stock groups by filling in the hooks of BaseListForm. Getir loads the groups for the
 * chosen status from TanimServis and filters them in memory by code or name. Add and edit open
 * StokGrupKartForm as a dialog and refresh the grid only when it returns OK. Delete refuses
 * already deleted records and users without full rights. It warns when active stock would be left
 * without a group, then asks for confirmation.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Stok Grup Tanımları listesi — arama, ekleme, düzeltme ve silme.</summary>
public sealed class StokGrupListForm : BaseListForm<StokGrupTanim>
{
    protected override string EkranBaslik => "Stok Grup Tanımları";
    protected override string AramaIpucu => "Grup kodu ya da adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "SGRUP";
    protected override int LogKayitId(StokGrupTanim g) => g.Id;
    protected override (string, string)? GeriAlHedef => ("SGRUP", "SGRUPID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Grup Kodu", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("adi", "Grup Adı", 30, DataGridViewContentAlignment.MiddleLeft);
        Kol("pos", "ÖKC Kısmı", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("stok", "Stok Sayısı", 8, DataGridViewContentAlignment.MiddleRight);
    }

    protected override IEnumerable<StokGrupTanim> Getir(GridSorgu sorgu)
    {
        var tum = TanimServis.Gruplar(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // An empty or blank search returns every group for the selected status.
        if (q.Length == 0) return tum;
        // This is a case-insensitive substring match on code or name; for example, "kir" matches a
        // code such as "KIR01".
        return tum.Where(g => g.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                           || g.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The values follow the column order set in KolonlariKur.
    /// </summary>
    protected override object?[] SatirDegerleri(StokGrupTanim g) => [g.Kodu, g.Adi, g.PosGrubu, g.StokSayi];

    /// <summary>
    /// For example, three groups with 5, 0 and 7 stock items give "3 grup · toplam 12 stok".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<StokGrupTanim> k) =>
        $"{k.Count} grup · toplam {k.Sum(g => g.StokSayi)} stok";

    protected override string DosyaAdi() => "StokGrupTanimlari";

    protected override void YeniEkle()
    {
        using var f = new StokGrupKartForm(null);
        // A cancelled dialog leaves the grid as it is.
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(StokGrupTanim g)
    {
        using var f = new StokGrupKartForm(g);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(StokGrupTanim g)
    {
        // When the deleted view is active, the record is already deleted, so only a notice is
        // shown.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Grup silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The extra warning is added only when the group still has stock; that stock is left
        // without a group.
        var ek = g.StokSayi > 0 ? $"\n\n⚠ Bu grupta {g.StokSayi} AKTİF STOK var — stoklar grupsuz kalır (TUS/raporlarda grup görünmez)." : "";
        if (Mesaj.Goster(this, "“" + g.Adi + "” grubu silinsin mi?" + ek, "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TanimServis.GrupSil(g.Id, g.Adi);
        // The grid is reloaded so the deleted group leaves the current view.
        Yenile();
    }
}
