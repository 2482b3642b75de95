/*
 * Turns a service form into a sales invoice draft and links the two once the invoice is saved.
 * Parts with a stock card and a positive quantity become invoice lines, and the form's customer
 * fields become the invoice header. The draft opens in the invoice card form, which does the
 * saving. Only a confirmed save with a new invoice id leads to
 * `TeknikServisServis.FormFaturaBagla` and an update of the form's `FatId`.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

internal static class ServisFatura
{
    /// <summary>Bir servis formunu satış faturasına aktarır (yazdırma değil). Stoklu parçalar fatura kalemi olur;
    /// fiyat/KDV/iskonto satırdan gelir. Stoksuz işçilik satırları aktarılamaz, sayılıp uyarıda bildirilir.
    /// Fatura kaydedilince form ile fatura birbirine bağlanır.</summary>
    public static bool Kes(IWin32Window? sahip, ServisFormKayit f)
    {
        // A form that already has an invoice id is refused, so a form is never invoiced twice. The
        // message shows the invoice number, or the id if the number is empty.
        if (f.FatId > 0)
        {
            Mesaj.Bilgi(sahip, "Bu forma zaten fatura kesilmiş (" + (f.FaturaNo.Length > 0 ? f.FaturaNo : "ID " + f.FatId) + ").", "CyvoDor");
            return false;
        }
        // Stocked rows with zero or negative quantity are dropped without notice. Stockless rows
        // are counted only when their total is non-zero, so empty labour rows add nothing to the
        // warning.
        var stoklu = f.Parcalar.Where(p => p.StokId > 0 && p.Miktar > 0).ToList();
        int stoksuz = f.Parcalar.Count(p => p.StokId <= 0 && p.Toplam != 0);
        if (stoklu.Count == 0)
        {
            Mesaj.Goster(sahip, "Formda faturalanacak stoklu parça satırı yok.\nİşçilik bedeli için bir hizmet stok kartı açıp satır olarak ekleyin.", "Fatura Kes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        var k = Oturum.Kullanici;
        // Example: a VAT-inclusive price of 118 at 18% VAT becomes 118 / 1.18 = 100.0000. Prices
        // are rounded to 4 decimals. Barkod fills both Barkod and Kodu, and an empty unit falls
        // back to "ADET".
        var kalemler = stoklu.Select(p => new FaturaKalem
        {
            StokId = p.StokId,
            Adi = p.Adi,
            Barkod = p.Barkod,
            Kodu = p.Barkod,
            Adet = p.Miktar,
            Birim = p.Birim.Length > 0 ? p.Birim : "ADET",
            KdvOran = p.Kdv,
            // KDV dahil fiyat, çift KDV olmaması için KDV'siz fiyata indirilir.
            KdvDahil = p.KdvDahil,
            BFiyat = p.KdvDahil && p.Kdv > 0 ? Math.Round(p.BFiyat / (1 + p.Kdv / 100m), 4) : p.BFiyat,
            SatirInd1 = p.IndYuzde,
            Aciklama = p.Aciklama
        }).ToList();
        // FisTurId 52 is the same value that SozlesmeListForm labels "Stok Satış". Branch and
        // warehouse come from the logged-in user.
        var baslik = new FaturaBaslik
        {
            Tur = -1,
            FisTurId = 52,
            HesapId = f.CariId,
            Unvani = f.Unvani,
            Adres1 = f.Adres,
            Vd = f.Vd,
            VdNo = f.VdNo,
            Aciklama = Kirp($"Servis Formu No {f.FormNo} {f.Marka} {f.Model}".Trim(), 100),
            SubeId = k.SubeId,
            DepoId = k.DepoId
        };
        string uyari = $"Servis Formu No {f.FormNo}'dan aktarıldı — {stoklu.Count} satır."
            + (stoksuz > 0 ? $" ({stoksuz} stoksuz işçilik satırı aktarılamadı — gerekirse elle ekleyin.)" : "");
        using var frm = new FaturaKartForm(satis: true, hazirKaynak: new HazirFaturaKaynak(baslik, kalemler, uyari));
        // Cancelling, or closing without a saved invoice id, leaves the form unlinked and returns
        // false.
        if (frm.ShowDialog(sahip) != DialogResult.OK || frm.SonFatId <= 0) return false;
        // The link is stored first and then mirrored into `f.FatId`, so a second call on the same
        // object hits the guard above.
        TeknikServisServis.FormFaturaBagla(f.Id, frm.SonFatId);
        f.FatId = frm.SonFatId;
        return true;
    }

    /// <summary>
    /// Cuts the string to at most n characters, for example to keep the description within 100.
    /// </summary>
    private static string Kirp(string s, int n) => s.Length <= n ? s : s[..n];
}
