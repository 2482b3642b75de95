namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Stok kartı özeti: alış/satış fiyatı, alış KDV'si, birim, grup ve marka.
/// </summary>
public sealed record StokAnlasmaStokBilgi(decimal AlisFiyat, decimal SatisFiyat, decimal AlisKdv,
    string Birim, int GrupId, string GrupAdi, int MarkaId);
