/*
 * Holds a start and an end date picker set to a range that ends today. Kur builds a top bar that
 * places them next to extra controls and calls the given refresh action whenever either date
 * changes.
 */
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tarih aralığı çubuğu — tarih süzgeçli ekranlarda ortak.</summary>
internal sealed class IkTarihBar
{
    public readonly DateTimePicker Bas = new() { Format = DateTimePickerFormat.Short, Width = 120, Margin = new Padding(4, 6, 0, 0) };
    public readonly DateTimePicker Bit = new() { Format = DateTimePickerFormat.Short, Width = 120, Margin = new Padding(4, 6, 0, 0) };

    /// <summary>Aralık: bugünden <paramref name="gunGeri"/> gün öncesinden bugüne.</summary>
    public IkTarihBar(int gunGeri)
    {
        Bit.Value = DateTime.Today;
        // With gunGeri 7, the range runs from seven days before today to today.
        Bas.Value = DateTime.Today.AddDays(-gunGeri);
    }

    /// <summary>Tarih çubuğu: etiket + tarihler + ek kontroller; tarih değişince yenilenir.</summary>
    public FlowLayoutPanel Kur(Action yenile, params Control[] ek)
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 4, 8, 0),
            BackColor = UiTema.Panel, WrapContents = false };
        bar.Controls.Add(SpaUi.BarEtiket("Tarih:"));
        bar.Controls.Add(Bas);
        bar.Controls.Add(SpaUi.BarEtiket("—"));
        bar.Controls.Add(Bit);
        foreach (var c in ek) bar.Controls.Add(c);
        // The handlers are attached here rather than in the constructor, so the initial dates set
        // there do not trigger a refresh.
        Bas.ValueChanged += (_, _) => yenile();
        Bit.ValueChanged += (_, _) => yenile();
        return bar;
    }
}
