/*
 * Shows an add/edit dialog for one service staff record: a null argument means a new record,
 * otherwise the given record is edited. The constructor builds all input controls, Govde lays them
 * out, Yukle copies an existing record into them, and Kaydet validates, builds a new ServisGorevli
 * from the inputs and hands it to TeknikServisServis.GorevliKaydet.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Servis görevlisi ekleme / düzenleme.</summary>
public sealed class ServisGorevliKartForm : BaseKartForm
{
    /// <summary>
    /// Null for a new record; otherwise it supplies the Id and starting values, and it chooses the
    /// title.
    /// </summary>
    private readonly ServisGorevli? _duzelt;
    private readonly TextBox _ad, _gorev, _tel, _tel2, _maas, _prim, _adres, _acik;
    private readonly DateTimePicker _giris, _cikis;

    protected override string EkranBaslik => _duzelt is null ? "Yeni Servis Görevlisi" : "Servis Görevlisi Düzelt";

    public ServisGorevliKartForm(ServisGorevli? duzelt)
    {
        _ad = UretimUi.Kutu(230);
        _gorev = UretimUi.Kutu(230);
        _tel = UretimUi.Kutu(230);
        _tel2 = UretimUi.Kutu(230);
        _maas = UretimUi.Kutu(120);
        _prim = UretimUi.Kutu(120);
        _adres = new TextBox { Size = new Size(560, 48), Multiline = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };
        _acik = new TextBox { Size = new Size(560, 48), Multiline = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };
        // Starting unchecked means "no date"; Kaydet stores null for any picker left unchecked.
        _giris = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130, ShowCheckBox = true, Checked = false };
        _cikis = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 130, ShowCheckBox = true, Checked = false };
        _duzelt = duzelt;
        ClientSize = new Size(720, 420);
    }

    protected override Control Govde()
    {
        // Rows are 36 pixels apart from a 16-pixel top margin, e.g. row 3 sits at 16 + 3*36 = 124.
        int Y(int i) => 16 + i * 36;
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        panel.Controls.Add(UretimUi.Etiket("Ad Soyad", 16, Y(0))); UretimUi.Yerlestir(panel, _ad, 116, Y(0));
        panel.Controls.Add(UretimUi.Etiket("Görevi", 370, Y(0))); UretimUi.Yerlestir(panel, _gorev, 470, Y(0));
        panel.Controls.Add(UretimUi.Etiket("Telefon", 16, Y(1))); UretimUi.Yerlestir(panel, _tel, 116, Y(1));
        panel.Controls.Add(UretimUi.Etiket("Telefon 2", 370, Y(1))); UretimUi.Yerlestir(panel, _tel2, 470, Y(1));
        panel.Controls.Add(UretimUi.Etiket("İşe Giriş", 16, Y(2))); UretimUi.Yerlestir(panel, _giris, 116, Y(2));
        panel.Controls.Add(UretimUi.Etiket("Ayrılış", 370, Y(2))); UretimUi.Yerlestir(panel, _cikis, 470, Y(2));
        panel.Controls.Add(UretimUi.Etiket("Maaş", 16, Y(3))); UretimUi.Yerlestir(panel, _maas, 116, Y(3));
        panel.Controls.Add(UretimUi.Etiket("Prim %", 370, Y(3))); UretimUi.Yerlestir(panel, _prim, 470, Y(3));
        panel.Controls.Add(UretimUi.Etiket("Adres", 16, Y(4))); UretimUi.Yerlestir(panel, _adres, 116, Y(4));
        // Shifted 18 pixels because the 48-pixel-high address box starts at Y(4) = 160 and ends at
        // 208, which would overlap a plain Y(5) = 196; 196 + 18 = 214 clears it.
        panel.Controls.Add(UretimUi.Etiket("Açıklama", 16, Y(5) + 18)); UretimUi.Yerlestir(panel, _acik, 116, Y(5) + 18);
        return panel;
    }

    protected override void Yukle()
    {
        // New records keep the blank controls and unchecked date pickers.
        if (_duzelt is null) return;
        _ad.Text = _duzelt.AdSoyad;
        _gorev.Text = _duzelt.Gorevi;
        _tel.Text = _duzelt.Telefon;
        _tel2.Text = _duzelt.Telefon2;
        _adres.Text = _duzelt.Adresi;
        _acik.Text = _duzelt.Aciklama;
        // "0.##" drops trailing zeros and keeps at most two decimals, so 1500.00 shows as "1500".
        _maas.Text = _duzelt.Maas.ToString("0.##", Tr);
        _prim.Text = _duzelt.PrimOran.ToString("0.##", Tr);
        // A picker is ticked only when the record has a date, so a missing date round-trips as
        // null.
        if (_duzelt.IseGiris is { } g) { _giris.Value = g; _giris.Checked = true; }
        if (_duzelt.IstenAyrilis is { } c) { _cikis.Value = c; _cikis.Checked = true; }
    }

    protected override bool Kaydet()
    {
        // A name made only of spaces is rejected, but the untrimmed text is what gets saved.
        if (_ad.Text.Trim().Length == 0) { Uyar("Ad soyad girin.", _ad); return false; }
        // The result Sayi returns is ignored; maas and prim hold whatever value Sayi writes to
        // them.
        UretimUi.Sayi(_maas.Text, out var maas);
        UretimUi.Sayi(_prim.Text, out var prim);
        var g = new ServisGorevli
        {
            Id = _duzelt?.Id ?? 0, AdSoyad = _ad.Text, Gorevi = _gorev.Text, Telefon = _tel.Text, Telefon2 = _tel2.Text,
            Adresi = _adres.Text, Aciklama = _acik.Text, Maas = maas, PrimOran = prim,
            IseGiris = _giris.Checked ? _giris.Value.Date : null,
            IstenAyrilis = _cikis.Checked ? _cikis.Value.Date : null
        };
        TeknikServisServis.GorevliKaydet(g);
        return true;
    }
}
