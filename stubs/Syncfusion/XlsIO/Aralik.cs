// Stand-in for Syncfusion XlsIO's range, cell style and font (paid, not served), written from the
// program's calls: Range[r, c] and Range[r1, c1, r2, c2]; Text, Number, DateTime, NumberFormat,
// Value2, HasNumber, HasDateTime, DisplayText, LastRow, LastColumn; CellStyle.Font.Bold / .Size /
// .Color and CellStyle.Color; Merge, AutofitColumns, Group. Cells are NPOI cells.
using System.Drawing;
using NPOI.SS.Util;
using N = NPOI.SS.UserModel;

namespace Syncfusion.XlsIO;

internal sealed class Aralik : IRange
{
    private readonly Sayfa _sayfa;
    private readonly int _r1, _c1, _r2, _c2;

    internal Aralik(Sayfa sayfa, int r1, int c1, int r2, int c2)
    {
        _sayfa = sayfa;
        _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2;
    }

    public IRange this[int row, int column] => this[row, column, row, column];

    public IRange this[int row, int column, int lastRow, int lastColumn]
    {
        get
        {
            if (row < 1 || column < 1 || lastRow < row || lastColumn < column)
                throw new ArgumentOutOfRangeException(nameof(row), $"Geçersiz aralık: {row},{column} - {lastRow},{lastColumn}");
            return new Aralik(_sayfa, row, column, lastRow, lastColumn);
        }
    }

    public int LastRow => _r2;
    public int LastColumn => _c2;

    // ---- cells ----

    /// The first cell, or null when it doesn't exist yet.
    private N.ICell? Ilk => _r1 < 1 ? null : _sayfa.Npoi.GetRow(_r1 - 1)?.GetCell(_c1 - 1);

    /// Every cell of the range, made where missing (for writing).
    private IEnumerable<N.ICell> Hucreler()
    {
        var s = _sayfa.Npoi;
        for (int r = _r1; r <= _r2; r++)
        {
            var satir = s.GetRow(r - 1) ?? s.CreateRow(r - 1);
            for (int c = _c1; c <= _c2; c++)
                yield return satir.GetCell(c - 1) ?? satir.CreateCell(c - 1);
        }
    }

    /// The type of the value a cell holds; a formula counts as its result.
    private N.CellType Tur(N.ICell h) => h.CellType == N.CellType.Formula ? _sayfa.Kitap.Hesapla(h)?.CellType ?? h.CachedFormulaResultType : h.CellType;

    private double Sayi(N.ICell h) => h.CellType == N.CellType.Formula && _sayfa.Kitap.Hesapla(h) is { } d ? d.NumberValue : h.NumericCellValue;

    private string Dizi(N.ICell h) => h.CellType == N.CellType.Formula && _sayfa.Kitap.Hesapla(h) is { } d ? d.StringValue : h.StringCellValue;

    private bool Mantik(N.ICell h) => h.CellType == N.CellType.Formula && _sayfa.Kitap.Hesapla(h) is { } d ? d.BooleanValue : h.BooleanCellValue;

    private DateTime? Tarih(N.ICell h) => h.CellType == N.CellType.Formula ? N.DateUtil.GetJavaDate(Sayi(h)) : h.DateCellValue;

    private static bool TarihMi(N.ICell h)
    {
        try { return N.DateUtil.IsCellDateFormatted(h); }
        catch (Exception) { return false; }
    }

    // ---- values ----

    public string Text
    {
        get
        {
            var h = Ilk;
            if (h is null) return "";
            return Tur(h) == N.CellType.String ? Dizi(h) : _sayfa.Kitap.Goster(h);
        }
        set { foreach (var h in Hucreler()) h.SetCellValue(value ?? ""); }
    }

    public double Number
    {
        get => Ilk is { } h && Tur(h) == N.CellType.Numeric ? Sayi(h) : double.NaN;
        set { foreach (var h in Hucreler()) h.SetCellValue(value); }
    }

    public DateTime DateTime
    {
        get => HasDateTime ? Tarih(Ilk!) ?? DateTime.MinValue : DateTime.MinValue;
        set
        {
            foreach (var h in Hucreler())
            {
                h.SetCellValue(value);
                // A date needs a date format to be shown as one; Excel's built-in short date is used
                // unless the cell already has a date format.
                if (!TarihMi(h)) StilDegistir(h, t => t with { Bicim = "m/d/yy" });
            }
        }
    }

    public string NumberFormat
    {
        get => Ilk?.CellStyle?.GetDataFormatString() ?? "General";
        set { foreach (var h in Hucreler()) StilDegistir(h, t => t with { Bicim = value }); }
    }

    public object? Value2
    {
        get
        {
            var h = Ilk;
            if (h is null) return null;
            return Tur(h) switch
            {
                N.CellType.String => Dizi(h),
                N.CellType.Numeric => TarihMi(h) ? Tarih(h) : Sayi(h),
                N.CellType.Boolean => Mantik(h),
                N.CellType.Error => _sayfa.Kitap.Goster(h),
                _ => null,
            };
        }
    }

    public bool HasNumber => Ilk is { } h && Tur(h) == N.CellType.Numeric && !TarihMi(h);

    public bool HasDateTime => Ilk is { } h && Tur(h) == N.CellType.Numeric && TarihMi(h);

    public string DisplayText => Ilk is { } h ? _sayfa.Kitap.Goster(h) : "";

    // ---- style ----

    public IStyle CellStyle => new Stil(this);

    internal StilTanim StilOku() =>
        _sayfa.Kitap.StilOku(Ilk?.CellStyle ?? _sayfa.Kitap.Npoi.GetCellStyleAt(0));

    /// Gives each cell the style of its current look changed by `degistir`.
    internal void StilDegistir(Func<StilTanim, StilTanim> degistir)
    {
        foreach (var h in Hucreler()) StilDegistir(h, degistir);
    }

    private void StilDegistir(N.ICell h, Func<StilTanim, StilTanim> degistir)
    {
        var kitap = _sayfa.Kitap;
        h.CellStyle = kitap.StilBul(h.CellStyle, degistir(kitap.StilOku(h.CellStyle)));
    }

    // ---- layout ----

    public void Merge()
    {
        if (_r1 == _r2 && _c1 == _c2) return;
        _ = Hucreler().Count();
        _sayfa.Npoi.AddMergedRegion(new CellRangeAddress(_r1 - 1, _r2 - 1, _c1 - 1, _c2 - 1));
    }

    public void AutofitColumns()
    {
        if (_r2 < 1) return;
        var s = _sayfa.Npoi;
        // Text of a cell merged across columns belongs to no single column, so it is left out.
        var birlesik = s.MergedRegions.Where(m => m.LastColumn > m.FirstColumn).ToList();
        for (int c = _c1; c <= _c2; c++)
        {
            double en = 0;
            for (int r = _r1; r <= _r2; r++)
            {
                var h = s.GetRow(r - 1)?.GetCell(c - 1);
                if (h is null || h.CellType == N.CellType.Blank) continue;
                if (birlesik.Any(m => m.IsInRange(r - 1, c - 1))) continue;
                var t = _sayfa.Kitap.StilOku(h.CellStyle);
                int uzunluk = _sayfa.Kitap.Goster(h).Split('\n').Max(x => x.Length);
                // A character is about one width unit at 11 pt; bold text is about a tenth wider.
                en = Math.Max(en, uzunluk * (t.Boyut / 11d) * (t.Kalin ? 1.1 : 1d));
            }
            if (en > 0) s.SetColumnWidth(c - 1, Math.Min(255d, en + 2) * 256);
        }
    }

    public void Group(ExcelGroupBy groupBy, bool collapse)
    {
        var s = _sayfa.Npoi;
        s.GroupRow(_r1 - 1, _r2 - 1);
        if (collapse) s.SetRowGroupCollapsed(_r1 - 1, true);
    }
}

internal sealed class Stil : IStyle
{
    private readonly Aralik _aralik;

    internal Stil(Aralik aralik) => _aralik = aralik;

    public IFont Font => new Yazi(_aralik);

    public Color Color
    {
        get => _aralik.StilOku().Dolgu is int argb ? Color.FromArgb(argb) : Color.Empty;
        set => _aralik.StilDegistir(t => t with { Dolgu = Color.FromArgb(255, value).ToArgb() });
    }
}

internal sealed class Yazi : IFont
{
    private readonly Aralik _aralik;

    internal Yazi(Aralik aralik) => _aralik = aralik;

    public bool Bold
    {
        get => _aralik.StilOku().Kalin;
        set => _aralik.StilDegistir(t => t with { Kalin = value });
    }

    public double Size
    {
        get => _aralik.StilOku().Boyut;
        set => _aralik.StilDegistir(t => t with { Boyut = value });
    }

    public ExcelKnownColors Color
    {
        get => (ExcelKnownColors)_aralik.StilOku().YaziRengi;
        set => _aralik.StilDegistir(t => t with { YaziRengi = (short)value });
    }
}
