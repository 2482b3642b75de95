/*
 * Holds Surum's release notes as Not records, newest first. Each note pairs a version number and a
 * date string with a title and its items.
 */
namespace ElmeMex.Masaustu.Common;

public static partial class Surum
{
    /// <summary>
    /// Tarih is kept as plain text and is never parsed.
    /// </summary>
    public sealed record Not(string SurumNo, string Tarih,
        string Baslik, string[] Maddeler);

    /// <summary>Sürüm notları, en yenisi başta.</summary>
    public static readonly Not[] Notlar =
    [
        new(No, "14.12.2026", "Ana pencere ve modül menüsü",
        [
            "Ana pencere: firmada etkin ve yetkili modüllerin menüsü, ekranlar sekmelerde açılır.",
            "Ekran yetkileri menüde ve açılan ekranda uygulanır.",
        ]),
    ];
}
