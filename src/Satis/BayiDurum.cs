namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Bayi durumu: ana bayi / alt bayi bilgisi.
    /// </summary>
    public sealed record BayiDurum(int PortalFirmaId, bool AnaBayi, bool AltBayi)
    {
        /// <summary>
        /// Shared "not a dealer" value: no portal company and neither flag set.
        /// </summary>
        public static readonly BayiDurum Yok = new(0, false, false);

        /// <summary>
        /// Either dealer level grants dealer rights.
        /// </summary>
        public bool BayiYetkili => AnaBayi || AltBayi;
    }
}
