/*
 * Edits one pitch definition in a card form: Yukle copies an existing record into the inputs,
 * Govde lays them out with an explanatory note, and Kaydet checks the name and hourly fee before
 * handing a new SahaTanim to HaliSahaServis.SahaKaydet. A null record means a new pitch, which
 * switches the title to "Yeni Saha" and saves with Id 0 and no KiraStokId.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.HaliSaha;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Saha tanım kartı — Kodu/Adı/Ücret/Sıra + TamSaat toggle. Tam sayfa kart + OdemeTipiKartForm kalıbı.</summary>
public sealed class SahaKartForm : BaseKartForm
{
    private readonly SahaTanim? _s;
    protected override string EkranBaslik => _s == null ? "Yeni Saha" : "Saha Düzelt";

    private readonly TextBox _kodu = TanimUi.Kutu(160);
    private readonly TextBox _adi = TanimUi.Kutu(380);
    private readonly TextBox _ucret = TanimUi.Kutu(160);
    /// <summary>
    /// The 0–999 range matches the clamp in Yukle, so a stored Sira outside it is shown at the
    /// nearest bound (1200 shows as 999) and is written back that way on save.
    /// </summary>
    private readonly NumericUpDown _sira = new()
    {
        Minimum = 0, Maximum = 999, DecimalPlaces = 0, Width = 120,
        Font = new Font("Segoe UI", 10F)
    };
    private readonly CheckBox _tamSaat = new()
    {
        Text = "Yalnız Tam Saat Rezervasyon (18:00-19:00 gibi — 18:30 kabul edilmez)",
        AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F)
    };

    public SahaKartForm(SahaTanim? s)
    {
        _s = s;
        ClientSize = new Size(620, 430);
    }

    protected override Control Govde()
    {
        var over = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(over, "Saha Kodu", _kodu, 0);
        TanimUi.Satir(over, "Saha Adı", _adi, 1);
        TanimUi.Satir(over, "Saatlik Ücret", _ucret, 2);
        TanimUi.Satir(over, "Sıra", _sira, 3);
        over.Controls.Add(new Label
        {
            Text = "Saatlik Ücret: hesap kapanışında rezervasyon süresi (saat) × bu tutar, saha\n" +
                   "kirası satırı olarak satışa eklenir (STOK: KODU='SAHA_KIRA' — yoksa ilk hesap\n" +
                   "kapanışında otomatik oluşturulur).",
            AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5F), Location = new Point(150, 188)
        });
        // Sits below the help label placed at y 188, whose three lines need the space in between.
        _tamSaat.Location = new Point(150, 244);
        over.Controls.Add(_tamSaat);
        return over;
    }

    protected override void Yukle()
    {
        if (_s == null) return;
        _kodu.Text = _s.Kodu;
        _adi.Text = _s.Adi;
        // The "0.##" format drops trailing zeros, so 150.50 shows as 150.5 and 150.00 as 150.
        // Kaydet reads it back with decimal.TryParse in the same current culture.
        _ucret.Text = _s.SaatlikUcret.ToString("0.##");
        _sira.Value = Math.Clamp(_s.Sira, 0, 999);
        _tamSaat.Checked = _s.TamSaatZorunlu;
    }

    protected override bool Kaydet()
    {
        // Only the name is required; an empty code is saved as an empty string.
        var adi = _adi.Text.Trim();
        if (adi.Length == 0) { Uyar("Saha adı boş olamaz.", _adi); return false; }
        // Zero is accepted as a fee; unparsable text and negative values stop the save.
        if (!decimal.TryParse(_ucret.Text.Trim(), out var ucret) || ucret < 0)
        { Uyar("Saatlik ücret geçerli bir sayı olmalı.", _ucret); return false; }

        HaliSahaServis.SahaKaydet(new SahaTanim
        {
            Id = _s?.Id ?? 0,
            Kodu = _kodu.Text.Trim(),
            Adi = adi,
            SaatlikUcret = ucret,
            KiraStokId = _s?.KiraStokId, // mevcut bağı koru
            Sira = (int)_sira.Value,
            TamSaatZorunlu = _tamSaat.Checked
        });
        // True tells BaseKartForm the save went through; each false return follows a warning on
        // the offending field.
        return true;
    }
}
