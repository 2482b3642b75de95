/*
 * Shows a modal single-line prompt and returns the typed text, or null when it is not confirmed.
 * The length limit is applied to the default text, to the text box and again to the returned text.
 * A required prompt refuses to confirm blank input: it shows an inline error and keeps the dialog
 * open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tek satırlık metin sorar. Vazgeçilirse null döner; zorunluysa boş metin kabul edilmez.
/// </summary>
public sealed class MetinGirDialog : Form
{
    private readonly TextBox _kutu = new();
    private readonly Label _hata = new();
    private readonly bool _zorunlu;

    /// <param name="maxUzun">En çok karakter (0 = sınırsız).</param>
    public static string? Sor(IWin32Window? sahip, string baslik, string mesaj, string? vars = "", int maxUzun = 0, bool zorunlu = false)
    {
        using var f = new MetinGirDialog(baslik, mesaj, vars ?? "", maxUzun, zorunlu);
        DialogResult r = sahip == null ? f.ShowDialog() : f.ShowDialog(sahip);
        if (r != DialogResult.OK) return null;
        string metin = f._kutu.Text;
        // Applies the limit to the returned text too; with maxUzun 0 the text is returned whole.
        return maxUzun > 0 && metin.Length > maxUzun ? metin.Substring(0, maxUzun) : metin;
    }

    private MetinGirDialog(string baslik, string mesaj, string vars, int maxUzun, bool zorunlu)
    {
        _zorunlu = zorunlu;
        DialogKalip.FormKur(this, baslik, 480, 246);
        var baslikPanel = DialogKalip.BaslikSeridi(baslik);

        var govde = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 10, 16, 6), BackColor = UiTema.Arkaplan };
        var mesajLbl = DialogKalip.MesajEtiketi(mesaj);
        _kutu.Dock = DockStyle.Bottom;
        _kutu.Font = new Font("Segoe UI", 13f);
        _kutu.BorderStyle = BorderStyle.FixedSingle;
        _kutu.BackColor = UiTema.KutuZemin;
        _kutu.ForeColor = UiTema.Metin;
        if (maxUzun > 0)
        {
            _kutu.MaxLength = maxUzun;
            // The default text is cut to the limit too, so a 50-character default with maxUzun 40
            // shows its first 40 characters.
            if (vars.Length > maxUzun) vars = vars.Substring(0, maxUzun);
        }
        _kutu.Text = vars;
        // Any edit clears the inline error.
        _kutu.TextChanged += (_, _) => _hata.Text = "";
        _hata.Dock = DockStyle.Bottom;
        _hata.Height = 22;
        _hata.ForeColor = UiTema.Tehlike;
        _hata.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        _hata.TextAlign = ContentAlignment.MiddleLeft;
        govde.Controls.Add(mesajLbl);
        govde.Controls.Add(_kutu);
        // _hata is added after _kutu, so it is docked first and sits below the text box.
        govde.Controls.Add(_hata);

        var alt = DialogKalip.AltSerit(this, Onayla);

        Controls.Add(govde);
        Controls.Add(alt);
        Controls.Add(baslikPanel);
        // Focuses the box and selects its text when shown, so typing replaces the default.
        Shown += (_, _) => { _kutu.Focus(); _kutu.SelectAll(); };
    }

    private void Onayla()
    {
        // Whitespace-only input counts as empty here, but the returned text is not trimmed.
        if (_zorunlu && _kutu.Text.Trim().Length == 0)
        {
            _hata.Text = "Bu alan boş bırakılamaz.";
            _kutu.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        => DialogKalip.Tus(this, keyData, Onayla) || base.ProcessCmdKey(ref msg, keyData);
}
