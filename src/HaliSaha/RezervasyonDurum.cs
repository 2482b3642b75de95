namespace ElmeMex.Masaustu.HaliSaha
{
    /// <summary>
    /// Explicit numbers fix each state's value, so members can be reordered without changing stored
    /// values.
    /// </summary>
    public enum RezervasyonDurum
    {
        Rezerve = 0,   // bekliyor
        Oynaniyor = 1, // süre başladı
        Kapandi = 2,   // hesap kesildi
        Iptal = 3,
        Arizali = 4    // Saha bakımda
    }
}
