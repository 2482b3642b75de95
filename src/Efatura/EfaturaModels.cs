namespace ElmeMex.Masaustu.Efatura
{
    /// <summary>
    /// e-belge gönderim başlık özeti.
    /// </summary>
    public sealed class EfaturaGonderSonucBaslik
    {
        /// <summary>
        /// Strings start empty so callers can read them without null checks.
        /// </summary>
        public string FatNo = "";
        public string Uuid = "";
        public int EDevletDurum;
        public int EFatTuru;
        public bool TestModu;
    }

    /// <summary>
    /// Gelen (AL) e-fatura özeti: fatura no ile satıcı unvan, VKN, adres ve vergi dairesi.
    /// </summary>
    public sealed class GelenFaturaBilgi
    {
        /// <summary>
        /// Empty strings, not null, stand for seller fields absent from the incoming invoice.
        /// </summary>
        public string FatNo = "";
        public string SaticiUnvan = "";
        public string SaticiVkn = "";
        public string SaticiAdres = "";
        public string SaticiVd = "";
    }
}
