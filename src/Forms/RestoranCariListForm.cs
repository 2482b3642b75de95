/*
 * Lists member/account cards in a grid built on the shared list-form base, with an optional
 * balance column, a per-card transaction action and a statement (ekstre) view. Getir loads the
 * cards for the selected status. Only while the balance toggle is on does it fill Bakiye from a
 * separate balance lookup, and then it filters by the search text. SatirDegerleri turns each card
 * into row values in the column order set by KolonlariKur. Add, edit and delete go through dialogs
 * or service calls and then reload with Yenile. The statement dialog gets callbacks that route a
 * clicked row by its KAYNAKTIP to a receipt view or an edit form, and that delete only KASAMUH
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class RestoranCariListForm : BaseListForm<RestoranCari>
{
    protected override string EkranBaslik => "Üye / Cari Kartlar";
    protected override string AramaIpucu => "Kod, ünvan, GSM ya da kart no ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "CARIKART";
    protected override int LogKayitId(RestoranCari c) => c.Id;
    protected override (string, string)? GeriAlHedef => ("CARIKART", "CARIID");
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Ekstre";

    /// <summary>
    /// Flipped by BakiyeToggle; while false, Getir skips the balance query entirely and does not
    /// touch Bakiye.
    /// </summary>
    private bool _bakiyeAcik;

    /// <summary>
    /// Per-record extra action; passes this list form as the owner window to the static Islem.
    /// </summary>
    protected override IEnumerable<(string, Action<RestoranCari>)> EkIslemler =>
        new (string, Action<RestoranCari>)[]
        {
            ("İşlem", c => Islem(this, c)),
        };

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar =>
        new (string, Action<PosButton>)[]
        {
            ("Bakiye Göster", BakiyeToggle),
        };

    /// <summary>
    /// Asks the user to pick an operation through a selection dialog titled "code — name". A null
    /// result (cancelled) ends here; otherwise the picked pair is passed to RestoranCariIslemForm.
    /// The statement dialog's callback in Detay also calls this, with that dialog as owner.
    /// </summary>
    private static void Islem(System.Windows.Forms.IWin32Window sahip, RestoranCari c)
    {
        string baslik = c.Kodu + " — " + c.Unvan;
        var secim = RestoranCariIslemSecDialog.Sec(sahip, baslik);
        if (secim is null) return;

        using var f = new RestoranCariIslemForm(c, secim.Value.Item1, secim.Value.Item2);
        f.ShowDialog(sahip);
    }

    /// <summary>
    /// SatirDegerleri returns its thirteen values in this same column order, so adding or moving a
    /// column here needs the same change there. Bakiye gets no format argument because it arrives
    /// already formatted as a string.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("kodu", "Kodu", 8);
        Kol("unvan", "Ünvan/Ad", 20);
        Kol("karttur", "Kart Türü", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("gsm", "GSM", 11);
        Kol("istel", "İş Tel", 11);
        Kol("adres", "Adres", 16);
        Kol("vd", "VD", 9);
        Kol("vdno", "VD No", 9);
        Kol("kartno", "Kart No", 9);
        Kol("klimiti", "Kredi Limiti", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("indoran", "İndirim %", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("hesapadi", "Muhasebe Hesabı", 14);
        Kol("bakiye", "Bakiye", 10, DataGridViewContentAlignment.MiddleRight);
    }

    protected override IEnumerable<RestoranCari> Getir(GridSorgu sorgu)
    {
        // Balances come from a separate query keyed by card Id. A card missing from that
        // dictionary gets 0m, so it shows 0,00 rather than a blank.
        var cariler = RestoranTanimServis.Cariler(sorgu.Durum);
        if (_bakiyeAcik)
        {
            try
            {
                var bakiyeler = RestoranTanimServis.CariBakiyeler();
                foreach (var c in cariler) c.Bakiye = bakiyeler.TryGetValue(c.Id, out var b) ? b : 0m;
            }
            catch { /* bakiye opsiyonel; hata bütün listeyi düşürmesin */ }
        }
        // The search text is trimmed first, and an empty result returns every loaded card.
        // Otherwise it does a case-insensitive substring match on code, name, GSM or card number;
        // for example "  05 " becomes "05" and matches any GSM containing 05.
        var q = sorgu.Arama.Trim();
        return string.IsNullOrEmpty(q) ? cariler
            : cariler.Where(c => c.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Unvan.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Gsm.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.KartNo.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    // Ham kart türü kodları Türkçe etiketle gösterilir; eşleşmeyen değer olduğu gibi kalır.
    private static readonly Dictionary<string, string> KartTuruGosterim = new()
        { ["SATIS"] = "Satış", ["ODENMEZ"] = "Ödenmez", ["PERSONEL"] = "Personel" };

    /// <summary>
    /// Unknown card type codes are shown raw. Bakiye is formatted N2 with the Tr culture, and a
    /// null balance (toggle off) gives an empty cell.
    /// </summary>
    protected override object?[] SatirDegerleri(RestoranCari c) => new object?[]
    {
        c.Kodu, c.Unvan, KartTuruGosterim.GetValueOrDefault(c.KartTuru, c.KartTuru), c.Gsm, c.IsTel, c.Adres, c.Vd, c.VdNo, c.KartNo,
        c.Klimiti, c.IndOran, c.HesapAdi,
        c.Bakiye.HasValue ? c.Bakiye.Value.ToString("N2", Tr) : ""
    };

    protected override string OzetMetni(IReadOnlyList<RestoranCari> k) => $"{k.Count} cari kart";
    protected override string DosyaAdi() => "UyeCariKartlar";

    protected override void YeniEkle()
    {
        using var f = new RestoranCariKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(RestoranCari c)
    {
        using var f = new RestoranCariKartForm(c);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// Blocked when the grid is showing deleted records, or when the user lacks full authority.
    /// Deletion happens only after a Yes confirmation, and then the list reloads.
    /// </summary>
    protected override void SilKaydi(RestoranCari c)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Cari kart silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"“{c.Kodu} — {c.Unvan}” cari kartı silinsin mi?\n(Kayıt gizlenir, fiziksel silinmez.)",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RestoranTanimServis.CariSil(c.Id, c.Unvan);
        Yenile();
    }

    /// <summary>
    /// Opens the statement for one card. The loader delegate re-queries CariEkstre for each date
    /// range, the row callbacks capture this card, and BORC and ALACAK are passed as the last
    /// argument.
    /// </summary>
    protected override void Detay(RestoranCari c)
    {
        EkstreDialog.Goster(
            this,
            "Cari Ekstresi",
            c.Kodu + " — " + c.Unvan,
            EkstreKaynak(),
            (t1, t2) => RestoranTanimServis.CariEkstre(c.Id, t1, t2),
            (sahip, satir) => EkstreSatirAc(sahip, c, satir),
            "Detay / Düzelt",
            null,
            "",
            EkstreSatirSil,
            sahip => Islem(sahip, c),
            new[] { "BORC", "ALACAK" });
    }

    /// <summary>
    /// A missing column or a DBNull gives 0, so a row with no KAYNAKID counts as having no source
    /// and the callers return early for it.
    /// </summary>
    private static int SatirTam(System.Data.DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? Convert.ToInt32(r[kolon]) : 0;

    /// <summary>
    /// Same tolerance as SatirTam: a missing column or a DBNull gives "", and other values are
    /// trimmed.
    /// </summary>
    private static string SatirStr(System.Data.DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value
            ? Convert.ToString(r[kolon])!.Trim() : "";

    /// <summary>
    /// Routes by KAYNAKTIP, ignoring case: TUKETIMFIS and ADISYON open the matching item list, and
    /// KASAMUH opens the edit form. A source id of zero or less returns silently. Any other type
    /// only shows an information message.
    /// </summary>
    private static void EkstreSatirAc(System.Windows.Forms.Form sahip, RestoranCari c, System.Data.DataRow satir)
    {
        var tip = SatirStr(satir, "KAYNAKTIP");
        var kaynakId = SatirTam(satir, "KAYNAKID");
        if (tip.Equals("TUKETIMFIS", StringComparison.OrdinalIgnoreCase))
        {
            if (kaynakId > 0) FisUrunleriDialog.Goster(sahip, kaynakId);
            return;
        }
        if (tip.Equals("ADISYON", StringComparison.OrdinalIgnoreCase))
        {
            if (kaynakId > 0) FisUrunleriDialog.GosterAdisyon(sahip, kaynakId);
            return;
        }
        if (tip.Equals("KASAMUH", StringComparison.OrdinalIgnoreCase))
        {
            if (kaynakId <= 0) return;
            if (!Auth.Oturum.Yetki.TamYetki)
            { Mesaj.Goster(sahip, "İşlem düzeltme yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Reloads the entry by id instead of using the row's values; a null means the entry no
            // longer exists, so the user is asked to refresh.
            var kayit = RestoranTanimServis.KasamuhGetir(kaynakId);
            if (kayit == null)
            { Mesaj.Goster(sahip, "İşlem bulunamadı (silinmiş olabilir) — listeyi yenileyin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            using var f = new RestoranCariIslemForm(c, kayit);
            f.ShowDialog(sahip);
            return;
        }
        Mesaj.Goster(sahip, "Bu satır için detay yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Only KASAMUH rows can be deleted, and only with a positive id, full authority and a Yes
    /// confirmation. A service failure is shown as an error message instead of propagating to the
    /// statement dialog.
    /// </summary>
    private static void EkstreSatirSil(System.Windows.Forms.Form sahip, System.Data.DataRow satir)
    {
        var tip = SatirStr(satir, "KAYNAKTIP");
        var kaynakId = SatirTam(satir, "KAYNAKID");
        if (!tip.Equals("KASAMUH", StringComparison.OrdinalIgnoreCase))
        {
            Mesaj.Goster(sahip, "Bu satır buradan silinemez — yalnız elle girilen işlemler (Nakit/KK Tahsilat-Ödeme, Dekont) silinebilir.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (kaynakId <= 0) return;
        if (!Auth.Oturum.Yetki.TamYetki)
        { Mesaj.Goster(sahip, "İşlem silme yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The confirmation names the row by its FISTURADI text, falling back to "İşlem" when that
        // is empty.
        var kod = SatirStr(satir, "FISTURADI");
        if (Mesaj.Goster(sahip, (kod.Length > 0 ? kod : "İşlem") + " KALICI OLARAK silinsin mi?\n\nBu işlem GERİ ALINAMAZ (KASAMUH'ta pasifleştirme yoktur, doğrudan silinir).",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try { RestoranTanimServis.KasamuhSil(kaynakId); }
        catch (Exception ex)
        {
            Mesaj.Goster(sahip, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Describes the statement grid by result column name, from TARIH to BAKIYE; the three money
    /// columns are numeric with N2 formatting.
    /// </summary>
    private static RaporVeriKaynak EkstreKaynak() => new()
    {
        Anahtar = "RESTORAN_CARI_EKSTRE",
        Baslik = "Cari Ekstresi",
        Alanlar =
        {
            new RaporAlan { Ad = "TARIH", Baslik = "Tarih", Agirlik = 9, Fmt = "dd.MM.yyyy" },
            new RaporAlan { Ad = "BELGENO", Baslik = "Belge", Agirlik = 10 },
            new RaporAlan { Ad = "FISTURADI", Baslik = "Fiş Türü", Agirlik = 12 },
            new RaporAlan { Ad = "ACIKLAMA", Baslik = "Açıklama", Agirlik = 24 },
            new RaporAlan { Ad = "BORC", Baslik = "Borç", Agirlik = 10, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "ALACAK", Baslik = "Alacak", Agirlik = 10, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "BAKIYE", Baslik = "Bakiye", Agirlik = 11, Sayisal = true, Fmt = "N2" }
        }
    };

    /// <summary>
    /// Besides the label, it swaps the button's colour pair between the theme's success colours and
    /// a fixed RGB pair. Invalidate repaints the custom button, and Yenile re-runs Getir so the
    /// balance query runs or is skipped.
    /// </summary>
    private void BakiyeToggle(PosButton b)
    {
        _bakiyeAcik = !_bakiyeAcik;
        b.Text = _bakiyeAcik ? "✓ Bakiye Açık" : "Bakiye Göster";
        b.Renk = _bakiyeAcik ? UiTema.Basari : Color.FromArgb(0xD9, 0x77, 0x06);
        b.RenkAlt = _bakiyeAcik ? UiTema.BasariKoyu : Color.FromArgb(0x92, 0x40, 0x0E);
        b.Invalidate();
        Yenile();
    }
}
