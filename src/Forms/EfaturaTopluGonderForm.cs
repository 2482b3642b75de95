using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Toplu e-Fatura / e-Arşiv gönderimi: seçilen faturalar sırayla gönderilir, her birinin sonucu
/// listede görünür. Durdur ile kalanlar gönderilmez.
/// </summary>
public sealed class EfaturaTopluGonderForm : TopluGonderForm
{
    private readonly List<FaturaBaslik> _faturalar;

    public EfaturaTopluGonderForm(List<FaturaBaslik> faturalar)
        : base("CyvoDor — Toplu E-Fatura Gönderimi", $"Toplu Gönderim — {faturalar.Count} fatura", 820,
            new[] { ("Fatura No", 16), ("Ünvan", 34), ("Tutar", 14), ("Sonuç", 36) },
            faturalar.Select(f => new object[] { f.FatNo, f.Unvani, f.GToplam.ToString("N2") }),
            "Durduruluyor — sürmekte olan gönderim bitince duracak…")
    {
        _faturalar = faturalar;
    }

    protected override string SatirDurumu(int i) => $"{i + 1}/{_faturalar.Count} — {_faturalar[i].FatNo} gönderiliyor…";

    protected override string SatirGonder(int i)
    {
        Izgara.Rows[i].Cells[3].Value = "Gönderiliyor…";
        // Mailbox errors are handled the same way as a single send (asks and retries once).
        EfaturaGonderSonucBaslik s = EfaturaPkYenileme.Gonder(this, _faturalar[i].FatId);
        Izgara.Rows[i].Cells[0].Value = s.FatNo;
        return (s.EDevletDurum == 1 ? "e-Fatura" : "e-Arşiv") + " gönderildi" + (s.TestModu ? " (TEST)" : "");
    }
}
