/*
 * Filters key and mouse messages for every DateTimePicker that receives them, before the control
 * handles them. Enter moves focus to the next control. Digit keys are counted per picker window
 * handle against the digit limit of the current section, and when a section is full the filter
 * posts a Right key to move on. That synthetic Right is recognised and passed through, while a
 * click or a navigation key typed by the user resets the count. Only Enter is swallowed; every
 * other message is passed on.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Uygulama geneli mesaj filtresi: tarih kutularında Enter sonraki denetime geçer; gün/ay hanesi
/// dolunca sıradaki bölüme otomatik sağa atlanır.
/// </summary>
public sealed class TarihGecisFiltre : IMessageFilter
{
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_LBUTTONDOWN = 0x0201;

    /// <summary>
    /// Digits per section in day, month, year order. The year section is last, so it never
    /// advances.
    /// </summary>
    private static readonly int[] HaneSiniri = { 2, 2, 4 };

    private readonly Dictionary<nint, (int Bolum, int Hane)> _durum = new();
    /// <summary>
    /// Handles for which the filter posted its own Right key, so that key is not taken for user
    /// navigation.
    /// </summary>
    private readonly HashSet<nint> _kendiSagOku = new();

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg == WM_LBUTTONDOWN)
        {
            if (Control.FromHandle(m.HWnd) is DateTimePicker tiklanan)
            {
                // A click can land on any section, so counting starts over at the first section.
                _durum.Remove(tiklanan.Handle);
            }
            return false;
        }
        if (m.Msg != WM_KEYDOWN)
        {
            return false;
        }
        if (Control.FromHandle(m.HWnd) is not DateTimePicker dtp)
        {
            return false;
        }
        Keys tus = (Keys)m.WParam.ToInt32();
        if (tus == Keys.Enter)
        {
            // Inside a grid editor, Enter is left for the grid so it can commit the cell.
            if (dtp is IDataGridViewEditingControl)
            {
                return false;
            }
            Form? form = dtp.FindForm();
            if (form == null)
            {
                return false;
            }
            form.SelectNextControl(dtp, true, true, true, true);
            // Returning true consumes the Enter so the picker never sees it.
            return true;
        }
        // The posted Right is removed from the set and passed through without resetting the
        // section that was just advanced.
        if (tus == Keys.Right && _kendiSagOku.Remove(dtp.Handle))
        {
            return false;
        }
        if (tus is Keys.Tab or Keys.Left or Keys.Up or Keys.Right or Keys.Down)
        {
            // After manual navigation the current section is unknown, so the count restarts at the
            // first section.
            _durum[dtp.Handle] = (0, 0);
            return false;
        }
        bool rakam = (tus >= Keys.D0 && tus <= Keys.D9) || (tus >= Keys.NumPad0 && tus <= Keys.NumPad9);
        if (!rakam)
        {
            return false;
        }
        // Example: starting from (0,0), the first digit gives (0,1). The second reaches the limit
        // of 2, moves to section 1 with 0 digits and posts Right. In the year section the digit
        // count keeps growing and nothing is posted.
        var (bolum, hane) = _durum.TryGetValue(dtp.Handle, out var onceki) ? onceki : (0, 0);
        hane++;
        if (hane >= HaneSiniri[bolum] && bolum < HaneSiniri.Length - 1)
        {
            bolum++;
            hane = 0;
            _kendiSagOku.Add(dtp.Handle);
            // BeginInvoke posts the Right, so it is sent only after the current digit has reached
            // the control.
            dtp.BeginInvoke(() => SendKeys.Send("{RIGHT}"));
        }
        _durum[dtp.Handle] = (bolum, hane);
        return false;
    }
}
