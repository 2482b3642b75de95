/*
 * Shared base for grouped report screens of row type T. The constructor builds the title bar,
 * toolbar, bottom bar and a GrupIzgara grid. On load, the subclass's filter bar is slotted in and
 * its Kol calls register the columns. GridKur then builds a DataTable with value columns, hidden
 * sort-key companions and an object column, bound through a BindingSource. Yenile passes the
 * chosen state and search text to Getir and refills the table through BaseListForm's shared
 * helpers. The grid paints group totals from the binding source onto each group's header band.
 * Print, PDF and Excel all take rows from the binding source in on-screen order.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Syncfusion.WinForms.DataGrid;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Gruplu rapor ekranlarının ortak tabanı: üstte rapora özgü filtre çubuğu (tarih aralığı vb.), arama,
/// gruplanabilir ızgara (<see cref="SfDataGrid"/>), grup başlıklarında sayısal kolonların grup toplamları,
/// altta özet satırı; Detay, özel işlemler, Yazdır, PDF ve Excel.
/// Alt sınıf kolonlarını <see cref="Kol"/> ile kurar, satırlarını <see cref="Getir"/> ile verir.
/// </summary>
public abstract class BaseGruplamaliRaporForm<T> : Form where T : class
{
    /// <summary>
    /// Used for the table locale, numeric cell formats, the colouring text and date parsing of sort
    /// keys.
    /// </summary>
    protected static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Always a GrupIzgara; Sirala and TabloDoldur cast to it to trigger group rebuilding.
    /// </summary>
    protected readonly SfDataGrid Izgara;
    protected readonly TextBox Arama = new() { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5f), Width = 286 };
    protected readonly Label Ozet = new();

    /// <summary>
    /// Filled only by Kol; its order sets the DataTable columns, the grid columns and the positions
    /// SatirDegerleri must match.
    /// </summary>
    private readonly List<BaseListForm<T>.KolonBilgi> _kolonlar = new();
    /// <summary>
    /// Refilled by the shared TabloDoldur on each load and passed to OzetMetni.
    /// </summary>
    private readonly List<T> _kayitlar = new();
    private readonly BindingSource _bs = new();
    /// <summary>
    /// Has no columns until GridKur runs; Yenile treats that as "grid not built yet".
    /// </summary>
    private DataTable _tablo = new();
    private KayitDurum _durum = KayitDurum.Aktif;
    /// <summary>
    /// One entry per state tab, used to restyle the buttons when the selection changes.
    /// </summary>
    private readonly List<(KayitDurum d, PosButton b, Color renk)> _durumSekme = new();
    /// <summary>
    /// Both are assigned by Baslik and AracCubugu during the constructor.
    /// </summary>
    private Label _baslikLbl = null!;
    private Panel _aracCubugu = null!;
    /// Satırın asıl nesnesini tutan gizli kolon; metin kolonlarının sıralama anahtarı kolonuna eklenen son ek.
    private const string ObjKolon = BaseListForm<T>.ObjKolon, SiralamaEk = BaseListForm<T>.SiralamaAnahtariEk;

    protected abstract string EkranBaslik { get; }
    protected abstract void KolonlariKur();
    protected abstract IEnumerable<T> Getir(GridSorgu sorgu);
    /// <summary>
    /// Must return one value per Kol call, in the same order.
    /// </summary>
    protected abstract object?[] SatirDegerleri(T kayit);

    /// Grup başlıklarında sayısal kolonların grup toplamları gösterilsin mi?
    protected virtual bool GrupToplamVar => true;
    /// Kolonun grup toplamı nasıl hesaplanır: "Sum", "Average", "Count", "Min", "Max" ("" = gösterme).
    protected virtual string OzetAgregat(string kolonAd) => "Sum";
    /// Açılışta uygulanan gruplama (kullanıcı sonra Grupla menüsünden değiştirebilir).
    protected virtual void VarsayilanGruplama() { }
    /// Araç çubuğunun altına yerleşen rapor filtre çubuğu (null = yok). Form yüklenirken bir kez kurulur.
    protected virtual Control? UstFiltreBar() => null;
    /// Aktif/Pasif/Silinen seçimi sunulsun mu?
    protected virtual bool DurumSekmeleriVar => true;
    protected virtual string AramaIpucu => "Ara…";
    protected virtual bool DetayVar => false;
    protected virtual string DetayBaslik => "Detay/Ekstre";
    protected virtual void Detay(T kayit) { }
    /// Araç çubuğunda seçili kayıt üzerinde çalışan özel işlem butonları (etiket, eylem).
    protected virtual IEnumerable<(string Ad, Action<T> Eylem)> EkIslemler => Array.Empty<(string, Action<T>)>();
    /// Hücreyi renklendir (kolon adı + hücre metni).
    protected virtual Color? HucreRengi(string kolonAd, string metin) => null;
    /// <summary>
    /// Default summary is the row count; returning null leaves the summary empty.
    /// </summary>
    protected virtual string? OzetMetni(IReadOnlyList<T> kayitlar) => $"{kayitlar.Count} kayıt";
    protected virtual bool PdfVar => false;
    /// Yazdırma ve PDF başlığındaki dönem metni.
    protected virtual string? RaporDonem => "";

    protected KayitDurum SeciliDurum => _durum;

    /// Seçili satırın asıl nesnesi.
    protected T? SeciliKayit => Izgara.CurrentRow?.DataBoundItem is DataRowView drv ? drv[ObjKolon] as T : null;

    /// <summary>
    /// Virtual members such as DetayVar, EkIslemler, PdfVar and DurumSekmeleriVar are read here,
    /// before the subclass constructor body runs, so overrides must not depend on fields that body
    /// sets.
    /// </summary>
    protected BaseGruplamaliRaporForm()
    {
        // Created first because Merkez docks it into the centre panel.
        Izgara = new GrupIzgara(this);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(900, 560);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        // Docked controls are laid out from the last added: title on top, toolbar under it, the
        // summary bar at the bottom and the grid filling the rest. The report's own filter bar is
        // slotted in under the toolbar on load, after the subclass constructor has run.
        Controls.Add(Merkez());
        Controls.Add(AltBar());
        Controls.Add(AracCubugu());
        Controls.Add(Baslik());
    }

    /// Alt sınıflar <see cref="KolonlariKur"/> içinde çağırır. <paramref name="fmt"/> verilen kolon sayısaldır
    /// (sağa yaslı, grup toplamı alınır).
    protected void Kol(string ad, string baslik, int agirlik, DataGridViewContentAlignment hiz = DataGridViewContentAlignment.MiddleLeft, string? fmt = null) =>
        _kolonlar.Add(new BaseListForm<T>.KolonBilgi(ad, baslik, agirlik, hiz, fmt, fmt is not null));

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Set on load rather than in the constructor, since EkranBaslik is an override.
        Text = $"CyvoDor — {EkranBaslik}";
        _baslikLbl.Text = EkranBaslik;
        if (UstFiltreBar() is { } ust)
        {
            ust.Dock = DockStyle.Top;
            Controls.Add(ust);
            // Controls stand at grid 0, bottom bar 1, toolbar 2, title 3, and the new bar is at 4;
            // moving it to 2 pushes toolbar and title up, so the title docks first, then the
            // toolbar, then this bar beneath it.
            Controls.SetChildIndex(ust, Controls.GetChildIndex(_aracCubugu));
        }
        // Columns must exist before GridKur, and the grid before default grouping and the first
        // fill.
        KolonlariKur();
        GridKur();
        VarsayilanGruplama();
        Yenile();
    }

    // ---- Başlık -----------------------------------------------------------------

    private Panel Baslik()
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Marka };
        // Mnemonics are off so an ampersand in a report title shows literally.
        _baslikLbl = new Label { ForeColor = Color.White, AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", 14f, FontStyle.Bold), Location = new Point(16, 12) };
        panel.Controls.Add(_baslikLbl);
        var kapat = new PosButton { Text = "&Kapat", GosterKisayol = true, Renk = UiTema.Karistir(UiTema.Marka, Color.White, 0.14f), Size = new Size(90, 34), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        kapat.Click += (_, _) => Close();
        panel.Controls.Add(kapat);
        // Keeps the 90 px button 16 px from the right edge on every resize.
        panel.Resize += (_, _) => kapat.Location = new Point(panel.Width - 106, 8);
        return panel;
    }

    // ---- Araç çubuğu: arama + Detay + özel işlemler + Grupla + Listele/Yazdır/PDF/Excel/Çıkış ----

    private Panel AracCubugu()
    {
        var cubuk = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(12, 10, 12, 10) };
        _aracCubugu = cubuk;
        var solGrup = new Panel { Dock = DockStyle.Left, Width = 330, BackColor = UiTema.Panel };
        solGrup.Controls.Add(new Label { Text = "Ara:", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(4, 9) });
        Arama.SetBounds(40, 4, 286, 26);
        // Enter reloads the report; marking the key handled and suppressed stops any further
        // handling of it.
        Arama.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; Yenile(); } };
        UiTema.Ipucu(Arama, AramaIpucu);
        solGrup.Controls.Add(Arama);

        var butonlar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        if (DetayVar)
            butonlar.Controls.Add(BaseListForm<T>.BtnSerit(DetayBaslik == "Detay/Ekstre" ? "De&tay/Ekstre" : "&" + DetayBaslik, Color.FromArgb(71, 85, 105), Color.FromArgb(51, 65, 85), (_, _) => IslemSecili(Detay), 108));
        foreach (var (ad, islem) in EkIslemler)
        {
            var e = islem;
            butonlar.Controls.Add(BaseListForm<T>.BtnSerit(ad, Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), (_, _) => IslemSecili(e), 96));
        }
        // Created with an empty handler because the real handler needs the button itself to anchor
        // the menu below it.
        PosButton grupla = BaseListForm<T>.BtnSerit("&Grupla ▾", Color.FromArgb(13, 148, 136), Color.FromArgb(15, 118, 110), (_, _) => { }, 104);
        grupla.Click += (_, _) => GruplaMenu().Show(grupla, new Point(0, grupla.Height));
        butonlar.Controls.Add(grupla);
        butonlar.Controls.Add(BaseListForm<T>.BtnSerit("&Listele", UiTema.Vurgu, UiTema.VurguKoyu, (_, _) => Yenile(), 96));
        butonlar.Controls.Add(BaseListForm<T>.BtnSerit("&Yazdır", UiTema.GriButon, null, (_, _) => Yazdir()));
        if (PdfVar) butonlar.Controls.Add(BaseListForm<T>.BtnSerit("&PDF", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => PdfAktar()));
        butonlar.Controls.Add(BaseListForm<T>.BtnSerit("E&xcel", UiTema.GriButon, null, (_, _) => ExcelAktar()));
        butonlar.Controls.Add(BaseListForm<T>.BtnSerit("&Çıkış", UiTema.GriButon, null, (_, _) => Close()));

        cubuk.Controls.Add(butonlar);
        cubuk.Controls.Add(solGrup);
        return cubuk;
    }

    private void IslemSecili(Action<T> islem)
    {
        T? k = SeciliKayit;
        // Without a selected row, only a notice is shown and the action is not run.
        if (k is null) { Mesaj.Goster(this, "Önce bir kayıt seçin.", icon: MessageBoxIcon.Information); return; }
        islem(k);
    }

    /// Kolonları listeleyen gruplama menüsü: işaretli kolonlar gruplanır, sırası işaretleme sırasıdır.
    private ContextMenuStrip GruplaMenu()
    {
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        foreach (var k in _kolonlar)
        {
            var kb = k;
            bool grupta = Izgara.GroupColumnDescriptions.Any(g => g.ColumnName == kb.Ad);
            var oge = new ToolStripMenuItem(kb.Baslik) { Checked = grupta };
            oge.Click += (_, _) =>
            {
                var mevcut = Izgara.GroupColumnDescriptions.FirstOrDefault(g => g.ColumnName == kb.Ad);
                if (mevcut != null) Izgara.GroupColumnDescriptions.Remove(mevcut);
                else Izgara.GroupColumnDescriptions.Add(new GroupColumnDescription { ColumnName = kb.Ad });
            };
            menu.Items.Add(oge);
        }
        menu.Items.Add(new ToolStripSeparator());
        // Disabled when nothing is grouped.
        var kaldir = new ToolStripMenuItem("Gruplamayı Kaldır") { Enabled = Izgara.GroupColumnDescriptions.Count > 0 };
        kaldir.Click += (_, _) => Izgara.GroupColumnDescriptions.Clear();
        menu.Items.Add(kaldir);
        // Disposal is deferred until after the Closed handler returns; a new menu is built per
        // click, so each one is disposed once.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        return menu;
    }

    // ---- Merkez: ızgara ------------------------------------------------------------

    private Panel Merkez()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(14, 10, 14, 6) };
        Izgara.Dock = DockStyle.Fill;
        // Header clicks (RowIndex -1) are ignored, and double-click opens Detay only when the
        // report offers it.
        Izgara.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && DetayVar) IslemSecili(Detay); };
        panel.Controls.Add(Izgara);
        return panel;
    }

    // ---- Alt bar: durum seçimi + özet ---------------------------------------------

    private Panel AltBar()
    {
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = UiTema.Panel, Padding = new Padding(14, 7, 14, 8) };
        Ozet.ForeColor = UiTema.MetinSoluk;
        Ozet.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        Ozet.UseMnemonic = false;
        if (DurumSekmeleriVar)
        {
            var serit = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 370, WrapContents = false, BackColor = UiTema.Panel };
            void Sekme(KayitDurum d, string metin, Color renk)
            {
                var b = new PosButton { Text = metin, Yaricap = 16, Size = new Size(110, 32), Margin = new Padding(0, 0, 8, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                // Clicking the already selected state does nothing; otherwise the state, button
                // styles and data change together.
                b.Click += (_, _) => { if (_durum == d) return; _durum = d; DurumSekmeStil(); Yenile(); };
                _durumSekme.Add((d, b, renk));
                serit.Controls.Add(b);
            }
            Sekme(KayitDurum.Aktif, "Aktif", UiTema.Basari);
            Sekme(KayitDurum.Pasif, "Pasif", UiTema.Uyari);
            Sekme(KayitDurum.Silinen, "Silinen", UiTema.Tehlike);
            // Applies the initial highlight to Aktif, the starting state.
            DurumSekmeStil();
            Ozet.Dock = DockStyle.Fill;
            Ozet.TextAlign = ContentAlignment.MiddleRight;
            // Added before the strip so the strip docks left first and the right-aligned summary
            // fills the rest.
            panel.Controls.Add(Ozet);
            panel.Controls.Add(serit);
        }
        else
        {
            Ozet.Dock = DockStyle.Fill;
            Ozet.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(Ozet);
        }
        return panel;
    }

    private void DurumSekmeStil() => BaseListForm<T>.DurumSekmeStil(_durumSekme, _durum);

    // ---- Izgara kurulumu ------------------------------------------------------------

    private void GridKur()
    {
        // Numeric columns are decimal and sort natively; each text column gets a hidden companion
        // holding its sort key (dates year first), and __obj carries the record itself.
        _tablo = new DataTable { Locale = Tr };
        foreach (var k in _kolonlar)
        {
            // Example: a text column Ad and a numeric column Tutar produce Ad, its sort-key
            // companion, Tutar, and finally the object column.
            _tablo.Columns.Add(k.Ad, k.Sayisal ? typeof(decimal) : typeof(string));
            if (!k.Sayisal) _tablo.Columns.Add(k.Ad + SiralamaEk, typeof(string));
        }
        _tablo.Columns.Add(ObjKolon, typeof(object));
        _bs.DataSource = _tablo;

        Izgara.AutoGenerateColumns = false;
        Izgara.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var k in _kolonlar)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = k.Ad,
                DataPropertyName = k.Ad,
                HeaderText = k.Baslik,
                FillWeight = Math.Max(1, k.Agirlik),
                SortMode = DataGridViewColumnSortMode.Programmatic,
            };
            // Only numeric columns get a format string, applied with Turkish culture.
            if (k.Sayisal) { c.DefaultCellStyle.Format = k.Fmt; c.DefaultCellStyle.FormatProvider = Tr; }
            c.DefaultCellStyle.Alignment = k.Hiz;
            Izgara.Columns.Add(c);
        }
        Izgara.DataSource = _bs;
        UiTema.IzgaraTema(Izgara);
        Izgara.BorderStyle = BorderStyle.None;
        Izgara.EnableHeadersVisualStyles = false;
        Izgara.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        Izgara.ReadOnly = true;
        Izgara.AllowUserToAddRows = false;
        Izgara.AllowUserToDeleteRows = false;
        Izgara.AllowUserToResizeRows = false;
        Izgara.RowHeadersVisible = false;
        Izgara.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Izgara.MultiSelect = false;
        Izgara.RowTemplate.Height = 26;
        Izgara.ColumnHeaderMouseClick += (_, e) => Sirala(e.ColumnIndex);
        Izgara.CellFormatting += (_, e) =>
        {
            // Header cells and empty values are never coloured; HucreRengi receives the value as
            // Turkish-formatted text.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value is null || e.Value is DBNull) return;
            var renk = HucreRengi(Izgara.Columns[e.ColumnIndex].Name, Convert.ToString(e.Value, Tr) ?? "");
            if (renk.HasValue) e.CellStyle.ForeColor = renk.Value;
        };
    }

    /// Başlığa tıklanan kolona göre artan/azalan sıralar; metin kolonları sıralama anahtarıyla sıralanır.
    private void Sirala(int kolonIx)
    {
        // Relies on the grid columns having been added in _kolonlar order by GridKur.
        if (kolonIx < 0 || kolonIx >= _kolonlar.Count) return;
        var kolon = Izgara.Columns[kolonIx];
        var k = _kolonlar.First(x => x.Ad == kolon.Name);
        // Toggle: only a column already ascending goes descending; an unsorted or descending one
        // goes ascending, so repeated clicks alternate.
        bool azalan = kolon.HeaderCell.SortGlyphDirection == SortOrder.Ascending;
        // Text columns sort on their hidden companion, so year-first date keys sort
        // chronologically.
        string alan = k.Sayisal ? k.Ad : k.Ad + SiralamaEk;
        // All glyphs are cleared first, leaving only the clicked column marked once the sort is
        // applied.
        foreach (DataGridViewColumn c in Izgara.Columns) c.HeaderCell.SortGlyphDirection = SortOrder.None;
        // The grid then puts its grouping columns in front of this sort. A plain name is written bare,
        // since Mono's BindingSource does not take [brackets] in Sort.
        if (!alan.All(ch => char.IsLetterOrDigit(ch) || ch == '_')) alan = "[" + alan + "]";
        _bs.Sort = alan + (azalan ? " DESC" : " ASC");
        ((GrupIzgara)Izgara).Yenilendi();
        kolon.HeaderCell.SortGlyphDirection = azalan ? SortOrder.Descending : SortOrder.Ascending;
    }

    // ---- Yenile -----------------------------------------------------------------------

    public void Yenile()
    {
        // Before the grid is built (a filter bar control firing during load) there is nothing to fill.
        if (_tablo.Columns.Count == 0) return;
        // Any failure in Getir or filling is shown as an error message, and the wait cursor is
        // reset in all cases.
        try
        {
            UseWaitCursor = true;
            // Search text is trimmed; the state comes from the bottom tabs.
            var sorgu = new GridSorgu { Durum = SeciliDurum, Arama = Arama.Text.Trim() };
            // The rows are materialised first, so Getir's query completes before the table
            // changes.
            TabloDoldur(Getir(sorgu).ToList());
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, $"Rapor alınamadı:\n{ex.Message}", icon: MessageBoxIcon.Error);
        }
        finally { UseWaitCursor = false; }
    }

    private void TabloDoldur(List<T> liste)
    {
        // Values match the Kol calls by position; text columns get the report's own sort key.
        BaseListForm<T>.TabloDoldur(liste, _kayitlar, _tablo, _kolonlar, SatirDegerleri, SiralamaAnahtari);
        ((GrupIzgara)Izgara).Yenilendi();
        // A null summary clears the label.
        Ozet.Text = OzetMetni(_kayitlar) ?? "";
    }

    /// Tarih metni → yyyy-MM-dd HH:mm:ss; diğer değerler metin olarak.
    private static string SiralamaAnahtari(object? deger)
    {
        // Null and DBNull give an empty key, so such rows come first in ascending order.
        if (deger is null || deger is DBNull) return "";
        if (deger is DateTime dt) return dt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        string metin = Convert.ToString(deger, Tr) ?? "";
        // Text in one of the shared date formats is rewritten year first, so comparing the strings
        // matches chronological order; any other text is returned unchanged.
        if (DateTime.TryParseExact(metin, BaseListForm<T>.TarihBicimleri, Tr, DateTimeStyles.None, out var tarih))
            return tarih.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return metin;
    }

    // ---- Grup toplamları -----------------------------------------------------------------

    /// Satır bir grup başlık bandı taşıyor mu (ızgara grubun ilk satırının üstünü bant için açar)?
    private int BantYuksekligi(int satir)
    {
        // The grid opens a band by giving the row a top padding; that padding is the band height,
        // and a row without its own style has none.
        DataGridViewRow r = Izgara.Rows.SharedRow(satir);
        return r.HasDefaultCellStyle ? r.DefaultCellStyle.Padding.Top : 0;
    }

    /// Grubun (başlık bandını taşıyan satırdan bir sonraki bantlı satıra kadar) sayısal kolon toplamları.
    private List<(int KolonIx, string Metin)> GrupToplamlari(int basSatir)
    {
        var sonuc = new List<(int, string)>();
        // The smaller of the two counts keeps the _bs indexing below in range.
        int adet = Math.Min(Izgara.Rows.Count, _bs.Count);
        int son = basSatir + 1;
        while (son < adet && BantYuksekligi(son) == 0) son++;
        foreach (var k in _kolonlar.Where(x => x.Sayisal))
        {
            // Missing or hidden numeric columns get no total.
            if (!Izgara.Columns.Contains(k.Ad) || !Izgara.Columns[k.Ad].Visible) continue;
            string agregat = OzetAgregat(k.Ad) ?? "";
            // An empty aggregate name hides this column's total.
            if (agregat.Length == 0) continue;
            // Grid rows follow the binding source one to one, so the values are read from the data.
            var degerler = new List<decimal>();
            for (int i = basSatir; i < son; i++)
                if (_bs[i] is DataRowView drv && drv[k.Ad] is decimal d)
                    degerler.Add(d);
            // Example: values 10, 20 and one DBNull give Sum 30, Count 2, Average 15. Unknown
            // names fall back to Sum, and Average, Min or Max over no values yield null, so
            // nothing is drawn.
            decimal? toplam = agregat switch
            {
                "Average" => degerler.Count > 0 ? degerler.Average() : null,
                "Count" => degerler.Count,
                "Min" => degerler.Count > 0 ? degerler.Min() : null,
                "Max" => degerler.Count > 0 ? degerler.Max() : null,
                _ => degerler.Sum(),
            };
            // Formatted with the column's own format string so the band text matches the cells.
            if (toplam is decimal t) sonuc.Add((Izgara.Columns[k.Ad].Index, t.ToString(k.Fmt, Tr)));
        }
        return sonuc;
    }

    /// Izgaranın grup başlık bandına, sayısal kolonların hizasına grup toplamlarını yazar.
    private void GrupToplamCiz(DataGridViewRowPostPaintEventArgs e)
    {
        // Nothing is drawn unless totals are enabled, grouping is active and the row lies within
        // the binding source.
        if (!GrupToplamVar || Izgara.GroupColumnDescriptions.Count == 0 || e.RowIndex < 0 || e.RowIndex >= _bs.Count) return;
        int bant = BantYuksekligi(e.RowIndex);
        if (bant <= 0) return;
        // Font and brush are created and disposed on every paint call.
        using var font = new Font(Izgara.Font, FontStyle.Bold);
        using var zemin = new SolidBrush(Color.FromArgb(226, 232, 240));
        foreach (var (ix, metin) in GrupToplamlari(e.RowIndex))
        {
            Rectangle kolon = Izgara.GetColumnDisplayRectangle(ix, false);
            // Columns scrolled out of view have no display width and are skipped.
            if (kolon.Width <= 0) continue;
            // Covers only the band height at the row's top, which is the group header area above
            // the row's cells.
            var r = new Rectangle(kolon.X, e.RowBounds.Top, kolon.Width, bant);
            e.Graphics.FillRectangle(zemin, r);
            // Inset 6 px and right aligned; NoPrefix keeps an ampersand in the text literal.
            TextRenderer.DrawText(e.Graphics, metin, font, Rectangle.Inflate(r, -6, 0), Color.FromArgb(15, 23, 42),
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// Grup başlığının üstüne grup toplamlarını çizen ızgara.
    private sealed class GrupIzgara : SfDataGrid
    {
        private readonly BaseGruplamaliRaporForm<T> _form;
        public GrupIzgara(BaseGruplamaliRaporForm<T> form) => _form = form;

        /// Satırlar ya da sıralama değişti: gruplar (grup kolonları önde) yeniden kurulur.
        public void Yenilendi() => OnSorted(EventArgs.Empty);

        protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
        {
            // The base painting runs first so the totals are drawn on top of the band.
            base.OnRowPostPaint(e);
            _form.GrupToplamCiz(e);
        }
    }

    // ---- Yazdır / PDF / Excel -------------------------------------------------------------

    private RaporVeriKaynak RaporKaynak() => new()
    {
        Anahtar = GetType().Name,
        Baslik = EkranBaslik,
        Tablo = GorunenTablo(),
        Alanlar = _kolonlar.Select(k => new RaporAlan { Ad = k.Ad, Baslik = k.Baslik, Sayisal = k.Sayisal, Fmt = k.Fmt, Agirlik = k.Agirlik }).ToList()
    };

    /// Ekrandaki sıra ve gruplamayla satırlar (yalnız rapor kolonları).
    private DataTable GorunenTablo()
    {
        // Holds only the report columns, with no sort companions and no object column, in
        // binding-source order, so sorting and grouping carry over.
        var t = new DataTable { Locale = Tr };
        foreach (var k in _kolonlar) t.Columns.Add(k.Ad, k.Sayisal ? typeof(decimal) : typeof(string));
        foreach (DataRowView drv in _bs)
            t.Rows.Add(_kolonlar.Select(k => drv[k.Ad]).ToArray());
        return t;
    }

    /// <summary>
    /// Names of the numeric columns, which EkstreRapor totals in the standard layout.
    /// </summary>
    private string[] SayisalAlanlar() => _kolonlar.Where(k => k.Sayisal).Select(k => k.Ad).ToArray();

    private void Yazdir()
    {
        // Checks the whole loaded table, not the visible grid rows.
        if (_tablo.Rows.Count == 0) { Mesaj.Bilgi(this, "Yazdırılacak kayıt yok."); return; }
        var kaynak = RaporKaynak();
        var (ok, sablon) = SablonSecDialog.Sec(this, kaynak, SablonTuru.Liste, true, null);
        // A cancelled template dialog stops printing.
        if (!ok) return;
        try
        {
            // No template: the standard report layout with totals of the numeric columns.
            using var doc = sablon is null
                ? EkstreRapor.Belge(EkranBaslik, "", RaporDonem ?? "", kaynak, SayisalAlanlar())
                : RaporMotor.ListeDoc(sablon, kaynak);
            // The document is disposed by the using once printing returns.
            RaporMotor.YazdirSecerek(this, doc);
        }
        catch (Exception ex) { Mesaj.Goster(this, "Yazdırılamadı:\n" + ex.Message, icon: MessageBoxIcon.Error); }
    }

    private void PdfAktar()
    {
        if (_tablo.Rows.Count == 0) { Mesaj.Bilgi(this, "PDF için kayıt yok."); return; }
        // Spaces in the title become underscores and a timestamp is appended.
        using var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = EkranBaslik.Replace(' ', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".pdf" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var doc = EkstreRapor.Belge(EkranBaslik, "", RaporDonem ?? "", RaporKaynak(), SayisalAlanlar());
            // When saving fails, a second document is built for the preview; the first is still
            // disposed by its using.
            if (!EkstreRapor.PdfKaydet(doc, sfd.FileName))
            {
                Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.", icon: MessageBoxIcon.Warning);
                using var onizle = EkstreRapor.Belge(EkranBaslik, "", RaporDonem ?? "", RaporKaynak(), SayisalAlanlar());
                RaporMotor.Onizle(this, onizle);
                return;
            }
            // The saved file opens only after the user confirms, through the shell's default
            // handler.
            if (Mesaj.Onay(this, "PDF kaydedildi:\n" + sfd.FileName + "\n\nDosya açılsın mı?"))
                Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Mesaj.Goster(this, "PDF üretilemedi:\n" + ex.Message, icon: MessageBoxIcon.Error); }
    }

    private void ExcelAktar()
    {
        if (_tablo.Rows.Count == 0) { Mesaj.Bilgi(this, "Aktarılacak kayıt yok."); return; }
        // Keeps only letters, digits and spaces, then trims and joins with underscores; e.g.
        // "Satış / Özet" becomes "Satış__Özet".
        string dosyaAdi = new string(EkranBaslik.Where(ch => char.IsLetterOrDigit(ch) || ch == ' ').ToArray()).Trim().Replace(' ', '_');
        using var sfd = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = dosyaAdi + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Only visible columns are exported; each registered column is looked up by name in
            // the grid.
            var kolonlar = _kolonlar.Where(k => Izgara.Columns[k.Ad].Visible).ToList();
            // Rows in their on-screen order (grouping and sort included).
            BaseListForm<T>.ExcelYaz(sfd.FileName, EkranBaslik, kolonlar, _bs);
            if (Mesaj.Onay(this, "Aktarıldı. Dosya açılsın mı?"))
                Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Mesaj.Goster(this, $"Aktarılamadı:\n{ex.Message}", icon: MessageBoxIcon.Error); }
    }

    // ---- Klavye: ESC/Kapat · F5/Listele · CTRL+F/Arama ------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The constructor set KeyPreview, so Esc, F5 and Ctrl+F reach the form even while the grid
        // or search box has focus.
        if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); return; }
        if (e.KeyCode == Keys.F5) { e.Handled = true; Yenile(); return; }
        if (e.KeyCode == Keys.F && e.Control) { e.Handled = true; Arama.Focus(); Arama.SelectAll(); return; }
        base.OnKeyDown(e);
    }
}
