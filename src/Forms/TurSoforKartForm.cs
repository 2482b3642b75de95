/*
 * Data-entry card for creating or editing a tour driver. When the constructor receives null, the
 * form works in "new" mode; otherwise it edits that driver. Govde lays the inputs out on a fixed
 * two-column grid. Yukle fills the region, town and account lists, then either applies defaults or
 * copies the driver's values in and selects matching list entries by Id. Kaydet validates the
 * code, name and capacity, resolves the selected Ids and hands everything to
 * TurSoforServis.SoforKaydet, passing Id 0 when the driver is new.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tur şoförü kartı — bölge ve belde açılır listeyle seçilir.
/// </summary>
public sealed class TurSoforKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new record; this choice drives the title, the defaults in Yukle and the Id sent
    /// by Kaydet.
    /// </summary>
    private readonly TurSofor? _s;
    protected override string EkranBaslik => _s is null ? "Yeni Tur Şoförü" : "Tur Şoförü Düzelt";

    public TurSoforKartForm(TurSofor? s)
    {
        _s = s;
        ClientSize = new Size(760, 520);
    }

    private readonly TextBox _kodu = TanimUi.Kutu(140);
    private readonly TextBox _adiSoyadi = TanimUi.Kutu(220);
    private readonly TextBox _cepTel = TanimUi.Kutu(140);
    private readonly TextBox _tel = TanimUi.Kutu(220);
    private readonly TextBox _adres = TanimUi.Kutu(600);
    private readonly TextBox _aracPlaka = TanimUi.Kutu(140);
    private readonly TextBox _aracMarka = TanimUi.Kutu(220);
    private readonly TextBox _aracModel = TanimUi.Kutu(140);
    private readonly TextBox _aracKapasite = TanimUi.Kutu(100);
    private readonly ComboBox _bolge = TanimUi.Combo(140);
    private readonly ComboBox _belde = TanimUi.Combo(220);
    private readonly ComboBox _hesap = TanimUi.Combo(600);
    private readonly TextBox _grup = TanimUi.Kutu(140);
    private readonly CheckBox _calisiyor = new()
    {
        Text = "Çalışıyor",
        Checked = true,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f)
    };
    private readonly TextBox _kullaniciKodu = TanimUi.Kutu(140);
    private readonly TextBox _kullaniciSifre = TanimUi.Kutu(220);
    private readonly TextBox _aciklama = TanimUi.Kutu(600);

    /// <summary>
    /// Labels sit at x 20 or 430 and inputs at x 140 or 520, so each row holds at most two
    /// label/input pairs.
    /// </summary>
    protected override Control Govde()
    {
        const int satirAdim = 36;
        // Row r starts 26 + r·36 pixels down, so row 0 is at 26 and row 9, the last row, is at
        // 350.
        static int Y(int r) => 26 + r * satirAdim;

        var kart = new GroupBox
        {
            Dock = DockStyle.Top,
            Text = "Şoför Bilgileri",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(10),
            BackColor = UiTema.Panel,
            Controls = { Etiket("Şoför Kodu", 20, Y(0)) }
        };
        Yerlestir(kart, _kodu, 140, Y(0));
        kart.Controls.Add(Etiket("Ad Soyad", 430, Y(0)));
        Yerlestir(kart, _adiSoyadi, 520, Y(0));

        kart.Controls.Add(Etiket("Cep Tel", 20, Y(1)));
        Yerlestir(kart, _cepTel, 140, Y(1));
        kart.Controls.Add(Etiket("Telefon", 430, Y(1)));
        Yerlestir(kart, _tel, 520, Y(1));

        kart.Controls.Add(Etiket("Adres", 20, Y(2)));
        Yerlestir(kart, _adres, 140, Y(2));

        kart.Controls.Add(Etiket("Araç Plaka", 20, Y(3)));
        Yerlestir(kart, _aracPlaka, 140, Y(3));
        kart.Controls.Add(Etiket("Araç Marka", 430, Y(3)));
        Yerlestir(kart, _aracMarka, 520, Y(3));

        kart.Controls.Add(Etiket("Araç Model", 20, Y(4)));
        Yerlestir(kart, _aracModel, 140, Y(4));
        kart.Controls.Add(Etiket("Kapasite", 430, Y(4)));
        Yerlestir(kart, _aracKapasite, 520, Y(4));

        kart.Controls.Add(Etiket("Bölge", 20, Y(5)));
        Yerlestir(kart, _bolge, 140, Y(5));
        kart.Controls.Add(Etiket("Belde", 430, Y(5)));
        Yerlestir(kart, _belde, 520, Y(5));

        kart.Controls.Add(Etiket("Hesap", 20, Y(6)));
        Yerlestir(kart, _hesap, 140, Y(6));

        kart.Controls.Add(Etiket("Grup", 20, Y(7)));
        Yerlestir(kart, _grup, 140, Y(7));
        // The 3 px offset lines the checkbox up with the text boxes in the same row, much as
        // labels get 4 px in Etiket.
        _calisiyor.Location = new Point(430, Y(7) + 3);
        kart.Controls.Add(_calisiyor);

        kart.Controls.Add(Etiket("Kul. Kodu", 20, Y(8)));
        Yerlestir(kart, _kullaniciKodu, 140, Y(8));
        kart.Controls.Add(Etiket("Kul. Şifre", 430, Y(8)));
        Yerlestir(kart, _kullaniciSifre, 520, Y(8));

        kart.Controls.Add(Etiket("Açıklama", 20, Y(9)));
        Yerlestir(kart, _aciklama, 140, Y(9));
        return kart;
    }

    /// <summary>
    /// The lists must be filled before any selection below, because selection searches the items
    /// already added.
    /// </summary>
    protected override void Yukle()
    {
        foreach (var b in TurBolgeServis.Bolgeler(KayitDurum.Aktif))
            _bolge.Items.Add(new BolgeOgesi(b.Id, b.Bolge));

        foreach (var d in TurBeldeServis.Beldeler(KayitDurum.Aktif))
            _belde.Items.Add(new BeldeOgesi(d.Id, d.BeldeAdi));

        // The placeholder with Id 0 is always item 0, which lets "no account" be selected and
        // saved as Id 0.
        _hesap.Items.Add(new TurLookupServis.HesapOgesi(0, "", "(Hesap yok)"));
        foreach (var h in TurLookupServis.Hesaplar())
            _hesap.Items.Add(h);

        // For a new driver, the first region and town are preselected only if the lists are
        // non-empty, and capacity starts at "0" so it passes the check in Kaydet.
        if (_s is null)
        {
            if (_bolge.Items.Count > 0) _bolge.SelectedIndex = 0;
            if (_belde.Items.Count > 0) _belde.SelectedIndex = 0;
            _hesap.SelectedIndex = 0;
            _aracKapasite.Text = "0";
            return;
        }

        _kodu.Text = _s.Kodu;
        _adiSoyadi.Text = _s.AdiSoyadi;
        _cepTel.Text = _s.CepTel;
        _tel.Text = _s.Tel;
        _adres.Text = _s.Adres;
        _aracPlaka.Text = _s.AracPlaka;
        _aracMarka.Text = _s.AracMarka;
        _aracModel.Text = _s.AracModel;
        _aracKapasite.Text = _s.AracKapasite.ToString();
        _grup.Text = _s.Grup;
        _calisiyor.Checked = _s.Calisiyor;
        _kullaniciKodu.Text = _s.KullaniciKodu;
        _kullaniciSifre.Text = _s.KullaniciSifre;
        _aciklama.Text = _s.Aciklama;

        // The direct cast works because only BolgeOgesi items are added to this list. The loop
        // stops at the first item whose Id matches.
        foreach (BolgeOgesi item in _bolge.Items)
        {
            if (item.Id == _s.BolgeId)
            {
                _bolge.SelectedItem = item;
                break;
            }
        }

        foreach (BeldeOgesi item in _belde.Items)
        {
            if (item.Id == _s.BeldeId)
            {
                _belde.SelectedItem = item;
                break;
            }
        }

        foreach (TurLookupServis.HesapOgesi item in _hesap.Items)
        {
            if (item.Id == _s.HesapId)
            {
                _hesap.SelectedItem = item;
                break;
            }
        }

        // If the stored Id is not among the active items loaded above, the first item is selected
        // instead, so saving the form would change the stored value.
        if (_bolge.SelectedItem is null && _bolge.Items.Count > 0) _bolge.SelectedIndex = 0;
        if (_belde.SelectedItem is null && _belde.Items.Count > 0) _belde.SelectedIndex = 0;
        // This fallback picks the "(Hesap yok)" placeholder, which always exists.
        if (_hesap.SelectedItem is null) _hesap.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        // Code and name are trimmed before checking and saving. The other text fields are sent
        // exactly as typed.
        var kodu = _kodu.Text.Trim();
        if (kodu.Length == 0)
        {
            Uyar("Şoför kodu boş olamaz.", _kodu);
            return false;
        }

        var adi = _adiSoyadi.Text.Trim();
        if (adi.Length == 0)
        {
            Uyar("Ad Soyad boş olamaz.", _adiSoyadi);
            return false;
        }
        // The text is trimmed and must parse as a non-negative int: " 12 " gives 12, while "-1" or
        // "abc" show a warning and the method returns false.
        if (!int.TryParse(_aracKapasite.Text.Trim(), out var kapasite) || kapasite < 0)
        {
            Uyar("Kapasite geçersiz.", _aracKapasite);
            return false;
        }

        // Each Id falls back to 0 when nothing is selected, for example when a list is empty.
        var bolgeId = (_bolge.SelectedItem as BolgeOgesi)?.Id ?? 0;
        var beldeId = (_belde.SelectedItem as BeldeOgesi)?.Id ?? 0;
        var hesapId = (_hesap.SelectedItem as TurLookupServis.HesapOgesi)?.Id ?? 0;

        try
        {
            // Id 0 is passed for a new driver, otherwise the edited driver's Id.
            TurSoforServis.SoforKaydet(
                _s?.Id ?? 0,
                kodu,
                adi,
                _adres.Text,
                _tel.Text,
                _cepTel.Text,
                _aracPlaka.Text,
                _aracModel.Text,
                _aracMarka.Text,
                _aciklama.Text,
                kapasite,
                _calisiyor.Checked,
                bolgeId,
                beldeId,
                hesapId,
                _grup.Text,
                _kullaniciKodu.Text,
                _kullaniciSifre.Text);
        }
        catch (Exception ex)
        {
            // Any exception from the save is shown as a warning with focus on the code box, and
            // false is returned instead of true.
            Uyar(ex.Message, _kodu);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The 4 px shift lowers the label text to roughly the baseline of the input placed at the same
    /// row.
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
    /// ToString returns the name so the ComboBox shows Ad while the item keeps Id for selecting and
    /// saving.
    /// </summary>
    private sealed record BolgeOgesi(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }

    private sealed record BeldeOgesi(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
