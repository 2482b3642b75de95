/*
 * Lists counter records (key, branch and sequence) with add, edit and delete. Add and edit open
 * SayacKartForm, and the grid reloads after an OK result. Getir loads the counters for the
 * selected status and filters them in memory on the key only. Deletion is refused in the deleted
 * tab or without full permission, and the confirmation warns that a deleted counter starts again
 * from 1.
 */
using System.Linq;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Sayaçlar tablosu ekranı. Sayaç anahtarı (TABLENAME), şube no ve sıra no listelenir.
/// Sıra No'yu elle değiştirmek mükerrer fatura-no reddine yol açar; uyarı kartta.</summary>
public sealed class SayacListForm : BaseListForm<SayacKayit>
{
    protected override string EkranBaslik => "Sayaçlar";
    protected override string AramaIpucu => "Sayaç anahtarı (TABLENAME) ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "SAYACLAR";
    protected override int LogKayitId(SayacKayit s) => s.Id;
    /// <summary>
    /// Points this screen at the SAYACLAR table and its SAYACLARID key column. LogKayitId returns
    /// the same record Id.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("SAYACLAR", "SAYACLARID");

    protected override void KolonlariKur()
    {
        Kol("tablo", "Sayaç Anahtarı (TABLENAME)", 40, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("sube", "Şube No", 12, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("sira", "Sıra No", 12, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight);
    }

    protected override System.Collections.Generic.IEnumerable<SayacKayit> Getir(GridSorgu sorgu)
    {
        var veri = TanimServis.Sayaclar(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // A blank search returns every counter of the status. Otherwise only the key is compared,
        // ignoring case, so branch and sequence numbers cannot be searched.
        return q.Length == 0
            ? veri
            : veri.Where(s => s.TabloAdi.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(SayacKayit s) => [s.TabloAdi, s.SubeId, s.Sirano];

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<SayacKayit> k) => $"{k.Count} sayaç";
    protected override string DosyaAdi() => "Sayaclar";

    protected override void YeniEkle()
    {
        using var f = new SayacKartForm(null);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void Duzenle(SayacKayit s)
    {
        using var f = new SayacKartForm(s);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(SayacKayit s)
    {
        // The checks run in order: deleted tab, then permission, then confirmation. Any failing
        // step returns before SayacSil is called.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Sayaç silme yetkiniz yok.", "CyvoDor", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"“{s.TabloAdi}” sayacı silinsin mi?\n(Silinirse bir sonraki gönderimde YENİDEN 1'den başlar — mükerrer fatura no riski!)", "CyvoDor", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes) return;
        TanimServis.SayacSil(s.Id, s.TabloAdi);
        Yenile();
    }
}
