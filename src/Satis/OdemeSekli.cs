namespace ElmeMex.Masaustu.Satis;

/// <summary>Ödeme satırının işlem tipi (SatisOdemeRow.IslemTipi): 1 nakit, 2 kredi kartı, 3 açık hesap.</summary>
public enum OdemeSekli
{
    Nakit = 1,
    KrediKarti = 2,
    AcikHesap = 3,
}
