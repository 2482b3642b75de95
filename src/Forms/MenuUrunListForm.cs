/*
 * Lists the food and beverage menu products and opens the dialogs that edit them or update them in
 * bulk. Getir loads products from RestoranTanimServis for the chosen record state and filters them
 * by code, name or group. SatirDegerleri turns each product into a twelve-value row. Add, edit and
 * bulk update each open a dialog, and Yenile runs only when that dialog returns OK. Deletion is
 * refused in the deleted view and for users without full authority, and it needs confirmation.
 */
namespace ElmeMex.Masaustu.Forms;

using Common;
using Satis;

/// <summary>Yiyecek İçecek Menüsü listesi (STOK).</summary>
public sealed class MenuUrunListForm : BaseListForm<MenuUrunKart>
{
    protected override string EkranBaslik => "Yiyecek İçecek Menüsü";
    protected override string AramaIpucu => "Kod, ürün adı ya da grup ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "STOK";
    protected override int LogKayitId(MenuUrunKart u) => u.Id;
    protected override (string, string)? GeriAlHedef => ("STOK", "STOKID");

    static string PosTuruMetin(string kod) => kod switch
    {
        "1" => "Yiyecek",
        "2" => "İçecek",
        "3" => "Diğer",
        "4" => "Muhtelif",
        _ => "",
    };

    /// <summary>
    /// Adds one extra command, Toplu Güncelle…, which runs TopluGuncelle.
    /// </summary>
    protected override IEnumerable<(string, Action)> SagTikEkleri =>
    [
        ("Toplu Güncelle…", TopluGuncelle),
    ];

    /// <summary>
    /// Refuses, in this order, a user without full authority, the deleted view and an empty visible
    /// list. It then passes both the selected and the visible records to the dialog.
    /// </summary>
    void TopluGuncelle()
    {
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Uyari(this, "Toplu güncelleme için tam yetki gerekir.");
            return;
        }
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Silinen kayıtlar toplu güncellenemez."); return; }
        var gorunen = GorunenKayitlar;
        if (gorunen.Count == 0) { Bilgi("Listede kayıt yok."); return; }
        using var f = new MenuUrunTopluGuncelleDialog(SeciliKayitlar, gorunen);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void KolonlariKur()
    {
        Kol("kodu", "Kodu", 12);
        Kol("adi", "Ürün Adı", 26);
        Kol("grup", "Grup", 18);
        // N2 formats the price with two decimal places.
        Kol("fiyat", "Fiyat", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("fiyat2", "Fiyat 2", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("doviz2", "Döviz 2", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("fiyat3", "Fiyat 3", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("doviz3", "Döviz 3", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("yarim", "0,5 Fiyatı", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("duble", "Duble Fiyatı", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("posturu", "Pos Türü", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("yazici", "1.Sip Yazıcı", 14);
    }

    /// <summary>
    /// Uses the same trimmed, case-insensitive search as the group list, but it also matches the
    /// group name, so typing a group name lists all of that group's products.
    /// </summary>
    protected override IEnumerable<MenuUrunKart> Getir(GridSorgu sorgu)
    {
        var liste = RestoranTanimServis.MenuUrunleri(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste
            : liste.Where(u => u.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || u.Adi.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || u.GrupAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Twelve values, in the order of the columns from KolonlariKur. The Pos type code is shown as
    /// its label.
    /// </summary>
    protected override object?[] SatirDegerleri(MenuUrunKart u) =>
        [u.Kodu, u.Adi, u.GrupAdi, u.Fiyat, u.Fiyat2, u.Doviz2, u.Fiyat3, u.Doviz3,
         u.YarimFiyat, u.DubleFiyat, PosTuruMetin(u.PosTuru), u.SipYazici1Adi];

    protected override string OzetMetni(IReadOnlyList<MenuUrunKart> k) => $"{k.Count} menü ürünü";
    protected override string DosyaAdi() => "YiyecekIcecekMenusu";

    protected override void YeniEkle()
    {
        using var f = new MenuUrunKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// The card is opened with a fresh record from MenuUrunDetayGetir rather than the grid row. A
    /// null result ends with a notice and no dialog.
    /// </summary>
    protected override void Duzenle(MenuUrunKart u)
    {
        var k = RestoranTanimServis.MenuUrunDetayGetir(u.Id);
        if (k is null) { Bilgi("Ürün bulunamadı (silinmiş olabilir)."); return; }
        using var f = new MenuUrunKartForm(k);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(MenuUrunKart u)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Menü ürünü silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK,
                         MessageBoxIcon.Warning);
            return;
        }
        // The confirmation shows both code and name. Only Yes goes on to MenuUrunSil and Yenile.
        if (Mesaj.Goster(this, $"“{u.Kodu} — {u.Adi}” silinsin mi?", "CyvoDor",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RestoranTanimServis.MenuUrunSil(u.Id, u.Adi);
        Yenile();
    }
}
