/*
 * Lists tour programs in a base grid form. Getir loads programs for the chosen status and filters
 * them by the search text. SatirDegerleri returns one row in the same order as the nine columns
 * from KolonlariKur. Adding and editing open TurProgramKartForm as a modal dialog and reload the
 * list on OK. Deleting checks the status view and permission, then asks for confirmation before
 * calling the service.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tur programları listesi.</summary>
public sealed class TurProgramListForm : BaseListForm<TurProgram>
{
    protected override string EkranBaslik => "Tur Programları";
    protected override string AramaIpucu => "Program adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "T_PROGRAMLAR";
    protected override int LogKayitId(TurProgram p) => p.Id;
    protected override (string, string)? GeriAlHedef => ("T_PROGRAMLAR", "PROGRAMID");

    protected override void KolonlariKur()
    {
        // Each column's position must match the order of the values in SatirDegerleri; "N2" shows
        // prices with two decimals.
        Kol("programKodu", "Kod", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("programAdi", "Program Adı", 24, DataGridViewContentAlignment.MiddleLeft);
        Kol("zamanTuru", "Zaman", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("acentaFiyati", "Acenta Fiyatı", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("munferitFiyati", "Münferit Fiyatı", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("acentaCckFiyati", "Acenta Çck", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("munferitCckFiyati", "Münferit Çck", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dvz", "Döviz", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("gelirHesapAdi", "Gelir Hesabı", 16, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<TurProgram> Getir(GridSorgu sorgu)
    {
        var liste = TurProgramServis.Programlar(sorgu.Durum);
        // Filtering happens in memory after loading every program of that status. A blank or
        // whitespace-only search returns the whole list; otherwise the name or code must contain
        // the text, ignoring case.
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste
            : liste.Where(p => p.ProgramAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || p.ProgramKodu.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(TurProgram p) =>
        [p.ProgramKodu, p.ProgramAdi, p.ZamanTuru, p.AcentaFiyati, p.MunferitFiyati,
         p.AcentaCckFiyati, p.MunferitCckFiyati, p.Dvz, p.GelirHesapAdi];

    protected override string OzetMetni(IReadOnlyList<TurProgram> k) => $"{k.Count} program";
    protected override string DosyaAdi() => "TurProgramlari";

    protected override void YeniEkle()
    {
        // The dialog is disposed once it closes, and the list reloads only when it returns OK.
        using var f = new TurProgramKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurProgram p)
    {
        using var f = new TurProgramKartForm(p);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurProgram p)
    {
        // Three gates in order: the deleted view is refused, then users without full permission,
        // then anything but a Yes answer.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Program silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"\"{p.ProgramAdi}\" programı silinsin mi?", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list reloads after deletion so the removed program drops out of the current status
        // view.
        TurProgramServis.ProgramSil(p.Id, p.ProgramAdi);
        Yenile();
    }

    public TurProgramListForm() { }
}
