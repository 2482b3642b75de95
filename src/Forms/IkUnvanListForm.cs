/*
 * Lists title records with code, name, order, staff count and description. Adding opens
 * IkUnvanKartForm with null and editing opens it with the selected record, and the list is
 * refreshed only after the card returns OK. Deletion goes through IkTanimServis.UnvanSil after a
 * confirmation.
 */
using System.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// IK → Tanımlar → Ünvanlar. Kodu, adı, sırası, personel sayısı ve açıklamasıyla listelenir.
/// </summary>
public sealed class IkUnvanListForm : BaseListForm<IkUnvan>
{
    protected override string EkranBaslik => "Ünvanlar";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "IK_UNVAN";
    protected override int LogKayitId(IkUnvan x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_UNVAN", "IK_UNVANID");

    protected override void KolonlariKur()
    {
        Kol("kod", "Kodu", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Ünvan", 30, DataGridViewContentAlignment.MiddleLeft);
        Kol("sira", "Sıra", 6, DataGridViewContentAlignment.MiddleRight, fmt: "0");
        Kol("ps", "Personel", 7, DataGridViewContentAlignment.MiddleRight, fmt: "0");
        Kol("ack", "Açıklama", 30, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override System.Collections.Generic.IEnumerable<IkUnvan> Getir(GridSorgu sorgu)
    {
        var buyuk = IkTanimServis.Unvanlar(sorgu.Durum);
        // A blank or whitespace-only search returns every record for the chosen status. Otherwise
        // a record is kept if its name or code contains the text, ignoring case under the current
        // culture.
        var q = sorgu.Arama.Trim();
        return q.Length == 0
            ? buyuk
            : buyuk.Where(x => x.Adi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                            || x.Kodu.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    protected override object[] SatirDegerleri(IkUnvan x) =>
        [x.Kodu, x.Adi, (decimal)x.Sira, (decimal)x.PersonelSayisi, x.Aciklama];

    protected override void YeniEkle()
    {
        using var f = new IkUnvanKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkUnvan x)
    {
        using var f = new IkUnvanKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkUnvan x)
    {
        // When the grid is showing deleted records, deletion is refused with a message before any
        // confirmation is asked.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Adi}” silinsin mi?", "CyvoDor")) return;
        // An error from the service is shown as a message, and the list is refreshed only when the
        // deletion succeeds.
        try { IkTanimServis.UnvanSil(x); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }
}
