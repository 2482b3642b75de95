using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Fatura Kalem Raporu: Fatura Liste Raporu'nun filtreleriyle (tarih, fatura türü, depo, şube) faturaların
/// satırları (kalemleri) — FaturaServis.Listele + Satirlar; cari, stok, tür vb. kolonlara göre gruplanabilir.</summary>
public sealed class FaturaKalemRaporForm : BaseGruplamaliRaporForm<FaturaKalemRaporForm.Satir>
{
    /// <summary>Bir rapor satırı: faturanın başlığı ve o kalemi.</summary>
    public sealed record Satir(FaturaBaslik Fatura, FaturaKalem Kalem);

    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 110, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
    private readonly ComboBox _tur = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly ComboBox _depo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly ComboBox _sube = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private Dictionary<int, string> _subeAdlari = new();
    private Dictionary<int, string> _depoAdlari = new();

    protected override string EkranBaslik => "Fatura Kalem Raporu";
    protected override bool PdfVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override string? RaporDonem => $"{_t1.Value:dd.MM.yyyy} — {_t2.Value:dd.MM.yyyy}";
    protected override string AramaIpucu => "Fatura no, ünvan, stok adı / kodu ara…";
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Fatura";

    /// Fiyat ve oran kolonlarının grup toplamı anlamsız.
    protected override string OzetAgregat(string kolonAd) => kolonAd is "fiyat" or "kdvo" ? "" : "Sum";

    protected override void KolonlariKur()
    {
        Kol("fatno", "Fatura No", 10);
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("fistur", "Fatura Türü", 11);
        Kol("unvan", "Cari Ünvan", 18);
        Kol("sube", "Şube", 8);
        Kol("depo", "Depo", 8);
        Kol("kodu", "Kodu / Barkod", 10);
        Kol("adi", "Stok / Hizmet", 18);
        Kol("miktar", "Miktar", 7, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("birim", "Birim", 6);
        Kol("fiyat", "Birim Fiyat", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("net", "Net", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kdvo", "KDV %", 5, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("kdv", "KDV", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("toplam", "Toplam", 9, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<Satir> Getir(GridSorgu sorgu)
    {
        int turId = _tur.SelectedItem is FisTur f ? f.Id : 0;
        int depoId = _depo.SelectedItem is FaturaTanim d ? d.Id : 0;
        int subeId = _sube.SelectedItem is FaturaTanim s ? s.Id : 0;
        IEnumerable<FaturaBaslik> faturalar = FaturaServis.Listele(null, _t1.Value.Date, _t2.Value.Date)
            .Where(x => (turId == 0 || x.FisTurId == turId) && (depoId == 0 || x.DepoId == depoId) && (subeId == 0 || x.SubeId == subeId));
        try { _subeAdlari = FaturaServis.Subeler().ToDictionary(x => x.Id, x => x.Ad); } catch { _subeAdlari = new(); }
        try { _depoAdlari = FaturaServis.Depolar().ToDictionary(x => x.Id, x => x.Ad); } catch { _depoAdlari = new(); }

        var liste = new List<Satir>();
        foreach (var fat in faturalar.OrderBy(x => x.Tarih).ThenBy(x => x.FatId))
            foreach (var k in FaturaServis.Satirlar(fat.FatId))
                liste.Add(new Satir(fat, k));

        string q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(x =>
            x.Fatura.FatNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.Fatura.Unvani.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.Kalem.Adi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.Kalem.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.Kalem.Barkod.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(Satir x)
    {
        FaturaBaslik f = x.Fatura;
        FaturaKalem k = x.Kalem;
        return
        [
            f.FatNo.Length > 0 ? f.FatNo : $"ID:{f.FatId}",
            f.Tarih.ToString("dd.MM.yyyy"),
            f.FisTurAdi,
            f.Unvani,
            f.SubeId > 0 && _subeAdlari.TryGetValue(f.SubeId, out string? s) ? s : "",
            f.DepoId > 0 && _depoAdlari.TryGetValue(f.DepoId, out string? d) ? d : "",
            k.Kodu.Length > 0 ? k.Kodu : k.Barkod,
            k.Adi,
            k.Adet,
            k.Birim,
            k.BFiyat,
            k.Net,
            k.KdvOran,
            k.KdvTutar,
            k.Toplam,
        ];
    }

    protected override string? OzetMetni(IReadOnlyList<Satir> liste) =>
        $"{liste.Count} kalem · {liste.Select(x => x.Fatura.FatId).Distinct().Count()} fatura · Net {liste.Sum(x => x.Kalem.Net).ToString("N2", Tr)} · " +
        $"KDV {liste.Sum(x => x.Kalem.KdvTutar).ToString("N2", Tr)} · Toplam {liste.Sum(x => x.Kalem.Toplam).ToString("N2", Tr)}";

    /// <summary>Kalemin faturasını fatura kartında açar.</summary>
    protected override void Detay(Satir x)
    {
        using var f = new FaturaKartForm(FaturaServis.SatisTuru(x.Fatura.FisTurId), x.Fatura);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override Control UstFiltreBar()
    {
        var bar = new Panel { Height = 46, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 6) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        void Etiket(string t) => akis.Controls.Add(new Label
        {
            Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(0, 8, 6, 0),
        });
        void Combo(ComboBox c)
        {
            c.SelectedIndex = 0;
            c.Margin = new Padding(0, 4, 12, 0);
            c.Font = new Font("Segoe UI", 9.5F);
            akis.Controls.Add(c);
        }

        Etiket("Tarih:");
        _t1.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_t1);
        akis.Controls.Add(new Label { Text = "—", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(0, 8, 4, 0) });
        _t2.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_t2);

        Etiket("Fatura Türü:");
        _tur.Items.Add(new FisTur(0, "— Tümü —"));
        try { foreach (FisTur ft in FaturaServis.FisTurler(null)) _tur.Items.Add(ft); } catch { }
        Combo(_tur);
        Etiket("Depo:");
        _depo.Items.Add(new FaturaTanim(0, "— Tümü —"));
        try { foreach (FaturaTanim d in FaturaServis.Depolar()) _depo.Items.Add(d); } catch { }
        Combo(_depo);
        Etiket("Şube:");
        _sube.Items.Add(new FaturaTanim(0, "— Tümü —"));
        try { foreach (FaturaTanim s in FaturaServis.Subeler()) _sube.Items.Add(s); } catch { }
        Combo(_sube);

        var listele = new PosButton
        {
            Text = "Getir", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(84, 30),
            Margin = new Padding(0, 2, 6, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        };
        listele.Click += (_, _) => Yenile();
        akis.Controls.Add(listele);

        bar.Controls.Add(akis);
        return bar;
    }
}
