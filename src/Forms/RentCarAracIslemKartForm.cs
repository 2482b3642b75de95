/*
 * Provides the dialog for adding or editing a cost or income entry on a rental vehicle. Yukle
 * fills the vehicle, type, category and account lists, then either sets defaults (when no entry
 * was passed in) or copies the passed entry's values into the controls. Kaydet checks the vehicle,
 * amount and category, then sends the values to RentCarAracIslemServis.IslemKaydet. It returns
 * false after any warning or service exception and true once the save call returns.
 */
namespace ElmeMex.Masaustu.Forms;

public sealed class RentCarAracIslemKartForm : BaseKartForm
{
    protected override string EkranBaslik => _i is null ? "Yeni Araç İşlemi" : "Araç İşlemi Düzelt";

    /// <summary>
    /// The entry being edited, or null when adding; the title, the defaults in Yukle and the id
    /// sent by Kaydet all depend on it.
    /// </summary>
    private readonly ElmeMex.Masaustu.RentCar.RentCarAracIslem? _i;

    private readonly ComboBox _arac = TanimUi.Combo(320);
    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Width = 140, Font = new Font("Segoe UI", 10F) };
    private readonly ComboBox _tip = TanimUi.Combo(220);
    private readonly ComboBox _kategori = TanimUi.Combo(320);
    private readonly TextBox _tutar = TanimUi.Kutu(140);
    private readonly TextBox _aciklama = TanimUi.Kutu(600);
    private readonly ComboBox _hesap = TanimUi.Combo(600);

    /// <summary>
    /// Plaka holds whatever display text is passed in; Yukle passes plate plus vehicle name, and
    /// ToString shows that text in the combo.
    /// </summary>
    private sealed record AracOgesi(int Id, string Plaka) { public override string ToString() => Plaka; }

    public RentCarAracIslemKartForm(ElmeMex.Masaustu.RentCar.RentCarAracIslem? i)
    {
        _i = i;
        ClientSize = new Size(760, 340);
    }

    protected override Control Govde()
    {
        // Each row is 36 pixels below the one before it, starting at 26, so row 2 sits at 98.
        int Y(int r) => 26 + r * 36;
        var panel = new GroupBox
        {
            Dock = DockStyle.Fill, Text = "İşlem Bilgileri",
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Padding = new Padding(10), BackColor = UiTema.Panel,
            Controls = { Etiket("Araç", 20, Y(0)) }
        };
        Yerlestir(panel, _arac, 140, Y(0));
        panel.Controls.Add(Etiket("Tarih", 430, Y(0)));
        Yerlestir(panel, _tarih, 520, Y(0));
        panel.Controls.Add(Etiket("Tip", 20, Y(1)));
        Yerlestir(panel, _tip, 140, Y(1));
        panel.Controls.Add(Etiket("Kategori", 430, Y(1)));
        Yerlestir(panel, _kategori, 520, Y(1));
        panel.Controls.Add(Etiket("Tutar", 20, Y(2)));
        Yerlestir(panel, _tutar, 140, Y(2));
        panel.Controls.Add(Etiket("Açıklama", 20, Y(3)));
        Yerlestir(panel, _aciklama, 140, Y(3));
        panel.Controls.Add(Etiket("Hesap", 20, Y(4)));
        Yerlestir(panel, _hesap, 140, Y(4));
        return panel;
    }

    protected override void Yukle()
    {
        // Only active vehicles are listed, so an entry tied to an inactive vehicle opens with no
        // vehicle selected.
        foreach (var a in ElmeMex.Masaustu.RentCar.RentCarAracServis.Araclar(ElmeMex.Masaustu.Common.KayitDurum.Aktif))
            _arac.Items.Add(new AracOgesi(a.Id, a.Plaka + " — " + a.AracAdi));
        _tip.Items.AddRange(new object[] { "Gider", "Gelir" });
        _kategori.Items.AddRange(new object[] { "Yakıt", "Bakım", "Sigorta", "Vergi", "Kira Geliri", "Diğer" });
        // An Id 0 placeholder comes first, so index 0 always means no account and is the fallback
        // in both branches below.
        _hesap.Items.Add(new ElmeMex.Masaustu.Tur.TurLookupServis.HesapOgesi(0, "", "(Hesap yok)"));
        foreach (var h in ElmeMex.Masaustu.Tur.TurLookupServis.Hesaplar()) _hesap.Items.Add(h);

        if (_i is null)
        {
            if (_arac.Items.Count > 0) _arac.SelectedIndex = 0;
            _tarih.Value = DateTime.Today;
            _tip.SelectedIndex = 0;
            _kategori.SelectedIndex = 0;
            _hesap.SelectedIndex = 0;
            _tutar.Text = "0";
            return;
        }
        _tarih.Value = _i.Tarih;
        // Any GelirMi value other than false selects index 1 (Gelir); false selects index 0
        // (Gider).
        _tip.SelectedIndex = _i.GelirMi != false ? 1 : 0;
        _tutar.Text = _i.Tutar.ToString("0.##");
        _aciklama.Text = _i.Aciklama;
        foreach (AracOgesi a in _arac.Items) if (a.Id == _i.AracId) { _arac.SelectedItem = a; break; }
        int ki = _kategori.Items.IndexOf(_i.Kategori);
        // A stored category not in the fixed list falls back to the last item, Diğer.
        _kategori.SelectedIndex = ki >= 0 ? ki : (_kategori.Items.Count > 0 ? _kategori.Items.Count - 1 : -1);
        foreach (ElmeMex.Masaustu.Tur.TurLookupServis.HesapOgesi h in _hesap.Items)
            if (h.Id == _i.HesapId) { _hesap.SelectedItem = h; break; }
        // If the stored account id is not among the loaded accounts, the placeholder is selected
        // instead.
        if (_hesap.SelectedItem is null) _hesap.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        if (_arac.SelectedItem is not AracOgesi ao)
        { Uyar("Araç seçiniz.", _arac); return false; }
        // Zero, negative or unparsable amounts are rejected; parsing uses the current culture.
        if (!decimal.TryParse(_tutar.Text.Trim(), out var tutar) || tutar <= 0)
        { Uyar("Tutar geçersiz.", _tutar); return false; }
        // The combo's Text is read rather than its selected item, so any non-blank text is
        // accepted.
        string kat = _kategori.Text.Trim();
        if (kat.Length == 0) { Uyar("Kategori seçiniz.", _kategori); return false; }
        // No selection or the placeholder both give account id 0.
        int hesapId = (_hesap.SelectedItem as ElmeMex.Masaustu.Tur.TurLookupServis.HesapOgesi)?.Id ?? 0;

        try
        {
            // Id 0 marks a new entry. Only the date part of the picker is kept, and type index 1
            // is sent as the income flag.
            ElmeMex.Masaustu.RentCar.RentCarAracIslemServis.IslemKaydet(
                _i?.Id ?? 0, ao.Id, _tarih.Value.Date, _tip.SelectedIndex == 1, kat, tutar, _aciklama.Text, hesapId);
        }
        catch (Exception ex) { Uyar(ex.Message, null); return false; }
        return true;
    }

    /// <summary>
    /// The 4-pixel downward offset lines the label text up with the control placed at the same row
    /// y.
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
}
