/*
 * Edits one technical-service record: customer and device details, fault and work texts, and a
 * grid of parts and labour lines, with buttons for photos, printing and invoicing. Yukle fills the
 * status and technician lists, loads the record by id (or copies it from kopyaId with the
 * job-specific fields reset), and pushes its fields into the controls. FormuTopla reads the
 * controls back into the same _f instance, which Kaydet or KayitliMi then passes to
 * TeknikServisServis.FormKaydet. Each grid row carries its ServisParca in Tag: KodCoz fills it
 * from a stock lookup, SatirHesapla rebuilds it from edited cells, and ToplamGuncelle sums the
 * tagged rows into the footer labels. An approved record blocks saving, grid edits and row
 * deletion, while photos, print and invoice still work once KayitliMi confirms the record has an
 * id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Teknik Servis — servis kart formu (müşteri + cihaz + parçalar, tamir fotoğrafı, fatura).</summary>
public sealed class ServisFormKartForm : BaseKartForm
{
    /// <summary>
    /// Id of the record being edited; zero or less means a new form. It decides the title and
    /// whether Yukle treats a loaded record as a copy.
    /// </summary>
    private readonly int _id;
    /// <summary>
    /// Source record for a new form prefilled by copying; the constructor forces it to 0 whenever
    /// _id is positive.
    /// </summary>
    private readonly int _kopyaId;
    /// <summary>
    /// Set true after each successful save and after an invoice is cut, so the opener can tell the
    /// stored record changed.
    /// </summary>
    public bool Degisti { get; private set; }
    /// <summary>
    /// Built from _f and _onayli, so it shows whatever record is currently loaded, e.g. "Servis
    /// Formu — No 42  (ONAYLI)" for an approved record.
    /// </summary>
    protected override string EkranBaslik => _id <= 0 ? "Yeni Servis Formu"
        : "Servis Formu — No " + _f.FormNo + (_onayli ? "  (ONAYLI)" : "");

    /// <summary>
    /// The record under edit. FormuTopla writes into this same instance rather than a new one, and
    /// this object is what gets saved.
    /// </summary>
    private ServisFormKayit _f = new();
    /// <summary>
    /// Filled in Yukle. The combo items are these same objects, so SelectedItem is cast back to
    /// ServisDurum when reading.
    /// </summary>
    private List<ServisDurum> _durumlar = new();
    /// <summary>
    /// Same pattern as _durumlar. The technician combo also holds a placeholder string at index 0.
    /// </summary>
    private List<ServisGorevli> _gorevliler = new();
    /// <summary>
    /// Copied from _f.Onayli at load. It gates Kaydet, KodCoz, the Delete key and which status
    /// message is shown.
    /// </summary>
    private bool _onayli;

    private readonly TextBox _formNo = UretimUi.Kutu(110, false);
    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _saat = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 100 };
    private readonly ComboBox _durum = UretimUi.Combo(220);
    // müşteri
    private readonly TextBox _cariGoster = UretimUi.Kutu(250, true);
    private readonly PosButton _cariSec = new() { Text = "Cari Seç…", Size = new Size(96, 28), Font = new Font("Segoe UI", 9f) };
    private readonly PosButton _cariKaldir = new() { Text = "✕", Size = new Size(34, 28), Font = new Font("Segoe UI", 9f) };
    private readonly TextBox _unvan = UretimUi.Kutu(380, false);
    private readonly TextBox _adres = UretimUi.Kutu(380, false);
    private readonly TextBox _vd = UretimUi.Kutu(150, false);
    private readonly TextBox _vdno = UretimUi.Kutu(150, false);
    private readonly TextBox _yetkili = UretimUi.Kutu(220, false);
    private readonly TextBox _cep = UretimUi.Kutu(150, false);
    private readonly TextBox _mail = UretimUi.Kutu(220, false);
    private readonly ComboBox _gorevli = UretimUi.Combo(220);
    // cihaz
    private readonly TextBox _marka = UretimUi.Kutu(170, false);
    private readonly TextBox _model = UretimUi.Kutu(170, false);
    private readonly TextBox _seri = UretimUi.Kutu(170, false);
    private readonly TextBox _plaka = UretimUi.Kutu(170, false);
    private readonly TextBox _sasi = UretimUi.Kutu(170, false);
    private readonly TextBox _motor = UretimUi.Kutu(170, false);
    private readonly TextBox _km = UretimUi.Kutu(100, false);
    private readonly TextBox _renk = UretimUi.Kutu(170, false);
    private readonly TextBox _ekBilgi = UretimUi.Kutu(540, false);
    /// <summary>
    /// An unchecked box means no planned date. FormuTopla then stores null for both the date and
    /// _planS's time.
    /// </summary>
    private readonly DateTimePicker _planT = new() { Format = DateTimePickerFormat.Short, Width = 130, ShowCheckBox = true, Checked = false };
    private readonly DateTimePicker _planS = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 90 };
    /// <summary>
    /// Same rule as _planT: an unchecked box nulls both BitisTarih and BitisSaat on save.
    /// </summary>
    private readonly DateTimePicker _bitisT = new() { Format = DateTimePickerFormat.Short, Width = 130, ShowCheckBox = true, Checked = false };
    private readonly DateTimePicker _bitisS = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 90 };
    // arıza
    private static TextBox Memo()
    {
        // Creates a new multiline, fill-docked box on each call, so each of the three fault-tab
        // fields gets its own control.
        var m = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f),
            BackColor = UiTema.KutuZemin, Dock = DockStyle.Fill };
        return m;
    }
    private readonly TextBox _talep = Memo();
    private readonly TextBox _ariza = Memo();
    private readonly TextBox _islem = Memo();
    private readonly TextBox _teslimEden = UretimUi.Kutu(200, false);
    private readonly TextBox _teslimAlan = UretimUi.Kutu(200, false);

    // parça
    private readonly UretimKalemGrid _grid = new();
    /// <summary>
    /// Footer labels for gross total, discount and VAT-inclusive net. All three are rewritten only
    /// by ToplamGuncelle.
    /// </summary>
    private readonly Label _top = UretimUi.ToplamKutu();
    private readonly Label _ind = UretimUi.ToplamKutu();
    private readonly Label _net = UretimUi.ToplamKutu(true);
    private readonly Label _faturaBilgi = new()
    {
        AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = Color.FromArgb(22, 163, 74),
    };

    private readonly PosButton _btnFoto = new()
    {
        Text = "Fotoğraflar", Renk = Color.FromArgb(8, 145, 178),
        RenkAlt = Color.FromArgb(14, 116, 144), Size = new Size(120, 34),
    };
    private readonly PosButton _btnFatura = new()
    {
        Text = "Fatura Kes", Renk = Color.FromArgb(22, 163, 74),
        RenkAlt = Color.FromArgb(21, 128, 61), Size = new Size(120, 34),
    };
    private readonly PosButton _btnYazdir = new()
    {
        Text = "Yazdır", Renk = Color.FromArgb(37, 99, 235),
        RenkAlt = Color.FromArgb(29, 78, 216), Size = new Size(110, 34),
    };

    /// <summary>
    /// Last query that resolved to a stock card. KodCoz uses it to skip a repeat lookup on an
    /// already linked row.
    /// </summary>
    private string _sonKod = "";

    /// <summary>
    /// kopyaId is ignored when id is positive: (5, 9) edits record 5, while (0, 9) opens a new form
    /// prefilled from record 9.
    /// </summary>
    public ServisFormKartForm(int id, int kopyaId = 0)
    {
        _id = id;
        _kopyaId = id > 0 ? 0 : kopyaId;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(1060, 640);
        MinimumSize = new Size(960, 560);
    }

    /// <summary>
    /// Builds three tabs above a bottom bar holding the action buttons and the totals.
    /// </summary>
    protected override Control Govde()
    {
        var ana = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var sekme = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Padding = new Point(14, 5) };
        sekme.TabPages.Add(MusteriSayfasi());
        sekme.TabPages.Add(ArizaSayfasi());
        sekme.TabPages.Add(ParcaSayfasi());

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = UiTema.Panel };
        _btnFoto.Location = new Point(8, 7);
        alt.Controls.Add(_btnFoto);
        _btnYazdir.Location = new Point(134, 7);
        alt.Controls.Add(_btnYazdir);
        _btnFatura.Location = new Point(250, 7);
        alt.Controls.Add(_btnFatura);
        _faturaBilgi.Location = new Point(378, 16);
        alt.Controls.Add(_faturaBilgi);
        void Lbl(string t, int x)
            => alt.Controls.Add(new Label { Text = t, AutoSize = true, ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 9f), Location = new Point(x, 16) });
        Lbl("Toplam", 470);
        _top.Width = _ind.Width = _net.Width = 120;
        _top.Location = new Point(516, 10);
        alt.Controls.Add(_top);
        Lbl("İndirim", 648);
        _ind.Location = new Point(700, 10);
        alt.Controls.Add(_ind);
        Lbl("Net (KDV dahil)", 830);
        _net.Location = new Point(930, 9);
        alt.Controls.Add(_net);
        // Every action button goes through KayitliMi first, because each one needs a stored record
        // id.
        _btnFoto.Click += (_, _) => Fotograflar();
        _btnYazdir.Click += (_, _) => Yazdir();
        _btnFatura.Click += (_, _) => FaturaKes();

        // The Fill tab control is added before the Bottom bar so the bar claims its 48 pixels
        // first in dock layout. The tabs then fill only the remaining space instead of running
        // under the bar.
        ana.Controls.Add(sekme);
        ana.Controls.Add(alt);
        return ana;
    }

    private TabPage MusteriSayfasi()
    {
        var t = new TabPage("Müşteri ve Cihaz") { BackColor = UiTema.Panel, AutoScroll = true,
            Font = new Font("Segoe UI", 9f) };
        // Row i starts 34 pixels below the previous one: Y(0)=12, Y(3)=114, Y(10)=352.
        int Y(int i) => 12 + i * 34;
        var baslikM = new Label { Text = "MÜŞTERİ", AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = UiTema.Vurgu, Location = new Point(12, Y(0) - 4) };
        t.Controls.Add(baslikM);
        t.Controls.Add(UretimUi.Etiket("Form No", 12, Y(1)));
        UretimUi.Yerlestir(t, _formNo, 120, Y(1));
        t.Controls.Add(UretimUi.Etiket("Tarih", 250, Y(1)));
        UretimUi.Yerlestir(t, _tarih, 296, Y(1));
        UretimUi.Yerlestir(t, _saat, 424, Y(1));
        t.Controls.Add(UretimUi.Etiket("Cari Hesap", 12, Y(2)));
        UretimUi.Yerlestir(t, _cariGoster, 120, Y(2));
        // Shifted up one pixel so the 28-pixel buttons line up with the text box on the same row.
        _cariSec.Location = new Point(376, Y(2) - 1);
        t.Controls.Add(_cariSec);
        _cariKaldir.Location = new Point(476, Y(2) - 1);
        t.Controls.Add(_cariKaldir);
        t.Controls.Add(UretimUi.Etiket("Ünvan / Ad Soyad", 12, Y(3)));
        UretimUi.Yerlestir(t, _unvan, 120, Y(3));
        t.Controls.Add(UretimUi.Etiket("Adres", 12, Y(4)));
        UretimUi.Yerlestir(t, _adres, 120, Y(4));
        t.Controls.Add(UretimUi.Etiket("Vergi Dairesi", 12, Y(5)));
        UretimUi.Yerlestir(t, _vd, 120, Y(5));
        t.Controls.Add(UretimUi.Etiket("VKN / TCKN", 280, Y(5)));
        UretimUi.Yerlestir(t, _vdno, 350, Y(5));
        t.Controls.Add(UretimUi.Etiket("Yetkili", 12, Y(6)));
        UretimUi.Yerlestir(t, _yetkili, 120, Y(6));
        t.Controls.Add(UretimUi.Etiket("Cep Tel", 12, Y(7)));
        UretimUi.Yerlestir(t, _cep, 120, Y(7));
        t.Controls.Add(UretimUi.Etiket("e-Posta", 280, Y(7)));
        UretimUi.Yerlestir(t, _mail, 350, Y(7));
        t.Controls.Add(UretimUi.Etiket("Servis Durumu", 12, Y(8)));
        UretimUi.Yerlestir(t, _durum, 120, Y(8));
        t.Controls.Add(UretimUi.Etiket("Teknisyen", 12, Y(9)));
        UretimUi.Yerlestir(t, _gorevli, 120, Y(9));

        var baslikC = new Label { Text = "CİHAZ / ARAÇ", AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = UiTema.Vurgu, Location = new Point(560, Y(0) - 4) };
        t.Controls.Add(baslikC);
        t.Controls.Add(UretimUi.Etiket("Marka", 560, Y(1)));
        UretimUi.Yerlestir(t, _marka, 660, Y(1));
        t.Controls.Add(UretimUi.Etiket("Model", 560, Y(2)));
        UretimUi.Yerlestir(t, _model, 660, Y(2));
        t.Controls.Add(UretimUi.Etiket("Seri No", 560, Y(3)));
        UretimUi.Yerlestir(t, _seri, 660, Y(3));
        t.Controls.Add(UretimUi.Etiket("Plaka", 560, Y(4)));
        UretimUi.Yerlestir(t, _plaka, 660, Y(4));
        t.Controls.Add(UretimUi.Etiket("Şasi No", 560, Y(5)));
        UretimUi.Yerlestir(t, _sasi, 660, Y(5));
        t.Controls.Add(UretimUi.Etiket("Motor No", 560, Y(6)));
        UretimUi.Yerlestir(t, _motor, 660, Y(6));
        t.Controls.Add(UretimUi.Etiket("Km", 560, Y(7)));
        UretimUi.Yerlestir(t, _km, 660, Y(7));
        t.Controls.Add(UretimUi.Etiket("Renk", 750, Y(7)));
        UretimUi.Yerlestir(t, _renk, 850, Y(7));
        // Width is set after placement, overriding the 170 the box was created with.
        _renk.Width = 100;
        t.Controls.Add(UretimUi.Etiket("Planlama", 560, Y(8)));
        UretimUi.Yerlestir(t, _planT, 660, Y(8));
        UretimUi.Yerlestir(t, _planS, 798, Y(8));
        t.Controls.Add(UretimUi.Etiket("Bitiş", 560, Y(9)));
        UretimUi.Yerlestir(t, _bitisT, 660, Y(9));
        UretimUi.Yerlestir(t, _bitisS, 798, Y(9));
        t.Controls.Add(UretimUi.Etiket("Ek Bilgi / Aksesuar", 12, Y(10)));
        UretimUi.Yerlestir(t, _ekBilgi, 120, Y(10));
        // Widened after placement so the box spans beneath both the customer and device columns.
        _ekBilgi.Width = 860;

        _cariSec.Click += (_, _) => CariSec();
        // Only unlinks the account. The title, address, tax and phone boxes keep their text, and
        // CariKodu stays on _f, though it is not shown while CariId is 0.
        _cariKaldir.Click += (_, _) =>
        {
            _f.CariId = 0;
            _cariGoster.Text = "";
        };
        return t;
    }

    private TabPage ArizaSayfasi()
    {
        // Resets the inner control to a regular 10pt font. Otherwise it would inherit the group
        // box's bold 9pt font through the ambient Font property.
        GroupBox Grup(string baslik, Control ic)
        {
            var g = new GroupBox { Text = baslik, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = UiTema.Metin, Padding = new Padding(6) };
            ic.Font = new Font("Segoe UI", 10f);
            g.Controls.Add(ic);
            return g;
        }
        var t = new TabPage("Arıza ve İşlemler") { BackColor = UiTema.Panel, Padding = new Padding(8) };
        var tablo = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = UiTema.Panel,
        };
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        // The two percentage rows share whatever height remains after the two absolute rows take
        // 26 + 36 = 62 pixels.
        tablo.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
        tablo.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
        tablo.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
        tablo.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        tablo.Controls.Add(Grup("Müşteri Talebi / Şikâyet", _talep), 0, 0);
        tablo.Controls.Add(Grup("Tespit Edilen Arıza", _ariza), 1, 0);
        var pg = Grup("Yapılan İşlemler", _islem);
        tablo.Controls.Add(pg, 0, 1);
        // The performed-work box spans both columns, beneath the request and fault boxes.
        tablo.SetColumnSpan(pg, 2);
        tablo.Controls.Add(new Label { Text = "Teslim Eden (Servise)  /  Teslim Alan (Servisten)",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f),
            Margin = new Padding(4, 6, 0, 0) }, 0, 2);
        var kisi = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        UiTema.Ipucu(_teslimEden, "teslim eden");
        UiTema.Ipucu(_teslimAlan, "teslim alan");
        kisi.Controls.Add(_teslimEden);
        kisi.Controls.Add(_teslimAlan);
        tablo.Controls.Add(kisi, 0, 3);
        tablo.SetColumnSpan(kisi, 2);
        t.Controls.Add(tablo);
        return t;
    }

    private TabPage ParcaSayfasi()
    {
        var t = new TabPage("Yedek Parça / İşçilik") { BackColor = UiTema.Panel };
        // The column Names set below are the keys used by SatirYaz, SatirHesapla, KodCoz and the
        // event handlers. Renaming a column means changing those string lookups too.
        UretimUi.GridStil(_grid, true);
        _grid.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
        _grid.DefaultCellStyle.BackColor = Color.White;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        UretimUi.Kol(_grid, "barkod", "Barkod / Kod", 12, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "ad", "Stok Adı", 22, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "acik", "Açıklama", 18, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "birim", "Birim", 6, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_grid, "miktar", "Miktar", 7, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "fiyat", "Birim Fiyat", 9, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "kdv", "KDV %", 5, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "ind", "İnd %", 5, false, DataGridViewContentAlignment.MiddleRight);
        // Added directly as a check box column, so its cell value is a bool that SatirHesapla
        // tests with "is true".
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "dahil", HeaderText = "KDV Dahil", FillWeight = 6f,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        UretimUi.Kol(_grid, "toplam", "Toplam", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "kdvli", "KDV Dahil Tutar", 10, true, DataGridViewContentAlignment.MiddleRight, "N2");
        _grid.Dock = DockStyle.Fill;

        // Ending an edit in the barkod column triggers a stock lookup. Ending an edit in any other
        // column recomputes the row. The new-row placeholder is skipped.
        _grid.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var row = _grid.Rows[e.RowIndex];
            if (row.IsNewRow) return;
            if (_grid.Columns[e.ColumnIndex].Name == "barkod")
                KodCoz(row, Convert.ToString(row.Cells["barkod"].Value) ?? "");
            else
                SatirHesapla(row);
        };
        // A check box cell raises CellValueChanged only once its edit is committed. Committing on
        // the dirty state makes a toggle recompute the row immediately instead of waiting for the
        // cell to lose focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Handles only the dahil column. Other columns are recomputed through CellEndEdit.
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "dahil") SatirHesapla(_grid.Rows[e.RowIndex]);
        };
        // UserDeletedRow fires only for deletions made through the grid's own UI.
        _grid.UserDeletedRow += (_, _) => ToplamGuncelle();
        // Gives the helper the editable columns in order, with barkod as the key column.
        _grid.EnterIsle = () => UretimUi.GridEnter(this, _grid,
            new[] { "barkod", "acik", "miktar", "fiyat", "kdv", "ind" }, "barkod");
        _grid.AsagiIsle = () => UretimUi.GridAsagi(this, _grid, "barkod");
        // The Delete key removes the current row unless a cell is being edited or the form is
        // approved. A programmatic Remove does not raise UserDeletedRow, so totals are refreshed
        // here directly.
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete && !_grid.IsCurrentCellInEditMode && !_onayli)
            {
                var r = _grid.CurrentRow;
                if (r != null && !r.IsNewRow)
                {
                    _grid.Rows.Remove(r);
                    ToplamGuncelle();
                    e.Handled = true;
                }
            }
        };
        // Docked Top and added after the Fill grid, so it takes its 24 pixels before the grid
        // fills the rest.
        var ipucu = new Label
        {
            Dock = DockStyle.Top, Height = 24, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5f), Padding = new Padding(6, 4, 0, 0),
            Text = "Boş satıra barkod / kod / stok adı yazıp Enter. Stoksuz işçilik için yalnız Açıklama + fiyat girin (faturaya aktarılmaz). Del = satır sil.",
        };
        t.Controls.Add(_grid);
        t.Controls.Add(ipucu);
        return t;
    }

    /// <summary>Barkod/kod/ad çöz → stok kartı (fiyat + KDV yapışır); bulunamazsa uyarır.</summary>
    private void KodCoz(DataGridViewRow row, string q)
    {
        // Empty input and approved forms leave the row untouched.
        q = q.Trim();
        if (q.Length == 0 || _onayli) return;
        // aynı kod için tekrarlayan aramayı atla
        if (row.Tag is ServisParca sp && sp.StokId > 0 &&
            (sp.Barkod.Equals(q, StringComparison.OrdinalIgnoreCase) || _sonKod == q)) return;
        try
        {
            // A null result leaves the row as it was and only warns the user.
            var s = UretimUi.StokSec(this, q);
            if (s == null)
            {
                Uyar("Stok bulunamadı: " + q);
                return;
            }
            // Reuses the row's existing part so Miktar, IndYuzde and Aciklama survive a relink. A
            // fresh part gets Miktar 1 a few lines below.
            var p = row.Tag as ServisParca ?? new ServisParca();
            p.StokId = s.StokId;
            // Stock cards with an empty barcode show their code in the barkod cell instead.
            p.Barkod = s.Barkod.Length > 0 ? s.Barkod : s.Kodu;
            p.Adi = s.Adi;
            p.Birim = s.Birim;
            p.BFiyat = s.SFiyat1;
            p.Kdv = s.SatisKdv;
            p.KdvDahil = s.SFiyat1Kdv;
            if (p.Miktar <= 0) p.Miktar = 1;
            row.Tag = p;
            SatirYaz(row, p);
            _sonKod = q;
            int ri = row.Index;
            // This handler runs inside CellEndEdit, and changing CurrentCell there is a reentrant
            // call the grid rejects. The focus move is therefore posted. The bounds check covers
            // rows removed before it runs.
            BeginInvoke(new Action(() =>
            {
                if (ri >= 0 && ri < _grid.Rows.Count)
                    _grid.CurrentCell = _grid.Rows[ri].Cells["miktar"];
            }));
        }
        catch (Exception ex) { Uyar("Arama hatası: " + ex.Message); }
    }

    /// <summary>
    /// Formats numbers with the Tr culture: Miktar 1 becomes "1" under "0.###", and BFiyat 12.5
    /// becomes "12.50" under "0.00##", using Tr's decimal separator. The footer is recomputed after
    /// every row written.
    /// </summary>
    private void SatirYaz(DataGridViewRow row, ServisParca p)
    {
        row.Cells["barkod"].Value = p.Barkod;
        row.Cells["ad"].Value = p.Adi;
        row.Cells["acik"].Value = p.Aciklama;
        row.Cells["birim"].Value = p.Birim;
        row.Cells["miktar"].Value = p.Miktar.ToString("0.###", Tr);
        row.Cells["fiyat"].Value = p.BFiyat.ToString("0.00##", Tr);
        row.Cells["kdv"].Value = p.Kdv.ToString("0.##", Tr);
        row.Cells["ind"].Value = p.IndYuzde.ToString("0.##", Tr);
        row.Cells["dahil"].Value = p.KdvDahil;
        row.Cells["toplam"].Value = p.Toplam;
        row.Cells["kdvli"].Value = p.KdvliTutar;
        ToplamGuncelle();
    }

    private void SatirHesapla(DataGridViewRow row)
    {
        // An untagged row becomes a part only once Açıklama or the price has text. The new part
        // has no StokId, is VAT-inclusive, and defaults to 20% VAT.
        if (row.Tag is not ServisParca p)
        {
            if ((Convert.ToString(row.Cells["acik"].Value)?.Trim().Length ?? 0) == 0 &&
                (Convert.ToString(row.Cells["fiyat"].Value)?.Trim().Length ?? 0) == 0) return;
            p = new ServisParca { KdvDahil = true, Kdv = 20m };
            row.Tag = p;
        }
        UretimUi.Sayi(row.Cells["miktar"].Value?.ToString(), out var m);
        UretimUi.Sayi(row.Cells["fiyat"].Value?.ToString(), out var f);
        UretimUi.Sayi(row.Cells["kdv"].Value?.ToString(), out var k);
        UretimUi.Sayi(row.Cells["ind"].Value?.ToString(), out var ind);
        // Non-positive quantities become 1, and the discount is clamped to 0–100: 150 becomes 100,
        // and -5 becomes 0.
        p.Miktar = m <= 0 ? 1 : m;
        p.BFiyat = f;
        p.Kdv = k;
        p.IndYuzde = Math.Clamp(ind, 0m, 100m);
        // A null or unchecked cell both give false.
        p.KdvDahil = row.Cells["dahil"].Value is true;
        p.Aciklama = Convert.ToString(row.Cells["acik"].Value)?.Trim() ?? "";
        // A null cell keeps the previous unit. An empty string replaces it with "".
        p.Birim = row.Cells["birim"].Value?.ToString()?.Trim() ?? p.Birim;
        row.Cells["toplam"].Value = p.Toplam;
        row.Cells["kdvli"].Value = p.KdvliTutar;
        ToplamGuncelle();
    }

    /// <summary>
    /// Returns the same ServisParca objects held in the row tags, not copies. Rows that have text
    /// but no tag are left out.
    /// </summary>
    private List<ServisParca> Parcalar() =>
        _grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Tag is ServisParca)
            .Select(r => (ServisParca)r.Tag!).ToList();

    /// <summary>
    /// Discount is the sum of Brut minus Toplam over all parts. For example, Brut 200 and Toplam
    /// 180 give 20,00.
    /// </summary>
    private void ToplamGuncelle()
    {
        var p = Parcalar();
        var brut = p.Sum(x => x.Brut);
        var net = p.Sum(x => x.KdvliTutar);
        _top.Text = brut.ToString("N2", Tr);
        _ind.Text = p.Sum(x => x.Brut - x.Toplam).ToString("N2", Tr);
        _net.Text = net.ToString("N2", Tr);
    }

    protected override void Yukle()
    {
        // Both lists load before the record so its DurumId and GorevliId can be matched to combo
        // items.
        _durumlar = TeknikServisServis.Durumlar(KayitDurum.Aktif);
        foreach (var d in _durumlar) _durum.Items.Add(d);
        _gorevliler = TeknikServisServis.Gorevliler(KayitDurum.Aktif);
        // The placeholder is a string, not a ServisGorevli, so leaving it selected saves GorevliId
        // 0 and an empty technician name.
        _gorevli.Items.Add("— seçilmedi —");
        foreach (var g in _gorevliler) _gorevli.Items.Add(g);
        _gorevli.SelectedIndex = 0;

        // A positive _id loads that record. Otherwise _kopyaId, if positive, supplies a template.
        // If both are zero, the blank record is kept.
        int yukle = _id > 0 ? _id : _kopyaId;
        if (yukle > 0)
        {
            var f = TeknikServisServis.FormGetir(yukle);
            if (f != null)
            {
                _f = f;
                // For a copy, this resets identity, date and time, invoice link, approval, fault
                // texts, parts, plan and finish dates, and status. Customer and device fields
                // carry over. PlanSaat and BitisSaat remain, but with the date boxes left
                // unchecked, FormuTopla nulls them.
                if (_id <= 0)
                {
                    _f.Id = 0;
                    _f.FormNo = "";
                    _f.Tarih = DateTime.Today;
                    _f.Saat = DateTime.Now.TimeOfDay;
                    _f.FatId = 0;
                    _f.FaturaNo = "";
                    _f.Onayli = false;
                    _f.MusteriTalebi = "";
                    _f.TespitEdilenAriza = "";
                    _f.YapilanIslemler = "";
                    _f.Parcalar = new List<ServisParca>();
                    _f.PlanTarih = null;
                    _f.BitisTarih = null;
                    _f.DurumId = 0;
                }
            }
        }
        _onayli = _f.Onayli;
        // A record without a number, whether new or copied, is shown the number proposed by
        // YeniFormNo.
        _formNo.Text = _f.FormNo.Length > 0 ? _f.FormNo : TeknikServisServis.YeniFormNo();
        _tarih.Value = _f.Tarih;
        _saat.Value = DateTime.Today + _f.Saat;
        // An unknown or zero DurumId falls back to the first status. With no statuses at all, the
        // combo stays empty and Kaydet refuses to save.
        var dur = _durumlar.FirstOrDefault(d => d.Id == _f.DurumId) ?? _durumlar.FirstOrDefault();
        if (dur != null) _durum.SelectedItem = dur;
        _cariGoster.Text = _f.CariId > 0 ? _f.CariKodu + " — " + _f.Unvani : "";
        _unvan.Text = _f.Unvani;
        _adres.Text = _f.Adres;
        _vd.Text = _f.Vd;
        _vdno.Text = _f.VdNo;
        _yetkili.Text = _f.Yetkili;
        _cep.Text = _f.CepTel;
        _mail.Text = _f.Email;
        // An unmatched technician id leaves the placeholder selected.
        var gor = _gorevliler.FirstOrDefault(g => g.Id == _f.GorevliId);
        if (gor != null) _gorevli.SelectedItem = gor;
        _marka.Text = _f.Marka;
        _model.Text = _f.Model;
        _seri.Text = _f.SeriNo;
        _plaka.Text = _f.PlakaNo;
        _sasi.Text = _f.SasiNo;
        _motor.Text = _f.MotorNo;
        _km.Text = _f.Km?.ToString() ?? "";
        _renk.Text = _f.Renk;
        _ekBilgi.Text = _f.EkBilgi;
        // Checking the picker is what makes FormuTopla keep the date. A null date leaves the box
        // unchecked.
        if (_f.PlanTarih is { } pt)
        {
            _planT.Value = pt;
            _planT.Checked = true;
        }
        if (_f.PlanSaat is { } ps) _planS.Value = DateTime.Today + ps;
        if (_f.BitisTarih is { } bt)
        {
            _bitisT.Value = bt;
            _bitisT.Checked = true;
        }
        if (_f.BitisSaat is { } bs) _bitisS.Value = DateTime.Today + bs;
        _talep.Text = _f.MusteriTalebi;
        _ariza.Text = _f.TespitEdilenAriza;
        _islem.Text = _f.YapilanIslemler;
        _teslimEden.Text = _f.TeslimEden;
        _teslimAlan.Text = _f.TeslimAlan;
        // Each loaded part becomes a tagged row. The ToplamGuncelle after the loop also covers a
        // record with no parts.
        foreach (var p in _f.Parcalar)
        {
            var row = _grid.Rows[_grid.Rows.Add()];
            row.Tag = p;
            SatirYaz(row, p);
        }
        ToplamGuncelle();
        FaturaBilgiGoster();
        // Approval locks only the grid. The text boxes stay editable, but Kaydet refuses and
        // KayitliMi skips saving.
        if (_onayli)
        {
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            DurumYaz("Bu form ONAYLI — değiştirilemez (onayı listeden tam yetkili kaldırabilir). Fotoğraf/Yazdır/Fatura Kes kullanılabilir.");
        }
        else if (_kopyaId > 0) DurumYaz("Formdan çoğaltıldı — müşteri ve cihaz bilgileri kopyalandı.");
        BaslikTazele();
    }

    /// <summary>
    /// An invoiced record disables the invoice button. The invoice message is skipped for approved
    /// forms so the approval message set in Yukle stays visible.
    /// </summary>
    private void FaturaBilgiGoster()
    {
        _faturaBilgi.Text = _f.FatId > 0 ? "FATURALI" : "";
        _btnFatura.Enabled = _f.FatId <= 0;
        if (_f.FatId > 0 && !_onayli)
            DurumYaz("Bu forma fatura kesilmiş: " + (_f.FaturaNo.Length > 0 ? _f.FaturaNo : "ID " + _f.FatId));
    }

    private void CariSec()
    {
        // Prefills the dialog search with the typed title only while no account is linked.
        using var dlg = new OdemeForm.CariSecDialog(
            _unvan.Text.Trim().Length > 0 && _f.CariId <= 0 ? _unvan.Text.Trim() : null);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Secili == null) return;
        _f.CariId = dlg.Secili.HesapId;
        _f.CariKodu = dlg.Secili.Kodu;
        _cariGoster.Text = dlg.Secili.Kodu + " — " + dlg.Secili.Aciklama;
        var cari = FaturaServis.CariGetir(dlg.Secili.HesapId);
        // Takes the title from the account card, falling back to the dialog's description. Address
        // and tax fields are overwritten only when a card is found, and the phone only when it is
        // empty.
        _unvan.Text = !string.IsNullOrEmpty(cari?.Unvan) ? cari!.Unvan : dlg.Secili.Aciklama;
        if (cari != null)
        {
            _adres.Text = (cari.Adres1 + " " + cari.Adres2).Trim();
            _vd.Text = cari.Vd;
            _vdno.Text = cari.VdNo;
        }
        if (_cep.Text.Trim().Length == 0) _cep.Text = dlg.Secili.Gsm;
    }

    private ServisFormKayit FormuTopla()
    {
        // Commits any pending cell edit first so the last typed value reaches the row's part
        // before Parcalar is read.
        _grid.EndEdit();
        var f = _f;
        f.FormNo = _formNo.Text.Trim();
        f.Tarih = _tarih.Value.Date;
        f.Saat = _saat.Value.TimeOfDay;
        f.DurumId = (_durum.SelectedItem as ServisDurum)?.Id ?? 0;
        f.Unvani = _unvan.Text.Trim();
        f.Adres = _adres.Text.Trim();
        f.Vd = _vd.Text.Trim();
        f.VdNo = _vdno.Text.Trim();
        f.Yetkili = _yetkili.Text.Trim();
        f.CepTel = _cep.Text.Trim();
        f.Email = _mail.Text.Trim();
        f.GorevliId = (_gorevli.SelectedItem as ServisGorevli)?.Id ?? 0;
        f.Marka = _marka.Text.Trim();
        f.Model = _model.Text.Trim();
        f.SeriNo = _seri.Text.Trim();
        f.PlakaNo = _plaka.Text.Trim();
        f.SasiNo = _sasi.Text.Trim();
        f.MotorNo = _motor.Text.Trim();
        f.Renk = _renk.Text.Trim();
        f.EkBilgi = _ekBilgi.Text.Trim();
        // Km text that does not parse as an int is stored as null.
        f.Km = int.TryParse(_km.Text.Trim(), out var kmv) ? kmv : null;
        f.PlanTarih = _planT.Checked ? _planT.Value.Date : null;
        // Plan and finish times are kept only when their date box is checked.
        f.PlanSaat = _planT.Checked ? _planS.Value.TimeOfDay : null;
        f.BitisTarih = _bitisT.Checked ? _bitisT.Value.Date : null;
        f.BitisSaat = _bitisT.Checked ? _bitisS.Value.TimeOfDay : null;
        f.MusteriTalebi = _talep.Text.Trim();
        f.TespitEdilenAriza = _ariza.Text.Trim();
        f.YapilanIslemler = _islem.Text.Trim();
        f.TeslimEden = _teslimEden.Text.Trim();
        f.TeslimAlan = _teslimAlan.Text.Trim();
        f.Parcalar = Parcalar();
        f.DurumAdi = (_durum.SelectedItem as ServisDurum)?.Adi ?? "";
        f.GorevliAdi = (_gorevli.SelectedItem as ServisGorevli)?.AdSoyad ?? "";
        return f;
    }

    protected override bool Kaydet()
    {
        // Checks run in this order: approval, title, status, km. The first failure warns, focuses
        // its control where one is given, and returns false without saving.
        if (_onayli)
        {
            Uyar("Onaylı form değiştirilemez — Vazgeç ile çıkın.");
            return false;
        }
        if (_unvan.Text.Trim().Length == 0)
        {
            Uyar("Müşteri ünvanı / ad soyad girin.", _unvan);
            return false;
        }
        if (_durum.SelectedItem is not ServisDurum)
        {
            Uyar("Servis durumu seçin.", _durum);
            return false;
        }
        if (_km.Text.Trim().Length > 0 && !int.TryParse(_km.Text.Trim(), out _))
        {
            Uyar("Km tam sayı olmalı.", _km);
            return false;
        }
        TeknikServisServis.FormKaydet(FormuTopla());
        Degisti = true;
        return true;
    }

    /// <summary>Fotoğraf/yazdır/fatura için form ID gerekli: kayıtlı (onaysız) formu günceller, yeni formu onay sorup kaydettirir.</summary>
    private bool KayitliMi()
    {
        // For an existing, unapproved record, this silently saves current edits first so photos,
        // printing and invoicing see them. An approved record with an id returns true without
        // saving.
        if (_f.Id > 0 && !_onayli)
        {
            try
            {
                TeknikServisServis.FormKaydet(FormuTopla());
                Degisti = true;
                BaslikTazele();
            }
            catch (Exception ex) { Uyar("Kaydedilemedi: " + ex.Message); return false; }
        }
        if (_f.Id > 0) return true;
        // A new record is saved only after the user confirms. Only the title is checked on this
        // path, not the status or the km.
        if (Mesaj.Goster(this, "Bu işlem için önce form kaydedilmeli. Kaydedilsin mi?",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;
        try
        {
            if (_unvan.Text.Trim().Length == 0)
            {
                Uyar("Müşteri ünvanı / ad soyad girin.", _unvan);
                return false;
            }
            TeknikServisServis.FormKaydet(FormuTopla());
            Degisti = true;
            // Shows whatever FormNo _f holds after the save.
            _formNo.Text = _f.FormNo;
            BaslikTazele();
            return true;
        }
        catch (Exception ex) { Uyar("Kaydedilemedi: " + ex.Message); return false; }
    }

    private void Fotograflar()
    {
        if (!KayitliMi()) return;
        // Documents are keyed by the "SERVISFORM" type plus the record id.
        BelgeDialog.Goster(this, "SERVISFORM", _f.Id,
            "Servis Formu No " + _f.FormNo + " — " + _f.Unvani);
    }

    private void Yazdir()
    {
        if (!KayitliMi()) return;
        // Reloads the record from the store, so the printout shows the saved state.
        var f = TeknikServisServis.FormGetir(_f.Id);
        if (f != null) ServisFormYazdir.Yazdir(this, f);
    }

    private void FaturaKes()
    {
        if (!KayitliMi()) return;
        // Works on a freshly loaded copy. On success, the invoice id and number are copied back to
        // _f so the button disables and later saves keep the link.
        var f = TeknikServisServis.FormGetir(_f.Id);
        if (f == null) return;
        if (ServisFatura.Kes(this, f))
        {
            _f.FatId = f.FatId;
            _f.FaturaNo = f.FaturaNo;
            FaturaBilgiGoster();
            Degisti = true;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape during a cell edit discards that edit and consumes the key, so it does not reach
        // the base key handling.
        if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
        {
            _grid.CancelEdit();
            _grid.EndEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
