/*
 * Builds a vehicle loading list from either unsent sales invoices or open sales orders in a date
 * window. It shows those documents in a checkable grid and sums the stock lines of the ticked ones
 * into one row per product and unit. Date, depot, branch and status controls only set fields.
 * Listele, the source combo and the selection buttons call Yenile. Getir is the data path: unless
 * _yalnizHesapla is set, it re-reads documents and lines through VeriOku and refills the document
 * grid, then aggregates the cached lines. Selection is kept as excluded ids in _haric, so every
 * document counts until it is unticked.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Araç Yükleme Listesi — e-belgesi gönderilmemiş satış faturalarındaki ürünlerin
/// toplam miktarı. Depo personeli araca hangi ürünü, kaç adet yükleyeceğini bunu
/// basıp imzalayarak anlar.
///  - FATIS.FISTURID = 52 (Satış Faturaları)
///  - E-belgesi gönderilmiş faturalar hariç; tarih aralığı + depo / şube filtresi
/// Satış Siparişleri seçiliyken fatura yerine açık siparişler aynı mantıkla okunur.
/// </summary>
public sealed class AracYuklemeRaporForm : BaseListForm<AracYuklemeSatir>
{
    /// <summary>
    /// The numeric values match the source combo's item indexes, 0 for invoices and 1 for orders.
    /// </summary>
    private enum Kaynak { Fatura = 0, Siparis = 1 }

    private Kaynak _kaynak;
    /// <summary>
    /// The default window runs from seven days before today to seven days after it. The pickers
    /// store only the date part of later changes.
    /// </summary>
    private DateTime _t1 = DateTime.Today.AddDays(-7);
    private DateTime _t2 = DateTime.Today.AddDays(7);
    private int _depoId;
    private int _subeId;
    /// <summary>
    /// When set, the next Getir call skips the database read and the grid refill and only
    /// re-aggregates _kalemler. Getir clears it again right away.
    /// </summary>
    private bool _yalnizHesapla;
    /// <summary>
    /// True when the raw invoice list held 500 or more rows. The document summary then shows a
    /// warning.
    /// </summary>
    private bool _sinirDolu;
    /// <summary>Siparişlerde -1 = tüm açık durumlar (Yeni/Onaylı/Hazırlanıyor).</summary>
    private int _sipDurum = -1;

    /// <summary>
    /// Documents from the last read, ordered by date then number. Both the grid rows and the
    /// aggregation are driven from this list.
    /// </summary>
    private List<Belge> _belgeler = [];
    private List<Kalem> _kalemler = [];
    /// <summary>
    /// Ids the user unticked. An empty set means every document in _belgeler is loaded.
    /// </summary>
    private readonly HashSet<int> _haric = [];
    /// <summary>
    /// Maps depot id to name for the grid's Depo column. It stays empty if reading the depots
    /// fails.
    /// </summary>
    private Dictionary<int, string> _depoAdlari = [];

    private DataGridView? _belgeGrid;
    private Label? _belgeOzet;
    private Label? _durumEtiket;
    private ComboBox? _durumCombo;

    protected override string EkranBaslik => "Araç Yükleme Listesi";
    protected override string AramaIpucu => "Stok kodu / adı / barkod ara…";
    /// <summary>
    /// The list is read-only, so add, edit and delete actions are turned off and only PDF output is
    /// offered.
    /// </summary>
    protected override bool EkleVar => false;
    protected override bool DuzeltVar => false;
    protected override bool SilVar => false;
    protected override bool PdfVar => true;
    protected override bool DurumSekmeleriVar => false;
    /// <summary>
    /// Report period text, such as "Satış Faturaları · 01.03.2024 - 15.03.2024 · 12 fatura". The
    /// count is of ticked documents only.
    /// </summary>
    protected override string RaporDonem =>
        $@"{KaynakAdi} · {_t1:dd.MM.yyyy} - {_t2:dd.MM.yyyy} · {SeciliBelgeler().Count()} {BelgeTekil}";

    private string KaynakAdi => _kaynak == Kaynak.Fatura ? "Satış Faturaları" : "Satış Siparişleri";
    private string BelgeTekil => _kaynak == Kaynak.Fatura ? "fatura" : "sipariş";

    /// <summary>Yüklemeye dahil edilen belgeler — varsayılan hepsi; personelin işaretlediği haricler çıkar.</summary>
    private IEnumerable<Belge> SeciliBelgeler() => _belgeler.Where(b => !_haric.Contains(b.Id));

    protected override Control UstFiltreBar()
    {
        // The fixed 300-pixel height is shared by the filter row, the summary label and the
        // document grid, which takes whatever space is left.
        var wrap = new Panel { Height = 300, BackColor = UiTema.Panel };

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2), WrapContents = false
        };

        var kaynakCombo = Combo(190);
        kaynakCombo.Items.AddRange(["Satış Faturaları (gönderilmemiş)", "Satış Siparişleri (açık)"]);
        kaynakCombo.SelectedIndex = 0;
        kaynakCombo.SelectedIndexChanged += (_, _) =>
        {
            // Switching the source hides or shows the order-status filter. It also clears the
            // exclusions and triggers a full reload.
            _kaynak = kaynakCombo.SelectedIndex == 1 ? Kaynak.Siparis : Kaynak.Fatura;
            _durumEtiket!.Visible = _durumCombo!.Visible = _kaynak == Kaynak.Siparis;
            _haric.Clear(); // kaynak değişince belge kümeleri tamamen farklı
            Yenile();
        };

        var t1 = Picker(_t1);
        // Changing a date only stores it. The list is not reloaded until Listele is pressed.
        t1.ValueChanged += (_, _) => { _t1 = t1.Value.Date; };
        var t2 = Picker(_t2);
        t2.ValueChanged += (_, _) => { _t2 = t2.Value.Date; };

        var depoCombo = Combo(150);
        // The id-0 "Tümü" entry means no depot filter, because the read methods filter only when
        // _depoId > 0.
        depoCombo.Items.Add(new FaturaTanim(0, "— Tümü —"));
        try
        {
            var depolar = FaturaServis.Depolar();
            _depoAdlari = depolar.ToDictionary(d => d.Id, d => d.Ad);
            foreach (var d in depolar) depoCombo.Items.Add(d);
        }
        catch { /* depolar boş geçilebilir */ }
        depoCombo.SelectedIndex = 0;
        depoCombo.SelectedIndexChanged += (_, _) =>
            _depoId = depoCombo.SelectedItem is FaturaTanim d ? d.Id : 0;

        var subeCombo = Combo(150);
        subeCombo.Items.Add(new FaturaTanim(0, "— Tümü —"));
        try { foreach (var s in FaturaServis.Subeler()) subeCombo.Items.Add(s); }
        catch { /* şubeler boş geçilebilir */ }
        subeCombo.SelectedIndex = 0;
        subeCombo.SelectedIndexChanged += (_, _) =>
            _subeId = subeCombo.SelectedItem is FaturaTanim s ? s.Id : 0;

        _durumEtiket = Etiket("Durum:");
        _durumCombo = Combo(140);
        _durumCombo.Items.AddRange(["— Tüm Açık —", "Yeni", "Onaylı", "Hazırlanıyor"]);
        _durumCombo.SelectedIndex = 0;
        _durumCombo.SelectedIndexChanged += (_, _) =>
            _sipDurum = _durumCombo.SelectedIndex - 1; // -1 tüm açıklar
        // Hidden at start because the source starts on invoices.
        _durumEtiket.Visible = _durumCombo.Visible = false;

        var btn = Buton("Listele", Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), 96);
        btn.Click += (_, _) => Yenile();

        var tumu = Buton("Tümünü Seç", UiTema.Basari, UiTema.BasariKoyu, 110);
        // Clearing the exclusion set ticks every document.
        tumu.Click += (_, _) => { _haric.Clear(); SecimDegisti(); };

        var hic = Buton("Seçimi Kaldır", UiTema.Tehlike, UiTema.TehlikeKoyu, 120);
        // Adding every current id to the exclusion set unticks all of them.
        hic.Click += (_, _) => { foreach (var b in _belgeler) _haric.Add(b.Id); SecimDegisti(); };

        flow.Controls.Add(Etiket("Kaynak:"));
        flow.Controls.Add(kaynakCombo);
        flow.Controls.Add(Etiket("Tarih:"));
        flow.Controls.Add(t1);
        flow.Controls.Add(Etiket("—"));
        flow.Controls.Add(t2);
        flow.Controls.Add(Etiket("Depo:"));
        flow.Controls.Add(depoCombo);
        flow.Controls.Add(Etiket("Şube:"));
        flow.Controls.Add(subeCombo);
        flow.Controls.Add(_durumEtiket);
        flow.Controls.Add(_durumCombo);
        flow.Controls.Add(btn);
        flow.Controls.Add(tumu);
        flow.Controls.Add(hic);

        _belgeOzet = new Label
        {
            Dock = DockStyle.Top, Height = 26, ForeColor = UiTema.Metin, BackColor = UiTema.Panel,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Padding = new Padding(10, 4, 0, 0)
        };

        _belgeGrid = BelgeGridKur();
        var gridBand = new Panel
        {
            Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 6), BackColor = UiTema.Panel
        };
        gridBand.Controls.Add(_belgeGrid);

        // WinForms docks the last-added control first. So flow sits at the very top, the summary
        // label below it, and gridBand fills the rest.
        wrap.Controls.Add(gridBand);
        wrap.Controls.Add(_belgeOzet);
        wrap.Controls.Add(flow);
        return wrap;
    }

    private DataGridView BelgeGridKur()
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = UiTema.KutuZemin, BorderStyle = BorderStyle.FixedSingle,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            EnableHeadersVisualStyles = false,
            Font = new Font("Segoe UI", 9.5F),
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 30
        };
        g.RowTemplate.Height = 26;
        UiTema.IzgaraTema(g);
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);

        // Unbound checkbox column at index 0. The click handlers below rely on that index.
        g.Columns.Add(new DataGridViewCheckBoxColumn
        { Name = "sec", HeaderText = "Yükle", FillWeight = 5 });
        Kolon(g, "no", "Belge No", 12);
        Kolon(g, "tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kolon(g, "cari", "Müşteri", 30);
        Kolon(g, "depo", "Depo", 12);
        Kolon(g, "durum", "Durum", 13);
        Kolon(g, "kalem", "Kalem", 6, DataGridViewContentAlignment.MiddleRight);
        Kolon(g, "tutar", "Tutar", 10, DataGridViewContentAlignment.MiddleRight);

        // The grid is ReadOnly, so ticks never change by themselves. A click on the checkbox cell
        // or a double-click on any other cell toggles through SatirCevir, and SecimDegisti redraws
        // the tick.
        g.CellClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 0) SatirCevir(e.RowIndex); };
        g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex > 0) SatirCevir(e.RowIndex); };
        g.KeyDown += (_, e) =>
        {
            // Space toggles the current row. SuppressKeyPress stops the grid from also acting on
            // the key.
            if (e.KeyCode == Keys.Space && g.CurrentRow != null)
            { e.Handled = true; e.SuppressKeyPress = true; SatirCevir(g.CurrentRow.Index); }
        };
        return g;
    }

    private static void Kolon(DataGridView g, string ad, string baslik, int agirlik,
        DataGridViewContentAlignment hiza = DataGridViewContentAlignment.MiddleLeft)
    {
        var kol = new DataGridViewTextBoxColumn { Name = ad, HeaderText = baslik, FillWeight = agirlik };
        kol.DefaultCellStyle.Alignment = hiza;
        g.Columns.Add(kol);
    }

    private void SatirCevir(int satir)
    {
        // Each row's Tag carries the document id. Rows without an int Tag are ignored.
        if (_belgeGrid!.Rows[satir].Tag is not int id) return;
        // Remove returns false when the id was not excluded, so one call either re-includes the
        // document or excludes it.
        if (!_haric.Remove(id)) _haric.Add(id);
        SecimDegisti();
    }

    /// <summary>Tikler, özet ve ürün listesi tek noktadan tazelenir — kümeler belge kimliğiyle tutulur.</summary>
    private void SecimDegisti()
    {
        foreach (DataGridViewRow r in _belgeGrid!.Rows)
            if (r.Tag is int id) r.Cells[0].Value = !_haric.Contains(id);
        BelgeOzetYaz();
        _yalnizHesapla = true; // ızgara zaten güncel
        Yenile();
    }

    private void BelgeGridDoldur()
    {
        // Called off the UI thread, it re-posts itself with BeginInvoke and returns at once. The
        // grid is then filled later on the UI thread.
        if (InvokeRequired) { BeginInvoke(BelgeGridDoldur); return; }

        // Line count per document id. Documents with no stock lines show "0".
        var kalemSayisi = _kalemler.GroupBy(k => k.BelgeId).ToDictionary(x => x.Key, x => x.Count());
        // Column headers follow the source: invoices show e-document state and orders show order
        // status in the same column.
        _belgeGrid!.Columns["no"]!.HeaderText = _kaynak == Kaynak.Fatura ? "Fatura No" : "Sipariş No";
        _belgeGrid.Columns["durum"]!.HeaderText = _kaynak == Kaynak.Fatura ? "E-Belge" : "Sipariş Durumu";

        _belgeGrid.SuspendLayout();
        _belgeGrid.Rows.Clear();
        foreach (var b in _belgeler)
        {
            var i = _belgeGrid.Rows.Add(
                !_haric.Contains(b.Id),
                b.No,
                b.Tarih.ToString("dd.MM.yyyy"),
                b.Musteri,
                b.DepoId > 0 && _depoAdlari.TryGetValue(b.DepoId, out var dAd) ? dAd : "",
                b.Durum,
                kalemSayisi.TryGetValue(b.Id, out var n) ? n.ToString() : "0",
                b.Tutar.ToString("N2", Tr));
            _belgeGrid.Rows[i].Tag = b.Id;
        }
        _belgeGrid.ResumeLayout();
        BelgeOzetYaz();
    }

    private void BelgeOzetYaz()
    {
        var sel = SeciliBelgeler().ToList();
        var kaynak = _kaynak == Kaynak.Fatura ? "Gönderilmemiş Stok Satış Faturaları" : "Açık Satış Siparişleri";
        _belgeOzet!.Text =
            $"{kaynak} — {_belgeler.Count} {BelgeTekil}, yüklemeye seçili {sel.Count} " +
            $"(tutar {sel.Sum(b => b.Tutar).ToString("N2", Tr)})" +
            (_sinirDolu ? "   — DİKKAT: 500 kayıt sınırına ulaşıldı, tarih aralığını daraltın" : "");
    }

    /// <summary>
    /// Reads documents and lines for the current source. It then drops exclusions whose ids are no
    /// longer in the new document list.
    /// </summary>
    private void VeriOku()
    {
        if (_kaynak == Kaynak.Fatura) FaturalariOku(); else SiparisleriOku();
        _haric.IntersectWith(_belgeler.Select(b => b.Id)); // tarih aralığı dışına çıkanlar kümeden düşer
    }

    private void FaturalariOku()
    {
        // Satış faturaları (FISTURID = 52) içinden e-belgesi gönderilmemiş olanlar; depo/şube filtresi.
        var liste = FaturaServis.Listele(true, _t1, _t2, KayitDurum.Aktif);
        // Measured on the raw list before the type, e-document, depot and branch filters, so the
        // warning can appear even when few rows remain.
        _sinirDolu = liste.Count >= 500;
        IEnumerable<FaturaBaslik> f = liste.Where(x =>
            x.FisTurId == 52 && !x.EBelgeGonderildi);
        if (_depoId > 0) f = f.Where(x => x.DepoId == _depoId);
        if (_subeId > 0) f = f.Where(x => x.SubeId == _subeId);

        // DistinctBy keeps one row per FatId, so a document repeated in the service result is
        // counted once.
        _belgeler = f.DistinctBy(x => x.FatId).OrderBy(x => x.Tarih).ThenBy(x => x.FatNo)
            .Select(x => new Belge(
                x.FatId,
                x.FatNo.Length > 0 ? x.FatNo : $"ID:{x.FatId}",
                x.Tarih,
                x.Firma.Length > 0 ? x.Firma : x.Unvani,
                x.DepoId,
                x.EFatNoVerildiGonderilmedi ? "Numara verildi" : (x.EDevletDurum > 0 ? "Gönderilmedi" : "Kağıt / e-belge yok"),
                x.GToplam))
            .ToList();

        // {0} is filled with a comma-separated id list. Deleted lines and lines without a stock id
        // are excluded. The stock name comes from the firm's STOK row when one matches.
        const string kalemSql = """
            SELECT FI.FATID AS BELGEID, FI.STOKID, ISNULL(FI.KODU,'') KODU, FI.BARKOD, FI.ADET AS MIKTAR, FI.FBIRIM,
                     S.ADI AS STOKADI
              FROM FATISL FI WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON FI.STOKID = S.STOKID AND S.FIRMAID = @FIRMAID
              WHERE FI.FATID IN ({0}) AND ISNULL(FI.SIL,0)=0 AND ISNULL(FI.STOKID,0) > 0
            """;
        _kalemler = KalemleriOku(_belgeler.Select(b => b.Id).ToList(), kalemSql);
    }

    private void SiparisleriOku()
    {
        // Order reads never set the record-limit warning.
        _sinirDolu = false;

        // Açık sipariş: Durum < 3 olanlar; fatura kesilmiş siparişler dahil değil.
        var f = SiparisServis.Listele(true, _t1, _t2, KayitDurum.Aktif).Where(s =>
            (int)s.Durum < 3 && !s.FtKesildi);
        if (_sipDurum >= 0) f = f.Where(s => (int)s.Durum == _sipDurum);
        if (_depoId > 0) f = f.Where(s => s.DepoId == _depoId);
        if (_subeId > 0) f = f.Where(s => s.SubeId == _subeId);

        _belgeler = f.OrderBy(s => s.Tarih).ThenBy(s => s.Eno)
            .Select(s =>
            {
                var no = s.Eno.Length > 0 ? s.Eno : $"ID:{s.SiparisId}";
                var d = s.Tarih;
                var cari = s.CariAdi.Length > 0 ? s.CariAdi : s.Unvan;
                var depo = s.DepoId;
                var durum = s.Durum switch
                {
                    SiparisDurum.Yeni => "Yeni",
                    SiparisDurum.Onayli => "Onaylı",
                    SiparisDurum.Hazirlaniyor => "Hazırlanıyor",
                    _ => ""
                };
                // Status values outside the three open states would show an empty status text.
                return new Belge(s.SiparisId, no, d, cari, depo, durum, s.TTutar);
            })
            .ToList();

        // SIPARISDETAY kalemleri — STOKID=0 olanlar hariç.
        const string kalemSql = """
            SELECT D.SIPARISID AS BELGEID, D.STOKID, ISNULL(S.KODU,'') KODU, D.BARKOD, D.MIKTAR, D.FBIRIM,
                     ISNULL(NULLIF(S.ADI,''), D.ACIKLAMA) AS STOKADI
              FROM SIPARISDETAY D WITH (NOLOCK)
              LEFT JOIN STOK S WITH (NOLOCK) ON S.STOKID = D.STOKID AND S.FIRMAID = @FIRMAID
              WHERE D.SIPARISID IN ({0}) AND ISNULL(D.STOKID,0) > 0
            """;
        _kalemler = KalemleriOku(_belgeler.Select(b => b.Id).ToList(), kalemSql);
    }

    private static List<Kalem> KalemleriOku(List<int> idler, string sql)
    {
        var list = new List<Kalem>();
        // No documents gives an empty list without querying.
        if (idler.Count == 0) return list;
        var firmaId = Oturum.Kullanici.FirmaId;
        // Binlerce belge varsa IN listesi patlar — parçalanır.
        foreach (var parca in idler.Chunk(400))
        {
            var sonuc = SpHelper.SorguTablo(string.Format(sql, string.Join(',', parca)),
                ("@FIRMAID", firmaId));
            foreach (DataRow row in sonuc.Rows)
                list.Add(new Kalem(
                    row.Tam("BELGEID", 0), row.Tam("STOKID", 0),
                    row.Str("KODU"), row.Str("STOKADI"), row.Str("BARKOD"),
                    row.Str("FBIRIM", "ADET"), row.Ondalik("MIKTAR", 0m)));
        }
        return list;
    }

    /// <summary>
    /// Columns of the main product grid. Their order must match the array built in SatirDegerleri.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("kodu", "Stok Kodu", 12);
        Kol("adi", "Stok Adı", 40);
        Kol("barkod", "Barkod", 16);
        Kol("birim", "Birim", 8);
        Kol("miktar", "Yüklenecek Miktar", 14, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("belge", "Belge Sayısı", 10, DataGridViewContentAlignment.MiddleRight, fmt: "N0");
    }

    protected override IEnumerable<AracYuklemeSatir> Getir(GridSorgu sorgu)
    {
        if (!_yalnizHesapla)
        {
            // Full path: re-read the data, then refill the document grid. The fill may be posted
            // to the UI thread and finish after aggregation.
            VeriOku();
            BelgeGridDoldur();
        }
        _yalnizHesapla = false;

        // Snapshot of the ticked document ids used to filter the cached lines.
        var secili = SeciliBelgeler().Select(b => b.Id).ToHashSet();

        // Aynı ürün farklı birimlerle geçebilir — birim ayrı satır kalsın, karışmasın.
        var list = _kalemler.Where(k => secili.Contains(k.BelgeId))
            .GroupBy(k => (k.StokId, Birim: k.Birim.Trim().ToUpperInvariant()))
            .Select(g =>
            {
                // The name and displayed unit come from the first line in the group. Code and
                // barcode take the first non-empty value found.
                var ilk = g.First();
                return new AracYuklemeSatir
                {
                    StokId = g.Key.StokId,
                    Kodu = g.Select(k => k.Kodu).FirstOrDefault(s => s.Length > 0) ?? "",
                    Adi = ilk.Adi,
                    Barkod = g.Select(k => k.Barkod).FirstOrDefault(s => s.Length > 0) ?? "",
                    Birim = ilk.Birim,
                    Miktar = g.Sum(k => k.Adet),
                    BelgeAdet = g.Select(k => k.BelgeId).Distinct().Count()
                };
            })
            .OrderBy(s => s.Adi, StringComparer.Create(Tr, true))
            .ToList();

        // The search is applied after aggregation, so it hides rows without changing the totals of
        // the rows it keeps.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return list;
        return list.Where(s => s.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.Adi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.Barkod.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same order as the six columns created in KolonlariKur.
    /// </summary>
    protected override object[] SatirDegerleri(AracYuklemeSatir s) =>
        [s.Kodu, s.Adi, s.Barkod, s.Birim, s.Miktar, s.BelgeAdet];

    protected override string OzetMetni(IReadOnlyList<AracYuklemeSatir> kayitlar) =>
        $"{kayitlar.Count} ürün · {SeciliBelgeler().Count()} {BelgeTekil} · " +
        $"Toplam miktar {kayitlar.Sum(s => s.Miktar).ToString("N2", Tr)}";

    // --- ufak kurucular
    private static Label Etiket(string t) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0)
    };

    private static DateTimePicker Picker(DateTime v) => new()
    {
        Format = DateTimePickerFormat.Short, Value = v, Width = 120,
        Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 5, 0, 0)
    };

    private static ComboBox Combo(int w) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = w,
        Font = new Font("Segoe UI", 9.5F), Margin = new Padding(0, 5, 12, 0)
    };

    private static PosButton Buton(string metin, Color renk, Color renkAlt, int w) => new()
    {
        Text = metin, Renk = renk, RenkAlt = renkAlt, Size = new Size(w, 34),
        Margin = new Padding(10, 2, 0, 2)
    };

    /// <summary>
    /// Id is the invoice FatId or the order SiparisId, depending on the source that built the list.
    /// </summary>
    private sealed record Belge(int Id, string No, DateTime Tarih, string Musteri, int DepoId,
        string Durum, decimal Tutar);

    /// <summary>
    /// BelgeId links a line to Belge.Id. Adet is the line quantity summed into Miktar.
    /// </summary>
    private sealed record Kalem(int BelgeId, int StokId, string Kodu, string Adi, string Barkod,
        string Birim, decimal Adet);
}
