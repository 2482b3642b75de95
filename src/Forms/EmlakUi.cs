/*
 * Provides static helpers shared by the property screens. The group and representative combos put
 * the "— seçilmedi —" string at index 0, and because it is not a record, the id readers return 0
 * for it. Sayi and SayiYaz pair up so that 0 and an empty box stand for each other, and TarihYaz
 * and TarihOku do the same with null and an unchecked picker. The remaining helpers build layout
 * pieces (group boxes, label and field pairs, the date bar), apply the shared grid style, and open
 * the voucher and account statement dialogs.
 */
using System.Collections;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Emlak ekranlarının ortak arayüz yardımcıları: grup/temsilci/döviz seçimleri,
/// tarih kutuları, grid görünümü, tarih çubuğu, fiş ve hesap ekstresi açma.</summary>
internal static class EmlakUi
{
    /// <summary>Grup/temsilci combolarında “boş” seçeneği.</summary>
    public const string Secilmedi = "— seçilmedi —";

    /// <summary>
    /// BeginUpdate and EndUpdate batch the refill into one repaint; the selection is restored only
    /// after the list is complete.
    /// </summary>
    public static void GrupDoldur(ComboBox cb, IEnumerable<Emlak.EmlakGrup> liste, int seciliId)
    {
        cb.BeginUpdate();
        cb.Items.Clear();
        cb.Items.Add(Secilmedi);
        foreach (var g in liste) cb.Items.Add(g);
        cb.EndUpdate();
        GrupSec(cb, seciliId);
    }

    public static void GrupSec(ComboBox cb, int id)
    {
        foreach (var o in cb.Items)
            if (o is Emlak.EmlakGrup g && g.Id == id) { cb.SelectedItem = o; return; }
        // With no match, including id 0, the placeholder at index 0 is selected; -1 is left only
        // for an empty list.
        cb.SelectedIndex = cb.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// The placeholder is a string, so the as-cast yields null and the readers return 0 and "".
    /// </summary>
    public static int GrupId(ComboBox cb) => (cb.SelectedItem as Emlak.EmlakGrup)?.Id ?? 0;
    public static string GrupAd(ComboBox cb) => (cb.SelectedItem as Emlak.EmlakGrup)?.Adi ?? "";

    public static void TemsilciDoldur(ComboBox cb, IEnumerable<Emlak.SatisTemsilci> liste, int seciliId)
    {
        cb.Items.Clear();
        cb.Items.Add(Secilmedi);
        foreach (var t in liste) cb.Items.Add(t);
        // The placeholder is selected first, so it remains the selection when no representative
        // has seciliId.
        cb.SelectedIndex = 0;
        foreach (var o in cb.Items)
            if (o is Emlak.SatisTemsilci t && t.Id == seciliId) { cb.SelectedItem = o; return; }
    }

    public static int TemsilciId(ComboBox cb) => (cb.SelectedItem as Emlak.SatisTemsilci)?.Id ?? 0;

    /// <summary>Verilen döviz listesiyle bir seçim kutusu kurar.</summary>
    public static ComboBox DovizCombo(int w, List<string> dovizler)
    {
        // DropDownList allows only listed values, and no item starts selected.
        var cb = new ComboBox { Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
        foreach (var d in dovizler) cb.Items.Add(d);
        return cb;
    }

    public static ComboBox SecenekCombo(int w, IEnumerable<string> secenekler)
    {
        var cb = new ComboBox { Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
        foreach (var s in secenekler) cb.Items.Add(s);
        return cb;
    }

    /// <summary>
    /// Text that cannot be parsed reads as 0.
    /// </summary>
    public static decimal Sayi(TextBox t) => UretimUi.Sayi(t.Text, out var d) ? d : 0;
    /// <summary>
    /// Uses tr-TR with at most two decimals and no group separator: 1234.5 becomes "1234,5", and 0
    /// becomes "".
    /// </summary>
    public static string SayiYaz(decimal d) => d == 0 ? "" : d.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
    /// <summary>
    /// In a custom format the dots are literal characters, so the result is always day.month.year;
    /// null gives "".
    /// </summary>
    public static string Tarih(DateTime? t) => t?.ToString("dd.MM.yyyy") ?? "";

    public static GroupBox Grup(string baslik, int x, int y, int w, int h) => new()
    {
        Text = baslik, Location = new Point(x, y), Size = new Size(w, h),
        Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = UiTema.Vurgu, BackColor = UiTema.Panel
    };

    public static void Alan(Control kap, string etiket, int ex, Control c, int cx, int y)
    {
        kap.Controls.Add(UretimUi.Etiket(etiket, ex, y));
        c.Location = new Point(cx, y);
        // GroupBoxes keep their own font, check boxes get 9.5 pt and every other control gets 10
        // pt.
        if (c is not GroupBox) c.Font = c is CheckBox ? new Font("Segoe UI", 9.5F) : new Font("Segoe UI", 10F);
        kap.Controls.Add(c);
    }

    /// <summary>Kart üstü tarih kutusu — boş olamıyorsa dolu olur; boş olabiliyorsa
    /// <c>ShowCheckBox</c> gösterilir ve işaretsizken null okunur.</summary>
    public static DateTimePicker TarihKutu(bool bosOlabilir = false) => new()
    {
        Format = DateTimePickerFormat.Short, Width = 125,
        ShowCheckBox = bosOlabilir, Checked = !bosOlabilir
    };

    public static void TarihYaz(DateTimePicker p, DateTime? t)
    {
        // A year of 1900 or earlier is treated as no date; a picker that cannot be empty keeps its
        // current value in that case.
        if (t is { Year: > 1900 } d) { p.Value = d; p.Checked = true; }
        else if (p.ShowCheckBox) p.Checked = false;
    }

    /// <summary>
    /// Only the date part is returned, so any time on the picker is dropped.
    /// </summary>
    public static DateTime? TarihOku(DateTimePicker p) => p.ShowCheckBox && !p.Checked ? null : p.Value.Date;

    /// <summary>Grid'i ortak stile getirir; veri hatalarında istisna fırlatılmaz.</summary>
    public static void GridHazirla(DataGridView g, bool duzenlenebilir)
    {
        UretimUi.GridStil(g, duzenlenebilir);
        g.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
        g.DefaultCellStyle.BackColor = Color.White;
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
        g.DefaultCellStyle.SelectionForeColor = Color.White;
        // Cell values that do not fit their column are ignored instead of raising an error.
        g.DataError += (_, e) => e.ThrowException = false;
        // Read-only grids select whole rows.
        if (!duzenlenebilir) { g.ReadOnly = true; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; }
    }

    /// <summary>Tarih aralığı + Listele çubuğu. <paramref name="ek"/> verilirse Listele
    /// düğmesinden önce çubuğa eklenir.</summary>
    public static Panel TarihBar(DateTime t1, DateTime t2, Action<DateTime> t1Degisti,
        Action<DateTime> t2Degisti, Action listele, Control? ek = null)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2), WrapContents = false
        };
        Label Et(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0)
        };

        DateTimePicker Pk(DateTime v) => new()
        {
            Format = DateTimePickerFormat.Short, Value = v, Width = 120,
            Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 5, 0, 0)
        };

        var p1 = Pk(t1);
        // The callbacks receive only the date part on each change; the list itself reloads only
        // when Listele is clicked.
        p1.ValueChanged += (_, _) => t1Degisti(p1.Value.Date);
        var p2 = Pk(t2);
        p2.ValueChanged += (_, _) => t2Degisti(p2.Value.Date);
        var l = new PosButton
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216),
            Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2)
        };
        l.Click += (_, _) => listele();
        bar.Controls.Add(Et("Tarih:")); bar.Controls.Add(p1); bar.Controls.Add(Et("—")); bar.Controls.Add(p2);
        // The optional control sits between the second date and the Listele button.
        if (ek != null) bar.Controls.Add(ek);
        bar.Controls.Add(l);
        return bar;
    }

    public static void FisGoster(IWin32Window sahip, int fisId)
    {
        // A fisId of zero or less means the record has no voucher, and a message is shown instead.
        if (fisId <= 0) { Mesaj.Bilgi(sahip, "Muhasebe fişi yok."); return; }
        using var f = new MuhasebeFisKartForm(fisId);
        f.ShowDialog(sahip);
    }

    public static void HesapEkstresi(IWin32Window sahip, int hesapId, string baslik)
    {
        if (hesapId <= 0) { Mesaj.Bilgi(sahip, "Alıcı hesabı seçilmemiş."); return; }
        // EkstreDialog receives a delegate that fetches this account's statement rows for the two
        // dates it passes in.
        EkstreDialog.Goster(sahip, "Hesap Ekstresi", baslik, CariListForm.EkstreKaynak(),
            (t1, t2) => Satis.CariServis.Ekstre(hesapId, t1, t2, 0, true),
            "BORC", "ALACAK");
    }
}
