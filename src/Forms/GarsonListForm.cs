/*
 * Lists waiter, cashier and order-taker records for the selected record state, with a
 * case-insensitive search over code and name. Adding and editing open a modal GarsonKartForm and
 * reload the list when it returns OK. Deletion is blocked in the deleted-records view and for
 * users without full authority, and otherwise runs after a Yes confirmation.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Garson/Kasiyer/Sipariş Alıcı tanım listesi.</summary>
public sealed class GarsonListForm : BaseListForm<GarsonTanim>
{
    protected override string EkranBaslik => "Garson / Kasiyer Tanımları";
    protected override string AramaIpucu => "Kod ya da ad ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "GARSON";
    protected override int LogKayitId(GarsonTanim g) => g.Id;
    protected override (string, string)? GeriAlHedef => ("GARSON", "GARSONID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Kodu", 10);
        Kol("adi", "Adı", 22);
        Kol("salon", "Salon/Departman", 20);
        Kol("telefon", "Telefon", 14);
        Kol("paketci", "Paketçi", 10, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<GarsonTanim> Getir(GridSorgu sorgu)
    {
        var l = RestoranTanimServis.Garsonlar(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? l : l.Where(g =>
            g.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
            || g.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The delivery flag is shown as "Evet" when true and left blank when false.
    /// </summary>
    protected override object?[] SatirDegerleri(GarsonTanim g) => new object?[]
    {
        g.Kodu, g.Adi, g.DepartmanGosterim, g.Telefon, g.Paketci ? "Evet" : "",
    };

    protected override string OzetMetni(IReadOnlyList<GarsonTanim> k) => $"{k.Count} garson/kasiyer";
    protected override string DosyaAdi() => "GarsonKasiyerTanimlari";

    protected override void YeniEkle()
    {
        using var f = new GarsonKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(GarsonTanim g)
    {
        using var f = new GarsonKartForm(g);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(GarsonTanim g)
    {
        // In the deleted-records view, delete only shows a notice.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Garson/kasiyer silme yetkiniz yok.", "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        // The prompt names the record by code and name and checks no linked records before
        // deletion.
        if (Mesaj.Goster(this, $"“{g.Kodu} — {g.Adi}” silinsin mi?", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The name is sent along with the id.
        RestoranTanimServis.GarsonSil(g.Id, g.Adi);
        Yenile();
    }
}
