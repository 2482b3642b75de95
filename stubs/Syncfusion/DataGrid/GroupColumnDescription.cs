// Stand-in for Syncfusion's SfDataGrid grouping description (paid, not served), written from the
// program's calls: `Izgara.GroupColumnDescriptions.Count` and
// `Izgara.GroupColumnDescriptions.Add(new GroupColumnDescription { ColumnName = "…" })`.
using System.Collections.ObjectModel;

namespace Syncfusion.WinForms.DataGrid;

/// Groups the grid's rows by one column: the grid column's Name or its DataPropertyName.
public class GroupColumnDescription
{
    public string ColumnName { get; set; } = "";
}

/// The grid's grouping levels, outermost first; each change regroups the grid.
public sealed class GroupColumnDescriptionCollection : Collection<GroupColumnDescription>
{
    private readonly Action _degisti;

    internal GroupColumnDescriptionCollection(Action degisti) => _degisti = degisti;

    protected override void InsertItem(int index, GroupColumnDescription item)
    {
        base.InsertItem(index, item ?? throw new ArgumentNullException(nameof(item)));
        _degisti();
    }

    protected override void SetItem(int index, GroupColumnDescription item)
    {
        base.SetItem(index, item ?? throw new ArgumentNullException(nameof(item)));
        _degisti();
    }

    protected override void RemoveItem(int index)
    {
        base.RemoveItem(index);
        _degisti();
    }

    protected override void ClearItems()
    {
        base.ClearItems();
        _degisti();
    }
}
