/*
 * Lists leave types from IkIzinServis.Turler, filtered by the grid's status selection, and renders
 * the boolean flags through IkBtUi.EvetHayir. The sync name, table and id column are given to
 * IkMerkezliListForm for its shared handling. Adding and editing both open IkIzinTuruKartForm and
 * refresh only when it returns OK. Deletion goes through SilOrtak with IkIzinServis.TurSil.
 */
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkIzinTuruListForm : IkMerkezliListForm<IkIzinTuru>
{
    protected override string EkranBaslik => "İzin Türleri";
    /// <summary>
    /// These three names are read by the base list form; SenkronAd is the sync key, while Tablo and
    /// IdKolon name the table and its key column.
    /// </summary>
    protected override string SenkronAd => "IZINTURU";
    protected override string Tablo => "IK_IZINTURU";
    protected override string IdKolon => "IK_IZINTURUID";

    protected override void KolonlariKur()
    {
        Kol("kod", "Kodu", 7);
        Kol("ad", "İzin Türü", 22);
        Kol("ucr", "Ücretli", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("yil", "Yıllıktan Düşer", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("eks", "SGK Eksik Gün", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("gun", "Varsayılan Gün", 6, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("ht", "H.Tatili Sayılır", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("saat", "Saatlik", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("belge", "Belge", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("kaynak", "Kaynak", 9);
    }

    /// <summary>
    /// Only sorgu.Durum is passed on, so the search text is not applied inside this method.
    /// </summary>
    protected override IEnumerable<IkIzinTuru> Getir(GridSorgu sorgu) => IkIzinServis.Turler(sorgu.Durum);

    /// <summary>
    /// The order must match KolonlariKur; VarsayilanGun is left numeric so the column's "0.##"
    /// format applies.
    /// </summary>
    protected override object[] SatirDegerleri(IkIzinTuru x) =>
    [
        x.Kodu, x.Adi, IkBtUi.EvetHayir(x.Ucretli), IkBtUi.EvetHayir(x.YillikIzin), x.SgkEksikGunKodu,
        x.VarsayilanGun, IkBtUi.EvetHayir(x.HaftaTatiliSayilir), IkBtUi.EvetHayir(x.Saatlik), IkBtUi.EvetHayir(x.BelgeZorunlu), x.Kaynak,
    ];

    protected override void YeniEkle()
    {
        using var f = new IkIzinTuruKartForm(new IkIzinTuru());
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkIzinTuru x)
    {
        // The existing object is passed to the card form, and the grid is reloaded only when the
        // dialog returns OK.
        using var f = new IkIzinTuruKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// Passes the row, its Adi and TurSil to the base class's shared delete routine.
    /// </summary>
    protected override void SilKaydi(IkIzinTuru x) => SilOrtak(x, x.Adi, IkIzinServis.TurSil);
}
