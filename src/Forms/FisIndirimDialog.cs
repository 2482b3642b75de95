/*
 * Asks the cashier for a whole-receipt discount, given as a percentage, a fixed amount or a final
 * price, and previews the result as the value is typed. The private constructor builds the form,
 * and Sor shows it modally and returns Sonuc, which holds only the chosen type and the raw entered
 * value. The static Hesapla turns a type and value into net total, discount amount and rate, so
 * the preview and any caller share the same arithmetic. Oku parses the input, Onizle redraws the
 * preview after every edit or type switch, and Uygula checks the value before closing.
 */
using System.Globalization;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Fiş (alt toplam) indirimi: oran (%), tutar (₺) ya da son fiyat (müşterinin ödeyeceği tutar).
/// İndirim oranı 'İndirim Limiti %' ile sınırlanır (0 = sınırsız).
/// </summary>
public sealed class FisIndirimDialog : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// _brut is the subtotal the discount applies to, and _limit is the highest allowed percentage,
    /// where zero or less means no cap.
    /// </summary>
    private readonly decimal _brut, _limit;
    private string _tip;
    private readonly TextBox _deger = new();
    private readonly Label _onizleme = new();
    private readonly Dictionary<string, PosButton> _tipler = new();

    /// <summary>Seçilen tip ve değer; değer 0 ise indirim kaldırılır.</summary>
    public (string Tip, decimal Deger)? Sonuc { get; private set; }

    private FisIndirimDialog(decimal brut, decimal limit, string tip, decimal mevcut, bool aktif)
    {
        _brut = brut; _limit = limit;
        // Any type code other than the three known ones falls back to final price, so _tip always
        // matches a key in _tipler.
        _tip = tip is "oran" or "tutar" or "son" ? tip : "son";
        Text = "Fiş İndirimi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(460, 300);
        Font = new Font("Segoe UI", 10F);
        BackColor = UiTema.Panel;
        // KeyPreview lets the form's KeyDown handler see Enter and Escape even while the value box
        // has focus.
        KeyPreview = true;

        var ust = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTema.Marka };
        ust.Controls.Add(new Label { Text = "F7 — Fiş İndirimi   (Ara toplam " + brut.ToString("N2", Tr) + " ₺)", ForeColor = Color.White, AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(14, 11) });

        var tipSerit = new FlowLayoutPanel { Location = new Point(14, 58), Size = new Size(432, 44), WrapContents = false };
        foreach (var (kod, ad) in new[] { ("oran", "% Oran"), ("tutar", "₺ Tutar"), ("son", "Son Fiyat") })
        {
            var b = new PosButton { Text = ad, Size = new Size(136, 38), Yaricap = 12, Margin = new Padding(0, 0, 8, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
            // Switching type keeps the typed number and reads it the new way: 20 means 20 % of the
            // subtotal as a percentage, 20 ₺ as an amount, and a discount of the subtotal minus 20
            // as a final price.
            b.Click += (_, _) => { _tip = kod; TipBoya(); Onizle(); _deger.Focus(); };
            _tipler[kod] = b;
            tipSerit.Controls.Add(b);
        }

        _deger.Location = new Point(14, 112);
        _deger.Size = new Size(432, 36);
        _deger.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        _deger.TextAlign = HorizontalAlignment.Right;
        // An existing value is shown in Turkish format with at most two decimals; a value of zero
        // or less leaves the box empty.
        _deger.Text = mevcut > 0 ? mevcut.ToString("0.##", Tr) : "";
        _deger.TextChanged += (_, _) => Onizle();

        _onizleme.Location = new Point(14, 156);
        _onizleme.Size = new Size(432, 50);
        _onizleme.Font = new Font("Segoe UI", 10F, FontStyle.Bold);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 70, Padding = new Padding(12) };
        var tamam = new PosButton { Text = "✓ Uygula", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 140, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        tamam.Click += (_, _) => Uygula();
        var geri = new PosButton { Text = "Geri (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 120 };
        geri.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // The remove button is visible only when a discount is already active, and it returns
        // value 0 with the current type.
        var kaldir = new PosButton { Text = "İndirimi Kaldır", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Dock = DockStyle.Left, Width = 150, Visible = aktif };
        kaldir.Click += (_, _) => { Sonuc = (_tip, 0m); DialogResult = DialogResult.OK; Close(); };
        alt.Controls.Add(tamam); alt.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 }); alt.Controls.Add(geri); alt.Controls.Add(kaldir);

        Controls.Add(tipSerit); Controls.Add(_deger); Controls.Add(_onizleme); Controls.Add(alt); Controls.Add(ust);
        KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps Enter from also reaching the text box after Uygula runs.
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Uygula(); }
            else if (e.KeyCode == Keys.Escape) { e.Handled = true; DialogResult = DialogResult.Cancel; Close(); }
        };
        Shown += (_, _) => { _deger.Focus(); _deger.SelectAll(); };
        TipBoya();
        Onizle();
    }

    /// <summary>İndirim sorar; vazgeçilirse null. Değer 0 dönerse çağıran indirimi kaldırır.</summary>
    public static (string, decimal)? Sor(IWin32Window sahip, decimal brut, decimal limit, string tip, decimal mevcut, bool aktif)
    {
        using var d = new FisIndirimDialog(brut, limit, tip, mevcut, aktif);
        // The result is null unless the dialog closed with OK and Sonuc was set; Escape and the
        // back button set Cancel, so they always yield null.
        return d.ShowDialog(sahip) == DialogResult.OK && d.Sonuc is { } s ? (s.Tip, s.Deger) : null;
    }

    /// <summary>
    /// (net toplam, indirim tutarı, uygulanan oran %). İndirim 0 ile ara toplam arasında tutulur;
    /// limit > 0 iken oran limiti geçerse indirim limit oranına indirilir. Örnek: ara toplam 200,
    /// "son" 150 → 50 ₺ (%25); limit 10 ise 20 ₺ (%10), net 180.
    /// </summary>
    public static (decimal NetTop, decimal IndTutar, decimal IndOran) Hesapla(string tip, decimal deger, decimal brut, decimal limit)
    {
        // With no subtotal or no positive value, the untouched subtotal is returned. This check
        // also guarantees brut is nonzero for the division below.
        if (brut <= 0m || deger <= 0m) return (brut, 0m, 0m);
        decimal ind = tip switch
        {
            "oran" => brut * deger / 100m,
            "tutar" => deger,
            "son" => brut - deger,
            _ => 0m,
        };
        // The discount is rounded to kuruş and clamped to the range from 0 to brut. A final price
        // above the subtotal gives a negative discount, which becomes 0, and an amount of 250 on a
        // subtotal of 200 becomes 200.
        ind = Math.Min(Math.Max(decimal.Round(ind, 2, MidpointRounding.AwayFromZero), 0m), brut);
        decimal oran = ind / brut * 100m;
        // Example: a subtotal of 80 with an amount of 30 gives 30 ₺ at a rate of 37.5. With a
        // limit of 20, the discount is recomputed from the limit as 16 ₺, giving a net of 64 at a
        // rate of 20.
        if (limit > 0m && oran > limit)
        {
            oran = limit;
            ind = decimal.Round(brut * limit / 100m, 2, MidpointRounding.AwayFromZero);
        }
        return (brut - ind, ind, decimal.Round(oran, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Turkish format, with a comma as the decimal separator, is tried first; the invariant culture
    /// is used only when Turkish parsing fails.
    /// </summary>
    private static bool Oku(string metin, out decimal deger) =>
        decimal.TryParse(metin.Trim(), NumberStyles.Number, Tr, out deger)
        || decimal.TryParse(metin.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out deger);

    private void TipBoya()
    {
        foreach (var (kod, b) in _tipler)
        {
            bool aktif = kod == _tip;
            // The selected type gets an orange fill with a darker lower tone and white text, and
            // the others are white with brown text.
            b.Renk = aktif ? Color.FromArgb(249, 115, 22) : Color.White;
            b.RenkAlt = aktif ? Color.FromArgb(194, 65, 12) : null;
            b.UstMetin = aktif ? Color.White : Color.FromArgb(120, 53, 15);
        }
    }

    private void Onizle()
    {
        if (_deger.Text.Trim().Length == 0) { _onizleme.ForeColor = UiTema.MetinSoluk; _onizleme.Text = "Değer girin."; return; }
        // Negative numbers are rejected here along with unparsable text.
        if (!Oku(_deger.Text, out var d) || d < 0m) { _onizleme.ForeColor = UiTema.Tehlike; _onizleme.Text = "Geçersiz sayı."; return; }
        var (net, ind, oran) = Hesapla(_tip, d, _brut, _limit);
        _onizleme.ForeColor = UiTema.Metin;
        // The limit note appears when the computed rate has reached the limit and there is a real
        // discount.
        _onizleme.Text = $"İndirim: {ind.ToString("N2", Tr)} ₺  (%{oran.ToString("0.##", Tr)})\nÖdenecek: {net.ToString("N2", Tr)} ₺"
            + (_limit > 0m && oran >= _limit && ind > 0m ? $"   — limit %{_limit.ToString("0.##", Tr)}" : "");
    }

    private void Uygula()
    {
        string m = _deger.Text.Trim();
        // Applying with an empty box returns value 0, the same result the remove button gives.
        if (m.Length == 0) { Sonuc = (_tip, 0m); DialogResult = DialogResult.OK; Close(); return; }
        if (!Oku(m, out var d) || d < 0m) { Mesaj.Uyari(this, "Geçerli bir sayı girin.", "Fiş İndirimi"); return; }
        // Only these two bounds are checked here; an amount above the subtotal, or a rate above
        // the limit, passes and is later clamped by Hesapla.
        if (_tip == "oran" && d > 100m) { Mesaj.Uyari(this, "Oran %100'ü geçemez.", "Fiş İndirimi"); return; }
        if (_tip == "son" && d > _brut) { Mesaj.Uyari(this, "Son fiyat ara toplamdan büyük olamaz.", "Fiş İndirimi"); return; }
        // The entered value is returned, not the computed discount amount.
        Sonuc = (_tip, d);
        DialogResult = DialogResult.OK;
        Close();
    }
}
