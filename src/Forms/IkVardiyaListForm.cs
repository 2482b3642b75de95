/*
 * Lists shift type definitions inside the BaseListForm frame. Getir loads the records for the
 * chosen status, SatirDegerleri turns each one into cell values in the order KolonlariKur
 * declares, and HucreRengi tints the colour column from its hex text. Add, edit and copy each open
 * IkVardiyaKartForm modally and refresh the list only on OK. Delete asks for confirmation, then
 * calls the service.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Vardiya (plan tipi) tanımları listesi: Ekle / Düzelt / Sil / Çoğalt. Renk hücresi kayıtlı rengin zemin tonuyla
/// gösterilir.
/// </summary>
public sealed class IkVardiyaListForm : BaseListForm<IkVardiya>
{
    protected override string EkranBaslik => "Vardiya Tanımları";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override bool BelgeVar => false;

    protected override string? LogKaynak => "IK_VARDIYA";
    protected override int LogKayitId(IkVardiya x) => x.Id;
    /// <summary>
    /// Gives the table name and id column used for undo, matching the log source above.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("IK_VARDIYA", "IK_VARDIYAID");

    protected override void KolonlariKur()
    {
        Kol("kod", "Kodu", 7, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Vardiya", 20, DataGridViewContentAlignment.MiddleLeft);
        Kol("bas", "Başlangıç", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Bitiş", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("mola", "Mola (dk)", 6, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("net", "Net Saat", 6, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("gece", "Gece", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("renk", "Renk", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("ack", "Açıklama", 20, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkVardiya> Getir(GridSorgu sorgu)
        => IkVardiyaServis.Vardiyalar(sorgu.Durum);

    /// <summary>
    /// These nine values must stay in the same order as the nine columns declared in KolonlariKur.
    /// </summary>
    protected override object[] SatirDegerleri(IkVardiya x) => new object[]
    {
        x.Kodu, x.Adi, x.Baslangic.ToString(@"hh\:mm"), x.Bitis.ToString(@"hh\:mm"), (decimal)x.MolaDk,
        x.NetSaat, x.Gece || x.Bitis <= x.Baslangic ? "✓" : "",
        $"#{x.RenkC.R:X2}{x.RenkC.G:X2}{x.RenkC.B:X2}", x.Aciklama,
    };

    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "renk" ? UiTema.RenkCoz(metin) : null;

    protected override void YeniEkle()
    {
        using var f = new IkVardiyaKartForm(new IkVardiya());
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkVardiya x)
    {
        using var f = new IkVardiyaKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Cogalt(IkVardiya x)
    {
        // The copy keeps Id at 0, so it is saved as a new record. Kodu, Sira and Aciklama are not
        // carried over, so Kaydet will insist on a new code.
        using var f = new IkVardiyaKartForm(new IkVardiya
        {
            Adi = x.Adi + " (kopya)", Baslangic = x.Baslangic, Bitis = x.Bitis,
            MolaDk = x.MolaDk, Gece = x.Gece, Renk = x.Renk
        });
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkVardiya x)
    {
        // When the list is showing deleted records, this only shows a message and does not delete.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Kodu} - {x.Adi}” silinsin mi?", "CyvoDor")) return;
        // A service error is shown as a message, and Yenile is skipped because the exception
        // leaves the try block first.
        try { IkVardiyaServis.VardiyaSil(x); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }
}
