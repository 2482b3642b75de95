/*
 * Card for adding or editing one counter: its key (TABLENAME), branch number and sequence number,
 * which Kaydet passes to TanimServis.SayacKaydet. The red label under the fields warns that
 * lowering the sequence by hand produces duplicate invoice numbers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Sayaç ekle/düzelt. Sıra No bilerek elle girilebilir; elle düşürmek mükerrer fatura no üretir,
/// bu yüzden kartta uyarı gösterilir.</summary>
public sealed class SayacKartForm : BaseKartForm
{
    /// <summary>
    /// Null for a new counter, which is saved with Id 0; otherwise the record being edited.
    /// </summary>
    private readonly SayacKayit? _s;
    protected override string EkranBaslik => _s is null ? "Yeni Sayaç" : "Sayaç Düzelt";
    private readonly TextBox _tabloAdi = TanimUi.Kutu(400);
    private readonly NumericUpDown _subeId = new() { Size = new(120, 26), Maximum = 99999, Font = new("Segoe UI", 10) };
    private readonly NumericUpDown _sirano = new() { Size = new(160, 26), Maximum = 999999999, Font = new("Segoe UI", 10) };

    public SayacKartForm(SayacKayit? s)
    {
        _s = s;
        this.ClientSize = new(536, 300);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Sayaç Anahtarı (TABLENAME)", _tabloAdi, 0);
        TanimUi.Satir(p, "Şube No", _subeId, 1);
        TanimUi.Satir(p, "Sıra No", _sirano, 2);
        p.Controls.Add(new Label
        {
            Text = "⚠ Sıra no'yu elle düşürmek mükerrer fatura no üretir (GİB reddeder).",
            AutoSize = true,
            ForeColor = UiTema.Tehlike,
            Font = new("Segoe UI", 8.5f, FontStyle.Bold),
            Location = new(150, 146)
        });
        return p;
    }

    protected override void Yukle()
    {
        if (_s is null) return;
        _tabloAdi.Text = _s.TabloAdi;
        // Stored values are clamped to each control's range before they are assigned, so a Sirano
        // of -5 shows as 0.
        _subeId.Value = Math.Clamp(_s.SubeId, 0, (int)_subeId.Maximum);
        _sirano.Value = Math.Clamp(_s.Sirano, 0, (int)_sirano.Maximum);
    }

    protected override bool Kaydet()
    {
        // The decimal control values are cast to int. Both maxima fit within int, so the cast
        // cannot overflow.
        TanimServis.SayacKaydet(_s?.Id ?? 0, _tabloAdi.Text, (int)_subeId.Value, (int)_sirano.Value);
        return true;
    }
}
