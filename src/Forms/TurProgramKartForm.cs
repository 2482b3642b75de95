/*
 * Shows a dialog for creating or editing one tour program: Govde lays the fields out in two
 * columns, Yukle fills the lists and copies the record in, and Kaydet validates the input and
 * passes it to TurProgramServis.ProgramKaydet. A null program means a new record, which sets the
 * title, the defaults in Yukle and the Id 0 sent on save.
 */
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

public sealed class TurProgramKartForm : BaseKartForm
{
    private readonly TurProgram? _p;
    protected override string EkranBaslik => _p is null ? "Yeni Tur Programı" : "Tur Programı Düzelt";

    private readonly TextBox _programKodu = TanimUi.Kutu(140);
    private readonly TextBox _programAdi = TanimUi.Kutu(220);
    private readonly TextBox _acentaFiyati = TanimUi.Kutu(140);
    private readonly TextBox _acentaCck = TanimUi.Kutu(220);
    private readonly TextBox _munferitFiyati = TanimUi.Kutu(140);
    private readonly TextBox _munferitCck = TanimUi.Kutu(220);
    private readonly ComboBox _dvz = TanimUi.Combo(140);
    private readonly ComboBox _zamanTuru = TanimUi.Combo(220);
    private readonly DateTimePicker _baslamaSaati = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 140, Font = new Font("Segoe UI", 10) };
    private readonly ComboBox _gelirHesap = TanimUi.Combo(600);

    public TurProgramKartForm(TurProgram? p)
    {
        _p = p;
        ClientSize = new Size(760, 380);
    }

    protected override Control Govde()
    {
        // Rows are 36 pixels apart starting at 26, so row 0 sits at y 26 and the account row 5 at
        // y 206; labels go at x 20 and 430, and their controls at x 140 and 520.
        int Y(int r) => 26 + r * 36;
        var grp = new GroupBox { Dock = DockStyle.Top, Text = "Program Bilgileri", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Padding = new Padding(10), BackColor = UiTema.Panel,
            Controls = { Etiket("Program Kodu", 20, Y(0)) } };
        Yerlestir(grp, _programKodu, 140, Y(0));
        grp.Controls.Add(Etiket("Program Adı", 430, Y(0)));
        Yerlestir(grp, _programAdi, 520, Y(0));
        grp.Controls.Add(Etiket("Acenta Fiyatı", 20, Y(1)));
        Yerlestir(grp, _acentaFiyati, 140, Y(1));
        grp.Controls.Add(Etiket("Acenta Çck Fiyatı", 430, Y(1)));
        Yerlestir(grp, _acentaCck, 520, Y(1));
        grp.Controls.Add(Etiket("Münferit Fiyatı", 20, Y(2)));
        Yerlestir(grp, _munferitFiyati, 140, Y(2));
        grp.Controls.Add(Etiket("Münferit Çck Fiyatı", 430, Y(2)));
        Yerlestir(grp, _munferitCck, 520, Y(2));
        grp.Controls.Add(Etiket("Döviz", 20, Y(3)));
        Yerlestir(grp, _dvz, 140, Y(3));
        grp.Controls.Add(Etiket("Zaman Türü", 430, Y(3)));
        Yerlestir(grp, _zamanTuru, 520, Y(3));
        grp.Controls.Add(Etiket("Başlama Saati", 20, Y(4)));
        Yerlestir(grp, _baslamaSaati, 140, Y(4));
        grp.Controls.Add(Etiket("Gelir Hesabı", 20, Y(5)));
        Yerlestir(grp, _gelirHesap, 140, Y(5));
        return grp;
    }

    /// <summary>
    /// Labels sit 4 pixels below the row's y so their text lines up with the taller input beside
    /// them.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f), Location = new Point(x, y + 4) };

    // Aynı panele iki satır alanı: Y konumu kontrolün dışında hesaplanır.
    private static void Yerlestir(Control kap, Control c, int x, int y) { c.Location = new Point(x, y); kap.Controls.Add(c); }

    protected override void Yukle()
    {
        _dvz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _zamanTuru.Items.AddRange(new object[] { "SABAH", "ÖĞLEN", "AKŞAM" });
        // The Id 0 entry comes first so index 0 means no income account; Kaydet reads that 0 back,
        // as it does for an empty selection.
        _gelirHesap.Items.Add(new TurLookupServis.HesapOgesi(0, "", "(Hesap yok)"));
        foreach (var h in TurLookupServis.Hesaplar()) _gelirHesap.Items.Add(h);

        // A new program gets the first currency and time type, no account and zero prices, while
        // the code box stays empty.
        if (_p is null)
        {
            _dvz.SelectedIndex = 0;
            _zamanTuru.SelectedIndex = 0;
            _gelirHesap.SelectedIndex = 0;
            _acentaFiyati.Text = "0";
            _acentaCck.Text = "0";
            _munferitFiyati.Text = "0";
            _munferitCck.Text = "0";
            return;
        }

        _programKodu.Text = _p.ProgramKodu;
        _programAdi.Text = _p.ProgramAdi;
        // At most two decimals are shown, so 12.50 becomes "12.5", and Kaydet parses this text
        // back.
        _acentaFiyati.Text = _p.AcentaFiyati.ToString("0.##");
        _acentaCck.Text = _p.AcentaCckFiyati.ToString("0.##");
        _munferitFiyati.Text = _p.MunferitFiyati.ToString("0.##");
        _munferitCck.Text = _p.MunferitCckFiyati.ToString("0.##");
        // Without a stored start time the picker keeps its own value, which Kaydet still sends.
        if (_p.BaslamaSaati.HasValue) _baslamaSaati.Value = DateTime.Today.Add(_p.BaslamaSaati.Value);
        // A currency or time type missing from the fixed lists falls back to the first entry.
        int d = _dvz.Items.IndexOf(_p.Dvz);
        _dvz.SelectedIndex = d >= 0 ? d : 0;
        int z = _zamanTuru.Items.IndexOf(_p.ZamanTuru);
        _zamanTuru.SelectedIndex = z >= 0 ? z : 0;
        // If no account Id matches, nothing is selected and the next line picks the placeholder.
        foreach (TurLookupServis.HesapOgesi h in _gelirHesap.Items)
            if (h.Id == _p.GelirHesapId) { _gelirHesap.SelectedItem = h; break; }
        if (_gelirHesap.SelectedItem is null) _gelirHesap.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        string ad = _programAdi.Text.Trim();
        if (ad.Length == 0) { Uyar("Program adı boş olamaz.", _programAdi); return false; }
        // Prices parse in the current culture; zero passes, while negative or unparsable text
        // stops at the first bad field, checked in this order rather than screen order.
        if (!decimal.TryParse(_acentaFiyati.Text.Trim(), out decimal af) || af < 0) { Uyar("Acenta fiyatı geçersiz.", _acentaFiyati); return false; }
        if (!decimal.TryParse(_munferitFiyati.Text.Trim(), out decimal mf) || mf < 0) { Uyar("Münferit fiyatı geçersiz.", _munferitFiyati); return false; }
        if (!decimal.TryParse(_acentaCck.Text.Trim(), out decimal ac) || ac < 0) { Uyar("Acenta çocuk fiyatı geçersiz.", _acentaCck); return false; }
        if (!decimal.TryParse(_munferitCck.Text.Trim(), out decimal mc) || mc < 0) { Uyar("Münferit çocuk fiyatı geçersiz.", _munferitCck); return false; }
        int gelirId = (_gelirHesap.SelectedItem as TurLookupServis.HesapOgesi)?.Id ?? 0;

        try
        {
            // The program code goes untrimmed and unchecked, and currency and time type go as
            // their displayed text.
            TurProgramServis.ProgramKaydet(
                _p?.Id ?? 0,
                _programKodu.Text,
                ad,
                af, mf, ac, mc,
                _dvz.Text,
                _baslamaSaati.Value.TimeOfDay,
                _zamanTuru.Text,
                gelirId);
        }
        catch (Exception ex)
        {
            // Any service error shows its message against the name box, and false reports the save
            // as failed.
            Uyar(ex.Message, _programAdi);
            return false;
        }

        return true;
    }
}
