// Stand-in for WebView2's WinForms control (Microsoft.Web.WebView2.WinForms; Windows' browser
// runtime, a renderer), written from the program's calls in TarayiciDialog: `new WebView2 { Dock }`,
// EnsureCoreWebView2Async(env), CoreWebView2, CoreWebView2InitializationCompleted, Source.
// There is no browser here: the control shows the address it was sent to and says that pages
// are not shown.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public WebView2()
    {
        BackColor = Color.White;
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// Null until EnsureCoreWebView2Async has run.
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// The address of the last navigation.
    public Uri? Source => CoreWebView2?.Kaynak;

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

    /// Makes the CoreWebView2 once, raises CoreWebView2InitializationCompleted and completes.
    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return Task.CompletedTask;
        var cekirdek = new CoreWebView2();
        cekirdek.Gitti += Invalidate;
        CoreWebView2 = cekirdek;
        CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(true));
        return Task.CompletedTask;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        string metin = (Source?.ToString() ?? "") + "\n\n(Bu makinede tarayıcı motoru yok: sayfa gösterilmiyor.)";
        TextRenderer.DrawText(e.Graphics, metin, Font, new Rectangle(12, 12, Math.Max(0, Width - 24), Math.Max(0, Height - 24)),
            Color.DimGray, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}
