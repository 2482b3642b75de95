/*
 * Helpers for numeric payroll text boxes: formatting that shows zero as blank, lenient reading
 * back in the IkUi.Tr culture, and a right-aligned input box.
 */
using System;
using System.Globalization;
using ElmeMex.Masaustu.IK;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms
{
    internal static class IkBtUi
    {
        public static string Sayi(decimal d, int ondalik = 4) =>
            d == 0 ? "" : d.ToString(ondalik == 2 ? "N2" : "0.####", IkUi.Tr);

        public static decimal Oku(TextBox t)
        {
            string s = t.Text.Trim();
            if (s.Length == 0) return 0m;
            // With no comma present, every dot becomes a comma, so "12.5" is read as "12,5". With
            // a comma present the dots are left as they are, as in "1.234,5".
            if (!s.Contains(',')) s = s.Replace('.', ',');
            // Text that cannot be parsed returns 0, the same result as an empty box.
            return decimal.TryParse(s, System.Globalization.NumberStyles.Number, IkUi.Tr, out var d) ? d : 0m;
        }

        public static TextBox SayiKutu(int w = 140)
        {
            var t = IkUi.Kutu(w);
            t.TextAlign = HorizontalAlignment.Right;
            return t;
        }
        public static string EvetHayir(bool b) => b ? "✓" : "";
    }
}
