/*
 * Provides a dialog for creating or editing one price tariff of a tour agency: a program, a date
 * range, person, double, child and extra prices, and a currency. Govde lays the inputs out in a
 * bold group box. Yukle fills the program and currency lists, then either sets defaults or copies
 * in the tariff given to the constructor. Kaydet validates the inputs and hands them to
 * TurAcenteFiyatServis.FiyatKaydet, returning false on any failure.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Fiyat Tarifesi kartı: Kişi, Çift, Çck ve Ek fiyatları ile döviz.</summary>
public sealed class TurAcenteFiyatKartForm : BaseKartForm
{
    private readonly int _acentaId;
    /// <summary>
    /// The tariff being edited, or null for a new one; whether it is null decides the title, the
    /// defaults in Yukle and the id sent on save.
    /// </summary>
    private readonly TurAcenteFiyat? _f;

    protected override string EkranBaslik => _f is null ? "Yeni Fiyat Tarifesi" : "Fiyat Tarifesi Düzelt";
    private readonly ComboBox _program = TanimUi.Combo(w: 320);
    private readonly DateTimePicker _baslangic = new()
    {
        Format = DateTimePickerFormat.Short,
        Width = 140,
        Font = new Font("Segoe UI", 10F)
    };
    private readonly DateTimePicker _bitis = new()
    {
        Format = DateTimePickerFormat.Short,
        Width = 220,
        Font = new Font("Segoe UI", 10F)
    };
    private readonly TextBox _kisiFiyat = TanimUi.Kutu(w: 140);
    private readonly TextBox _dblFiyat = TanimUi.Kutu(w: 220);
    private readonly TextBox _cckFiyat = TanimUi.Kutu(w: 140);
    private readonly TextBox _ekFiyat = TanimUi.Kutu(w: 220);
    private readonly ComboBox _doviz = TanimUi.Combo(w: 140);

    public TurAcenteFiyatKartForm(int acentaId, TurAcenteFiyat? f)
    {
        _acentaId = acentaId;
        _f = f;
        ClientSize = new Size(560, 340);
    }

    protected override Control Govde()
    {
        // Rows are 40 pixels apart starting at 26, so Y(0)=26 and Y(4)=186; Etiket adds 4 more so
        // each label sits slightly lower than the input on its row.
        static int Y(int r) => 26 + r * 40;
        var grup = new GroupBox
        {
            Dock = DockStyle.Top,
            Text = "Fiyat Tarifesi",
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Padding = new Padding(10),
            BackColor = UiTema.Panel,
            Controls = { Etiket("Program", 20, Y(0)) }
        };
        Yerlestir(grup, _program, 140, Y(0));
        grup.Controls.Add(Etiket("Başlangıç", 20, Y(1))); Yerlestir(grup, _baslangic, 140, Y(1));
        grup.Controls.Add(Etiket("Bitiş", 300, Y(1))); Yerlestir(grup, _bitis, 380, Y(1));
        grup.Controls.Add(Etiket("Kişi Fiyatı", 20, Y(2))); Yerlestir(grup, _kisiFiyat, 140, Y(2));
        grup.Controls.Add(Etiket("Çift Fiyatı", 300, Y(2))); Yerlestir(grup, _dblFiyat, 380, Y(2));
        grup.Controls.Add(Etiket("Çck Fiyatı", 20, Y(3))); Yerlestir(grup, _cckFiyat, 140, Y(3));
        grup.Controls.Add(Etiket("Ek Fiyat", 300, Y(3))); Yerlestir(grup, _ekFiyat, 380, Y(3));
        grup.Controls.Add(Etiket("Döviz", 20, Y(4))); Yerlestir(grup, _doviz, 140, Y(4));
        return grup;
    }

    protected override void Yukle()
    {
        // Both combos are filled before any selection is made, because SelectedItem and
        // SelectedIndex can only refer to items already in the list.
        foreach (var p in TurLookupServis.Programlar())
            _program.Items.Add(p);

        _doviz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });

        if (_f is null)
        {
            // The program list may be empty, so index 0 is set only when an item exists; the
            // currency list always has four entries at this point.
            if (_program.Items.Count > 0) _program.SelectedIndex = 0;
            _doviz.SelectedIndex = 0;
            _baslangic.Value = DateTime.Today;
            _bitis.Value = DateTime.Today.AddYears(1);
            _kisiFiyat.Text = "0";
            _dblFiyat.Text = "0";
            _cckFiyat.Text = "0";
            _ekFiyat.Text = "0";
            return;
        }

        // If no program's Id matches, the combo stays unselected and Kaydet later stops with the
        // "Program seçiniz." warning.
        foreach (TurLookupServis.ProgramOgesi p in _program.Items)
            if (p.Id == _f.ProgramId) { _program.SelectedItem = p; break; }
        if (_f.Baslangic.HasValue) _baslangic.Value = _f.Baslangic.Value;
        if (_f.Bitis.HasValue) _bitis.Value = _f.Bitis.Value;
        // Shows at most two decimals in the current culture, e.g. 100 becomes "100" and 12.50
        // becomes "12.5".
        _kisiFiyat.Text = _f.KisiFiyat.ToString("0.##");
        _dblFiyat.Text = _f.DblFiyat.ToString("0.##");
        _cckFiyat.Text = _f.CckFiyat.ToString("0.##");
        _ekFiyat.Text = _f.EkFiyat.ToString("0.##");
        // A stored currency that is not one of the four entries falls back to index 0, which is
        // TL.
        int idx = _doviz.Items.IndexOf(_f.Doviz);
        _doviz.SelectedIndex = idx >= 0 ? idx : 0;
    }

    protected override bool Kaydet()
    {
        // Checks run top to bottom and stop at the first failure, warning on that control and
        // returning false.
        if (_program.SelectedItem is not TurLookupServis.ProgramOgesi program)
        {
            Uyar("Program seçiniz.", _program);
            return false;
        }
        // Parsing uses current-culture rules after trimming; negative values are rejected, while
        // zero, the default for a new tariff, passes.
        if (!decimal.TryParse(_kisiFiyat.Text.Trim(), out decimal kisi) || kisi < 0)
        {
            Uyar("Kişi fiyatı geçersiz.", _kisiFiyat);
            return false;
        }
        if (!decimal.TryParse(_dblFiyat.Text.Trim(), out decimal dbl) || dbl < 0)
        {
            Uyar("Çift fiyatı geçersiz.", _dblFiyat);
            return false;
        }
        if (!decimal.TryParse(_cckFiyat.Text.Trim(), out decimal cck) || cck < 0)
        {
            Uyar("Çocuk fiyatı geçersiz.", _cckFiyat);
            return false;
        }
        if (!decimal.TryParse(_ekFiyat.Text.Trim(), out decimal ek) || ek < 0)
        {
            Uyar("Ek fiyat geçersiz.", _ekFiyat);
            return false;
        }
        try
        {
            // Passes 0 as the id when no tariff was given; both dates are cut to their date part,
            // and the currency is sent as the combo's text.
            TurAcenteFiyatServis.FiyatKaydet(
                _f?.Id ?? 0, _acentaId, program.Id,
                _baslangic.Value.Date, _bitis.Value.Date,
                kisi, dbl, cck, ek, _doviz.Text);
        }
        catch (Exception ex)
        {
            // Any exception from the save is shown with its message, and false is returned.
            Uyar(ex.Message, null);
            return false;
        }
        return true;
    }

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
