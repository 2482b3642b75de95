/*
 * Lists production recipes (bills of materials) by overriding the hooks of BaseListForm: it
 * defines the grid columns, loads recipes for the selected status, narrows them by the search
 * text, and maps each recipe to one row of cell values. Add, edit and duplicate each open
 * UretimReceteKartForm as a modal dialog and reload the list only when it closes with OK. Delete
 * and the extra cost-refresh button each ask for confirmation, call UretimServis, and then reload.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Üretim reçeteleri (BOM) — bloklu liste standardı.</summary>
public sealed class UretimReceteListForm : BaseListForm<UretimRecete>
{
    protected override string EkranBaslik => "Üretim Reçeteleri";
    protected override string AramaIpucu => "Reçete ya da mamul adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "URETIMRECETE";
    protected override int LogKayitId(UretimRecete r) => r.Id;
    protected override (string, string)? GeriAlHedef => ("URETIMRECETE", "URETIMRECETEID");

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar
    {
        get
        {
            // Each tuple is a button caption and its click handler; the handler ignores the
            // PosButton it receives.
            yield return ("Maliyet Güncelle", _ => MaliyetGuncelle());
        }
    }

    protected override void KolonlariKur()
    {
        Kol("recete", "Reçete Adı", 20, DataGridViewContentAlignment.MiddleLeft);
        Kol("mamul", "Üretilecek Mamul", 22, DataGridViewContentAlignment.MiddleLeft);
        Kol("barkod", "Barkod", 11, DataGridViewContentAlignment.MiddleLeft);
        // The optional last argument is a .NET numeric format: N2 shows two decimals, N4 four
        // decimals for unit cost, and N1 one decimal for the profit percentage.
        Kol("carpan", "1 Reçete = Mamul", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("birim", "Birim", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("satir", "Hammadde", 7, DataGridViewContentAlignment.MiddleRight);
        Kol("maliyet", "Reçete Maliyeti", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("bmaliyet", "Birim Maliyet", 10, DataGridViewContentAlignment.MiddleRight, "N4");
        Kol("sfiyat", "Satış Fiyatı (KDV hariç)", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("karyuzde", "Kâr %", 7, DataGridViewContentAlignment.MiddleRight, "N1");
        Kol("aciklama", "Açıklama", 14, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override System.Drawing.Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "karyuzde" && UretimUi.Sayi(metin, out var b) ? UretimUi.KarRengi(b) : null;

    protected override IEnumerable<UretimRecete> Getir(GridSorgu sorgu)
    {
        var liste = UretimServis.Receteler(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // A search that is empty or only whitespace returns the full list for the selected status,
        // unfiltered.
        if (q.Length == 0)
        {
            return liste;
        }
        // Matches a case-insensitive substring of the recipe name, product name or barcode; for
        // example, "kek" matches a product named "Kek Tabanı".
        return liste.Where(r => r.ReceteAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                             || r.MamulAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                             || r.MamulBarkod.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The values must follow the order of the Kol calls in KolonlariKur, with eleven values for
    /// eleven columns. A sales price of zero or less becomes null, so that cell is left blank
    /// rather than showing 0.
    /// </summary>
    protected override object?[] SatirDegerleri(UretimRecete r) => new object?[]
    {
        r.ReceteAdi, r.MamulAdi, r.MamulBarkod, r.Carpan, r.MamulBirim,
        r.SatirSayisi, r.Maliyet, r.BirimMaliyet,
        r.SatisFiyat > 0 ? (object)r.SatisFiyat : null,
        r.KarYuzde, r.Aciklama
    };

    protected override string OzetMetni(IReadOnlyList<UretimRecete> k) => $"{k.Count} reçete";
    protected override string DosyaAdi() => "UretimReceteleri";

    protected override void YeniEkle()
    {
        // Passing null opens the card for a new, empty recipe.
        using var f = new UretimReceteKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) { Yenile(); }
    }

    protected override void Duzenle(UretimRecete r)
    {
        using var f = new UretimReceteKartForm(r);
        if (f.ShowDialog(this) == DialogResult.OK) { Yenile(); }
    }

    protected override void Cogalt(UretimRecete r)
    {
        // Aynı reçetenin şablonundan yeni kayıt — tüm reçeteleri baştan girmek gerekmiyor.
        using var f = new UretimReceteKartForm(null, kopyaKaynak: r);
        if (f.ShowDialog(this) == DialogResult.OK) { Yenile(); }
    }

    /// <summary>Reçete yalnızca tam yetkili kullanıcı tarafından, onay alınarak silinir;
    /// geçmiş üretim fişleri etkilenmez.</summary>
    protected override void SilKaydi(UretimRecete r)
    {
        // Tests the list's status filter, not the row itself: while deleted records are being
        // viewed, deletion is refused with a notice.
        if (SeciliDurum == KayitDurum.Silinen)
        {
            Bilgi("Bu reçete zaten silinmiş.");
            return;
        }
        // Users without full authority get a warning and the recipe is left unchanged.
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Reçete silme yetkiniz yok.", "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this,
                "“" + r.ReceteAdi + "” reçetesi silinsin mi?\n(Geçmiş üretim fişleri etkilenmez.)",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // Runs only after the Yes answer; the list is then reloaded so the grid reflects the
        // deletion.
        UretimServis.ReceteSil(r.Id, r.ReceteAdi);
        Yenile();
    }

    /// <summary>Hammadde maliyetini reçete kaydı anındaki kopyadan güncel
    /// stok kartı maliyetine çeker; reçete maliyetleri yeniden hesaplanır.</summary>
    private void MaliyetGuncelle()
    {
        if (Mesaj.Goster(this,
                "Tüm aktif reçetelerdeki hammadde birim maliyetleri stok kartlarındaki GÜNCEL maliyetle " +
                "(Maliyet, yoksa Alış Fiyatı) yenilenecek ve reçete maliyetleri yeniden hesaplanacak.\n\nDevam edilsin mi?",
                "Maliyet Güncelle", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        try
        {
            // The service call runs synchronously, so a wait cursor is shown during it. The cursor
            // is cleared on both the success path and the error path, so it is not left on after
            // an exception.
            UseWaitCursor = true;
            // Returns the number of recipes whose cost was recalculated; this number appears in
            // the confirmation message.
            var adet = UretimServis.MaliyetleriGuncelle();
            UseWaitCursor = false;
            // Reloads before showing the message, so the grid already shows the new costs when the
            // user reads it.
            Yenile();
            Mesaj.Bilgi(this, $"{adet} reçetenin maliyeti güncellendi.", "CyvoDor");
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Mesaj.Goster(this, "Maliyet güncellenemedi:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
