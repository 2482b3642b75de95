/*
 * Lists vehicle income and expense entries within a date range chosen in a top filter bar, through
 * overrides that fill in the base list form. Getir loads entries for the picked dates and the
 * record status from the query, then narrows them by the search text on plate or description.
 * Rows, the Tip column's color and the summary line are built from the same entries. Adding or
 * editing opens the entry card and reloads on OK. Deleting asks for confirmation and then reloads.
 */
using System.Linq;
using ElmeMex.Masaustu.RentCar;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Araç gelir/gider listesi.</summary>
public sealed class RentCarAracIslemListForm : BaseListForm<RentCarAracIslem>
{
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 110, Font = new Font("Segoe UI", 10F) };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 110, Font = new Font("Segoe UI", 10F) };

    public RentCarAracIslemListForm()
    {
        // Default range covers the last month up to today.
        _bas.Value = DateTime.Today.AddMonths(-1);
        _bit.Value = DateTime.Today;
    }

    protected override string EkranBaslik => "Araç Gelir / Gider";
    protected override string AramaIpucu => "Plaka / açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "RENTCAR_ARACISLEM";
    protected override int LogKayitId(RentCarAracIslem i) => i.Id;
    protected override (string, string)? GeriAlHedef => ("RENTCAR_ARACISLEM", "ISLEMID");

    protected override Control UstFiltreBar()
    {
        var wrap = new Panel { Height = 40, Dock = DockStyle.Top, BackColor = UiTema.Panel };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(8, 6, 8, 4) };
        akis.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 6, 4, 0), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
        _bas.Margin = new Padding(0, 2, 6, 0);
        akis.Controls.Add(_bas);
        akis.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        _bit.Margin = new Padding(0, 2, 10, 0);
        akis.Controls.Add(_bit);
        var gitir = new PosButton { Text = "Getir", Renk = UiTema.Vurgu, Size = new Size(90, 28), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        // Date changes take effect only through this button or another reload, not when a picker's
        // value changes.
        gitir.Click += (_, _) => Yenile();
        akis.Controls.Add(gitir);
        wrap.Controls.Add(akis);
        return wrap;
    }

    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 10, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("aracPlaka", "Araç", 12);
        Kol("gelirMi", "Tip", 9, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("kategori", "Kategori", 14);
        // N2 formats the amount with two decimals; right alignment keeps the digits lined up.
        Kol("tutar", "Tutar", 11, fmt: "N2", hiz: DataGridViewContentAlignment.MiddleRight);
        Kol("aciklama", "Açıklama", 24);
        Kol("hesapAdi", "Hesap", 16);
    }

    protected override IEnumerable<RentCarAracIslem> Getir(Common.GridSorgu sorgu)
    {
        var liste = RentCarAracIslemServis.Islemler(_bas.Value, _bit.Value, sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // An empty or whitespace-only search returns the service result unfiltered.
        if (q.Length == 0) { return liste; }
        // Case-insensitive ordinal substring match, so "34ab" finds plate "34 AB 123" only if the
        // spacing matches.
        return liste.Where(i => i.AracPlaka.Contains(q, StringComparison.OrdinalIgnoreCase)
            || i.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Positional values in the same order as the columns set up in KolonlariKur; reordering one
    /// requires reordering the other.
    /// </summary>
    protected override object?[] SatirDegerleri(RentCarAracIslem i)
        => new object?[] { i.Tarih.ToString("dd.MM.yyyy"), i.AracPlaka, i.GelirMi ? "Gelir" : "Gider", i.Kategori, i.Tutar, i.Aciklama, i.HesapAdi };

    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "gelirMi" ? (metin == "Gelir" ? UiTema.Basari : UiTema.Tehlike) : null;

    protected override string OzetMetni(IReadOnlyList<RentCarAracIslem> k)
    {
        // Entries of 1500 and 250 income and 400 expense give Gelir 1750, Gider 400 and Net 1350,
        // since expenses are stored as positive amounts and subtracted here.
        var gelir = k.Where(i => i.GelirMi).Sum(i => i.Tutar);
        var gider = k.Where(i => !i.GelirMi).Sum(i => i.Tutar);
        return $"{k.Count} işlem — Gelir {gelir:N2} / Gider {gider:N2} / Net {gelir - gider:N2}";
    }

    protected override string DosyaAdi() => "RentCarAracIslemleri";

    protected override void YeniEkle()
    {
        using var f = new RentCarAracIslemKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) { Yenile(); }
    }

    protected override void Duzenle(RentCarAracIslem i)
    {
        using var f = new RentCarAracIslemKartForm(i);
        if (f.ShowDialog(this) == DialogResult.OK) { Yenile(); }
    }

    protected override void SilKaydi(RentCarAracIslem i)
    {
        // While deleted records are shown, deleting again only shows a notice.
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (Mesaj.Goster(this, $"\"{i.Kategori}\" ({i.Tutar:N2}) işlemi silinsin mi?", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }
        // Reloading right after removes the entry from the current list.
        RentCarAracIslemServis.IslemSil(i.Id, i.Kategori);
        Yenile();
    }
}
