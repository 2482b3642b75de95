// Stand-in for Syncfusion XlsIO (paid, not served), written from the program's calls
// (BaseListForm, EkstreDialog, GenelHesapEkstresiForm, SayimForm, ExcelCariAktarForm,
// IkPdksAktarForm, IkFormlar, TeraziPluServis): the interfaces and enums they name, with only the
// members they use. The work is done by NPOI (see Kitap.cs, Aralik.cs).
using System.Drawing;

namespace Syncfusion.XlsIO;

/// File format of the workbooks that Workbooks.Create makes.
public enum ExcelVersion
{
    /// Binary .xls (BIFF8), written by NPOI's HSSF.
    Excel97to2003,
    /// Office Open XML .xlsx, written by NPOI's XSSF.
    Xlsx,
}

/// Colours of Excel's indexed palette; the value is the palette index.
public enum ExcelKnownColors
{
    White = 9,
}

/// Direction of an outline group.
public enum ExcelGroupBy
{
    ByRows,
}

public interface IApplication
{
    ExcelVersion DefaultVersion { get; set; }
    IWorkbooks Workbooks { get; }
}

public interface IWorkbooks
{
    /// New workbook with the given number of sheets (Sheet1, Sheet2, …) in DefaultVersion's format.
    IWorkbook Create(int worksheetCount);
    /// Reads an .xlsx or .xls file (the format is taken from its content).
    IWorkbook Open(string fileName);
}

public interface IWorkbook
{
    IWorksheets Worksheets { get; }
    void SaveAs(string fileName);
    void Close();
}

public interface IWorksheets
{
    IWorksheet this[int index] { get; }
}

public interface IWorksheet
{
    string Name { get; set; }
    /// The whole sheet; its indexers address cells by 1-based row and column.
    IRange Range { get; }
    /// The rectangle from the first to the last non-empty cell; LastRow and LastColumn are 0 on an empty sheet.
    IRange UsedRange { get; }
    IPageSetup PageSetup { get; }
    /// Width of a 1-based column in characters.
    void SetColumnWidth(int column, double width);
}

public interface IPageSetup
{
    /// Outline summary rows sit below their detail rows.
    bool IsSummaryRowBelow { get; set; }
}

public interface IRange
{
    /// One cell, 1-based, counted from the top left of the sheet.
    IRange this[int row, int column] { get; }
    /// The rectangle from (row, column) to (lastRow, lastColumn), 1-based.
    IRange this[int row, int column, int lastRow, int lastColumn] { get; }

    /// Text of the first cell (its string, else its shown text); setting it writes a text value to every cell.
    string Text { get; set; }
    /// Number of the first cell (NaN when it holds none); setting it writes a number to every cell.
    double Number { get; set; }
    /// Date of the first cell (DateTime.MinValue when it holds none); setting it writes a date to every cell.
    DateTime DateTime { get; set; }
    /// Number format of the first cell; setting it formats every cell.
    string NumberFormat { get; set; }
    /// Value of the first cell: null, string, double, DateTime (date-formatted number) or bool.
    object? Value2 { get; }
    bool HasNumber { get; }
    bool HasDateTime { get; }
    /// The first cell's value as the sheet shows it, through its number format.
    string DisplayText { get; }
    int LastRow { get; }
    int LastColumn { get; }
    IStyle CellStyle { get; }

    void Merge();
    /// Sets each column of the range to the width of its longest shown text.
    void AutofitColumns();
    void Group(ExcelGroupBy groupBy, bool collapse);
}

public interface IStyle
{
    IFont Font { get; }
    /// Solid fill colour of the cells.
    Color Color { get; set; }
}

public interface IFont
{
    bool Bold { get; set; }
    /// Size in points.
    double Size { get; set; }
    ExcelKnownColors Color { get; set; }
}
