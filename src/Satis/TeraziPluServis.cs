/*
 * Exports stock items whose barcode starts with one of the configured scale prefixes to an Excel
 * 97-2003 file for a label scale. Listele builds one of two column layouts depending on
 * TeraziTuru, both filtered by the WHERE fragment and parameters from OnekKosulu. ExcelYaz writes
 * a DataTable to a PLUSHEET sheet in the folder from Klasor, under the name from DosyaAdi. Pass
 * ExcelYaz the same scale type used for Listele so the file name matches the layout.
 */
using System.Data;
using System.IO;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using Syncfusion.XlsIO;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// PLU transferi: barkod öneklerine uyan STOK kayıtlarını terazi PLU Excel dosyasına yazar.
/// </summary>
public static class TeraziPluServis
{
    private static int FirmaId => Oturum.Kullanici.FirmaId;

    /// <summary>
    /// Cas maps to CAS.xls; every other type shares CASCL3000.xls and the second layout in Listele.
    /// </summary>
    public static string DosyaAdi(TeraziTuru t) => t == TeraziTuru.Cas ? "CAS.xls" : "CASCL3000.xls";

    /// <summary>PLUSHEET satırları.</summary>
    public static DataTable Listele(TeraziTuru t)
    {
        var (onek, onekParam) = OnekKosulu();
        // Non-Cas layout accepts any non-empty PLUNO. PLU type is '2' for units ADET or AD, after
        // trimming and upper-casing, else '1'. Names are cut to 20 characters, and price is
        // multiplied by 100 and rounded, e.g. 12.345 gives 1235.
        if (t != TeraziTuru.Cas)
            return SpHelper.SorguTablo(
                "SELECT '1' AS [1.Department No], PLUNO AS [2.PLU No],\n" +
                "                     CASE WHEN UPPER(LTRIM(RTRIM(ISNULL(BIRIM,'')))) IN ('ADET','AD') THEN '2' ELSE '1' END AS [4.PLU Type],\n" +
                "                     PLUNO AS [11.ItemCode], SUBSTRING(ISNULL(ADI,''),1,20) AS [10.Name],\n" +
                "                     CAST(ROUND(ISNULL(SFIYAT1,0)*100,0) AS INT) AS [6.Price]\n" +
                "              FROM STOK WITH (NOLOCK)\n" +
                $"              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND LEN(PLUNO)>=1 AND {onek}\n" +
                "              ORDER BY PLUNO", onekParam);
        // Cas layout requires PLUNO of exactly 4 characters. Name2 uses EK2 unless it is NULL or
        // empty, then ADI. ValiDate is NULL, so ExcelYaz leaves that cell blank.
        return SpHelper.SorguTablo(
            "SELECT PLUNO AS [PLUNo], PLUNO AS [ItemCode],\n" +
            "                     SUBSTRING(ISNULL(ADI,''),1,20) AS [Name1],\n" +
            "                     SUBSTRING(ISNULL(NULLIF(EK2,''),ISNULL(ADI,'')),1,20) AS [Name2],\n" +
            "                     CAST(ROUND(ISNULL(SFIYAT1,0)*100,0) AS INT) AS [UPrice],\n" +
            "                     CAST(NULL AS INT) AS [ValiDate], 0 AS [Tare], 0 AS [GCode], 0 AS [MessageNo]\n" +
            "              FROM STOK WITH (NOLOCK)\n" +
            $"              WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 AND LEN(PLUNO)=4 AND {onek}\n" +
            "              ORDER BY PLUNO", onekParam);
    }

    /// <summary>Barkod önek koşulu; önekler parametreden okunur.</summary>
    private static (string Where, (string Ad, object Deger)[] Param) OnekKosulu()
    {
        // Splits, trims, drops empties and duplicates: " 27, ,28,27" gives 27 and 28. If nothing
        // remains, Common.Barkod.VarsayilanOnekler is used.
        string[] oneks = ParamServis.Metin("Terazi Barkod Önekleri", "27,28,29")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToArray();
        if (oneks.Length == 0) oneks = Common.Barkod.VarsayilanOnekler;
        // @F comes first because both queries in Listele filter on it.
        var paramlar = new List<(string, object)> { ("@F", FirmaId) };
        var parcalar = new List<string>();
        for (int i = 0; i < oneks.Length; i++)
        {
            // Each prefix gets its own parameter, @O0, @O1 and so on, and the OR list is wrapped
            // in parentheses so it combines correctly with the surrounding AND conditions.
            parcalar.Add($"BARKOD LIKE @O{i} + '%'");
            paramlar.Add(($"@O{i}", oneks[i]));
        }
        return ("(" + string.Join(" OR ", parcalar) + ")", paramlar.ToArray());
    }

    /// <summary>Teraziye giden dosyayi yazdigimiz klasor (ayarlardan). Bos ise uygulamanin yanindaki klasor.</summary>
    public static string Klasor()
    {
        // A missing or blank setting falls back to the application's base directory.
        string kayitli = (Ayarlar.Al("TeraziPluKlasor") ?? "").Trim();
        return kayitli.Length > 0 ? kayitli : AppContext.BaseDirectory;
    }

    /// <summary>Excel üret — PLUSHEET sayfa adı. Dosya yolu döndürülür.</summary>
    public static string ExcelYaz(TeraziTuru t, DataTable tablo)
    {
        string hedef = Klasor();
        Directory.CreateDirectory(hedef);
        string yol = Path.Combine(hedef, DosyaAdi(t));
        using var xls = new ExcelEngine();
        xls.Excel.DefaultVersion = ExcelVersion.Excel97to2003;
        IWorkbook wb = xls.Excel.Workbooks.Create(1);
        IWorksheet ws = wb.Worksheets[0];
        ws.Name = "PLUSHEET";
        // Worksheet ranges are 1-based: row 1 holds bold 10-point column names, and each column
        // gets width 15.
        for (int c = 0; c < tablo.Columns.Count; c++)
        {
            var h = ws.Range[1, c + 1];
            h.Text = tablo.Columns[c].ColumnName;
            h.CellStyle.Font.Bold = true;
            h.CellStyle.Font.Size = 10;
            ws.SetColumnWidth(c + 1, 15);
        }
        // Data starts on row 2. Font size is set before the DBNull check, so empty cells are still
        // styled. Numeric values are written as numbers, and everything else as trimmed text.
        for (int r = 0; r < tablo.Rows.Count; r++)
        {
            for (int c = 0; c < tablo.Columns.Count; c++)
            {
                var hucre = ws.Range[r + 2, c + 1];
                object? deger = tablo.Rows[r][c];
                hucre.CellStyle.Font.Size = 8;
                if (deger == DBNull.Value) continue;
                if (deger is int or long or short or decimal or double or float)
                    hucre.Number = Convert.ToDouble(deger);
                else
                    hucre.Text = deger?.ToString()?.Trim() ?? "";
            }
        }
        wb.SaveAs(yol);
        return yol;
    }
}
