namespace ElmeMex.Masaustu.Common;

/// <summary>
/// Yumuşak silme kuralları: SIL kolonu -2 ile işaretlenir.
/// </summary>
public static class SoftDelete
{
    /// <summary>Silinmiş kaydın SIL kolonundaki değeri.</summary>
    public const int SilDegeri = -2;

    /// <summary>
    /// UPDATE ... SET ile kullanılacak yumuşak silme ifadesi; @USERID parametresi gerekir.
    /// </summary>
    public const string SetYanTumce = "SIL=-2, DEL_DATE=GETDATE(), DEL_USERID=@USERID";

    /// <summary>
    /// Silinen kaydın kodunu 'X' önekiyle işaretler.
    /// </summary>
    public static string KoduIsaretle(string kodu) => "X" + kodu;
}
