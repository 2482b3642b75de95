/*
 * A modal touch keypad that returns a number or null. Sor, SorFiyat and SorKg open it through Ac
 * with 0, 4 or 3 allowed decimals. On-screen buttons, physical keys (via ProcessCmdKey and
 * OnKeyPress), Back and Delete all route through Tus, which edits the read-only display. Onayla
 * parses the display with the Turkish culture, stores the value and closes with OK. Ac returns
 * that stored value only for an OK result, so closing any other way gives null.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Dokunmatik sayı girişi: adet (tam sayı), fiyat/tutar ya da ağırlık (ondalıklı). Klavyeden de yazılır;
/// ilk tuş mevcut değerin yerine geçer. Vazgeçilirse null döner.
/// </summary>
public sealed class AdetNumpadDialog : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Digit limit for the display; the decimal separator does not count.
    /// </summary>
    private const int EnCokHane = 12;

    private readonly int _ondalik;          // 0 = tam sayı
    private readonly TextBox _ekran = new();
    private readonly Label _hata = new();
    /// <summary>
    /// Stays true until the first key, so the first digit replaces the opening value instead of
    /// appending to it.
    /// </summary>
    private bool _ilkTus = true;
    private decimal? _sonuc;

    /// <summary>Adet sorar (tam sayı, 0 ve üstü).</summary>
    public static int? Sor(IWin32Window? sahip, string baslik, string mesaj, int vars = 1)
    {
        decimal? d = Ac(sahip, baslik, mesaj, vars, 0);
        // The cast drops any fraction. Onayla has already rejected values above int.MaxValue in
        // integer mode.
        return d is null ? null : (int)d.Value;
    }

    /// <summary>Fiyat ya da tutar sorar (en çok 4 ondalık).</summary>
    public static decimal? SorFiyat(IWin32Window? sahip, string baslik, string mesaj, decimal vars = 0m)
        => Ac(sahip, baslik, mesaj, vars, 4);

    /// <summary>Ağırlık / miktar sorar (en çok 3 ondalık, gram hassasiyeti).</summary>
    public static decimal? SorKg(IWin32Window? sahip, string baslik, string mesaj, decimal vars = 0m)
        => Ac(sahip, baslik, mesaj, vars, 3);

    private static decimal? Ac(IWin32Window? sahip, string baslik, string mesaj, decimal vars, int ondalik)
    {
        using var f = new AdetNumpadDialog(baslik, mesaj, vars, ondalik);
        DialogResult r = sahip == null ? f.ShowDialog() : f.ShowDialog(sahip);
        // _sonuc is read before the using block disposes the form.
        return r == DialogResult.OK ? f._sonuc : null;
    }

    private AdetNumpadDialog(string baslik, string mesaj, decimal vars, int ondalik)
    {
        _ondalik = ondalik;
        DialogKalip.FormKur(this, baslik, 380, 560);
        var baslikPanel = DialogKalip.BaslikSeridi(baslik);

        var mesajLbl = DialogKalip.MesajEtiketi(mesaj, 58, new Padding(14, 8, 14, 0));
        mesajLbl.Font = new Font("Segoe UI", 10f, FontStyle.Bold);

        var ekranPanel = new Panel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(14, 6, 14, 6), BackColor = UiTema.Arkaplan };
        _ekran.Dock = DockStyle.Fill;
        _ekran.Font = new Font("Segoe UI", 22f, FontStyle.Bold);
        _ekran.TextAlign = HorizontalAlignment.Right;
        _ekran.BorderStyle = BorderStyle.FixedSingle;
        _ekran.BackColor = UiTema.KutuZemin;
        _ekran.ForeColor = UiTema.Metin;
        _ekran.ReadOnly = true;
        _ekran.TabStop = false;
        // In integer mode Bicim truncates the opening value (2.7 shows as "2"). In decimal modes
        // it shows up to the allowed decimals, e.g. 1.5 as "1,5".
        _ekran.Text = vars == 0 && ondalik > 0 ? "0" : Bicim(vars);
        ekranPanel.Controls.Add(_ekran);

        _hata.Dock = DockStyle.Top;
        _hata.Height = 20;
        _hata.ForeColor = UiTema.Tehlike;
        _hata.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _hata.Padding = new Padding(14, 0, 14, 0);

        var tuslar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(10, 2, 10, 4), BackColor = UiTema.Arkaplan };
        for (int i = 0; i < 3; i++) tuslar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        for (int i = 0; i < 5; i++) tuslar.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        string ayrac = Tr.NumberFormat.NumberDecimalSeparator;
        // The bottom-left key is the decimal separator in decimal modes and "00" in integer mode.
        string[] etiketler = { "7", "8", "9", "4", "5", "6", "1", "2", "3", ondalik > 0 ? ayrac : "00", "0", "⌫" };
        for (int i = 0; i < etiketler.Length; i++)
        {
            string t = etiketler[i];
            var b = new PosButton
            {
                Text = t, Dock = DockStyle.Fill, Margin = new Padding(4), Yaricap = 10, TabStop = false,
                Renk = UiTema.Panel, UstMetin = UiTema.Metin, Font = new Font("Segoe UI", 18f, FontStyle.Bold)
            };
            if (t == "⌫") { b.Renk = UiTema.GriButon; b.UstMetin = UiTema.GriButonMetin; }
            b.Click += (_, _) => Tus(t);
            // i % 3 and i / 3 place the 12 keys in rows 0–3. Row 4 holds C and a Tamam button
            // spanning two columns.
            tuslar.Controls.Add(b, i % 3, i / 3);
        }
        var temizle = new PosButton
        {
            Text = "C", Dock = DockStyle.Fill, Margin = new Padding(4), Yaricap = 10, TabStop = false,
            Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Font = new Font("Segoe UI", 16f, FontStyle.Bold)
        };
        temizle.Click += (_, _) => Tus("C");
        tuslar.Controls.Add(temizle, 0, 4);
        var tamam = new PosButton
        {
            Text = "Tamam (Enter)", Dock = DockStyle.Fill, Margin = new Padding(4), Yaricap = 10,
            Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Font = new Font("Segoe UI", 13f, FontStyle.Bold)
        };
        tamam.Click += (_, _) => Onayla();
        tuslar.Controls.Add(tamam, 1, 4);
        tuslar.SetColumnSpan(tamam, 2);

        var alt = DialogKalip.AltSerit(this, null, 50, 8);

        // Docking runs from the last added control: header, message, display and error line stack
        // at the top, the cancel bar at the bottom, and the keypad fills the rest.
        Controls.Add(tuslar);
        Controls.Add(alt);
        Controls.Add(_hata);
        Controls.Add(ekranPanel);
        Controls.Add(mesajLbl);
        Controls.Add(baslikPanel);
    }

    private string Bicim(decimal d) => _ondalik == 0
        ? decimal.Truncate(d).ToString("0", Tr)
        : d.ToString("0." + new string('#', _ondalik), Tr);

    private void Tus(string t)
    {
        _hata.Text = "";
        string ayrac = Tr.NumberFormat.NumberDecimalSeparator;
        string s = _ekran.Text;
        // Clear also ends first-key mode, but a following digit still replaces the "0" through the
        // leading-zero rule below.
        if (t == "C") { _ekran.Text = "0"; _ilkTus = false; return; }
        if (t == "⌫")
        {
            _ilkTus = false;
            // Backspace on a single character leaves "0", never an empty display.
            _ekran.Text = s.Length <= 1 ? "0" : s.Substring(0, s.Length - 1);
            return;
        }
        // The first key replaces the value the dialog opened with.
        if (_ilkTus) { s = "0"; _ilkTus = false; }
        if (t == ayrac)
        {
            // The separator is ignored in integer mode or when one is already present.
            if (_ondalik == 0 || s.Contains(ayrac)) return;
            _ekran.Text = s + ayrac;
            return;
        }
        int virgul = s.IndexOf(ayrac, StringComparison.Ordinal);
        // This caps the decimals. With 3 allowed, "1,25" plus "5" gives 4-1-1+1 = 3 and is
        // accepted; "1,255" plus "5" gives 4 and is rejected.
        if (virgul >= 0 && s.Length - virgul - 1 + t.Length > _ondalik) return;
        // Total digits are capped at 12, and "00" counts as two.
        if (s.Replace(ayrac, "").Length + t.Length > EnCokHane) return;
        // A lone "0" is replaced by the key pressed, and "00" on "0" stays "0".
        _ekran.Text = s == "0" ? (t == "00" ? "0" : t) : s + t;
    }

    private void Onayla()
    {
        string s = _ekran.Text.Trim();
        // A trailing separator is dropped, so "12," is accepted as 12.
        if (s.EndsWith(Tr.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal)) s = s.Substring(0, s.Length - 1);
        // Only digits and one decimal point are allowed, with no sign and no thousands separators.
        // A failure shows an inline error and keeps the dialog open.
        if (!decimal.TryParse(s, NumberStyles.AllowDecimalPoint, Tr, out decimal d))
        {
            _hata.Text = "Geçerli bir sayı girin.";
            return;
        }
        // Twelve digits can exceed int.MaxValue, so integer mode checks the limit before Sor casts
        // the value.
        if (_ondalik == 0 && d > int.MaxValue)
        {
            _hata.Text = "Sayı çok büyük.";
            return;
        }
        _sonuc = d;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // DialogKalip.Tus is given the first chance at each key, with Onayla passed to it; a key
        // it reports as handled goes no further.
        if (DialogKalip.Tus(this, keyData, Onayla)) return true;
        switch (keyData)
        {
            case Keys.Back: Tus("⌫"); return true;
            case Keys.Delete: Tus("C"); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Both ',' and '.' map to the Turkish separator, so either key starts the fraction; in
        // integer mode Tus ignores it.
        if (e.KeyChar is >= '0' and <= '9') { Tus(e.KeyChar.ToString()); e.Handled = true; }
        else if (e.KeyChar is ',' or '.') { Tus(Tr.NumberFormat.NumberDecimalSeparator); e.Handled = true; }
    }
}
