/*
 * Base and concrete forms for the technical service summary reports, plus a separate parts-usage
 * report. The shared base reads the service forms for the chosen period and hands them to each
 * subclass's OzetHesapla. It then filters the resulting rows by the trimmed search text, and the
 * number columns and their values are built by one pair of helpers so that every report keeps the
 * same column order. ServisDurumRaporForm also caches a colour per status name each time rows are
 * computed. ServisMarkaRaporForm reruns the computation when its model checkbox changes.
 */
using System.Collections.Generic;
using ElmeMex.Masaustu.TeknikServis;
using ElmeMex.Masaustu.Common;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Servis özet raporları için ortak taban: dönem filtresi, arama ve
/// tüm raporlarda aynı sırada gösterilen sayı kolonları.
/// </summary>
public abstract class ServisOzetRaporForm : BaseListForm<ServisOzetSatir>
{
    /// <summary>
    /// Period bounds default to the start of the month and today; the date bar's setters write the
    /// chosen dates straight back into these fields before Yenile rebuilds the grid.
    /// </summary>
    protected DateTime T1 = ServisRaporUi.AyBasi, T2 = DateTime.Today;

    /// <summary>
    /// Each subclass groups the same period's forms its own way; Getir calls it once per refresh,
    /// so any per-refresh state (such as a colour cache) can be rebuilt here.
    /// </summary>
    protected abstract List<ServisOzetSatir> OzetHesapla(List<ServisRaporForm> formlar);

    protected override bool DurumSekmeleriVar => false;
    protected override bool BelgeVar => false;

    /// <summary>
    /// EkFiltre is passed along so a subclass can put one extra control on the same bar as the
    /// dates.
    /// </summary>
    protected override Control UstFiltreBar() =>
        EmlakUi.TarihBar(T1, T2, v => T1 = v, v => T2 = v, Yenile, EkFiltre());

    /// <summary>Tarih çubuğuna eklenecek isteğe bağlı filtre denetimi.</summary>
    protected virtual Control? EkFiltre() => null;

    /// <summary>
    /// Aranan metin satırın adında, kodunda veya ek alanında geçiyorsa eşleşir.
    /// </summary>
    protected virtual bool Eslesir(ServisOzetSatir x, string q) =>
        x.Adi.Contains(q, StringComparison.OrdinalIgnoreCase)
        || x.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
        || x.Ek.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reload path: service forms for T1–T2, then the subclass's grouping, then the search filter.
    /// </summary>
    protected override IEnumerable<ServisOzetSatir> Getir(GridSorgu sorgu)
    {
        var rows = OzetHesapla(ServisRaporServis.Formlar(T1, T2));
        var q = sorgu.Arama.Trim();
        // An empty or whitespace-only search returns the computed rows unfiltered; otherwise rows
        // are kept when Eslesir matches, e.g. a search of " abc " is trimmed to "abc".
        return q.Length == 0 ? rows : rows.Where(x => Eslesir(x, q)).ToList();
    }

    // ---- Ortak kolon / gösterim yardımcıları (raporlar arası tutarlılık) ----

    /// <summary>
    /// Sayı kolonlarının standardı — tüm raporlar bu sırayla:
    /// Adet · [varsa] Pay % · Açık · Tamamlanan ·
    /// [varsa] Geciken · Ort. Süre (gün) · Tutar · Faturalanan ·
    /// Fat. Kesilmemiş.
    /// </summary>
    protected void SayiKolonlari(bool oranVar = false, bool gecikenVar = true)
    {
        // The flags must be the same ones given to SayiDegerleri for the same report, or values
        // land under the wrong headings; e.g. oranVar true with gecikenVar false gives eight
        // columns: Servis, Pay %, Açık, Tamamlanan, Ort. Süre, Tutar, Faturalanan, Fat.
        // Kesilmemiş.
        Kol("adet",     "Servis",         6, DataGridViewContentAlignment.MiddleRight, "N0");
        if (oranVar) Kol("oran", "Pay %", 6, DataGridViewContentAlignment.MiddleRight, "N1");
        Kol("acik",     "Açık",           6, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("tamam",    "Tamamlanan",     7, DataGridViewContentAlignment.MiddleRight, "N0");
        if (gecikenVar) Kol("gecik", "Geciken", 6, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("sure",     "Ort. Süre (gün)",7, DataGridViewContentAlignment.MiddleRight, "N1");
        Kol("tutar",    "Tutar",          9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("fatura",   "Faturalanan",    9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("fsiz",     "Fat. Kesilmemiş",9, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    /// <summary>SayiKolonlari ile AYNI sırada değerler.</summary>
    protected static object[] SayiDegerleri(ServisOzetSatir x, bool oranVar = false, bool gecikenVar = true)
    {
        // Values are appended in exactly the column order of SayiKolonlari, with the same two
        // optional slots, so positions line up one to one with the headers.
        var liste = new List<object?> { (decimal)x.Adet };
        if (oranVar) liste.Add(x.Oran);
        liste.Add((decimal)x.Acik);
        liste.Add((decimal)x.Tamamlanan);
        if (gecikenVar) liste.Add((decimal)x.Geciken);
        // A service set with no average duration yields DBNull.Value rather than a number.
        liste.Add(x.OrtSure.HasValue ? (object)x.OrtSure.Value : DBNull.Value);
        liste.Add(x.Tutar);
        liste.Add(x.Faturalanan);
        liste.Add(x.Faturasiz);
        return liste.ToArray()!;
    }

    /// <summary>Özet satırı — tüm raporlar: X satır · N servis · açık · tamamlanan · tutar · fat. kesilmemiş.</summary>
    protected override string OzetMetni(IReadOnlyList<ServisOzetSatir> k) =>
        $"{k.Count} satır · {k.Sum(x => x.Adet)} servis · açık {k.Sum(x => x.Acik)} · " +
        $"tamamlanan {k.Sum(x => x.Tamamlanan)} · tutar {k.Sum(x => x.Tutar):N2} TL · " +
        $"faturası kesilmemiş {k.Sum(x => x.Faturasiz):N2} TL";

    protected override string RaporDonem => $"{T1:dd.MM.yyyy} - {T2:dd.MM.yyyy}";
}

/// <summary>Arıza Durumlarına Göre Servis Raporu.</summary>
public sealed class ServisDurumRaporForm : ServisOzetRaporForm
{
    /// <summary>
    /// Maps a status name to its darkened cell colour; replaced wholesale on every OzetHesapla
    /// call.
    /// </summary>
    private Dictionary<string, System.Drawing.Color> _renk = new();

    protected override string EkranBaslik => "Arıza Durumlarına Göre Servis Raporu";
    protected override string AramaIpucu => "Durum ara…";

    protected override void KolonlariKur()
    {
        Kol("durum", "Servis Durumu", 18, DataGridViewContentAlignment.MiddleLeft);
        // The status column comes first, so SatirDegerleri must also lead with the name before the
        // shared number values.
        SayiKolonlari(oranVar: true);
    }

    protected override List<ServisOzetSatir> OzetHesapla(List<ServisRaporForm> formlar)
    {
        var rows = ServisRaporServis.DurumOzeti(formlar);
        // The row index i is passed along with each row's colour code to DurumRenk. When two rows
        // share a name, GroupBy keeps the colour from the first one, so ToDictionary never sees a
        // duplicate key.
        _renk = rows.Select((d, i) => (d.Adi, ServisRaporUi.DurumRenk(d.RenkKodu, i)))
                    .GroupBy(x => x.Adi).ToDictionary(g => g.Key, g => UiTema.Koyult(g.First().Item2, 20));
        return rows;
    }

    protected override object?[] SatirDegerleri(ServisOzetSatir x) =>
        new object?[] { x.Adi }.Concat(SayiDegerleri(x, oranVar: true)).ToArray();

    /// <summary>
    /// Only the status column is tinted, looked up by the cell's displayed text; unknown names and
    /// other columns get no colour.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "durum" && _renk.TryGetValue(metin, out var c) ? c : null;

    protected override string DosyaAdi() => "ServisDurumRaporu";
}

/// <summary>Carilere Göre Servis Raporu.</summary>
public sealed class ServisCariRaporForm : ServisOzetRaporForm
{
    protected override string EkranBaslik => "Carilere Göre Servis Raporu";
    protected override string AramaIpucu => "Cari kodu, ünvan, telefon ara…";

    protected override void KolonlariKur()
    {
        // Column order here (code, title, phone, numbers, first/last service) must match the value
        // order built in SatirDegerleri.
        Kol("kodu", "Cari Kodu", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("unvan","Ünvan",     20, DataGridViewContentAlignment.MiddleLeft);
        Kol("tel",  "Telefon",   9, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        SayiKolonlari();
        Kol("ilk",   "İlk Servis",8, DataGridViewContentAlignment.MiddleCenter, null, null, true);
        Kol("son",   "Son Servis",8, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override List<ServisOzetSatir> OzetHesapla(List<ServisRaporForm> formlar) =>
        ServisRaporServis.CariOzeti(formlar);

    /// <summary>
    /// Ek carries the phone for this report; missing first or last service dates become empty
    /// strings.
    /// </summary>
    protected override object?[] SatirDegerleri(ServisOzetSatir x) =>
        new object?[] { x.Kodu, x.Adi, x.Ek }
            .Concat(SayiDegerleri(x))
            .Concat(new object?[] { x.IlkServis?.ToString("dd.MM.yyyy") ?? "",
                                    x.SonServis?.ToString("dd.MM.yyyy") ?? "" })
            .ToArray();

    protected override string DosyaAdi() => "ServisCariRaporu";
}

/// <summary>Görevli Performans Raporu (+ prim %).</summary>
public sealed class ServisGorevliRaporForm : ServisOzetRaporForm
{
    protected override string EkranBaslik => "Görevli Performans Raporu";
    protected override string AramaIpucu => "Görevli ara…";

    protected override void KolonlariKur()
    {
        Kol("gorevli", "Görevli", 16, DataGridViewContentAlignment.MiddleLeft);
        SayiKolonlari(oranVar: true);
        // The two premium columns follow the shared number block, matching the PrimOran and Prim
        // values appended after SayiDegerleri.
        Kol("poran",  "Prim %",         6, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("prim",   "Prim (tamamlanan)",9,DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override List<ServisOzetSatir> OzetHesapla(List<ServisRaporForm> formlar) =>
        ServisRaporServis.GorevliOzeti(formlar);

    protected override object?[] SatirDegerleri(ServisOzetSatir x) =>
        new object?[] { x.Adi }
            .Concat(SayiDegerleri(x, oranVar: true))
            .Concat(new object?[] { x.PrimOran, x.Prim })
            .ToArray();

    protected override string OzetMetni(IReadOnlyList<ServisOzetSatir> k)
    {
        var baz = base.OzetMetni(k);
        // Adds the total premium to the shared summary line.
        return baz + $" · prim {k.Sum(x => x.Prim):N2} TL";
    }

    protected override string DosyaAdi() => "ServisGorevliRaporu";
}

/// <summary>
/// Marka / Model Servis Raporu; "Model bazında" seçeneği gruplamayı
/// marka yerine marka + model düzeyinde yapar.
/// </summary>
public sealed class ServisMarkaRaporForm : ServisOzetRaporForm
{
    /// <summary>
    /// When true the service groups by brand plus model; when false by brand only.
    /// </summary>
    private bool _model = true;

    protected override string EkranBaslik => "Marka / Model Servis Raporu";
    protected override string AramaIpucu => "Marka, model ara…";

    protected override Control? EkFiltre()
    {
        var cb = new CheckBox
        {
            Text = "Model bazında", Checked = _model, AutoSize = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(14, 11, 0, 0)
        };
        // Toggling stores the new choice and calls Yenile, which reruns Getir and so OzetHesapla
        // with the updated flag.
        cb.CheckedChanged += (_, _) => { _model = cb.Checked; Yenile(); };
        return cb;
    }

    protected override void KolonlariKur()
    {
        Kol("marka","Marka", 14, DataGridViewContentAlignment.MiddleLeft);
        Kol("model","Model", 14, DataGridViewContentAlignment.MiddleLeft);
        // This report has no overdue column, so SatirDegerleri passes the same gecikenVar: false.
        SayiKolonlari(oranVar: true, gecikenVar: false);
    }

    protected override List<ServisOzetSatir> OzetHesapla(List<ServisRaporForm> formlar) =>
        ServisRaporServis.MarkaOzeti(formlar, _model);

    protected override object?[] SatirDegerleri(ServisOzetSatir x) =>
        new object?[] { x.Adi, x.Ek }.Concat(SayiDegerleri(x, oranVar: true, gecikenVar: false)).ToArray();

    protected override string DosyaAdi() => "ServisMarkaRaporu";
}

/// <summary>Servis Parça Kullanım Raporu.</summary>
public sealed class ServisParcaRaporForm : BaseListForm<ServisParcaRaporSatir>
{
    /// <summary>
    /// Keeps its own period fields because this form does not derive from the summary base.
    /// </summary>
    private DateTime _t1 = ServisRaporUi.AyBasi, _t2 = DateTime.Today;

    protected override string EkranBaslik => "Servis Parça Kullanım Raporu";
    protected override string AramaIpucu => "Barkod, parça adı ara…";
    protected override bool DurumSekmeleriVar => false;
    protected override bool BelgeVar => false;
    protected override string RaporDonem => $"{_t1:dd.MM.yyyy} - {_t2:dd.MM.yyyy}";

    protected override Control UstFiltreBar() =>
        EmlakUi.TarihBar(_t1, _t2, v => _t1 = v, v => _t2 = v, Yenile);

    protected override void KolonlariKur()
    {
        Kol("barkod", "Barkod",            10, DataGridViewContentAlignment.MiddleLeft);
        Kol("adi",    "Parça / İşçilik",   26, DataGridViewContentAlignment.MiddleLeft);
        Kol("birim",  "Birim",              5, DataGridViewContentAlignment.MiddleCenter);
        Kol("mik",    "Miktar",             7, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ort",    "Ort. Fiyat",         8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("tutar",  "Tutar (KDV'li)",     9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("form",   "Form Sayısı",        6, DataGridViewContentAlignment.MiddleRight, "N0");
    }

    protected override IEnumerable<ServisParcaRaporSatir> Getir(GridSorgu sorgu)
    {
        // Search matches part name or barcode, ignoring case; an empty trimmed search returns
        // everything.
        var rows = ServisRaporServis.ParcaKullanim(_t1, _t2);
        var q = sorgu.Arama.Trim();
        return q.Length == 0
            ? rows
            : rows.Where(x => x.Adi.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || x.Barkod.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(ServisParcaRaporSatir x) =>
        new object?[] { x.Barkod, x.Adi, x.Birim, x.Miktar, x.OrtFiyat, x.Tutar, (decimal)x.FormSayisi };

    protected override string OzetMetni(IReadOnlyList<ServisParcaRaporSatir> k) =>
        $"{k.Count} kalem · tutar {k.Sum(x => x.Tutar):N2} TL";

    protected override string DosyaAdi() => "ServisParcaRaporu";
}
