/*
 * Lists the technical-service staff in a grid and allows them to be added, edited and deleted.
 * Getir fetches the staff for the selected status and applies the search text, and SatirDegerleri
 * turns each record into one row whose cells follow the column order set up in KolonlariKur. Add
 * and edit open ServisGorevliKartForm and reload only when it returns OK. Delete asks for
 * confirmation, then calls TeknikServisServis.GorevliSil and reloads.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Teknik servis görevlileri.</summary>
public sealed class ServisGorevliListForm : BaseListForm<ServisGorevli>
{
    protected override string EkranBaslik => "Servis Görevlileri";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string? LogKaynak => "SERVISGOREVLI";
    protected override int LogKayitId(ServisGorevli g) => g.Id;
    protected override (string, string)? GeriAlHedef => ("SERVISGOREVLI", "SERVISGOREVLIID");

    protected override void KolonlariKur()
    {
        Kol("ad", "Ad Soyad", 18);
        Kol("gorev", "Görevi", 12);
        Kol("tel", "Telefon", 11);
        Kol("tel2", "Telefon 2", 11);
        Kol("giris", "İşe Giriş", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("cikis", "İşten Ayrılış", 9, DataGridViewContentAlignment.MiddleCenter);
        // "N2" applies because SatirDegerleri passes PrimOran as a number rather than text.
        Kol("prim", "Prim %", 7, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("acik", "Açıklama", 20);
    }

    protected override IEnumerable<ServisGorevli> Getir(GridSorgu sorgu)
    {
        var liste = TeknikServisServis.Gorevliler(sorgu.Durum);
        var ara = sorgu.Arama.Trim();
        // An empty search returns the whole list. Name and role match without regard to case
        // ("ali" finds "Ali Veli"), but phone matching is case-sensitive.
        return ara.Length == 0
            ? liste
            : liste.Where(g => g.AdSoyad.Contains(ara, StringComparison.OrdinalIgnoreCase) || g.Telefon.Contains(ara) ||
                               g.Gorevi.Contains(ara, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The eight values must stay in the same order as the eight columns in KolonlariKur.
    /// </summary>
    protected override object[] SatirDegerleri(ServisGorevli g) =>
    [
        g.AdSoyad, g.Gorevi, g.Telefon, g.Telefon2,
        g.IseGiris?.ToString("dd.MM.yyyy") ?? "",
        g.IstenAyrilis?.ToString("dd.MM.yyyy") ?? "",
        g.PrimOran, g.Aciklama
    ];

    protected override void YeniEkle()
    {
        using var f = new ServisGorevliKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(ServisGorevli g)
    {
        using var f = new ServisGorevliKartForm(g);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(ServisGorevli g)
    {
        // Deleting is blocked while the grid is showing records already marked as deleted.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        // Anything other than Yes leaves the record untouched.
        if (Mesaj.Goster(this, "“" + g.AdSoyad + "” silinsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TeknikServisServis.GorevliSil(g.Id, g.AdSoyad);
        Yenile();
    }
}
