/*
 * Shows sales and purchase orders for a date range and type, and moves each order along a fixed
 * status path. UstFiltreBar stores the chosen dates and type in _t1, _t2 and _satis, and Getir
 * reads them on the next refresh, for example when Listele is clicked. Each row action checks the
 * current status, calls SiparisServis and then refreshes. Onayla needs Yeni and Hazırlanıyor needs
 * Onaylı. Faturaya Aktar opens an invoice card built from the order's lines and marks the order
 * only when that card saves an invoice. Orders already invoiced cannot be deleted, confirmed,
 * prepared or invoiced again.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Siparişler: tarih aralığı ve türe (satış / alış) göre SIPARIS listesi (SiparisServis). Ekle/Düzelt
/// SiparisKartForm'u açar; Onayla → Hazırlanıyor → Faturaya Aktar (FaturaKartForm, SiparisFaturaKaynak) durum akışı.</summary>
public sealed class SiparisListForm : BaseListForm<SiparisBaslik>
{
    /// <summary>
    /// The default range runs from the first day of the current month to today.
    /// </summary>
    private DateTime _t1 = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _t2 = DateTime.Today;
    /// <summary>null = tümü, true = satış (DışSipariş), false = alış (İçSipariş).</summary>
    private bool? _satis;

    protected override string EkranBaslik => "Siparişler";
    protected override string AramaIpucu => "Evrak no, cari veya açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "SIPARIS";
    protected override int LogKayitId(SiparisBaslik s) => s.SiparisId;
    protected override (string, string)? GeriAlHedef => ("SIPARIS", "SIPARISID");
    protected override string RaporDonem => $"{_t1:dd.MM.yyyy} - {_t2:dd.MM.yyyy}";

    protected override IEnumerable<(string, Action<SiparisBaslik>)> EkIslemler => new (string, Action<SiparisBaslik>)[]
    {
        ("Onayla", Onayla), ("Hazırlanıyor", Hazirlaniyor), ("Faturaya Aktar", FaturayaAktar),
    };

    protected override Control UstFiltreBar()
    {
        var f = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2), WrapContents = false,
        };
        // The pickers only store the date part in the fields; nothing reloads until the list is
        // refreshed.
        var dtp1 = Picker(_t1); dtp1.ValueChanged += (_, _) => _t1 = dtp1.Value.Date;
        var dtp2 = Picker(_t2); dtp2.ValueChanged += (_, _) => _t2 = dtp2.Value.Date;
        var tur = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 5, 0, 0) };
        tur.Items.AddRange(new object[] { "— Tümü —", "Satış Siparişi", "Alış Siparişi" });
        tur.SelectedIndex = 0;
        // Index 0 (all) maps to null, 1 to sales (true) and 2 to purchases (false). The order of
        // the items added above must match this mapping.
        tur.SelectedIndexChanged += (_, _) => _satis = tur.SelectedIndex switch { 1 => true, 2 => false, _ => null };
        var btn = new PosButton
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235),
            RenkAlt = Color.FromArgb(29, 78, 216), Size = new Size(96, 34),
            Margin = new Padding(10, 2, 0, 2)
        };
        btn.Click += (_, _) => Yenile();
        f.Controls.Add(Etiket("Tarih:")); f.Controls.Add(dtp1); f.Controls.Add(Etiket("—")); f.Controls.Add(dtp2);
        f.Controls.Add(Etiket("Tür:")); f.Controls.Add(tur); f.Controls.Add(btn);
        return f;
    }

    static Label Etiket(string t) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0),
    };

    static DateTimePicker Picker(DateTime v) => new()
    {
        Format = DateTimePickerFormat.Short, Value = v, Width = 120,
        Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 5, 0, 0),
    };

    protected override void KolonlariKur()
    {
        Kol("eno", "Evrak No", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("tur", "Tür", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("cari", "Cari", 24, DataGridViewContentAlignment.MiddleLeft);
        Kol("aciklama", "Açıklama", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("miktar", "Miktar", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("tutar", "Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("durum", "Durum", 12, DataGridViewContentAlignment.MiddleCenter);
        Kol("fatura", "Fatura", 9, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<SiparisBaslik> Getir(GridSorgu sorgu)
    {
        // The service filters by type, date range and record status. The text search then runs in
        // memory over evrak no, Unvan, CariAdi and description, case-insensitively.
        IEnumerable<SiparisBaslik> liste = SiparisServis.Listele(_satis, _t1, _t2, sorgu.Durum);
        string q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(s => s.Eno.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                s.Unvan.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                s.CariAdi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                s.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// FtKesildi overrides the stored status, so a flagged order reads "Fatura Kesildi" whatever
    /// its Durum is. Any status not listed reads "Yeni".
    /// </summary>
    private static string DurumAd(SiparisBaslik s) => s.FtKesildi ? "Fatura Kesildi" : s.Durum switch
    {
        SiparisDurum.Onayli => "Onaylı",
        SiparisDurum.Hazirlaniyor => "Hazırlanıyor",
        SiparisDurum.FaturaKesildi => "Fatura Kesildi",
        _ => "Yeni",
    };

    /// <summary>
    /// An order without an evrak no shows its id instead, e.g. "ID:42". The invoice column shows
    /// "FATID:" plus the id only when FatId is positive.
    /// </summary>
    protected override object?[] SatirDegerleri(SiparisBaslik s) => new object?[]
    {
        s.Eno.Length > 0 ? s.Eno : $"ID:{s.SiparisId}",
        s.Tarih.ToString("dd.MM.yyyy"),
        s.Satis ? "Satış" : "Alış",
        s.Unvan, s.Aciklama, s.TMiktar, s.TTutar, DurumAd(s),
        s.FatId > 0 ? $"FATID:{s.FatId}" : "",
    };

    /// <summary>
    /// Colors are picked by the text DurumAd produces, so a label changed there must be changed
    /// here too. Other labels, such as "Yeni", get the faded text color.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "durum" => metin switch { "Fatura Kesildi" => UiTema.Basari, "Onaylı" => UiTema.Vurgu, "Hazırlanıyor" => UiTema.Uyari, _ => UiTema.MetinSoluk },
        _ => null,
    };

    /// <summary>
    /// Sums TTutar over the records passed in, with two decimals in the Tr culture. For example, 3
    /// orders totalling 1234.5 give "3 sipariş — Toplam 1.234,50".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<SiparisBaslik> kayitlar) =>
        $"{kayitlar.Count} sipariş — Toplam {kayitlar.Sum(s => s.TTutar).ToString("N2", Tr)}";

    protected override string DosyaAdi() => "SiparisListesi";

    protected override void YeniEkle()
    {
        // When the type filter is "all", a new order defaults to a sales order.
        using var f = new SiparisKartForm(null, _satis ?? true);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(SiparisBaslik s)
    {
        using var f = new SiparisKartForm(s);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(SiparisBaslik s)
    {
        // Only FtKesildi is checked here. Otherwise the service is called with both the id and the
        // evrak no.
        if (s.FtKesildi) { Mesaj.Goster(this, "Faturası kesilmiş sipariş silinemez.", "CyvoDor", icon: MessageBoxIcon.Warning); return; }
        SiparisServis.Sil(s.SiparisId, s.Eno);
        Yenile();
    }

    private void Onayla(SiparisBaslik s)
    {
        // Only an order still in Yeni and not flagged as invoiced can be confirmed. Any other
        // state gets an information message and no service call.
        if (s.Durum != SiparisDurum.Yeni || s.FtKesildi) { Mesaj.Goster(this, "Yalnız yeni sipariş onaylanabilir.", "CyvoDor", icon: MessageBoxIcon.Information); return; }
        SiparisServis.Onayla(s.SiparisId);
        Yenile();
    }

    private void Hazirlaniyor(SiparisBaslik s)
    {
        // Preparation follows Onaylı only, keeping the path Yeni → Onaylı → Hazırlanıyor.
        if (s.Durum != SiparisDurum.Onayli || s.FtKesildi) { Mesaj.Goster(this, "Yalnız onaylı sipariş hazırlanıyor olarak işaretlenebilir.", "CyvoDor", icon: MessageBoxIcon.Information); return; }
        SiparisServis.Hazirlaniyor(s.SiparisId);
        Yenile();
    }

    /// <summary>Siparişin başlık ve satırlarıyla yeni fatura kartı açar; fatura kaydedilirse sipariş
    /// "Fatura Kesildi" olarak işaretlenir (rezervden düşer).</summary>
    private void FaturayaAktar(SiparisBaslik s)
    {
        // Both the flag and the status are checked, because DurumAd treats either one as invoiced.
        if (s.FtKesildi || s.Durum == SiparisDurum.FaturaKesildi)
        {
            Mesaj.Goster(this, "Bu sipariş zaten faturaya aktarılmış.", "CyvoDor", icon: MessageBoxIcon.Information);
            return;
        }
        var satirlar = SiparisServis.Satirlar(s.SiparisId);
        // Lines are loaded before the card opens, so an order with no lines is stopped without
        // showing an invoice form.
        if (satirlar.Count == 0)
        {
            Mesaj.Goster(this, "Sipariş satırı yok, faturaya aktarılamaz.", "CyvoDor", icon: MessageBoxIcon.Warning);
            return;
        }
        using var f = new FaturaKartForm(s.Satis, siparisKaynak: new SiparisFaturaKaynak(s, satirlar));
        // The order is marked only when the card returns OK with a positive SonFatId. A cancelled
        // or unsaved invoice leaves the order as it was and skips the refresh.
        if (f.ShowDialog(this) == DialogResult.OK && f.SonFatId > 0)
        {
            SiparisServis.FaturayaAktarildiIsaretle(s.SiparisId, f.SonFatId);
            Yenile();
        }
    }
}
