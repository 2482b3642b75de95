/*
 * Provides a list screen for Hizmet records on BaseListForm, which also turns on copying. Rows
 * come from SpaServis.Hizmetler for the chosen status and are filtered in memory by name, code or
 * group name. Add, edit and copy all open HizmetKartForm modally with an id (null for new) and a
 * copy flag, and refresh the list only on OK. Delete asks for confirmation and then calls
 * SpaServis.HizmetSil.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

public sealed class HizmetListForm : BaseListForm<Hizmet>
{
    protected override string EkranBaslik => "Hizmetler";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "STOK";
    protected override int LogKayitId(Hizmet x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("STOK", "STOKID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Hizmet Kodu", 10);
        Kol("adi", "Hizmet Adı", 28);
        Kol("grup", "Hizmet Grubu", 16);
        Kol("fiyat", "Satış Fiyatı", 9, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("dvz", "Dvz", 5, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("sure", "Süre (dk)", 6, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, fmt: "0");
        Kol("kom", "Kom %", 6, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("komt", "Kom Tutar", 7, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("paket", "Paket", 5, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("satis", "Satış Aktif", 6, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<Hizmet> Getir(GridSorgu sorgu)
    {
        var liste = SpaServis.Hizmetler(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // Unlike the group list, the search also matches GrupAdi, so typing a group's name lists
        // every service in it.
        return q.Length == 0 ? liste : liste.Where(x => x.Adi.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase) || x.GrupAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sure becomes decimal so the "0" column format applies. Non-package rows show an empty Paket
    /// cell.
    /// </summary>
    protected override object?[] SatirDegerleri(Hizmet x) => [x.Kodu, x.Adi, x.GrupAdi, x.Fiyat1, x.Doviz1, (decimal)x.Sure, x.KomOran, x.KomTutar, x.Paket ? "Paket" : "", x.SatisAktif ? "Evet" : "Hayır"];

    protected override void YeniEkle()
    {
        // A new record is requested with a null id and the copy flag off.
        var f = new HizmetKartForm(null, false);
        try
        {
            if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
        }
        finally { f?.Dispose(); }
    }

    protected override void Duzenle(Hizmet x)
    {
        using var f = new HizmetKartForm(x.Id, false);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void Cogalt(Hizmet x)
    {
        // Passes the source record's id with the copy flag set to true, where Duzenle passes
        // false.
        using var f = new HizmetKartForm(x.Id, true);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(Hizmet x)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Adi}” silinsin mi?")) return;
        // An exception from HizmetSil is not caught here, so it leaves SilKaydi before Yenile
        // runs.
        SpaServis.HizmetSil(x.Id, x.Adi);
        Yenile();
    }
}
