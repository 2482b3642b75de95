/*
 * Defines two records compared by value: counts per HesapId, and overall counts with a decimal
 * ToplamFark.
 */
namespace ElmeMex.Masaustu.Satis;

public sealed record AcikCariOzet(int HesapId, string Kodu, string Unvan, int FisSayisi, int KalemSayisi, int GuncellenebilirKalem, int GeriAlinabilirKalem);

public sealed record IsleSonuc(int CariSayisi, int FisSayisi, int KalemSayisi, decimal ToplamFark, int HataliFis);
