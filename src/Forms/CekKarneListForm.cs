/*
 * Shows check books in a searchable grid by filling in the hooks of BaseListForm. Getir loads rows
 * for the selected status from CekKarneServis and filters them by the search text. SatirDegerleri
 * turns each row into cell values in the same order as the columns that KolonlariKur declares. Add
 * and edit open CekKarneKartForm and reload the list when it returns OK. Delete is guarded by
 * status, permission and a confirmation before it calls the service.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class CekKarneListForm : BaseListForm<CekKarneSatir>
{
    protected override string EkranBaslik => "Çek Karnesi";
    protected override string AramaIpucu => "Banka, şube veya seri ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "CEKKARNESI";
    protected override int LogKayitId(CekKarneSatir k) => k.KarneId;

    protected override void KolonlariKur()
    {
        Kol("hesap", "Banka Hesabı", 20);
        Kol("banka", "Bankası", 14);
        Kol("sube", "Şube", 12);
        Kol("teslim", "Teslim Tarihi", 10, hiz: DataGridViewContentAlignment.MiddleRight);
        Kol("miktar", "Miktar", 7, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "0");
        Kol("seri", "Seri", 7, hiz: DataGridViewContentAlignment.MiddleRight);
        Kol("ilkno", "İlk No", 10, hiz: DataGridViewContentAlignment.MiddleRight);
        Kol("sonno", "Son No", 10, hiz: DataGridViewContentAlignment.MiddleRight);
        Kol("kullanilan", "Kullanılan", 10, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "0");
        Kol("iptaliade", "Diğer (İptal-İade)", 12, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "0");
        Kol("kalan", "Kalan", 8, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "0");
    }

    protected override IEnumerable<CekKarneSatir> Getir(GridSorgu sorgu)
    {
        var liste = CekKarneServis.Listele(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // A blank or all-space search returns the service list unfiltered.
        if (q.Length == 0) return liste;
        // Matches the trimmed text, ignoring case, against account name, bank, branch or series,
        // so "abc" finds a branch named "ABC Merkez".
        return liste.Where(k => k.BankaHesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || k.BankaAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || k.BankaSube.Contains(q, StringComparison.OrdinalIgnoreCase)
            || k.Seri.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(CekKarneSatir k) =>
    [
        (k.BankaHesapKodu + " : " + k.BankaHesapAdi).Trim(' ', ':'),
        k.BankaAdi,
        k.BankaSube,
        k.TeslimTarihi?.ToString("dd.MM.yyyy") ?? "",
        (decimal)k.Miktar,
        k.Seri,
        k.IlkNo,
        k.SonNo,
        (decimal)k.Kullanilan,
        (decimal)k.IptalIade,
        (decimal)k.Kalan,
    ];

    /// <summary>
    /// For example, two books with Miktar 25 and 50 and Kalan 10 and 40 give "2 karne · 75 çek · 50
    /// kalan".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<CekKarneSatir> k)
        => $"{k.Count} karne · {k.Sum(x => x.Miktar)} çek · {k.Sum(x => x.Kalan)} kalan";

    protected override string DosyaAdi() => "CekKarnesi";

    protected override void YeniEkle()
    {
        // Id 0 opens an empty card for a new book.
        using var f = new CekKarneKartForm(0);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(CekKarneSatir k)
    {
        using var f = new CekKarneKartForm(k.KarneId);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(CekKarneSatir k)
    {
        // Deletion is refused in the deleted-records view, refused without full authority and
        // skipped unless the user answers Yes; service errors are shown rather than thrown.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Çek karnesi silme yetkiniz yok.", icon: MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"\"{k.Seri} {k.IlkNo}-{k.SonNo}\" karnesi silinsin mi?",
                icon: MessageBoxIcon.Question, botonlar: MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try { CekKarneServis.Sil(k); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, icon: MessageBoxIcon.Error); }
    }
}
