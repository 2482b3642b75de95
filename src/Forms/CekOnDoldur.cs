/*
 * Carries an account's id, code, name and an amount as immutable values.
 */
using ElmeMex.Masaustu.Common;

namespace ElmeMex.Masaustu.Forms;

public sealed record CekOnDoldur(int HesapId, string HesapKodu,
    string HesapAdi, decimal Tutar);
