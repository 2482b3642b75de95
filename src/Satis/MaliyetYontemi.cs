namespace ElmeMex.Masaustu.Satis
{
    /// <summary>0 = Son Alış Fiyatı, 1 = Ortalama Maliyet, 2 = FIFO</summary>
    public enum MaliyetYontemi
    {
        /// <summary>
        /// Explicit numbers match the 0, 1, 2 mapping given in the summary above.
        /// </summary>
        SonAlis = 0,
        Ortalama = 1,
        Fifo = 2
    }
}
