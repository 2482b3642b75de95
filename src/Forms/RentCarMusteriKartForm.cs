/*
 * Edits one rental customer in a two-column card, where a null customer means a new record and
 * otherwise its fields are copied into the controls. Govde places labels and inputs in one group
 * box. Yukle fills the account combo and then loads the customer. Kaydet validates the input,
 * gathers the values and passes them to RentCarMusteriServis.MusteriKaydet. It returns false after
 * a validation message or a service exception, and true once the save call returns.
 */
using ElmeMex.Masaustu.RentCar;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Kiralama Müşterisi kart ekranı.</summary>
public sealed class RentCarMusteriKartForm : BaseKartForm
{
    /// <summary>
    /// Null for a new customer; it decides the title, whether Yukle copies fields in, and that id 0
    /// is sent on save.
    /// </summary>
    private readonly RentCarMusteri? _m;
    protected override string EkranBaslik => _m is null ? "Yeni Müşteri" : "Müşteri Düzelt";

    private readonly TextBox _adSoyad = TanimUi.Kutu(600);
    private readonly TextBox _tcKimlikNo = TanimUi.Kutu(140);
    private readonly TextBox _pasaportNo = TanimUi.Kutu(220);
    private readonly TextBox _uyruk = TanimUi.Kutu(140);
    /// <summary>
    /// With ShowCheckBox, an unchecked picker stands for no birth date, and Kaydet turns that into
    /// null; the licence date picker works the same way.
    /// </summary>
    private readonly DateTimePicker _dogumTarihi = new()
    {
        Format = DateTimePickerFormat.Short, Width = 220,
        Font = new Font("Segoe UI", 10), Checked = false, ShowCheckBox = true
    };
    private readonly TextBox _telefon = TanimUi.Kutu(140);
    private readonly TextBox _email = TanimUi.Kutu(220);
    private readonly TextBox _adres = TanimUi.Kutu(600);
    private readonly TextBox _ehliyetNo = TanimUi.Kutu(140);
    private readonly TextBox _ehliyetSinifi = TanimUi.Kutu(220);
    private readonly DateTimePicker _ehliyetTarihi = new()
    {
        Format = DateTimePickerFormat.Short, Width = 140,
        Font = new Font("Segoe UI", 10), Checked = false, ShowCheckBox = true
    };
    private readonly ComboBox _cariHesap = TanimUi.Combo(220);
    private readonly TextBox _notlar = TanimUi.Kutu(600);

    public RentCarMusteriKartForm(RentCarMusteri? m)
    {
        _m = m;
        ClientSize = new Size(760, 460);
    }

    protected override Control Govde()
    {
        // Rows are 36 pixels apart starting at 26, so row 0 sits at y 26 and row 7 at y 278. Left
        // labels start at x 20 with inputs at 140, right labels at 430 with inputs at 520.
        int R(int row) => 26 + row * 36;

        var grp = new GroupBox
        {
            Dock = DockStyle.Top, Text = "Müşteri Bilgileri",
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Padding = new Padding(10), BackColor = UiTema.Panel,
            Controls = { Etiket("Ad Soyad", 20, R(0)) }
        };
        Yerlestir(grp, _adSoyad, 140, R(0));
        grp.Controls.Add(Etiket("TC Kimlik No", 20, R(1)));
        Yerlestir(grp, _tcKimlikNo, 140, R(1));
        grp.Controls.Add(Etiket("Pasaport No", 430, R(1)));
        Yerlestir(grp, _pasaportNo, 520, R(1));
        grp.Controls.Add(Etiket("Uyruk", 20, R(2)));
        Yerlestir(grp, _uyruk, 140, R(2));
        grp.Controls.Add(Etiket("Doğum Tarihi", 430, R(2)));
        Yerlestir(grp, _dogumTarihi, 520, R(2));
        grp.Controls.Add(Etiket("Telefon", 20, R(3)));
        Yerlestir(grp, _telefon, 140, R(3));
        grp.Controls.Add(Etiket("E-Posta", 430, R(3)));
        Yerlestir(grp, _email, 520, R(3));
        grp.Controls.Add(Etiket("Adres", 20, R(4)));
        Yerlestir(grp, _adres, 140, R(4));
        grp.Controls.Add(Etiket("Ehliyet No", 20, R(5)));
        Yerlestir(grp, _ehliyetNo, 140, R(5));
        grp.Controls.Add(Etiket("Ehliyet Sınıfı", 430, R(5)));
        Yerlestir(grp, _ehliyetSinifi, 520, R(5));
        grp.Controls.Add(Etiket("Ehliyet Tarihi", 20, R(6)));
        Yerlestir(grp, _ehliyetTarihi, 140, R(6));
        grp.Controls.Add(Etiket("Cari Hesap", 430, R(6)));
        Yerlestir(grp, _cariHesap, 520, R(6));
        grp.Controls.Add(Etiket("Notlar", 20, R(7)));
        Yerlestir(grp, _notlar, 140, R(7));

        return grp;
    }

    protected override void Yukle()
    {
        // The id 0 entry marks a customer without an account. Selecting it first means a new
        // customer, or one whose CariId matches no listed account, stays on it.
        _cariHesap.Items.Add(new HesapOgesi(0, "(Cari yok — bireysel müşteri)"));
        foreach (var h in TurLookupServis.Hesaplar())
            _cariHesap.Items.Add(new HesapOgesi(h.Id, h.ToString()));
        _cariHesap.SelectedIndex = 0;

        if (_m is null) return;
        _adSoyad.Text = _m.AdSoyad;
        _tcKimlikNo.Text = _m.TcKimlikNo;
        _pasaportNo.Text = _m.PasaportNo;
        _uyruk.Text = _m.Uyruk;
        _telefon.Text = _m.Telefon;
        _email.Text = _m.Email;
        _adres.Text = _m.Adres;
        _ehliyetNo.Text = _m.EhliyetNo;
        _ehliyetSinifi.Text = _m.EhliyetSinifi;
        _notlar.Text = _m.Notlar;
        // A picker is checked only when the stored date has a value, so a missing date stays
        // unchecked.
        if (_m.DogumTarihi is DateTime dt)
        {
            _dogumTarihi.Checked = true;
            _dogumTarihi.Value = dt;
        }
        if (_m.EhliyetTarihi is DateTime ht)
        {
            _ehliyetTarihi.Checked = true;
            _ehliyetTarihi.Value = ht;
        }
        // Matches by id; without a match the placeholder chosen above stays selected.
        foreach (HesapOgesi h in _cariHesap.Items)
            if (h.Id == _m.CariId) { _cariHesap.SelectedItem = h; break; }
    }

    protected override bool Kaydet()
    {
        // The name is checked after trimming, so a name of only spaces is rejected.
        var adSoyad = _adSoyad.Text.Trim();
        if (adSoyad.Length == 0)
        {
            Uyar("Ad Soyad boş olamaz.", _adSoyad);
            return false;
        }
        var tcKimlik = _tcKimlikNo.Text.Trim();
        var pasaport = _pasaportNo.Text.Trim();
        // At least one identity number is required, and the warning is tied to the TC Kimlik box.
        if (tcKimlik.Length == 0 && pasaport.Length == 0)
        {
            Uyar("TC Kimlik No ya da Pasaport No giriniz.", _tcKimlikNo);
            return false;
        }
        // No selection and the placeholder both give 0.
        var cariId = (_cariHesap.SelectedItem as HesapOgesi)?.Id ?? 0;
        // .Date drops the time of day the picker carries, so only the calendar date is saved.
        DateTime? dogum = _dogumTarihi.Checked ? _dogumTarihi.Value.Date : null;
        DateTime? ehTarih = _ehliyetTarihi.Checked ? _ehliyetTarihi.Value.Date : null;
        try
        {
            // Id 0 is sent for a new customer, the stored id otherwise.
            RentCarMusteriServis.MusteriKaydet(
                _m?.Id ?? 0, adSoyad, _tcKimlikNo.Text, _pasaportNo.Text, _uyruk.Text, dogum,
                _telefon.Text, _email.Text, _adres.Text, _ehliyetNo.Text,
                _ehliyetSinifi.Text, ehTarih, cariId, _notlar.Text);
        }
        catch (Exception ex)
        {
            // Any exception from the service is shown with its message, and false is returned so
            // the save is not reported as done.
            Uyar(ex.Message, _adSoyad);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Labels sit 4 pixels below their row so their text lines up with the taller inputs beside
    /// them.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5F), Location = new Point(x, y + 4)
    };

    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    /// <summary>
    /// Combo item: ToString returns Ad so the list shows the account text, while Id carries the
    /// value saved as CariId.
    /// </summary>
    private sealed record HesapOgesi(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
