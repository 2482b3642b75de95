/*
 * Records by hand an account's reply to a balance reconciliation. Govde lays out our balance,
 * three reply choices, the responder's name, a counter balance and a note. Yukle fills these from
 * the MutabakatDetay, and Kaydet checks the input and hands a status code (1 agreed, 2 not agreed,
 * 0 no reply) to MutabakatServis.ElleCevap.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Carinin mutabakat cevabını elle girme (telefon, kağıt, mail ile gelen cevap).</summary>
public sealed class MutabakatCevapDialog : BaseKartForm
{
    private readonly MutabakatDetay _d;
    private readonly RadioButton _mutabik = new() { Text = "Mutabıkız", AutoSize = true };
    private readonly RadioButton _degil = new() { Text = "Mutabık değiliz", AutoSize = true };
    private readonly RadioButton _cevapsiz = new() { Text = "Cevapsız (cevabı sil)", AutoSize = true };
    private readonly TextBox _adSoyad = TanimUi.Kutu(280), _karsi = TanimUi.Kutu(140), _aciklama = TanimUi.Kutu(420);

    protected override string EkranBaslik => "Mutabakat Cevabı — " + _d.Ad;

    public MutabakatCevapDialog(MutabakatDetay d)
    {
        _d = d;
        ClientSize = new Size(640, 380);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        var bakiye = new Label { AutoSize = true, ForeColor = UiTema.Metin, Text = $"{_d.MutlakBakiye:N2} {_d.Doviz} {_d.YonMetni}" };
        var secim = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Height = 28 };
        secim.Controls.AddRange(new Control[] { _mutabik, _degil, _cevapsiz });
        TanimUi.Satir(p, "Bakiyemiz", bakiye, 0);
        TanimUi.Satir(p, "Cevap", secim, 1);
        TanimUi.Satir(p, "Cevaplayan", _adSoyad, 2);
        TanimUi.Satir(p, "Karşı Bakiye", _karsi, 3);
        TanimUi.Satir(p, "Açıklama", _aciklama, 4);
        return p;
    }

    /// <summary>
    /// Any stored status other than 1 or 2 selects the "no reply" option.
    /// </summary>
    protected override void Yukle()
    {
        (_d.CevapDurum switch { 1 => _mutabik, 2 => _degil, _ => _cevapsiz }).Checked = true;
        // If no responder name has been stored yet, the account's authorised person is offered
        // instead.
        _adSoyad.Text = _d.CevapAdSoyad.Length > 0 ? _d.CevapAdSoyad : _d.Yetkili;
        // The format "0.##" drops trailing zeros, so a stored 1250.50 is shown with one decimal
        // digit.
        _karsi.Text = _d.CevapKarsiBakiye?.ToString("0.##", Tr) ?? "";
        _aciklama.Text = _d.CevapAciklama;
        _degil.CheckedChanged += (_, _) => _karsi.Enabled = _degil.Checked;
        _karsi.Enabled = _degil.Checked;
    }

    protected override bool Kaydet()
    {
        int durum = _mutabik.Checked ? 1 : _degil.Checked ? 2 : 0;
        decimal? karsi = null;
        // A counter balance is read only for "not agreed"; an empty box, or any other status,
        // stores null.
        if (durum == 2 && _karsi.Text.Trim().Length > 0)
        {
            // Dots are changed to commas before parsing with Tr, so a dot typed as the decimal
            // mark is not lost.
            if (!decimal.TryParse(_karsi.Text.Replace('.', ',').Trim(), NumberStyles.Any, Tr, out decimal k)) { Uyar("Karşı bakiye sayı olmalı.", _karsi); return false; }
            karsi = k;
        }
        // A responder name is required unless the reply is being cleared.
        if (durum != 0 && _adSoyad.Text.Trim().Length == 0) { Uyar("Cevaplayanın adını girin.", _adSoyad); return false; }
        MutabakatServis.ElleCevap(_d, durum, _adSoyad.Text.Trim(), _aciklama.Text.Trim(), karsi);
        return true;
    }
}
