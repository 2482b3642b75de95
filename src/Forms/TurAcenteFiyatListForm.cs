/*
 * Lists the price tariffs of the agency given at construction and lets the user add, edit and
 * delete them. Getir reloads the agency's full list from TurAcenteFiyatServis each time and
 * filters it by program name in memory. Adding and editing open TurAcenteFiyatKartForm as a dialog
 * and refresh the grid only when it returns OK. Deleting asks for confirmation first.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
///  📈 Acenta Fiyat Tarifesi — Program'lara göre acenta fiyatları, <see cref="TurAcenteFiyatKartForm"/> ile düzenlenir.
/// </summary>
public sealed class TurAcenteFiyatListForm : BaseListForm<TurAcenteFiyat>
{
    /// <summary>
    /// Every load, card form and delete is scoped to this agency id.
    /// </summary>
    private readonly int _acentaId;
    private readonly string _acentaUnvani;

    public TurAcenteFiyatListForm(int acentaId, string acentaUnvani)
    {
        _acentaId = acentaId;
        _acentaUnvani = acentaUnvani;
    }

    protected override string EkranBaslik => "Fiyat Tarifesi — " + _acentaUnvani;
    protected override string AramaIpucu => "Program ara…";
    protected override bool DurumSekmeleriVar => false;
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    protected override void KolonlariKur()
    {
        Kol("programAdi", "Program", 22, DataGridViewContentAlignment.MiddleLeft);
        Kol("baslangic", "Başlangıç", 12, DataGridViewContentAlignment.MiddleCenter);
        Kol("bitis", "Bitiş", 12, DataGridViewContentAlignment.MiddleCenter);
        // Price columns use two-decimal number format.
        Kol("kisiFiyat", "Kişi Fiyatı", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dblFiyat", "Çift Fiyatı", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("cckFiyat", "Çck Fiyatı", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ekFiyat", "Ek Fiyat", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("doviz", "Döviz", 7, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<TurAcenteFiyat> Getir(GridSorgu sorgu)
    {
        List<TurAcenteFiyat> liste = TurAcenteFiyatServis.Fiyatlar(_acentaId);
        string q = sorgu.Arama.Trim();
        // A blank or whitespace-only search returns every tariff; otherwise it keeps program names
        // containing the text, ignoring case.
        return q.Length == 0 ? liste : liste.Where(f => f.ProgramAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Values follow the column order in KolonlariKur; a missing start or end date is shown as an
    /// empty cell.
    /// </summary>
    protected override object?[] SatirDegerleri(TurAcenteFiyat f)
        => [f.ProgramAdi, f.Baslangic?.ToString("dd.MM.yyyy") ?? "", f.Bitis?.ToString("dd.MM.yyyy") ?? "",
            f.KisiFiyat, f.DblFiyat, f.CckFiyat, f.EkFiyat, f.Doviz];

    protected override string OzetMetni(IReadOnlyList<TurAcenteFiyat> k) => $"{k.Count} fiyat tarifesi";
    protected override string DosyaAdi() => "TurAcenteFiyatTarifesi";

    protected override void YeniEkle()
    {
        // Passing null opens the card form for a new tariff.
        using var form = new TurAcenteFiyatKartForm(_acentaId, null);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurAcenteFiyat fiyat)
    {
        using var form = new TurAcenteFiyatKartForm(_acentaId, fiyat);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurAcenteFiyat fiyat)
    {
        if (Mesaj.Goster(this, "\"" + fiyat.ProgramAdi + "\" fiyat tarifesi kalıcı olarak silinsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The agency id is passed along with the tariff id, and the grid is reloaded afterwards.
        TurAcenteFiyatServis.FiyatSil(fiyat.Id, _acentaId);
        Yenile();
    }
}
