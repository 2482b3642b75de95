/*
 * Shows a borderless, always-on-top on-screen keyboard that types into whichever TextBox was last
 * passed to Goster. The constructor builds every key once, and later calls only move the form and
 * switch the target. Letter keys read their current caption when clicked, so the upper/lower
 * toggle affects what gets typed. Tamam only hides the form, so the same instance and its case
 * state are reused.
 */
using System.Globalization;
using System.Drawing.Drawing2D;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// DOKUNMATİK EKRAN KLAVYESİ — yazı giriş alanları için ekranın altında açılan,
/// tüm tuşları GÖRÜNEN bir alfanümerik klavye (PosButton ızgarası). Çerçevesiz,
/// görev çubuğunda görünmez ve en üstte durur; harfler hedef alana yazılır,
/// "Tamam" klavyeyi gizler.
/// </summary>
public sealed class DokunmatikKlavye : Form
{
    /// <summary>
    /// Turkish culture makes lowercase conversion map "I" to "ı" and "İ" to "i", rather than both
    /// to "i".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private TextBox? _hedef;
    // Harf tuşları: toplu büyük/küçük harf geçirmek için (PosButton'un Text özelliği).
    private readonly List<(PosButton Tus, string Harf)> _harfler = new();
    private bool _buyuk = true;

    private const int KeyW = 54, KeyH = 48, Gap = 6, StartX = 10, StartY = 10;

    public DokunmatikKlavye()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = UiTema.Marka;
        Font = new Font("Segoe UI", 12F);
        KurKlavye();
    }

    /// <summary>Klavyeyi alanın bulunduğu ekranın altında, ortalanmış olarak aç.</summary>
    public void Goster(TextBox hedef, IWin32Window sahip)
    {
        // Replaced on every call, so one keyboard can serve several fields in turn.
        _hedef = hedef;
        // WorkingArea leaves out the taskbar, so the keyboard sits 8px above it on the screen that
        // holds the field.
        var ekran = Screen.FromControl(hedef).WorkingArea;
        Location = new Point(
            ekran.Left + (ekran.Width - Width) / 2,
            ekran.Bottom - Height - 8);
        // Show is called only while hidden, because showing an already visible form again is not
        // needed; otherwise the form is just brought forward.
        if (!Visible) Show(sahip);
        else BringToFront();
    }

    private void KurKlavye()
    {
        int y = StartY;
        // The local function shares y with the special-key row below: each letter row advances x
        // by 60 (54+6) and y by 48+6=54.
        void Satir(string[] tuslar)
        {
            int x = StartX;
            foreach (var t in tuslar)
            {
                var tus = HarfTus(t);
                tus.Location = new Point(x, y);
                Controls.Add(tus);
                x += KeyW + Gap;
            }
            y += KeyH + Gap;
        }
        // Satırlar 60px adımla dizilir.
        Satir(new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0" });
        // The widest row has 12 keys, so its last key ends at 10+11·60+54=724, inside the 744px
        // client width.
        Satir(new[] { "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P", "Ğ", "Ü" });
        Satir(new[] { "A", "S", "D", "F", "G", "H", "J", "K", "L", "Ş", "İ" });
        Satir(new[] { "Z", "X", "C", "V", "B", "N", "M", "Ö", "Ç", ".", "-" });

        // After four rows, y = 10+4·54 = 226, which is where the special keys are placed.
        int cx = StartX;
        // Captures cx and y, so every call places its button to the right of the previous one with
        // a 6px gap.
        PosButton Ozel(string cap, int w, Color renk, Action tik)
        {
            var b = new PosButton { Text = cap, Renk = renk,
                Size = new Size(w, KeyH), Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Location = new Point(cx, y) };
            b.Click += (_, _) => tik();
            Controls.Add(b);
            cx += w + Gap;
            return b;
        }
        Ozel("Aa", 70, Color.FromArgb(71, 85, 105), CaseDegistir);
        Ozel("Boşluk", 300, Color.FromArgb(51, 65, 85), () => Bas(" "));
        Ozel("Sil", 92, UiTema.Uyari, GeriSil);
        Ozel("Temizle", 110, UiTema.Tehlike, () => _hedef?.Clear());
        // Hides the form instead of closing it, so it can be shown again later.
        Ozel("Tamam", 110, UiTema.Basari, () => Hide());
        // Height = 226+48+8 = 282, leaving an 8px bottom margin below the special row.
        ClientSize = new Size(744, y + KeyH + 8);
    }

    private PosButton HarfTus(string harf)
    {
        var b = new PosButton
        {
            Text = _buyuk ? harf : harf.ToLower(Tr),
            Renk = Color.FromArgb(51, 65, 85),
            Size = new Size(KeyW, KeyH),
            Font = new Font("Segoe UI", 15F, FontStyle.Bold)
        };
        // Reads b.Text when clicked, so after a toggle the "A" key types "a" and "I" types "ı".
        b.Click += (_, _) => Bas(b.Text);
        _harfler.Add((b, harf));
        return b;
    }

    private void CaseDegistir()
    {
        _buyuk = !_buyuk;
        foreach (var (tus, harf) in _harfler)
            tus.Text = _buyuk ? harf : harf.ToLower(Tr);
    }

    private void Bas(string ch)
    {
        if (_hedef == null) return;
        // AppendText always writes at the end of the text, whatever the caret position.
        _hedef.AppendText(ch);
    }

    private void GeriSil()
    {
        if (_hedef == null || _hedef.Text.Length == 0) return;
        // Removes only the last character, whatever is selected.
        _hedef.Text = _hedef.Text[..^1];
        // Setting Text moves the caret to 0, so it is put back at the end.
        _hedef.SelectionStart = _hedef.Text.Length;
    }
}
