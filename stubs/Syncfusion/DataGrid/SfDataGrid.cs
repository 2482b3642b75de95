// Stand-in for Syncfusion's SfDataGrid (paid, not served), written from the program's calls. The
// report screens (BaseGruplamaliRaporForm's subclasses) use their grid `Izgara` as a data grid and
// call `GroupColumnDescriptions` on it; so this grid is WinForms' DataGridView (DataSource, Columns,
// Rows, CurrentRow, SelectedRows, CellDoubleClick, CellFormatting … as DataGridView has them) plus
// grouping: rows are kept in order of the group columns (before any other sort of the bound
// BindingSource or DataView) and each group's first row carries a caption band with the group's
// value and row count.
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Syncfusion.WinForms.DataGrid;

public class SfDataGrid : DataGridView
{
    private const int BantYuksekligi = 22;
    // Sort prefix this grid put on the bound list for its group columns.
    private string _onEk = "";
    private bool _gruplaniyor;
    // Caption of each row that starts a group (row index → text).
    private readonly Dictionary<int, string> _basliklar = new();
    private readonly HashSet<int> _bantliSatirlar = new();

    public SfDataGrid()
    {
        GroupColumnDescriptions = new GroupColumnDescriptionCollection(Grupla);
    }

    /// Grouping levels, outermost first.
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public GroupColumnDescriptionCollection GroupColumnDescriptions { get; }

    protected override void OnDataBindingComplete(DataGridViewBindingCompleteEventArgs e)
    {
        base.OnDataBindingComplete(e);
        Grupla();
    }

    // A new sort or filter on the bound list (set by its owner) regroups too: Mono's grid raises no
    // DataBindingComplete for it. The regrouping waits until the grid has taken the change.
    private IBindingList? _izlenen;
    private bool _bekliyor;

    protected override void OnDataSourceChanged(EventArgs e)
    {
        base.OnDataSourceChanged(e);
        ListeyiIzle();
    }

    protected override void OnDataMemberChanged(EventArgs e)
    {
        base.OnDataMemberChanged(e);
        ListeyiIzle();
    }

    protected override void OnBindingContextChanged(EventArgs e)
    {
        base.OnBindingContextChanged(e);
        ListeyiIzle();
    }

    private void ListeyiIzle()
    {
        if (_izlenen is not null) _izlenen.ListChanged -= ListeDegisti;
        _izlenen = Yonetici()?.List as IBindingList;
        if (_izlenen is not null) _izlenen.ListChanged += ListeDegisti;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && _izlenen is not null) { _izlenen.ListChanged -= ListeDegisti; _izlenen = null; }
        base.Dispose(disposing);
    }

    private void ListeDegisti(object? sender, ListChangedEventArgs e)
    {
        if (_gruplaniyor || GroupColumnDescriptions.Count == 0 || _bekliyor) return;
        if (!IsHandleCreated) { Grupla(); return; }
        _bekliyor = true;
        BeginInvoke(new Action(() => { _bekliyor = false; Grupla(); }));
    }

    protected override void OnSorted(EventArgs e)
    {
        base.OnSorted(e);
        Grupla();
    }

    // ---- grouping ----

    private CurrencyManager? Yonetici()
    {
        if (DataSource is null || BindingContext is null) return null;
        try { return BindingContext[DataSource, DataMember] as CurrencyManager; }
        catch (ArgumentException) { return null; }
    }

    /// The data field a group column names: a grid column's DataPropertyName, else the name itself.
    private string Alan(GroupColumnDescription g)
    {
        var kolon = KolonBul(g.ColumnName);
        return kolon is not null && !string.IsNullOrEmpty(kolon.DataPropertyName) ? kolon.DataPropertyName : g.ColumnName;
    }

    private DataGridViewColumn? KolonBul(string ad) =>
        Columns.Contains(ad) ? Columns[ad]
            : Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => string.Equals(c.DataPropertyName, ad, StringComparison.OrdinalIgnoreCase));

    /// Sorts the bound list by the group columns, then marks where each group starts.
    private void Grupla()
    {
        if (_gruplaniyor) return;
        _gruplaniyor = true;
        try
        {
            SiralamaUygula();
            BantlariKur();
        }
        finally { _gruplaniyor = false; }
    }

    private void SiralamaUygula()
    {
        var liste = Yonetici()?.List;
        Func<string>? oku = null;
        Action<string>? yaz = null;
        if (liste is BindingSource bs && bs.SupportsSorting) { oku = () => bs.Sort ?? ""; yaz = s => bs.Sort = s; }
        else if (liste is DataView dv) { oku = () => dv.Sort ?? ""; yaz = s => dv.Sort = s; }
        if (oku is null || yaz is null) return;

        // What follows this grid's own prefix is the sort someone else set; a sort set without the
        // prefix replaces it whole.
        string mevcut = oku();
        string kalan = _onEk.Length > 0 && mevcut == _onEk ? ""
            : _onEk.Length > 0 && mevcut.StartsWith(_onEk + ", ", StringComparison.Ordinal) ? mevcut.Substring(_onEk.Length + 2)
            : mevcut;
        var ozellikler = Yonetici()!.GetItemProperties();
        var alanlar = GroupColumnDescriptions.Select(Alan).Where(a => ozellikler.Find(a, true) is not null).Distinct().ToList();
        // A plain name is written bare: Mono's BindingSource doesn't take [brackets] in Sort.
        _onEk = string.Join(", ", alanlar.Select(a => (a.All(ch => char.IsLetterOrDigit(ch) || ch == '_') ? a : "[" + a + "]") + " ASC"));
        string yeni = _onEk.Length == 0 ? kalan : kalan.Length == 0 ? _onEk : _onEk + ", " + kalan;
        if (yeni != mevcut) yaz(yeni);
    }

    private object? Deger(CurrencyManager? cm, PropertyDescriptorCollection? ozellikler, int satir, GroupColumnDescription g)
    {
        if (cm is not null && ozellikler?.Find(Alan(g), true) is { } pd && satir < cm.Count)
            return pd.GetValue(cm.List[satir]);
        var kolon = KolonBul(g.ColumnName);
        return kolon is null ? null : Rows[satir].Cells[kolon.Index].Value;
    }

    private static string Metin(object? v) => v is null || v is DBNull ? "(boş)" : Convert.ToString(v) ?? "";

    private void BantlariKur()
    {
        // Rows that carried a caption get their own look back first.
        foreach (int i in _bantliSatirlar.Where(i => i < Rows.Count))
        {
            Rows[i].DefaultCellStyle.Padding = Padding.Empty;
            Rows[i].Height = RowTemplate.Height;
        }
        _bantliSatirlar.Clear();
        _basliklar.Clear();
        if (GroupColumnDescriptions.Count == 0) { Invalidate(); return; }

        var cm = Yonetici();
        var ozellikler = cm?.GetItemProperties();
        int adet = Rows.Count - (AllowUserToAddRows ? 1 : 0);
        var basliklar = GroupColumnDescriptions.Select(g => KolonBul(g.ColumnName)?.HeaderText is { Length: > 0 } h ? h : g.ColumnName).ToList();
        string[]? onceki = null;
        int baslangic = 0;
        for (int i = 0; i <= adet; i++)
        {
            string[]? anahtar = i < adet ? GroupColumnDescriptions.Select(g => Metin(Deger(cm, ozellikler, i, g))).ToArray() : null;
            if (anahtar is not null && onceki is not null && anahtar.SequenceEqual(onceki)) continue;
            if (onceki is not null)
                _basliklar[baslangic] = string.Join("   ·   ", basliklar.Select((b, k) => b + ": " + onceki[k])) + $"   —   {i - baslangic} kayıt";
            onceki = anahtar;
            baslangic = i;
        }
        foreach (int i in _basliklar.Keys)
        {
            var satir = Rows[i];
            satir.Height = RowTemplate.Height + BantYuksekligi;
            satir.DefaultCellStyle.Padding = new Padding(0, BantYuksekligi, 0, 0);
            _bantliSatirlar.Add(i);
        }
        Invalidate();
    }

    protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
    {
        base.OnRowPostPaint(e);
        if (!_basliklar.TryGetValue(e.RowIndex, out var metin)) return;
        var bant = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, e.RowBounds.Width, BantYuksekligi);
        using var zemin = new SolidBrush(Color.FromArgb(226, 232, 240));
        using var yazi = new Font(Font, FontStyle.Bold);
        e.Graphics.FillRectangle(zemin, bant);
        TextRenderer.DrawText(e.Graphics, "▾ " + metin, yazi, new Rectangle(bant.Left + 6, bant.Top, bant.Width - 6, bant.Height),
            Color.FromArgb(30, 41, 59), TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
