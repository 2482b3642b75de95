// Stand-in for Syncfusion XlsIO's workbook and worksheet (paid, not served), written from the
// program's calls: Worksheets[i], Name, Range, UsedRange, SetColumnWidth, PageSetup
// .IsSummaryRowBelow, SaveAs(path), Close(). Each wraps an NPOI workbook or sheet.
using System.Drawing;
using System.Globalization;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using N = NPOI.SS.UserModel;

namespace Syncfusion.XlsIO;

internal sealed class Kitap : IWorkbook, IWorksheets
{
    private readonly Uygulama _uygulama;
    private readonly Dictionary<int, Sayfa> _sayfalar = new();
    // Styles made here, each with the look it was made for, and the cache that finds them again,
    // so cells that look alike share one style (.xls holds at most 4000 of them).
    private readonly Dictionary<short, StilTanim> _tanimlar = new();
    private readonly Dictionary<(StilTanim, short), N.ICellStyle> _stiller = new();
    private readonly Dictionary<(bool, double, short, string), N.IFont> _yazilar = new();
    private N.DataFormatter? _bicimleyici;
    private N.IFormulaEvaluator? _hesaplayici;

    internal N.IWorkbook Npoi { get; }

    internal Kitap(N.IWorkbook npoi, Uygulama uygulama)
    {
        Npoi = npoi;
        _uygulama = uygulama;
    }

    public IWorksheets Worksheets => this;

    public IWorksheet this[int index]
    {
        get
        {
            if (index < 0 || index >= Npoi.NumberOfSheets) throw new ArgumentOutOfRangeException(nameof(index));
            if (!_sayfalar.TryGetValue(index, out var s)) _sayfalar[index] = s = new Sayfa(this, index);
            return s;
        }
    }

    public void SaveAs(string fileName)
    {
        using var akis = new FileStream(fileName, FileMode.Create, FileAccess.Write);
        Npoi.Write(akis, true);
    }

    public void Close()
    {
        Npoi.Close();
        _uygulama.Kapandi(this);
    }

    /// The shown text of a cell, through its number format, in the current culture.
    internal string Goster(N.ICell hucre)
    {
        _bicimleyici ??= new N.DataFormatter(CultureInfo.CurrentCulture);
        try
        {
            _hesaplayici ??= Npoi.GetCreationHelper().CreateFormulaEvaluator();
            return _bicimleyici.FormatCellValue(hucre, _hesaplayici);
        }
        catch (Exception)
        {
            // A formula NPOI can't evaluate is shown by its cached value.
            return _bicimleyici.FormatCellValue(hucre);
        }
    }

    /// The result of a formula cell, or null when NPOI can't work it out (its cached value is used then).
    internal N.CellValue? Hesapla(N.ICell hucre)
    {
        try
        {
            _hesaplayici ??= Npoi.GetCreationHelper().CreateFormulaEvaluator();
            return _hesaplayici.Evaluate(hucre);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// The look of a style: its own record when made here, else read from its font and format.
    internal StilTanim StilOku(N.ICellStyle st)
    {
        if (_tanimlar.TryGetValue(st.Index, out var t)) return t;
        var f = st.GetFont(Npoi);
        return new StilTanim(f.IsBold, f.FontHeightInPoints, f.Color, null, st.GetDataFormatString() ?? "General");
    }

    /// The style that gives the wanted look, made from `kaynak` (a style of the file, or style 0 for ours).
    internal N.ICellStyle StilBul(N.ICellStyle mevcut, StilTanim t)
    {
        short kaynak = _tanimlar.ContainsKey(mevcut.Index) ? (short)0 : mevcut.Index;
        if (_stiller.TryGetValue((t, kaynak), out var st)) return st;
        st = Npoi.CreateCellStyle();
        st.CloneStyleFrom(Npoi.GetCellStyleAt(kaynak));
        st.SetFont(YaziBul(t, Npoi.GetCellStyleAt(kaynak).GetFont(Npoi).FontName));
        st.DataFormat = Npoi.CreateDataFormat().GetFormat(t.Bicim);
        if (t.Dolgu is int argb)
        {
            var c = Color.FromArgb(argb);
            if (st is XSSFCellStyle xs) xs.SetFillForegroundColor(new XSSFColor(new[] { c.R, c.G, c.B }));
            else st.FillForegroundColor = ((HSSFWorkbook)Npoi).GetCustomPalette().FindSimilarColor(c.R, c.G, c.B).Indexed;
            st.FillPattern = N.FillPattern.SolidForeground;
        }
        _tanimlar[st.Index] = t;
        _stiller[(t, kaynak)] = st;
        return st;
    }

    private N.IFont YaziBul(StilTanim t, string ad)
    {
        var anahtar = (t.Kalin, t.Boyut, t.YaziRengi, ad);
        if (_yazilar.TryGetValue(anahtar, out var f)) return f;
        f = Npoi.CreateFont();
        f.FontName = ad;
        f.IsBold = t.Kalin;
        f.FontHeightInPoints = t.Boyut;
        f.Color = t.YaziRengi;
        return _yazilar[anahtar] = f;
    }
}

/// The look of a cell that the program sets: bold, font size, font colour (palette index),
/// solid fill (ARGB, null for none) and number format.
internal readonly record struct StilTanim(bool Kalin, double Boyut, short YaziRengi, int? Dolgu, string Bicim);

internal sealed class Sayfa : IWorksheet, IPageSetup
{
    private readonly Kitap _kitap;
    private readonly int _sira;

    internal Sayfa(Kitap kitap, int sira)
    {
        _kitap = kitap;
        _sira = sira;
    }

    internal Kitap Kitap => _kitap;
    internal N.ISheet Npoi => _kitap.Npoi.GetSheetAt(_sira);

    public string Name
    {
        get => _kitap.Npoi.GetSheetName(_sira);
        // Characters Excel refuses in a sheet name (screen titles like "Grup / Ürün Satış Raporu"
        // have them) are written as '-'.
        set => _kitap.Npoi.SetSheetName(_sira, new string(value.Select(ch => "\\/?*[]:".IndexOf(ch) >= 0 ? '-' : ch).ToArray()));
    }

    public IRange Range => new Aralik(this, 1, 1,
        _kitap.Npoi.SpreadsheetVersion.MaxRows, _kitap.Npoi.SpreadsheetVersion.MaxColumns);

    public IRange UsedRange
    {
        get
        {
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
            var s = Npoi;
            for (int r = s.FirstRowNum; r <= s.LastRowNum; r++)
            {
                var satir = s.GetRow(r);
                if (satir is null || satir.LastCellNum <= 0) continue;
                for (int c = Math.Max(0, (int)satir.FirstCellNum); c < satir.LastCellNum; c++)
                {
                    var h = satir.GetCell(c);
                    if (h is null || h.CellType == N.CellType.Blank) continue;
                    r1 = Math.Min(r1, r + 1); r2 = Math.Max(r2, r + 1);
                    c1 = Math.Min(c1, c + 1); c2 = Math.Max(c2, c + 1);
                }
            }
            return r2 == 0 ? new Aralik(this, 0, 0, 0, 0) : new Aralik(this, r1, c1, r2, c2);
        }
    }

    public IPageSetup PageSetup => this;

    public bool IsSummaryRowBelow
    {
        get => Npoi.RowSumsBelow;
        set => Npoi.RowSumsBelow = value;
    }

    public void SetColumnWidth(int column, double width) =>
        Npoi.SetColumnWidth(column - 1, Math.Min(255d, Math.Max(0d, width)) * 256);
}
