namespace ElmeMex.Masaustu.Common;

/// <summary>
/// CyvoDor masaüstü istemci sürümü.
/// </summary>
public static partial class Surum
{
    /// <summary>
    /// A const is copied into each calling assembly when compiled, so rebuild them all after
    /// changing it.
    /// </summary>
    public const string No = "2.86";
}
