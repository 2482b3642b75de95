/*
 * Shows a modal browser built on WebView2 in one of two modes, chosen by the static entry point
 * that creates it. Each entry point builds the dialog, adds its mode's panel and handlers, and
 * starts the browser from the Shown event, so the engine starts only once the window is on screen.
 * In image mode, a finished download stores its file path and closes the dialog with OK. In text
 * mode, each button reads the page's current selection by script and passes it to its own callback
 * while the dialog stays open. The address bar at the top works in both modes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Modal tarayıcı dialogu (WebView2/Edge motoru).
/// Görsel aramada uygun resme sağ tıklayıp "Resmi farklı kaydet" denince indirme yakalanır ve
/// pencere kapanır (SeciliYol'da indirilen dosyanın yolu); metin aramada sayfadaki seçili metni
/// düğmelerle ilgili hedefe aktarır.
/// </summary>
internal sealed class TarayiciDialog : Form
{
    /// <summary>
    /// Path of the downloaded image file. It is set only in image mode, when a download completes.
    /// </summary>
    public string? SeciliYol { get; private set; }

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly TextBox _adres = new();

    private TarayiciDialog(string baslik)
    {
        Text = baslik;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new(1100, 760);
        MinimizeBox = false;
        BackColor = UiTema.Arkaplan;
        Font = new("Segoe UI", 10f);
        Controls.Add(_web);
        Controls.Add(AdresBar());
    }

    /// <summary>Üstteki adres satırı — kullanıcı adres kutusundan elle gidebilsin diye.</summary>
    private Panel AdresBar()
    {
        // Docked to the top and added after the WebView2, so docking reserves this strip before
        // the browser fills the rest.
        var bar = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = UiTema.Panel, Padding = new(8) };
        _adres.Size = new Size(900, 26);
        _adres.Location = new(8, 8);
        _adres.Font = new("Segoe UI", 9.5f);
        _adres.BorderStyle = BorderStyle.FixedSingle;
        _adres.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; GitTikla(); } };
        var git = new PosButton { Text = "Git", Renk = UiTema.Marka, RenkAlt = UiTema.MarkaKoyu, Size = new(70, 28), Location = new(916, 7), Font = new("Segoe UI", 9f, FontStyle.Bold) };
        git.Click += (_, _) => GitTikla();
        bar.Controls.Add(_adres);
        bar.Controls.Add(git);
        return bar;
    }

    private void GitTikla()
    {
        // Stays null until BaslatAsync finishes starting the engine, so Enter or Git pressed
        // earlier does nothing.
        if (_web.CoreWebView2 == null)
        {
            return;
        }
        string metin = _adres.Text.Trim();
        if (metin.Length == 0)
        {
            return;
        }
        string url = metin.Contains(' ') || !metin.Contains('.')
            ? "https://www.google.com/search?q=" + Uri.EscapeDataString(metin)
            : (metin.StartsWith("http://") || metin.StartsWith("https://") ? metin : "https://" + metin);
        _web.CoreWebView2.Navigate(url);
    }

    /// <summary>Görsel ara modu — ürün adıyla Google görsel aramasını açar. Uygun resme sağ tık
    /// > Resmi Farklı Kaydet denince indirme tamamlanır ve pencere kapanır.</summary>
    public static string? GorselSec(IWin32Window? sahip, string urunAdi)
    {
        using var dlg = new TarayiciDialog("İnternetten Görsel Ara — uygun resme sağ tık > Resmi Farklı Kaydet");
        // Must run before the Shown handler starts the engine, because its InitializationCompleted
        // handler has to be in place before initialization finishes.
        dlg.GorselModuKur();
        string url = "https://www.google.com/search?tbm=isch&q=" + Uri.EscapeDataString(urunAdi);
        dlg.Shown += async (_, _) => await dlg.BaslatAsync(url);
        // Returns null on any result other than OK, for example when the user closes the window or
        // the engine fails to start.
        return dlg.ShowDialog(sahip) == DialogResult.OK ? dlg.SeciliYol : null;
    }

    /// <summary>Metin arama modu — sayfadaki seçili metin buton tıklanınca ilgili hedefe aktarılır.</summary>
    public static void MetinAc(IWin32Window? sahip, string url, params (string etiket, Action<string> hedef)[] hedefler)
    {
        using var dlg = new TarayiciDialog("İnternette Ara — metni fare ile seçip ilgili butona basın");
        dlg.MetinModuKur(hedefler);
        dlg.Shown += async (_, _) => await dlg.BaslatAsync(url);
        dlg.ShowDialog(sahip);
    }

    private async Task BaslatAsync(string url)
    {
        try
        {
            UseWaitCursor = true;
            // The browser profile lives in a fixed folder under the user's roaming AppData.
            // CreateDirectory does nothing if the folder already exists.
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", "WebView2");
            Directory.CreateDirectory(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
            // Keeps the address box in step with links the user follows inside the page.
            _web.CoreWebView2.SourceChanged += (_, _) =>
            {
                if (_web.Source != null)
                {
                    _adres.Text = _web.Source.ToString();
                }
            };
            _web.CoreWebView2.Navigate(url);
            _adres.Text = url;
        }
        catch (Exception ex)
        {
            // The dialog closes without setting OK here, so GorselSec returns null after a startup
            // failure.
            Mesaj.Goster(this, "Tarayıcı bileşeni başlatılamadı — WebView2 Runtime eksik olabilir (Windows 10/11'de Edge ile hazır gelir):\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void GorselModuKur()
    {
        var bilgi = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            BackColor = UiTema.Panel,
            ForeColor = UiTema.MetinSoluk,
            Font = new("Segoe UI", 9.5f),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new(10, 0, 0, 0),
            Text = "Uygun görsele sağ tıklayıp \"Resmi farklı kaydet\" seçin — indirme bitince pencere otomatik kapanır."
        };
        Controls.Add(bilgi);
        _web.CoreWebView2InitializationCompleted += (_, e) =>
        {
            // A failed start is reported by BaslatAsync's catch block, so here only the download
            // hook is skipped.
            if (!e.IsSuccess)
            {
                return;
            }
            _web.CoreWebView2.DownloadStarting += (_, de) =>
            {
                var indirme = de.DownloadOperation;
                indirme.StateChanged += (_, _) =>
                {
                    if (indirme.State == CoreWebView2DownloadState.Completed)
                    {
                        // The path is stored before closing, so GorselSec can read it once
                        // ShowDialog returns OK.
                        SeciliYol = indirme.ResultFilePath;
                        // BeginInvoke posts the close to the form's message loop, so it runs after
                        // this download event handler returns.
                        BeginInvoke(() =>
                        {
                            DialogResult = DialogResult.OK;
                            Close();
                        });
                    }
                    else if (indirme.State == CoreWebView2DownloadState.Interrupted)
                    {
                        // The dialog stays open after a failed download so the user can pick
                        // another image.
                        BeginInvoke(() => bilgi.Text = "İndirme tamamlanamadı, başka bir görsel/yol deneyin.");
                    }
                };
            };
        };
    }

    private void MetinModuKur((string etiket, Action<string> hedef)[] hedefler)
    {
        var alt = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = UiTema.Panel };
        int x = 10;
        // Buttons are placed left to right, 190 pixels wide with a 6 pixel gap, so the next one
        // starts 196 pixels further on.
        foreach (var (etiket, hedef) in hedefler)
        {
            var b = new PosButton { Text = etiket, Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new(190, 34), Location = new(x, 7), Font = new("Segoe UI", 9.5f, FontStyle.Bold) };
            b.Click += async (_, _) =>
            {
                if (_web.CoreWebView2 == null)
                {
                    return;
                }
                // ExecuteScriptAsync returns the script result as JSON, so the selection arrives
                // quoted and escaped. Deserializing it turns it back into plain text.
                string? secili = System.Text.Json.JsonSerializer.Deserialize<string>(await _web.CoreWebView2.ExecuteScriptAsync("window.getSelection().toString()"));
                if (string.IsNullOrWhiteSpace(secili))
                {
                    Mesaj.Goster(this, "Önce sayfada fare ile metni seçin (sürükleyerek işaretleyin).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The dialog stays open, so the user can fill several targets one after another.
                hedef(secili.Trim());
            };
            alt.Controls.Add(b);
            x += 196;
        }
        // Positioned from the client width at setup time: with the starting width of 1100 it sits
        // at x = 980.
        var kapat = new PosButton { Text = "Kapat", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new(110, 34), Location = new(ClientSize.Width - 10 - 110, 7), Font = new("Segoe UI", 9.5f, FontStyle.Bold) };
        kapat.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Setting CancelButton lets Escape close the dialog as well.
        CancelButton = kapat;
        alt.Controls.Add(kapat);
        Controls.Add(alt);
    }
}
