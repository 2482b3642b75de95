/*
 * Immutable stock group value with id, name and optional POS group.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

public sealed record StokGrup(int Id, string Ad, string PosGrubu = "");
