/*
 * License outcomes; Oku yields Okunamadi when the company row cannot be read.
 */
namespace ElmeMex.Masaustu.Auth;

public enum LisansDurum { Gecerli = 0, Uyari = 1, Bitmis = 2, Pasif = 3, Okunamadi = 4 }
