/*
 * Lists accounting group definitions on the BaseListForm grid with add, edit and delete. Add and
 * edit open MuhGrupKartForm and reload the grid when that dialog returns OK. Getir fetches the
 * groups for the selected status from TanimServis and filters them in memory by the search text.
 * Deletion needs full permission and a confirmation, and it is refused for records that are
 * already deleted.
 */
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Muhasebe grupları ekranı — grup kodu, adı, türü, ana grubu, seri/sıra, prim ve OKC şifre
/// alanlarıyla grup tanımlarının listesi.</summary>
public sealed class MuhGrupListForm : BaseListForm<MuhGrupTanim>
{
    protected override string EkranBaslik => "Muhasebe Grup Listesi";
    protected override string AramaIpucu => "Grup kodu, adı ya da açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    /// <summary>
    /// LogKaynak, LogKayitId and GeriAlHedef tie this screen's records to the MUH_GRUP table and
    /// its GRUPID key column. The Id returned for each record is the group's own Id.
    /// </summary>
    protected override string LogKaynak => "MUH_GRUP";
    protected override int LogKayitId(MuhGrupTanim g) => g.Id;
    protected override (string, string)? GeriAlHedef => ("MUH_GRUP", "GRUPID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Grup Kodu", 10, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("adi", "Grup Adı", 16, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("acik", "Açıklama", 16, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("tur", "Türü", 12, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("tipid", "Tip ID", 6, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("ana", "AnaGrubu", 10, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("aktif", "Aktif", 6, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("seri", "Seri", 6, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("sira", "Sıra No", 7, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight);
        // N2 shows two decimals, so a rate of 12.5 appears as 12.50, using the current culture's
        // separators.
        Kol("prim", "Prim Oran", 8, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("dvz", "Prim Döviz", 7, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("okc", "OKC Şifre", 8, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
    }

    protected override System.Collections.Generic.IEnumerable<MuhGrupTanim> Getir(GridSorgu sorgu)
    {
        var veri = TanimServis.MuhGruplar(sorgu.Durum);
        // A blank or whitespace-only search returns every group of the chosen status. Otherwise
        // the code, name or description must contain the text, ignoring case.
        var q = sorgu.Arama.Trim();
        return q.Length == 0
            ? veri
            : veri.Where(g => g.Kodu.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
                              g.Adi.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
                              g.Aciklama.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(MuhGrupTanim g) =>
        [g.Kodu, g.Adi, g.Aciklama, g.TurAdi, g.TipId, g.AnaGrubu, g.Aktif ? "Evet" : "", g.Seri, g.SiraNo,
         g.PrimOran, g.PrimDoviz, g.OkcSifre];

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<MuhGrupTanim> k) => $"{k.Count} muhasebe grubu";
    protected override string DosyaAdi() => "MuhasebeGrupTanimlari";

    protected override void YeniEkle()
    {
        using var f = new MuhGrupKartForm(null);
        // The grid reloads only on OK, so a cancelled card leaves the list unchanged.
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void Duzenle(MuhGrupTanim g)
    {
        using var f = new MuhGrupKartForm(g);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(MuhGrupTanim g)
    {
        // The selected status tab decides this check, not the record itself, so in the deleted tab
        // every row is reported as already deleted.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Grup silme yetkiniz yok.", "CyvoDor", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"“{g.Adi}” ({g.TurAdi}) grubu silinsin mi?", "CyvoDor",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
            != System.Windows.Forms.DialogResult.Yes) return;
        // Runs only after the status, permission and confirmation checks above have all passed.
        TanimServis.MuhGrupSil(g.Id, g.Adi);
        Yenile();
    }
}
