/*
 * Describes a work shift with start and end times, break minutes and a display color.
 */
using System.Drawing;

namespace ElmeMex.Masaustu.IK;

public sealed class IkVardiya
{
    public int Id, MolaDk, Renk, Sira;
    public string Kodu = "", Adi = "", Aciklama = "";
    public TimeSpan Baslangic = new(8, 0, 0), Bitis = new(17, 0, 0);
    public bool Gece;
    /// <summary>
    /// An end at or before the start crosses midnight and adds a day; 22:00–06:00 with a 30-minute
    /// break gives 7.5 hours.
    /// </summary>
    public decimal NetSaat => Math.Max(0, (decimal)(Bitis - Baslangic + (Bitis <= Baslangic ? TimeSpan.FromDays(1) : TimeSpan.Zero)).TotalMinutes - MolaDk) / 60m;
    public string SaatMetni => $"{Baslangic:hh\\:mm}-{Bitis:hh\\:mm}";
    public Color RenkC => Renk != 0 ? Color.FromArgb(Renk) : Color.FromArgb(59, 130, 246);
    public override string ToString() => $"{Kodu} - {Adi} ({SaatMetni})";
}
