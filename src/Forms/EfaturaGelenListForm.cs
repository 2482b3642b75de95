/*
 * Lists incoming e-invoices for the user's branch within a date range, and lets the user view one
 * or import it as a purchase invoice. The base list form fetches rows through Getir, turns each
 * into cells with SatirDegerleri, and uses HucreRengi and OzetMetni for colouring and the footer.
 * Search filters the fetched list in memory. Importing finds the supplier account from the tax
 * number, or from an account the user picks, then refreshes the list.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Gelen e-faturalar (İzibiz, tarih aralığı): görüntüle ve alış faturası olarak içeri al.
/// Tedarikçi VKN'si bir cariyle eşleşmezse cari seçtirilir.
/// </summary>
public sealed class EfaturaGelenListForm : BaseListForm<GelenFaturaOzet>
{
    /// <summary>
    /// The default range covers the last 30 days up to today.
    /// </summary>
    private readonly DateTimePicker _t1 = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddDays(-30) };
    private readonly DateTimePicker _t2 = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };

    protected override string EkranBaslik => "Gelen E-Faturalar";
    protected override string AramaIpucu => "Satıcı / fatura no ara…";
    protected override bool DurumSekmeleriVar => false;
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Görüntüle";

    protected override IEnumerable<(string Ad, Action<GelenFaturaOzet> Eylem)> EkIslemler =>
        new (string, Action<GelenFaturaOzet>)[] { ("İçeri Al", IceriAl) };

    protected override Control UstFiltreBar()
    {
        var p = new FlowLayoutPanel { Height = 40, Dock = DockStyle.Top, BackColor = UiTema.Panel, Padding = new Padding(10, 6, 10, 4) };
        p.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        p.Controls.Add(_t1);
        p.Controls.Add(new Label { Text = "—", AutoSize = true, Margin = new Padding(4, 6, 4, 0) });
        p.Controls.Add(_t2);
        var listele = new PosButton { Text = "Listele", Size = new Size(96, 28), Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Margin = new Padding(10, 0, 0, 0) };
        // Changing a date alone does not refetch; only this button does.
        listele.Click += (_, _) => Yenile();
        p.Controls.Add(listele);
        return p;
    }

    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("no", "Fatura No", 13);
        Kol("satici", "Satıcı", 30);
        Kol("vkn", "VKN/TCKN", 11);
        Kol("toplam", "Toplam", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("doviz", "Döviz", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("durum", "Durum", 10, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<GelenFaturaOzet> Getir(GridSorgu sorgu)
    {
        DateTime t1 = _t1.Value.Date, t2 = _t2.Value.Date;
        // The whole range is fetched on every refresh, and the search is applied afterwards.
        var liste = EfaturaServis.GelenListele(Auth.Oturum.Kullanici.SubeId, t1, t2);
        string q = sorgu.Arama.Trim();
        // Seller name and invoice number match ignoring case; the tax number matches as a plain
        // substring. An empty search returns the fetched list unchanged.
        return q.Length == 0 ? liste : liste.Where(x => x.SaticiAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.EFatNo.Contains(q, StringComparison.OrdinalIgnoreCase) || x.SaticiVkn.Contains(q));
    }

    /// <summary>
    /// The value order must follow the columns defined in KolonlariKur; a missing date shows as an
    /// empty cell.
    /// </summary>
    protected override object?[] SatirDegerleri(GelenFaturaOzet g) =>
        new object?[] { g.Tarih?.ToString("dd.MM.yyyy") ?? "", g.EFatNo, g.SaticiAdi, g.SaticiVkn, g.Toplam, g.Doviz, g.IceriAlindi ? "İçeri alındı" : "Yeni" };

    /// <summary>
    /// Only the status column is coloured: "Yeni" in the accent colour, and imported rows in the
    /// success colour.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "durum" ? (metin == "Yeni" ? UiTema.Vurgu : UiTema.Basari) : null;

    /// <summary>
    /// The footer counts invoices not yet imported and sums Toplam over the rows currently listed.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<GelenFaturaOzet> k) =>
        $"{k.Count} fatura · {k.Count(x => !x.IceriAlindi)} yeni · Toplam {k.Sum(x => x.Toplam):N2}";

    protected override void Detay(GelenFaturaOzet g)
    {
        try
        {
            UseWaitCursor = true;
            // The preview is built before the form opens, so any failure lands in the catch and no
            // window appears.
            using var f = new EfaturaGoruntuForm(EfaturaGoruntuServis.GelenFaturaOnizle(g.Uuid));
            f.ShowDialog(this);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Görüntülenemedi:\n" + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    private void IceriAl(GelenFaturaOzet g)
    {
        // An invoice that is already imported is refused before any lookup.
        if (g.IceriAlindi) { Mesaj.Bilgi(this, "Bu fatura zaten içeri alınmış."); return; }
        try
        {
            // The supplier account comes from the VKN; without a match the user picks one.
            int? hesapId = EfaturaServis.HesapBul(g.SaticiVkn);
            if (hesapId is null)
            {
                // Declining here, or cancelling the picker, ends without importing anything.
                if (!Mesaj.Onay(this, $"{g.SaticiVkn} VKN'li cari bulunamadı ({g.SaticiAdi}).\nFaturayı bağlamak için cari seçilsin mi?")) return;
                using var sec = new OdemeForm.CariSecDialog(g.SaticiAdi);
                if (sec.ShowDialog(this) != DialogResult.OK || sec.Secili == null) return;
                hesapId = sec.Secili.HesapId;
            }
            // Uses the first purchase document type; the literal pair is used only when that list
            // is empty.
            FisTur tur = FaturaServis.FisTurler(false).FirstOrDefault() ?? new FisTur(51, "Alış Faturası");
            int fatId = EfaturaServis.GelenIceriAl(g.Uuid, hesapId.Value, tur.Id, tur.Ad);
            Mesaj.Bilgi(this, $"Fatura içeri alındı (#{fatId}).");
            // Refreshes so the row shows as imported.
            Yenile();
        }
        catch (Exception ex) { Mesaj.Hata(this, "İçeri alınamadı:\n" + ex.Message); }
    }
}
