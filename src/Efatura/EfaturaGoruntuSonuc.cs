/*
 * Sealed mutable holder for a path, HTML text and flag, with no behaviour.
 */
namespace ElmeMex.Masaustu.Efatura;

public sealed class EfaturaGoruntuSonuc
{
    public string DosyaYolu;
    public string Html;
    public bool Taslak;
}
