namespace ElmeMex.Masaustu.Common;

public static partial class Surum
{
    /// <summary>
    /// One release note: version number, date as text, title and bullet items.
    /// </summary>
    public sealed record Not(string SurumNo, string Tarih,
        string Baslik, string[] Maddeler);
}
