/*
 * Makes Enter move focus to the next control, like Tab, in single-line TextBoxes and ComboBoxes
 * under a container, except for the ones listed. Every TextBox found also gets a focus colour that
 * is removed when it loses focus.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;

namespace ElmeMex.Masaustu.Forms;

public static class EnterGecis
{
    public static readonly Color OdakZemin = Color.FromArgb(254, 249, 195);
    private static readonly Color OdakYazi = Color.FromArgb(30, 41, 59);

    public static void Uygula(ContainerControl kap, params Control[] haric)
    {
        var atla = new HashSet<Control>(haric);
        Gez(kap, kap, atla);
    }

    private static void Gez(ContainerControl kok, Control kap, HashSet<Control> atla)
    {
        foreach (Control c in kap.Controls)
        {
            // The lambda keeps the root, so focus moves in the whole form's tab order, not only
            // inside the nested panel.
            if (Hedef(c) && !atla.Contains(c))
                c.KeyDown += (s, e) => EnterIle(kok, (Control)s!, e);
            // Highlighting covers every TextBox, including multiline and excluded ones.
            if (c is TextBox tb) VurguBagla(tb);
            if (c.HasChildren) Gez(kok, c, atla);
        }
    }
    private static void VurguBagla(TextBox t)
    {
        var esiZemin = t.BackColor;
        var esiYazi = t.ForeColor;
        t.Enter += (_, _) =>
        {
            if (t.ReadOnly) return;
            // If the box still has the highlight colour on entry, white is saved in its place, so
            // leaving does not keep the highlight.
            esiZemin = t.BackColor == OdakZemin ? Color.White : t.BackColor;
            esiYazi = t.ForeColor;
            t.BackColor = OdakZemin;
            t.ForeColor = OdakYazi;
        };
        t.Leave += (_, _) =>
        {
            // Leave restores the colours only when the box still has the highlight, so a colour
            // set by other code while focused is kept.
            if (t.BackColor != OdakZemin) return;
            t.BackColor = esiZemin;
            t.ForeColor = esiYazi;
        };
    }
    /// <summary>
    /// Multiline boxes are skipped so Enter still inserts a line break there.
    /// </summary>
    private static bool Hedef(Control c) => c is TextBox tb ? !tb.Multiline : c is ComboBox;

    private static void EnterIle(ContainerControl kok, Control kaynak, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter) return;
        // While the list is open, Enter is left to choose the item.
        if (kaynak is ComboBox cb && cb.DroppedDown) return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        // Moves forward through tab stops, including nested controls, and wraps from the last
        // control back to the first.
        kok.SelectNextControl(kaynak, true, true, true, true);
    }
}
