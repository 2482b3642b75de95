/*
 * Lets the user record a production slip, where each grid row picks a recipe and a batch count,
 * and then shows the raw materials those rows consume against the balance of the chosen
 * raw-material depot. Govde builds the layout and Yukle fills the branch and depot lists, loading
 * rows from an existing slip when editing or copying. Every row change goes through SatirYaz,
 * which refreshes the totals band and then IhtiyacYenile. IhtiyacYenile calls IhtiyacHesapla,
 * which uses cached recipe lines and a cached depot balance. Kaydet validates the selections,
 * forces a fresh balance read, asks for confirmation if any material falls short, and passes the
 * header and rows to UretimServis.FisKaydet.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Üretim fişi: reçete satırlarından mamul girişi ve hammadde tüketimi birlikte kaydedilir.
/// Seçili hammadde deposundaki bakiyeye göre hammadde ihtiyacı listelenir; eksik
/// hammadde varsa kayıttan önce uyarılır.
/// </summary>
public sealed class UretimFisKartForm : BaseKartForm
{
    private readonly DateTimePicker _tarih = new()
        { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Width = 120, Font = new Font("Segoe UI", 10f) };
    private readonly TextBox _eno = UretimUi.Kutu(160);
    private readonly ComboBox _gSube = UretimUi.Combo(220);
    private readonly ComboBox _gDepo = UretimUi.Combo(220);
    private readonly ComboBox _cSube = UretimUi.Combo(220);
    private readonly ComboBox _cDepo = UretimUi.Combo(220);
    private readonly TextBox _aciklama = UretimUi.Kutu(560);
    private readonly UretimKalemGrid _grid = new();
    private readonly DataGridView _ihtiyac = new();
    private readonly Label _ihtiyacBaslik = new() { Dock = DockStyle.Top, TextAlign = ContentAlignment.MiddleLeft,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    private readonly Label _tMiktar = UretimUi.ToplamKutu(false);
    private readonly Label _tMaliyet = UretimUi.ToplamKutu(true);
    private readonly Label _tSatis = UretimUi.ToplamKutu(false);
    private readonly Label _tKar = UretimUi.ToplamKutu(false);

    /// <summary>
    /// When both are given, edit mode wins: the constructor keeps the copy source only when no slip
    /// to edit is passed.
    /// </summary>
    private readonly UretimFisi? _duzelt;
    private readonly UretimFisi? _kopya;
    protected override string EkranBaslik => _duzelt is not null ? "Üretim Fişi Düzelt"
        : _kopya is not null ? "Üretim Fişi Çoğalt" : "Yeni Üretim Fişi";

    private List<SubeDepoOge> _subeDepo = [];
    private List<UretimRecete> _receteler = [];
    /// <summary>
    /// Recipe lines are keyed by recipe id and fetched once per form. Edits made to a recipe while
    /// the form is open are not picked up.
    /// </summary>
    private readonly Dictionary<int, List<UretimReceteSatir>> _satirCache = [];
    /// <summary>
    /// Cached balances for the depot in _bakiyeDepo. Setting this to null forces the next
    /// IhtiyacHesapla to read them again, which the refresh button and Kaydet both do.
    /// </summary>
    private Dictionary<int, decimal>? _bakiye;
    /// <summary>
    /// Starts at -1 so it differs from 0, the value CDepoId gives with no depot selected. This
    /// makes the first calculation always load balances.
    /// </summary>
    private int _bakiyeDepo = -1;
    /// <summary>
    /// When editing, this holds what the slip being edited already consumed from the raw-material
    /// depot. That amount is added back to the balance so the slip is not counted against itself.
    /// </summary>
    private Dictionary<int, decimal> _fisinTuketimi = [];
    /// <summary>
    /// The last query text that ReceteCoz resolved. It is shared by all rows, not stored per row.
    /// </summary>
    private string _sonKodCozulen = "";

    public UretimFisKartForm(UretimFisi? duzelt, UretimFisi? kopyaKaynak = null)
    {
        _duzelt = duzelt;
        _kopya = duzelt is null ? kopyaKaynak : null;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(1100, 720);
        MinimumSize = new Size(920, 600);
        WindowState = FormWindowState.Maximized;
    }

    protected override Control Govde()
    {
        var gorunum = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        const int satir = 32;
        // Places the label rows at 24, 56, 88 and 120 pixels.
        int Y(int i) => 24 + i * satir;
        var dr = new GroupBox
        {
            Text = "Fiş Bilgileri", Dock = DockStyle.Top, Height = 158,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.Panel
        };
        dr.Controls.Add(UretimUi.Etiket("Tarih", 12, Y(0))); UretimUi.Yerlestir(dr, _tarih, 136, Y(0));
        dr.Controls.Add(UretimUi.Etiket("Evrak No", 390, Y(0))); UretimUi.Yerlestir(dr, _eno, 520, Y(0));
        dr.Controls.Add(UretimUi.Etiket("Mamul Giriş Şubesi", 12, Y(1))); UretimUi.Yerlestir(dr, _gSube, 136, Y(1));
        dr.Controls.Add(UretimUi.Etiket("Mamul Giriş Deposu", 390, Y(1))); UretimUi.Yerlestir(dr, _gDepo, 520, Y(1));
        dr.Controls.Add(UretimUi.Etiket("Hammadde Şubesi", 12, Y(2))); UretimUi.Yerlestir(dr, _cSube, 136, Y(2));
        dr.Controls.Add(UretimUi.Etiket("Hammadde Deposu", 390, Y(2))); UretimUi.Yerlestir(dr, _cDepo, 520, Y(2));
        dr.Controls.Add(UretimUi.Etiket("Açıklama", 12, Y(3))); UretimUi.Yerlestir(dr, _aciklama, 136, Y(3));

        // Bakiye yeniden okunur ve ihtiyaç listesi tazelenir.
        var kontrol = new PosButton
        {
            Text = "Hammadde Kontrol\n(bakiyeyi tazele)", Renk = Color.FromArgb(0x08, 0x91, 0xB2),
            RenkAlt = Color.FromArgb(0x0E, 0x74, 0x90), Size = new Size(170, 52),
            Location = new Point(760, Y(1)), Font = new Font("Segoe UI", 9f, FontStyle.Bold), TabStop = false
        };
        // Clears the cached balance first so IhtiyacYenile reads the depot again instead of
        // reusing it.
        kontrol.Click += (_, _) => { _bakiye = null; IhtiyacYenile(); };
        dr.Controls.Add(kontrol);

        var bol = new SplitContainer
        {
            Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = UiTema.Panel, SplitterWidth = 6
        };
        GridKur();
        _grid.Dock = DockStyle.Fill;
        var toplamBant = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = UiTema.Panel };
        toplamBant.Controls.Add(new Label { Text = "Mamul Miktarı", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f), Location = new Point(8, 12) });
        _tMiktar.Location = new Point(104, 6); toplamBant.Controls.Add(_tMiktar);
        toplamBant.Controls.Add(new Label { Text = "Üretim Maliyeti", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f), Location = new Point(264, 12) });
        _tMaliyet.Location = new Point(370, 4); toplamBant.Controls.Add(_tMaliyet);
        toplamBant.Controls.Add(new Label { Text = "Satış Değeri", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f), Location = new Point(530, 12) });
        _tSatis.Location = new Point(620, 6); toplamBant.Controls.Add(_tSatis);
        toplamBant.Controls.Add(new Label { Text = "Brüt Kâr", AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f), Location = new Point(780, 12) });
        _tKar.Size = new Size(200, 26); _tKar.Location = new Point(844, 6); toplamBant.Controls.Add(_tKar);
        bol.Panel1.Controls.Add(_grid);
        bol.Panel1.Controls.Add(toplamBant);

        IhtiyacKur();
        var ihtiyacBant = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.FromArgb(0xE0, 0xF2, 0xFE),
            Padding = new Padding(8, 0, 8, 0) };
        ihtiyacBant.Controls.Add(_ihtiyacBaslik);
        _ihtiyac.Dock = DockStyle.Fill;
        bol.Panel2.Controls.Add(_ihtiyac);
        bol.Panel2.Controls.Add(ihtiyacBant);

        gorunum.Controls.Add(bol);
        gorunum.Controls.Add(dr);
        // The splitter is set on Shown because the container's real height is only known then.
        // Setting SplitterDistance can throw when the value is outside the allowed range, and the
        // catch keeps that from stopping the form. For example, a height of 500 gives 250, and
        // anything under 320 gives 160.
        Shown += (_, _) => { try { bol.SplitterDistance = Math.Max(160, bol.Height / 2); } catch { } };
        return gorunum;
    }

    private void GridKur()
    {
        UretimUi.GridStil(_grid, true);
        // The three columns that CellEndEdit reacts to (recete, parti, miktar) are the ones passed
        // false here. The rest are filled from the row's kalem.
        UretimUi.Kol(_grid, "recete", "Reçete (ad / mamul barkodu)", 20, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "mamul", "Üretilecek Mamul", 22, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "carpan", "1 Reçete =", 8, true, DataGridViewContentAlignment.MiddleRight, "0.####");
        UretimUi.Kol(_grid, "parti", "Reçete Adedi", 9, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "miktar", "Mamul Miktarı", 9, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "birim", "Birim", 6, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_grid, "bmaliyet", "Birim Maliyet", 9, true, DataGridViewContentAlignment.MiddleRight, "N4");
        UretimUi.Kol(_grid, "toplam", "Toplam Maliyet", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "sfiyat", "Satış Fiyatı", 8, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "kar", "Brüt Kâr", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "karyuzde", "Kâr %", 6, true, DataGridViewContentAlignment.MiddleRight);

        _grid.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var row = _grid.Rows[e.RowIndex];
            if (row.IsNewRow) return;
            var ad = _grid.Columns[e.ColumnIndex].Name;
            // The recipe column is resolved even on a row without a kalem yet. The other columns
            // need the Tag set by ReceteCoz or Yukle.
            if (ad == "recete") { ReceteCoz(row, row.Cells["recete"].Value?.ToString() ?? ""); return; }
            if (row.Tag is not UretimKalem k) return;
            // Reçete Adedi yazılırsa parti doğrudan alınır;
            // Mamul Miktarı yazılırsa parti reçete çarpanıyla ondan türetilir.
            if (ad == "parti")
                { if (UretimUi.Sayi(row.Cells["parti"].Value?.ToString(), out var p)) k.Parti = Math.Max(0m, p); }
            // Worked example: with Carpan 12, typing 30 in Mamul Miktarı gives Parti 2.5. Negative
            // input is clamped to 0, and Kalemler then leaves that row out. Text that does not
            // parse leaves Parti unchanged, and SatirYaz then rewrites the cell from the kalem.
            if (ad == "miktar")
                { if (UretimUi.Sayi(row.Cells["miktar"].Value?.ToString(), out var m)) k.Parti = Math.Max(0m, m) / k.Carpan; }
            SatirYaz(row, k);
        };
        // Covers rows removed through the grid's own deletion. The KeyDown handler below covers
        // the Delete key path, and both refresh totals and the material list.
        _grid.UserDeletedRow += (_, _) => { ToplamGuncelle(); IhtiyacYenile(); };

        // Excel akışı: Reçete → Miktar → alt satırın Reçete hücresi…
        _grid.EnterIsle = () => UretimUi.GridEnter(this, _grid, ["recete", "miktar"], "recete");
        _grid.AsagiIsle = () => UretimUi.GridAsagi(this, _grid, "recete");

        _grid.KeyDown += (_, e) =>
        {
            // Delete only removes the row when no cell is being edited, so within an edited cell
            // the key still deletes text.
            if (e.KeyCode != Keys.Delete || _grid.IsCurrentCellInEditMode) return;
            var row = _grid.CurrentRow;
            if (row is null || row.IsNewRow) return;
            _grid.Rows.Remove(row);
            ToplamGuncelle();
            IhtiyacYenile();
            e.Handled = true;
        };
    }

    // ---------- Hammadde ihtiyacı ----------

    private void IhtiyacKur()
    {
        UretimUi.GridStil(_ihtiyac, false);
        _ihtiyac.ReadOnly = true;
        _ihtiyac.RowHeadersVisible = false;
        _ihtiyac.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _ihtiyac.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(0x0E, 0x74, 0x90);
        UretimUi.Kol(_ihtiyac, "ad", "Hammadde", 28, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_ihtiyac, "birim", "Birim", 7, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_ihtiyac, "gereken", "Gereken (fire dahil)", 12, true, DataGridViewContentAlignment.MiddleRight, "N3");
        UretimUi.Kol(_ihtiyac, "mevcut", "Depoda", 12, true, DataGridViewContentAlignment.MiddleRight, "N3");
        UretimUi.Kol(_ihtiyac, "kalan", "Üretim Sonrası", 12, true, DataGridViewContentAlignment.MiddleRight, "N3");
        UretimUi.Kol(_ihtiyac, "durum", "Durum", 14, true, DataGridViewContentAlignment.MiddleCenter);
    }

    // ---------- Reçete çözme & satır ----------

    private void ReceteCoz(DataGridViewRow row, string q)
    {
        q = q.Trim();
        if (q.Length == 0) return;
        // Skips resolving again when the row already holds a recipe with this name, which is the
        // text SatirYaz writes back. It also skips when the text equals the last resolved query,
        // so ending an edit without a change does not reopen the picker.
        if (row.Tag is UretimKalem ya && (ya.ReceteAdi.Equals(q, StringComparison.OrdinalIgnoreCase) || _sonKodCozulen == q))
            return;
        // Name and product name match by substring, but the barcode must match exactly, ignoring
        // case.
        var aday = _receteler.Where(r => r.ReceteAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                                         || r.MamulAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                                         || r.MamulBarkod.Equals(q, StringComparison.OrdinalIgnoreCase)).ToList();
        var r = UretimUi.Sec(this, aday, "Reçete Seç",
            new[] { "Reçete", "Mamul", "Barkod", "1 Reçete =", "Maliyet" },
            x => new[] { x.ReceteAdi, x.MamulAdi, x.MamulBarkod, x.Carpan.ToString("0.####", Tr), x.Maliyet.ToString("N2", Tr) });
        // A null from Sec is treated as "not found", and the row keeps whatever kalem it had
        // before.
        if (r is null)
        {
            Uyar($"Reçete bulunamadı: {q} (önce Üretim Reçeteleri ekranında tanımlayın).", null);
            return;
        }
        var k = new UretimKalem
        {
            ReceteId = r.Id, ReceteAdi = r.ReceteAdi, MamulStokId = r.StokId, MamulAdi = r.MamulAdi,
            Birim = r.MamulBirim, Carpan = r.Carpan, ReceteMaliyet = r.Maliyet, Parti = 1m, SatisFiyat = r.SatisFiyat
        };
        // Replacing a row's recipe keeps its earlier batch count. A fresh row starts at one batch.
        if (row.Tag is UretimKalem eski && eski.Parti > 0) k.Parti = eski.Parti;
        row.Tag = k;
        _sonKodCozulen = q;
        SatirYaz(row, k);
        int ri = row.Index;
        // Moving to the quantity cell is deferred because this runs inside CellEndEdit, where
        // setting CurrentCell directly raises a reentrant-call exception. The index is checked
        // again because rows may have been removed in the meantime.
        BeginInvoke(() =>
        {
            if (ri >= 0 && ri < _grid.Rows.Count)
                _grid.CurrentCell = _grid.Rows[ri].Cells["miktar"];
        });
    }

    /// <summary>
    /// Writes every visible cell from the kalem and then refreshes totals and the material list.
    /// This makes it the single path by which a row edit reaches the rest of the form.
    /// </summary>
    private void SatirYaz(DataGridViewRow row, UretimKalem k)
    {
        row.Cells["recete"].Value = k.ReceteAdi;
        row.Cells["mamul"].Value = k.MamulAdi;
        row.Cells["carpan"].Value = k.Carpan;
        row.Cells["parti"].Value = k.Parti.ToString("0.####", Tr);
        row.Cells["miktar"].Value = k.Miktar.ToString("0.###", Tr);
        row.Cells["birim"].Value = k.Birim;
        row.Cells["bmaliyet"].Value = k.BirimMaliyet;
        row.Cells["toplam"].Value = k.Toplam;
        KarYaz(row, k);
        ToplamGuncelle();
        IhtiyacYenile();
    }

    /// <summary>Satış fiyatı, brüt kâr ve kâr yüzdesini kâr rengiyle yazar.</summary>
    private static void KarYaz(DataGridViewRow row, UretimKalem k)
    {
        // A non-positive sale price leaves the price and profit cells empty rather than showing
        // zero or a loss.
        row.Cells["sfiyat"].Value = k.SatisFiyat > 0 ? k.SatisFiyat : null;
        row.Cells["kar"].Value = k.SatisFiyat > 0 ? k.Kar : null;
        var karYuzde = k.KarYuzde;
        row.Cells["karyuzde"].Value = karYuzde is null ? "—" : "%" + karYuzde.Value.ToString("N1", Tr);
        var renk = UretimUi.KarRengi(k.KarYuzde);
        row.Cells["kar"].Style.ForeColor = renk;
        row.Cells["karyuzde"].Style.ForeColor = renk;
        row.Cells["karyuzde"].Style.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    }

    /// <summary>
    /// Only rows with a resolved recipe and a positive batch count count. Totals, material need and
    /// the saved slip all use this same list.
    /// </summary>
    private List<UretimKalem> Kalemler() => _grid.Rows.Cast<DataGridViewRow>()
        .Where(r => !r.IsNewRow && r.Tag is UretimKalem k && k.ReceteId > 0 && k.Parti > 0)
        .Select(r => (UretimKalem)r.Tag!).ToList();

    private void ToplamGuncelle()
    {
        var liste = Kalemler();
        _tMiktar.Text = liste.Sum(x => x.Miktar).ToString("N2", Tr);
        var maliyet = liste.Sum(x => x.Toplam);
        var satis = liste.Sum(x => x.SatisDegeri);
        _tMaliyet.Text = maliyet.ToString("N2", Tr);
        _tSatis.Text = satis.ToString("N2", Tr);
        // Worked example: a sale value of 200 and a cost of 150 show "50,00  (%25,0)". With no
        // sale value the label shows "—" and KarRengi gets null.
        decimal? yuzde = satis > 0 ? (satis - maliyet) / satis * 100m : null;
        _tKar.Text = satis > 0 ? (satis - maliyet).ToString("N2", Tr) + "  (%" + yuzde!.Value.ToString("N1", Tr) + ")" : "—";
        _tKar.ForeColor = UretimUi.KarRengi(yuzde);
    }

    // ---------- Hammadde ihtiyacı hesabı ----------

    private int CDepoId => (_cDepo.SelectedItem as FaturaTanim)?.Id ?? 0;

    /// <summary>
    /// Sums consumption per raw material across all rows, so rows sharing an ingredient add up. For
    /// example, 0.5 per batch at 2 and 3 batches gives 2.5. Lines with no stock id are skipped. The
    /// result is empty when no row qualifies, and then no balance is read.
    /// </summary>
    private List<HammaddeIhtiyac> IhtiyacHesapla()
    {
        var dict = new Dictionary<int, HammaddeIhtiyac>();
        foreach (var k in Kalemler())
        {
            if (!_satirCache.TryGetValue(k.ReceteId, out var satirlar))
                _satirCache[k.ReceteId] = satirlar = UretimServis.ReceteSatirlari(k.ReceteId);
            foreach (var s in satirlar.Where(s => s.StokId > 0))
            {
                if (!dict.TryGetValue(s.StokId, out var h))
                    dict[s.StokId] = h = new HammaddeIhtiyac
                        { StokId = s.StokId, StokAdi = s.StokAdi, Birim = s.Birim, BirimMaliyet = s.BirimMaliyet };
                h.Gereken += s.Tuketim * k.Parti;
            }
        }
        if (dict.Count == 0) return [];
        int cDepo = CDepoId;
        // Balances and the edited slip's own consumption are reloaded together whenever the cache
        // was cleared or the raw-material depot changed.
        if (_bakiye is null || _bakiyeDepo != cDepo)
        {
            _bakiye = UretimServis.Bakiyeler(cDepo);
            _bakiyeDepo = cDepo;
            _fisinTuketimi = _duzelt is not null ? UretimServis.FisTuketimi(_duzelt.TuketimFisId, cDepo) : [];
        }
        // Materials missing from the balance count as 0 on hand.
        foreach (var h in dict.Values)
            h.Mevcut = (_bakiye.TryGetValue(h.StokId, out var mevcut) ? mevcut : 0m)
                     + (_fisinTuketimi.TryGetValue(h.StokId, out var eski) ? eski : 0m);
        // Short materials come first, and then materials are ordered by name.
        return dict.Values.OrderByDescending(h => h.Eksik > 0).ThenBy(h => h.StokAdi).ToList();
    }

    private void IhtiyacYenile()
    {
        // Does nothing before the window handle exists, which is why Yukle defers its call.
        if (!IsHandleCreated) return;
        List<HammaddeIhtiyac> liste;
        // If the balance cannot be read, the error goes into the header in the danger colour and
        // the previous rows stay in place.
        try { liste = IhtiyacHesapla(); }
        catch (Exception ex)
        {
            _ihtiyacBaslik.Text = "Hammadde bakiyesi okunamadı: " + ex.Message;
            _ihtiyacBaslik.ForeColor = UiTema.Tehlike;
            return;
        }
        _ihtiyac.Rows.Clear();
        foreach (var h in liste)
        {
            // The after-production column is on-hand minus required, so it goes negative for short
            // materials.
            var row = _ihtiyac.Rows[_ihtiyac.Rows.Add(h.StokAdi, h.Birim, h.Gereken, h.Mevcut, h.Mevcut - h.Gereken,
                                                      h.Eksik > 0 ? "EKSİK " + h.Eksik.ToString("N3", Tr) : "Yeterli")];
            var fon = h.Eksik > 0 ? Color.FromArgb(254, 226, 226) : Color.FromArgb(220, 252, 231);
            row.DefaultCellStyle.BackColor = fon;
            row.DefaultCellStyle.SelectionBackColor = h.Eksik > 0 ? Color.FromArgb(0xDC, 0x26, 0x26) : Color.FromArgb(0x16, 0xA3, 0x4A);
            row.Cells["durum"].Style.ForeColor = h.Eksik > 0 ? Color.FromArgb(0xB9, 0x1C, 0x1C) : Color.FromArgb(0x15, 0x80, 0x3D);
            row.Cells["durum"].Style.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }
        int eksikAdet = liste.Count(h => h.Eksik > 0);
        // With no depot selected, the header names "tüm depolar".
        string depoAdi = (_cDepo.SelectedItem as FaturaTanim)?.Ad ?? "tüm depolar";
        _ihtiyacBaslik.Text = liste.Count == 0
            ? "Hammadde İhtiyacı — reçete satırı girildikçe burada hesaplanır"
            : eksikAdet > 0
                ? $"Hammadde İhtiyacı ({depoAdi}) — {eksikAdet} hammadde EKSİK"
                : $"Hammadde İhtiyacı ({depoAdi}) — tüm hammaddeler yeterli";
        _ihtiyacBaslik.ForeColor = eksikAdet > 0 ? Color.FromArgb(0xB9, 0x1C, 0x1C) : Color.FromArgb(0x0E, 0x74, 0x90);
    }

    // ---------- Şube / depo ----------

    private void SubeSecildi(ComboBox sube, ComboBox depo, int seciliDepoId)
    {
        // Rebuilds the depot list from the branch-depot pairs loaded in Yukle, keeping only those
        // of the selected branch.
        depo.Items.Clear();
        if (sube.SelectedItem is not FaturaTanim s) return;
        foreach (var d in _subeDepo.Where(x => x.SubeId == s.Id))
            depo.Items.Add(new FaturaTanim(d.DepoId, d.DepoAdi));
        UretimUi.SeciliYap(depo, seciliDepoId);
    }

    protected override void Yukle()
    {
        _subeDepo = DepoTransferFisServis.SubeDepoListesi();
        _receteler = UretimServis.Receteler(KayitDurum.Aktif);
        var k = Auth.Oturum.Kullanici;
        foreach (var s in FaturaServis.Subeler())
        {
            _gSube.Items.Add(s);
            _cSube.Items.Add(s);
        }
        var kaynak = _duzelt ?? _kopya;
        // The handlers are attached before the branches are selected below, so that selecting a
        // branch fills its depot list and preselects the source slip's depot (0 when there is
        // none).
        _gSube.SelectedIndexChanged += (_, _) => SubeSecildi(_gSube, _gDepo, kaynak?.GDepoId ?? 0);
        _cSube.SelectedIndexChanged += (_, _) => SubeSecildi(_cSube, _cDepo, kaynak?.CDepoId ?? 0);
        // Changing the raw-material depot differs from _bakiyeDepo, so it triggers a new balance
        // read.
        _cDepo.SelectedIndexChanged += (_, _) => IhtiyacYenile();

        if (kaynak is not null)
        {
            // A copied slip keeps today's date and an empty document number. Only an edited slip
            // takes over its own date and number.
            if (_duzelt is not null) { _tarih.Value = kaynak.Tarih; _eno.Text = kaynak.Eno; }
            _aciklama.Text = kaynak.Aciklama;
            UretimUi.SeciliYap(_gSube, kaynak.GSubeId > 0 ? kaynak.GSubeId : k.SubeId);
            UretimUi.SeciliYap(_cSube, kaynak.CSubeId > 0 ? kaynak.CSubeId : k.SubeId);
            // Loaded rows get their kalem as Tag and their cells directly, without SatirYaz.
            // Totals and the material list are then refreshed once after the loop instead of per
            // row.
            foreach (var s in UretimServis.FisSatirlari(kaynak.DepoFisId))
            {
                var row = _grid.Rows[_grid.Rows.Add()];
                row.Tag = s;
                row.Cells["recete"].Value = s.ReceteAdi;
                row.Cells["mamul"].Value = s.MamulAdi;
                row.Cells["carpan"].Value = s.Carpan;
                row.Cells["parti"].Value = s.Parti.ToString("0.####", Tr);
                row.Cells["miktar"].Value = s.Miktar.ToString("0.###", Tr);
                row.Cells["birim"].Value = s.Birim;
                row.Cells["bmaliyet"].Value = s.BirimMaliyet;
                row.Cells["toplam"].Value = s.Toplam;
                KarYaz(row, s);
            }
            if (_kopya is not null)
                DurumYaz("Fiş çoğaltıldı — tarih bugün; miktarları kontrol edip kaydedin.");
        }
        else { UretimUi.SeciliYap(_gSube, k.SubeId); UretimUi.SeciliYap(_cSube, k.SubeId); }

        if (_receteler.Count == 0)
            Uyar("Tanımlı üretim reçetesi yok — önce Üretim Reçeteleri ekranından reçete girin.", null);
        ToplamGuncelle();
        // Deferred with BeginInvoke so it runs once the form's handle exists. IhtiyacYenile would
        // otherwise return without doing anything.
        BeginInvoke(new Action(IhtiyacYenile));
    }

    protected override bool Kaydet()
    {
        // Commits a cell still being edited, so its CellEndEdit updates the kalem before the rows
        // are read.
        _grid.EndEdit();
        if (_gSube.SelectedItem is not FaturaTanim gsube) { Uyar("Mamul giriş şubesini seçin.", _gSube); return false; }
        if (_gDepo.SelectedItem is not FaturaTanim gdepo) { Uyar("Mamul giriş deposunu seçin.", _gDepo); return false; }
        if (_cSube.SelectedItem is not FaturaTanim csube) { Uyar("Hammadde şubesini seçin.", _cSube); return false; }
        if (_cDepo.SelectedItem is not FaturaTanim cdepo) { Uyar("Hammadde deposunu seçin.", _cDepo); return false; }
        var liste = Kalemler();
        if (liste.Count == 0)
        {
            Uyar("En az bir reçete satırı girin (boş satıra reçete adı ya da mamul barkodu yazın).", null);
            return false;
        }
        // Kayıt anında güncel bakiyeye göre son bir kez uyar.
        _bakiye = null;
        // Runs with the cache cleared, so the warning reflects the balance at save time. The list
        // on screen is then refreshed to match.
        var eksikler = IhtiyacHesapla().Where(h => h.Eksik > 0).ToList();
        IhtiyacYenile();
        if (eksikler.Count > 0)
        {
            var msg = new System.Text.StringBuilder("“" + cdepo.Ad + "” deposunda yeterli OLMAYAN hammaddeler:\n\n");
            // At most 15 materials are listed, and the rest are summarised by count. For example,
            // 18 short materials add "… ve 3 hammadde daha".
            foreach (var h in eksikler.Take(15))
                msg.AppendLine($"•  {h.StokAdi}:  gereken {h.Gereken.ToString("N3", Tr)} {h.Birim}  /  depoda {h.Mevcut.ToString("N3", Tr)}  →  eksik {h.Eksik.ToString("N3", Tr)}");
            if (eksikler.Count > 15) msg.AppendLine($"… ve {eksikler.Count - 15} hammadde daha");
            msg.Append("\nÜretim yine de yapılsın mı? (Bu hammaddelerin stoğu eksiye düşer.)");
            // Any answer other than Yes returns false, and nothing is saved.
            if (Mesaj.Goster(this, msg.ToString(), "Hammadde Yetersiz", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return false;
        }
        // When editing, the existing product and consumption record ids are passed along. For new
        // and copied slips they are 0. The date is stored without its time part.
        UretimServis.FisKaydet(new UretimFisi
        {
            DepoFisId = _duzelt?.DepoFisId ?? 0, TuketimFisId = _duzelt?.TuketimFisId ?? 0,
            Tarih = _tarih.Value.Date, Eno = _eno.Text.Trim(), Aciklama = _aciklama.Text.Trim(),
            GSubeId = gsube.Id, GDepoId = gdepo.Id, CSubeId = csube.Id, CDepoId = cdepo.Id
        }, liste);
        return true;
    }

    /// <summary>
    /// Hücre düzenlenirken Esc formu kapatmaz; yalnızca hücre düzenlemesi geri alınır.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is consumed only while a grid cell is in edit mode. Otherwise the base class
        // handles it.
        if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
        {
            // CancelEdit restores the cell's previous value, and EndEdit then leaves edit mode.
            _grid.CancelEdit();
            _grid.EndEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
