/*
 * Shows open service forms as a list screen, built from BaseListForm overrides. The top bar's
 * checkbox sets a flag, and Getir reads it to narrow the list to overdue forms before applying the
 * search text. Each form becomes one grid row, overdue rows are shown in bold, and a summary line
 * totals the loaded list. The edit dialog's result decides whether the list is reloaded.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Açık / Geciken Servisler raporu — bekleme süreleri, yalnız gecikenleri ayıklama, özet şerit,
/// Excel çıktısı.
/// </summary>
public sealed class ServisAcikRaporForm : BaseListForm<ServisRaporForm>
{
    /// <summary>
    /// Shared between the checkbox handler and Getir; starts false, so every open form is listed
    /// until the box is ticked.
    /// </summary>
    private bool _yalnizGeciken;

    protected override string EkranBaslik => "Açık / Geciken Servisler";
    protected override string AramaIpucu => "Form no, müşteri, marka/model, seri no, görevli ara…";
    protected override bool DuzeltVar => true;
    protected override bool DurumSekmeleriVar => false;   // sabit: yalnız açık formlar
    protected override bool BelgeVar => false;

    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2),
            WrapContents = false,
        };
        var chk = new CheckBox
        {
            Text = "Yalnız gecikenler (planlanan tarihi geçmiş)",
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(8, 9, 0, 0),
        };
        // The flag is set before Yenile so the reload filters with the new checkbox state.
        chk.CheckedChanged += (_, _) => { _yalnizGeciken = chk.Checked; Yenile(); };
        bar.Controls.Add(chk);
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("formno",  "Form No",     6, DataGridViewContentAlignment.MiddleCenter);
        Kol("tarih",   "Kabul",       7, DataGridViewContentAlignment.MiddleCenter);
        // SatirDegerleri casts the day counts to decimal to go with this N0 format.
        Kol("bekle",   "Bekleyen Gün", 6, DataGridViewContentAlignment.MiddleRight, fmt: "N0");
        Kol("plan",    "Planlanan",   7, DataGridViewContentAlignment.MiddleCenter);
        Kol("gecik",   "Gecikme Gün", 6, DataGridViewContentAlignment.MiddleRight, fmt: "N0");
        Kol("durum",   "Durum",       10);
        Kol("kodu",    "Cari Kodu",   7, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("unvan",   "Müşteri",     16);
        Kol("tel",     "Telefon",     8);
        Kol("marka",   "Marka",       8);
        Kol("model",   "Model",       8);
        Kol("seri",    "Seri No",     8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("ariza",   "Arıza",       16);
        Kol("gorevli", "Görevli",     9);
        Kol("tutar",   "Tutar",       7, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
    }

    protected override IEnumerable<ServisRaporForm> Getir(GridSorgu sorgu)
    {
        // The overdue filter runs first and the search filter is stacked on it, so both conditions
        // must hold.
        IEnumerable<ServisRaporForm> liste = ServisRaporServis.AcikFormlar();
        if (_yalnizGeciken)
            liste = liste.Where(x => x.Gecikti);
        // Trimming means a search of only spaces, such as "   ", gives length 0 and leaves the
        // list unfiltered.
        var q = sorgu.Arama.Trim();
        if (q.Length > 0)
            liste = liste.Where(x =>
                x.FormNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Unvan.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Marka.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Model.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.SeriNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Gorevli.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.CepTel.Contains(q, StringComparison.OrdinalIgnoreCase));
        // ToList runs the stacked filters once and returns a fixed result.
        return liste.ToList();
    }

    protected override object?[] SatirDegerleri(ServisRaporForm x) => new object?[]
    {
        x.FormNo,
        x.Tarih.ToString("dd.MM.yyyy"),
        (decimal)x.BekleyenGun,
        x.PlanTarih?.ToString("dd.MM.yyyy") ?? "",
        (decimal)x.GecikmeGun,
        x.DurumAdi,
        x.CariKodu,
        x.Unvan,
        x.CepTel,
        x.Marka,
        x.Model,
        x.SeriNo,
        x.Ariza.Replace("\r", " ").Replace("\n", " "),   // DataGridView tek satırda daha temiz
        x.Gorevli,
        x.Net,
    };

    /// <summary>
    /// Overdue forms get a bold row, the same Gecikti test used by the checkbox filter and the
    /// summary count.
    /// </summary>
    protected override bool SatirKalin(ServisRaporForm x) => x.Gecikti;

    protected override void Duzenle(ServisRaporForm x)
    {
        using var k = new ServisFormKartForm(x.Id, 0);
        k.ShowDialog(this);
        // The list is reloaded only when the card reports a change, so closing it untouched keeps
        // the current rows.
        if (k.Degisti) Yenile();
    }

    /// <summary>
    /// Average throws on an empty sequence, so 0 is used when no rows are loaded; for waits of 2, 4
    /// and 9 days it gives 5.0.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<ServisRaporForm> k) =>
        $"{k.Count} açık servis · {k.Count(x => x.Gecikti)} geciken · ort. bekleme {(k.Count > 0 ? k.Average(x => x.BekleyenGun) : 0):N1} gün · tutar {k.Sum(x => x.Net):N2} TL";

    protected override string DosyaAdi() => "AcikServisler";
}
