/*
 * Edits one payroll parameter set: scalar rules sit in numeric text boxes grouped into tabs, and
 * per-payroll-type overtime and extra payment/deduction defaults sit in two editable grids. Govde
 * builds the controls. Yukle fills them from the set and loads the all-types detail. Changing the
 * type combo first copies grid edits back into the cached row objects (DetayOku), then shows the
 * chosen type (DetayYukle). Kaydet validates, saves the scalar fields, then writes every cached
 * type under the returned id. Detail reads and writes are guarded, so a missing detail table still
 * lets the scalar fields save.
 */
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Bordro parametre seti — bir seçimde tüm bordro kuralları; yıl ortası asgari ücret değişince geçerlilik tarihiyle yeni set. Sekmeli + mesai/ek varsayılan tabloları.</summary>
public sealed class IkBordroParametreKartForm : BaseKartForm
{
    private readonly IkBordroParametre _x;
    private readonly int _kaynakId;   // yeni set bu setin mesai/ek varsayılanlarıyla açılır (0 = İK standardı)
    /// <summary>
    /// Stays true while Yukle fills the combo, so setting SelectedIndex does not start TipDegisti;
    /// the detail is then loaded once, by the explicit DetayYukle call after the guard is cleared.
    /// </summary>
    private bool _yukleniyor;

    /// <summary>
    /// An Id of 0 means the set has not been saved yet; a saved set shows its validity date in the
    /// title.
    /// </summary>
    protected override string EkranBaslik => _x.Id != 0
        ? $"Bordro Parametreleri — {_x.Gecerlilik:dd.MM.yyyy}"
        : "Yeni Bordro Parametre Seti";

    private readonly DateTimePicker _gec = IkUi.Tarih();
    private readonly TextBox _ack = IkUi.Kutu(500);
    /// <summary>
    /// Keyed by the field's column name, filled in Govde and read in Yukle and Kaydet; Kaydet
    /// indexes fixed keys such as GVDILIM1..GVDILIM4, so those fields must exist in
    /// ParametreAlanlari.
    /// </summary>
    private readonly Dictionary<string, TextBox> _kutular = new();
    private readonly ComboBox _tip = IkUi.Combo(220);
    private readonly DataGridView _mesaiGrid = IkUi.Izgara();
    private readonly DataGridView _ekGrid = IkUi.Izgara();
    private readonly Dictionary<string, (List<IkParamMesai>, List<IkParamEk>)> _detay = new(); // tip -> kullanıcının düzenlediği set ("" = tüm tipler)
    /// <summary>
    /// Cleared by the first failed detail read; after that Kaydet skips every detail write.
    /// </summary>
    private bool _detayTabloVar = true;
    private string _aktifTip = "";
    /// <summary>
    /// Display text of the first combo item; TipAnahtar maps it to the key "".
    /// </summary>
    private const string TumTipler = "— Tüm Bordro Tipleri —";

    private static readonly string[] Aylar = { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran",
        "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    public IkBordroParametreKartForm(IkBordroParametre x, int kaynakId = 0)
    {
        _x = x;
        _kaynakId = kaynakId;
        // The form is at most 1240x640 and shrinks to fit the working area of the screen under the
        // cursor, minus a margin.
        var ca = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = new Size(Math.Min(1240, ca.Width - 40), Math.Min(640, ca.Height - 50));
    }

    /// <summary>Mesai/ek varsayılanlarının okunduğu/yazıldığı set: düzenlenen set, yeni sette kaynak set, o da yoksa İK standardı.</summary>
    private int DetayKaynakId => _x.Id > 0 ? _x.Id : _kaynakId;

    protected override Control Govde()
    {
        var ana = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(6) };

        var sekmeler = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10) };
        // One tab per Grup value, in the order the groups first appear in ParametreAlanlari.
        foreach (var g in IkTanimServis.ParametreAlanlari.GroupBy(a => a.Grup))
        {
            var sek = IkUi.Sekme(g.Key);
            int i = 0;
            foreach (var (kol, etiket, birim, _) in g)
            {
                var k = IkBtUi.SayiKutu(170);
                _kutular[kol] = k;
                int col; int row;
                // On the tax bracket tab, the position comes from the field name, not the list
                // order. GVORAN fields go to column 1 and the others to column 0. The row is the
                // last digit minus one, so GVDILIM3 lands at column 0, row 2, with GVORAN3 beside
                // it.
                if (g.Key == "Gelir Vergisi Dilimleri")
                {
                    col = kol.StartsWith("GVORAN") ? 1 : 0;
                    row = kol[^1] - '1';
                }
                else { col = i % 2; row = i / 2; }
                IkUi.Alan(sek, col, row, etiket, k);
                // The unit label sits just right of its box, in whichever of the two columns the
                // box occupies.
                sek.Controls.Add(new Label
                {
                    Text = birim, AutoSize = true, ForeColor = UiTema.MetinSoluk,
                    Font = new Font("Segoe UI", 9),
                    Location = new Point((col == 0 ? 150 : 566) + 176, IkUi.Y(row) + 4)
                });
                i++;
            }
            // The note goes at row 5, below the bracket rows.
            if (g.Key == "Gelir Vergisi Dilimleri")
                sek.Controls.Add(IkUi.Not("Üst sınırlar YILLIK KÜMÜLATİF matrahtır (ücretliler tarifesi). 5. dilim 4. sınırı aşan kısma uygulanır.",
                    14, IkUi.Y(5) + 4, 820, 34));
            if (g.Key == "Ücret ve SGK")
                sek.Controls.Add(IkUi.Not("Oranlar yüzde (%14 için 14), damga vergisi binde (binde 7,59 için 7,59) yazılır.",
                    14, IkUi.Y(5) + 4, 820, 34));
            sekmeler.TabPages.Add(sek);
        }
        sekmeler.TabPages.Add(MesaiSekmesi());
        sekmeler.TabPages.Add(EkSekmesi());

        var alt = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = UiTema.Panel };
        IkUi.Alan(alt, 0, 0, "Geçerlilik Başlangıcı", _gec);
        IkUi.Alan(alt, 0, 1, "Açıklama", _ack);
        alt.Controls.Add(IkUi.Not("Bu tarihten itibaren, bir sonraki parametre setine kadar geçerli (yıl ortası asgari ücret / tavan değişikliği = yeni set).",
            700, IkUi.Y(0), 500, 34));
        alt.Controls.Add(UretimUi.Etiket("Mesai / Ek — Bordro Tipi", 700, IkUi.Y(1)));
        _tip.Location = new Point(870, IkUi.Y(1));
        alt.Controls.Add(_tip);
        _tip.SelectedIndexChanged += (_, _) => { if (!_yukleniyor) TipDegisti(); };

        ana.Controls.Add(sekmeler);
        // Added after the Fill tab control so the top-docked panel is laid out first and the tabs
        // take the remaining space.
        ana.Controls.Add(alt);
        return ana;
    }

    /// <summary>Mesai seti: satırlar = üretimdeki mesai tanımları (katsayı + aylık birim vekâlet); toplu bordro buradan okur.</summary>
    private TabPage MesaiSekmesi()
    {
        var sek = IkUi.Sekme("Mesailer");
        // Calendar filling applies only to the overtime grid; both grids get row clearing.
        var sol = IkUi.Serit(("Takvimden Doldur", Color.FromArgb(124, 58, 237), new Action(TakvimdenDoldur)),
            ("Satırı Temizle", UiTema.Tehlike, new Action(() => SatirTemizle(_mesaiGrid))));
        sol.Controls.Add(new Label
        {
            Text = "Toplu bordro bu değerleri personele aktarır. Ay boşsa “Varsayılan” kullanılır; katsayı boşsa mesai tanımındaki katsayı.",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9),
            Margin = new Padding(10, 9, 0, 0)
        });
        Izgara(_mesaiGrid);
        IkUi.Kolon(_mesaiGrid, "kod", "Kod", 8, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_mesaiGrid, "ad", "Mesai", 20, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_mesaiGrid, "birim", "Birim", 5, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_mesaiGrid, "kat", "Katsayı", 6, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_mesaiGrid, "vars", "Varsayılan", 7, DataGridViewContentAlignment.MiddleRight);
        // The twelve month columns are named a1..a12; DetayYukle, DetayOku and TakvimdenDoldur all
        // address them by these names.
        for (int a = 0; a < 12; a++)
            IkUi.Kolon(_mesaiGrid, $"a{a + 1}", Aylar[a], 6, DataGridViewContentAlignment.MiddleRight);
        // Read-only columns are skipped by validation, by the Delete key and by row clearing.
        SaltOkunur(_mesaiGrid, "kod", "ad", "birim");
        sek.Controls.Add(_mesaiGrid);
        sek.Controls.Add(sol);
        return sek;
    }

    /// <summary>Ek ödeme/kesinti seti: satırlar = üretimdeki kayıtlar (aylık standart tutar).</summary>
    private TabPage EkSekmesi()
    {
        var sek = IkUi.Sekme("Ek Ödeme / Kesinti");
        var sol = IkUi.Serit(("Satırı Temizle", UiTema.Tehlike, new Action(() => SatirTemizle(_ekGrid))));
        sol.Controls.Add(new Label
        {
            Text = "Her ay standart olarak gelen tutarlar (brüt ya da nete tamamlanacak net). Personele özel tutar bordro aşamasında girilir.",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9),
            Margin = new Padding(10, 9, 0, 0)
        });
        Izgara(_ekGrid);
        IkUi.Kolon(_ekGrid, "kod", "Kod", 10, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_ekGrid, "ad", "Ek Ödeme / Kesinti", 30, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_ekGrid, "tur", "Türü", 10, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_ekGrid, "tutar", "Brüt Tutar", 12, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_ekGrid, "net", "Net Tutar", 12, DataGridViewContentAlignment.MiddleRight);
        SaltOkunur(_ekGrid, "kod", "ad", "tur");
        sek.Controls.Add(_ekGrid);
        sek.Controls.Add(sol);
        return sek;
    }

    private static void Izgara(DataGridView g)
    {
        g.ReadOnly = false;   // hücreler elle düzenlenir; kod/ad/tür ReadOnly kolonda
        g.SelectionMode = DataGridViewSelectionMode.CellSelect;
        g.MultiSelect = true;
        g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        // An editable cell accepts empty text or anything SayiOku parses. Otherwise the edit is
        // cancelled, which keeps the user in the cell, and the row shows an error.
        g.CellValidating += (_, e) =>
        {
            if (g.Columns[e.ColumnIndex].ReadOnly) return;
            var s = (Convert.ToString(e.FormattedValue)?.Trim()) ?? "";
            if (s.Length == 0 || SayiOku(s) != null) { g.Rows[e.RowIndex].ErrorText = ""; return; }
            e.Cancel = true;
            g.Rows[e.RowIndex].ErrorText = "Sayı girin.";
        };
        // Delete, pressed outside edit mode, blanks every selected editable cell; read-only
        // columns keep their values.
        g.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Delete || g.IsCurrentCellInEditMode) return;
            foreach (DataGridViewCell c in g.SelectedCells)
                if (!g.Columns[c.ColumnIndex].ReadOnly) c.Value = "";
            e.Handled = true;
        };
    }

    private static void SaltOkunur(DataGridView g, params string[] kolonlar)
    {
        foreach (var k in kolonlar)
        {
            var col = g.Columns[k];
            if (col == null) continue;
            col.ReadOnly = true;
            col.DefaultCellStyle.BackColor = UiTema.Panel;
        }
    }

    /// <summary>
    /// Returns null for blank or unparseable text. When the text has no comma, dots become commas,
    /// so a typed "12.5" is read like "12,5" under IkUi.Tr. When a comma is present, the dots are
    /// left as they are.
    /// </summary>
    private static decimal? SayiOku(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return null;
        if (!s.Contains(',')) s = s.Replace('.', ',');
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            IkUi.Tr, out var d) ? d : null;
    }

    /// <summary>
    /// A null or blank cell yields null.
    /// </summary>
    private static decimal? Hucre(DataGridViewRow r, string kol) => SayiOku(Convert.ToString(r.Cells[kol].Value) ?? "");

    /// <summary>
    /// Null becomes an empty string; other values print with at most two decimals and no trailing
    /// zeros.
    /// </summary>
    private static string Yaz(decimal? d) => d.HasValue ? d.Value.ToString("0.##", IkUi.Tr) : "";

    private static void SatirTemizle(DataGridView g)
    {
        // Each row with any selected cell is cleared once, thanks to Distinct. The row list is
        // built with ToList before any value changes.
        foreach (var idx in g.SelectedCells.Cast<DataGridViewCell>().Select(c => c.RowIndex).Distinct().ToList())
            foreach (DataGridViewColumn col in g.Columns)
                if (!col.ReadOnly) g.Rows[idx].Cells[col.Index].Value = "";
    }

    /// <summary>Tipin detayı (daha önce okunduysa düzenlenmiş hâli) gridlere yüklenir.</summary>
    private void DetayYukle(string tip)
    {
        // Only the first visit to a type reads from the service; later visits reuse the cached
        // objects, so edits made under one type survive switching to another.
        if (!_detay.ContainsKey(tip))
        {
            try
            {
                _detay[tip] = (IkTanimServis.ParametreMesaileri(DetayKaynakId, tip),
                    IkTanimServis.ParametreEkleri(DetayKaynakId, tip));
            }
            catch (Exception ex)
            {
                // Empty lists are cached so the same type does not warn again, and the flag stops
                // Kaydet from writing details.
                _detayTabloVar = false;
                _detay[tip] = (new(), new());
                Uyar("Mesai / ek varsayılan tabloları yok — DB Bakım (126_IK_BORDRO_PARAM_DETAY.sql). " + ex.Message);
            }
        }
        var (mes, ekl) = _detay[tip];
        _mesaiGrid.Rows.Clear();
        foreach (var m in mes)
        {
            // Birim 1 shows as Gün and anything else as Saat. A zero default is shown blank, and
            // DetayOku reads blank back as 0; a null Katsayi also shows blank.
            var r = new List<object?> { m.Kodu, m.Adi, m.Birim == 1 ? "Gün" : "Saat", Yaz(m.Katsayi), m.Varsayilan != 0 ? Yaz(m.Varsayilan) : "" };
            // Month values are appended after the fixed columns; they line up with a1..a12 only
            // when Ay has twelve entries.
            r.AddRange(m.Ay.Select(Yaz));
            var idx = _mesaiGrid.Rows.Add(r.ToArray());
            // The row keeps its model object so DetayOku can write edits straight back into the
            // cached lists.
            _mesaiGrid.Rows[idx].Tag = m;
            _mesaiGrid.Rows[idx].Cells["kat"].ToolTipText = $"Boş = tanımdaki katsayı ({m.TanimKatsayi:0.####})";
        }
        _ekGrid.Rows.Clear();
        foreach (var e in ekl)
        {
            // Zero amounts are shown blank and read back as 0 by DetayOku.
            var idx = _ekGrid.Rows.Add(e.Kodu, e.Adi, e.Tur == 1 ? "Kesinti" : "Ek Ödeme",
                e.Tutar != 0 ? e.Tutar.ToString("N2", IkUi.Tr) : "",
                e.NetTutar != 0 ? e.NetTutar.ToString("N2", IkUi.Tr) : "");
            _ekGrid.Rows[idx].Tag = e;
            _ekGrid.Rows[idx].Cells["tur"].Style.ForeColor = e.Tur == 1 ? UiTema.Tehlike : Color.FromArgb(22, 163, 74);
        }
    }

    /// <summary>Mevcut gridlerdeki düzenlemeler hafızadaki tip setine alınır.</summary>
    private void DetayOku()
    {
        // Commits any cell still being edited so its text is included below.
        _mesaiGrid.EndEdit();
        _ekGrid.EndEdit();
        foreach (DataGridViewRow row in _mesaiGrid.Rows)
        {
            if (row.Tag is not IkParamMesai m) continue;
            m.Katsayi = Hucre(row, "kat");
            // A blank default becomes 0, while a blank coefficient stays null so the definition's
            // own coefficient applies, as the tooltip says.
            m.Varsayilan = Hucre(row, "vars") ?? 0;
            for (int a = 0; a < 12; a++) m.Ay[a] = Hucre(row, $"a{a + 1}");
        }
        foreach (DataGridViewRow row in _ekGrid.Rows)
        {
            if (row.Tag is not IkParamEk e) continue;
            e.Tutar = Hucre(row, "tutar") ?? 0;
            e.NetTutar = Hucre(row, "net") ?? 0;
        }
    }

    /// <summary>
    /// The all-types item, null or any non-string maps to the key "".
    /// </summary>
    private static string TipAnahtar(object? secili) => secili is string s && s != TumTipler ? s : "";

    private void TipDegisti()
    {
        // Edits must be read into the old type's objects before the key changes and the grids
        // reload; reversing the order would lose them.
        DetayOku();
        _aktifTip = TipAnahtar(_tip.SelectedItem);
        DetayYukle(_aktifTip);
    }

    /// <summary>Takvimden Normal Çalışma / Hafta Tatili / Resmî Tatil satırlarının aylık gün sayısını doldurur (hafta tatili Pazar varsayımı).</summary>
    private void TakvimdenDoldur()
    {
        // The year of the validity date chooses the calendar.
        var d = EmlakUi.TarihOku(_gec);
        if (d == null) { Uyar("Önce geçerlilik tarihini girin.", _gec); return; }
        if (!Mesaj.Onay(this, $"{d.Value.Year} takviminden Normal Çalışma / Hafta Tatili / Resmî Tatil satırlarının aylık gün sayıları doldurulsun mu?" +
            "\n\nHafta tatili Pazar varsayılır; Pazar'a denk gelmeyen resmî tatiller (arife yarım gün) düşülür. Değerler düzeltilebilir.", "CyvoDor")) return;
        var (cal, hf, rt) = IkTanimServis.TakvimGunleri(d.Value.Year);
        int say = 0;
        foreach (DataGridViewRow row in _mesaiGrid.Rows)
        {
            if (row.Tag is not IkParamMesai m) continue;
            // Tur 5, 6 and 7 take the working, weekly holiday and public holiday day arrays; all
            // other rows are left untouched.
            var dizi = m.Tur == 5 ? cal : m.Tur == 6 ? hf : m.Tur == 7 ? rt : null;
            if (dizi == null) continue;
            for (int a = 0; a < 12; a++)
                row.Cells[$"a{a + 1}"].Value = dizi[a] != 0 ? dizi[a].ToString("0.##", IkUi.Tr) : "";
            say++;
        }
        // say counts the rows that were filled; when none match, the user gets an information
        // message instead.
        if (say == 0)
            Mesaj.Goster(this, "Normal Çalışma / Hafta Tatili / Resmî Tatil türünde mesai tanımı yok — Mesai Tanımları'nda “Merkezden Güncelle”.",
                "CyvoDor", icon: MessageBoxIcon.Information);
    }

    protected override void Yukle()
    {
        _yukleniyor = true;
        try
        {
            EmlakUi.TarihYaz(_gec, _x.Gecerlilik);
            _ack.Text = _x.Aciklama;
            foreach (var (kol, k) in _kutular)
            {
                var f = IkTanimServis.ParametreAlanlari.First(a => a.Alan == kol);
                // Fields measured in TL show two decimals; all other fields show four.
                k.Text = IkBtUi.Sayi(_x[kol], f.Birim == "TL" ? 2 : 4);
            }
            _tip.Items.Clear();
            _tip.Items.Add(TumTipler);
            var tipler = IkServis.Secenekler("BORDROTIPI").ToList();
            try   // sette kayıtlı olup seçeneklerde bulunmayan tipler de listelensin
            {
                // A failing read here is ignored, so the list then holds only the configured
                // options.
                foreach (var t in IkTanimServis.ParametreTipleri(DetayKaynakId))
                    if (t.Length > 0 && !tipler.Contains(t)) tipler.Add(t);
            }
            catch { }
            foreach (var t in tipler) _tip.Items.Add(t);
            _tip.SelectedIndex = 0;   // TÜMÜ aktif gelir
        }
        finally { _yukleniyor = false; }
        // Runs after the guard is cleared and loads the all-types key "".
        DetayYukle("");
        // Sets that came from the central source get a status line about whether local changes
        // stop central updates.
        if (_x.MerkezId > 0)
            DurumYaz(_x.FirmaDegisti
                ? "Merkezden geldi — firmada değiştirildi (merkez güncellemesi bu seti ezmez)."
                : "Merkezden geldi — değiştirirseniz merkez güncellemesi bu seti artık ezmez.");
    }

    protected override bool Kaydet()
    {
        var gecerlilik = EmlakUi.TarihOku(_gec);
        if (gecerlilik == null) { Uyar("Geçerlilik tarihini girin.", _gec); return false; }
        // Each of these fields must be greater than zero.
        string[] zorunlu = { "ASGARIUCRETBRUT", "SGKISCI", "SGKISVEREN", "GVORAN1" };
        foreach (var k in zorunlu)
            if (IkBtUi.Oku(_kutular[k]) <= 0) { Uyar(IkTanimServis.ParametreAlanlari.First(a => a.Alan == k).Baslik + " boş olamaz.", _kutular[k]); return false; }
        decimal onceki = 0;
        // Bracket limits must rise strictly, starting above 0. For example, 110000, 230000,
        // 870000, 3000000 passes, while 230000 followed by 230000 fails at the second bracket.
        for (int i = 1; i <= 4; i++)
        {
            var d = IkBtUi.Oku(_kutular[$"GVDILIM{i}"]);
            if (d <= onceki) { Uyar($"{i}. gelir vergisi dilim sınırı bir öncekinden büyük olmalı.", _kutular[$"GVDILIM{i}"]); return false; }
            onceki = d;
        }
        // Captures edits still in the visible grids before anything is written.
        DetayOku();
        // Taken before _x.Id is overwritten by the returned id.
        bool yeni = _x.Id <= 0;
        _x.Gecerlilik = gecerlilik.Value;
        _x.Aciklama = _ack.Text;
        foreach (var (kol, k) in _kutular) _x.D[kol] = IkBtUi.Oku(k);
        var id = IkTanimServis.ParametreKaydet(_x);
        _x.Id = id;
        if (_detayTabloVar)
        {
            try
            {
                // Only for a new set opened from a source set: the source's detail is copied
                // first, then each cached type is written.
                if (yeni && _kaynakId > 0) IkTanimServis.ParametreDetayKopyala(_kaynakId, id);  // yeni set açılırken
                // Every type opened in this session is written, whether edited or not; types never
                // opened get only what the copy brought.
                foreach (var (tip, (mes, ekl)) in _detay) IkTanimServis.ParametreDetayKaydet(id, tip, mes, ekl);
            }
            catch (Exception ex)
            {
                // The set itself is already saved, so a detail failure only warns and the method
                // still reports success.
                Mesaj.Goster(this, "Parametre seti kaydedildi ancak mesai / ek varsayılanları yazılamadı:\n" + ex.Message,
                    "CyvoDor", icon: MessageBoxIcon.Warning);
            }
        }
        return true;
    }
}
