/*
 * Takes payment for a sale as a list of lines (type, currency, amount, rate), each worth its
 * amount times its rate in TL, rounded to two decimals. What remains is the net total minus the
 * sum of those TL values, and a negative remainder is change. Typing an amount and pressing Enter
 * or Ekle adds a line. Once nothing remains, Bitir totals the lines by type, works out the change,
 * builds the Kalemler breakdown and closes with OK. Choosing an account can reprice the basket
 * through a callback that replaces the net total. The nested CariSecDialog looks up accounts with
 * a delayed live search.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Satış ödeme penceresi: nakit (TL ya da döviz), kredi kartı ve açık hesap satırlarıyla
/// parçalı ödeme. Nakit fazlası para üstü olarak gösterilir; açık hesap için cari seçilir.
/// Sonuç: <see cref="IslemTipi"/>, <see cref="Nakit"/>/<see cref="Kart"/>/<see cref="Acik"/> (TL),
/// <see cref="Kalemler"/> (ödeme kırılımı) ve <see cref="CariId"/>.
/// </summary>
public sealed class OdemeForm : Form
{
    /// <summary>
    /// Lines only ever carry types 1 to 3; 4 appears only as IslemTipi, when the lines mix more
    /// than one type.
    /// </summary>
    private const int TipNakit = 1, TipKart = 2, TipAcik = 3, TipParcali = 4;
    /// <summary>
    /// Every amount in this form is parsed and formatted with this culture, so the comma is the
    /// decimal mark.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// This field is not readonly because CariAta can replace the total with a repriced one.
    /// </summary>
    private decimal _net;
    private readonly IReadOnlyDictionary<string, decimal> _kurlar;
    private readonly Func<int, decimal?>? _cariFiyatUygula;
    /// <summary>
    /// Each line keeps its amount in its own currency and the rate in force when it was added; its
    /// TL value is always recomputed through TlKarsilik.
    /// </summary>
    private readonly List<(int Tip, string Doviz, decimal Tutar, decimal Kur)> _satirlar = new();
    /// <summary>
    /// This is the type given to the next line added, not a summary of the lines.
    /// </summary>
    private int _tip;
    private Cari? _cari;

    private readonly Label _toplam = new() { AutoSize = true, Font = new Font("Segoe UI", 20f, FontStyle.Bold), ForeColor = UiTema.Metin };
    private readonly Label _ozet = new() { AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = UiTema.MetinSoluk };
    private readonly Label _cariEtiket = new() { AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = UiTema.MetinSoluk, Text = "Cari: —" };
    private readonly ComboBox _doviz = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Font = new Font("Segoe UI", 12f) };
    private readonly TextBox _tutar = new() { Width = 170, Font = new Font("Segoe UI", 16f), TextAlign = HorizontalAlignment.Right };
    private readonly DataGridView _grid = new();
    private readonly CheckBox _yazdir = new() { Text = "Fiş yazdır", AutoSize = true, Font = new Font("Segoe UI", 10.5f) };
    private readonly Dictionary<int, PosButton> _tipButonlari = new();

    // ---- sonuç ----
    public int IslemTipi { get; private set; }
    public decimal Nakit { get; private set; }
    public decimal Kart { get; private set; }
    public decimal Acik { get; private set; }
    /// <summary>
    /// This is 0 when no account has been chosen.
    /// </summary>
    public int CariId => _cari?.HesapId ?? 0;
    public IReadOnlyList<SatisOdemeRow> Kalemler { get; private set; } = Array.Empty<SatisOdemeRow>();
    public bool Yazdir => _yazdir.Checked;
    /// <summary>Alınan toplam nakit (TL karşılığı, para üstü dahil).</summary>
    public decimal ToplamAlinanNakit { get; private set; }
    /// <summary>
    /// The change in TL, taken from the negative remainder when Bitir runs.
    /// </summary>
    public decimal ToplamParaUstu { get; private set; }

    /// <param name="net">Ödenecek tutar (TL).</param>
    /// <param name="kurlar">Döviz → TL kuru.</param>
    /// <param name="ilkTip">Açılışta seçili ödeme türü (1 Nakit, 2 Kart, 3 Açık Hesap).</param>
    /// <param name="ecrAktif">Yazarkasa bağlıysa fiş cihazdan çıkar; yazdır varsayılan kapalı gelir.</param>
    /// <param name="cariFiyatUygula">Cari seçilince sepeti carinin fiyatıyla yeniden fiyatlayıp yeni neti döner (null = değişmedi).</param>
    /// <param name="varsayilanCari">Açılışta seçili cari.</param>
    /// <param name="baslik">Pencere başlığı (boşsa "Ödeme").</param>
    public OdemeForm(decimal net, IReadOnlyDictionary<string, decimal> kurlar, int ilkTip, bool ecrAktif = false,
        Func<int, decimal?>? cariFiyatUygula = null, Cari? varsayilanCari = null, string? baslik = null)
    {
        _net = net;
        // With no rate table, only TL is offered and SeciliKur always returns 1.
        _kurlar = kurlar ?? new Dictionary<string, decimal>();
        _cariFiyatUygula = cariFiyatUygula;
        // Any other starting type, including 4, falls back to cash.
        _tip = ilkTip is TipNakit or TipKart or TipAcik ? ilkTip : TipNakit;

        Text = "CyvoDor — " + (string.IsNullOrWhiteSpace(baslik) ? "Ödeme" : baslik);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(720, 560);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        // When the fiscal register prints the receipt, printing here starts unchecked.
        _yazdir.Checked = !ecrAktif;

        var ust = new Panel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(16, 8, 16, 4) };
        _toplam.Location = new Point(16, 6);
        _ozet.Location = new Point(18, 48);
        ust.Controls.Add(_toplam);
        ust.Controls.Add(_ozet);

        var giris = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(12, 4, 12, 4), WrapContents = true };
        foreach (var (tip, ad, renk) in new[] { (TipNakit, "Nakit", UiTema.Basari), (TipKart, "Kredi Kartı", UiTema.Vurgu), (TipAcik, "Açık Hesap", Color.FromArgb(217, 119, 6)) })
        {
            var b = new PosButton { Text = ad, Width = 150, Height = 44, Renk = renk, RenkAlt = UiTema.Koyult(renk, 30), Yaricap = 8, Margin = new Padding(4) };
            b.Click += (_, _) => TipSec(tip);
            _tipButonlari[tip] = b;
            giris.Controls.Add(b);
        }
        _doviz.Items.Add("TL");
        // A currency is offered only if it has a positive rate, so SeciliKur never divides by
        // zero.
        foreach (string d in new[] { "USD", "EUR", "GBP", "RUB" })
            if (_kurlar.TryGetValue(d, out decimal k) && k > 0) _doviz.Items.Add(d);
        _doviz.SelectedIndex = 0;
        _doviz.Margin = new Padding(4, 10, 4, 4);
        _tutar.Margin = new Padding(4, 6, 4, 4);
        // SuppressKeyPress keeps the Enter key from reaching the text box, so no beep sounds.
        _tutar.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; SatirEkle(); } };
        var ekle = new PosButton { Text = "Ekle ↵", Width = 100, Height = 40, Renk = UiTema.Mor, RenkAlt = UiTema.Koyult(UiTema.Mor, 30), Yaricap = 8, Margin = new Padding(4) };
        ekle.Click += (_, _) => SatirEkle();
        var cariSec = new PosButton { Text = "Cari Seç…", Width = 120, Height = 40, Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Yaricap = 8, Margin = new Padding(4) };
        cariSec.Click += (_, _) => CariSecAc();
        giris.Controls.Add(_doviz);
        giris.Controls.Add(_tutar);
        giris.Controls.Add(ekle);
        giris.Controls.Add(cariSec);
        _cariEtiket.Margin = new Padding(8, 14, 4, 4);
        giris.Controls.Add(_cariEtiket);

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        foreach (var (b, w) in new[] { ("Ödeme", 30), ("Döviz", 14), ("Tutar", 20), ("Kur", 16), ("TL", 20) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Delete removes the current grid row, which is the line with the same index.
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { SatirSil(); e.Handled = true; } };

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(12, 8, 12, 8) };
        var tamam = new PosButton { Text = "✓  F5 Tamam", Dock = DockStyle.Right, Width = 170, Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu };
        tamam.Click += (_, _) => Bitir();
        var sil = new PosButton { Text = "Satırı Sil (Del)", Dock = DockStyle.Left, Width = 150, Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin };
        sil.Click += (_, _) => SatirSil();
        var vazgec = new PosButton { Text = "Vazgeç (Esc)", Dock = DockStyle.Right, Width = 140, Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Margin = new Padding(0, 0, 8, 0) };
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        _yazdir.Dock = DockStyle.Left;
        _yazdir.Padding = new Padding(12, 0, 0, 0);
        alt.Controls.Add(_yazdir);
        alt.Controls.Add(sil);
        alt.Controls.Add(vazgec);
        alt.Controls.Add(tamam);

        // WinForms docks controls in reverse order of addition, so the grid, added first, fills
        // whatever the other panels leave, and the title bar, added last, sits outermost at the
        // top.
        Controls.Add(_grid);
        Controls.Add(giris);
        Controls.Add(ust);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, string.IsNullOrWhiteSpace(baslik) ? "Ödeme" : baslik));

        // The default account is assigned before the first refresh, so a repriced total shows as
        // soon as the form opens.
        if (varsayilanCari != null) CariAta(varsayilanCari);
        Yenile();
        // Besides marking the button, this puts the full remainder into the amount box as a
        // suggestion.
        TipSec(_tip);
        Shown += (_, _) => { _tutar.Focus(); _tutar.SelectAll(); };
    }

    /// <summary>
    /// This sums each line's rounded TL value, so the total matches the TL column of the grid.
    /// </summary>
    private decimal Odenen => _satirlar.Sum(s => TlKarsilik(s.Tutar, s.Kur));
    /// <summary>
    /// A negative value here is change owed to the customer.
    /// </summary>
    private decimal Kalan => _net - Odenen;

    /// <summary>
    /// For example, 100 USD at 32.45678 gives 3245.678, which rounds to 3245.68; a .005 midpoint
    /// rounds up.
    /// </summary>
    private static decimal TlKarsilik(decimal tutar, decimal kur) => Math.Round(tutar * kur, 2, MidpointRounding.AwayFromZero);

    private static string TipAdi(int tip) => tip switch { TipKart => "Kredi Kartı", TipAcik => "Açık Hesap", _ => "Nakit" };

    private void TipSec(int tip)
    {
        _tip = tip;
        foreach (var (t, b) in _tipButonlari) b.Text = (t == tip ? "● " : "") + TipAdi(t);
        // Only cash may be taken in foreign currency; card and open account are TL.
        _doviz.Enabled = tip == TipNakit;
        // Card and open-account lines are always entered in TL at rate 1.
        if (tip != TipNakit) _doviz.SelectedIndex = 0;
        OnerilenTutar();
        _tutar.Focus();
    }

    /// <summary>Tutar kutusuna kalan tutarı (seçili dövizde) yazar.</summary>
    private void OnerilenTutar()
    {
        // This is clamped at zero, so once the customer has overpaid the box is left empty instead
        // of showing a negative amount.
        decimal kalan = Math.Max(0m, Kalan);
        decimal kur = SeciliKur();
        // For example, 1000 TL remaining in EUR at a rate of 35 gives 28.5714…, which is shown as
        // "28,57".
        _tutar.Text = kalan <= 0 ? "" : Math.Round(kalan / kur, 2, MidpointRounding.AwayFromZero).ToString("0.##", Tr);
        _tutar.SelectAll();
    }

    private string SeciliDoviz => _doviz.SelectedItem as string ?? "TL";

    /// <summary>
    /// A missing or non-positive rate falls back to 1, which treats the amount as TL.
    /// </summary>
    private decimal SeciliKur() =>
        SeciliDoviz != "TL" && _kurlar.TryGetValue(SeciliDoviz, out decimal k) && k > 0 ? k : 1m;

    private void SatirEkle()
    {
        // Text that cannot be parsed counts as 0 and is then refused.
        decimal tutar = decimal.TryParse(_tutar.Text.Replace('.', ',').Trim(), NumberStyles.Any, Tr, out decimal d) ? d : 0m;
        // An empty box on a finished payment means "done".
        if (tutar <= 0 && Kalan <= 0 && _satirlar.Count > 0) { Bitir(); return; }
        if (tutar <= 0) { Uyari("Tutar girin."); return; }
        // For an open-account line without an account, the account picker opens first; cancelling
        // it stops the add.
        if (_tip == TipAcik && _cari == null)
        {
            CariSecAc();
            if (_cari == null) { Uyari("Açık hesap için cari seçin."); return; }
        }
        decimal kur = SeciliKur();
        // Card and open-account lines cannot exceed what is left; only cash gives change.
        if (_tip != TipNakit && TlKarsilik(tutar, kur) > Kalan)
        {
            // Once nothing remains, a further card or open-account line is refused instead of
            // being capped to zero.
            if (Kalan <= 0) { Uyari("Ödeme zaten tamamlandı."); return; }
            tutar = Kalan;
        }
        _satirlar.Add((_tip, SeciliDoviz, tutar, kur));
        Yenile();
        // Reaching or passing zero closes the payment at once; otherwise the new remainder is
        // suggested.
        if (Kalan <= 0) Bitir();
        else OnerilenTutar();
    }

    private void SatirSil()
    {
        // Yenile rebuilds the grid in list order and the columns cannot be sorted, so the row
        // index is also the index into _satirlar.
        int i = _grid.CurrentRow?.Index ?? -1;
        if (i < 0 || i >= _satirlar.Count) return;
        _satirlar.RemoveAt(i);
        Yenile();
        OnerilenTutar();
    }

    private void Yenile()
    {
        // The whole grid is rebuilt from the list on every change.
        _grid.Rows.Clear();
        foreach (var s in _satirlar)
            _grid.Rows.Add(TipAdi(s.Tip), s.Doviz, s.Tutar.ToString("N2", Tr), s.Kur.ToString("0.####", Tr), TlKarsilik(s.Tutar, s.Kur).ToString("N2", Tr));
        _toplam.Text = "Toplam: " + _net.ToString("N2", Tr) + " ₺";
        decimal kalan = Kalan;
        _ozet.Text = $"Ödenen: {Odenen.ToString("N2", Tr)} ₺    " +
            (kalan >= 0 ? $"Kalan: {kalan.ToString("N2", Tr)} ₺" : $"Para Üstü: {(-kalan).ToString("N2", Tr)} ₺");
        // Red means money is still owed; green means the total is settled or change is due.
        _ozet.ForeColor = kalan > 0 ? UiTema.Tehlike : UiTema.Basari;
    }

    private void CariSecAc()
    {
        // The picker opens with no starting search.
        using var d = new CariSecDialog(null);
        // Cancelling, or closing with nothing selected, keeps the previously chosen account.
        if (d.ShowDialog(this) != DialogResult.OK || d.Secili == null) return;
        CariAta(d.Secili);
    }

    private void CariAta(Cari c)
    {
        _cari = c;
        _cariEtiket.Text = "Cari: " + c.Kodu + " — " + c.Aciklama;
        if (_cariFiyatUygula != null)
        {
            // The basket may be repriced for this account (cost-priced accounts); the total follows.
            decimal? yeni = _cariFiyatUygula(c.HesapId);
            // A null result, or the same total, changes nothing; otherwise the new net replaces
            // the old one and the cashier is told.
            if (yeni is decimal n && n != _net)
            {
                _net = n;
                Uyari($"Cari fiyatı uygulandı — yeni toplam {n.ToString("N2", Tr)} ₺.");
            }
        }
        // Lines already entered are kept, and the remainder is worked out again against the
        // possibly new total.
        Yenile();
        OnerilenTutar();
    }

    private void Uyari(string metin) => Mesaj.Uyari(this, metin, "CyvoDor");

    /// <summary>Ödeme tamamsa sonuçları hesaplar ve pencereyi kapatır.</summary>
    private void Bitir()
    {
        // Finishing needs at least one line and nothing left to pay.
        if (_satirlar.Count == 0 || Kalan > 0) { Uyari($"Ödeme tamamlanmadı — kalan {Math.Max(0, Kalan).ToString("N2", Tr)} ₺."); return; }
        if (_satirlar.Any(s => s.Tip == TipAcik) && _cari == null) { Uyari("Açık hesap için cari seçin."); return; }

        // All totals are in TL, each built from rounded line values.
        Kart = _satirlar.Where(s => s.Tip == TipKart).Sum(s => TlKarsilik(s.Tutar, s.Kur));
        Acik = _satirlar.Where(s => s.Tip == TipAcik).Sum(s => TlKarsilik(s.Tutar, s.Kur));
        ToplamAlinanNakit = _satirlar.Where(s => s.Tip == TipNakit).Sum(s => TlKarsilik(s.Tutar, s.Kur));
        ToplamParaUstu = Math.Max(0m, -Kalan);
        // For example, a net of 100 paid with 150 TL in cash gives ToplamAlinanNakit 150,
        // ToplamParaUstu 50 and Nakit 100.
        Nakit = ToplamAlinanNakit - ToplamParaUstu;
        var tipler = _satirlar.Select(s => s.Tip).Distinct().ToList();
        // A single distinct type is reported as itself; any mix is reported as 4.
        IslemTipi = tipler.Count == 1 ? tipler[0] : TipParcali;

        // Change is taken off the cash lines (TL first, then the last foreign one) so the rows add up to the total.
        var kalemler = new List<SatisOdemeRow>();
        decimal ustu = ToplamParaUstu;
        // OrderBy keeps the original order of equal keys, so TL cash lines come first and all
        // other lines follow in the order they were entered.
        foreach (var s in _satirlar.OrderBy(s => s.Tip == TipNakit && s.Doviz == "TL" ? 0 : 1).ToList())
        {
            decimal tutar = s.Tutar;
            if (s.Tip == TipNakit && ustu > 0)
            {
                // For example, with a net of 100 and one line of 50 USD at rate 3 (150 TL), the
                // change is 50. The deduction is 50, so the line becomes 50 − 50/3 = 33.33 USD.
                decimal dus = Math.Min(ustu, TlKarsilik(s.Tutar, s.Kur));
                tutar = Math.Round(s.Tutar - dus / s.Kur, 2, MidpointRounding.AwayFromZero);
                ustu -= dus;
            }
            // A cash line fully used up by change is left out of the breakdown.
            if (tutar <= 0) continue;
            // Only open-account lines carry the account id; all other lines carry 0.
            kalemler.Add(new SatisOdemeRow(s.Tip, TipAdi(s.Tip), tutar, s.Kur, s.Doviz,
                s.Tip == TipAcik ? CariId : 0, "Tahsilat"));
        }
        Kalemler = kalemler;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// F2, F3 and F4 pick the payment type, F5 finishes, and Esc cancels without setting any
    /// results.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape: DialogResult = DialogResult.Cancel; Close(); return true;
            case Keys.F5: Bitir(); return true;
            case Keys.F2: TipSec(TipNakit); return true;
            case Keys.F3: TipSec(TipKart); return true;
            case Keys.F4: TipSec(TipAcik); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Cari hesap arama penceresi (kod / açıklama / GSM, en az 2 karakter).</summary>
    public sealed class CariSecDialog : Form
    {
        private readonly TextBox _ara = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 13f), BorderStyle = BorderStyle.FixedSingle };
        private readonly DataGridView _grid = new();
        private readonly Label _ipucu = new() { Dock = DockStyle.Top, Height = 24, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f), TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// This is the 400 ms pause after the last keystroke before the search runs.
        /// </summary>
        private readonly System.Windows.Forms.Timer _bekle = new() { Interval = 400 };
        /// <summary>
        /// The results are kept in the same order as the grid rows, so Sec can pick one by row
        /// index.
        /// </summary>
        private List<Cari> _sonuc = new();

        public Cari? Secili { get; private set; }

        public CariSecDialog(string? arama)
        {
            Text = "CyvoDor — Cari Seç";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 460);
            BackColor = UiTema.Panel;
            Font = new Font("Segoe UI", 10f);
            KeyPreview = true;

            var ust = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 2) };
            ust.Controls.Add(_ara);
            // The search box is wired up before the grid columns exist; the handlers only touch
            // the grid once they fire.
            AramaBagla(this, _ara, _bekle, _grid, arama, Ara);
            _ipucu.Text = "  Cari adı / kodu / GSM yazın (en az 2 karakter)…";

            UiTema.IzgaraStil(_grid);
            _grid.Dock = DockStyle.Fill;
            foreach (var (b, w) in new[] { ("Cari", 50), ("Kod", 25), ("GSM", 25) })
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Sec(); };
            _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Sec(); } };

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10) };
            var sec = new PosButton { Text = "Seç", Renk = UiTema.Mor, RenkAlt = UiTema.Koyult(UiTema.Mor, 30), Dock = DockStyle.Right, Width = 140 };
            sec.Click += (_, _) => Sec();
            var vazgec = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Dock = DockStyle.Right, Width = 120 };
            vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            alt.Controls.Add(sec);
            alt.Controls.Add(vazgec);

            Controls.Add(_grid);
            Controls.Add(_ipucu);
            Controls.Add(ust);
            Controls.Add(alt);
            Controls.Add(UiTema.BaslikBar(this, "Cari Seç"));
        }

        /// <summary>
        /// Canlı arama kutusu: yazmaya ara verilince (<paramref name="bekle"/>) ya da Enter'da arar, ↓ ızgaraya iner;
        /// açılışta <paramref name="ilkArama"/> doluysa onunla hemen arar. Zamanlayıcı formla birlikte atılır.
        /// </summary>
        internal static void AramaBagla(Form form, TextBox ara, System.Windows.Forms.Timer bekle, DataGridView grid, string? ilkArama, Action araIslem)
        {
            // Each keystroke restarts the timer, so the search runs only after typing pauses.
            ara.TextChanged += (_, _) => { bekle.Stop(); bekle.Start(); };
            // The timer is stopped on its first tick, so each pause triggers a single search.
            bekle.Tick += (_, _) => { bekle.Stop(); araIslem(); };
            ara.KeyDown += (_, e) =>
            {
                // Enter skips the wait and cancels any pending tick, so the search is not run
                // twice.
                if (e.KeyCode == Keys.Enter) { bekle.Stop(); araIslem(); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Down && grid.Rows.Count > 0) { grid.Focus(); grid.CurrentCell = grid.Rows[0].Cells[0]; }
            };
            // The timer is not part of the form's Controls, so it is disposed by hand when the
            // form is.
            form.Disposed += (_, _) => bekle.Dispose();
            form.Shown += (_, _) =>
            {
                // The starting search runs right away on Shown; setting the text also starts the
                // timer, which is stopped so the search does not run a second time.
                if (!string.IsNullOrWhiteSpace(ilkArama)) { ara.Text = ilkArama; bekle.Stop(); araIslem(); }
                ara.Focus();
            };
        }

        private void Ara()
        {
            try
            {
                _sonuc = CariServis.Ara(_ara.Text);
                _grid.Rows.Clear();
                foreach (Cari c in _sonuc) _grid.Rows.Add(c.Aciklama, c.Kodu, c.Gsm);
                // The hint is chosen from the trimmed text length first, then from the number of
                // results.
                _ipucu.Text = _ara.Text.Trim().Length < 2 ? "  En az 2 karakter yazın…"
                    : _sonuc.Count > 0 ? $"  {_sonuc.Count} sonuç — çift tık ya da Enter ile seçin" : "  Sonuç yok";
            }
            catch (Exception ex) { Mesaj.Hata(this, "Arama hatası: " + ex.Message, "CyvoDor"); }
        }

        private void Sec() => SatirSec(this, _grid, _sonuc, c => Secili = c);

        /// <summary>Izgaranın geçerli satırına denk gelen kaydı <paramref name="ata"/> ile verir ve formu Tamam ile kapatır; satır yoksa bir şey yapmaz.</summary>
        internal static void SatirSec<T>(Form form, DataGridView grid, IReadOnlyList<T> liste, Action<T> ata)
        {
            int i = grid.CurrentRow?.Index ?? -1;
            // With no current row, or a row outside the list, nothing is chosen and the form stays
            // open.
            if (i < 0 || i >= liste.Count) return;
            ata(liste[i]);
            form.DialogResult = DialogResult.OK;
            form.Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc always cancels the picker; other keys go through normal handling.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
