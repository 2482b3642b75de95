/*
 * Shows a rendered e-invoice page in an embedded browser, with print, open-in-browser and close
 * actions at the bottom. If the browser control cannot be created, a read-only text box shows the
 * HTML reduced to plain text. Printing then falls back to opening the file. The file path from the
 * result is shown in the footer and is what the open action launches.
 */
using System.Diagnostics;
using ElmeMex.Masaustu.Efatura;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// e-Fatura görüntüsü: XSLT ile üretilen HTML gösterilir; yazdırılabilir ya da tarayıcıda açılabilir.
/// Taslak (gönderilmemiş) faturada başlıkta uyarı yer alır.
/// </summary>
public sealed class EfaturaGoruntuForm : Form
{
    private readonly EfaturaGoruntuSonuc _s;
    /// <summary>
    /// Null when the browser control could not be created; Yazdir checks it to choose its path.
    /// </summary>
    private readonly WebBrowser? _web;

    public EfaturaGoruntuForm(EfaturaGoruntuSonuc sonuc)
    {
        _s = sonuc;
        Text = "CyvoDor — E-Fatura Görüntüsü" + (sonuc.Taslak ? " (TASLAK — gönderilmedi)" : "");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 720);
        BackColor = UiTema.Panel;
        KeyPreview = true;

        Control govde;
        try
        {
            // The HTML engine may be missing on some systems; the text view stands in then.
            _web = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
            // Null HTML is shown as an empty page.
            _web.DocumentText = sonuc.Html ?? "";
            govde = _web;
        }
        catch
        {
            _web = null;
            govde = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                Font = new Font("Consolas", 9.5f), Text = DuzMetin(sonuc.Html ?? ""),
            };
        }

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10) };
        var yazdir = new PosButton { Text = "Yazdır", Dock = DockStyle.Right, Width = 130, Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu };
        yazdir.Click += (_, _) => Yazdir();
        var ac = new PosButton { Text = "Tarayıcıda Aç", Dock = DockStyle.Right, Width = 150, Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu };
        ac.Click += (_, _) => TarayicidaAc();
        var kapat = new PosButton { Text = "Kapat (Esc)", Dock = DockStyle.Right, Width = 130, Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin };
        kapat.Click += (_, _) => Close();
        var yol = new Label { Dock = DockStyle.Fill, Text = sonuc.DosyaYolu ?? "", ForeColor = UiTema.MetinSoluk, TextAlign = ContentAlignment.MiddleLeft };
        // Right-docked controls added later take the outer edge, so Yazdır sits rightmost and the
        // path label fills the remaining space.
        alt.Controls.Add(yol);
        alt.Controls.Add(kapat);
        alt.Controls.Add(ac);
        alt.Controls.Add(yazdir);
        Controls.Add(govde);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, sonuc.Taslak ? "E-Fatura Görüntüsü — TASLAK" : "E-Fatura Görüntüsü"));
    }

    private void Yazdir()
    {
        // Without the browser there is no print dialog, so the file is opened in its associated
        // program instead.
        if (_web != null) { _web.ShowPrintDialog(); return; }
        TarayicidaAc();
    }

    private void TarayicidaAc()
    {
        // UseShellExecute opens the path with the program associated with it; any failure to start
        // is reported in the catch.
        try { Process.Start(new ProcessStartInfo(_s.DosyaYolu) { UseShellExecute = true }); }
        catch (Exception ex) { Mesaj.Hata(this, "Dosya açılamadı:\n" + ex.Message); }
    }

    /// <summary>
    /// Tags that end a line (br, and closing tr, p or h1–h9) become line breaks, other tags become
    /// spaces, then entities are decoded. For example, "&lt;p&gt;A&amp;amp;B&lt;/p&gt;" becomes "
    /// A&amp;B" followed by a line break.
    /// </summary>
    private static string DuzMetin(string html) =>
        System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(html, @"<(br|/tr|/p|/h\d)[^>]*>", "\r\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase),
            "<[^>]+>", " "));

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled at command-key level so Esc closes the form even while the browser has focus.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
