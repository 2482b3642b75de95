/*
 * Edits a cheque book header and, for an existing book, lists the cheque numbers it holds. The
 * constructor only stores the id and sizes the window. Yukle loads the type-102 bank accounts and
 * the bank list. For an id above zero it also loads the book, fills the fields, locks the
 * numbering fields and fills the detail grid. Kaydet sends the header values, series, count and
 * first number to CekKarneServis.Kaydet, passing _karneId unchanged.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Çek karnesi kartı: banka hesabı, banka, şube, tarihler; yeni karnede seri, adet ve ilk çek no
/// (numaralar sıralı üretilir). Düzeltmede yalnız başlık değişir; karnedeki çek numaraları ve
/// bağlı çekler listelenir.
/// </summary>
public sealed class CekKarneKartForm : BaseKartForm
{
    private readonly int _karneId;
    /// <summary>
    /// This stays null until Yukle loads an existing book. The title reads it with ?., so a new
    /// card never dereferences it.
    /// </summary>
    private CekKarneSatir? _k;
    private readonly ComboBox _hesap = TanimUi.Combo(320), _banka = TanimUi.Combo(260);
    private readonly TextBox _sube = TanimUi.Kutu(200), _seri = TanimUi.Kutu(120), _ilkNo = TanimUi.Kutu(160);
    private readonly NumericUpDown _miktar = new() { Minimum = 1, Maximum = 1000, Value = 25, Size = new(100, 26) };
    /// <summary>
    /// The print date starts unchecked and the delivery date checked. An unchecked picker is saved
    /// as no date.
    /// </summary>
    private readonly DateTimePicker _basim = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Size = new(140, 26) };
    private readonly DateTimePicker _teslim = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = true, Size = new(140, 26) };
    private readonly DataGridView _detay = new();

    protected override string EkranBaslik => _karneId > 0 ? $"Çek Karnesi — {_k?.Seri} {_k?.IlkNo}-{_k?.SonNo}" : "Yeni Çek Karnesi";

    public CekKarneKartForm(int karneId)
    {
        _karneId = karneId;
        // Existing books get a taller window to make room for the detail grid.
        ClientSize = new Size(760, karneId > 0 ? 640 : 420);
    }

    protected override Control Govde()
    {
        var dis = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var p = new Panel { Dock = DockStyle.Top, Height = 350, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Banka Hesabı", _hesap, 0);
        TanimUi.Satir(p, "Banka", _banka, 1);
        TanimUi.Satir(p, "Banka Şube", _sube, 2);
        TanimUi.Satir(p, "Basım Tarihi", _basim, 3);
        TanimUi.Satir(p, "Teslim Tarihi", _teslim, 4);
        TanimUi.Satir(p, "Seri", _seri, 5);
        TanimUi.Satir(p, "Adet", _miktar, 6);
        TanimUi.Satir(p, "İlk Çek No", _ilkNo, 7);
        UiTema.IzgaraStil(_detay);
        _detay.Dock = DockStyle.Fill;
        _detay.ReadOnly = true;
        _detay.AllowUserToAddRows = false;
        _detay.RowHeadersVisible = false;
        _detay.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (b, w) in new[] { ("Seri", 10), ("Çek No", 16), ("Firma", 30), ("Vade", 12), ("Tutar", 14), ("Durum", 24), ("Diğer", 10) })
            _detay.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        // The grid stays hidden for a new book, which has no numbers yet.
        _detay.Visible = _karneId > 0;
        // The fill grid is added before the fixed 350-pixel top panel. The header is therefore
        // docked first and the grid takes the remaining height.
        dis.Controls.Add(_detay);
        dis.Controls.Add(p);
        return dis;
    }

    protected override void Yukle()
    {
        foreach (FisHesap h in FisServis.Hesaplar(102)) _hesap.Items.Add(h);
        _banka.Items.Add(new BankaOge(0, "(seçilmedi)"));
        foreach (var (id, ad) in CekKarneServis.Bankalar()) _banka.Items.Add(new BankaOge(id, ad));
        _banka.SelectedIndex = 0;
        if (_karneId > 0)
        {
            // Throws when the id no longer resolves to a book.
            _k = CekKarneServis.Getir(_karneId) ?? throw new Exception($"Çek karnesi #{_karneId} bulunamadı.");
            BaslikTazele();
            _hesap.SelectedItem = _hesap.Items.Cast<FisHesap>().FirstOrDefault(h => h.HesapId == _k.BankaHesapId);
            // A bank id that is not in the list falls back to "(seçilmedi)".
            _banka.SelectedItem = _banka.Items.Cast<BankaOge>().FirstOrDefault(b => b.Id == _k.BankaId) ?? _banka.Items[0];
            _sube.Text = _k.BankaSube;
            if (_k.BasimTarihi is DateTime bt) { _basim.Checked = true; _basim.Value = bt; }
            // Without a delivery date the picker is unchecked, overriding its checked default.
            if (_k.TeslimTarihi is DateTime tt) { _teslim.Checked = true; _teslim.Value = tt; } else _teslim.Checked = false;
            // The count is clamped to the control's 1–1000 range, because NumericUpDown rejects
            // values outside Minimum and Maximum.
            _seri.Text = _k.Seri; _ilkNo.Text = _k.IlkNo; _miktar.Value = Math.Max(1, Math.Min(1000, _k.Miktar));
            // Series, count and first number are fixed once the numbers exist.
            _seri.ReadOnly = _ilkNo.ReadOnly = true; _miktar.Enabled = false;
            foreach (CekKarneDetaySatir d in CekKarneServis.DetayListele(_karneId))
                _detay.Rows.Add(d.Seri, d.CekNo, d.Firma, d.Vade?.ToString("dd.MM.yyyy") ?? "", d.CekId is > 0 ? d.Tutar.ToString("N2", Tr) : "",
                    d.SonCekDurumAdi.Length > 0 ? d.SonCekDurumAdi : d.CekDurumAdi, d.DigerDurum);
        }
        else if (_hesap.Items.Count > 0) _hesap.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        if (_hesap.SelectedItem is not FisHesap h) { Uyar("Banka hesabı seçin (102 tipli hesap).", _hesap); return false; }
        // "(seçilmedi)" sends bank id 0, and unchecked dates are sent as null.
        CekKarneServis.Kaydet(_karneId, h.HesapId, (_banka.SelectedItem as BankaOge)?.Id ?? 0, _sube.Text.Trim(),
            _basim.Checked ? _basim.Value.Date : null, _teslim.Checked ? _teslim.Value.Date : null,
            _seri.Text.Trim(), (int)_miktar.Value, _ilkNo.Text.Trim());
        return true;
    }

    private sealed record BankaOge(int Id, string Ad) { public override string ToString() => Ad; }
}
