/*
 * Prints RichTextBox contents by sending EM_FORMATRANGE to the control, turning the print margin
 * and page rectangles from hundredths of an inch into twips. Ciz renders one page-sized slice and
 * returns where the next slice starts. Belge builds a PrintDocument that walks the boxes in order,
 * carrying the character position across pages, and starts each box on a fresh page. The document
 * owns the boxes and disposes them when it is disposed.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// RichTextBox belgeleri sayfaya çizilir (EM_FORMATRANGE).
/// </summary>
internal static class RtfBaski
{
    private const int EM_FORMATRANGE = 0x0439;
    /// <summary>
    /// 100 hundredths of an inch is one inch: 100 × 14.4 = 1440 twips.
    /// </summary>
    private const double Twip = 14.4; // 1/100 inç → twip (1/1440 inç)

    /// <summary>
    /// Sequential layout keeps the fields in the order the native FORMATRANGE expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CHARRANGE
    {
        public int cpMin, cpMax;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FORMATRANGE
    {
        public IntPtr hdc;
        /// <summary>
        /// Using the printer DC as the target makes the control measure text for the printer, not
        /// for the screen.
        /// </summary>
        public IntPtr hdcTarget;
        public RECT rc;
        public RECT rcPage;
        public CHARRANGE chrg;
    }

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>Sayfaya bir dilim çiz; kalan ilk karakter konumunu döndürür.</summary>
    private static int Ciz(RichTextBox rtb, PrintPageEventArgs e, int charFrom, int charTo)
    {
        // The HDC must be released before the Graphics is used again, which is why ReleaseHdc sits
        // in the outer finally.
        var hdc = e.Graphics.GetHdc();
        try
        {
            var fr = new FORMATRANGE
            {
                hdc = hdc,
                hdcTarget = hdc,
                rc = new RECT { Left = (int)(e.MarginBounds.Left * Twip), Top = (int)(e.MarginBounds.Top * Twip),
                                Right = (int)(e.MarginBounds.Right * Twip), Bottom = (int)(e.MarginBounds.Bottom * Twip) },
                rcPage = new RECT { Left = (int)(e.PageBounds.Left * Twip), Top = (int)(e.PageBounds.Top * Twip),
                                    Right = (int)(e.PageBounds.Right * Twip), Bottom = (int)(e.PageBounds.Bottom * Twip) },
                chrg = new CHARRANGE { cpMin = charFrom, cpMax = charTo }
            };
            // The struct is copied into unmanaged memory for the message and freed whatever the
            // result.
            var ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf<FORMATRANGE>());
            try
            {
                Marshal.StructureToPtr(fr, ptr, false);
                // wParam 1 renders rather than only measures; the return value is the index of the
                // first character that did not fit.
                var next = SendMessage(rtb.Handle, EM_FORMATRANGE, (IntPtr)1, ptr);
                return next.ToInt32();
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }
        }
        finally
        {
            e.Graphics.ReleaseHdc(hdc);
        }
    }

    /// <summary>Biriken ölçüm/çizim önbelleğini serbest bırak.</summary>
    private static void Bitir(RichTextBox rtb) =>
        SendMessage(rtb.Handle, EM_FORMATRANGE, IntPtr.Zero, IntPtr.Zero);

    /// <summary>Kutular sırayla basılır.</summary>
    public static PrintDocument Belge(List<RichTextBox> kutular, string ad)
    {
        var pd = new PrintDocument { DocumentName = EkstreRapor.AsciiAd(ad) };
        // Left 0.70 inch, other sides 0.60 inch.
        pd.DefaultPageSettings.Margins = new Margins(70, 60, 60, 60); // 0,01 inç (≈1,8 cm)
        int ix = 0, charFrom = 0;
        // Resetting in BeginPrint lets a preview followed by a real print start again from the
        // first box.
        pd.BeginPrint += delegate { ix = 0; charFrom = 0; };
        pd.PrintPage += delegate(object? _, PrintPageEventArgs e)
        {
            // An empty list prints a single blank page.
            if (ix >= kutular.Count) { e.HasMorePages = false; return; }
            var rtb = kutular[ix];
            int n = rtb.TextLength;
            // An empty box draws nothing and returns 0, so the loop moves on to the next box.
            int next = n == 0 ? 0 : Ciz(rtb, e, charFrom, n);
            // For a 5000-character box, slices returning 2100, then 4300, then 5000 give three
            // pages; a return that does not pass charFrom also advances, which stops an endless
            // loop.
            if (next <= charFrom || next >= n) // geçmediyse veya bitti → sıradaki belge
            { Bitir(rtb); ix++; charFrom = 0; }
            else
                charFrom = next;
            e.HasMorePages = ix < kutular.Count;
        };
        pd.EndPrint += delegate
        {
            foreach (var r in kutular)
                try { Bitir(r); } catch { /* dispose edilmiş olabilir */ }
        };
        pd.Disposed += delegate { foreach (var r in kutular) r.Dispose(); };
        return pd;
    }
}
