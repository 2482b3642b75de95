/*
 * Lists the installed version recorded for each company and computer, as returned by
 * SurumTakipServis. Getir filters the rows in memory by the search text, SatirDegerleri formats
 * them for display, and both the summary and the cell colouring use Eski. Eski compares a parsed
 * version against a fixed target with System.Version.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Sürüm Takip — Firma/Bilgisayar bazlı kurulu CyvoDor sürümü [SURUMTAKIP]. Sürümü
/// eski olan (&lt;2.86) hücre kırmızı.
/// </summary>
public sealed class SurumTakipListForm : BaseListForm<SurumTakipSatir>
{
    protected override string EkranBaslik => "Sürüm Takip — Firma/Bilgisayar";
    protected override string AramaIpucu => "Firma kodu veya bilgisayar adı ara…";
    protected override bool DurumSekmeleriVar => false;

    protected override void KolonlariKur()
    {
        Kol("firmaid", "FirmaID", 8, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("firmakodu", "Firma Kodu", 12, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("bilgisayar", "Bilgisayar Adı", 18, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("versiyon", "Sürüm", 10, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("dbturu", "DB Türü", 10, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("ilkgorulme", "İlk Görülme", 16, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("songuncelleme", "Son Güncelleme", 16, DataGridViewContentAlignment.MiddleCenter, null, null, false);
    }

    protected override IEnumerable<SurumTakipSatir> Getir(GridSorgu sorgu)
    {
        var kayitlar = SurumTakipServis.Listele();
        // An empty or whitespace-only search returns every record.
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? kayitlar
            : kayitlar.Where(s => s.FirmaKodu.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                               || s.BilgisayarAdi.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(SurumTakipSatir s) => new object[]
    {
        s.FirmaId.ToString(), s.FirmaKodu, s.BilgisayarAdi, s.Versiyon,
        s.DbTuru switch { 0 => "Yerel", 1 => "Merkez", _ => "—" },
        s.IlkGorulme.ToString("dd.MM.yyyy HH:mm"), s.SonGuncelleme.ToString("dd.MM.yyyy HH:mm")
    };

    protected override string OzetMetni(IReadOnlyList<SurumTakipSatir> kayitlar)
        => $"{kayitlar.Count} bilgisayar · {kayitlar.Select(k => k.FirmaId).Distinct().Count()} firma · " +
           $"eski sürümde {kayitlar.Count(k => Eski(k.Versiyon))}";

    protected override System.Drawing.Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "versiyon" && Eski(metin) ? UiTema.Tehlike : null;

    /// <summary>Sürüm 2.86'dan eski mi (güncellenmemiş) — format/parse hatasında false döner.</summary>
    private static bool Eski(string versiyon)
    {
        // Comparison is numeric by component, e.g. "2.85" is older than 2.86, while "3" parses as
        // 3.0 and is not. Unparseable text gives null, so Eski returns false.
        System.Version? mevcut = Surum(versiyon), hedef = Surum("2.86");
        return mevcut is not null && hedef is not null && mevcut < hedef;
    }

    /// <summary>Sürüm metnini çözer (noktasız "3" → "3.0"). Geçersizse null.</summary>
    internal static System.Version? Surum(string s)
        => System.Version.TryParse(s.Contains('.') ? s : s + ".0", out var v) ? v : null;

    /// <summary>
    /// Base name used for the exported file.
    /// </summary>
    protected override string DosyaAdi() => "SurumTakip";
}
