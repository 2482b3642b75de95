/*
 * Lists construction project contracts and edits one contract, together with its sections and
 * their work rows, in a two-grid card. The list filters the service result by contract number or
 * by either party's name, and its summary line sums the agreed and realised amounts of the rows
 * shown. The card keeps the whole contract graph in `_s`. Each grid row holds its ProjeBolum or
 * ProjeDetay object in Tag, and each committed cell edit copies the whole row back into that
 * object, which can derive an amount from a rate and refresh the summary. Yukle must fill the
 * combo choices before it adds rows. Kaydet rereads every row, validates the header fields and
 * saves the whole graph in one service call.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;
using ElmeMex.Masaustu.InsaatProje;

namespace ElmeMex.Masaustu.Forms;

/// <summary>İnşaat proje sözleşmeleri listesi — ekle, düzelt, sil.</summary>
public sealed class ProjeSozlesmeListForm : BaseListForm<ProjeSozlesme>
{
    protected override string EkranBaslik => "Proje Sözleşmeleri";
    protected override string AramaIpucu => "Sözleşme no ya da firma ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "PROJESOZLESME";
    protected override int LogKayitId(ProjeSozlesme s) => s.Id;
    /// <summary>
    /// Same table/key pair idea as the definition list, here with named tuple elements.
    /// </summary>
    protected override (string Tablo, string Anahtar)? GeriAlHedef => ("PROJESOZLESME", "SOZLESMEID");

    protected override void KolonlariKur()
    {
        Kol("no", "Sözleşme No", 10);
        Kol("veren", "İşi Veren", 20);
        Kol("ustlenen", "İşi Üstlenen", 20);
        Kol("tutar", "Anlaşma Tutarı", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dvz", "Dvz", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("teslim", "Teslim Tarihi", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("ger", "Gerçekleşen", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("yuzde", "Gerç. %", 6, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kalan", "Kalan", 10, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<ProjeSozlesme> Getir(GridSorgu sorgu)
    {
        var liste = InsaatProjeServis.Sozlesmeler(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        // A row stays if the text appears in any one of the three fields, ignoring case.
        return liste.Where(s => s.SozlesmeNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.IsiVerenHesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || s.IsiUstlenenHesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(ProjeSozlesme s) =>
    [
        s.SozlesmeNo, s.IsiVerenHesapAdi, s.IsiUstlenenHesapAdi, s.AnlasmaTutari, s.Doviz,
        s.TeslimTarihi?.ToString("dd.MM.yyyy") ?? "", s.GerceklesenTutar, s.GerceklesenYuzde, s.KalanTutar,
    ];

    /// <summary>
    /// Sums run over the filtered list k, so the totals follow the search text.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<ProjeSozlesme> k) =>
        $"{k.Count} sözleşme · anlaşma {k.Sum(x => x.AnlasmaTutari):N2} · gerçekleşen {k.Sum(x => x.GerceklesenTutar):N2}";

    protected override void YeniEkle()
    {
        // Id 0 opens an empty card; for editing only the id is passed, and the card reloads the
        // contract with InsaatProjeServis.Getir.
        using var f = new ProjeSozlesmeKartForm(0);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(ProjeSozlesme s)
    {
        using var f = new ProjeSozlesmeKartForm(s.Id);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(ProjeSozlesme s)
    {
        // Unlike definition deletion there is no authority check here; the deleted-tab check and a
        // confirmation are the only guards.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"\"{s.SozlesmeNo}\" sözleşmesi silinsin mi?")) return;
        InsaatProjeServis.Sil(s.Id, s.SozlesmeNo);
        Yenile();
    }
}

/// <summary>
/// Proje sözleşmesi kartı: taraflar, tutar, teslim; üstte bölümler (ödenecek oran/tutar ve ödeme planı),
/// altta seçili bölümün yapılan iş satırları (durum, oran, tutar).
/// </summary>
public sealed class ProjeSozlesmeKartForm : BaseKartForm
{
    /// <summary>
    /// Index 0 is the blank "no payment type" choice; a stored type t from 0 to 2 sits at index
    /// t+1, so stored 1 shows as "Banka".
    /// </summary>
    private static readonly string[] OdemeTurleri = ["", "Kasa", "Banka", "Çek"];
    /// <summary>
    /// The index of each label is the stored Durum value, so 2 is "Bitti".
    /// </summary>
    private static readonly string[] DetayDurumlari = ["Başlamadı", "Devam Ediyor", "Bitti"];

    private readonly int _id;
    /// <summary>
    /// The contract graph being edited; sections and their work rows are changed in place and saved
    /// together by Kaydet.
    /// </summary>
    private ProjeSozlesme _s = new();
    private List<ProjeBolumTanim> _bolumTanimlar = new();
    private List<ProjeIsTanim> _isTanimlar = new();
    /// <summary>
    /// Section whose work rows fill the lower grid; DetaylariGoster sets it from the current
    /// section row.
    /// </summary>
    private ProjeBolum? _aktifBolum;
    /// <summary>
    /// True while Yukle adds rows, so CurrentCellChanged does not rebuild the detail grid once for
    /// every row added.
    /// </summary>
    private bool _yukleniyor;

    protected override string EkranBaslik => _id > 0 ? "Proje Sözleşmesi Düzelt" : "Yeni Proje Sözleşmesi";

    private readonly EmlakHesapKutu _veren = new(330);
    private readonly EmlakHesapKutu _ustlenen = new(330);
    private readonly TextBox _no = UretimUi.Kutu(160);
    private readonly TextBox _tutar = UretimUi.Kutu(140);
    private readonly ComboBox _doviz = UretimUi.Combo(80);
    private readonly DateTimePicker _teslim = EmlakUi.TarihKutu(true);
    private readonly TextBox _notlar = UretimUi.Kutu(520);
    private readonly DataGridView _bolumGrid = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _detayGrid = new() { Dock = DockStyle.Fill };
    private readonly Label _ozet = new() { AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };

    public ProjeSozlesmeKartForm(int id)
    {
        _id = id;
        ClientSize = new Size(1000, 700);
    }

    protected override Control Govde()
    {
        var kok = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var ust = EmlakUi.Grup("Sözleşme", 8, 4, 980, 150);
        ust.Dock = DockStyle.Top;
        EmlakUi.Alan(ust, "İşi Veren", 12, _veren, 120, 24);
        EmlakUi.Alan(ust, "İşi Üstlenen", 500, _ustlenen, 610, 24);
        EmlakUi.Alan(ust, "Sözleşme No", 12, _no, 120, 58);
        EmlakUi.Alan(ust, "Anlaşma Tutarı", 300, _tutar, 410, 58);
        EmlakUi.Alan(ust, "Döviz", 560, _doviz, 610, 58);
        EmlakUi.Alan(ust, "Teslim Tarihi", 710, _teslim, 810, 58);
        EmlakUi.Alan(ust, "Notlar", 12, _notlar, 120, 92);
        _ozet.Location = new Point(660, 96);
        ust.Controls.Add(_ozet);

        EmlakUi.GridHazirla(_bolumGrid, true);
        _bolumGrid.AllowUserToAddRows = false;
        _bolumGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // The section choices start empty; Yukle adds the active definition names once they are
        // loaded.
        _bolumGrid.Columns.Add(ComboKolon("bolum", "Bölüm", 18, []));
        UretimUi.Kol(_bolumGrid, "basla", "Başlama Tarihi", 10, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_bolumGrid, "oran", "Ödenecek %", 8, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_bolumGrid, "tutar", "Ödenecek Tutar", 11, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_bolumGrid, "otarih", "Ödeme Tarihi", 10, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_bolumGrid, "otutar", "Ödeme Tutarı", 11, false, DataGridViewContentAlignment.MiddleRight, "N2");
        _bolumGrid.Columns.Add(ComboKolon("otur", "Ödeme Türü", 8, OdemeTurleri));
        // The realised-rate cell is filled from the section's GerceklesenOran, and BolumGercekYaz
        // refreshes it after work rows change.
        UretimUi.Kol(_bolumGrid, "ger", "Gerçekleşen %", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_bolumGrid, "sira", "Sıra", 5, false, DataGridViewContentAlignment.MiddleRight);
        // Once a cell edit is committed, the whole row is read back into the ProjeBolum held in
        // its Tag.
        _bolumGrid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) BolumOku(_bolumGrid.Rows[e.RowIndex]); };
        // Moving to another cell reloads the lower grid for that row's section, except while Yukle
        // is running.
        _bolumGrid.CurrentCellChanged += (_, _) => { if (!_yukleniyor) DetaylariGoster(); };

        EmlakUi.GridHazirla(_detayGrid, true);
        _detayGrid.AllowUserToAddRows = false;
        _detayGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _detayGrid.Columns.Add(ComboKolon("is", "Yapılan İş", 24, []));
        UretimUi.Kol(_detayGrid, "basla", "Başlama Tarihi", 10, false, DataGridViewContentAlignment.MiddleCenter);
        _detayGrid.Columns.Add(ComboKolon("durum", "Durum", 10, DetayDurumlari));
        UretimUi.Kol(_detayGrid, "oran", "Oran %", 8, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_detayGrid, "tutar", "Tutar", 10, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_detayGrid, "sira", "Sıra", 5, false, DataGridViewContentAlignment.MiddleRight);
        _detayGrid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) DetayOku(_detayGrid.Rows[e.RowIndex]); };

        var bolumKutu = new GroupBox { Text = "Bölümler", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = UiTema.Vurgu, Padding = new Padding(6) };
        bolumKutu.Controls.Add(_bolumGrid);
        bolumKutu.Controls.Add(Dugmeler(("+ Bölüm", BolumEkle), ("Bölüm Sil", BolumSil)));
        var detayKutu = new GroupBox { Text = "Seçili Bölümde Yapılan İşler", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = UiTema.Vurgu, Padding = new Padding(6) };
        detayKutu.Controls.Add(_detayGrid);
        detayKutu.Controls.Add(Dugmeler(("+ İş", DetayEkle), ("İş Sil", DetaySil)));

        var bol = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 230 };
        bol.Panel1.Controls.Add(bolumKutu);
        bol.Panel2.Controls.Add(detayKutu);
        // The filling splitter is added before the top group, so WinForms docks the top group
        // first and the splitter takes the space left over.
        kok.Controls.Add(bol);
        kok.Controls.Add(ust);
        return kok;
    }

    private static DataGridViewComboBoxColumn ComboKolon(string ad, string baslik, int w, IEnumerable<string> secenekler)
    {
        var k = new DataGridViewComboBoxColumn { Name = ad, HeaderText = baslik, FillWeight = w, FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable };
        // AddRange needs objects, so the strings are cast; an empty list gives a combo column with
        // no choices yet.
        k.Items.AddRange(secenekler.Cast<object>().ToArray());
        return k;
    }

    /// <summary>
    /// Builds one top-docked row of buttons, one per (text, action) pair, and each button's click
    /// runs its action.
    /// </summary>
    private static Control Dugmeler(params (string Metin, Action Tik)[] dugmeler)
    {
        var akis = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
        foreach (var (metin, tik) in dugmeler)
        {
            var b = new PosButton { Text = metin, Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(110, 32), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            b.Click += (_, _) => tik();
            akis.Controls.Add(b);
        }
        return akis;
    }

    protected override void Yukle()
    {
        // Flag set before any rows are added; it is cleared just before the single DetaylariGoster
        // call at the end.
        _yukleniyor = true;
        _bolumTanimlar = InsaatProjeServis.BolumTanimlar(KayitDurum.Aktif);
        _isTanimlar = InsaatProjeServis.IsTanimlar(KayitDurum.Aktif);
        ((DataGridViewComboBoxColumn)_bolumGrid.Columns["bolum"]).Items.AddRange(_bolumTanimlar.Select(x => (object)x.Adi).ToArray());
        ((DataGridViewComboBoxColumn)_detayGrid.Columns["is"]).Items.AddRange(_isTanimlar.Select(x => (object)x.Adi).ToArray());
        foreach (var d in EmlakServis.Dovizler()) _doviz.Items.Add(d);

        if (_id > 0)
        {
            // A missing contract throws instead of opening an empty card for that id.
            _s = InsaatProjeServis.Getir(_id) ?? throw new Exception("Sözleşme bulunamadı.");
            _veren.Ata(_s.IsiVerenHesapId, _s.IsiVerenHesapAdi);
            _ustlenen.Ata(_s.IsiUstlenenHesapId, _s.IsiUstlenenHesapAdi);
            _no.Text = _s.SozlesmeNo;
            _tutar.Text = EmlakUi.SayiYaz(_s.AnlasmaTutari);
            EmlakUi.TarihYaz(_teslim, _s.TeslimTarihi);
            _notlar.Text = _s.Notlar;
        }
        // The stored currency is kept if it is in the list; otherwise the first currency is
        // chosen, or nothing if the list is empty.
        _doviz.SelectedItem = _doviz.Items.Contains(_s.Doviz) ? _s.Doviz : _doviz.Items.Count > 0 ? _doviz.Items[0] : null;
        // The combo items are already filled at this point, so the section names written into the
        // rows are among the column's choices.
        foreach (var b in _s.Bolumler) BolumSatirEkle(b);
        _yukleniyor = false;
        // Shows the work rows of whichever section row is current once loading ends.
        DetaylariGoster();
    }

    // ---- bölümler ----

    private void BolumSatirEkle(ProjeBolum b)
    {
        int ri = _bolumGrid.Rows.Add();
        var r = _bolumGrid.Rows[ri];
        r.Tag = b;
        // Null when the section's definition is not among the active ones; BolumOku then leaves
        // the stored definition id unchanged.
        r.Cells["bolum"].Value = _bolumTanimlar.FirstOrDefault(x => x.Id == b.BolumTanimId)?.Adi;
        r.Cells["basla"].Value = EmlakUi.Tarih(b.BaslamaTarihi);
        r.Cells["oran"].Value = b.OdenecekOran;
        r.Cells["tutar"].Value = b.OdenecekTutar;
        r.Cells["otarih"].Value = EmlakUi.Tarih(b.OdemeTarihi);
        r.Cells["otutar"].Value = b.OdemeTutari;
        // A null or out-of-range stored type picks index 0, the blank choice.
        r.Cells["otur"].Value = OdemeTurleri[b.OdemeTuru is int t && t >= 0 && t <= 2 ? t + 1 : 0];
        r.Cells["ger"].Value = b.GerceklesenOran;
        r.Cells["sira"].Value = b.Sira;
    }

    private void BolumOku(DataGridViewRow r)
    {
        if (r.Tag is not ProjeBolum b) return;
        var ad = r.Cells["bolum"].Value as string;
        // A definition made passive since is not in the list; the stored one is kept then.
        if (_bolumTanimlar.FirstOrDefault(x => x.Adi == ad) is { } bt) { b.BolumTanimId = bt.Id; b.BolumTanimAdi = bt.Adi; }
        b.BaslamaTarihi = TarihCoz(r.Cells["basla"].Value);
        b.OdenecekOran = SayiCoz(r.Cells["oran"].Value);
        b.OdenecekTutar = SayiCoz(r.Cells["tutar"].Value);
        // An entered rate with no amount takes its share of the agreement amount.
        if (b.OdenecekTutar == 0 && b.OdenecekOran > 0 && UretimUi.Sayi(_tutar.Text, out var anlasma))
        {
            b.OdenecekTutar = Math.Round(anlasma * b.OdenecekOran / 100m, 2);
            // Written back to the cell so the derived amount is visible and is read as non-zero
            // next time.
            r.Cells["tutar"].Value = b.OdenecekTutar;
        }
        b.OdemeTarihi = TarihCoz(r.Cells["otarih"].Value);
        var otutar = r.Cells["otutar"].Value?.ToString() ?? "";
        // A blank payment-amount cell stores null, which is kept distinct from an entered 0.
        b.OdemeTutari = otutar.Trim().Length > 0 ? SayiCoz(otutar) : null;
        // Blank gives index 0 and unknown text gives -1, and both store null; "Çek" at index 3
        // stores 2.
        int tur = Array.IndexOf(OdemeTurleri, r.Cells["otur"].Value as string ?? "");
        b.OdemeTuru = tur > 0 ? tur - 1 : null;
        // The cast drops any fraction, so 2.7 typed as the order becomes 2.
        b.Sira = (int)SayiCoz(r.Cells["sira"].Value);
        OzetYaz();
    }

    private void BolumEkle()
    {
        // The new order number is the row count plus one, so with 3 rows the new section gets 4.
        var b = new ProjeBolum { Sira = _bolumGrid.Rows.Count + 1 };
        _s.Bolumler.Add(b);
        BolumSatirEkle(b);
        // Moving the current cell to the new row raises CurrentCellChanged, which shows the new
        // section's empty work list.
        _bolumGrid.CurrentCell = _bolumGrid.Rows[_bolumGrid.Rows.Count - 1].Cells["bolum"];
    }

    private void BolumSil()
    {
        if (_bolumGrid.CurrentRow?.Tag is not ProjeBolum b) return;
        if (!Mesaj.Onay(this, "Seçili bölüm ve yapılan işleri kaldırılsın mı?")) return;
        // Work rows live inside the section object, so removing the section from `_s.Bolumler`
        // drops them as well.
        _s.Bolumler.Remove(b);
        _bolumGrid.Rows.Remove(_bolumGrid.CurrentRow);
        // The current row has changed after the removal, so the lower grid is rebuilt for
        // whichever section is now current.
        DetaylariGoster();
        OzetYaz();
    }

    // ---- yapılan işler ----

    private void DetaylariGoster()
    {
        _aktifBolum = _bolumGrid.CurrentRow?.Tag as ProjeBolum;
        // The lower grid is rebuilt from the model each time, so it relies on DetayOku having
        // already copied edits into the ProjeDetay objects.
        _detayGrid.Rows.Clear();
        if (_aktifBolum == null) return;
        foreach (var d in _aktifBolum.Detaylar)
        {
            int ri = _detayGrid.Rows.Add();
            var r = _detayGrid.Rows[ri];
            r.Tag = d;
            r.Cells["is"].Value = _isTanimlar.FirstOrDefault(x => x.Id == d.IsTanimId)?.Adi;
            r.Cells["basla"].Value = EmlakUi.Tarih(d.BaslamaTarihi);
            // A stored state outside 0–2 shows as the nearest label.
            r.Cells["durum"].Value = DetayDurumlari[Math.Clamp(d.Durum, 0, 2)];
            r.Cells["oran"].Value = d.Oran;
            r.Cells["tutar"].Value = d.Tutar;
            r.Cells["sira"].Value = d.Sira;
        }
    }

    private void DetayOku(DataGridViewRow r)
    {
        if (r.Tag is not ProjeDetay d) return;
        var ad = r.Cells["is"].Value as string;
        // Same rule as for sections: a name not among the active work definitions leaves the
        // stored id and name as they are.
        if (_isTanimlar.FirstOrDefault(x => x.Adi == ad) is { } it) { d.IsTanimId = it.Id; d.IsTanimAdi = it.Adi; }
        d.BaslamaTarihi = TarihCoz(r.Cells["basla"].Value);
        // Text that matches no label gives -1, which Max turns into 0 ("Başlamadı").
        d.Durum = Math.Max(0, Array.IndexOf(DetayDurumlari, r.Cells["durum"].Value as string ?? ""));
        d.Oran = SayiCoz(r.Cells["oran"].Value);
        d.Tutar = SayiCoz(r.Cells["tutar"].Value);
        // An entered rate with no amount takes its share of the section's amount.
        if (d.Tutar == 0 && d.Oran > 0 && _aktifBolum != null)
        {
            // Example: a section amount of 40,000 with a 25% rate gives 10,000.00.
            d.Tutar = Math.Round(_aktifBolum.OdenecekTutar * d.Oran / 100m, 2);
            r.Cells["tutar"].Value = d.Tutar;
        }
        d.Sira = (int)SayiCoz(r.Cells["sira"].Value);
        // Work-row changes can alter section results, so every section row's realised cell and the
        // summary are refreshed.
        BolumGercekYaz();
    }

    private void DetayEkle()
    {
        // A work row needs a section to belong to, so nothing is added until one is current.
        if (_aktifBolum == null) { Mesaj.Uyari(this, "Önce bir bölüm seçin ya da ekleyin."); return; }
        // BolumId is taken from the section as it stands, which is 0 for a section that has not
        // been saved yet.
        var d = new ProjeDetay { BolumId = _aktifBolum.Id, Sira = _aktifBolum.Detaylar.Count + 1 };
        _aktifBolum.Detaylar.Add(d);
        // The grid is rebuilt from the model instead of adding one row, then the focus moves to
        // the new last row.
        DetaylariGoster();
        _detayGrid.CurrentCell = _detayGrid.Rows[_detayGrid.Rows.Count - 1].Cells["is"];
    }

    private void DetaySil()
    {
        if (_aktifBolum == null || _detayGrid.CurrentRow?.Tag is not ProjeDetay d) return;
        _aktifBolum.Detaylar.Remove(d);
        _detayGrid.Rows.Remove(_detayGrid.CurrentRow);
        BolumGercekYaz();
    }

    private void BolumGercekYaz()
    {
        // Walks every section row, not only the active one, and reads the value from each row's
        // model.
        foreach (DataGridViewRow r in _bolumGrid.Rows)
            if (r.Tag is ProjeBolum b) r.Cells["ger"].Value = b.GerceklesenOran;
        OzetYaz();
    }

    private void OzetYaz()
    {
        // Both totals come from the model objects, not from grid cells, and cover all sections.
        var ger = _s.Bolumler.Sum(b => b.GerceklesenTutar);
        _ozet.Text = $"Bölüm toplamı {_s.Bolumler.Sum(b => b.OdenecekTutar):N2} · gerçekleşen {ger:N2}";
    }

    /// <summary>
    /// Decimal cell values pass through unchanged; null and text that does not parse both become 0.
    /// </summary>
    private static decimal SayiCoz(object? v) => v switch
    {
        decimal d => d,
        null => 0m,
        _ => UretimUi.Sayi(v.ToString() ?? "", out var s) ? s : 0m,
    };

    /// <summary>
    /// DateTime values pass through unchanged; text must be exactly two-digit day, two-digit month
    /// and four-digit year separated by dots, and anything else, blank included, gives null.
    /// </summary>
    private static DateTime? TarihCoz(object? v) =>
        v is DateTime t ? t : DateTime.TryParseExact((v?.ToString() ?? "").Trim(), "dd.MM.yyyy", Tr, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    protected override bool Kaydet()
    {
        // Commits any open cell editor so that its value is in the cell before the rows are read.
        _bolumGrid.EndEdit(); _detayGrid.EndEdit();
        // Rereads every section row, so a value still in an editor when Save was pressed also
        // reaches the model.
        foreach (DataGridViewRow r in _bolumGrid.Rows) BolumOku(r);
        // Only the current section's work rows are in the grid; other sections' rows were read
        // when they were edited.
        foreach (DataGridViewRow r in _detayGrid.Rows) DetayOku(r);
        // Validation runs after the rows are read, so the in-memory sections are already updated
        // even when saving stops here.
        if (_veren.HesapId <= 0) { Uyar("İşi Veren Firma seçin.", _veren); return false; }
        if (_ustlenen.HesapId <= 0) { Uyar("İşi Üstlenen Firma seçin.", _ustlenen); return false; }
        // A missing, unparsable, zero or negative agreement amount all stop the save.
        if (!UretimUi.Sayi(_tutar.Text, out var tutar) || tutar <= 0) { Uyar("Anlaşma Tutarı girin.", _tutar); return false; }
        _s.IsiVerenHesapId = _veren.HesapId;
        _s.IsiUstlenenHesapId = _ustlenen.HesapId;
        _s.SozlesmeNo = _no.Text.Trim();
        _s.AnlasmaTutari = tutar;
        // Falls back to "TL" when no currency is selected.
        _s.Doviz = _doviz.SelectedItem as string ?? "TL";
        _s.TeslimTarihi = EmlakUi.TarihOku(_teslim);
        _s.Notlar = _notlar.Text.Trim();
        // A service exception is shown as a warning and Kaydet returns false, leaving the card
        // open with its edits.
        try { InsaatProjeServis.Kaydet(_s); }
        catch (Exception ex) { Uyar(ex.Message); return false; }
        return true;
    }
}
