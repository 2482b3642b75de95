/*
 * Holds a year, month and workplace selection, deriving the month's first day and a Turkish
 * month-name label.
 */
using System.Globalization;
namespace ElmeMex.Masaustu.IK;

// Çalışma dönemi şeridindeki yıl/ay/işyeri seçimi.
public sealed record IkCalismaDonemi(int Yil, int Ay, int IsyeriId)
{
    public DateTime AyBas => new DateTime(Yil, Ay, 1);
    public string Ad => $"{CultureInfo.GetCultureInfo("tr-TR").DateTimeFormat.GetMonthName(Ay)} {Yil}";
}
