/*
 * Lists contract invoice periods for a chosen year and month, and creates pending invoices in bulk
 * or deletes issued ones. The filter bar only stores the year and month in fields, and the Listele
 * button calls Yenile. Getir reloads _son from TeknikServisServis.FaturaDonemleri and then filters
 * it by the search text. Hazirla and Iptal work on _son, the unfiltered list from the latest Getir
 * call, so a search filter does not narrow what they process. Both call Yenile afterwards so the
 * status column shows the new invoice state.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Toplu sözleşme faturası üretimi.</summary>
public sealed class SozlesmeFaturaForm : BaseListForm<SozlesmeFaturaSatir>
{
    /// <summary>
    /// Start at today's year and month and change only through the filter bar controls.
    /// </summary>
    private int _yil = DateTime.Today.Year;
    private int _ay = DateTime.Today.Month;
    /// <summary>
    /// Holds the full period list from the last load, not the search-filtered rows.
    /// </summary>
    private List<SozlesmeFaturaSatir> _son = new();

    protected override string EkranBaslik => "Sözleşme Faturaları";
    protected override string AramaIpucu => "Cari ara…";
    protected override bool DurumSekmeleriVar => false;
    protected override bool BelgeVar => false;

    /// <summary>
    /// Neither handler uses the button argument.
    /// </summary>
    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar => new (string, Action<PosButton>)[]
    {
        ("Faturaları Hazırla", _ => Hazirla()),
        ("İptal Et", _ => Iptal()),
    };

    protected override Control? UstFiltreBar()
    {
        Label Et(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel, Padding = new Padding(8, 6, 8, 2), WrapContents = false };

        // Accepts years from 2000 to 2100.
        var yil = new NumericUpDown { Minimum = 2000, Maximum = 2100, Value = _yil, Width = 80, Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 6, 0, 0) };
        var ay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 6, 0, 0) };
        // MonthNames has a thirteenth entry; Take(12) keeps January to December, so index 0 is
        // January.
        foreach (var m in CultureInfo.GetCultureInfo("tr-TR").DateTimeFormat.MonthNames.Take(12)) ay.Items.Add(m);
        ay.SelectedIndex = _ay - 1;
        // These handlers only store the value, and the grid reloads when Listele is clicked.
        yil.ValueChanged += (_, _) => { _yil = (int)yil.Value; };
        // The combo index is zero-based, so index 4 stores month 5.
        ay.SelectedIndexChanged += (_, _) => { _ay = ay.SelectedIndex + 1; };

        var liste = new PosButton { Text = "Listele", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216), Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2) };
        liste.Click += (_, _) => Yenile();

        bar.Controls.Add(Et("Yıl:"));
        bar.Controls.Add(yil);
        bar.Controls.Add(Et("Ay:"));
        bar.Controls.Add(ay);
        bar.Controls.Add(liste);
        // Shows the VAT rate with up to two decimals, so 20 shows as "%20" and 18.5 as "%18.5".
        bar.Controls.Add(new Label
        {
            Text = $"KDV %{SozlesmeFaturaServis.KdvOrani:0.##} (Parametreler → Muhasebe → \"Toplu sözleşme fatura Kdv oranı\")",
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5f),
            Margin = new Padding(16, 12, 0, 0)
        });
        return bar;
    }

    protected override void KolonlariKur()
    {
        // These twelve columns line up, in order, with the twelve values that SatirDegerleri
        // returns.
        Kol("tarih", "Fatura Tarihi", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("kod", "Cari Kodu", 8);
        Kol("cari", "Cari Hesap", 20);
        Kol("vkn", "VKN/TCKN", 9);
        Kol("tur", "Fatura Türü", 9);
        Kol("yaz", "Yazılım", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("don", "Donanım", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dig", "Diğer", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("top", "Toplam", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kdv", "KDV Dahil", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("acik", "Fatura Açıklaması", 14);
        Kol("durum", "Durum", 9);
    }

    protected override IEnumerable<SozlesmeFaturaSatir> Getir(GridSorgu sorgu)
    {
        _son = TeknikServisServis.FaturaDonemleri(_yil, _ay);
        var q = sorgu.Arama.Trim();
        // Matches the title or the account code, ignoring case, so "abc" finds "ABC Ltd".
        if (q.Length > 0) return _son.Where(s => s.Unvani.Contains(q, StringComparison.OrdinalIgnoreCase) || s.HesapKodu.Contains(q, StringComparison.OrdinalIgnoreCase));
        return _son;
    }

    /// <summary>
    /// Type 52 shows as stock sale and every other type as service sale. An issued row shows its
    /// invoice number, or its ID when the number is empty; HucreRengi relies on the "Kesildi"
    /// prefix.
    /// </summary>
    protected override object[] SatirDegerleri(SozlesmeFaturaSatir s) => new object[]
    {
        s.FTarih.ToString("dd.MM.yyyy"), s.HesapKodu, s.Unvani, s.VdNo,
        s.FisTurId == 52 ? "Stok Satış" : "Hizmet Satış",
        s.YazilimBedeli, s.DonanimBedeli, s.DigerBedeli, s.Toplam,
        s.KdvDahil ? "Evet" : "Hayır", s.FtAciklama,
        s.FatId > 0
            ? (s.FaturaNo.Length > 0 ? "Kesildi (" + s.FaturaNo + ")" : $"Kesildi (ID {s.FatId})")
            : "Bekliyor",
    };

    /// <summary>
    /// Only the status column is coloured: green for issued rows and amber for pending ones.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "durum" ? (metin.StartsWith("Kesildi") ? Color.FromArgb(22, 163, 74) : Color.FromArgb(217, 119, 6)) : null;

    /// <summary>
    /// For example, ten periods with four invoiced read "10 dönem · kesilen 4 · toplam …".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<SozlesmeFaturaSatir> k)
        => $"{k.Count} dönem · kesilen {k.Count(s => s.FatId > 0)} · toplam {k.Sum(s => s.Toplam):N2}";

    // ---------------- İşlemler ----------------

    private void Hazirla()
    {
        // Skips periods that are already invoiced or have a zero or negative total.
        var bekleyen = _son.Where(s => s.FatId <= 0 && s.Toplam > 0).ToList();
        if (bekleyen.Count == 0) { Bilgi("Bu dönemde faturası kesilecek sözleşme yok."); return; }
        // The :00 format pads the month, for example "2024 / 03".
        if (Mesaj.Goster(this, $"{_yil} / {_ay:00} dönemi için {bekleyen.Count} fatura hazırlanacak (KDV %{SozlesmeFaturaServis.KdvOrani:0.##}).\n\nDevam edilsin mi?",
            "Sözleşme Faturaları", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        SozlesmeFaturaServis.Sonuc sonuc;
        UseWaitCursor = true;
        // The finally block clears the wait cursor even if Hazirla throws; the exception is not
        // caught here.
        try { sonuc = SozlesmeFaturaServis.Hazirla(bekleyen, null); }
        finally { UseWaitCursor = false; }
        Yenile();
        var mesaj = $"{sonuc.Kesilen} fatura hazırlandı. Fatura İşlemleri'nden e-Fatura/e-Arşiv olarak gönderebilirsiniz.";
        // Lists at most the first 15 error lines.
        if (sonuc.Hatalar.Count > 0) mesaj += $"\n\n{sonuc.Hatalar.Count} sözleşmede hata:\n" + string.Join("\n", sonuc.Hatalar.Take(15));
        Mesaj.Goster(this, mesaj, "Sözleşme Faturaları", MessageBoxButtons.OK,
            sonuc.Hatalar.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    private void Iptal()
    {
        // Bulk cancellation is limited to users with full authority.
        if (!Oturum.Yetki.TamYetki) { Bilgi("Toplu fatura iptali yalnız tam yetkili kullanıcıya açıktır."); return; }
        var n = _son.Count(s => s.FatId > 0);
        if (n == 0) { Bilgi("Bu dönemde kesilmiş sözleşme faturası yok."); return; }
        if (Mesaj.Goster(this, $"{_yil} / {_ay:00} dönemindeki {n} sözleşme faturası iptal edilecek (silinir) ve dönemler yeniden kesilebilir olur.\n\nDevam edilsin mi?",
            "Sözleşme Faturaları", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // Passes the whole list, including pending rows; the count returned is reported to the
            // user, and any exception is shown as a warning.
            var silinen = SozlesmeFaturaServis.Iptal(_son);
            Yenile();
            Bilgi($"{silinen} fatura iptal edildi.");
        }
        catch (Exception ex) { Mesaj.Goster(this, ex.Message, "Sözleşme Faturaları", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
