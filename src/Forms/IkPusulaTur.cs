namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Tek gün=Tek, Bir gün İşveren+Bir gün Çalışan=IsverenCalisan,
    /// Bir ay Puantajlı=Puantajli, Bir gün İki Kişi=IkiKisi.
    /// </summary>
    public enum IkPusulaTur { Tek, IsverenCalisan, Puantajli, IkiKisi }
}
