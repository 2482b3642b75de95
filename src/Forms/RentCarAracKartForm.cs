/*
 * Shows a form for adding or editing one rental car, where a null car means a new record and any
 * other car is loaded and saved under its own id. Govde lays out label and input pairs on a
 * two-column grid inside a group box. Yukle fills the combo boxes from fixed lists and from the
 * account and region services, then either sets defaults or copies the car's values into the
 * controls. Kaydet checks the numeric and required fields, turns the account and region selections
 * into ids, and sends every value to RentCarAracServis.AracKaydet. Kaydet returns true only when
 * that call does not throw.
 */
using ElmeMex.Masaustu.RentCar;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Araç kartı (yeni / düzelt).</summary>
public sealed class RentCarAracKartForm : BaseKartForm
{
    /// <summary>
    /// Null puts the form into new-record mode. Otherwise this car supplies the starting values and
    /// the id that Kaydet saves under.
    /// </summary>
    private readonly RentCarArac? _a;

    public RentCarAracKartForm(RentCarArac? a)
    {
        _a = a;
        ClientSize = new Size(760, 600);
    }

    protected override string EkranBaslik => _a is null ? "Yeni Kiralık Araç" : "Kiralık Araç Düzelt";

    /// <summary>
    /// Widths alternate between 140 and 220 to match the left column at x=140 and the right column
    /// at x=520. The notes box is 600 wide so it can span both columns.
    /// </summary>
    private readonly TextBox _plaka = TanimUi.Kutu(140);
    private readonly TextBox _marka = TanimUi.Kutu(220);
    private readonly TextBox _model = TanimUi.Kutu(140);
    private readonly TextBox _modelYili = TanimUi.Kutu(220);
    private readonly TextBox _renk = TanimUi.Kutu(140);
    private readonly ComboBox _vites = TanimUi.Combo(220);
    private readonly ComboBox _yakitTipi = TanimUi.Combo(140);
    private readonly ComboBox _kategori = TanimUi.Combo(220);
    private readonly TextBox _koltukSayisi = TanimUi.Kutu(140);
    private readonly TextBox _km = TanimUi.Kutu(220);
    private readonly TextBox _sasiNo = TanimUi.Kutu(140);
    private readonly TextBox _motorNo = TanimUi.Kutu(220);
    private readonly TextBox _gunlukUcret = TanimUi.Kutu(140);
    private readonly ComboBox _dvz = TanimUi.Combo(220);
    private readonly TextBox _haftalikUcret = TanimUi.Kutu(140);
    private readonly TextBox _aylikUcret = TanimUi.Kutu(220);
    private readonly ComboBox _sahiplik = TanimUi.Combo(140);
    private readonly CheckBox _aktif = new()
    {
        Text = "Aktif (Filoda)",
        Checked = true,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f)
    };
    private readonly TextBox _disKaynakAdi = TanimUi.Kutu(140);
    private readonly ComboBox _disKaynakHesap = TanimUi.Combo(220);
    private readonly ComboBox _bolge = TanimUi.Combo(140);
    private readonly TextBox _notlar = TanimUi.Kutu(600);

    protected override Control Govde()
    {
        // Gives the top of grid row r, spaced 36 pixels apart. For example, row 0 is at 26 and row
        // 11 (Notlar) is at 26 + 11*36 = 422.
        int Y(int r) => 26 + r * 36;
        var panel = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "Araç Bilgileri",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(10),
            BackColor = UiTema.Panel,
            Controls = { Etiket("Plaka", 20, Y(0)) }
        };
        Yerlestir(panel, _plaka, 140, Y(0));
        panel.Controls.Add(Etiket("Marka", 430, Y(0)));
        Yerlestir(panel, _marka, 520, Y(0));

        panel.Controls.Add(Etiket("Model", 20, Y(1)));
        Yerlestir(panel, _model, 140, Y(1));
        panel.Controls.Add(Etiket("Model Yılı", 430, Y(1)));
        Yerlestir(panel, _modelYili, 520, Y(1));

        panel.Controls.Add(Etiket("Renk", 20, Y(2)));
        Yerlestir(panel, _renk, 140, Y(2));
        panel.Controls.Add(Etiket("Vites", 430, Y(2)));
        Yerlestir(panel, _vites, 520, Y(2));

        panel.Controls.Add(Etiket("Yakıt Tipi", 20, Y(3)));
        Yerlestir(panel, _yakitTipi, 140, Y(3));
        panel.Controls.Add(Etiket("Kategori", 430, Y(3)));
        Yerlestir(panel, _kategori, 520, Y(3));

        panel.Controls.Add(Etiket("Koltuk Sayısı", 20, Y(4)));
        Yerlestir(panel, _koltukSayisi, 140, Y(4));
        panel.Controls.Add(Etiket("Km", 430, Y(4)));
        Yerlestir(panel, _km, 520, Y(4));

        panel.Controls.Add(Etiket("Şasi No", 20, Y(5)));
        Yerlestir(panel, _sasiNo, 140, Y(5));
        panel.Controls.Add(Etiket("Motor No", 430, Y(5)));
        Yerlestir(panel, _motorNo, 520, Y(5));

        panel.Controls.Add(Etiket("Günlük Ücret", 20, Y(6)));
        Yerlestir(panel, _gunlukUcret, 140, Y(6));
        panel.Controls.Add(Etiket("Döviz", 430, Y(6)));
        Yerlestir(panel, _dvz, 520, Y(6));

        panel.Controls.Add(Etiket("Haftalık Ücret", 20, Y(7)));
        Yerlestir(panel, _haftalikUcret, 140, Y(7));
        panel.Controls.Add(Etiket("Aylık Ücret", 430, Y(7)));
        Yerlestir(panel, _aylikUcret, 520, Y(7));

        panel.Controls.Add(Etiket("Sahiplik", 20, Y(8)));
        Yerlestir(panel, _sahiplik, 140, Y(8));
        // The +3 offset lines the checkbox text up with the inputs in the same row, as Etiket does
        // with its +4.
        _aktif.Location = new Point(430, Y(8) + 3);
        panel.Controls.Add(_aktif);

        panel.Controls.Add(Etiket("Dış Kaynak Adı", 20, Y(9)));
        Yerlestir(panel, _disKaynakAdi, 140, Y(9));
        panel.Controls.Add(Etiket("Dış Kaynak Hesabı", 430, Y(9)));
        Yerlestir(panel, _disKaynakHesap, 520, Y(9));

        panel.Controls.Add(Etiket("Bölge", 20, Y(10)));
        Yerlestir(panel, _bolge, 140, Y(10));
        panel.Controls.Add(Etiket("Notlar", 20, Y(11)));
        Yerlestir(panel, _notlar, 140, Y(11));
        return panel;
    }

    protected override void Yukle()
    {
        _vites.Items.AddRange(new object[] { "Manuel", "Otomatik" });
        _yakitTipi.Items.AddRange(new object[] { "Benzin", "Dizel", "LPG", "Elektrik", "Hibrit" });
        _kategori.Items.AddRange(new object[] { "Ekonomi", "Orta", "Üst Segment", "SUV", "Lüks", "Ticari" });
        _dvz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _sahiplik.Items.AddRange(new object[] { "Kendi Aracımız", "Dış Kaynak" });

        // A placeholder with Id 0 is inserted first, so index 0 means no account. Saving then
        // sends an account id of 0.
        _disKaynakHesap.Items.Add(new TurLookupServis.HesapOgesi(0, "", "(Hesap yok)"));
        foreach (var h in TurLookupServis.Hesaplar()) _disKaynakHesap.Items.Add(h);

        // Only active regions are listed. If a car's region is not active, nothing gets selected
        // and Kaydet sends a region id of 0.
        foreach (var b in TurBolgeServis.Bolgeler(Common.KayitDurum.Aktif))
            _bolge.Items.Add(new BolgeOgesi(b.Id, b.Bolge));

        // For a new car, every combo except region starts on its first item. Seats default to 5,
        // and km and daily rate default to 0, so those fields pass validation unchanged.
        if (_a is null)
        {
            _vites.SelectedIndex = 0;
            _yakitTipi.SelectedIndex = 0;
            _kategori.SelectedIndex = 0;
            _dvz.SelectedIndex = 0;
            _sahiplik.SelectedIndex = 0;
            _disKaynakHesap.SelectedIndex = 0;
            _koltukSayisi.Text = "5";
            _km.Text = "0";
            _gunlukUcret.Text = "0";
            return;
        }

        _plaka.Text = _a.Plaka;
        _marka.Text = _a.Marka;
        _model.Text = _a.Model;
        _modelYili.Text = _a.ModelYili;
        _renk.Text = _a.Renk;
        _koltukSayisi.Text = _a.KoltukSayisi.ToString();
        _km.Text = _a.Km.ToString();
        _sasiNo.Text = _a.SasiNo;
        _motorNo.Text = _a.MotorNo;
        // "0.##" drops trailing zeros and keeps at most two decimals. For example, 200 shows as
        // "200" and 150.5 shows as "150.5". A null weekly or monthly rate shows as an empty box.
        _gunlukUcret.Text = _a.GunlukUcret.ToString("0.##");
        _haftalikUcret.Text = _a.HaftalikUcret?.ToString("0.##") ?? "";
        _aylikUcret.Text = _a.AylikUcret?.ToString("0.##") ?? "";
        _disKaynakAdi.Text = _a.DisKaynakAdi;
        _aktif.Checked = _a.Aktif;
        _notlar.Text = _a.Notlar;

        // The stored text is looked up among the fixed items. If the value is not in the list, the
        // first item is selected, and that item is what gets saved later.
        var vi = _vites.Items.IndexOf(_a.Vites);
        _vites.SelectedIndex = vi >= 0 ? vi : 0;

        var yi = _yakitTipi.Items.IndexOf(_a.YakitTipi);
        _yakitTipi.SelectedIndex = yi >= 0 ? yi : 0;

        var ki = _kategori.Items.IndexOf(_a.Kategori);
        _kategori.SelectedIndex = ki >= 0 ? ki : 0;

        var dvi = _dvz.Items.IndexOf(_a.Dvz);
        _dvz.SelectedIndex = dvi >= 0 ? dvi : 0;
        // Ownership is stored as an item index, where 0 is own vehicle and 1 is external source.
        // It is assigned directly, so the stored value must be 0 or 1.
        _sahiplik.SelectedIndex = _a.Sahiplik;

        // Every item in this combo is a HesapOgesi, the placeholder included, so the cast holds.
        // The match is made on Id.
        foreach (TurLookupServis.HesapOgesi h in _disKaynakHesap.Items)
        {
            if (h.Id == _a.DisKaynakHesapId)
            {
                _disKaynakHesap.SelectedItem = h;
                break;
            }
        }
        // If no account matches the stored id, the form falls back to the "(Hesap yok)"
        // placeholder.
        if (_disKaynakHesap.SelectedItem is null) _disKaynakHesap.SelectedIndex = 0;

        // Unlike the account combo, the region has no fallback. An unmatched id leaves it
        // unselected.
        foreach (BolgeOgesi b in _bolge.Items)
        {
            if (b.Id == _a.BolgeId) { _bolge.SelectedItem = b; break; }
        }
    }

    protected override bool Kaydet()
    {
        // The plate is trimmed before the check, so a plate made only of spaces is rejected.
        var plaka = _plaka.Text.Trim();
        if (plaka.Length == 0) { Uyar("Plaka boş olamaz.", _plaka); return false; }
        // Seat count and km must parse as non-negative integers. For example, "-1" or "5a" shows
        // the warning on that box and stops the save.
        if (!int.TryParse(_koltukSayisi.Text.Trim(), out var koltuk) || koltuk < 0)
        {
            Uyar("Koltuk sayısı geçersiz.", _koltukSayisi);
            return false;
        }
        if (!int.TryParse(_km.Text.Trim(), out var km) || km < 0)
        {
            Uyar("Km geçersiz.", _km);
            return false;
        }
        // The daily rate is parsed with the current culture's number format and must not be
        // negative.
        if (!decimal.TryParse(_gunlukUcret.Text.Trim(), out var gunluk) || gunluk < 0)
        {
            Uyar("Günlük ücret geçersiz.", _gunlukUcret);
            return false;
        }
        // Weekly and monthly rates are optional. Blank or unparseable text becomes null instead of
        // raising a warning.
        decimal? haftalik = decimal.TryParse(_haftalikUcret.Text.Trim(), out var h) ? h : null;
        decimal? aylik = decimal.TryParse(_aylikUcret.Text.Trim(), out var a) ? a : null;

        // A missing or non-matching selection becomes an id of 0.
        var hesapId = (_disKaynakHesap.SelectedItem as TurLookupServis.HesapOgesi)?.Id ?? 0;
        var bolgeId = (_bolge.SelectedItem as BolgeOgesi)?.Id ?? 0;
        try
        {
            // An id of 0 marks a new car. Combo values other than ownership are passed as their
            // displayed text, not their index.
            RentCarAracServis.AracKaydet(
                _a?.Id ?? 0, plaka, _marka.Text, _model.Text, _modelYili.Text, _renk.Text,
                _vites.Text, _yakitTipi.Text, _kategori.Text, koltuk, _sasiNo.Text, _motorNo.Text,
                km, gunluk, haftalik, aylik, _dvz.Text, _sahiplik.SelectedIndex, _disKaynakAdi.Text,
                hesapId, bolgeId, _aktif.Checked, _notlar.Text);
            return true;
        }
        catch (Exception ex)
        {
            // An error from the service is shown with its message through Uyar, and false tells
            // the caller the save failed.
            Uyar(ex.Message, _plaka);
            return false;
        }
    }

    /// <summary>
    /// Labels are placed 4 pixels below the row top so their text lines up with the taller inputs
    /// beside them.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f),
        Location = new Point(x, y + 4)
    };

    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    /// <summary>
    /// ToString returns Ad so the combo shows the region name, while Id is kept for saving and
    /// matching.
    /// </summary>
    private sealed record BolgeOgesi(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
