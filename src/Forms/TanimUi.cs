using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tanım ekranlarında (KDV, tartı, okuyucu, ödeme, ürün, stok hareketi) aynı kalıpta görünsün diye paylaşılan
/// küçük arayüz fabrikaları + combobox nesneleri. Hepsi aynı: dar/sade label+kutu şeridi, aynı kutu stili.
/// </summary>
internal static class TanimUi
{
    /// <summary>
    /// Shared box style so every definition screen's text boxes look the same; width varies, height
    /// is fixed at 26.
    /// </summary>
    internal static TextBox Kutu(int w) => new() { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new("Segoe UI", 10f), BackColor = UiTema.KutuZemin };

    /// <summary>
    /// DropDownList keeps the user to listed items only; free text cannot be typed.
    /// </summary>
    internal static ComboBox Combo(int w) => new() { Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new("Segoe UI", 10f) };

    internal static void Satir(Panel p, string etiket, Control kutu, int i)
    {
        // Row i sits 42 px below row i-1, starting at 16: row 0 at y=16, row 2 at y=100.
        int y = 16 + i * 42;
        // Label is nudged 4 px down so its text lines up with the middle of the 26 px box.
        p.Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new(16, y + 4), ForeColor = UiTema.Metin, Font = new("Segoe UI", 9.5f) });
        kutu.Location = new Point(150, y);
        p.Controls.Add(kutu);
    }

    /// <summary>Combobox'ta gösterilecek satır — ToString "kod — ad (Kısım N)" gösterir.</summary>
    internal sealed record OkcOge(OkcKisim Kisim)
    {
        /// <summary>
        /// The section suffix is shown only for a positive OkcKdvId, so 0 or negative ids print
        /// just "code — name".
        /// </summary>
        public override string ToString() => $"{Kisim.Kodu} — {Kisim.Ad}" + (Kisim.OkcKdvId > 0 ? $"  (Kısım {Kisim.OkcKdvId})" : "");
    }
}
