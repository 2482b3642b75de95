/*
 * Json always returns null, so callers never receive embedded data.
 */
namespace ElmeMex.Masaustu.Data;

internal static class GomuluMerkez
{
    public static string? Json() => null;
}
