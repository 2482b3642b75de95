/*
 * Lists stock agreements per account, filtered by record status and search text, and lets the user
 * add, edit, copy and delete them. The overridden flags turn those actions on and name the log
 * source and the table and key used for undo. Getir loads the list for the selected status from
 * StokAnlasmaServis and filters it in memory. SatirDegerleri turns each agreement into display
 * text, and HucreRengi colours cells by reading that same text back. Add, edit and copy all open
 * StokAnlasmaKartForm as a modal dialog, and delete asks for confirmation before calling the
 * service.
 */
using Syncfusion.WinForms.DataGrid;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Cari bazlı stok sözleşmesi listesi. Bitiş tarihi geçmiş anlaşmalar kırmızı.
/// </summary>
public sealed class StokAnlasmaListForm : BaseListForm<StokAnlasma>
{
    protected override string EkranBaslik => "Cari Stok Anlaşmaları";
    protected override string AramaIpucu => "Cari, anlaşma no ya da açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "STOK_ANLASMA";
    /// <summary>
    /// Log entries for a row are keyed by the agreement Id.
    /// </summary>
    protected override int LogKayitId(StokAnlasma a) => a.Id;
    /// <summary>
    /// Table name and key column handed to the base class for undo.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("STOK_ANLASMA", "ANLASMAID");

    protected override void KolonlariKur()
    {
        Kol("tur", "Tür", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("carikodu", "Cari Kodu", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("cari", "Cari Ünvanı", 24, DataGridViewContentAlignment.MiddleLeft);
        Kol("altcari", "Alt Cari", 14, DataGridViewContentAlignment.MiddleLeft);
        Kol("no", "Anlaşma No", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("bas", "Başlangıç", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Bitiş", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("aktif", "Aktif", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("satir", "Stok Sayısı", 7, DataGridViewContentAlignment.MiddleRight);
        Kol("aciklama", "Açıklama", 18, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // The active column is green for "Evet" and grey for anything else.
        if (kolonAd == "aktif")
            return metin == "Evet" ? Color.FromArgb(22, 163, 74) : Color.FromArgb(148, 163, 184);
        // The end date is parsed with the same dd.MM.yyyy format SatirDegerleri writes; an empty
        // cell fails to parse and stays uncoloured, and because the check is strict, yesterday
        // turns red but today does not.
        if (kolonAd == "bit" && DateTime.TryParseExact(metin, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) && d < DateTime.Today)
            return Color.FromArgb(220, 38, 38);
        return null;
    }

    protected override IEnumerable<StokAnlasma> Getir(GridSorgu sorgu)
    {
        // The record status from the query picks the list; the search text is applied afterwards,
        // in memory.
        var liste = StokAnlasmaServis.Listele(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        // Case-insensitive substring match across account name, code, sub-account, agreement
        // number and description.
        return liste.Where(a => a.CariAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || a.CariKodu.Contains(q, StringComparison.OrdinalIgnoreCase)
            || a.AltCariAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || a.AnlasmaNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || a.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This order must follow KolonlariKur; missing start or end dates become empty strings, and
    /// Aktif becomes the "Evet"/"Hayır" text that HucreRengi checks.
    /// </summary>
    protected override object[] SatirDegerleri(StokAnlasma a) =>
    [
        a.AnlasmaTuru, a.CariKodu, a.CariAdi, a.AltCariAdi, a.AnlasmaNo,
        a.BTarih?.ToString("dd.MM.yyyy") ?? "", a.STarih?.ToString("dd.MM.yyyy") ?? "",
        a.Aktif ? "Evet" : "Hayır", a.SatirSayisi, a.Aciklama
    ];

    /// <summary>
    /// Example: three agreements, two active, with 4, 5 and 1 stock rows give "3 anlaşma · 2 aktif
    /// · 10 stok satırı".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<StokAnlasma> k) =>
        $"{k.Count} anlaşma · {k.Count(a => a.Aktif)} aktif · {k.Sum(a => a.SatirSayisi)} stok satırı";

    protected override string DosyaAdi() => "CariStokAnlasmalari";

    /// <summary>
    /// The first argument is the agreement to edit and the second is a source to copy; a new record
    /// passes both as null.
    /// </summary>
    protected override void YeniEkle() => KartAc(new StokAnlasmaKartForm(null, null));
    protected override void Duzenle(StokAnlasma a) => KartAc(new StokAnlasmaKartForm(a, null));
    protected override void Cogalt(StokAnlasma a) => KartAc(new StokAnlasmaKartForm(null, a));

    void KartAc(StokAnlasmaKartForm f)
    {
        // The dialog is disposed after it closes, and the list reloads only when it returns OK.
        using (f) { if (f.ShowDialog(this) == DialogResult.OK) Yenile(); }
    }

    protected override void SilKaydi(StokAnlasma a)
    {
        // In the deleted-records view, deleting is refused with a message.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu anlaşma zaten silinmiş."); return; }
        if (Mesaj.Goster(this, $"“{a.CariAdi}” carisinin {a.AnlasmaTuru} anlaşması ({a.AnlasmaNo}) silinsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list reloads only after a successful delete; if the service throws, its message is
        // shown in an error box and the list is left as it was.
        try { StokAnlasmaServis.Sil(a); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
