/*
 * Lists quotation terms with their sequence and text, with add, edit and delete. Add and edit open
 * TeklifSartTanimKartForm and reload the grid only when it returns OK. Getir loads the terms for
 * the selected status from TeklifServis and filters them in memory on the term text. Delete asks
 * for confirmation and then calls SartTanimSil with the Id and the text.
 */
using System.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Teklif şartı tanımlarının listesi — sıra ve şart metniyle ekle/düzelt/sil.</summary>
public sealed class TeklifSartTanimListForm : BaseListForm<TeklifSartTanim>
{
    protected override string EkranBaslik => "Teklif Şartları";
    protected override string AramaIpucu => "Şart metni ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    /// <summary>
    /// Log entries for this screen use TEKLIFSARTTANIM as the source and the term's Id as the
    /// record key. This list defines no GeriAlHedef.
    /// </summary>
    protected override string LogKaynak => "TEKLIFSARTTANIM";
    protected override int LogKayitId(TeklifSartTanim t) => t.Id;

    protected override void KolonlariKur()
    {
        Kol("sira", "Sıra", 6, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("metin", "Şart Metni", 44, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
    }

    protected override System.Collections.Generic.IEnumerable<TeklifSartTanim> Getir(GridSorgu sorgu)
    {
        var veri = TeklifServis.SartTanimListele(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // A blank or whitespace-only search returns every term. Otherwise the term text must
        // contain the search text, ignoring case.
        return q.Length == 0 ? veri : veri.Where(t => t.Metin.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(TeklifSartTanim t) => [t.Sira, t.Metin];

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<TeklifSartTanim> k) => $"{k.Count} şart";

    protected override string DosyaAdi() => "TeklifSartlari";

    protected override void YeniEkle()
    {
        using var f = new TeklifSartTanimKartForm(null);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TeklifSartTanim t)
    {
        using var f = new TeklifSartTanimKartForm(t);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TeklifSartTanim t)
    {
        // The message tells the user that past quotations using this term are not affected. Any
        // answer other than Yes returns without deleting.
        if (Mesaj.Goster(this, $"“{t.Metin}” şartı silinsin mi?\n(Bu şartı kullanan geçmiş teklifler etkilenmez.)", "CyvoDor",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
            != System.Windows.Forms.DialogResult.Yes) return;
        TeklifServis.SartTanimSil(t.Id, t.Metin);
        Yenile();
    }
}
