/*
 * Carries four strings together as one immutable value, compared by content.
 */
namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Instances with equal strings in all four properties compare equal.
/// </summary>
public sealed record CariOnDoldur(string Unvan, string Adres, string Vd, string VdNo);
