/*
 * Edits one tour hotel record in a dialog built on a base card form. Govde lays out labelled
 * controls in a two-column grid. Yukle fills the lookup combos, then either sets defaults for a
 * new record or copies the existing record's values into the controls. Kaydet validates the typed
 * inputs and passes every field to TurOtelServis.OtelKaydet. Combo items are small records whose
 * ToString shows the name, so selections are matched by Id, not by text. Yukle adds items and
 * subscribes its handler without clearing, so running it twice would duplicate both.
 */
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tur oteli kart formu.</summary>
public sealed class TurOtelKartForm : BaseKartForm
{
    /// <summary>
    /// A null record means a new hotel: it sets the title, takes the defaults branch in Yukle and
    /// makes Kaydet send Id 0.
    /// </summary>
    private readonly TurOtel? _o;
    protected override string EkranBaslik => _o is null ? "Yeni Tur Oteli" : "Tur Oteli Düzelt";

    /// <summary>
    /// Widths follow the grid: 140 for left-column inputs, 220 for right-column inputs, and 600 for
    /// the address and account fields.
    /// </summary>
    private readonly TextBox _kodu = TanimUi.Kutu(140), _otelAdi = TanimUi.Kutu(220), _firmaAdi = TanimUi.Kutu(140), _yetkili = TanimUi.Kutu(220);
    private readonly TextBox _adres = TanimUi.Kutu(600), _il = TanimUi.Kutu(140), _ilce = TanimUi.Kutu(220);
    private readonly ComboBox _belde = TanimUi.Combo(140), _bolge = TanimUi.Combo(220);
    private readonly TextBox _tel = TanimUi.Kutu(140), _cepTel = TanimUi.Kutu(220), _fax = TanimUi.Kutu(140), _uzaklikKm = TanimUi.Kutu(220);
    private readonly TextBox _siraNo = TanimUi.Kutu(140);
    private readonly ComboBox _doviz = TanimUi.Combo(220);
    private readonly DateTimePicker _stdSaat = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 140, Font = new System.Drawing.Font("Segoe UI", 10F) };
    private readonly DateTimePicker _oglenSaat = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 220, Font = new System.Drawing.Font("Segoe UI", 10F) };
    private readonly DateTimePicker _aksamSaat = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 140, Font = new System.Drawing.Font("Segoe UI", 10F) };
    private readonly ComboBox _hesap = TanimUi.Combo(600);

    // ComboBox öğeleri (ToString() = "Ad").
    private sealed record BeldeOgesi(int Id, string Ad, int BolgeId)
    {
        public override string ToString() => Ad;
    }

    private sealed record BolgeOgesi(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }

    /// <summary>
    /// Only keeps the record and sizes the window; the controls get their values in Yukle.
    /// </summary>
    public TurOtelKartForm(TurOtel? o)
    {
        _o = o;
        ClientSize = new Size(760, 560);
    }

    protected override Control Govde()
    {
        // Turns a row index into a top position: each row is 36 pixels below the last, so row 0
        // sits at 26 and row 10 (account) at 386.
        static int Y(int r) => 26 + (r * 36);

        // Left labels sit at x 20 with inputs at 140, and right labels at 430 with inputs at 520.
        // The 600-wide address and account inputs run from 140 to 740, so those rows have no
        // right-hand field.
        var grup = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "Otel Bilgileri",
            Font = new Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold),
            Padding = new Padding(10),
            BackColor = UiTema.Panel,
            Controls = { Etiket("Otel Kodu", 20, Y(0)) }
        };
        Yerlestir(grup, _kodu, 140, Y(0));
        grup.Controls.Add(Etiket("Otel Adı", 430, Y(0))); Yerlestir(grup, _otelAdi, 520, Y(0));
        grup.Controls.Add(Etiket("Ünvanı", 20, Y(1))); Yerlestir(grup, _firmaAdi, 140, Y(1));
        grup.Controls.Add(Etiket("Yetkili", 430, Y(1))); Yerlestir(grup, _yetkili, 520, Y(1));
        grup.Controls.Add(Etiket("Adres", 20, Y(2))); Yerlestir(grup, _adres, 140, Y(2));
        grup.Controls.Add(Etiket("İl", 20, Y(3))); Yerlestir(grup, _il, 140, Y(3));
        grup.Controls.Add(Etiket("İlçe", 430, Y(3))); Yerlestir(grup, _ilce, 520, Y(3));
        grup.Controls.Add(Etiket("Belde", 20, Y(4))); Yerlestir(grup, _belde, 140, Y(4));
        grup.Controls.Add(Etiket("Bölge", 430, Y(4))); Yerlestir(grup, _bolge, 520, Y(4));
        grup.Controls.Add(Etiket("Telefon", 20, Y(5))); Yerlestir(grup, _tel, 140, Y(5));
        grup.Controls.Add(Etiket("Cep Tel", 430, Y(5))); Yerlestir(grup, _cepTel, 520, Y(5));
        grup.Controls.Add(Etiket("Fax", 20, Y(6))); Yerlestir(grup, _fax, 140, Y(6));
        grup.Controls.Add(Etiket("Uzaklık (km)", 430, Y(6))); Yerlestir(grup, _uzaklikKm, 520, Y(6));
        grup.Controls.Add(Etiket("Sıra No", 20, Y(7))); Yerlestir(grup, _siraNo, 140, Y(7));
        grup.Controls.Add(Etiket("Döviz", 430, Y(7))); Yerlestir(grup, _doviz, 520, Y(7));
        grup.Controls.Add(Etiket("Sabah Saat", 20, Y(8))); Yerlestir(grup, _stdSaat, 140, Y(8));
        grup.Controls.Add(Etiket("Öğlen Saat", 430, Y(8))); Yerlestir(grup, _oglenSaat, 520, Y(8));
        grup.Controls.Add(Etiket("Akşam Saat", 20, Y(9))); Yerlestir(grup, _aksamSaat, 140, Y(9));
        grup.Controls.Add(Etiket("Hesap", 20, Y(10))); Yerlestir(grup, _hesap, 140, Y(10));
        return grup;
    }

    protected override void Yukle()
    {
        // Only active beldes and regions are loaded; a stored Id that points to an inactive one
        // finds no match below, that combo stays unselected and Kaydet then sends 0.
        foreach (var bl in TurBeldeServis.Beldeler(Common.KayitDurum.Aktif))
            _belde.Items.Add(new BeldeOgesi((int)bl.Id, bl.BeldeAdi, bl.BolgeId));
        foreach (var b in TurBolgeServis.Bolgeler(Common.KayitDurum.Aktif))
            _bolge.Items.Add(new BolgeOgesi((int)b.Id, b.Bolge));
        _doviz.Items.AddRange(["TL", "USD", "EUR", "GBP"]);
        // This placeholder with Id 0 comes first, so index 0 means no account and Kaydet sends 0
        // when it is chosen.
        _hesap.Items.Add(new TurLookupServis.HesapOgesi(0, "", "(Hesap yok)"));
        foreach (var h in TurLookupServis.Hesaplar()) _hesap.Items.Add(h);

        // Belde seçilince bölge otomatik atanır.
        _belde.SelectedIndexChanged += (_, _) =>
        {
            // A BolgeId of 0 or less, or one not in the loaded regions, leaves the current region
            // selection unchanged.
            if (_belde.SelectedItem is BeldeOgesi bl && bl.BolgeId > 0)
            {
                foreach (var it in _bolge.Items)
                    if (it is BolgeOgesi bo && bo.Id == bl.BolgeId) { _bolge.SelectedItem = bo; break; }
            }
        };

        if (_o is null)
        {
            // Selecting the first belde also fires the handler above, so a new record starts with
            // that belde's region already selected.
            if (_belde.Items.Count > 0) _belde.SelectedIndex = 0;
            _doviz.SelectedIndex = 0;
            _hesap.SelectedIndex = 0;
            // Distance and order number start at "0" so a new record passes Kaydet's numeric
            // checks without edits.
            _uzaklikKm.Text = "0";
            _siraNo.Text = "0";
            return;
        }
        _kodu.Text = _o.Kodu;
        _otelAdi.Text = _o.OtelAdi;
        _firmaAdi.Text = _o.FirmaAdi;
        _yetkili.Text = _o.Yetkili;
        _adres.Text = _o.Adres;
        _il.Text = _o.Il;
        _ilce.Text = _o.Ilce;
        _tel.Text = _o.Tel;
        _cepTel.Text = _o.CepTel;
        _fax.Text = _o.Fax;
        // "0.##" keeps at most two decimals and drops trailing zeros, e.g. 12.50 shows as "12.5"
        // and 3.456 as "3.46"; both this and the parse in Kaydet use the current culture.
        _uzaklikKm.Text = _o.UzaklikKm.ToString("0.##");
        _siraNo.Text = _o.SiraNo.ToString();
        // The picker needs a full DateTime, so the stored time span is added to today; a null time
        // leaves the picker at its initial value.
        if (_o.StdSaat is { } ss) _stdSaat.Value = System.DateTime.Today.Add(ss);
        if (_o.OglenSaat is { } os) _oglenSaat.Value = System.DateTime.Today.Add(os);
        if (_o.AksamSaat is { } akS) _aksamSaat.Value = System.DateTime.Today.Add(akS);
        // The belde is selected before the region, so the handler first sets the region from the
        // belde and the next line then replaces it with the stored BolgeId if that one is loaded.
        foreach (var it in _belde.Items) if (it is BeldeOgesi bl && bl.Id == _o.BeldeId) { _belde.SelectedItem = bl; break; }
        foreach (var it in _bolge.Items) if (it is BolgeOgesi bo && bo.Id == _o.BolgeId) { _bolge.SelectedItem = bo; break; }
        // A currency code missing from the fixed list falls back to the first entry, "TL".
        var di = _doviz.Items.IndexOf(_o.Doviz);
        _doviz.SelectedIndex = di >= 0 ? di : 0;
        foreach (var it in _hesap.Items) if (it is TurLookupServis.HesapOgesi h && h.Id == _o.HesapId) { _hesap.SelectedItem = h; break; }
        // An account Id that is not in the list falls back to the "(Hesap yok)" placeholder.
        if (_hesap.SelectedItem is null) _hesap.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        // Checks run in order (name, distance, order number); the first failure warns against its
        // control and returns false before anything is saved.
        var otelAdi = _otelAdi.Text.Trim();
        if (otelAdi.Length == 0) { Uyar("Otel adı boş olamaz.", _otelAdi); return false; }
        // TryParse also rejects empty text; zero is allowed, negatives are not.
        if (!double.TryParse(_uzaklikKm.Text.Trim(), out var uzakKm) || uzakKm < 0) { Uyar("Uzaklık geçersiz.", _uzaklikKm); return false; }
        if (!int.TryParse(_siraNo.Text.Trim(), out var siraNo) || siraNo < 0) { Uyar("Sıra no geçersiz.", _siraNo); return false; }
        // An empty selection in any of these combos is sent as Id 0.
        var beldeId = (_belde.SelectedItem as BeldeOgesi)?.Id ?? 0;
        var bolgeId = (_bolge.SelectedItem as BolgeOgesi)?.Id ?? 0;
        var hesapId = (_hesap.SelectedItem as TurLookupServis.HesapOgesi)?.Id ?? 0;
        try
        {
            // Only the name and the numbers are trimmed; the other text fields go as typed.
            // TimeOfDay drops the date that Yukle added to the times.
            TurOtelServis.OtelKaydet(_o?.Id ?? 0, _kodu.Text, otelAdi, _firmaAdi.Text, _yetkili.Text,
                _adres.Text, _il.Text, _ilce.Text, _tel.Text, _cepTel.Text, _fax.Text, uzakKm,
                beldeId, bolgeId, hesapId, _doviz.Text, siraNo,
                _stdSaat.Value.TimeOfDay, _oglenSaat.Value.TimeOfDay, _aksamSaat.Value.TimeOfDay);
        }
        catch (System.Exception ex)
        {
            // Any exception from saving is shown against the name box and reported as a failed
            // save.
            Uyar(ex.Message, _otelAdi);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The 4-pixel offset moves the label down so its text lines up with the input placed at the
    /// same y.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5F),
        Location = new Point(x, y + 4)
    };

    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }
}
