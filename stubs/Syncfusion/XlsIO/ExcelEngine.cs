// Stand-in for Syncfusion XlsIO's ExcelEngine (paid, not served), written from the program's
// calls: `using var e = new ExcelEngine(); e.Excel.DefaultVersion = …; e.Excel.Workbooks.Create(1)
// / .Open(path)`. Workbooks are NPOI workbooks (XSSF for .xlsx, HSSF for .xls).
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using N = NPOI.SS.UserModel;

namespace Syncfusion.XlsIO;

public sealed class ExcelEngine : IDisposable
{
    private readonly Uygulama _uygulama = new();

    public IApplication Excel => _uygulama;

    /// Closes the workbooks this engine made or opened that are still open.
    public void Dispose() => _uygulama.HepsiniKapat();
}

internal sealed class Uygulama : IApplication, IWorkbooks
{
    private readonly List<Kitap> _acik = new();

    public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;

    public IWorkbooks Workbooks => this;

    public IWorkbook Create(int worksheetCount)
    {
        if (worksheetCount < 1) throw new ArgumentOutOfRangeException(nameof(worksheetCount));
        N.IWorkbook wb = DefaultVersion == ExcelVersion.Excel97to2003 ? new HSSFWorkbook() : new XSSFWorkbook();
        for (int i = 1; i <= worksheetCount; i++) wb.CreateSheet("Sheet" + i);
        return Ekle(new Kitap(wb, this));
    }

    public IWorkbook Open(string fileName)
    {
        // The file is read whole and released at once, so it may stay open in another program.
        using var akis = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bellek = new MemoryStream();
        akis.CopyTo(bellek);
        bellek.Position = 0;
        return Ekle(new Kitap(N.WorkbookFactory.Create(bellek), this));
    }

    private Kitap Ekle(Kitap k)
    {
        _acik.Add(k);
        return k;
    }

    internal void Kapandi(Kitap k) => _acik.Remove(k);

    internal void HepsiniKapat()
    {
        foreach (var k in _acik.ToList()) k.Close();
    }
}
