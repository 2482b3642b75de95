/*
 * Records or edits one customer-account voucher, either a cash or bank receipt or payment, or a
 * debit or credit note. The voucher type is looked up in a catalogue. Its account type decides
 * whether the counter account is picked from a combo of cash or bank accounts or searched through
 * the nested `HesapSecDialog`. The public constructors all chain into the private one. `Govde`
 * lays out the fields, and `Yukle` fills currencies, accounts and either the stored record or the
 * suggested values, and wires rate and amount recalculation to the statically imported
 * `RestoranCariIslemForm` helpers. `Kaydet` validates the input, writes through `FisEkle` or
 * `FisGuncelle` depending on edit mode, and keeps the TL amount in `KaydedilenTutar`.
 */
using ElmeMex.Masaustu.Satis;
using static ElmeMex.Masaustu.Forms.RestoranCariIslemForm;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tek satırlı cari işlem fişi: Kasa/Banka tahsilat-ödeme (1–4), borç / alacak dekontu (5–6).
/// Yeni kayıt <see cref="FisServis.FisEkle"/>, düzeltme <see cref="FisServis.FisGuncelle"/> ile yazılır.
/// </summary>
public sealed class CariIslemForm : BaseKartForm
{
    private readonly CariSatir _cari;
    /// <summary>
    /// Keeps the type number as passed and sends it to the service; only the name and account type
    /// come from `_fisTuru`.
    /// </summary>
    private readonly int _tur;
    /// <summary>
    /// Non-null means edit mode: fields are filled from this record and saving updates it.
    /// </summary>
    private readonly FisKayit? _duzelt;
    private readonly bool _onayGoster;
    /// <summary>
    /// Suggested amount, used only for a new voucher and only when greater than 0.
    /// </summary>
    private readonly decimal _onTutar;
    private readonly string? _onAciklama;
    private readonly MuhasebeFisTuru _fisTuru;

    /// <summary>Kaydedilen tutarın TL karşılığı (kaydedilmediyse 0).</summary>
    public decimal KaydedilenTutar { get; private set; }

    /// <summary>Kasa/banka hesap tipi (100/102); dekontlarda 0 — karşı hesap elle seçilir.</summary>
    private int HesapTipi => _fisTuru.HesapTipId ?? 0;

    protected override string EkranBaslik => (_duzelt != null ? "Düzelt — " : "") + _fisTuru.Adi + " — " + _cari.Unvan;

    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Size = new(160, 26) };
    private readonly DateTimePicker _vade = new() { Format = DateTimePickerFormat.Short, Value = DateTime.Today, Size = new(160, 26) };
    private readonly ComboBox _doviz = TanimUi.Combo(160);
    private readonly TextBox _kur = TanimUi.Kutu(160);
    /// <summary>
    /// `_tutar` holds the amount in the chosen currency; `_tl` holds its TL equivalent,
    /// recalculated whenever amount or rate changes.
    /// </summary>
    private readonly TextBox _tutar = TanimUi.Kutu(160);
    private readonly TextBox _tl = TanimUi.Kutu(160);
    private readonly TextBox _belgeNo = TanimUi.Kutu(240);
    private readonly TextBox _aciklama = TanimUi.Kutu(360);
    /// <summary>
    /// The combo is used for cash or bank types; the read-only box with its search button is used
    /// for notes. `Yukle` shows only one of them.
    /// </summary>
    private readonly ComboBox _khesapCombo = TanimUi.Combo(300);
    private readonly TextBox _khesapKutu = new() { ReadOnly = true, BackColor = UiTema.KutuZemin, Size = new(220, 26) };
    private readonly Panel _khesapAramaPanel = new() { Size = new(300, 26) };
    private readonly Label _bakiye = new() { AutoSize = true, ForeColor = UiTema.MetinSoluk };
    /// <summary>
    /// Counter account chosen in the dialog or loaded from the record; it is read only when
    /// `HesapTipi` is 0.
    /// </summary>
    private FisHesap? _seciliKhesap;
    /// <summary>
    /// Exchange rates keyed by currency code, ignoring case; they stay empty if fetching fails.
    /// </summary>
    private Dictionary<string, decimal> _kurlar = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shows the confirmation message after saving, with no suggested amount or description.
    /// </summary>
    public CariIslemForm(CariSatir cari, int islemTur) : this(cari, islemTur, true) { }

    /// <param name="onayGoster">Kayıttan sonra "kaydedildi" bilgisi gösterilsin mi.</param>
    /// <param name="tutar">Önerilen tutar (0 = boş).</param>
    /// <param name="aciklama">Önerilen açıklama.</param>
    public CariIslemForm(CariSatir cari, int islemTur, bool onayGoster, decimal tutar = 0m, string? aciklama = null)
        : this(cari, islemTur, null, onayGoster, tutar, aciklama) { }

    /// <summary>Düzeltme: kayıtlı cari fişi açılır, kayıt günceller.</summary>
    public CariIslemForm(CariSatir cari, FisKayit kayit) : this(cari, kayit.FisTurId, kayit, true, 0m, null) { }

    private CariIslemForm(CariSatir cari, int islemTur, FisKayit? duzelt, bool onayGoster, decimal tutar, string? aciklama)
    {
        _cari = cari;
        _tur = islemTur;
        _duzelt = duzelt;
        _onayGoster = onayGoster;
        _onTutar = tutar;
        _onAciklama = aciklama;
        // Types outside the catalogue are treated as a debit note, the plainest single-line voucher.
        _fisTuru = MuhasebeFisTuruKatalogu.Bul(islemTur) ?? MuhasebeFisTuruKatalogu.Bul(5)!;
        ClientSize = new(640, 560);
    }

    protected override Control Govde()
    {
        Panel pan = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new(16) };
        TanimUi.Satir(pan, "Tarih", _tarih, 0);
        TanimUi.Satir(pan, "Vade", _vade, 1);
        // The label follows the account type: 100 gives Kasa, 102 gives Banka, and any other value
        // gives Karşı Hesap.
        TanimUi.Satir(pan, HesapTipi == 100 ? "Kasa" : HesapTipi == 102 ? "Banka" : "Karşı Hesap", KhesapKutusu(), 2);
        TanimUi.Satir(pan, "Döviz", _doviz, 3);
        TanimUi.Satir(pan, "Kur", _kur, 4);
        TanimUi.Satir(pan, "Tutar", _tutar, 5);
        TanimUi.Satir(pan, "TL Karşılığı", _tl, 6);
        TanimUi.Satir(pan, "Belge No", _belgeNo, 7);
        TanimUi.Satir(pan, "Açıklama", _aciklama, 8);
        TanimUi.Satir(pan, "Cari Bakiye", _bakiye, 9);
        return pan;
    }

    /// <summary>Kasa/Banka türlerinde hesap listesi; dekontlarda salt-görünüm kutu + «Seç…».</summary>
    private Control KhesapKutusu()
    {
        // Both the combo and the search panel share one slot, and `Yukle` decides which one is
        // visible.
        Panel pan = new() { Size = new(300, 26) };
        pan.Controls.Add(_khesapCombo);
        PosButton sec = new()
        {
            Text = "Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Dock = DockStyle.Right, Width = 74,
            Font = new("Segoe UI", 9.5F, FontStyle.Bold), Yaricap = 8
        };
        sec.Click += (_, _) =>
        {
            // Cancelling the dialog keeps the previous selection.
            FisHesap? s = HesapSecDialog.Sec(this);
            if (s == null) return;
            _seciliKhesap = s;
            _khesapKutu.Text = s.Ad + "  (" + s.Kodu + ")";
        };
        _khesapKutu.Dock = DockStyle.Fill;
        _khesapAramaPanel.Controls.Add(_khesapKutu);
        _khesapAramaPanel.Controls.Add(sec);
        pan.Controls.Add(_khesapAramaPanel);
        return pan;
    }

    protected override void Yukle()
    {
        // A failed rate fetch is ignored, leaving the rate dictionary empty.
        try { _kurlar = SatisServis.KurGetir(); } catch { }
        _doviz.Items.AddRange(["TL", "USD", "EUR", "GBP"]);
        // Handlers are attached before the currency is selected below, so that selection already
        // runs the rate and TL calculation.
        _doviz.SelectedIndexChanged += (_, _) => DovizDegisti(_doviz, _kur, _tutar, _tl, _kurlar);
        _kur.TextChanged += (_, _) => TlHesapla(_doviz, _kur, _tutar, _tl);
        _tutar.TextChanged += (_, _) => TlHesapla(_doviz, _kur, _tutar, _tl);

        bool liste = HesapTipi > 0;
        _khesapCombo.Visible = liste;
        _khesapAramaPanel.Visible = !liste;
        if (liste)
            foreach (FisHesap h in FisServis.Hesaplar(HesapTipi)) _khesapCombo.Items.Add(h);

        if (_duzelt != null)
        {
            _tarih.Value = _duzelt.Tarih;
            _vade.Value = _duzelt.Vade;
            _belgeNo.Text = _duzelt.BelgeNo;
            _aciklama.Text = _duzelt.Aciklama;
            // A blank stored currency means TL, and an unknown code is added to the list so it can
            // still be selected.
            int i = _doviz.Items.IndexOf(string.IsNullOrWhiteSpace(_duzelt.Doviz) ? "TL" : _duzelt.Doviz.Trim());
            if (i < 0) i = _doviz.Items.Add(_duzelt.Doviz.Trim());
            // Selecting the currency fires `DovizDegisti`; the stored amount, rate and TL are
            // written after it, so they replace anything it filled in.
            _doviz.SelectedIndex = i;
            // Stored values win over the rate filled in by the currency change.
            _tutar.Text = (_duzelt.DovizTutar > 0 ? _duzelt.DovizTutar : _duzelt.TutarTl).ToString("0.##", Tr);
            _kur.Text = (_duzelt.Kur > 0 ? _duzelt.Kur : 1m).ToString("0.####", Tr);
            _tl.Text = _duzelt.TutarTl.ToString("0.##", Tr);
            // The combo holds different instances, so the stored account is matched by `HesapId`
            // rather than by reference.
            FisHesap? kh = _duzelt.FisHesapId > 0 ? FisServis.HesapGetir(_duzelt.FisHesapId) : null;
            if (kh != null)
            {
                _seciliKhesap = kh;
                _khesapKutu.Text = kh.Ad + "  (" + kh.Kodu + ")";
                foreach (FisHesap h in _khesapCombo.Items) if (h.HesapId == kh.HesapId) { _khesapCombo.SelectedItem = h; break; }
            }
        }
        else
        {
            _doviz.SelectedIndex = 0;
            // With no record, TL is preselected and the description defaults to the voucher type
            // name.
            if (_onTutar > 0) _tutar.Text = _onTutar.ToString("0.##", Tr);
            if (!string.IsNullOrWhiteSpace(_onAciklama)) _aciklama.Text = _onAciklama;
            else _aciklama.Text = _fisTuru.Adi;
        }
        // In list mode the first account is chosen when nothing was matched.
        if (liste && _khesapCombo.SelectedIndex < 0 && _khesapCombo.Items.Count > 0) _khesapCombo.SelectedIndex = 0;

        // The handler is attached after the date has been set, so loading a record queries the
        // balance once, through the call below.
        _tarih.ValueChanged += (_, _) => BakiyeGoster();
        BakiyeGoster();
        ActiveControl = _tutar;
    }

    /// <summary>Carinin fiş tarihine kadarki bakiyesi (kasa/banka hesabında gösterilmez).</summary>
    private void BakiyeGoster()
    {
        try
        {
            decimal? b = CariServis.BakiyeTarihli(_cari.HesapId, _tarih.Value);
            // A null balance shows "—"; otherwise the absolute value is shown, with (B) when
            // positive and (A) when negative. For example, -1250.5 gives "1.250,50 (A)".
            _bakiye.Text = b is not decimal d ? "—" : Math.Abs(d).ToString("N2", Tr) + (d > 0 ? " (B)" : d < 0 ? " (A)" : "");
        }
        catch { _bakiye.Text = "—"; }
    }

    protected override bool Kaydet()
    {
        if (_cari.HesapId <= 0) { Uyar("Cari hesap seçilmedi."); return false; }
        // A selection that is not a string counts as TL.
        string doviz = _doviz.SelectedItem as string ?? "TL";
        decimal tutar = Say(_tutar);
        if (tutar <= 0) { Uyar("Tutar girin.", _tutar); return false; }
        // TL always uses rate 1, whatever the rate box contains.
        decimal kur = doviz == "TL" ? 1m : Say(_kur);
        if (kur <= 0) { Uyar("Kur girin.", _kur); return false; }
        decimal tl = doviz == "TL" ? tutar : Say(_tl);
        // An empty or zero TL field is computed from amount times rate, rounded to 2 places away
        // from zero; for example, 1.5 × 0.333 = 0.4995 gives 0.50.
        if (tl <= 0) tl = Math.Round(tutar * kur, 2, MidpointRounding.AwayFromZero);

        // Cash and bank types read the combo, and notes read the dialog choice; with no choice the
        // id is 0.
        int khesapId = HesapTipi > 0
            ? (_khesapCombo.SelectedItem as FisHesap)?.HesapId ?? 0
            : _seciliKhesap?.HesapId ?? 0;
        // Cash and bank vouchers need the cash/bank account; credit and debit notes may stand alone.
        if (HesapTipi > 0 && khesapId <= 0)
        {
            Uyar((HesapTipi == 100 ? "Kasa" : "Banka") + " hesabı seçin (tanımlı değilse Hesaplar'dan ekleyin).", _khesapCombo);
            return false;
        }
        // The counter account may be empty (0) for notes, but it may never be the customer account
        // itself.
        if (khesapId > 0 && khesapId == _cari.HesapId) { Uyar("Karşı hesap carinin kendisi olamaz."); return false; }

        string belge = _belgeNo.Text.Trim(), aciklama = _aciklama.Text.Trim();
        if (_duzelt != null)
        {
            // Editing keeps the branch, status and grouping ids from the stored record; a branch
            // of 0 is replaced by the user's branch.
            FisServis.FisGuncelle(_duzelt, khesapId, _tarih.Value.Date, belge, aciklama, doviz, kur, tl, tutar,
                _duzelt.SubeId > 0 ? _duzelt.SubeId : Auth.Oturum.Kullanici.SubeId, _vade.Value.Date,
                _duzelt.FisDurumId, _duzelt.MasMerId, _duzelt.ProjeId, _duzelt.IslemGrubu1Id, _tur, _fisTuru.Adi);
        }
        else
        {
            // The voucher number returned here is not used; a non-positive id means nothing was
            // saved.
            var (fisId, _) = FisServis.FisEkle(_cari.HesapId, khesapId, _tur, _fisTuru.Adi, _tarih.Value.Date,
                belge, aciklama, doviz, kur, tl, tutar, vade: _vade.Value.Date);
            if (fisId <= 0) { Uyar("Fiş kaydedilemedi (numara alınamadı)."); return false; }
        }
        // Set only after a successful write, so it stays 0 when validation or saving fails.
        KaydedilenTutar = tl;
        if (_onayGoster)
            Mesaj.Goster(this, $"{_fisTuru.Adi} {(_duzelt != null ? "güncellendi" : "kaydedildi")}.\n\nCari: {_cari.Unvan}\nTutar: {tl.ToString("N2", Tr)} TL",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>Muhasebe hesabı arama / seçme penceresi (kod veya açıklama içinde).</summary>
    public sealed class HesapSecDialog : Form
    {
        private readonly TextBox _ara = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12f), BorderStyle = BorderStyle.FixedSingle };
        private readonly DataGridView _grid = new()
        {
            Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White,
        };
        /// <summary>
        /// Restarted on every keystroke, so a search runs only after a 350 ms pause in typing.
        /// </summary>
        private readonly System.Windows.Forms.Timer _bekle = new() { Interval = 350 };

        public FisHesap? Secilen { get; private set; }

        /// <summary>Seçim yapıldıysa hesabı, vazgeçildiyse null döner.</summary>
        public static FisHesap? Sec(IWin32Window sahip)
        {
            using var d = new HesapSecDialog();
            // Returns the chosen account only when the dialog closed with OK; Escape, Vazgeç or
            // closing the window gives null.
            return d.ShowDialog(sahip) == DialogResult.OK ? d.Secilen : null;
        }

        private HesapSecDialog()
        {
            Text = "CyvoDor — Hesap Seç";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(560, 440);
            BackColor = UiTema.Panel;
            Font = new Font("Segoe UI", 10f);
            KeyPreview = true;
            UiTema.IzgaraStil(_grid);
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kod", FillWeight = 30, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Hesap", FillWeight = 56, SortMode = DataGridViewColumnSortMode.NotSortable });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Döviz", FillWeight = 14, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Double-clicks on the header row are ignored.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Tamam(); };
            // The key press is suppressed so the grid does not move down a row before the
            // selection is taken.
            _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Tamam(); e.Handled = e.SuppressKeyPress = true; } };
            _ara.TextChanged += (_, _) => { _bekle.Stop(); _bekle.Start(); };
            // The timer stops itself, so each pause triggers one search.
            _bekle.Tick += (_, _) => { _bekle.Stop(); Doldur(); };
            _ara.KeyDown += (_, e) =>
            {
                // Enter searches immediately without waiting for the timer; the Down arrow moves
                // focus to the first result.
                if (e.KeyCode == Keys.Enter) { _bekle.Stop(); Doldur(); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); _grid.CurrentCell = _grid.Rows[0].Cells[0]; }
            };
            // The timer is not in the control collection, so it is disposed together with the
            // form.
            Disposed += (_, _) => _bekle.Dispose();

            var ust = new Panel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(8, 6, 8, 4) };
            ust.Controls.Add(_ara);
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10) };
            var sec = new PosButton { Text = "Seç", Renk = UiTema.Mor, RenkAlt = UiTema.Koyult(UiTema.Mor, 30), Dock = DockStyle.Right, Width = 110 };
            sec.Click += (_, _) => Tamam();
            var vazgec = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Dock = DockStyle.Right, Width = 110 };
            vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            bar.Controls.Add(sec);
            bar.Controls.Add(vazgec);
            Controls.Add(_grid);
            Controls.Add(ust);
            Controls.Add(bar);
            Controls.Add(UiTema.BaslikBar(this, "Hesap Seç"));
            // The list is filled once when the dialog appears, with the search text still empty.
            Shown += (_, _) => { Doldur(); _ara.Focus(); };
        }

        private void Doldur()
        {
            try
            {
                // Rows are cleared before the query, so a failed search leaves an empty list and
                // shows the error message.
                _grid.Rows.Clear();
                foreach (FisHesap h in FisServis.HesapAra(_ara.Text))
                    _grid.Rows[_grid.Rows.Add(h.Kodu, h.Ad, h.Doviz)].Tag = h;
            }
            catch (Exception ex) { Mesaj.Hata(this, "Hesaplar okunamadı: " + ex.Message, "CyvoDor"); }
        }

        private void Tamam()
        {
            // With no current row, or a row without an account, the dialog stays open.
            if (_grid.CurrentRow?.Tag is not FisHesap h) return;
            Secilen = h;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape cancels from any control in the dialog.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
